/*
 * Each update pushes cells inside the influence radius straight away from the virus centre. The
 * strength pulses over time and shrinks with distance and with cell mass. Only cell velocities
 * change.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Window;

namespace Absorb;

/// <summary>
/// Base black virus: pulsing magnetic repulsion from nearby cells (centers repelled by virus center).
/// </summary>
public sealed class ClassicVirus : Virus
{
    public override AbsorbSimulation.VirusKind Kind => AbsorbSimulation.VirusKind.Classic;
    public override void LoadContent(ContentManager contentManager) => base.LoadContent(contentManager);
    public override void UnloadContent() => base.UnloadContent();

    public override void Update(AbsorbSimulation sim, float dt)
    {
        var cells = sim.Cells;
        if (cells.Count == 0 || dt <= 0f)
            return;

        float influence = Math.Max(82f, Radius * 3.25f);
        float influenceSq = influence * influence;
        // The pulse runs between 0 and 1 from sim.TickValue; the Id term offsets the phase so
        // viruses with different ids pulse out of step.
        float repelPulse = 0.5f + 0.5f * MathF.Sin(sim.TickValue * 0.008333334f * 5.8f + Id * 0.41f);

        for (int i = 0; i < cells.Count; i++)
        {
            Cell cell = cells[i];
            Vector2 delta = cell.Position - Position;
            float lenSq = delta.LengthSquared();
            if (lenSq > influenceSq)
                continue;

            float len = MathF.Sqrt(Math.Max(0.0001f, lenSq));
            Vector2 radial = delta / len;
            float falloff = 1f - Math.Clamp(len / influence, 0f, 1f);
            // For a cell of mass 100 at half the influence radius with pulse 1, this gives 280 ×
            // 0.392 / 10.9, about 10 units per second squared; a cell exactly at the centre has a
            // zero direction and gets no push.
            float strength = 280f * repelPulse * MathF.Pow(falloff, 1.35f) / (MathF.Sqrt(Math.Max(1f, cell.Mass)) + 0.9f);
            cell.Velocity += radial * strength * dt;
        }
    }

    public override void Draw(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time, int alpha, bool drawBorder) =>
        VirusRenderHelper.DrawVirus(spriteBatch, center, radius, time, StoredMass, Kind, alpha, drawBorder);

    public override void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time) =>
        VirusRenderHelper.DrawVirusShadow(spriteBatch, center, radius, time, StoredMass, Kind);
}
