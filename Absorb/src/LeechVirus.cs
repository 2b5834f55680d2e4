/*
 * Each update pulls cells inside the influence radius toward the virus and damps their velocity.
 * It also drains mass from cells heavier than 11 into StoredMass and Radius. Influence is computed
 * from Radius before the loop, so growth during one update does not widen it.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Window;

namespace Absorb;

/// <summary>
/// Leech virus: pulls nearby cells inward and drains their mass; grows by the stolen mass.
/// </summary>
public sealed class LeechVirus : Virus
{
    public override AbsorbSimulation.VirusKind Kind => AbsorbSimulation.VirusKind.Leech;
    public override void LoadContent(ContentManager contentManager) => base.LoadContent(contentManager);
    public override void UnloadContent() => base.UnloadContent();

    public override void Update(AbsorbSimulation sim, float dt)
    {
        var cells = sim.Cells;
        if (cells.Count == 0 || dt <= 0f)
            return;

        float influence = Math.Max(92f, Radius * 3.4f);
        float influenceSq = influence * influence;

        for (int i = 0; i < cells.Count; i++)
        {
            Cell cell = cells[i];
            Vector2 delta = Position - cell.Position;
            float lenSq = delta.LengthSquared();
            if (lenSq > influenceSq)
                continue;

            float len = MathF.Sqrt(Math.Max(0.0001f, lenSq));
            Vector2 dir = delta / len;
            float falloff = MathF.Pow(1f - Math.Clamp(len / influence, 0f, 1f), 1.5f);
            float massResist = 1f / (MathF.Sqrt(Math.Max(1f, cell.Mass)) + 1.1f);
            float strongPull = 210f * falloff * massResist;
            cell.Velocity += dir * strongPull * dt;
            // Damping is strongest near the centre and is capped at 52 percent per update.
            float velDampLerp = Math.Clamp(dt * (0.55f + falloff * 1.1f), 0f, 0.52f);
            cell.Velocity *= 1f - velDampLerp;

            if (cell.Mass > 11f)
            {
                // At the centre with dt 1/60, a cell loses about 0.063 mass; 68 percent of that is
                // stored, and Radius grows by about 0.0013. Cell mass is floored at 1.
                float drainedMass = 3.8f * falloff * dt;
                cell.Mass = Math.Max(1f, cell.Mass - drainedMass);
                StoredMass += drainedMass * 0.68f;
                // Radius never shrinks here and grows by at most 0.8 per drained cell.
                Radius = Math.Clamp(Radius + drainedMass * 0.02f, Radius, Radius + 0.8f);
            }
        }
    }

    public override void Draw(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time, int alpha, bool drawBorder) =>
        VirusRenderHelper.DrawVirus(spriteBatch, center, radius, time, StoredMass, Kind, alpha, drawBorder);

    public override void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time) =>
        VirusRenderHelper.DrawVirusShadow(spriteBatch, center, radius, time, StoredMass, Kind);
}
