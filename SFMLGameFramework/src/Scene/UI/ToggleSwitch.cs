namespace SFML.Game.Framework.Scene.UI
{
    /// <summary>
    /// On/off switch: a click, Space or Enter flips <see cref="Value"/>; the knob slides between the ends.
    /// </summary>
    public class ToggleSwitch : ControlBase
    {
        private bool currentValue;
        private float knob;

        /// <summary>
        /// Raised when <see cref="Value"/> changes.
        /// </summary>
        public event ToggleSwitchChangedEventHandler? ValueChanged;

        /// <summary>
        /// Gets or sets the switch state.
        /// </summary>
        public bool Value
        {
            get => currentValue;
            set
            {
                // Setting the same value raises nothing, so ValueChanged marks real changes only.
                if (currentValue == value) return;
                currentValue = value;
                ValueChanged?.Invoke(this, value);
            }
        }

        /// <inheritdoc />
        public ToggleSwitch()
        {
            Size = new Point(52, 28);
            Background = new Color(74, 188, 96, 236);
            AutoSize = false;
            // A click goes through Value, so it raises ValueChanged like any other change.
            Click += () => Value = !Value;
        }

        /// <inheritdoc />
        public override void HandleInput()
        {
            base.HandleInput();
            Input.Devices.Keyboard? keyboard = Input.InputSystem.GetDevice<Input.Devices.Keyboard>();
            // Space or Enter flips the switch only while it is focused, visible and enabled. Both
            // keys in one call still flip it once.
            if (Visible && Enabled && Focused && keyboard is not null &&
                (keyboard.IsKeyDown(Input.Devices.Keys.Space) || keyboard.IsKeyDown(Input.Devices.Keys.Enter)))
                Value = !Value;
        }

        /// <inheritdoc />
        public override void Update(GameTime frameTime)
        {
            float dt = Math.Clamp(frameTime.UnscaledDelta, 1f / 240f, 0.1f);
            knob = AnimateFloatChannel("knob", currentValue ? 1f : 0f, dt, smoothTime: 0.08f, maxSpeed: 50f);
        }

        /// <inheritdoc />
        public override void Draw(GameTime frameTime, Graphics.GraphicsDrawer graphicsBatch)
        {
            if (!Visible)
                return;

            Rectangle b = Bounds;
            float radius = b.Height * 0.5f;
            Color off = new Color(141, 154, 173, 224);
            // The track blends from the grey off colour to Background by knob. At 0.5 the green
            // channel is 154 + (188 − 154) * 0.5 = 171.
            Color track = new Color(
                (int)(off.R + (Background.R - off.R) * knob),
                (int)(off.G + (Background.G - off.G) * knob),
                (int)(off.B + (Background.B - off.B) * knob),
                (int)(off.A + (Background.A - off.A) * knob));

            graphicsBatch.Begin();
            graphicsBatch.DrawRectangleRounded(b, radius, track, true, 1f);
            // The knob centre travels Width − Height: 24 px on a 52 x 28 bounds, with a knob
            // radius of 11.
            Vector2 center = new Vector2(b.X + radius + (b.Width - 2f * radius) * knob, b.Y + radius);
            graphicsBatch.DrawCircle(center, radius - 3f, new Color(239, 245, 255, 248), true, 1f);
            graphicsBatch.End();
        }
    }
}
