/*
 * Draws animated, procedurally built virus sprites: a soft shadow, and a layered body whose shapes
 * and colours depend on the VirusKind. Cancer, Rift, Leech and Splitter each have their own
 * branch, and any other kind takes the classic look. Every value is computed from the arguments
 * (centre, radius, animation time, stored mass, kind and alpha), and the class holds no fields.
 * Calling again with the same inputs therefore repeats the same frame. DrawVirus issues its layers
 * in a fixed order: kind-specific back effects, glow circles, the spiky shell polygon from
 * BuildVirusShellPoints, rings, highlights, markings, core, sparks, facets and Cancer barnacles.
 * ScaleCount and MakeEven reduce detail counts for small radii.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Animation;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal static class VirusRenderHelper
{
    /// <summary>
    /// Issues two concentric circles under a virus. Their size breathes slowly with time, and their
    /// phase is shifted by stored mass and radius, so viruses of different mass do not pulse in
    /// step.
    /// </summary>
    public static void DrawVirusShadow(
        GraphicsDrawer spriteBatch,
        Vector2 center,
        float radius,
        float time,
        float storedMass,
        AbsorbSimulation.VirusKind virusType)
    {
        // The absolute sine keeps massNoise between 0 and 1, and it is used only as a phase shift
        // for the ripple below.
        var massNoise = MathF.Abs(MathF.Sin(storedMass * 0.16f + radius * 0.03f));
        var ripple = MathF.Sin(time * 1.4f + massNoise * 4.6f) * radius * 0.03f;
        // The ripple is at most ±3% of radius. For example, radius 50 gives about 64 ± 1.5. The
        // floor of 2 keeps tiny or zero radii from producing a degenerate circle.
        var shadowRadius = MathF.Max(2.0f, radius * 1.28f + ripple);
        // With a zero offset, both circles, including the 0.7-scaled one, share the virus centre.
        var lightOffset = Vector2.Zero;
        // Kinds without their own branch, the classic kind and Leech, keep 42. The others are
        // slightly darker.
        var shadowAlpha = 42;
        if (virusType == AbsorbSimulation.VirusKind.Cancer)
        {
            shadowAlpha = 56;
        }
        else if (virusType == AbsorbSimulation.VirusKind.Rift)
        {
            shadowAlpha = 50;
        }
        else if (virusType == AbsorbSimulation.VirusKind.Splitter)
        {
            shadowAlpha = 52;
        }

        spriteBatch.DrawCircle(center + lightOffset, shadowRadius, new Color(6, 10, 16, shadowAlpha));
        // The inner circle is 78% as wide and 12 alpha units more opaque, which darkens the middle
        // of the shadow.
        spriteBatch.DrawCircle(center + lightOffset * 0.7f, shadowRadius * 0.78f, new Color(8, 14, 22, shadowAlpha + 12));
    }

    /// <summary>
    /// Draws one virus frame. alpha is used both as the opacity of the main body colours and as a
    /// ceiling for the faint effect layers through Math.Min. drawBorder only controls the polygon,
    /// ring and barnacle passes that take a stroke colour and a width.
    /// </summary>
    public static void DrawVirus(
        GraphicsDrawer spriteBatch,
        Vector2 center,
        float radius,
        float time,
        float storedMass,
        AbsorbSimulation.VirusKind virusType,
        int alpha = 255,
        bool drawBorder = true)
    {
        const float ScaleRefDiameter = 120f;
        var isCancer = virusType == AbsorbSimulation.VirusKind.Cancer;
        var isLeech = virusType == AbsorbSimulation.VirusKind.Leech;
        var isRift = virusType == AbsorbSimulation.VirusKind.Rift;
        var isSplitter = virusType == AbsorbSimulation.VirusKind.Splitter;
        var isClassicVirus = !isCancer && !isLeech && !isRift && !isSplitter;
        // This is computed from the radius before the classic-virus enlargement below. Radius 60
        // or less gives 0.5, radius 90 gives 0.75, and 120 or more gives 1. Moving it after the
        // enlargement would change every detail count for classic viruses.
        var visualScale = Math.Clamp(radius / ScaleRefDiameter, 0.5f, 1f);
        // Stored mass is normalised against 14. A mass of 7 gives 0.5, 14 or more gives 1, and
        // negative mass gives 0.
        var massIntensity = Math.Clamp(storedMass / 14f, 0f, 1f);
        if (isClassicVirus)
        {
            // Classic viruses are drawn 22% larger, so radius 50 becomes 61. Every later size,
            // including the shell points, uses this enlarged value.
            radius *= 1.22f;
        }

        // This is the per-kind rotation of the shell outline. Cancer turns fastest at 1.85 rad per
        // time unit and classic slowest at 0.12. The same value also shifts the breathing phase
        // inside BuildVirusShellPoints.
        var phaseOffset = isCancer ? time * 1.85f : isRift ? time * 0.42f : isLeech ? time * 0.18f : isSplitter ? time * 0.85f : time * 0.12f;

        if (isCancer)
        {
            // The Cancer aura is offset slightly down and right of the centre. Three nested
            // translucent circles, with alpha capped at 28, 40 and 52, build a soft falloff.
            var auraCenter = center + new Vector2(radius * 0.01f, radius * 0.04f);
            var swirlPhase = time * 5.2f;
            var auraOuter = radius * 1.34f;
            var auraMid = radius * 1.02f;
            var auraInner = radius * 0.62f;
            spriteBatch.DrawCircle(auraCenter, auraOuter, new Color(112, 80, 153, Math.Min(alpha, 28)), true);
            spriteBatch.DrawCircle(auraCenter, auraMid, new Color(148, 106, 194, Math.Min(alpha, 40)), true);
            spriteBatch.DrawCircle(auraCenter, auraInner, new Color(188, 142, 232, Math.Min(alpha, 52)), true);

            // MathF.Round rounds halves to even. At visualScale 0.75, 6 × 0.75 = 4.5 rounds to 4
            // tendrils, and the minimum of 3 applies when the scale is small.
            var tendrilCount = ScaleCount(6, visualScale, 3);
            for (var i = 0; i < tendrilCount; ++i)
            {
                var baseAngle = swirlPhase + i * (MathF.PI * 2f / tendrilCount);
                var previous = auraCenter;
                var segmentCount = ScaleCount(12, visualScale, 6);
                for (var s = 1; s <= segmentCount; ++s)
                {
                    var t = s / (float)segmentCount;
                    var angle = baseAngle + t * 2.9f;
                    // Each tendril grows from 20% of the inner aura radius out to 98% of the outer
                    // one. Over the same span it turns 2.9 rad, which is what forms the spiral.
                    var distance = auraInner * 0.2f + (auraOuter * 0.98f - auraInner * 0.2f) * t;
                    var point = auraCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
                    var segmentCap = Math.Min(alpha, 82);
                    // Alpha fades toward the tendril tip. With alpha 255 the cap is 82, and at t =
                    // 1 the value is 82 × 0.3 ≈ 25. The lower bound is Math.Min(8, cap) so that it
                    // never exceeds the cap when alpha is below 8, because Math.Clamp throws when
                    // min > max.
                    var segmentAlpha = Math.Clamp((int)MathF.Round(segmentCap * (1f - t * 0.7f)), Math.Min(8, segmentCap), segmentCap);
                    // Segments thin toward the tip. At radius 100 the thickness goes from about
                    // 2.6 to 1.6. At radius 30 the tip value of 0.48 is raised to the 0.65 floor.
                    var thickness = Math.Max(0.65f, radius * (0.028f - t * 0.012f));
                    spriteBatch.DrawLine(previous, point, new Color(218, 188, 255, segmentAlpha), thickness);
                    previous = point;
                }
            }

            var moteCount = ScaleCount(8, visualScale, 4);
            for (var i = 0; i < moteCount; ++i)
            {
                var angle = swirlPhase * 1.8f + i * (MathF.PI * 2f / moteCount);
                // The sine term moves between 0 and 1, so each mote oscillates radially between
                // 46% of the inner radius and 82% of the outer one. The i × 0.91 phase keeps the
                // motes out of step.
                var distance = auraInner * 0.46f + (auraOuter * 0.82f - auraInner * 0.46f) * (0.5f + 0.5f * MathF.Sin(time * 1.7f + i * 0.91f));
                var mote = auraCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
                var moteRadius = Math.Max(1f, radius * 0.03f * (0.7f + 0.3f * MathF.Sin(time * 2.2f + i * 0.62f)));
                spriteBatch.DrawCircle(mote, moteRadius, new Color(236, 216, 255, Math.Min(alpha, 86)), true);
            }
        }

        if (isRift)
        {
            // Rift layers share a centre shifted down and right. They use two spin rates in
            // opposite directions: spinForward for the spokes, spirals and outer arcs, and
            // spinBackward for the inner arcs and motes.
            var riftCenter = center + new Vector2(radius * 0.03f, radius * 0.08f);
            var spinForward = time * 3.25f;
            var spinBackward = -time * 2.25f;
            var riftOuter = radius * 1.42f;
            var riftMid = radius * 1.04f;
            var riftInner = radius * 0.66f;
            spriteBatch.DrawCircle(riftCenter, riftOuter, new Color(56, 92, 156, Math.Min(alpha, 26)), true);
            spriteBatch.DrawCircle(riftCenter, riftMid, new Color(74, 122, 194, Math.Min(alpha, 36)), true);
            spriteBatch.DrawCircle(riftCenter, riftInner, new Color(108, 166, 238, Math.Min(alpha, 42)), true);

            var spokeCount = ScaleCount(8, visualScale, 4);
            for (var i = 0; i < spokeCount; ++i)
            {
                var angle = spinForward + i * (MathF.PI * 2f / spokeCount);
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // Spokes run from 42% of the inner radius to 92% of the outer one, so they stay
                // clear of the central dots drawn at the end of this branch.
                var start = riftCenter + dir * (riftInner * 0.42f);
                var end = riftCenter + dir * (riftOuter * 0.92f);
                spriteBatch.DrawLine(start, end, new Color(138, 196, 255, Math.Min(alpha, 36)), Math.Max(0.8f, radius * 0.045f));
            }

            var spiralCount = ScaleCount(4, visualScale, 2);
            for (var i = 0; i < spiralCount; ++i)
            {
                var baseAngle = spinForward + i * (MathF.PI * 2f / spiralCount);
                var previous = riftCenter;
                var segmentCount = ScaleCount(14, visualScale, 7);
                for (var s = 1; s <= segmentCount; ++s)
                {
                    var t = s / (float)segmentCount;
                    var angle = baseAngle + t * 2.7f;
                    var distance = riftInner * 0.22f + (riftOuter * 0.98f - riftInner * 0.22f) * t;
                    var point = riftCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
                    var segmentCap = Math.Min(alpha, 76);
                    var segmentAlpha = Math.Clamp((int)MathF.Round(segmentCap * (1f - t * 0.72f)), Math.Min(8, segmentCap), segmentCap);
                    var thickness = Math.Max(0.65f, radius * (0.026f - t * 0.012f));
                    spriteBatch.DrawLine(previous, point, new Color(176, 224, 255, segmentAlpha), thickness);
                    previous = point;
                }
            }

            // The count is forced even so the two alternating arc loops below split it cleanly. At
            // visualScale 0.6, 18 × 0.6 = 10.8 rounds to 11, and MakeEven turns it into 12.
            var arcCount = MakeEven(ScaleCount(18, visualScale, 8), 8);
            for (var i = 0; i < arcCount; ++i)
            {
                // The outer ring draws only even slots, each spanning one 2π/arcCount step, which
                // leaves a dashed circle at 74% of the outer radius.
                if (i % 2 == 1)
                {
                    continue;
                }

                var fromAngle = i / (float)arcCount * MathF.PI * 2f + spinForward;
                var toAngle = (i + 1) / (float)arcCount * MathF.PI * 2f + spinForward;
                var start = riftCenter + new Vector2(MathF.Cos(fromAngle), MathF.Sin(fromAngle)) * (riftOuter * 0.74f);
                var end = riftCenter + new Vector2(MathF.Cos(toAngle), MathF.Sin(toAngle)) * (riftOuter * 0.74f);
                spriteBatch.DrawLine(start, end, new Color(174, 222, 255, Math.Min(alpha, 66)), Math.Max(0.9f, radius * 0.03f));
            }

            // The inner ring draws the odd slots, at 98% of the inner radius and turning the other
            // way. Its dashes therefore sit in the gaps of the outer ring's slot pattern, and the
            // two rings counter-rotate.
            for (var i = 0; i < arcCount; ++i)
            {
                if (i % 2 == 0)
                {
                    continue;
                }

                var fromAngle = i / (float)arcCount * MathF.PI * 2f + spinBackward;
                var toAngle = (i + 1) / (float)arcCount * MathF.PI * 2f + spinBackward;
                var start = riftCenter + new Vector2(MathF.Cos(fromAngle), MathF.Sin(fromAngle)) * (riftInner * 0.98f);
                var end = riftCenter + new Vector2(MathF.Cos(toAngle), MathF.Sin(toAngle)) * (riftInner * 0.98f);
                spriteBatch.DrawLine(start, end, new Color(128, 198, 255, Math.Min(alpha, 72)), Math.Max(0.8f, radius * 0.026f));
            }

            var moteCount = ScaleCount(10, visualScale, 5);
            for (var i = 0; i < moteCount; ++i)
            {
                var fraction = i / (float)moteCount;
                // The sine adds at most ±0.18 rad of wobble to the evenly spaced angle, so the
                // motes drift without bunching up.
                var angle = spinBackward + fraction * MathF.PI * 2f + MathF.Sin(time * 1.1f + i * 0.67f) * 0.18f;
                var distance = riftInner * 0.42f + (riftOuter * 0.78f - riftInner * 0.42f) * (0.5f + 0.5f * MathF.Sin(time * 0.65f + i * 1.13f));
                var mote = riftCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
                var moteCap = Math.Min(alpha, 72);
                // The brightness factor moves between 0.1 and 1. With alpha 255 the raw value runs
                // from about 7 to 72, and the clamp lifts the low end to 12. Math.Min(12, cap)
                // keeps the bounds ordered when alpha is small.
                var moteAlpha = Math.Clamp((int)MathF.Round(moteCap * (0.55f + 0.45f * MathF.Sin(time * 1.7f + i))), Math.Min(12, moteCap), moteCap);
                var moteRadius = Math.Max(1f, radius * 0.022f * (0.72f + 0.28f * MathF.Sin(time * 1.3f + i * 0.58f)));
                spriteBatch.DrawCircle(mote, moteRadius, new Color(190, 232, 255, moteAlpha), true);
            }

            // A bright disc at 34% of the inner radius is drawn first. A nearly opaque dark disc
            // at 16% is drawn over it, forming a ringed dark eye.
            spriteBatch.DrawCircle(riftCenter, riftInner * 0.34f, new Color(220, 241, 255, Math.Min(alpha, 78)), true);
            spriteBatch.DrawCircle(riftCenter, riftInner * 0.16f, new Color(18, 28, 44, Math.Min(alpha, 184)), true);
        }

        if (isSplitter)
        {
            // Splitter arms reach from 40% to 110% of the radius, with a dot at each outer end.
            // They are issued before the shell polygon and glow circles.
            var armCount = ScaleCount(7, visualScale, 4);
            var armPhase = time * 2.1f;
            var armInner = radius * 0.4f;
            var armOuter = radius * 1.1f;
            for (var i = 0; i < armCount; ++i)
            {
                var angle = armPhase + i * (MathF.PI * 2f / armCount);
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                var start = center + dir * armInner;
                var end = center + dir * armOuter;
                spriteBatch.DrawLine(start, end, new Color(252, 206, 156, Math.Min(alpha, 72)), Math.Max(0.9f, radius * 0.035f));
                spriteBatch.DrawCircle(end, Math.Max(0.9f, radius * 0.045f), new Color(232, 156, 96, Math.Min(alpha, 88)), true);
            }
        }

        // The shell receives the possibly enlarged radius and this kind's phaseOffset, so the
        // outline rotates at the kind's own rate.
        var virusPoints = BuildVirusShellPoints(center, radius, time, storedMass, virusType, phaseOffset);
        var fillColor = isCancer
            ? new Color(128, 85, 139, alpha)
            : isRift
                ? new Color(68, 121, 194, alpha)
                : isLeech
                    ? new Color(162, 118, 72, alpha)
                    : isSplitter
                        ? new Color(194, 126, 68, alpha)
                        : new Color(88, 168, 103, alpha);
        // The stroke alpha is truncated, not rounded. For example, 255 × 0.92 = 234.6 becomes 234.
        var strokeColor = isCancer
            ? new Color(52, 29, 66, (int)(alpha * 0.92f))
            : isRift
                ? new Color(27, 57, 106, (int)(alpha * 0.92f))
                : isLeech
                    ? new Color(76, 50, 26, (int)(alpha * 0.91f))
                    : isSplitter
                        ? new Color(92, 50, 24, (int)(alpha * 0.91f))
                        : new Color(26, 58, 34, (int)(alpha * 0.9f));
        var innerRingColor = isCancer
            ? new Color(168, 114, 181, alpha)
            : isRift
                ? new Color(105, 164, 229, alpha)
                : isLeech
                    ? new Color(208, 152, 92, alpha)
                    : isSplitter
                        ? new Color(232, 172, 108, alpha)
                        : new Color(124, 211, 137, alpha);
        // The core brightens or shifts hue with stored mass. A Cancer core at massIntensity 1 is
        // 228, 146, 242. The Rift blue channel is the only one that falls, from 255 to 233.
        var coreColor = isCancer
            ? new Color(
                (byte)Math.Clamp(164 + (int)(64 * massIntensity), 0, 255),
                (byte)Math.Clamp(106 + (int)(40 * massIntensity), 0, 255),
                (byte)Math.Clamp(186 + (int)(56 * massIntensity), 0, 255),
                (byte)alpha)
            : isRift
                ? new Color(
                    (byte)Math.Clamp(136 + (int)(42 * massIntensity), 0, 255),
                    (byte)Math.Clamp(195 + (int)(48 * massIntensity), 0, 255),
                    (byte)Math.Clamp(255 - (int)(22 * massIntensity), 0, 255),
                    (byte)alpha)
                : isLeech
                    ? new Color(
                        (byte)Math.Clamp(214 + (int)(36 * massIntensity), 0, 255),
                        (byte)Math.Clamp(168 + (int)(22 * massIntensity), 0, 255),
                        (byte)Math.Clamp(108 + (int)(12 * massIntensity), 0, 255),
                        (byte)alpha)
                    : isSplitter
                        ? new Color(
                            (byte)Math.Clamp(226 + (int)(24 * massIntensity), 0, 255),
                            (byte)Math.Clamp(168 + (int)(20 * massIntensity), 0, 255),
                            (byte)Math.Clamp(108 + (int)(12 * massIntensity), 0, 255),
                            (byte)alpha)
                        : new Color(
                            (byte)Math.Clamp(128 + (int)(52 * massIntensity), 0, 255),
                            (byte)Math.Clamp(206 + (int)(26 * massIntensity), 0, 255),
                            (byte)Math.Clamp(114 + (int)(38 * massIntensity), 0, 255),
                            (byte)alpha);
        // pulse runs from 0 to 1, so the outer glow grows from 1.28r to 1.44r and the inner glow
        // from 1.06r to 1.14r, both in step at 4.8 rad per time unit.
        var pulse = 0.5f + 0.5f * MathF.Sin(time * 4.8f);
        var hotOuterR = radius * (1.28f + pulse * 0.16f);
        var hotInnerR = radius * (1.06f + pulse * 0.08f);
        spriteBatch.DrawCircle(
            center,
            hotOuterR,
            isCancer
                ? new Color(180, 110, 201, (int)(alpha * 0.16f))
                : isRift
                    ? new Color(96, 176, 255, (int)(alpha * 0.17f))
                    : isLeech
                        ? new Color(232, 169, 96, (int)(alpha * 0.15f))
                        : isSplitter
                            ? new Color(242, 182, 118, (int)(alpha * 0.16f))
                            : new Color(101, 208, 115, (int)(alpha * 0.14f)),
            true);
        spriteBatch.DrawCircle(
            center,
            hotInnerR,
            isCancer
                ? new Color(212, 152, 224, (int)(alpha * 0.2f))
                : isRift
                    ? new Color(164, 224, 255, (int)(alpha * 0.2f))
                    : isLeech
                        ? new Color(246, 196, 132, (int)(alpha * 0.18f))
                        : isSplitter
                            ? new Color(255, 206, 156, (int)(alpha * 0.2f))
                            : new Color(147, 236, 153, (int)(alpha * 0.17f)),
            true);

        // The body polygon is issued after both glow circles.
        spriteBatch.DrawPolygon(virusPoints, fillColor, true);
        // The outline width is 8.5% of the radius, but never below 1.2.
        if (drawBorder)
        {
            spriteBatch.DrawPolygon(virusPoints, strokeColor, false, Math.Max(1.2f, radius * 0.085f));
        }

        // The inner disc is 68% of the radius. Its border reuses the polygon's stroke colour, so
        // both edges match.
        spriteBatch.DrawCircle(center, radius * 0.68f, innerRingColor, true);
        if (drawBorder)
        {
            spriteBatch.DrawCircle(center, radius * 0.68f, strokeColor, false, Math.Max(1f, radius * 0.046f));
        }

        var innerRingHighlight = isCancer
            ? new Color(233, 184, 246, (int)(alpha * 0.33f))
            : isRift
                ? new Color(208, 239, 255, (int)(alpha * 0.35f))
                : isLeech
                    ? new Color(253, 218, 168, (int)(alpha * 0.32f))
                    : isSplitter
                        ? new Color(255, 224, 182, (int)(alpha * 0.32f))
                        : new Color(192, 241, 186, (int)(alpha * 0.31f));
        // These two rings at 50% and 86% of the radius take only a colour and a width, and their
        // alpha is a fixed fraction of alpha.
        spriteBatch.DrawCircle(center, radius * 0.5f, innerRingHighlight, false, Math.Max(0.8f, radius * 0.03f));
   
        var outerRingHighlight = isCancer
            ? new Color(236, 196, 255, (int)(alpha * 0.32f))
            : isRift
                ? new Color(214, 244, 255, (int)(alpha * 0.34f))
                : isLeech
                    ? new Color(255, 232, 188, (int)(alpha * 0.3f))
                    : isSplitter
                        ? new Color(255, 236, 206, (int)(alpha * 0.3f))
                        : new Color(210, 255, 206, (int)(alpha * 0.3f));
        spriteBatch.DrawCircle(center, radius * 0.86f, outerRingHighlight, false, Math.Max(0.9f, radius * 0.035f));

        // The specular spot sits up and left of centre. The small dark circle at 1.05× the same
        // offset is drawn over it.
        var coreOffset = new Vector2(-radius * 0.26f, -radius * 0.3f);
        var coreSpecular = isCancer ? new Color(250, 235, 255, (int)(alpha * 0.58f)) :
            isRift ? new Color(236, 250, 255, (int)(alpha * 0.56f)) :
            isLeech ? new Color(255, 242, 214, (int)(alpha * 0.54f)) :
            isSplitter ? new Color(255, 244, 224, (int)(alpha * 0.56f)) :
            new Color(232, 255, 228, (int)(alpha * 0.54f));
        spriteBatch.DrawCircle(center + coreOffset, Math.Max(1.2f, radius * 0.18f), coreSpecular);
        spriteBatch.DrawCircle(center + coreOffset * 1.05f, Math.Max(0.9f, radius * 0.12f), new Color(18, 24, 34, (int)(alpha * 0.22f)), true);

        // The Leech marking is a diamond of four lines whose half-diagonal is 28% of the radius,
        // but never less than 2.1.
        if (isLeech)
        {
            var starRadius = Math.Max(2.1f, radius * 0.28f);
            var starThickness = Math.Max(1.0f, radius * 0.045f);
            var starColor = new Color(255, 229, 188, (int)(alpha * 0.74f));
            var diamondTop = center + new Vector2(0f, -starRadius);
            var diamondRight = center + new Vector2(starRadius, 0f);
            var diamondBottom = center + new Vector2(0f, starRadius);
            var diamondLeft = center + new Vector2(-starRadius, 0f);
            spriteBatch.DrawLine(diamondTop, diamondRight, starColor, starThickness);
            spriteBatch.DrawLine(diamondRight, diamondBottom, starColor, starThickness);
            spriteBatch.DrawLine(diamondBottom, diamondLeft, starColor, starThickness);
            spriteBatch.DrawLine(diamondLeft, diamondTop, starColor, starThickness);
        }
        else if (isRift)
        {
            // Rift markings are short rotating rays from 48% to 100% of the anchor radius, each
            // ending in a dot.
            var count = ScaleCount(6, visualScale, 3);
            var signAnchorRadius = Math.Max(2.6f, radius * 0.34f);
            for (var i = 0; i < count; i++)
            {
                var angle = i / (float)count * MathF.PI * 2f + time * 1.8f;
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                var start = center + dir * (signAnchorRadius * 0.48f);
                var end = center + dir * signAnchorRadius;
                spriteBatch.DrawLine(start, end, new Color(224, 248, 255, (int)(alpha * 0.72f)), Math.Max(1.0f, radius * 0.038f));
                spriteBatch.DrawCircle(end, Math.Max(0.9f, radius * 0.045f), new Color(194, 238, 255, (int)(alpha * 0.8f)));
            }
        }
        else if (isSplitter)
        {
            // Splitter gets a ring of radial ticks that straddles the shell edge, from 0.78r to
            // 1.14r, turning at 0.75 rad per time unit.
            var count = ScaleCount(10, visualScale, 6);
            var wheelInner = radius * 0.78f;
            var wheelOuter = radius * 1.14f;
            for (var i = 0; i < count; i++)
            {
                var angle = i / (float)count * MathF.PI * 2f + time * 0.75f;
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                var start = center + dir * wheelInner;
                var end = center + dir * wheelOuter;
                spriteBatch.DrawLine(start, end, new Color(255, 220, 176, (int)(alpha * 0.66f)), Math.Max(0.9f, radius * 0.03f));
            }
        }
        else
        {
            // Classic viruses get up to 14 short spikes between 0.86r and 1.04r. At the minimum
            // scale there are 7.
            var spikeCount = ScaleCount(14, visualScale, 7);
            var innerSpikeRadius = radius * 0.86f;
            var outerSpikeRadius = radius * 1.04f;
            for (var i = 0; i < spikeCount; i++)
            {
                var angle = i / (float)spikeCount * MathF.PI * 2f + time * 0.4f;
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                var start = center + dir * innerSpikeRadius;
                var end = center + dir * outerSpikeRadius;
                spriteBatch.DrawLine(start, end, new Color(214, 255, 210, (int)(alpha * 0.62f)), Math.Max(0.9f, radius * 0.028f));
            }
        }

        if (isLeech)
        {
            var veinCount = ScaleCount(6, visualScale, 3);
            for (var i = 0; i < veinCount; ++i)
            {
                var angle = i / (float)veinCount * MathF.PI * 2f;
                // Mixing center.X into the phase makes leeches at different horizontal positions
                // ripple out of step. ripple stays between 0 and 1 and drives the vein length,
                // thickness and alpha.
                var ripple = (MathF.Sin(time * 3.4f + i * 0.9f + center.X * 0.0012f) * 0.5f) + 0.5f;
                var drift = MathF.Sin(time * 2.2f + i * 1.31f) * 0.12f;
                var animatedAngle = angle + drift;
                var dir = new Vector2(MathF.Cos(animatedAngle), MathF.Sin(animatedAngle));
                var start = center + dir * (radius * (0.24f + ripple * 0.08f));
                var end = center + dir * (radius * (0.9f + ripple * 0.12f));
                var thickness = Math.Max(1.0f, radius * (0.025f + ripple * 0.018f));
                var veinColor = new Color(248, 210, 158, (int)(alpha * (0.34f + ripple * 0.22f)));
                spriteBatch.DrawLine(start, end, veinColor, thickness);
            }
        }
        else if (isRift)
        {
            // The ring count is forced even, with a minimum of 8, so the alternating dash pattern
            // below repeats evenly around each band.
            var ringCount = MakeEven(ScaleCount(14, visualScale, 8), 8);
            for (var band = 0; band < 2; ++band)
            {
                var ringRadius = radius * (band == 0 ? 0.92f : 1.18f);
                var rotation = (band == 0 ? 2.7f : -2.1f) * time;
                for (var i = 0; i < ringCount; ++i)
                {
                    // Band 0 keeps even slots and band 1 keeps odd ones. Each dash is a fixed 0.32
                    // rad chord, and the two bands rotate in opposite directions.
                    if ((i + band) % 2 == 1)
                    {
                        continue;
                    }

                    var fromAngle = i / (float)ringCount * MathF.PI * 2f + rotation;
                    var toAngle = fromAngle + 0.32f;
                    var start = center + new Vector2(MathF.Cos(fromAngle), MathF.Sin(fromAngle)) * ringRadius;
                    var end = center + new Vector2(MathF.Cos(toAngle), MathF.Sin(toAngle)) * ringRadius;
                    spriteBatch.DrawLine(start, end, new Color(202, 238, 255, (int)(alpha * 0.52f)), Math.Max(0.9f, radius * 0.025f));
                }
            }

            var shardCount = ScaleCount(6, visualScale, 3);
            for (var i = 0; i < shardCount; ++i)
            {
                // lane spreads the shards evenly over -1..1. With 3 shards the values are -1, 0
                // and 1, so the horizontal bars sit at -0.58r, 0 and 0.58r. The ripple shortens
                // both ends of a bar together.
                var lane = shardCount == 1 ? 0f : (i / (float)(shardCount - 1) * 2f - 1f);
                var ripple = MathF.Sin(time * 4.2f + i * 0.63f) * radius * 0.18f;
                var y = lane * radius * 0.58f;
                var start = center + new Vector2(-radius * 0.62f + ripple, y);
                var end = center + new Vector2(radius * 0.62f - ripple, y);
                spriteBatch.DrawLine(start, end, new Color(170, 225, 255, (int)(alpha * 0.28f)), Math.Max(0.8f, radius * 0.018f));
            }
        }
        else if (isSplitter)
        {
            // Splitter dots sit on a circle at 58% of the radius and turn at 0.6 rad per time
            // unit.
            var lineCount = ScaleCount(5, visualScale, 3);
            var halfRadius = radius * 0.58f;
            for (var i = 0; i < lineCount; ++i)
            {
                var angle = i / (float)lineCount * MathF.PI * 2f + time * 0.6f;
                var axis = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                var point = center + axis * halfRadius;
                var dotRadius = Math.Max(0.9f, radius * 0.05f);
                spriteBatch.DrawCircle(point, dotRadius, new Color(255, 234, 208, (int)(alpha * 0.58f)));
            }
        }
        else if (isClassicVirus)
        {
            // Classic spores sit at 55% of the radius. With at least 3 of them, they turn slowly
            // at 0.35 rad per time unit.
            var sporeCount = ScaleCount(6, visualScale, 3);
            var sporeRadius = radius * 0.55f;
            for (var i = 0; i < sporeCount; ++i)
            {
                var angle = i / (float)sporeCount * MathF.PI * 2f + time * 0.35f;
                var axis = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                var sporeCenter = center + axis * sporeRadius;
                var sporeSize = Math.Max(0.8f, radius * 0.045f);
                spriteBatch.DrawCircle(sporeCenter, sporeSize, new Color(228, 255, 222, (int)(alpha * 0.52f)));
            }
        }
        // The core grows with mass. Its radius is 0.2r at zero mass, 0.29r at massIntensity 0.5,
        // and 0.38r at full mass.
        spriteBatch.DrawCircle(center, radius * (0.2f + 0.18f * massIntensity), coreColor);
        spriteBatch.DrawCircle(center + new Vector2(-radius * 0.2f, -radius * 0.22f), Math.Max(1.2f, radius * 0.2f), new Color(234, 252, 236, Math.Min(alpha, 132)));

        // There are between 2 and 5 sparks. massIntensity 0.5 gives 2 + round(1.5) = 2 + 2 = 4
        // under round-half-to-even, and massIntensity 1 gives 5.
        var microSparks = Math.Clamp(2 + (int)MathF.Round(massIntensity * 3), 2, 5);
        for (var i = 0; i < microSparks; ++i)
        {
            var angle = i / (float)microSparks * MathF.PI * 2f + time * 0.75f;
            var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            var sparkCenter = center + dir * (radius * 0.4f);
            var sparkRadius = Math.Max(0.8f, radius * 0.06f);
            var microColor = isCancer
                ? new Color(247, 221, 255, (int)(alpha * 0.7f))
                : isRift
                    ? new Color(218, 246, 255, (int)(alpha * 0.72f))
                    : isLeech
                        ? new Color(255, 235, 204, (int)(alpha * 0.69f))
                        : isSplitter
                            ? new Color(255, 236, 214, (int)(alpha * 0.7f))
                            : new Color(232, 255, 226, (int)(alpha * 0.68f));
            spriteBatch.DrawCircle(sparkCenter, sparkRadius, microColor);
        }

        {
            // Each kind has its own base facet count (Cancer 12, classic 9), and the scaled count
            // never drops below 5.
            var facetCount = ScaleCount(isCancer ? 12 : isRift ? 11 : isLeech ? 10 : isSplitter ? 11 : 9, visualScale, 5);
            for (var i = 0; i < facetCount; ++i)
            {
                // Each facet turns a little faster than the previous one (0.52 + 0.03i rad per
                // time unit), so the facets drift apart over time instead of rotating as a rigid
                // set.
                var angle = i / (float)facetCount * MathF.PI * 2f + time * (0.52f + i * 0.03f);
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // Facets start at 0.82r and extend outward. Their length follows the shared pulse
                // plus a per-facet sine, and is multiplied by a per-kind factor from 1 (classic)
                // to 1.26 (Cancer).
                var shellLength = radius * (0.14f + 0.18f * pulse + 0.06f * MathF.Sin(time * 3.4f + i)) * (isCancer ? 1.26f : isRift ? 1.18f : isLeech ? 1.12f : isSplitter ? 1.16f : 1f);
                var shellStart = center + dir * (radius * 0.82f);
                var shellEnd = shellStart + dir * shellLength;
                spriteBatch.DrawLine(shellStart, shellEnd,
                    isCancer
                        ? new Color(229, 154, 232, (int)(alpha * 0.34f))
                        : isRift
                            ? new Color(172, 224, 255, (int)(alpha * 0.35f))
                            : isLeech
                                ? new Color(244, 207, 143, (int)(alpha * 0.33f))
                                : isSplitter
                                    ? new Color(246, 200, 144, (int)(alpha * 0.34f))
                                    : new Color(184, 247, 176, (int)(alpha * 0.33f)),
                    Math.Max(1f, radius * 0.03f));
            }
        }

        if (isCancer)
        {
            // Cancer barnacles orbit at 1.30r to 1.54r. Each has its own angular speed of 0.8 +
            // 0.12i rad per time unit, so they spread unevenly around the body.
            var appendageCount = ScaleCount(5, visualScale, 3);
            for (var i = 0; i < appendageCount; ++i)
            {
                var angle = i / (float)appendageCount * MathF.PI * 2f + time * (0.8f + i * 0.12f);
                var extension = radius * (1.42f + 0.12f * MathF.Sin(time * 1.6f + i));
                var barnacleCenter = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * extension;
                var barnacleRadius = Math.Max(2f, radius * (0.18f + 0.03f * MathF.Sin(time * 2.6f + i)));
                // Even-indexed barnacles are green and odd-indexed ones are brown. With an odd
                // count, the first and last neighbours share a colour.
                var isGreenBarnacle = i % 2 == 0;
                var barnacleColor = isGreenBarnacle
                    ? new Color(92, 181, 102, Math.Min(255, alpha))
                    : new Color(144, 106, 98, Math.Min(255, alpha));
                var barnacleStroke = isGreenBarnacle
                    ? new Color(31, 68, 41, Math.Min(255, alpha))
                    : new Color(72, 46, 44, Math.Min(255, alpha));
                // A small dark circle offset down and right is drawn under each barnacle before
                // its fill.
                spriteBatch.DrawCircle(barnacleCenter + new Vector2(barnacleRadius * 0.12f, barnacleRadius * 0.18f), barnacleRadius * 0.9f, new Color(7, 12, 19, Math.Min(alpha, 38)));
                spriteBatch.DrawCircle(barnacleCenter, barnacleRadius, barnacleColor);
                if (drawBorder)
                {
                    spriteBatch.DrawCircle(barnacleCenter, barnacleRadius, barnacleStroke, false, Math.Max(0.8f, barnacleRadius * 0.16f));
                }
            }
        }
    }

    /// <summary>
    /// Changes the array in place. Each point is moved away from center by scale and then shifted
    /// by offset, so scale 1 applies only the shift.
    /// </summary>
    private static void ApplyOffsetAndScalePointsInPlace(Vector2[] source, Vector2 center, Vector2 offset, float scale)
    {
        for (var i = 0; i < source.Length; ++i)
        {
            source[i] = center + (source[i] - center) * scale + offset;
        }
    }

    /// <summary>
    /// Builds a closed star outline around center. Even-indexed points use a spike factor above 1
    /// and odd-indexed points a factor below 1. The whole shape breathes, ripples per point, and
    /// wobbles slightly sideways over time.
    /// </summary>
    private static Vector2[] BuildVirusShellPoints(
        Vector2 center,
        float radius,
        float time,
        float storedMass,
        AbsorbSimulation.VirusKind virusType,
        float phaseOffset = 0f)
    {
        var isCancer = virusType == AbsorbSimulation.VirusKind.Cancer;
        var isLeech = virusType == AbsorbSimulation.VirusKind.Leech;
        var isRift = virusType == AbsorbSimulation.VirusKind.Rift;
        var isSplitter = virusType == AbsorbSimulation.VirusKind.Splitter;
        var isClassicVirus = !isCancer && !isLeech && !isRift && !isSplitter;
        var massIntensity = Math.Clamp(storedMass / 14f, 0f, 1f);
        // This uses the radius it receives, which for classic viruses is already 1.22× larger. Its
        // point count can therefore differ from the scale DrawVirus uses for its own details.
        var visualScale = Math.Clamp(radius / 120f, 0.5f, 1f);
        var pointCount = ScaleCount(isCancer ? 20 : isRift ? 22 : isLeech ? 18 : isSplitter ? 18 : 20, visualScale, 10);
        // The outline alternates spike and valley. An odd count would put two spike points next to
        // each other at the index wrap, so one point is added. For example, Rift at scale 0.5
        // gives 11, which becomes 12.
        if (pointCount % 2 == 1) pointCount += 1;
        var points = new Vector2[pointCount];
        // Heavier viruses are drawn up to 5% (classic) to 8% (Cancer) larger at full mass.
        var baseScale = 1.0f + massIntensity * (isCancer ? 0.08f : isRift ? 0.074f : isLeech ? 0.065f : isSplitter ? 0.07f : 0.05f);

        // timeNoise runs between 0 and 1 at a per-kind speed. phaseOffset desynchronises the
        // breathing between kinds.
        var timeNoise = 0.5f + 0.5f * MathF.Sin(time * (isCancer ? 6.6f : isRift ? 7.3f : isLeech ? 5.9f : isSplitter ? 6.1f : 5.4f) + phaseOffset);
        // The eased value is doubled and shifted down by 1 so that the breathing centres on 1. It
        // is then scaled by the per-kind amplitude, for example 0.06 for Cancer.
        var breath = 1.0f + ((AnimationSmoothing.EaseInOutSine(timeNoise) * 2f - 1f) * (isCancer ? 0.06f : isRift ? 0.07f : isLeech ? 0.052f : isSplitter ? 0.06f : 0.045f));
        for (var i = 0; i < pointCount; ++i)
        {
            var angle = i / (float)pointCount * MathF.PI * 2f + phaseOffset;
            var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            // Cancer has the sharpest contrast, with spikes at 1.31 and valleys at 0.78. Classic
            // has the mildest, at 1.12 and 0.9.
            var spikeFactor = i % 2 == 0
                ? (isCancer ? 1.31f : isRift ? 1.28f : isLeech ? 1.24f : isSplitter ? 1.22f : 1.12f)
                : (isCancer ? 0.78f : isRift ? 0.8f : isLeech ? 0.82f : isSplitter ? 0.84f : 0.9f);
            // detail is a travelling sine around the outline. Its amplitude goes from 0.05
            // (classic) to 0.09 (Cancer) and it is added to breath, not multiplied.
            var detail = MathF.Sin(time * (isCancer ? 6.3f : isRift ? 4.8f : isLeech ? 5.4f : isSplitter ? 5.8f : 5.2f) + angle * (isCancer ? 2.1f : 2.4f)) * (isCancer ? 0.09f : isRift ? 0.08f : isLeech ? 0.07f : isSplitter ? 0.065f : 0.05f);
            // Example: radius 100, a Cancer spike, baseScale 1.08, breath 1 and detail 0 give 100
            // × 1.08 × 1.31 ≈ 141.
            var distance = radius * baseScale * spikeFactor * (breath + detail);
            points[i] = center + dir * distance;
        }

        // The wiggle is capped at 6 pixels. After the 0.2 factor below, the whole outline shifts
        // by at most 1.2 per axis. At radius 20 the limit is 0.64.
        var wiggle = MathF.Min(radius * 0.16f, 6f);
        var offset = new Vector2(
            MathF.Sin(time * 1.1f + radius * 0.01f) * wiggle,
            MathF.Cos(time * 1.3f + radius * 0.015f) * wiggle);
        // Only a translation is applied here. The scale of 1 leaves the shape's size unchanged.
        ApplyOffsetAndScalePointsInPlace(points, center, offset * 0.2f, 1f);
        return points;
    }

    /// <summary>
    /// Scales a detail count by visualScale, rounding halves to even, and never returns less than
    /// minCount. For example, (14, 0.5, 7) gives 7 and (6, 0.75, 3) gives 4.
    /// </summary>
    private static int ScaleCount(int baseCount, float scale, int minCount)
    {
        return Math.Max(minCount, (int)MathF.Round(baseCount * scale));
    }

    /// <summary>
    /// Raises value to at least minEven, then adds one if the result is odd. For example, (11, 8)
    /// gives 12 and (5, 8) gives 8.
    /// </summary>
    private static int MakeEven(int value, int minEven)
    {
        var evenValue = Math.Max(minEven, value);
        if (evenValue % 2 == 1) ++evenValue;
        return evenValue;
    }
}
