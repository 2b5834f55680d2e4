/*
 * Builds the polygon vertices of a skin outline into a caller-supplied span and returns how many
 * it wrote. Each shape is first laid out in local coordinates around the origin. Those points are
 * then rotated so local +X points along the forward direction and offset by the center. The
 * destination must hold at least MaxPoints entries, because the oval and circle cases fill that
 * many.
 */
using System;
using SFML.Game.Framework;

namespace Absorb;

internal static class SkinShapeHelper
{
    /// <summary>
    /// The largest vertex count any case writes, reached by the oval and circle cases; a shorter
    /// span throws when indexed past its length.
    /// </summary>
    public const int MaxPoints = 24;

    public static int BuildShapePoints(
        SkinShape shape,
        Vector2 center,
        float radius,
        Vector2 forward,
        Span<Vector2> points)
    {
        // A zero or negative radius writes nothing and returns 0, so callers should treat 0 as
        // nothing to draw.
        if (radius <= 0f)
        {
            return 0;
        }

        Vector2 baseDirection = forward;

        // A forward vector with length at most 0.01 (squared 0.0001) falls back to +X, which means
        // no rotation.
        if (baseDirection.LengthSquared() <= 0.0001f)
        {
            baseDirection = new Vector2(1f, 0f);
        }
        else
        {
            baseDirection = baseDirection.Normalized();
        }

        // For a unit vector, Cos and Sin of its Atan2 give back its components; for example,
        // forward (0,2) normalizes to (0,1), giving rotation π/2, cos≈0 and sin=1.
        float rotation = MathF.Atan2(baseDirection.Y, baseDirection.X);
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);

        // Rotates counterclockwise by that angle; with forward (0,1), local (1,0) maps to (0,1).
        Vector2 Rotate(Vector2 local)
        {
            return new Vector2(
                local.X * cos - local.Y * sin,
                local.X * sin + local.Y * cos);
        }

        switch (shape)
        {
            case SkinShape.Oval:
                {
                    int count = MaxPoints;
                    float stepRadians = MathF.PI * 2f / count;
                    // The long axis lies along forward; radius 10 gives half-axes of 11.8 and 8.6.
                    float majorRadius = radius * 1.18f;
                    float minorRadius = radius * 0.86f;

                    for (int i = 0; i < count; i++)
                    {
                        float angle = i * stepRadians;
                        var local = new Vector2(
                            MathF.Cos(angle) * majorRadius,
                            MathF.Sin(angle) * minorRadius);
                        points[i] = center + Rotate(local);
                    }

                    return count;
                }

            case SkinShape.RoundedSquare:
                {
                    float extent = radius * 1.0f;
                    // Alternates axis points at the full radius with diagonal points at 0.74 per
                    // axis; these sit 0.74·√2≈1.05 radii out, just beyond the axis points.
                    float diag = radius * 0.74f;

                    points[0] = center + Rotate(new Vector2(extent, 0f));
                    points[1] = center + Rotate(new Vector2(diag, diag));
                    points[2] = center + Rotate(new Vector2(0f, extent));
                    points[3] = center + Rotate(new Vector2(-diag, diag));
                    points[4] = center + Rotate(new Vector2(-extent, 0f));
                    points[5] = center + Rotate(new Vector2(-diag, -diag));
                    points[6] = center + Rotate(new Vector2(0f, -extent));
                    points[7] = center + Rotate(new Vector2(diag, -diag));

                    return 8;
                }

            case SkinShape.Hexagon:
                {
                    // The first vertex lies on the forward direction, and the rest follow at 60°
                    // steps.
                    int count = 6;
                    float stepRadians = MathF.PI * 2f / count;

                    for (int i = 0; i < count; i++)
                    {
                        float angle = i * stepRadians;
                        var local = new Vector2(
                            MathF.Cos(angle) * radius,
                            MathF.Sin(angle) * radius);
                        points[i] = center + Rotate(local);
                    }

                    return count;
                }

            case SkinShape.Diamond:
                // Starts on local −Y and puts each vertex at distance radius along an axis.
                points[0] = center + Rotate(new Vector2(0f, -radius));
                points[1] = center + Rotate(new Vector2(radius, 0f));
                points[2] = center + Rotate(new Vector2(0f, radius));
                points[3] = center + Rotate(new Vector2(-radius, 0f));
                return 4;

            case SkinShape.Teardrop:
                {
                    // Gives twelve vertices at 30° steps, widest (1.20×) along forward and
                    // narrowest (0.66×) opposite it at index 6; the values mirror, so the outline
                    // is symmetric about the forward axis.
                    float[] angleRadiusMultipliers =
                    {
                        1.20f,
                        1.05f,
                        0.95f,
                        0.88f,
                        0.80f,
                        0.72f,
                        0.66f,
                        0.72f,
                        0.80f,
                        0.88f,
                        0.95f,
                        1.05f
                    };

                    int count = angleRadiusMultipliers.Length;
                    float stepRadians = MathF.PI * 2f / count;

                    for (int i = 0; i < count; i++)
                    {
                        float angle = i * stepRadians;
                        float pointRadius = radius * angleRadiusMultipliers[i];
                        var local = new Vector2(
                            MathF.Cos(angle) * pointRadius,
                            MathF.Sin(angle) * pointRadius);
                        points[i] = center + Rotate(local);
                    }

                    return count;
                }

            default:
                {
                    // Circle and any unlisted shape value both fall here, producing a regular
                    // 24-gon at the given radius.
                    int count = MaxPoints;
                    float stepRadians = MathF.PI * 2f / count;

                    for (int i = 0; i < count; i++)
                    {
                        float angle = i * stepRadians;
                        var local = new Vector2(
                            MathF.Cos(angle) * radius,
                            MathF.Sin(angle) * radius);
                        points[i] = center + Rotate(local);
                    }

                    return count;
                }
        }
    }
}
