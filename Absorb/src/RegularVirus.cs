using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;

namespace Absorb;

/// <summary>
/// Plain virus without a field: pops cells too big to pass it and explodes when overfed.
/// </summary>
public sealed class RegularVirus : Virus
{
    /// <summary>
    /// Always reported as Regular, which selects this kind's look in the shared render helper.
    /// </summary>
    public override AbsorbSimulation.VirusKind Kind => AbsorbSimulation.VirusKind.Regular;

    /// <summary>
    /// Has no per-tick effect; nearby cells are left alone between ticks.
    /// </summary>
    public override void Update(AbsorbSimulation sim, float dt)
    {
    }

    public override void Draw(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time, int alpha, bool drawBorder) =>
        VirusRenderHelper.DrawVirus(spriteBatch, center, radius, time, StoredMass, Kind, alpha, drawBorder);

    public override void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time) =>
        VirusRenderHelper.DrawVirusShadow(spriteBatch, center, radius, time, StoredMass, Kind);
}
