/*
 * Each update gives every cell inside the influence radius a pull toward the virus centre plus a
 * sideways swirl, then damps its velocity. The swirl flips direction whenever the sine of a time-
 * and Id-based phase changes sign. Cells very close to the centre are also shifted sideways
 * directly.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Window;

namespace Absorb;

/// <summary>
/// Rift-style virus: tangential magnetic field (pleasing flow patterns) plus a radial inward pull.
/// </summary>
public sealed class RiftVirus : Virus
{
    public override AbsorbSimulation.VirusKind Kind => AbsorbSimulation.VirusKind.Rift;
    public override void LoadContent(ContentManager contentManager) => base.LoadContent(contentManager);
    public override void UnloadContent() => base.UnloadContent();

    public override void Update(AbsorbSimulation sim, float dt)
    {
        var cells = sim.Cells;
        if (cells.Count == 0 || dt <= 0f)
            return;

        float influence = Math.Max(100f, Radius * 3.75f);
        float influenceSq = influence * influence;
        float t = sim.TickValue * 0.008333334f * 3.7f + Id * 0.67f;
        // spin is +1 or -1, and tangent is radial turned a quarter turn, so the swirl runs one way
        // around the virus or the other.
        float spin = (MathF.Sin(t) >= 0f) ? 1f : -1f;

        for (int i = 0; i < cells.Count; i++)
        {
            Cell cell = cells[i];
            Vector2 delta = Position - cell.Position;
            float lenSq = delta.LengthSquared();
            if (lenSq > influenceSq)
                continue;

            float len = MathF.Sqrt(Math.Max(0.0001f, lenSq));
            Vector2 radial = delta / len;
            Vector2 tangent = new Vector2(-radial.Y, radial.X) * spin;

            float falloff = MathF.Pow(1f - Math.Clamp(len / influence, 0f, 1f), 1.55f);
            float massResist = 1f / (MathF.Sqrt(Math.Max(1f, cell.Mass)) + 1.05f);
            float baseMagnetic = 250f * falloff * massResist;
            // Swirl strength ranges from 35 to 100 percent of its peak and depends on the cell's
            // list index, so reordering Cells changes which cells swirl harder.
            float swirlStrength = 330f * (0.35f + 0.65f * (0.5f + 0.5f * MathF.Sin(t + i * 0.23f))) * falloff * massResist;
            cell.Velocity += (radial * baseMagnetic + tangent * swirlStrength) * dt;

            float dampLerp = Math.Clamp(dt * (0.26f + falloff * 0.64f), 0f, 0.42f);
            cell.Velocity *= 1f - dampLerp;

            // falloff exceeds 0.72 only within about 19 percent of the influence radius, for
            // example within about 29 units when influence is 150. Those cells shift 6 to 24 units
            // per second along the tangent and are then passed to ConstrainToWorldBounds.
            if (falloff > 0.72f)
            {
                float kick = (6f + 18f * falloff) * dt;
                cell.Position += tangent * kick;
                sim.ConstrainToWorldBounds(cell);
            }
        }
    }

    public override void Draw(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time, int alpha, bool drawBorder) =>
        VirusRenderHelper.DrawVirus(spriteBatch, center, radius, time, StoredMass, Kind, alpha, drawBorder);

    public override void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time) =>
        VirusRenderHelper.DrawVirusShadow(spriteBatch, center, radius, time, StoredMass, Kind);
}
