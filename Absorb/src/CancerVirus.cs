/*
 * Each update first steers nearby cells and then carries nearby pellets around the virus, changing
 * the simulation's shared Cells and Pellets lists in place. Both passes take the ring distance
 * from AbsorbSimulation.GetCancerOrbitRingRadius for the current Radius. Each pass does nothing
 * when its list is empty or dt is not positive. Drawing hands StoredMass and Kind to
 * VirusRenderHelper.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Window;

namespace Absorb;

/// <summary>
/// Tumor/cancer virus: pulls nearby cells toward an orbit ring and constantly orbits nearby pellets around it.
/// </summary>
public sealed class CancerVirus : Virus
{
    public override AbsorbSimulation.VirusKind Kind => AbsorbSimulation.VirusKind.Cancer;
    public override void LoadContent(ContentManager contentManager) => base.LoadContent(contentManager);
    public override void UnloadContent() => base.UnloadContent();

    public override void Update(AbsorbSimulation sim, float dt)
    {
        ApplyCancerRingPullToCells(sim, dt);
        OrbitPelletsAroundCancerVirus(sim, dt);
    }

    public override void Draw(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time, int alpha, bool drawBorder) =>
        VirusRenderHelper.DrawVirus(spriteBatch, center, radius, time, StoredMass, Kind, alpha, drawBorder);

    public override void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time) =>
        VirusRenderHelper.DrawVirusShadow(spriteBatch, center, radius, time, StoredMass, Kind);

    private void OrbitPelletsAroundCancerVirus(AbsorbSimulation sim, float dt)
    {
        var pellets = sim.Pellets;
        if (pellets.Count == 0 || dt <= 0f)
            return;

        float ringRadius = AbsorbSimulation.GetCancerOrbitRingRadius(Radius);
        float influence = Math.Max(120f, Radius * 2.45f);
        float influenceSq = influence * influence;
        // Fraction of the gap to the ring closed per update: dt 1/60 gives 0.09, and a dt of about
        // 0.185 or more snaps pellets straight onto the ring.
        float radiusBlend = Math.Clamp(dt * 5.4f, 0f, 1f);

        for (int i = 0; i < pellets.Count; i++)
        {
            Pellet p = pellets[i];
            Vector2 delta = p.Position - Position;
            float lenSq = delta.LengthSquared();
            if (lenSq > influenceSq)
                continue;

            float len = MathF.Sqrt(Math.Max(0.0001f, lenSq));
            Vector2 pelletDir = len > 0.0001f ? delta / len : sim.RandomDirection();
            // The angle advances 1.85 radians per second while the distance eases toward the ring;
            // for example, ring 80, distance 100 and blend 0.09 give 98.2.
            float angle = MathF.Atan2(pelletDir.Y, pelletDir.X) + 1.85f * dt;
            float newRadius = len + (ringRadius - len) * radiusBlend;
            Vector2 orbitDir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            Vector2 next = Position + orbitDir * newRadius;
            // The position is clamped to 6 units inside each world edge and written through the
            // pellet reference, so the list entry moves.
            p.Position = new Vector2(
                Math.Clamp(next.X, 6f, sim.WorldWidth - 4f - 2f),
                Math.Clamp(next.Y, 6f, sim.WorldHeight - 4f - 2f));
        }
    }

    private void ApplyCancerRingPullToCells(AbsorbSimulation sim, float dt)
    {
        var cells = sim.Cells;
        if (cells.Count == 0 || dt <= 0f)
            return;

        float ringRadius = AbsorbSimulation.GetCancerOrbitRingRadius(Radius);
        float syncBand = Math.Max(72f, Radius * 3.3f);
        float maxReach = ringRadius + syncBand * 1.85f;
        float maxReachSq = maxReach * maxReach;

        for (int i = 0; i < cells.Count; i++)
        {
            Cell cell = cells[i];
            Vector2 delta = Position - cell.Position;
            float lenSq = delta.LengthSquared();
            if (lenSq > maxReachSq)
                continue;

            float len = MathF.Sqrt(Math.Max(0.0001f, lenSq));
            float ringError = MathF.Abs(len - ringRadius);
            if (ringError > syncBand)
                continue;

            // ringNormal points from the cell to the virus centre, so every pull below acts toward
            // the centre on either side of the ring; a cell exactly at the centre gets a zero
            // direction and no push.
            Vector2 ringNormal = delta / len;
            // With Radius 40 (syncBand 132) and ring 100, a cell on the ring clamps pullStrength
            // to 1; one at distance 166 gets bandStrength about 0.37, bias about 0.53 and
            // pullStrength about 0.35.
            float bandStrength = MathF.Pow(1f - Math.Clamp(ringError / Math.Max(0.001f, syncBand), 0f, 1f), 1.45f);
            float inwardBias = len <= ringRadius
                ? 1f
                : Math.Clamp((maxReach - len) / Math.Max(0.001f, maxReach - ringRadius), 0f, 1f) * 0.72f;
            float pullStrength = Math.Clamp(bandStrength * (0.42f + inwardBias), 0f, 1f);
            if (pullStrength <= 0.001f)
                continue;

            // Mass 100 gives massResist 1/11.2, so full pull adds about 109 units per second
            // squared.
            float massResist = 1f / (MathF.Sqrt(Math.Max(1f, cell.Mass)) + 1.2f);
            float strongAttract = 1220f * pullStrength * massResist;
            cell.Velocity += ringNormal * strongAttract * dt;

            float velDampLerp = Math.Clamp(dt * (1.2f + pullStrength * 4.8f), 0f, 0.78f);
            cell.Velocity *= 1f - velDampLerp;

            // A positive value means the cell is moving away from the centre; up to 88 percent of
            // that outward speed is cancelled.
            float radialVelocity = Vector2.Dot(cell.Velocity, -ringNormal);
            if (radialVelocity > 0f)
            {
                float killOutward = Math.Clamp(pullStrength * (0.38f + dt * 7.5f), 0f, 0.88f);
                cell.Velocity += ringNormal * radialVelocity * killOutward;
            }

            float extraTangential = Math.Clamp(dt * (2f + pullStrength * 5.4f), 0f, 0.76f);
            float normalComponent = Vector2.Dot(cell.Velocity, ringNormal);
            Vector2 tangentialVelocity = cell.Velocity - ringNormal * normalComponent;
            cell.Velocity -= tangentialVelocity * extraTangential;

            // This is a direct nudge of 10 to 64 units per second toward the centre.
            cell.Position += ringNormal * (10f + 54f * pullStrength) * dt;
            sim.ConstrainToWorldBounds(cell);
        }
    }
}
