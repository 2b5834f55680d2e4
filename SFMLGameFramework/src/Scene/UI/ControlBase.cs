using System;
using System.Collections.Generic;
using System.Threading;
using SFML.Game.Framework.Animation;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Scene.UI
{
    /// <summary>
    /// Base class for all user interface controls within the Scene.UI namespace.
    /// 
    /// Provides visual properties, bounding logic, focus handling, named animation channels
    /// and mouse/keyboard event dispatch for stateful widget components.
    /// </summary>
    public abstract class ControlBase
    {
        #region Events

        /// <summary>
        /// Emitted when the control is clicked (mouse pressed and released inside control boundaries).
        /// </summary>
        public event ControlEventHandler? Click;

        /// <summary>
        /// Emitted when a keyboard key is pressed while this control has focus.
        /// </summary>
        public event KeyEventHandler? KeyDown;

        /// <summary>
        /// Emitted when a held keyboard key is released while this control has focus.
        /// </summary>
        public event KeyEventHandler? KeyUp;

        /// <summary>
        /// Raised while the left mouse button is held down over the control.
        /// </summary>
        public event MouseEventHandler? MouseDown;

        /// <summary>
        /// Raised when the left mouse button is released over the control.
        /// </summary>
        public event MouseEventHandler? MouseUp;

        /// <summary>
        /// Raised when the cursor moves over the control boundaries regardless of button status.
        /// </summary>
        public event MouseEventHandler? MouseMove;

        /// <summary>
        /// Raised when the cursor transitions from inside to outside the control bounds.
        /// </summary>
        public event MouseEventHandler? MouseLeave;

        /// <summary>
        /// Raised continually while the cursor hovers over the control bounds.
        /// </summary>
        public event MouseEventHandler? MouseHover;

        /// <summary>
        /// Raised when this control gains focus.
        /// </summary>
        public event ControlEventHandler? FocusGained;

        /// <summary>
        /// Raised when this control loses focus.
        /// </summary>
        public event ControlEventHandler? FocusLost;

        #endregion

        #region Fields

        /// <summary>
        /// Shared by every control instance. Interlocked.Increment gives each new instance a
        /// distinct id even when controls are built on several threads, and the first id handed out
        /// is 1.
        /// </summary>
        private static int nextControlInstanceId;
        private bool isMouseOver;
        private bool wasMouseOver;
        private bool wasLeftButtonHeld;
        private bool pressedInside;
        private Point lastMousePos = Point.Zero;
        private readonly HashSet<Keys> heldKeys = new();

        private readonly Animator animator = new();
        /// <summary>
        /// Combined with the type name in AnimationKeyPrefix. For example, the third control
        /// created, a ListView, gets the prefix "ListView.3".
        /// </summary>
        private readonly int controlInstanceId =
            Interlocked.Increment(ref nextControlInstanceId);

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the top-left coordinate of the control in screen space.
        /// </summary>
        public Point Position { get; set; } = Point.Zero;

        /// <summary>
        /// Gets or sets the draw boundaries (width and height) of the control.
        /// </summary>
        public Point Size { get; set; } = new Point(120, 30);

        /// <summary>
        /// Gets or sets the textual content displayed by the control.
        /// </summary>
        public string Text { get; set; } = "No Text";

        /// <summary>
        /// Gets or sets the target pixel size for font rasterization and measurement.
        /// </summary>
        public int FontSize { get; set; } = 18;

        /// <summary>
        /// Gets or sets the font used to render and measure the control's text.
        /// </summary>
        public Font? Font { get; set; }

        /// <summary>
        /// Gets or sets the primary text foreground color.
        /// </summary>
        public Color Foreground { get; set; } = Color.White;

        /// <summary>
        /// Gets or sets the background fill color.
        /// </summary>
        public Color Background { get; set; } = Color.Transparent;

        /// <summary>
        /// Gets or sets a value indicating whether the control is currently visible and should be rendered.
        /// </summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the control is enabled and responsive to user input.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the control is permitted to acquire active focus.
        /// </summary>
        public bool CanFocus { get; set; } = true;

        /// <summary>
        /// Gets a value indicating whether this control currently holds active focus.
        /// </summary>
        public bool Focused { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control automatically resizes to fit its text dimensions.
        /// </summary>
        public bool AutoSize { get; set; }

        /// <summary>
        /// Gets a value indicating whether the cursor is currently positioned over this control's boundaries.
        /// </summary>
        public bool IsMouseOver => isMouseOver;

        /// <summary>
        /// Gets the computed screen-space bounding rectangle of this control.
        /// </summary>
        public Rectangle Bounds => ComputeBounds();

        #endregion

        #region Animation

        /// <summary>
        /// Identifies this control instance by type and allocated sequential ID to keep animation channels unique.
        /// </summary>
        protected virtual string AnimationKeyPrefix =>
            $"{GetType().Name}.{controlInstanceId}";

        /// <summary>
        /// Smoothly animates a named floating-point channel toward a target value.
        /// </summary>
        protected float AnimateFloatChannel(string channel, float target,
            float dt, float smoothTime = 0.12f, float maxSpeed = 10000.0f)
            => animator.AnimateFloat(BuildAnimationKey(channel), target, dt, smoothTime, maxSpeed);

        /// <summary>
        /// Seamlessly approaches a target float value utilizing a framerate-independent damping factor.
        /// </summary>
        protected float DampFloatChannel(string channel, float target,
            float dt, float sharpness = 14.0f)
            => animator.DampFloat(BuildAnimationKey(channel), target, dt, sharpness);

        /// <summary>
        /// Immediately overrides an animation channel state with an exact value.
        /// </summary>
        protected float SnapFloatChannel(string channel, float value)
            => animator.SnapFloat(BuildAnimationKey(channel), value);

        /// <summary>
        /// Smoothly animates a named 2D vector channel toward a target vector.
        /// </summary>
        protected Vector2 AnimateVector2Channel(string channel, Vector2 target,
            float dt, float smoothTime = 0.12f, float maxSpeed = 10000.0f)
            => animator.AnimateVector2(BuildAnimationKey(channel), target, dt, smoothTime, maxSpeed);

        /// <summary>
        /// Seamlessly approaches a target 2D vector utilizing a framerate-independent damping factor.
        /// </summary>
        protected Vector2 DampVector2Channel(string channel, Vector2 target,
            float dt, float sharpness = 14.0f)
            => animator.DampVector2(BuildAnimationKey(channel), target, dt, sharpness);

        /// <summary>
        /// Immediately overrides a 2D vector animation channel state with an exact vector.
        /// </summary>
        protected Vector2 SnapVector2Channel(string channel, Vector2 value)
            => animator.SnapVector2(BuildAnimationKey(channel), value);

        /// <summary>
        /// Removes persistent velocity and target tracking for a specific animation channel.
        /// </summary>
        protected void RemoveAnimationChannel(string channel)
            => animator.RemoveAnimationChannel(BuildAnimationKey(channel));

        /// <summary>
        /// Clears all active animation channels bound to this control instance.
        /// </summary>
        protected void ClearAnimationChannels()
            => animator.ClearAnimationChannels();

        /// <summary>
        /// A null, empty or whitespace channel name maps to the bare prefix, so all blank names
        /// share one channel. Other names are appended after a dot, for example
        /// "ListView.3.scroll".
        /// </summary>
        private string BuildAnimationKey(string channel)
            => string.IsNullOrWhiteSpace(channel)
                ? AnimationKeyPrefix
                : $"{AnimationKeyPrefix}.{channel}";

        #endregion

        /// <summary>
        /// Determines whether the specified screen coordinate point falls within the control boundaries.
        /// </summary>
        /// <param name="point">The screen coordinate point to evaluate.</param>
        /// <returns>True if the point intersects bounds; otherwise, false.</returns>
        public virtual bool Contains(Point point) =>
            Bounds.Contains(point.X, point.Y);

        /// <summary>
        /// Attempts to acquire active focus for this control.
        /// Fires the FocusGained event if state transitions successfully.
        /// </summary>
        public void Focus()
        {
            // Does nothing for a control that is hidden, disabled, not focusable or already
            // focused, so FocusGained fires once per transition. Nothing here clears focus on any
            // other control.
            if (!CanFocus || !Enabled || !Visible || Focused) return;
            Focused = true;
            FocusGained?.Invoke();
        }

        /// <summary>
        /// Relinquishes focus control from this instance.
        /// Fires the FocusLost event if state transitions successfully.
        /// </summary>
        public void Blur()
        {
            // Blurring an unfocused control does nothing, so FocusLost fires only on a real
            // transition.
            if (!Focused) return;
            Focused = false;
            FocusLost?.Invoke();
        }

        /// <summary>
        /// Polls the mouse and keyboard devices and routes notifications for mouse and keyboard interactions.
        /// Requires the input system to be initialized.
        /// </summary>
        public virtual void HandleInput()
        {
            // While hidden or disabled, none of the hover, button or key state below is updated.
            // On the first frame back, comparisons run against the values recorded before the
            // control was hidden.
            if (!Visible || !Enabled) return;

            Keyboard? keyboard = InputSystem.GetDevice<Keyboard>();
            Mouse? mouse = InputSystem.GetDevice<Mouse>();

            if (mouse is not null)
            {
                Point mpos = mouse.Position;

                // Goes through the virtual Contains, so a derived control that overrides Contains
                // or ComputeBounds changes hit testing for every mouse event.
                isMouseOver = Contains(mpos);

                // On the frame the cursor enters, MouseHover is raised once as the enter notice.
                // The wasMouseOver branch below covers the later frames, so hover fires every
                // frame over the control but never twice in one frame.
                if (isMouseOver && !wasMouseOver)
                    MouseHover?.Invoke(new ControlMouseEventArgs(this, mpos, MouseButton.None));

                if (!isMouseOver && wasMouseOver)
                    MouseLeave?.Invoke(new ControlMouseEventArgs(this, mpos, MouseButton.None));

                if (isMouseOver)
                {
                    if (wasMouseOver)
                        MouseHover?.Invoke(new ControlMouseEventArgs(this, mpos, MouseButton.None));

                    // MouseMove needs a change from the position recorded on the last polled
                    // frame. That position is recorded even while the cursor is outside, so the
                    // first frame inside counts as a move only if the cursor actually moved.
                    if (lastMousePos.X != mpos.X || lastMousePos.Y != mpos.Y)
                        MouseMove?.Invoke(new ControlMouseEventArgs(this, mpos, MouseButton.None));

                    // The call without read is used as the press signal for focus and MouseDown.
                    // The read: true call is used as the held state for detecting a release.
                    bool leftPressed = mouse.IsButtonDown(MouseButton.Left);
                    bool leftHeld = mouse.IsButtonDown(MouseButton.Left, read: true);

                    if (leftPressed)
                    {
                        if (CanFocus) Focus();

                        // Remembers that the press began over the control. A Click needs both
                        // press and release inside; pressing outside and releasing inside gives
                        // MouseUp but no Click.
                        pressedInside = true;
                        MouseDown?.Invoke(new ControlMouseEventArgs(this, mpos, MouseButton.Left));
                    }

                    // A release is a button held on the previous polled frame and not held now.
                    // wasLeftButtonHeld is refreshed every frame, even when the cursor is outside.
                    if (wasLeftButtonHeld && !leftHeld)
                    {
                        MouseUp?.Invoke(new ControlMouseEventArgs(this, mpos, MouseButton.Left));

                        if (pressedInside && isMouseOver)
                            Click?.Invoke();

                        pressedInside = false;
                    }
                }
                else if (wasLeftButtonHeld && !mouse.IsButtonDown(MouseButton.Left, read: true))
                {
                    // A release away from the control cancels the pending click, so dragging out,
                    // releasing and coming back never raises Click.
                    pressedInside = false;
                }

                wasMouseOver = isMouseOver;
                // Recorded whether or not the cursor is over the control, so the release test
                // above always compares against the previous frame.
                wasLeftButtonHeld = mouse.IsButtonDown(MouseButton.Left, read: true);
                lastMousePos = mpos;
            }

            // Only route keyboard operations directly to this component when holding focus.
            if (keyboard is not null && Focused)
            {
                // Rebuilt each frame and swapped into heldKeys afterwards. heldKeys is not touched
                // while unfocused, so a key held at blur and released before refocus gets its
                // KeyUp on the first focused frame.
                HashSet<Keys> heldThisFrame = new();

                // Polls every Keys value on every focused frame, so the cost grows with the size
                // of the enum.
                foreach (Keys key in Enum.GetValues<Keys>())
                {
                    bool isHeld = keyboard.IsKeyDown(key, read: true);
                    bool justPressed = keyboard.IsKeyDown(key);
                    bool heldAlready = heldKeys.Contains(key);

                    // A key held across many frames raises KeyDown only when the non-read call
                    // reports it. KeyUp fires once, on the first frame it is no longer held.
                    if (justPressed) KeyDown?.Invoke(new ControlKeyEventArgs(this, key));
                    if (isHeld) heldThisFrame.Add(key);
                    else if (heldAlready) KeyUp?.Invoke(new ControlKeyEventArgs(this, key));
                }

                heldKeys.Clear();
                foreach (Keys key in heldThisFrame) heldKeys.Add(key);
            }
        }

        /// <summary>
        /// Initialization hook for derived controls.
        /// Override to initialize nested child elements, register resources, or bind complex logic.
        /// </summary>
        public virtual void Initialize() { }

        /// <summary>
        /// Computes the screen-space boundaries occupied by this control based on size and text parameters.
        /// Override for specialized layout configurations.
        /// </summary>
        protected virtual Rectangle ComputeBounds()
        {
            // Bounds are never smaller than 1x1; for example, a Size of (0, -5) yields a 1x1
            // rectangle.
            int width = Math.Max(1, Size.X);
            int height = Math.Max(1, Size.Y);

            if (AutoSize && Font is not null)
            {
                // The measuring size has a floor of 8. AutoSize only grows the box: a 120x30 Size
                // with text measuring 150.2x20 gives 151x30.
                uint measurementSize = (uint)Math.Max(8, FontSize);
                width = Math.Max(width, (int)MathF.Ceiling(Font.MeasureString(Text ?? string.Empty, measurementSize).X));
                height = Math.Max(height, (int)MathF.Ceiling(Font.MeasureString(Text ?? string.Empty, measurementSize).Y));
            }

            return new Rectangle(Position.X, Position.Y, width, height);
        }

        #region Frame Loop Contracts

        /// <summary>
        /// Updates the control's per-frame state and animations.
        /// </summary>
        /// <param name="frameTime">Contextual time elements indicating elapsed frame duration.</param>
        public abstract void Update(GameTime frameTime);

        /// <summary>
        /// Submits rendering commands for this component to the graphics drawer.
        /// </summary>
        /// <param name="frameTime">Contextual time elements indicating frame duration.</param>
        /// <param name="graphicsBatch">Active graphics drawer wrapper instance.</param>
        public abstract void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch);

        #endregion
    }
}
