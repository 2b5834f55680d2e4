/*
 * Renders the client's view of a world snapshot each frame and turns local devices into player
 * input. DrawWorldSnapshot first runs UpdateWorldCamera, which sets gameplayCamera and
 * gameplayZoom, then derives the world-space cull bounds that the entity passes, the grid and the
 * minimap all read, and draws every layer back to front inside one batch Begin/End. Cell masses
 * are smoothed per cell id through animation channels, and channels for ids missing from a
 * snapshot are removed in the same pass. BuildPlayerInput keeps previous button states between
 * calls so split and eject fire once per press, while DrawFpsOverlay keeps a rolling history that
 * it draws in its own batch.
 */
using System.Diagnostics;
using Absorb.Rendering;
using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;

namespace Absorb;

public sealed partial class AbsorbGame
{
    /// <summary>
    /// Animation channel names for camera position and zoom; UpdateWorldCamera snaps or eases them,
    /// and the values it gets back become the frame's camera.
    /// </summary>
    private const string CameraChannel = "absorb.world.camera";
    private const string ZoomChannel = "absorb.world.zoom";
    /// <summary>
    /// World-unit radius used both to cull pellets and to draw them; the on-screen radius is
    /// floored at 1.5 pixels so pellets stay visible when zoomed far out.
    /// </summary>
    private const float PelletRadius = 5f;
    /// <summary>
    /// Compared against the squared stick length, so the stick must pass a length of 0.2 before it
    /// overrides keys and mouse.
    /// </summary>
    private const float StickDeadZone = 0.2f;
    /// <summary>
    /// Picked by pellet id with the sign bit masked off, so negative ids still give an index in
    /// range; id 13 picks entry 13 % 8 = 5.
    /// </summary>
    private static readonly Color[] PelletColors =
    {
        new Color(236, 94, 112), new Color(88, 190, 120), new Color(80, 150, 230), new Color(246, 196, 64),
        new Color(168, 104, 220), new Color(64, 198, 196), new Color(244, 142, 60), new Color(232, 110, 186)
    };

    /// <summary>
    /// Holds the position and zoom DrawWorldSnapshot projects with; UpdateWorldCamera copies the
    /// gameplay camera into it every frame.
    /// </summary>
    private readonly Camera2D worldCamera = new();
    private readonly Stopwatch worldClock = Stopwatch.StartNew();
    /// <summary>
    /// Ids that currently own a mass animation channel, kept across frames so channels of vanished
    /// cells can be found and removed.
    /// </summary>
    private readonly HashSet<int> activeCellMassChannelIds = new();
    /// <summary>
    /// Ids seen in the current snapshot, rebuilt every frame and compared against the active set.
    /// </summary>
    private readonly HashSet<int> frameCellMassChannelIds = new();
    /// <summary>
    /// Scratch list of ids to drop, filled first because the active set cannot change while it is
    /// enumerated.
    /// </summary>
    private readonly List<int> staleCellMassChannelIds = new();
    /// <summary>
    /// Smoothed mass per cell id for this frame, used both for draw order and for the drawn radius.
    /// </summary>
    private readonly Dictionary<int, float> smoothedCellMassScratch = new();
    /// <summary>
    /// Raw mass from the previous frame, used to detect a sudden drop and snap the smoothed mass
    /// instead of easing it.
    /// </summary>
    private readonly Dictionary<int, float> previousRawCellMassById = new();
    /// <summary>
    /// Clock time at which each burst event id first appeared; the 0.8 second animation is timed
    /// from it and entries older than 10 seconds are pruned.
    /// </summary>
    private readonly Dictionary<int, float> burstFirstSeenSeconds = new();
    private readonly List<CellSnapshot> cellDrawOrder = new();
    /// <summary>
    /// Frames-per-second samples of at least a quarter second each, capped at 90 entries.
    /// </summary>
    private readonly List<float> fpsHistory = new();
    private Vector2 gameplayCamera;
    private float gameplayZoom = 1f;
    /// <summary>
    /// False until the first camera update, which therefore snaps to its target instead of easing
    /// toward it.
    /// </summary>
    private bool gameplayCameraInitialized;
    /// <summary>
    /// Starts at int.MinValue so the first owner id seen counts as a change; any later owner change
    /// also snaps the camera.
    /// </summary>
    private int gameplayCameraOwnerId = int.MinValue;
    /// <summary>
    /// Set once the local owner has had mass; after that, losing all cells freezes the camera
    /// instead of jumping to the whole-world view.
    /// </summary>
    private bool gameplayCameraHadTrackedCell;
    private bool gameplayCullBoundsValid;
    /// <summary>
    /// Visible world area computed from the gameplay camera each frame, read by the grid, the
    /// minimap viewport box and the cull checks.
    /// </summary>
    private float gameplayCullMinX;
    private float gameplayCullMaxX;
    private float gameplayCullMinY;
    private float gameplayCullMaxY;
    /// <summary>
    /// Starts at zero, so the first frame's dt is large and gets clamped to 0.1.
    /// </summary>
    private double lastWorldDrawSeconds;
    private double lastFpsFrameSeconds;
    private float fpsSampleSeconds;
    private int fpsSampleFrames;
    /// <summary>
    /// Previous held states of split and eject, used for rising-edge detection in BuildPlayerInput.
    /// </summary>
    private bool splitHeldBefore;
    private bool ejectHeldBefore;

    /// <summary>
    /// Later layers cover earlier ones: backdrop, world fill, grid, border, pellets, flowers,
    /// ejected blobs, viruses, cells, bursts and minimap. The camera is updated before anything is
    /// projected so ToScreen uses this frame's position.
    /// </summary>
    public void DrawWorldSnapshot(GraphicsDrawer batch, WorldSnapshot snapshot, int localOwnerId, bool roundEnded)
    {
        var now = worldClock.Elapsed.TotalSeconds;
        // Clamping keeps a stall or the first frame from throwing the springs far off; a 0.5
        // second hitch is treated as 0.1.
        var dt = Math.Clamp((float)(now - lastWorldDrawSeconds), 0f, 0.1f);
        lastWorldDrawSeconds = now;
        var time = (float)now;
        var profile = GetSmoothingProfile(ConfiguredAnimationSmoothing);
        var animator = SceneSystem.AnimationManager;
        UpdateWorldCamera(snapshot, localOwnerId, roundEnded, profile, dt);
        var zoom = worldCamera.Zoom;
        var camera = worldCamera.Position;
        var halfScreen = new Vector2(ScreenWidth * 0.5f, ScreenHeight * 0.5f);
        // Offsets from the camera, scales by zoom and centres: with camera (1000, 1000), zoom 0.5
        // and a 1366 by 768 screen, world point (1200, 1000) lands at (783, 384).
        Vector2 ToScreen(float x, float y) => new Vector2((x - camera.X) * zoom, (y - camera.Y) * zoom) + halfScreen;
        // Culling uses gameplayCamera and gameplayZoom, which were just copied into worldCamera,
        // so it matches what is drawn.
        GetWorldCullBounds(gameplayCamera, gameplayZoom, 0f, out gameplayCullMinX, out gameplayCullMaxX, out gameplayCullMinY, out gameplayCullMaxY);
        gameplayCullBoundsValid = true;

        var flowDirection = Vector2.Zero;
        var flowStrength = 0f;
        if (ConfiguredWaveMotion)
        {
            // The flow origin trails the camera, and its lag gives the grid wave's direction and
            // amount; a lag of 15 world units gives strength 0.5, and 30 or more gives the full 1.
            var origin = animator.AnimateVector2("absorb.world.flow.origin", gameplayCamera, dt, profile.FlowDuration, profile.FlowSpringPosition);
            var lag = gameplayCamera - origin;
            var lagLength = MathF.Sqrt(lag.LengthSquared());
            // A lag of 0.01 or less yields a zero direction rather than dividing by a near-zero
            // length.
            flowDirection = animator.DampVector2("absorb.world.flow.direction", lagLength > 0.01f ? lag / lagLength : Vector2.Zero, dt, profile.FlowSpringVelocity);
            flowStrength = animator.AnimateFloat("absorb.world.flow.strength", Math.Clamp(lagLength / 30f, 0f, 1f), dt, profile.VortexDuration);
        }

        var worldTopLeft = ToScreen(0f, 0f);
        var worldBottomRight = ToScreen(snapshot.WorldWidth, snapshot.WorldHeight);
        var worldRect = new Rectangle((int)worldTopLeft.X, (int)worldTopLeft.Y, (int)(worldBottomRight.X - worldTopLeft.X), (int)(worldBottomRight.Y - worldTopLeft.Y));
        batch.Begin();
        // The outer backdrop is drawn only when some world edge is on screen; otherwise the world
        // fill covers everything.
        if (worldRect.X > 0 || worldRect.Y > 0 || worldRect.Right < ScreenWidth || worldRect.Bottom < ScreenHeight)
        {
            batch.DrawRectangle(new Rectangle(0, 0, ScreenWidth, ScreenHeight), new Color(214, 223, 234));
        }

        batch.DrawRectangle(worldRect, new Color(242, 246, 250));
        DrawWorldGrid(batch, snapshot, ToScreen, zoom, time, flowDirection, flowStrength);
        // The border is at least 2 pixels thick so it stays visible at low zoom.
        batch.DrawRectangle(worldRect, new Color(150, 166, 188), false, Math.Max(2f, 6f * zoom));

        for (var i = 0; i < snapshot.Pellets.Count; i++)
        {
            var pellet = snapshot.Pellets[i];
            if (!IsOutsideGameplayCullBounds(new Vector2(pellet.X, pellet.Y), PelletRadius))
            {
                batch.DrawCircle(ToScreen(pellet.X, pellet.Y), Math.Max(1.5f, PelletRadius * zoom), PelletColors[(pellet.Id & 0x7fffffff) % PelletColors.Length]);
            }
        }

        foreach (var flower in snapshot.Flowers)
        {
            if (IsOutsideGameplayCullBounds(new Vector2(flower.X, flower.Y), flower.Radius))
            {
                continue;
            }

            var center = ToScreen(flower.X, flower.Y);
            var radius = flower.Radius * zoom;
            // Five petals 0.4π apart turn at 0.3 radians per second, with the flower id offsetting
            // the phase so flowers do not turn in step.
            for (var petal = 0; petal < 5; petal++)
            {
                var angle = (petal * MathF.PI * 0.4f) + (time * 0.3f) + flower.Id;
                batch.DrawCircle(center + (new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius * 0.55f), radius * 0.48f, new Color(240, 150, 190, 230));
            }

            batch.DrawCircle(center, radius * 0.4f, new Color(250, 210, 90));
        }

        foreach (var blob in snapshot.EjectedMasses)
        {
            // Blobs are sized with the cell radius formula; without a skin they use their own
            // colour with a border darkened by 25 percent, and they get no wobble.
            var radius = AbsorbSimulation.GetCellRadius(blob.Mass);
            if (!IsOutsideGameplayCullBounds(new Vector2(blob.X, blob.Y), radius))
            {
                var skin = GetCellSkin(blob.SkinId);
                var color = skin?.Primary ?? new Color(blob.R, blob.G, blob.B);
                DrawBody(batch, skin?.Shape ?? SkinShape.Circle, ToScreen(blob.X, blob.Y), radius * zoom, Vector2.Zero, color, skin?.Accent ?? color.Darken(0.25f), blob.Id, time, 0f);
            }
        }

        foreach (var virus in snapshot.Viruses)
        {
            if (IsOutsideGameplayCullBounds(new Vector2(virus.X, virus.Y), virus.Radius * 1.5f))
            {
                continue;
            }

            var renderer = GetRenderVirus(virus.Type);
            // The renderer returned for this virus type gets this virus's stored mass before each
            // draw.
            renderer.StoredMass = virus.StoredMass;
            var center = ToScreen(virus.X, virus.Y);
            var virusTime = time + (virus.Id * 0.37f);
            if (ConfiguredEntityShadows)
            {
                renderer.DrawShadow(batch, center, virus.Radius * zoom, virusTime);
            }

            renderer.Draw(batch, center, virus.Radius * zoom, virusTime, 255, ConfiguredEntityBorders);
        }

        frameCellMassChannelIds.Clear();
        smoothedCellMassScratch.Clear();
        foreach (var cell in snapshot.Cells)
        {
            var channel = $"absorb.world.cell.mass.{cell.Id}";
            // A raw mass under 70 percent of the last one counts as a split, so the shown mass
            // jumps instead of easing: 200 to 100 is below 140 and snaps, while 200 to 150 eases.
            var split = previousRawCellMassById.TryGetValue(cell.Id, out var previousMass) && cell.Mass < previousMass * 0.7f;
            smoothedCellMassScratch[cell.Id] = split
                ? animator.SnapFloat(channel, cell.Mass)
                : animator.DampFloat(channel, cell.Mass, dt, profile.RenderSpringPosition);
            previousRawCellMassById[cell.Id] = cell.Mass;
            frameCellMassChannelIds.Add(cell.Id);
            activeCellMassChannelIds.Add(cell.Id);
        }

        // Every id with a channel that is absent from this snapshot loses its channel and its last
        // raw mass, so a reused id never compares against a stale mass.
        staleCellMassChannelIds.Clear();
        staleCellMassChannelIds.AddRange(activeCellMassChannelIds.Where(id => !frameCellMassChannelIds.Contains(id)));
        foreach (var id in staleCellMassChannelIds)
        {
            animator.RemoveAnimationChannel($"absorb.world.cell.mass.{id}");
            activeCellMassChannelIds.Remove(id);
            previousRawCellMassById.Remove(id);
        }

        cellDrawOrder.Clear();
        cellDrawOrder.AddRange(snapshot.Cells);
        // Ascending smoothed mass draws smaller cells first, so larger cells cover them.
        cellDrawOrder.Sort((a, b) => smoothedCellMassScratch[a.Id].CompareTo(smoothedCellMassScratch[b.Id]));
        foreach (var cell in cellDrawOrder)
        {
            var radius = AbsorbSimulation.GetCellRadius(smoothedCellMassScratch[cell.Id]);
            // The radius comes from smoothed mass so culling matches the drawn size, with a 1.3
            // times margin.
            if (IsOutsideGameplayCullBounds(new Vector2(cell.X, cell.Y), radius * 1.3f))
            {
                continue;
            }

            var center = ToScreen(cell.X, cell.Y);
            var screenRadius = radius * zoom;
            var skin = GetCellSkin(cell.SkinId);
            var color = skin?.Primary ?? new Color(cell.R, cell.G, cell.B);
            if (ConfiguredEntityShadows)
            {
                batch.DrawCircle(center + new Vector2(screenRadius * 0.06f, screenRadius * 0.1f), screenRadius * 1.04f, new Color(10, 18, 30, 46));
            }

            // Effects are drawn in two passes around the body, behind before it and front after
            // it, and each effect draws in only one of them.
            DrawSkinEffect(batch, skin?.Effect ?? SkinEffect.None, center, screenRadius, skin?.Accent ?? color, time + cell.Id, true);
            // A non-zero wobble makes DrawBody take its polygon path even for circle shapes.
            DrawBody(batch, skin?.Shape ?? SkinShape.Circle, center, screenRadius, new Vector2(cell.Vx, cell.Vy), color, skin?.Accent ?? color.Darken(0.25f), cell.Id, time, ConfiguredWaveMotion ? 0.035f : 0f);
            DrawSkinEffect(batch, skin?.Effect ?? SkinEffect.None, center, screenRadius, skin?.Accent ?? color, time + cell.Id, false);
            DrawCellLabels(batch, cell, center, screenRadius);
        }

        DrawBurstEvents(batch, snapshot, ToScreen, zoom, time);
        if (ConfiguredMiniMap)
        {
            DrawMiniMap(batch, snapshot, localOwnerId);
        }

        batch.End();
    }

    /// <summary>
    /// Picks a target position and zoom from the local owner's cells, eases or snaps toward it, and
    /// writes the result into worldCamera.
    /// </summary>
    private void UpdateWorldCamera(WorldSnapshot snapshot, int ownerId, bool roundEnded, SmoothingProfile profile, float dt)
    {
        var animator = SceneSystem.AnimationManager;
        // A first call or a change of local owner snaps straight to the target.
        var snap = !gameplayCameraInitialized || gameplayCameraOwnerId != ownerId;
        var mass = 0f;
        var weighted = Vector2.Zero;
        foreach (var cell in snapshot.Cells)
        {
            if (cell.OwnerId == ownerId)
            {
                // Each cell's weight is floored at 1 so cells under 1 mass still pull the centre.
                var m = Math.Max(1f, cell.Mass);
                mass += m;
                weighted += new Vector2(cell.X, cell.Y) * m;
            }
        }

        // Scale of the screen relative to 1366 by 768, taking the tighter of the two ratios.
        var uiZoom = Math.Min(ScreenWidth / 1366f, ScreenHeight / 768f);
        Vector2 target;
        float targetZoom;
        // Once the round has ended, or the owner has lost every cell after having some, the camera
        // holds its last position and zoom.
        if (!snap && (roundEnded || (mass <= 0f && gameplayCameraHadTrackedCell)))
        {
            target = gameplayCamera;
            targetZoom = gameplayZoom;
        }
        else if (mass > 0f)
        {
            target = weighted / mass;
            // Zoom shrinks as the combined radius grows: radii up to 30 give 1.6, radius 120 gives
            // 1.6 × 0.25^0.45 ≈ 0.86, and the result stays within 0.2 to 1.6 before the screen
            // scale.
            targetZoom = uiZoom * Math.Clamp(1.6f * MathF.Pow(30f / Math.Max(30f, AbsorbSimulation.GetCellRadius(mass)), 0.45f), 0.2f, 1.6f);
        }
        else
        {
            // With nothing tracked yet the camera centres on the world and fits all of it with an
            // 8 percent margin; a 3000 by 3000 world on 1366 by 768 gives about 0.236.
            target = new Vector2(snapshot.WorldWidth * 0.5f, snapshot.WorldHeight * 0.5f);
            targetZoom = Math.Max(0.05f, Math.Min(ScreenWidth / Math.Max(1f, snapshot.WorldWidth), ScreenHeight / Math.Max(1f, snapshot.WorldHeight)) * 0.92f);
        }

        if (snap)
        {
            gameplayCamera = animator.SnapVector2(CameraChannel, target);
            gameplayZoom = animator.SnapFloat(ZoomChannel, targetZoom);
            // Cleared on a snap, then set again below if the owner has mass this frame.
            gameplayCameraHadTrackedCell = false;
        }
        else
        {
            // Position follows a timed spring while zoom uses a damped spring.
            gameplayCamera = animator.AnimateVector2(CameraChannel, target, dt, profile.CameraDuration, profile.SpringPosition);
            gameplayZoom = animator.DampFloat(ZoomChannel, targetZoom, dt, profile.SpringVelocity);
        }

        gameplayCameraInitialized = true;
        gameplayCameraOwnerId = ownerId;
        gameplayCameraHadTrackedCell |= mass > 0f;
        worldCamera.Position = gameplayCamera;
        worldCamera.Zoom = gameplayZoom;
    }

    private void DrawWorldGrid(GraphicsDrawer batch, WorldSnapshot snapshot, Func<float, float, Vector2> toScreen, float zoom, float time, Vector2 flowDirection, float flowStrength)
    {
        var spacing = 50f;
        // Spacing doubles until lines are at least 14 pixels apart: at zoom 0.1, 50 gives 5
        // pixels, 100 gives 10 and 200 gives 20, so 200 is used.
        while (spacing * zoom < 14f)
        {
            spacing *= 2f;
        }

        var color = new Color(222, 229, 238);
        // Amplitude in pixels grows from 2 to 8 with flow strength and scales with zoom; twelve
        // segments let lines bend, while one straight segment suffices without waves.
        var wave = ConfiguredWaveMotion ? (2f + (6f * flowStrength)) * zoom : 0f;
        var segments = ConfiguredWaveMotion ? 12 : 1;
        // Starts are floored to a multiple of spacing so lines stay fixed in world space as the
        // camera moves, and every range is clamped to the world.
        var minX = Math.Max(0f, MathF.Floor(gameplayCullMinX / spacing) * spacing);
        var minY = Math.Max(0f, MathF.Floor(gameplayCullMinY / spacing) * spacing);
        var maxX = Math.Min(snapshot.WorldWidth, gameplayCullMaxX);
        var maxY = Math.Min(snapshot.WorldHeight, gameplayCullMaxY);
        for (var pass = 0; pass < 2; pass++)
        {
            var vertical = pass == 0;
            for (var line = vertical ? minX : minY; line <= (vertical ? maxX : maxY); line += spacing)
            {
                var from = vertical ? minY : minX;
                var to = vertical ? maxY : maxX;
                var previous = Vector2.Zero;
                for (var s = 0; s <= segments; s++)
                {
                    var along = from + ((to - from) * s / segments);
                    var point = vertical ? toScreen(line, along) : toScreen(along, line);
                    // Phase mixes position along the line, the line's own coordinate and time, so
                    // the wave travels and neighbouring lines differ.
                    var phase = MathF.Sin((along * 0.012f) + (line * 0.02f) + (time * 1.6f));
                    // Each point moves sideways to its line and along the flow direction by the
                    // same phase-scaled amount.
                    point += (vertical ? new Vector2(1f, 0f) : new Vector2(0f, 1f)) * (phase * wave) + (flowDirection * (phase * wave));
                    if (s > 0)
                    {
                        batch.DrawLine(previous, point, color, 1f);
                    }

                    previous = point;
                }
            }
        }
    }

    /// <summary>
    /// Null for an empty or default skin id makes callers fall back to the entity's own colours and
    /// circle shape.
    /// </summary>
    private SkinDefinition? GetCellSkin(string skinId) =>
        string.IsNullOrWhiteSpace(skinId) || string.Equals(skinId, DefaultSkinId, StringComparison.OrdinalIgnoreCase) ? null : FindSkin(skinId);

    private void DrawBody(GraphicsDrawer batch, SkinShape shape, Vector2 center, float radius, Vector2 forward, Color fill, Color border, int id, float time, float wobble)
    {
        // Plain circles without wobble take a fast path of one filled circle and an optional
        // border sized at 6 percent of the radius within 1.5 to 6 pixels.
        if (shape == SkinShape.Circle && wobble <= 0f)
        {
            batch.DrawCircle(center, radius, fill);
            if (ConfiguredEntityBorders)
            {
                batch.DrawCircle(center, radius, border, false, Math.Clamp(radius * 0.06f, 1.5f, 6f));
            }

            return;
        }

        Span<Vector2> points = stackalloc Vector2[SkinShapeHelper.MaxPoints];
        // Fewer than three points cannot form a polygon, so nothing is drawn.
        var count = SkinShapeHelper.BuildShapePoints(shape, center, radius, forward, points);
        if (count < 3)
        {
            return;
        }

        var polygon = new Vector2[count];
        for (var i = 0; i < count; i++)
        {
            // Each vertex is scaled radially by a three-lobed sine that turns over time and is
            // offset by id; a wobble of 0.035 varies the radius by up to 3.5 percent.
            var scale = 1f + (wobble * MathF.Sin((i * MathF.Tau * 3f / count) + (time * 3.2f) + id));
            polygon[i] = center + ((points[i] - center) * scale);
        }

        batch.DrawPolygon(polygon, fill);
        if (ConfiguredEntityBorders)
        {
            batch.DrawPolygon(polygon, border, false, Math.Clamp(radius * 0.06f, 1.5f, 6f));
        }
    }

    /// <summary>
    /// Effects not matching the requested pass, and SkinEffect.None, draw nothing; pulse runs
    /// between 0 and 1.
    /// </summary>
    private static void DrawSkinEffect(GraphicsDrawer batch, SkinEffect effect, Vector2 center, float radius, Color accent, float time, bool behind)
    {
        var pulse = 0.5f + (0.5f * MathF.Sin(time * 3f));
        switch (effect)
        {
            case SkinEffect.Halo when behind:
                batch.DrawCircle(center, radius * 1.22f, accent.WithAlpha(54));
                break;
            case SkinEffect.Pulse when behind:
                batch.DrawCircle(center, radius * (1.06f + (0.1f * pulse)), accent.WithAlpha((byte)(40 + (60 * pulse))));
                break;
            case SkinEffect.Ripple when !behind:
                // Progress repeats every 1.25 seconds, growing the ring to 1.35 times the radius
                // while alpha fades from 200 to 0.
                var ripple = (time * 0.8f) % 1f;
                batch.DrawCircle(center, radius * (1f + (0.35f * ripple)), accent.WithAlpha((byte)(200 * (1f - ripple))), false, 2f);
                break;
            case SkinEffect.Orbit when !behind:
                batch.DrawCircle(center + (new Vector2(MathF.Cos(time * 2.4f), MathF.Sin(time * 2.4f)) * radius * 1.15f), Math.Max(2f, radius * 0.1f), accent);
                break;
            case SkinEffect.Sparks when !behind:
                for (var i = 0; i < 4; i++)
                {
                    // Flooring time × 6 makes the four sparks jump 0.9 radians six times per
                    // second instead of rotating smoothly.
                    var angle = (i * MathF.PI * 0.5f) + (MathF.Floor(time * 6f) * 0.9f);
                    var direction = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                    batch.DrawLine(center + (direction * radius * 1.02f), center + (direction * radius * 1.2f), accent.WithAlpha(220), 2f);
                }

                break;
        }
    }

    private void DrawCellLabels(GraphicsDrawer batch, CellSnapshot cell, Vector2 center, float radius)
    {
        // Labels are skipped without a font or when the cell is under 14 pixels in radius.
        if (UiFont == null || radius < 14f)
        {
            return;
        }

        // Name size is 34 percent of the radius within 10 to 48, mass size two thirds of it but at
        // least 9; a 60 pixel radius gives 20 and 13.
        var nameSize = (int)Math.Clamp(radius * 0.34f, 10f, 48f);
        var massText = ((int)cell.Mass).ToString();
        var massSize = Math.Max(9, nameSize * 2 / 3);
        var nameY = center.Y - (nameSize * 0.62f);
        if (!string.IsNullOrWhiteSpace(cell.Name))
        {
            DrawOutlinedText(batch, cell.Name, nameSize, new Vector2(center.X - (UiFont.MeasureString(cell.Name, (uint)nameSize).X * 0.5f), nameY));
        }

        // Both lines are centred on measured width, and the mass sits below the name position even
        // when there is no name.
        DrawOutlinedText(batch, massText, massSize, new Vector2(center.X - (UiFont.MeasureString(massText, (uint)massSize).X * 0.5f), nameY + (nameSize * 1.15f)));
    }

    private void DrawOutlinedText(GraphicsDrawer batch, string text, int size, Vector2 position)
    {
        // A dark translucent copy offset down-right by a fourteenth of the size, at least 1 pixel,
        // goes under the white text.
        var offset = Math.Max(1f, size / 14f);
        batch.DrawString(text, UiFont!, size, position + new Vector2(offset, offset), new Color(20, 28, 40, 170));
        batch.DrawString(text, UiFont!, size, position, Color.White);
    }

    private void DrawBurstEvents(GraphicsDrawer batch, WorldSnapshot snapshot, Func<float, float, Vector2> toScreen, float zoom, float time)
    {
        foreach (var burst in snapshot.BurstEvents)
        {
            // Timing starts from the frame a burst id first appears on this client, not from the
            // simulation.
            if (!burstFirstSeenSeconds.TryGetValue(burst.EventId, out var seen))
            {
                burstFirstSeenSeconds[burst.EventId] = seen = time;
            }

            // Age runs from 0 to 1 over 0.8 seconds; finished bursts are skipped but stay in the
            // dictionary until pruning.
            var age = (time - seen) / 0.8f;
            if (age >= 1f || IsOutsideGameplayCullBounds(new Vector2(burst.X, burst.Y), 200f))
            {
                continue;
            }

            var center = toScreen(burst.X, burst.Y);
            var color = burst.IsVirusExplosion ? new Color(96, 186, 112) : new Color(242, 164, 84);
            var alpha = (byte)(220 * (1f - age));
            // The ring grows from 20 to 170 world units as alpha fades from 220 to 0.
            batch.DrawCircle(center, (20f + (150f * age)) * zoom, color.WithAlpha(alpha), false, Math.Max(1.5f, 4f * zoom));
            // Between 4 and 16 fragments, spread evenly and rotated by event id, fly out from 30
            // to 150 world units.
            var pieces = Math.Clamp(burst.FoodCount, 4, 16);
            for (var i = 0; i < pieces; i++)
            {
                var angle = (i * MathF.PI * 2f / pieces) + burst.EventId;
                batch.DrawCircle(center + (new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (30f + (120f * age)) * zoom), Math.Max(1.5f, 4f * zoom), color.WithAlpha(alpha));
            }
        }

        // Ids first seen over 10 seconds ago are copied to a list before removal, since the
        // dictionary cannot change while enumerated.
        foreach (var id in burstFirstSeenSeconds.Where(pair => time - pair.Value > 10f).Select(pair => pair.Key).ToList())
        {
            burstFirstSeenSeconds.Remove(id);
        }
    }

    private void DrawMiniMap(GraphicsDrawer batch, WorldSnapshot snapshot, int localOwnerId)
    {
        // 160 pixels scaled by the screen ratio clamped to 0.72 to 1.4.
        var size = (int)(160f * Math.Clamp(Math.Min(ScreenWidth / 1366f, ScreenHeight / 768f), 0.72f, 1.4f));
        // With the FPS panel shown, the minimap starts at y 120, below that panel's bottom at y
        // 108.
        var top = ConfiguredFpsStats ? 120 : 14;
        var rect = new Rectangle(ScreenWidth - size - 14, top, size, size);
        batch.DrawRectangleRounded(rect, 8f, new Color(17, 26, 39, 120));
        // Separate X and Y scales fit the whole world inside a 4 pixel inset, so a non-square
        // world is stretched.
        var scaleX = (size - 8f) / Math.Max(1f, snapshot.WorldWidth);
        var scaleY = (size - 8f) / Math.Max(1f, snapshot.WorldHeight);
        Vector2 ToMap(float x, float y) => new Vector2(rect.X + 4f + (x * scaleX), rect.Y + 4f + (y * scaleY));
        foreach (var cell in snapshot.Cells)
        {
            var own = cell.OwnerId == localOwnerId;
            batch.DrawCircle(ToMap(cell.X, cell.Y), own ? 3.5f : 2f, own ? Color.White : new Color(cell.R, cell.G, cell.B, 220));
        }

        // The viewport box is the cull area clamped to the world.
        var viewMin = ToMap(Math.Max(0f, gameplayCullMinX), Math.Max(0f, gameplayCullMinY));
        var viewMax = ToMap(Math.Min(snapshot.WorldWidth, gameplayCullMaxX), Math.Min(snapshot.WorldHeight, gameplayCullMaxY));
        batch.DrawRectangle(new Rectangle((int)viewMin.X, (int)viewMin.Y, (int)(viewMax.X - viewMin.X), (int)(viewMax.Y - viewMin.Y)), new Color(226, 238, 252, 160), false, 1f);
    }

    /// <summary>
    /// Chooses a movement direction from stick, keys or mouse and reports split and eject only on
    /// the frame their control goes down.
    /// </summary>
    internal PlayerInput BuildPlayerInput(bool ownerHasCell)
    {
        var splitHeld = IsControlHeld(ControlAction.Split, allowController: true);
        var ejectHeld = IsControlHeld(ControlAction.Eject, allowController: true);
        // Held states update before the early return, so a control held while unfocused or without
        // a cell does not fire once play resumes.
        var split = splitHeld && !splitHeldBefore;
        var eject = ejectHeld && !ejectHeldBefore;
        splitHeldBefore = splitHeld;
        ejectHeldBefore = ejectHeld;
        if (!ownerHasCell || !IsFocused)
        {
            return new PlayerInput(0f, 0f, false);
        }

        var pad = InputSystem.GetDevice<Controller>();
        var stick = pad is { IsConnected: true } ? new Vector2(pad.GetAxisNormalized(ControllerAxis.X), pad.GetAxisNormalized(ControllerAxis.Y)) : Vector2.Zero;
        var keys = new Vector2(
            (Input.IsKeyDown(moveRightKey) ? 1f : 0f) - (Input.IsKeyDown(moveLeftKey) ? 1f : 0f),
            (Input.IsKeyDown(moveDownKey) ? 1f : 0f) - (Input.IsKeyDown(moveUpKey) ? 1f : 0f));
        Vector2 direction;
        // Priority runs stick past the dead zone, then keys, then no movement in controller mode,
        // then the mouse.
        if (stick.LengthSquared() > StickDeadZone * StickDeadZone)
        {
            direction = stick;
        }
        else if (keys.LengthSquared() > 0f)
        {
            // Keys are not normalised, so a diagonal has length √2.
            direction = keys;
        }
        else if (UsingControllerInput)
        {
            direction = Vector2.Zero;
        }
        else
        {
            var reach = Math.Max(1f, Math.Min(ScreenWidth, ScreenHeight) * 0.3f);
            // The cursor's offset from centre is divided by 30 percent of the shorter side; on
            // 1366 by 768 that is 230.4, so 230 pixels right gives about 1, and the result is not
            // clamped.
            direction = (MousePosition() - new Vector2(ScreenWidth * 0.5f, ScreenHeight * 0.5f)) / reach;
        }

        return new PlayerInput(direction.X, direction.Y, false, split, eject);
    }

    public void DrawGameplayInputHints(GraphicsDrawer batch, string backLabel, bool showTeamControls)
    {
        var font = UiFont;
        if (font == null)
        {
            return;
        }

        var hints = new List<(string Key, ControllerButton? Button, string Label)>
        {
            (GetKeyBindingLabel(ControlAction.UiBack), GetControllerBinding(ControlAction.UiBack) ?? ControllerButton.B, backLabel),
            (GetKeyBindingLabel(ControlAction.Split), GetControllerBinding(ControlAction.Split), "Split"),
            (GetKeyBindingLabel(ControlAction.Eject), GetControllerBinding(ControlAction.Eject), "Eject")
        };
        if (showTeamControls)
        {
            hints.Add((GetKeyBindingLabel(ControlAction.Scoreboard), GetControllerBinding(ControlAction.Scoreboard), "Scoreboard"));
        }

        const int fontSize = 15;
        // Panel width is the summed hint widths minus 18, plus 24 of padding; DrawInputHint
        // returns where the next hint starts.
        var width = hints.Sum(h => MeasureInputHintWidth(font, h.Key, h.Button, h.Label, fontSize)) - 18f;
        var panel = new Rectangle(14, ScreenHeight - 50, (int)MathF.Ceiling(width + 24f), 36);
        batch.DrawRectangleRounded(panel, 8f, new Color(236, 243, 252, 186));
        var x = panel.X + 12f;
        foreach (var (key, button, label) in hints)
        {
            x = DrawInputHint(batch, font, x, panel.Y + 7f, key, button, label, new Color(52, 64, 82), fontSize);
        }
    }

    private void DrawFpsOverlay(GraphicsDrawer batch)
    {
        var now = worldClock.Elapsed.TotalSeconds;
        // The first call only records the time, so no sample covers the gap since the clock
        // started.
        if (lastFpsFrameSeconds > 0d)
        {
            fpsSampleSeconds += (float)(now - lastFpsFrameSeconds);
            fpsSampleFrames++;
        }

        lastFpsFrameSeconds = now;

        // Frames are averaged over at least a quarter second, so 15 frames in 0.25 seconds give
        // 60; 90 entries span at least 22.5 seconds.
        if (fpsSampleSeconds >= 0.25f)
        {
            fpsHistory.Add(fpsSampleFrames / fpsSampleSeconds);
            if (fpsHistory.Count > 90)
            {
                fpsHistory.RemoveAt(0);
            }

            fpsSampleSeconds = 0f;
            fpsSampleFrames = 0;
        }

        // Sampling runs even with no font loaded, so history is ready once one is.
        var font = MonoFont ?? UiFont;
        if (font == null)
        {
            return;
        }

        var current = fpsHistory.Count > 0 ? fpsHistory[^1] : 0f;
        var panel = new Rectangle(ScreenWidth - 234, 12, 220, 96);
        batch.Begin();
        batch.DrawRectangleRounded(panel, 8f, new Color(17, 26, 39, 150));
        batch.DrawString($"FPS {current:0}", font, 14, new Vector2(panel.X + 10f, panel.Y + 6f), new Color(226, 242, 255));
        if (fpsHistory.Count > 0)
        {
            batch.DrawString($"min {fpsHistory.Min():0}  avg {fpsHistory.Average():0}", font, 12, new Vector2(panel.X + 96f, panel.Y + 8f), new Color(178, 205, 232));
        }

        var graph = new Rectangle(panel.X + 10, panel.Y + 30, panel.Width - 20, panel.Height - 38);
        batch.DrawRectangleRounded(graph, 5f, new Color(9, 15, 24, 118));
        DrawFpsGraphLine(batch, graph, fpsHistory, new Color(126, 196, 154, 230));
        batch.End();
    }
}
