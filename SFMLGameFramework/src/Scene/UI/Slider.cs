/*
 * A horizontal float slider control that keeps its value in currentValue and changes it only
 * through SetValue. HandleInput turns a left-button press or drag, wheel movement and the Left,
 * Right, Home and End keys into SetValue calls. SetValue orders the range, clamps, snaps to Step
 * and raises ValueChanged only on a real change. Update eases the drawn position and the hover and
 * focus blends toward their targets each frame, so Draw briefly lags the stored value. Draw and
 * SetValueFromMouseX build the same track rectangle from Bounds, so a change to one must be
 * matched in the other.
 */
namespace SFML.Game.Framework.Scene.UI
{
    /// <summary>
    /// Horizontal slider for float values (for example audio volume or brightness).
    /// Supports mouse dragging, wheel adjustment, keyboard navigation, and animated rendering.
    /// </summary>
    public class Slider : ControlBase
    {
        /// <summary>
        /// Set while the left button is down over the control, and kept while the button stays held
        /// even after the pointer leaves, so a drag can continue outside the bounds.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// The last WheelDelta reading; wheel movement is taken as the difference from this value
        /// each frame.
        /// </summary>
        private float previousWheel;

        private float currentValue;
        /// <summary>
        /// Eased 0..1 handle position written by Update; Draw uses it instead of currentValue.
        /// </summary>
        private float visualNormalized;
        private float hoverBlend;
        private float focusBlend;

        /// <summary>
        /// Raised when <see cref="Value"/> changes.
        /// </summary>
        public event SliderChangedEventHandler ValueChanged;

        /// <summary>
        /// Minimum value accepted by the slider.
        /// </summary>
        public float Minimum { get; set; } = 0f;

        /// <summary>
        /// Current slider value constrained to [<see cref="Minimum"/>, <see cref="Maximum"/>].
        /// </summary>
        public float Value
        {
            get => currentValue;
            // Assignment goes through the same clamping, snapping and event path as user input, so
            // the value read back can differ from the value assigned.
            set => SetValue(value, true);
        }

        /// <summary>
        /// Maximum value accepted by the slider.
        /// </summary>
        public float Maximum { get; set; } = 1f;

        /// <summary>
        /// Optional increment used by keyboard and wheel adjustments.
        /// </summary>
        public float Step { get; set; } = 0.01f;

        /// <summary>
        /// When enabled, displays a value chip above the handle.
        /// </summary>
        public bool ShowValueChip { get; set; } = true;

        /// <summary>
        /// Optional formatter for the value chip text.
        /// </summary>
        public Func<float, string> ValueFormatter { get; set; } = v => $"{MathF.Round(v * 100f)}%";

        /// <summary>
        /// When enabled, uses a switch-like visual theme
        /// (green progress, light track, bright handle).
        /// </summary>
        public bool UseSwitchStyle { get; set; } = true;

        /// <inheritdoc />
        public Slider()
        {
            Size = new Point(260, 36);
            Background = new Color(74, 188, 96, 236);
            Foreground = new Color(28, 44, 62, 255);
            FontSize = 14;
            AutoSize = false;
            CanFocus = true;
            // Written directly, so no event fires and no clamping happens until the first
            // SetValue.
            currentValue = 1f;
        }

        /// <inheritdoc />
        public override void Update(GameTime frameTime)
        {
            // The clamp to 1/240..0.1 seconds keeps a stalled or zero-length frame from freezing
            // or jumping the easing.
            float dt = Math.Clamp(frameTime.UnscaledDelta, 1f / 240f, 0.1f);
            visualNormalized = AnimateFloatChannel("value", NormalizeValue(currentValue), dt, smoothTime: 0.080f, maxSpeed: 50f);
            // The hover target stays at 1 while dragging, so the highlight does not fade when the
            // pointer leaves mid-drag.
            hoverBlend = AnimateFloatChannel("hover", ((IsMouseOver || dragging) ? 1f : 0f), dt, smoothTime: 0.080f, maxSpeed: 100f);
            focusBlend = AnimateFloatChannel("focus", (Focused ? 1f : 0f), dt, smoothTime: 0.080f, maxSpeed: 100f);
        }

        /// <inheritdoc />
        public override void HandleInput()
        {
            base.HandleInput();

            if (!Visible || !Enabled)
                return;

            var mouse = Input.InputSystem.GetDevice<Input.Devices.Mouse>();
            var keyboard = Input.InputSystem.GetDevice<Input.Devices.Keyboard>();
            if (mouse is not null)
            {
                bool pressed = mouse.IsButtonDown(Input.Devices.MouseButton.Left);
                bool held = mouse.IsButtonDown(Input.Devices.MouseButton.Left, previous: true);

                // This is not edge-triggered: any frame with the button down over the control
                // restarts the drag and refocuses it.
                if (IsMouseOver && pressed)
                {
                    dragging = true;
                    Focus();
                    SetValueFromMouseX(mouse.Position.X, raiseEvent: true);
                }

                if (dragging)
                {
                    if (held)
                        SetValueFromMouseX(mouse.Position.X, raiseEvent: true);
                    else
                        dragging = false;
                }

                // For example, WheelDelta going from 3 to 4 gives dw = 1, and with the default
                // range and Step the value rises by max(0.01, 0.02) = 0.02.
                float dw = mouse.WheelDelta - previousWheel;
                previousWheel = mouse.WheelDelta;
                if (IsMouseOver && MathF.Abs(dw) > 0.001f)
                {
                    // Only the sign of dw is used, so a large wheel movement still moves the value
                    // by one step.
                    float stepDelta = MathF.Sign(dw) * Math.Max(Step, (Maximum - Minimum) * 0.02f);
                    SetValue(currentValue + stepDelta, raiseEvent: true);
                }
            }

            if (!Focused || keyboard is null)
                return;

            // These keys are polled every frame rather than on press, so holding one repeats the
            // change each frame by the larger of Step and 1% of the range.
            if (keyboard.IsKeyDown(Input.Devices.Keys.Left))
                SetValue(currentValue - Math.Max(Step, (Maximum - Minimum) * 0.01f), raiseEvent: true);
            if (keyboard.IsKeyDown(Input.Devices.Keys.Right))
                SetValue(currentValue + Math.Max(Step, (Maximum - Minimum) * 0.01f), raiseEvent: true);
            if (keyboard.IsKeyDown(Input.Devices.Keys.Home))
                SetValue(Minimum, raiseEvent: true);
            if (keyboard.IsKeyDown(Input.Devices.Keys.End))
                SetValue(Maximum, raiseEvent: true);
        }

        /// <inheritdoc />
        public override void Draw(GameTime frameTime, Graphics.GraphicsDrawer graphicsBatch)
        {
            if (!Visible || Font is null)
                return;

            Rectangle b = Bounds;

            // Track geometry.
            Rectangle track = new Rectangle(b.X + 4, b.Y + (b.Height / 2) - 5, Math.Max(20, b.Width - 8), 10);
            float t01 = Math.Clamp(visualNormalized, 0f, 1f);
            float handleX = track.X + (track.Width * t01);
            float handleY = track.Y + (track.Height * 0.5f);

            graphicsBatch.Begin();
            Color baseTrack = UseSwitchStyle
                ? new Color(141, 154, 173, 224)
                : new Color(198, 212, 232, 212);
            Color progress = UseSwitchStyle
                ? new Color(74, 188, 96, 236)
                : Background;
            float highlight = Math.Max(hoverBlend, focusBlend);
            if (highlight > 0.001f)
                progress = progress.Lighten(0.07f * highlight);

            graphicsBatch.DrawRectangleRounded(track, track.Height * 0.5f, baseTrack, true, 1f);

            // A minimum width of 4 px keeps a rounded stub of fill visible at the lowest value.
            Rectangle fill = new Rectangle(track.X, track.Y, Math.Max(4, (int)MathF.Round(track.Width * t01)), track.Height);
            graphicsBatch.DrawRectangleRounded(fill, track.Height * 0.5f, progress, true, 1f);

            // Handle.
            float handleR = Math.Max(9f, b.Height * 0.34f);
            Color handle = new Color(239, 245, 255, 248);
            if (highlight > 0.001f)
                handle = handle.Lighten(0.05f * highlight);
            // A faint circle offset down and right is drawn first as a shadow under the handle.
            graphicsBatch.DrawCircle(new Vector2(handleX + 1.3f, handleY + 1.6f), handleR, new Color(8, 15, 27, 42), true, 1f);
            graphicsBatch.DrawCircle(new Vector2(handleX, handleY), handleR, handle, true, 1f);
            float ringThickness = 1.1f + (0.8f * focusBlend);
            graphicsBatch.DrawCircle(new Vector2(handleX, handleY), handleR, new Color(134, 149, 168, 226), false, ringThickness);

            if (ShowValueChip)
            {
                // The text shows the stored value while the chip follows the eased handle; the
                // default formatter turns 0.37 into "37%".
                string txt = ValueFormatter?.Invoke(currentValue) ?? currentValue.ToString("0.##");
                int fs = Math.Max(8, FontSize);
                float textW = Math.Max(1f, Font.MeasureString(txt, (uint)fs).X);
                int chipW = Math.Max(42, (int)MathF.Ceiling(textW + 14f));
                int chipH = Math.Max(18, b.Height - 8);
                int chipX = Math.Clamp((int)MathF.Round(handleX - chipW * 0.5f), b.X, b.Right - chipW);
                int chipY = b.Y + 2;

                Rectangle chip = new Rectangle(chipX, chipY, chipW, chipH);
                graphicsBatch.DrawRectangleRounded(
                    chip,
                    9f,
                    new Color(236, 244, 255, 238),
                    true,
                    1f);
                graphicsBatch.DrawRectangleRounded(chip, 9f, new Color(152, 171, 194, 226), false, 1f);

                float textX = chip.X + (chip.Width - textW) * 0.5f;
                float textY = chip.Y + MathF.Max(2f, (chip.Height - fs) * 0.28f);
                graphicsBatch.DrawString(txt, Font, fs, new Vector2(textX, textY), Foreground);
            }

            graphicsBatch.End();
        }

        /// <inheritdoc />
        protected override Rectangle ComputeBounds()
        {
            // Bounds are at least 120 by 30 regardless of Size.
            int minW = 120;
            int minH = 30;
            int w = Math.Max(minW, Size.X);
            int h = Math.Max(minH, Size.Y);
            return new Rectangle(Position.X, Position.Y, w, h);
        }
        private void SetValueFromMouseX(int mouseX, bool raiseEvent)
        {
            Rectangle b = Bounds;
            Rectangle track = new Rectangle(b.X + 4, b.Y + (b.Height / 2) - 5, Math.Max(20, b.Width - 8), 10);

            // For example, with bounds at X 0 and width 260, the track spans 4 to 256, and mouseX
            // 130 gives t = 0.5, which is 0.5 on a 0..1 range.
            float t = (mouseX - track.X) / Math.Max(1f, track.Width);
            float clampedT = Math.Clamp(t, 0f, 1f);
            float newValue = Minimum + (clampedT * (Maximum - Minimum));
            SetValue(newValue, raiseEvent);
        }

        private void SetValue(float newValue, bool raiseEvent)
        {
            // A reversed range is swapped in the properties themselves, so later reads see it
            // ordered.
            if (Maximum < Minimum)
            {
                float swap = Maximum;
                Maximum = Minimum;
                Minimum = swap;
            }

            float v = Math.Clamp(newValue, Minimum, Maximum);

            if (Step > 0f)
            {
                // Snapping is relative to Minimum: with Minimum 0 and Step 0.25, an input of 0.6
                // gives 2.4, which rounds to 2 and yields 0.5. The clamp afterwards is needed when
                // the range is not a multiple of Step.
                float stepped = MathF.Round((v - Minimum) / Step);
                v = Minimum + (stepped * Step);
                v = Math.Clamp(v, Minimum, Maximum);
            }

            // Changes under 0.0001 are ignored, so dragging at the same x does not raise
            // ValueChanged again.
            if (MathF.Abs(v - currentValue) < 0.0001f)
                return;

            currentValue = v;

            if (raiseEvent)
                ValueChanged?.Invoke(this, currentValue);
        }

        private float NormalizeValue(float v)
        {
            float range = Maximum - Minimum;
            // A zero-width range maps to 0 rather than dividing by zero.
            if (MathF.Abs(range) <= 0.0001f)
                return 0f;

            return Math.Clamp((v - Minimum) / range, 0f, 1f);
        }
    }
}
