namespace SFML.Game.Framework.Scene.UI
{
    /// <summary>
    /// Loading indicator rendered as an animated dot trail (highlighted dot plus fading tail),
    /// with an optional ring and soft halo.
    /// </summary>
    public class Spinner : ControlBase
    {
        private float phase;
        private float phaseTarget;

        /// <summary>
        /// Radius of the animated arc; when not positive, derived from the bounds.
        /// </summary>
        public float Radius { get; set; }

        /// <summary>
        /// When enabled, begins and ends drawing with its own draw scope.
        /// </summary>
        public bool ManageBeginEnd { get; set; } = true;

        /// <summary>
        /// When enabled, the animation advances each frame.
        /// </summary>
        public bool Active { get; set; } = true;

        /// <summary>
        /// Number of dot segments covering the animated arc.
        /// </summary>
        public int Segments { get; set; } = 16;

        /// <summary>
        /// Forward animation speed in radians per second.
        /// </summary>
        public float Speed { get; set; } = 6.2f;

        /// <summary>
        /// Angular span (radians) represented by the full trail.
        /// </summary>
        public float ArcRadians { get; set; } = 351f * MathF.PI / 180f;

        /// <summary>
        /// Optional base ring drawn behind the spinner.
        /// </summary>
        public bool DrawRing { get; set; } = true;

        /// <summary>
        /// Ring stroke thickness (pixels).
        /// </summary>
        public float RingThickness { get; set; } = 1.3f;

        /// <summary>
        /// Halo pulse speed multiplier.
        /// </summary>
        public float HaloPulseSpeed { get; set; } = 2.4f;

        /// <summary>
        /// Minimum dot radius (tail end).
        /// </summary>
        public float DotMinRadius { get; set; } = 1.2f;

        /// <summary>
        /// Maximum dot radius (leading dot).
        /// </summary>
        public float DotMaxRadius { get; set; } = 3.2f;
        /// <summary>
        /// Whether to draw the soft background halo behind the trail.
        /// </summary>
        public bool DrawHalo { get; set; } = true;

        /// <summary>
        /// Whether to draw the small pulsing dot at the spinner center.
        /// </summary>
        public bool DrawCenterPulse { get; set; } = true;

        /// <summary>
        /// Trail dot color, fading toward the tail through the alpha channel.
        /// </summary>
        public Color TrailColor { get; set; } = new Color(106, 170, 245, 228);
        /// <summary>
        /// Color used for the radial halo around the spinner.
        /// </summary>
        public Color HaloColor { get; set; } = new Color(104, 153, 222, 56);

        /// <summary>
        /// Color used for the center pulse indicator.
        /// </summary>
        public Color CenterColor { get; set; } = new Color(225, 240, 255, 220);

        /// <summary>
        /// Color used for the outer ring.
        /// </summary>
        public Color RingColor { get; set; } = new Color(132, 170, 215, 58);

        /// <inheritdoc />
        public Spinner()
        {
            Size = new Point(44, 44);
            Background = Color.Transparent;
            Foreground = Color.White;
            CanFocus = false;
            AutoSize = false;
        }

        /// <inheritdoc />
        public override void Update(GameTime frameTime)
        {
            if (!Active)
                return;

            // Clamping the step to 0.1 s keeps a long frame from jumping the trail far ahead. A
            // negative delta counts as zero.
            float dt = Math.Clamp(frameTime.UnscaledDelta, 0f, 0.1f);
            // A negative Speed counts as zero, so phaseTarget never decreases here and the trail
            // never runs backward.
            phaseTarget += dt * Math.Max(0f, Speed);
            phase = AnimateFloatChannel("phase", phaseTarget, dt, smoothTime: 0.060f, maxSpeed: 400f);

            // Whole turns of the trail (phase), the default halo pulse (x2.4) and the center pulse (x2.1).
            float wrap = MathF.PI * 20f;
            // 20π works out because 20π times the multiplier is a whole number of turns whenever
            // the multiplier is a multiple of 0.1. Any other HaloPulseSpeed makes the halo pulse
            // jump once per wrap.
            if (phase > wrap)
            {
                phase -= wrap;
                // Target and channel are reset together, dropping the small lead the target had
                // over phase. This keeps the channel from easing back across the 20π gap.
                phaseTarget = phase;
                SnapFloatChannel("phase", phase);
            }
        }

        /// <inheritdoc />
        public override void Draw(GameTime frameTime, Graphics.GraphicsDrawer graphicsBatch)
        {
            // An inactive spinner is hidden, not frozen. This return comes before Begin, so Begin
            // and End stay paired.
            if (!Visible || !Active)
                return;

            if (ManageBeginEnd)
                graphicsBatch.Begin();

            Rectangle b = Bounds;
            // Default 44x44 bounds give r = 44 * 0.5 - 4 = 18. The derived radius never falls
            // below 4.
            float r = Radius > 0f ? Radius : MathF.Max(4f, MathF.Min(b.Width, b.Height) * 0.5f - 4f);
            Vector2 c = new Vector2(b.X + (b.Width * 0.5f), b.Y + (b.Height * 0.5f));

            // pulse runs 0..1, and HaloPulseSpeed is floored at 0.2.
            float pulse = 0.5f + ((0.5f * MathF.Sin(phase * Math.Max(0.2f, HaloPulseSpeed))));

            // --- Optional background halo ---
            if (DrawHalo)
            {
                // Outer halo alpha swings between 45% and 100% of HaloColor.A, which is 25..56 for
                // the default 56. The inner disc stays at 35% (19).
                byte haloA1 = (byte)Math.Clamp(HaloColor.A * (0.45f + (pulse * 0.55f)), 0f, 255f);
                byte haloA2 = (byte)Math.Clamp(HaloColor.A * 0.35f, 0f, 255f);

                // The outer disc goes first, then the inner one, ring and trail, so each layer
                // paints over the one before.
                graphicsBatch.DrawCircle(
                    c,
                    r + 6f,
                    new Color(HaloColor.R, HaloColor.G, HaloColor.B, haloA1),
                    true,
                    1f);

                graphicsBatch.DrawCircle(
                    c,
                    r + 2.8f,
                    new Color(HaloColor.R, HaloColor.G, HaloColor.B, haloA2),
                    true,
                    1f);
            }

            // --- Optional ring ---
            if (DrawRing)
            {
                graphicsBatch.DrawCircle(
                    c,
                    r + 0.6f,
                    RingColor,
                    false,
                    MathF.Max(0.8f, RingThickness));
            }
            // --- Trail dots ---
            int segments = Math.Max(6, Segments);
            // The floor of six segments also keeps segments - 1 below from being zero. The arc is
            // held between 0.6 and 1.5 turns, and the default 351° lies inside.
            float arc = Math.Clamp(ArcRadians, 0.6f * (MathF.PI * 2f), 1.5f * (MathF.PI * 2f));

            for (int i = 0; i < segments; i++)
            {
                float t = i / (float)(segments - 1);     // 0..1 along trail head->tail
                float headBlend = 1f - t;
                // This is a smoothstep of headBlend: curve is 1 at the head (i = 0) and 0 at the
                // tail.
                float curve = headBlend * headBlend * (3f - (2f * headBlend));

                // The tail sits at smaller angles, so the head leads toward increasing angle.
                float angle = phase - (t * arc);
                Vector2 p = c + new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);

                // Defaults give a radius of 1.2 + 2.0 * 0.2 = 1.6 at the tail and 3.2 at the head.
                // Alpha runs 12%..100% of TrailColor.A (27..228), and the head is lifted 10%
                // toward white.
                float dotR = DotMinRadius + (DotMaxRadius - DotMinRadius) * (0.2f + (0.8f * curve));
                byte a = (byte)Math.Clamp(TrailColor.A * (0.12f + (0.88f * curve)), 0f, 255f);
                byte rr = (byte)Math.Clamp(TrailColor.R + ((255 - TrailColor.R) * (0.1f * curve)), 0f, 255f);
                byte gg = (byte)Math.Clamp(TrailColor.G + ((255 - TrailColor.G) * (0.1f * curve)), 0f, 255f);
                byte bb = (byte)Math.Clamp(TrailColor.B + ((255 - TrailColor.B) * (0.1f * curve)), 0f, 255f);

                // The head is drawn first. With an arc over one turn, the tail end overlaps it and
                // paints over it.
                graphicsBatch.DrawCircle(p, dotR, new Color(rr, gg, bb, a), true, 1f);
            }

            // --- Center pulse ---
            if (DrawCenterPulse)
            {
                // centerPulse runs 0.28..1.0, so with defaults the center radius is 1.1 plus
                // 0.27..0.95. Its alpha follows the halo pulse at 70%..100% of CenterColor.A.
                float centerPulse = 0.64f + (0.36f * MathF.Sin(phase * 2.1f));
                float centerR = MathF.Max(1.1f, DotMinRadius * 0.7f) + (centerPulse * 0.95f);
                byte centerA = (byte)Math.Clamp(CenterColor.A * (0.7f + (0.3f * pulse)), 0f, 255f);

                graphicsBatch.DrawCircle(
                    c,
                    centerR,
                    new Color(CenterColor.R, CenterColor.G, CenterColor.B, centerA),
                    true,
                    1f);
            }

            if (ManageBeginEnd)
                graphicsBatch.End();
        }
    }
}
