/*
 * A Splitter-kind virus whose Update is empty, so it applies no per-frame forces, and which keeps
 * the base no-op LoadContent and UnloadContent. It draws itself and its shadow through
 * VirusRenderHelper with StoredMass and Kind.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Window;

namespace Absorb;

public sealed class SplitVirus : Virus
{
    public override AbsorbSimulation.VirusKind Kind => AbsorbSimulation.VirusKind.Splitter;

    public override void Update(AbsorbSimulation sim, float dt)
    {
    }

    public override void Draw(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time, int alpha, bool drawBorder) =>
        VirusRenderHelper.DrawVirus(spriteBatch, center, radius, time, StoredMass, Kind, alpha, drawBorder);

    public override void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time) =>
        VirusRenderHelper.DrawVirusShadow(spriteBatch, center, radius, time, StoredMass, Kind);
}
