/*
 * Shows stacked, animated popup notifications with optional icons, action buttons, embedded
 * controls, scrollable lightly formatted body text and clickable links. Show inserts an entry at
 * the front of the active list. Update ages entries, drives their open and close progress through
 * per-entry animator channels, removes finished ones, recomputes each anchor group's stacked
 * layout and then calls HandleInput. Draw paints panels in list order, newest first, so the oldest
 * is painted last and sits on top where panels overlap. While drawing it records the button, link
 * and scrollbar rectangles that HandleInput later hit-tests, so input is tested against the
 * previous draw's geometry.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Linq;
using global::System.Text.RegularExpressions;
using global::System.Threading;
using SFML.Game.Framework;
using SFML.Game.Framework.Animation;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene;

namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Owns the active notification list and every per-entry animation channel; the game loop is
/// expected to call Update each frame and one of the Draw overloads after it, so the recorded hit
/// rectangles stay current.
/// </summary>
public class NotificationComponent : IDrawableGameComponent
{
    /// <summary>
    /// Shared by every instance and incremented with Interlocked, so each shown notification gets
    /// its own id, which is built into its animation channel names.
    /// </summary>
    private static int nextNotificationId;
    /// <summary>
    /// Shared by every instance; gives each component its own number, which BuildAnimationKey puts
    /// in front of every channel name.
    /// </summary>
    private static int nextNotificationComponentId;

    /// <summary>
    /// The newest entry sits at index 0 and the oldest at the end; the end entry is drawn last and
    /// is the one controller input targets.
    /// </summary>
    private readonly List<ActiveNotification> active = new();
    /// <summary>
    /// Holds the smoothed values of every progress and rectangle channel, keyed by strings from
    /// BuildAnimationKey.
    /// </summary>
    private readonly global::SFML.Game.Framework.Animation.Animator animator = new Animator();
    /// <summary>
    /// Created only by the constructor that takes a Game; with the parameterless constructor it
    /// stays null, so Draw(GameTime) draws nothing and the caller must pass a drawer to the other
    /// overload.
    /// </summary>
    private readonly GraphicsDrawer componentBatch;
    /// <summary>
    /// Index of the controller-highlighted button on the focused notification; one value for the
    /// whole component, clamped to the focused entry's button count each time input runs.
    /// </summary>
    private int focusedButtonIndex;
    /// <summary>
    /// Axis and POV readings from the previous HandleInput call, kept so a stick push acts only on
    /// the frame it first crosses the 0.55 threshold rather than on every frame it is held.
    /// </summary>
    private float previousControllerAxisX;
    private float previousControllerPovX;
    private float previousControllerAxisY;
    private float previousControllerPovY;
    /// <summary>
    /// Confirm button state from the previous call; a confirm fires only on the change from up to
    /// down.
    /// </summary>
    private bool previousControllerConfirm;
    /// <summary>
    /// Last seen mouse wheel value; scrolling uses the change from this value, not the raw reading.
    /// </summary>
    private float previousWheel;
    private readonly int notificationComponentId = Interlocked.Increment(ref nextNotificationComponentId);
    /// <summary>
    /// Set by HandleInput when the cursor is over a recorded link of the topmost notification under
    /// it.
    /// </summary>
    private bool isLinkHovered;
    /// <summary>
    /// One laid-out row of body text from BuildStyledLines, carrying its own size, indent, spacing,
    /// color and optional link; the vertical space a row takes is FontSize plus LineSpacing.
    /// </summary>
    private readonly struct StyledLine
    {
        public string Text { get; }
        public int FontSize { get; }
        public float Indent { get; }
        public float LineSpacing { get; }
        public Color Color { get; }
        public bool Bold { get; }
        public bool IsSeparator { get; }
        public string LinkUrl { get; }

        /// <summary>
        /// Normalises its inputs: null strings become empty, FontSize is at least 8, and indent and
        /// spacing are never negative, so no row can subtract height.
        /// </summary>
        public StyledLine(string text, int fontSize, float indent, float lineSpacing, Color color, bool bold = false, bool isSeparator = false, string linkUrl = "")
        {
            Text = text ?? string.Empty;
            FontSize = Math.Max(8, fontSize);
            Indent = Math.Max(0f, indent);
            LineSpacing = Math.Max(0f, lineSpacing);
            Color = color;
            Bold = bold;
            IsSeparator = isSeparator;
            LinkUrl = linkUrl ?? string.Empty;
        }
    }

    /// <summary>
    /// A link rectangle in screen space recorded during the last draw, paired with the address
    /// passed to TryOpenUrl on click.
    /// </summary>
    private sealed class NotificationLinkHit
    {
        public Rectangle Bounds { get; set; }
        public string Url { get; set; } = string.Empty;
    }

    /// <summary>
    /// The first (url=..., text=...) directive found on a source line; a default instance has an
    /// empty Url and so reports no value.
    /// </summary>
    private readonly struct UrlDirective
    {
        public UrlDirective(string url, string text)
        {
            Url = url ?? string.Empty;
            Text = text ?? string.Empty;
        }

        public string Url { get; }
        public string Text { get; }
        /// <summary>
        /// Only the address decides presence; a directive with text but a blank address counts as
        /// absent.
        /// </summary>
        public bool HasValue => !string.IsNullOrWhiteSpace(Url);
    }

    /// <summary>
    /// Raised by NotifyClosed after the message's own OnClosed callback, both when an entry
    /// finishes its exit animation and when Clear(immediate) drops it.
    /// </summary>
    public event NotificationEventHandler NotificationClosed;

    public Point Position { get; set; } = Point.Zero;
    /// <summary>
    /// Used as the screen size only when the static game window is null.
    /// </summary>
    public Point Size { get; set; } = new Point(1, 1);
    public int FontSize { get; set; } = 15;

    public Font Font { get; set; }

    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public bool CanFocus { get; set; } = false;
    public bool AutoSize { get; set; } = false;

    /// <summary>
    /// Update turns these speeds into a smoothing time of 1/speed clamped to 0.035–0.26 s; the
    /// defaults give about 0.143 s to open and 0.111 s to close.
    /// </summary>
    public float EnterSpeed { get; set; } = 7f;
    public float ExitSpeed { get; set; } = 9f;
    /// <summary>
    /// Turned the same way into the stack-move smoothing time, 1/18 ≈ 0.056 s, clamped to
    /// 0.035–0.22 s.
    /// </summary>
    public float StackMoveSmoothing { get; set; } = 18f;
    /// <summary>
    /// Margin is the gap between anchored stacks and the screen edges; StackSpacing is the gap
    /// between notifications in one stack.
    /// </summary>
    public int Margin { get; set; } = 14;
    public int StackSpacing { get; set; } = 10;
    public bool DrawShadows { get; set; } = true;
    public bool ClickThroughWhenOutside { get; set; } = true;

    /// <summary>
    /// Last clamped frame delta from Update, reused by AnimateRect, which runs inside the layout
    /// pass and gets no frame time of its own.
    /// </summary>
    private float lastFrameDt = 1f / 60f;

    /// <summary>
    /// Builds a new list on each read, newest first, so callers hold a snapshot that later Show
    /// calls or removals do not change.
    /// </summary>
    public IReadOnlyList<NotificationMessage> Notifications => active.Select(a => a.Message).ToList();
    public bool IsLinkHovered => isLinkHovered;

    public NotificationComponent()
    {
    }

    public NotificationComponent(Game game)
        : this()
    {
        // Throws for a null game, so the drawer below always gets a graphics device.
        Game = game ?? throw new global::System.ArgumentNullException(nameof(game));
        componentBatch = new GraphicsDrawer(game.GraphicsDevice);
    }

    public Game Game { get; }
    public bool IsDisposed { get; private set; }

    public void Initialize()
    {
    }

    public void LoadContent()
    {
    }

    public void UnloadContent()
    {
    }

    /// <summary>
    /// Convenience overload using the component's own drawer; does nothing after Dispose or when
    /// built without a Game.
    /// </summary>
    public void Draw(GameTime frameTime)
    {
        if (IsDisposed || componentBatch == null)
            return;

        Draw(frameTime, componentBatch);
    }

    /// <summary>
    /// Builds a message from loose arguments and shows it; the duration is raised to at least 0.2
    /// s, so zero or negative values still give a short visible notification. The returned message
    /// can be kept to request closing later.
    /// </summary>
    public NotificationMessage Show(
        string title,
        string message,
        NotificationIconType icon = NotificationIconType.Info,
        NotificationAnchor anchor = NotificationAnchor.TopRight,
        NotificationAnimationStyle animation = NotificationAnimationStyle.Slide,
        float durationSeconds = 4.0f)
    {
        NotificationMessage msg = new NotificationMessage
        {
            Title = title ?? string.Empty,
            Message = message ?? string.Empty,
            Icon = icon,
            Anchor = anchor,
            Animation = animation,
            DurationSeconds = Math.Max(0.2f, durationSeconds)
        };
        Show(msg);
        return msg;
    }

    /// <summary>
    /// Null messages are ignored. The progress channel is snapped to 0 before the entry joins the
    /// list, so the first Update animates it up from fully hidden rather than from any earlier
    /// value under that key.
    /// </summary>
    public void Show(NotificationMessage message)
    {
        if (message == null)
            return;

        int id = Interlocked.Increment(ref nextNotificationId);
        SnapFloatChannel($"notification.{id}.progress", 0f);
        // Inserting at the front makes the newest notification index 0, which puts it first in its
        // anchor group and thus nearest the anchor edge.
        active.Insert(0, new ActiveNotification
        {
            Id = id,
            Message = message,
            Progress = 0f,
            Lifetime = 0f,
            Closing = false
        });
    }

    /// <summary>
    /// With immediate set, every entry's close callbacks run at once in list order and the list is
    /// emptied with no exit animation; otherwise entries are only flagged Closing and Update
    /// removes them once they have animated out.
    /// </summary>
    public void Clear(bool immediate = false)
    {
        if (immediate)
        {
            // Iterates a copy, so a close callback that changes the list cannot break the
            // enumeration.
            foreach (ActiveNotification a in active.ToList())
                NotifyClosed(a.Message);
            active.Clear();
            return;
        }

        foreach (ActiveNotification a in active)
            a.Closing = true;
    }

    /// <summary>
    /// Per-frame step. Entries are aged and animated first, finished ones removed, layout rebuilt,
    /// and only then is input handled against the new RenderRect values. Nothing runs while the
    /// component is hidden, so lifetimes pause too.
    /// </summary>
    public void Update(GameTime frameTime)
    {
        if (!Visible)
            return;

        // Unscaled delta clamped to at most 0.1 s, so a long stall advances lifetimes and
        // animations by one bounded step.
        float dt = Math.Clamp(frameTime.UnscaledDelta, 0f, 0.1f);
        lastFrameDt = dt;

        // Walks backwards so removing an entry does not skip the one after it.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            ActiveNotification entry = active[i];
            NotificationMessage model = entry.Message;
            entry.Lifetime += dt;

            // A close request on the message is latched into the entry; once Closing is set,
            // nothing here clears it.
            if (model.RequestedClose)
                entry.Closing = true;

            // Auto-dismiss starts the exit once the lifetime reaches the duration, e.g. a 4 s
            // message begins closing on the first frame where Lifetime ≥ 4; a duration of 0 or
            // less never triggers it.
            if (!entry.Closing && model.AutoDismiss && model.DurationSeconds > 0f && entry.Lifetime >= model.DurationSeconds)
                entry.Closing = true;

            float target = entry.Closing ? 0f : 1f;
            float speed = Math.Max(0.01f, entry.Closing ? ExitSpeed : EnterSpeed);
            // Example: EnterSpeed 7 gives 1/7 ≈ 0.143 s, while a speed of 100 would give 0.01 and
            // be raised to 0.035 s.
            float smooth = Math.Clamp(1f / speed, 0.035f, 0.26f);
            entry.Progress = AnimateFloatChannel($"notification.{entry.Id}.progress", target, dt, smoothTime: smooth, maxSpeed: 100f);
            // Snapping within 0.001 lets Progress reach exactly 0, which the removal check below
            // requires.
            if (Math.Abs(entry.Progress - target) <= 0.001f)
                entry.Progress = target;

            // Runs before RefreshLayoutCache, so embedded controls are placed from the previous
            // frame's RenderRect.
            UpdateEmbeddedControls(entry, frameTime);

            // Removal happens only after the exit animation reaches zero: the close callbacks
            // fire, the entry's five animator channels are dropped and the entry leaves the list.
            if (entry.Closing && entry.Progress <= 0f)
            {
                NotifyClosed(model);
                RemoveAnimationChannel($"notification.{entry.Id}.progress");
                RemoveAnimationChannel($"notification.{entry.Id}.rect.x");
                RemoveAnimationChannel($"notification.{entry.Id}.rect.y");
                RemoveAnimationChannel($"notification.{entry.Id}.rect.w");
                RemoveAnimationChannel($"notification.{entry.Id}.rect.h");
                active.Remove(entry);
            }
        }

        RefreshLayoutCache();
        HandleInput();
    }

    /// <summary>
    /// Called by Update each frame but also public. The confirm state is sampled before the early
    /// exit, so its edge detection stays correct even while nothing is shown. Controller handling
    /// targets the last entry; mouse handling walks from the last entry toward the first and stops
    /// at the first one under the cursor, matching draw order where panels overlap.
    /// </summary>
    public void HandleInput()
    {
        bool confirmWasDown = previousControllerConfirm;
        previousControllerConfirm = IsControllerPressed(InputSystem.GetDevice<Controller>(), ControllerButton.A);
        // With nothing shown, disabled or hidden, the hover flag is cleared and no embedded
        // control receives input.
        if (!Visible || !Enabled || active.Count == 0)
        {
            isLinkHovered = false;
            return;
        }

        Mouse mouse = InputSystem.GetDevice<Mouse>();
        Controller controller = InputSystem.GetDevice<Controller>();
        bool controllerMenuActive = controller?.IsConnected == true;

        // Embedded controls receive input before the component's own hit testing, oldest
        // notification first.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            foreach (NotificationControlItem item in active[i].Message.Controls)
                item?.Control?.HandleInput();
        }

        // The oldest notification, last in the list, receives controller focus.
        ActiveNotification focused = active.LastOrDefault();
        if (controllerMenuActive && focused != null)
        {
            int buttonCount = focused.Message.Buttons.Count;
            if (buttonCount > 0)
            {
                // Keeps the shared index in range when the focused entry changed or lost buttons.
                focusedButtonIndex = Math.Clamp(focusedButtonIndex, 0, buttonCount - 1);
                float axisX = GetControllerAxisSafe(controller, ControllerAxis.X);
                float povX = GetControllerAxisSafe(controller, ControllerAxis.PovX);
                // A move counts only on the frame the stick or POV first goes past 0.55 in that
                // direction.
                bool moveLeft = (axisX < -0.55f && previousControllerAxisX >= -0.55f) ||
                                (povX < -0.55f && previousControllerPovX >= -0.55f);
                bool moveRight = (axisX > 0.55f && previousControllerAxisX <= 0.55f) ||
                                 (povX > 0.55f && previousControllerPovX <= 0.55f);
                // Wraps around: with 3 buttons, left from index 0 gives (0 - 1 + 3) % 3 = 2, and
                // right from 2 gives 0.
                if (moveLeft)
                    focusedButtonIndex = (focusedButtonIndex - 1 + buttonCount) % buttonCount;
                else if (moveRight)
                    focusedButtonIndex = (focusedButtonIndex + 1) % buttonCount;

                // previousControllerConfirm now holds this frame's state and confirmWasDown the
                // previous one, so this is true only on the frame the button goes down.
                if (previousControllerConfirm && !confirmWasDown &&
                    focusedButtonIndex >= 0 && focusedButtonIndex < focused.Message.Buttons.Count)
                {
                    NotificationActionButton button = focused.Message.Buttons[focusedButtonIndex];
                    button.OnClick?.Invoke(focused.Message);
                    if (button.CloseAfterClick)
                        focused.Closing = true;
                    // Returning here also skips storing this frame's horizontal readings and all
                    // mouse handling for this call.
                    return;
                }

                previousControllerAxisX = axisX;
                previousControllerPovX = povX;
            }
            else
            {
                // Without buttons the horizontal history is reset to neutral.
                previousControllerAxisX = 0f;
                previousControllerPovX = 0f;
            }

            // Controller scrolling applies only when the focused body overflows its viewport.
            if (focused.ScrollMax > 0.001f)
            {
                float axisY = GetControllerAxisSafe(controller, ControllerAxis.Y);
                float povY = GetControllerAxisSafe(controller, ControllerAxis.PovY);
                // scrollUp comes from a negative stick Y but a positive POV Y, so the two sources
                // are tested with opposite signs.
                bool scrollUp = (axisY < -0.55f && previousControllerAxisY >= -0.55f) ||
                                (povY > 0.55f && previousControllerPovY <= 0.55f);
                bool scrollDown = (axisY > 0.55f && previousControllerAxisY <= 0.55f) ||
                                  (povY < -0.55f && previousControllerPovY >= -0.55f);

                if (scrollUp || scrollDown)
                {
                    // The step follows the message font: size 14 gives max(16, 18) × 2.2 = 39.6
                    // pixels per push, then the offset is clamped to 0..ScrollMax.
                    float step = Math.Max(16f, focused.Message.MessageFontSize + 4f) * 2.2f;
                    float dir = scrollUp ? -1f : 1f;
                    focused.ScrollOffset = Math.Clamp(focused.ScrollOffset + dir * step, 0f, focused.ScrollMax);
                }

                previousControllerAxisY = axisY;
                previousControllerPovY = povY;
            }
            else
            {
                previousControllerAxisY = 0f;
                previousControllerPovY = 0f;
            }
        }
        else
        {
            // With no connected controller, or no focused entry, all stick history resets to
            // neutral.
            previousControllerAxisX = 0f;
            previousControllerPovX = 0f;
            previousControllerAxisY = 0f;
            previousControllerPovY = 0f;
        }

        if (mouse == null)
        {
            isLinkHovered = false;
            return;
        }

        // Hover looks only at the topmost entry under the cursor; its link rectangles from the
        // last draw decide the flag.
        Point p = mouse.Position;
        isLinkHovered = false;
        for (int i = active.Count - 1; i >= 0; i--)
        {
            ActiveNotification entry = active[i];
            // Entries almost fully faded, progress 0.02 or less, are ignored for hover, wheel and
            // clicks.
            if (entry.Progress <= 0.02f)
                continue;

            if (!entry.RenderRect.Contains(p.X, p.Y))
                continue;

            for (int l = 0; l < entry.LinkHits.Count; l++)
            {
                if (!entry.LinkHits[l].Bounds.Contains(p.X, p.Y))
                    continue;

                isLinkHovered = true;
                break;
            }

            break;
        }

        // WheelDelta is read as a running value and only its change since the previous call
        // scrolls; a positive change is subtracted from the offset, moving toward the top.
        float wheel = mouse.WheelDelta - previousWheel;
        previousWheel = mouse.WheelDelta;
        if (MathF.Abs(wheel) > 0.001f)
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                ActiveNotification entry = active[i];
                if (entry.Progress <= 0.02f)
                    continue;
                if (entry.ScrollMax <= 0.001f)
                    continue;
                if (!entry.RenderRect.Contains(p.X, p.Y))
                    continue;
                // The wheel must be over the body text area or the scroll track, not merely
                // anywhere on the panel.
                if (!entry.BodyRect.Contains(p.X, p.Y) && !entry.ScrollTrackRect.Contains(p.X, p.Y))
                    continue;

                // With body font 14 one wheel unit moves max(16, 18) × 2.1 = 37.8 pixels; the
                // first matching entry takes the wheel and input handling ends for this call.
                float wheelStep = Math.Max(16f, entry.Message.MessageFontSize + 4f) * 2.1f;
                entry.ScrollOffset = Math.Clamp(entry.ScrollOffset - wheel * wheelStep, 0f, entry.ScrollMax);
                return;
            }
        }

        // This tests whether the left button is down in this call, not whether it was just
        // pressed.
        if (!mouse.IsButtonDown(MouseButton.Left))
            return;

        for (int i = active.Count - 1; i >= 0; i--)
        {
            ActiveNotification entry = active[i];
            if (entry.Progress <= 0.02f)
                continue;
            if (!entry.RenderRect.Contains(p.X, p.Y))
                continue;

            // The topmost panel under the cursor takes the click; the left button goes to the
            // mouse's Consume before any part of the panel is checked.
            mouse.Consume(MouseButton.Left);
            NotificationMessage msg = entry.Message;
            // Only indices present in both the recorded rectangles and the button list are tested,
            // so a button list that changed since the last draw cannot be indexed past either
            // list.
            for (int b = 0; b < entry.ButtonRects.Count && b < msg.Buttons.Count; b++)
            {
                if (!entry.ButtonRects[b].Contains(p.X, p.Y))
                    continue;

                NotificationActionButton button = msg.Buttons[b];
                // OnClick receives the owning message; CloseAfterClick starts the normal exit
                // animation rather than removing the entry at once.
                button.OnClick?.Invoke(msg);
                if (button.CloseAfterClick)
                    entry.Closing = true;
                return;
            }

            for (int l = 0; l < entry.LinkHits.Count; l++)
            {
                NotificationLinkHit link = entry.LinkHits[l];
                if (!link.Bounds.Contains(p.X, p.Y))
                    continue;

                // Link clicks go through TryOpenUrl, which launches only absolute http or https
                // addresses.
                TryOpenUrl(link.Url);
                return;
            }

            if (entry.ScrollMax > 0.001f && entry.ScrollTrackRect.Contains(p.X, p.Y))
            {
                // Clicking the track moves the thumb centre to the cursor. Example: a track at Y
                // 200 with height 100 and a 40-pixel thumb gives 60 of travel; a click at Y 250
                // gives (250 - 200 - 20) / 60 = 0.5, so the offset becomes half of ScrollMax.
                int maxTravel = Math.Max(1, entry.ScrollTrackRect.Height - entry.ScrollThumbRect.Height);
                float rel = Math.Clamp((p.Y - entry.ScrollTrackRect.Y - entry.ScrollThumbRect.Height * 0.5f), 0f, maxTravel) / maxTravel;
                entry.ScrollOffset = rel * entry.ScrollMax;
                return;
            }

            // Click was inside notification area, but not on a control.
            // Keep event routing deterministic and let topmost notification consume click.
            return;
        }

        _ = ClickThroughWhenOutside;
    }

    /// <summary>
    /// Panels, text, icons and buttons are drawn between Begin and End; embedded controls are drawn
    /// afterwards with the same drawer, so they appear over every panel. Nothing is drawn without a
    /// Font. Drawing also rebuilds each entry's BodyRect, scrollbar, button and link rectangles,
    /// which HandleInput depends on.
    /// </summary>
    public void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch)
    {
        if (!Visible || Font == null || active.Count == 0)
            return;

        graphicsBatch.Begin();

        // Keep text and text-adjacent visuals in one save pass.
        foreach (ActiveNotification entry in active)
        {
            // Entries at or below 0.001 progress are skipped, so their recorded hit rectangles
            // stay as the previous draw left them.
            if (entry.Progress <= 0.001f)
                continue;
            DrawNotification(graphicsBatch, entry);
        }

        graphicsBatch.End();

        foreach (ActiveNotification entry in active)
        {
            if (entry.Progress <= 0.001f)
                continue;

            foreach (NotificationControlItem item in entry.Message.Controls)
                item?.Control?.Draw(frameTime, graphicsBatch);
        }
    }

    /// <summary>
    /// Returns a rectangle at the origin sized to the static game window when one exists, otherwise
    /// to Size, each side at least 1.
    /// </summary>
    private Rectangle ComputeBounds()
    {
        int w = Math.Max(1, Size.X);
        int h = Math.Max(1, Size.Y);

        if (global::SFML.Game.Framework.Game.window != null)
        {
            w = Math.Max(1, (int)global::SFML.Game.Framework.Game.window.Size.X);
            h = Math.Max(1, (int)global::SFML.Game.Framework.Game.window.Size.Y);
        }

        return new Rectangle(0, 0, Math.Max(1, w), Math.Max(1, h));
    }

    /// <summary>
    /// Prefixes channel names with this component's number, so the same notification channel name
    /// maps to different keys in different components; a blank channel yields the bare prefix.
    /// </summary>
    private string BuildAnimationKey(string channel)
    {
        if (string.IsNullOrWhiteSpace(channel))
            return $"NotificationComponent.{notificationComponentId}";
        return $"NotificationComponent.{notificationComponentId}.{channel}";
    }

    /// <summary>
    /// Routes the named channel through the animator under its prefixed key; the snap and remove
    /// wrappers below do the same.
    /// </summary>
    private float AnimateFloatChannel(string channel, float target, float dt, float smoothTime = 0.12f, float maxSpeed = 10000f)
    {
        return animator.AnimateFloat(BuildAnimationKey(channel), target, dt, smoothTime, maxSpeed);
    }

    private float SnapFloatChannel(string channel, float value)
    {
        return animator.SnapFloat(BuildAnimationKey(channel), value);
    }

    private void RemoveAnimationChannel(string channel)
    {
        animator.RemoveAnimationChannel(BuildAnimationKey(channel));
    }

    /// <summary>
    /// Renders one notification from its RenderRect and lays out its body text. Colors are scaled
    /// by an alpha taken from progress: at progress 0.5 alpha is round(127.5) = 128, and a panel
    /// alpha of 200 becomes 200 × 128 / 255 = 100. The layout here matches
    /// MeasureNotificationHeight (12-pixel padding, 32 pixels for an icon, title plus 6), so text
    /// fits the height chosen during layout.
    /// </summary>
    private void DrawNotification(GraphicsDrawer batch, ActiveNotification entry)
    {
        NotificationMessage model = entry.Message;
        Rectangle rect = entry.RenderRect;
        int alpha = Math.Clamp((int)MathF.Round(entry.Progress * 255f), 0, 255);

        // Soft drop shadow so notifications feel like floating UI.
        if (DrawShadows)
        {
            Rectangle shadowBase = new Rectangle(rect.X - 10, rect.Y - 10, rect.Width + 20, rect.Height + 20);
            Rectangle shadowMid = new Rectangle(rect.X - 6, rect.Y - 6, rect.Width + 12, rect.Height + 12);
            Rectangle shadowTight = new Rectangle(rect.X - 3, rect.Y - 3, rect.Width + 6, rect.Height + 6);
            // Three expanding rounded rectangles with tiny alphas, 7, 12 and 18 at full progress,
            // stack up into the shadow.
            batch.DrawRectangleRounded(shadowBase, 14f, new Color(6, 10, 18, (int)MathF.Round(7f * entry.Progress)), filled: true, thickness: 1f);
            batch.DrawRectangleRounded(shadowMid, 13f, new Color(6, 10, 18, (int)MathF.Round(12f * entry.Progress)), filled: true, thickness: 1f);
            batch.DrawRectangleRounded(shadowTight, 12f, new Color(6, 10, 18, (int)MathF.Round(18f * entry.Progress)), filled: true, thickness: 1f);
        }

        Color panel = new Color(model.PanelColor.R, model.PanelColor.G, model.PanelColor.B, Math.Clamp(model.PanelColor.A * alpha / 255, 0, 255));
        Color border = new Color(model.BorderColor.R, model.BorderColor.G, model.BorderColor.B, Math.Clamp(model.BorderColor.A * alpha / 255, 0, 255));
        batch.DrawRectangleRounded(rect, 11f, panel, filled: true, thickness: 1f);
        batch.DrawRectangleRounded(rect, 11f, border, filled: false, thickness: 1.2f);

        int pad = 12;
        int iconSize = 22;
        float contentLeft = rect.X + pad;
        float contentY = rect.Y + pad - 1f;

        if (model.Icon != NotificationIconType.None)
        {
            DrawIcon(batch, model.Icon, new Rectangle(rect.X + pad, rect.Y + pad + 1, iconSize, iconSize), entry.Progress, alpha);
            // A 22-pixel icon plus a 10-pixel gap: the same 32 pixels MeasureNotificationHeight
            // reserves.
            contentLeft += iconSize + 10f;
        }

        int titleSize = Math.Max(10, model.TitleFontSize);
        int bodySize = Math.Max(9, model.MessageFontSize);

        if (!string.IsNullOrWhiteSpace(model.Title))
        {
            Color titleColor = new Color(model.TitleColor.R, model.TitleColor.G, model.TitleColor.B, Math.Clamp(model.TitleColor.A * alpha / 255, 0, 255));
            batch.DrawString(model.Title, Font, titleSize, new Vector2(contentLeft, contentY), titleColor);
            contentY += titleSize + 6f;
        }

        float messageTop = contentY;
        // With buttons the body stops 50 pixels above the bottom: 12 of padding plus the 38 that
        // height measurement adds for the button row.
        float messageBottom = model.Buttons.Count > 0
            ? rect.Bottom - 50f
            : rect.Bottom - 12f;
        float bodyViewportHeight = Math.Max(0f, messageBottom - messageTop);
        // BodyRect is stored for wheel hit testing; a viewport of 0.5 pixels or less leaves it
        // empty.
        entry.BodyRect = bodyViewportHeight > 0.5f
            ? new Rectangle(
                (int)MathF.Round(contentLeft),
                (int)MathF.Round(messageTop),
                Math.Max(1, (int)MathF.Round(rect.Right - contentLeft - pad)),
                Math.Max(1, (int)MathF.Round(bodyViewportHeight)))
            : Rectangle.Empty;

        Color messageColor = new Color(model.MessageColor.R, model.MessageColor.G, model.MessageColor.B, Math.Clamp(model.MessageColor.A * alpha / 255, 0, 255));
        float wrapWidth = Math.Max(40f, rect.Right - contentLeft - pad);
        List<StyledLine> lines = BuildStyledLines(model, wrapWidth, bodySize, messageColor);
        float totalHeight = MeasureStyledHeight(lines);
        // If the text overflows the viewport it is wrapped again 14 pixels narrower to leave room
        // for the scrollbar, then measured again.
        if (totalHeight > bodyViewportHeight + 0.5f && bodyViewportHeight > 2f)
        {
            const float scrollbarReserve = 14f;
            wrapWidth = Math.Max(32f, wrapWidth - scrollbarReserve);
            lines = BuildStyledLines(model, wrapWidth, bodySize, messageColor);
            totalHeight = MeasureStyledHeight(lines);
        }

        // Example: 250 pixels of text in a 100-pixel viewport gives ScrollMax 150; the stored
        // offset is clamped on every draw in case the content shrank.
        entry.ScrollMax = Math.Max(0f, totalHeight - Math.Max(0f, bodyViewportHeight));
        entry.ScrollOffset = Math.Clamp(entry.ScrollOffset, 0f, entry.ScrollMax);
        entry.ScrollTrackRect = Rectangle.Empty;
        entry.ScrollThumbRect = Rectangle.Empty;
        // Link rectangles are rebuilt from scratch each draw and added only for lines actually
        // drawn, so links scrolled out of view cannot be clicked.
        entry.LinkHits.Clear();

        // Lines are drawn only when they fit wholly inside the viewport; partly visible lines at
        // either edge are skipped rather than clipped, but still advance drawY.
        float drawY = messageTop - entry.ScrollOffset;
        foreach (StyledLine line in lines)
        {
            float lineStep = line.FontSize + line.LineSpacing;
            if (lineStep <= 0.1f)
            {
                drawY += lineStep;
                continue;
            }

            if (drawY >= messageTop - 0.01f && (drawY + lineStep) <= (messageBottom + 0.01f))
            {
                if (line.IsSeparator)
                {
                    float sepY = drawY + lineStep * 0.58f;
                    float sepStart = contentLeft + line.Indent;
                    float sepEnd = contentLeft + Math.Max(12f, wrapWidth - Math.Max(0f, line.Indent));
                    Color sep = new Color(line.Color.R, line.Color.G, line.Color.B, Math.Clamp((int)(line.Color.A * 0.55f), 0, 255));
                    batch.DrawLine(new Vector2(sepStart, sepY), new Vector2(sepEnd, sepY), sep, 1.35f);
                }
                else
                {
                    Vector2 pos = new Vector2(contentLeft + line.Indent, drawY);
                    bool hasLink = !string.IsNullOrWhiteSpace(line.LinkUrl);
                    Color drawColor = hasLink
                        ? new Color(72, 126, 238, Math.Clamp(line.Color.A, 0, 255))
                        : line.Color;

                    // Bold is imitated by drawing the text twice more with sub-pixel offsets to
                    // the right and down.
                    if (line.Bold)
                    {
                        batch.DrawString(line.Text, Font, line.FontSize, pos + new Vector2(0.65f, 0f), drawColor);
                        batch.DrawString(line.Text, Font, line.FontSize, pos + new Vector2(0f, 0.55f), drawColor);
                    }
                    batch.DrawString(line.Text, Font, line.FontSize, pos, drawColor);

                    if (hasLink)
                    {
                        // The underline and the clickable rectangle share the measured text width;
                        // the rectangle is at least 2 × 2 and four pixels taller than the font
                        // size.
                        float underlineW = Math.Max(1f, Font.MeasureString(line.Text, (uint)line.FontSize).X);
                        float underlineY = pos.Y + line.FontSize + 1f;
                        batch.DrawLine(
                            new Vector2(pos.X, underlineY),
                            new Vector2(pos.X + underlineW, underlineY),
                            new Color(72, 126, 238, Math.Clamp(drawColor.A, 0, 255)),
                            1.1f);

                        entry.LinkHits.Add(new NotificationLinkHit
                        {
                            Bounds = new Rectangle(
                                (int)MathF.Floor(pos.X),
                                (int)MathF.Floor(pos.Y),
                                Math.Max(2, (int)MathF.Ceiling(underlineW)),
                                Math.Max(2, line.FontSize + 4)),
                            Url = line.LinkUrl
                        });
                    }
                }
            }

            drawY += lineStep;
        }

        // The scrollbar appears only when content overflows and the viewport is taller than 10
        // pixels.
        if (entry.ScrollMax > 0.001f && bodyViewportHeight > 10f)
        {
            int trackW = 8;
            Rectangle track = new Rectangle(
                rect.Right - pad - trackW,
                (int)MathF.Round(messageTop),
                trackW,
                Math.Max(14, (int)MathF.Round(bodyViewportHeight)));
            batch.DrawRectangleRounded(track, 4f, new Color(220, 230, 244, Math.Clamp(210 * alpha / 255, 0, 255)), filled: true, thickness: 1f);

            // Thumb size follows the visible fraction. Example: viewport 100, content 250 and
            // track 100 give ratio 0.4 and a 40-pixel thumb; with ScrollMax 150 and offset 75 the
            // thumb sits 0.5 × 60 = 30 pixels down the track. The thumb is never shorter than 20
            // pixels.
            float ratio = Math.Clamp(bodyViewportHeight / Math.Max(1f, totalHeight), 0.05f, 1f);
            int thumbH = Math.Max(20, (int)MathF.Round(track.Height * ratio));
            float scrollRatio = entry.ScrollMax <= 0.001f ? 0f : (entry.ScrollOffset / entry.ScrollMax);
            int maxThumbTravel = track.Height - thumbH;
            int thumbY = track.Y + (int)MathF.Round(maxThumbTravel * scrollRatio);
            Rectangle thumb = new Rectangle(track.X, thumbY, track.Width, thumbH);
            batch.DrawRectangleRounded(thumb, 4f, new Color(148, 170, 198, Math.Clamp(224 * alpha / 255, 0, 255)), filled: true, thickness: 1f);

            entry.ScrollTrackRect = track;
            entry.ScrollThumbRect = thumb;
        }

        Controller controller = InputSystem.GetDevice<Controller>();
        bool controllerMenuActive = controller?.IsConnected == true;
        // The button highlight appears only with a connected controller and only on the last
        // entry, the same one HandleInput steers.
        bool isFocused = ReferenceEquals(entry, active.LastOrDefault());
        int highlightedIndex = controllerMenuActive && isFocused ? focusedButtonIndex : -1;
        DrawActionButtons(batch, entry, alpha, highlightedIndex);
    }

    /// <summary>
    /// Lays buttons left to right along the bottom, 12 pixels in from the left edge and up from the
    /// bottom edge, each as wide as its text plus 20 but at least 72. Rectangles are recorded in
    /// button order so index b matches msg.Buttons[b] in HandleInput.
    /// </summary>
    private void DrawActionButtons(GraphicsDrawer batch, ActiveNotification entry, int alpha, int selectedButtonIndex)
    {
        NotificationMessage model = entry.Message;
        entry.ButtonRects.Clear();
        if (model.Buttons.Count == 0 || Font == null)
            return;

        int btnFont = 13;
        int btnPadX = 10;
        int btnHeight = 30;
        int btnSpacing = 8;

        int x = entry.RenderRect.X + 12;
        int y = entry.RenderRect.Bottom - 12 - btnHeight;

        int index = 0;
        foreach (NotificationActionButton button in model.Buttons)
        {
            string label = button?.Label ?? "Action";
            int width = Math.Max(72, (int)MathF.Ceiling(Font.MeasureString(label, (uint)btnFont).X) + btnPadX * 2);
            Rectangle r = new Rectangle(x, y, width, btnHeight);
            entry.ButtonRects.Add(r);

            Color fill = new Color(button.Fill.R, button.Fill.G, button.Fill.B, Math.Clamp(button.Fill.A * alpha / 255, 0, 255));
            Color border = new Color(button.Border.R, button.Border.G, button.Border.B, Math.Clamp(button.Border.A * alpha / 255, 0, 255));
            Color text = new Color(button.TextColor.R, button.TextColor.G, button.TextColor.B, Math.Clamp(button.TextColor.A * alpha / 255, 0, 255));

            batch.DrawRectangleRounded(r, 7f, fill, filled: true, thickness: 1f);
            batch.DrawRectangleRounded(r, 7f, border, filled: false, thickness: 1.1f);
            // The focus ring is drawn one pixel outside the button.
            if (index == selectedButtonIndex)
            {
                Color focus = new Color(247, 252, 255, Math.Clamp(245 * alpha / 255, 0, 255));
                Rectangle focusRect = new Rectangle(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2);
                batch.DrawRectangleRounded(focusRect, 8f, focus, filled: false, thickness: 1.6f);
            }

            float textW = Math.Max(1f, Font.MeasureString(label, (uint)btnFont).X);
            float textX = r.X + (r.Width - textW) * 0.5f;
            // Text is centered horizontally and starts 0.34 of the spare height down, e.g. (30 -
            // 13) × 0.34 ≈ 5.8 pixels below the button top.
            float textY = r.Y + (r.Height - btnFont) * 0.34f;
            batch.DrawString(label, Font, btnFont, new Vector2(textX, textY), text);

            x += width + btnSpacing;
            index++;
        }
    }

    /// <summary>
    /// Draws a filled circle colored by icon type with a light glyph built from lines, circles and
    /// small rectangles around its centre; types without their own case get a blue circle with a
    /// vertical stroke above a dot. The glyph alpha is scaled by progress and then again by alpha,
    /// so it fades faster than the circle: at progress 0.5 it is 117 × 128 / 255 = 58.
    /// </summary>
    private void DrawIcon(GraphicsDrawer batch, NotificationIconType icon, Rectangle rect, float progress, int alpha)
    {
        float cx = rect.X + rect.Width * 0.5f;
        float cy = rect.Y + rect.Height * 0.5f;
        // Radius is 46 % of the width but at least 8: a 22-pixel icon gets about 10.1.
        float radius = Math.Max(8f, rect.Width * 0.46f);

        Color iconColor = icon switch
        {
            NotificationIconType.Success => new Color(70, 184, 105, 230),
            NotificationIconType.Warning => new Color(226, 169, 64, 230),
            NotificationIconType.Error => new Color(216, 85, 87, 230),
            NotificationIconType.Network => new Color(84, 165, 233, 230),
            NotificationIconType.Trophy => new Color(206, 166, 77, 230),
            NotificationIconType.Message => new Color(124, 140, 184, 230),
            _ => new Color(84, 165, 233, 230)
        };

        int circleAlpha = Math.Clamp(iconColor.A * alpha / 255, 0, 255);
        Color fill = new Color(iconColor.R, iconColor.G, iconColor.B, circleAlpha);
        Color tint = fill.Lighten(0.08f);
        int alphaBase = Math.Clamp((int)MathF.Round(234f * progress), 0, 255);
        alphaBase = Math.Clamp(alphaBase * alpha / 255, 0, 255);
        Color glyph = new Color(244, 249, 255, alphaBase);

        batch.DrawCircle(new Vector2(cx, cy), radius, tint, filled: true, thickness: 1f);
        batch.DrawCircle(new Vector2(cx, cy), radius, fill.Darken(0.28f), filled: false, thickness: 1.2f);

        switch (icon)
        {
            case NotificationIconType.Success:
                batch.DrawLine(new Vector2(cx - 4f, cy + 0.5f), new Vector2(cx - 0.5f, cy + 4.2f), glyph, 2f);
                batch.DrawLine(new Vector2(cx - 0.5f, cy + 4.2f), new Vector2(cx + 5.2f, cy - 3f), glyph, 2f);
                break;
            case NotificationIconType.Warning:
                batch.DrawLine(new Vector2(cx, cy - 5f), new Vector2(cx, cy + 2.8f), glyph, 2f);
                batch.DrawCircle(new Vector2(cx, cy + 5.5f), 1.2f, glyph, filled: true, thickness: 1f);
                break;
            case NotificationIconType.Error:
                batch.DrawLine(new Vector2(cx - 4.5f, cy - 4f), new Vector2(cx + 4.5f, cy + 4f), glyph, 2f);
                batch.DrawLine(new Vector2(cx + 4.5f, cy - 4f), new Vector2(cx - 4.5f, cy + 4f), glyph, 2f);
                break;
            case NotificationIconType.Network:
                batch.DrawCircle(new Vector2(cx, cy), 1.8f, glyph, filled: true, thickness: 1f);
                batch.DrawCircle(new Vector2(cx, cy), 4.8f, glyph, filled: false, thickness: 1.1f);
                batch.DrawCircle(new Vector2(cx, cy), 7.2f, glyph, filled: false, thickness: 1.1f);
                break;
            case NotificationIconType.Trophy:
                batch.DrawRectangleRounded(new Rectangle((int)cx - 4, (int)cy - 4, 8, 7), 3f, glyph, filled: true, thickness: 1f);
                batch.DrawRectangleRounded(new Rectangle((int)cx - 2, (int)cy + 3, 4, 4), 2f, glyph, filled: true, thickness: 1f);
                batch.DrawRectangleRounded(new Rectangle((int)cx - 6, (int)cy + 7, 12, 2), 1f, glyph, filled: true, thickness: 1f);
                break;
            case NotificationIconType.Message:
                batch.DrawRectangleRounded(new Rectangle((int)cx - 6, (int)cy - 4, 12, 8), 3f, glyph, filled: false, thickness: 1.4f);
                batch.DrawLine(new Vector2(cx - 5f, cy - 2f), new Vector2(cx, cy + 1.7f), glyph, 1.2f);
                batch.DrawLine(new Vector2(cx, cy + 1.7f), new Vector2(cx + 5f, cy - 2f), glyph, 1.2f);
                break;
            default:
                batch.DrawLine(new Vector2(cx, cy - 4f), new Vector2(cx, cy + 1.7f), glyph, 2f);
                batch.DrawCircle(new Vector2(cx, cy + 4.6f), 1.3f, glyph, filled: true, thickness: 1f);
                break;
        }
    }

    /// <summary>
    /// Reports false when the controller is missing or disconnected or the query throws, so input
    /// polling never raises from here.
    /// </summary>
    private static bool IsControllerPressed(Controller controller, ControllerButton button)
    {
        if (controller == null || !controller.IsConnected)
            return false;

        try
        {
            return controller.IsButtonDown(button);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the address through the operating system shell only if, after trimming, it parses as
    /// an absolute URI with an http or https scheme; relative paths and other schemes are ignored,
    /// and launch errors are swallowed.
    /// </summary>
    private static void TryOpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        var candidate = url.Trim();
        if (!global::System.Uri.TryCreate(candidate, global::System.UriKind.Absolute, out global::System.Uri uri))
            return;

        if (uri == null)
            return;
        if (!uri.Scheme.Equals("http", global::System.StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals("https", global::System.StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore launch errors; notifications should never crash gameplay.
        }
    }

    /// <summary>
    /// Returns 0 when the controller is missing or disconnected or the query throws, which reads as
    /// a neutral stick.
    /// </summary>
    private static float GetControllerAxisSafe(Controller controller, ControllerAxis axis)
    {
        if (controller == null || !controller.IsConnected)
            return 0f;
        try
        {
            return controller.GetAxisNormalized(axis);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Keeps embedded controls tied to their notification: they take the component font when they
    /// have none, show once progress passes 0.02, stop being enabled as soon as closing starts, and
    /// are placed at RenderRect plus their offset before their own Update runs.
    /// </summary>
    private void UpdateEmbeddedControls(ActiveNotification entry, GameTime frameTime)
    {
        if (entry?.Message?.Controls == null)
            return;

        foreach (NotificationControlItem item in entry.Message.Controls)
        {
            if (item?.Control == null)
                continue;

            if (item.Control.Font == null && Font != null)
                item.Control.Font = Font;

            item.Control.Visible = Visible && entry.Progress > 0.02f;
            item.Control.Enabled = Enabled && !entry.Closing;
            item.Control.Position = new Point(entry.RenderRect.X + item.Offset.X, entry.RenderRect.Y + item.Offset.Y);
            item.Control.Update(frameTime);
        }
    }

    /// <summary>
    /// Recomputes every entry's target rectangle each frame. Entries are grouped by anchor in list
    /// order, so within a group the newest comes first and sits nearest its anchor edge. Each
    /// group's heights are measured, stacked with StackSpacing between them and placed by
    /// ResolveAnchorX and ResolveAnchorY; AnimateRect then turns that base rectangle into the
    /// smoothed RenderRect.
    /// </summary>
    private void RefreshLayoutCache()
    {
        if (active.Count == 0)
            return;

        int screenW = Math.Max(1, Size.X);
        int screenH = Math.Max(1, Size.Y);
        if (global::SFML.Game.Framework.Game.window != null)
        {
            screenW = Math.Max(1, (int)global::SFML.Game.Framework.Game.window.Size.X);
            screenH = Math.Max(1, (int)global::SFML.Game.Framework.Game.window.Size.Y);
        }

        Dictionary<NotificationAnchor, List<ActiveNotification>> groups = new Dictionary<NotificationAnchor, List<ActiveNotification>>();
        foreach (ActiveNotification item in active)
        {
            NotificationAnchor anchor = item.Message.Anchor;
            if (!groups.TryGetValue(anchor, out List<ActiveNotification> list))
            {
                list = new List<ActiveNotification>();
                groups[anchor] = list;
            }
            list.Add(item);
        }

        foreach (KeyValuePair<NotificationAnchor, List<ActiveNotification>> kv in groups)
        {
            NotificationAnchor anchor = kv.Key;
            List<ActiveNotification> group = kv.Value;
            if (group.Count == 0)
                continue;

            List<int> heights = new List<int>(group.Count);
            int totalStackHeight = 0;

            foreach (ActiveNotification item in group)
            {
                int h = MeasureNotificationHeight(item.Message);
                heights.Add(h);
                totalStackHeight += h;
            }
            // Spacing goes only between neighbours: three 100-pixel notifications with spacing 10
            // total 320.
            totalStackHeight += Math.Max(0, group.Count - 1) * StackSpacing;

            int yCursorTop = Margin;
            int yCursorBottom = screenH - Margin;
            int yCenterStart = (screenH - totalStackHeight) / 2;

            for (int i = 0; i < group.Count; i++)
            {
                ActiveNotification item = group[i];
                // Width stays at least 220 and, on a screen wide enough, no wider than the screen
                // minus both margins.
                int width = Math.Clamp(item.Message.Width, 220, Math.Max(220, screenW - Margin * 2));
                int height = heights[i];

                int finalX = ResolveAnchorX(anchor, width, screenW);
                int finalY = ResolveAnchorY(anchor, height, ref yCursorTop, ref yCursorBottom, yCenterStart, i, heights, totalStackHeight);
                item.BaseRect = new Rectangle(finalX, finalY, width, height);

                item.RenderRect = AnimateRect(item, screenW, screenH);
            }
        }
    }

    /// <summary>
    /// Estimates panel height from the same pieces DrawNotification uses. Example with a title of
    /// size 16, three body lines of size 14 with spacing 3 and a button row: 12 + 22 + 51 = 85,
    /// buttons add 38 and bottom padding 12, giving 135 before MinHeight and MaxHeight apply.
    /// </summary>
    private int MeasureNotificationHeight(NotificationMessage model)
    {
        int width = Math.Max(220, model.Width);
        int pad = 12;
        int icon = model.Icon == NotificationIconType.None ? 0 : 32;
        int textLeft = pad + icon;
        int textWidth = Math.Max(40, width - textLeft - pad);

        int titleSize = Math.Max(10, model.TitleFontSize);
        int bodySize = Math.Max(9, model.MessageFontSize);

        int height = pad;
        if (!string.IsNullOrWhiteSpace(model.Title))
        {
            height += titleSize + 6;
        }

        List<StyledLine> lines = BuildStyledLines(model, textWidth, bodySize, model.MessageColor);
        float bodyHeight = MeasureStyledHeight(lines);
        height += (int)MathF.Ceiling(bodyHeight);

        int controlsBottom = 0;
        foreach (NotificationControlItem item in model.Controls)
        {
            if (item?.Control == null)
                continue;
            // Embedded controls can make the panel taller: the lowest control bottom plus padding
            // sets a floor on the height before the button row is added.
            controlsBottom = Math.Max(controlsBottom, item.Offset.Y + Math.Max(1, item.Control.Size.Y));
        }
        height = Math.Max(height, controlsBottom + pad);

        if (model.Buttons.Count > 0)
            height += 38;

        height += pad;
        // MinHeight always applies; MaxHeight applies only when positive and is never taken below
        // MinHeight. Text that no longer fits then scrolls while drawing.
        height = Math.Max(height, model.MinHeight);
        if (model.MaxHeight > 0)
            height = Math.Min(height, Math.Max(model.MinHeight, model.MaxHeight));
        return height;
    }

    /// <summary>
    /// Turns the entry's base rectangle into the one drawn this frame. Progress is eased with
    /// EaseInOutSine, the message's animation style picks a scale about the centre and an offset, x
    /// is clamped to -w..screenW and y to -h..screenH, and position and size are then smoothed
    /// through four animator channels.
    /// </summary>
    private Rectangle AnimateRect(ActiveNotification entry, int screenW, int screenH)
    {
        Rectangle baseRect = entry.BaseRect;
        float p = EaseInOutSine(entry.Progress);
        float offsetX = 0f;
        float offsetY = 0f;
        float scale = 1f;

        switch (entry.Message.Animation)
        {
            case NotificationAnimationStyle.Bop:
            {
                // EaseOutBack overshoots before settling, so the panel grows slightly past full
                // size: at eased progress 0.8 it gives about 1.029 and a scale near 1.003.
                float bop = EaseOutBack(p);
                scale = 0.88f + 0.12f * bop;
                break;
            }
            case NotificationAnimationStyle.Shake:
            {
                scale = 0.96f + 0.04f * p;
                // Shake amplitude starts at 4.2 pixels and falls to zero once fully open;
                // ShakeSeed gives each entry its own phase.
                float amp = (1f - p) * 4.2f;
                offsetX = MathF.Sin((entry.Lifetime + entry.ShakeSeed) * 18f) * amp;
                break;
            }
            case NotificationAnimationStyle.Zoom:
            {
                scale = 0.75f + 0.25f * p;
                break;
            }
            case NotificationAnimationStyle.Fade:
                break;
            default:
            {
                // Default slide: up to 26 pixels of offset at progress 0 toward the anchored side,
                // e.g. right-anchored panels start 26 pixels further right; centered panels start
                // about 11.7 pixels lower.
                float travel = (1f - p) * 26f;
                switch (entry.Message.Anchor)
                {
                    case NotificationAnchor.TopLeft:
                    case NotificationAnchor.Left:
                    case NotificationAnchor.BottomLeft:
                        offsetX = -travel;
                        break;
                    case NotificationAnchor.TopRight:
                    case NotificationAnchor.Right:
                    case NotificationAnchor.BottomRight:
                        offsetX = travel;
                        break;
                    case NotificationAnchor.TopCenter:
                        offsetY = -travel;
                        break;
                    case NotificationAnchor.BottomCenter:
                        offsetY = travel;
                        break;
                    case NotificationAnchor.Center:
                        offsetY = travel * 0.45f;
                        break;
                }
                break;
            }
        }

        float centerX = baseRect.X + baseRect.Width * 0.5f;
        float centerY = baseRect.Y + baseRect.Height * 0.5f;
        // Scaling is about the base centre. Example: Zoom at eased progress 0.6 gives scale 0.9,
        // so a 300 × 100 base becomes 270 × 90, moved 15 and 5 pixels inward.
        int w = Math.Max(1, (int)MathF.Round(baseRect.Width * scale));
        int h = Math.Max(1, (int)MathF.Round(baseRect.Height * scale));
        int x = (int)MathF.Round(centerX - w * 0.5f + offsetX);
        int y = (int)MathF.Round(centerY - h * 0.5f + offsetY);

        x = Math.Clamp(x, -w, screenW);
        y = Math.Clamp(y, -h, screenH);

        // Smooth stack relocation when siblings open/close.
        float dt = Math.Max(1f / 240f, lastFrameDt);
        float positionSmoothTime = Math.Clamp(1f / Math.Max(0.01f, StackMoveSmoothing), 0.035f, 0.22f);
        // The first layout of an entry snaps all four channels to the target, so a new panel does
        // not fly in from an earlier value; later frames ease toward the target, which makes the
        // stack glide when siblings are added or removed.
        if (!entry.HasSmoothRect)
        {
            entry.HasSmoothRect = true;
            entry.SmoothX = SnapFloatChannel($"notification.{entry.Id}.rect.x", x);
            entry.SmoothY = SnapFloatChannel($"notification.{entry.Id}.rect.y", y);
            entry.SmoothW = SnapFloatChannel($"notification.{entry.Id}.rect.w", w);
            entry.SmoothH = SnapFloatChannel($"notification.{entry.Id}.rect.h", h);
        }
        else
        {
            entry.SmoothX = AnimateFloatChannel($"notification.{entry.Id}.rect.x", x, dt, smoothTime: positionSmoothTime, maxSpeed: 10000f);
            entry.SmoothY = AnimateFloatChannel($"notification.{entry.Id}.rect.y", y, dt, smoothTime: positionSmoothTime, maxSpeed: 10000f);
            entry.SmoothW = AnimateFloatChannel($"notification.{entry.Id}.rect.w", w, dt, smoothTime: positionSmoothTime, maxSpeed: 10000f);
            entry.SmoothH = AnimateFloatChannel($"notification.{entry.Id}.rect.h", h, dt, smoothTime: positionSmoothTime, maxSpeed: 10000f);
        }

        return new Rectangle(
            (int)MathF.Round(entry.SmoothX),
            (int)MathF.Round(entry.SmoothY),
            Math.Max(1, (int)MathF.Round(entry.SmoothW)),
            Math.Max(1, (int)MathF.Round(entry.SmoothH)));
    }

    /// <summary>
    /// Left anchors sit at Margin, right anchors end Margin from the right edge, and the rest are
    /// centered. Example: width 300 on a 1280-wide screen with Margin 14 gives 966 for right
    /// anchors and 490 for centered ones.
    /// </summary>
    private int ResolveAnchorX(NotificationAnchor anchor, int width, int screenW)
    {
        switch (anchor)
        {
            case NotificationAnchor.TopLeft:
            case NotificationAnchor.Left:
            case NotificationAnchor.BottomLeft:
                return Margin;
            case NotificationAnchor.TopRight:
            case NotificationAnchor.Right:
            case NotificationAnchor.BottomRight:
                return screenW - Margin - width;
            default:
                return (screenW - width) / 2;
        }
    }

    /// <summary>
    /// Top anchors stack downward from the top cursor, bottom anchors upward from the bottom
    /// cursor, and side or centre anchors downward from a start that centres the whole group; the
    /// cursors are passed by ref so each call advances them for the next entry. Example with
    /// heights 80 and 100, spacing 10, Margin 14 and screen height 720: top gives 14 and 104,
    /// bottom gives 626 and 516, centered gives 265 and 355 for a 190-pixel stack.
    /// </summary>
    private int ResolveAnchorY(NotificationAnchor anchor,
                               int height,
                               ref int yCursorTop,
                               ref int yCursorBottom,
                               int yCenterStart,
                               int index,
                               List<int> heights,
                               int totalStackHeight)
    {
        switch (anchor)
        {
            case NotificationAnchor.TopLeft:
            case NotificationAnchor.TopRight:
            case NotificationAnchor.TopCenter:
            {
                int y = yCursorTop;
                yCursorTop += height + StackSpacing;
                return y;
            }
            case NotificationAnchor.BottomLeft:
            case NotificationAnchor.BottomRight:
            case NotificationAnchor.BottomCenter:
            {
                yCursorBottom -= height;
                int y = yCursorBottom;
                yCursorBottom -= StackSpacing;
                return y;
            }
            case NotificationAnchor.Left:
            case NotificationAnchor.Right:
            case NotificationAnchor.Center:
            {
                int sum = yCenterStart;
                for (int i = 0; i < index; i++)
                    sum += heights[i] + StackSpacing;
                return sum;
            }
            default:
                return Margin;
        }
    }

    /// <summary>
    /// Greedy word wrap on single spaces: words are appended while the measured line fits maxWidth,
    /// and a word wider than maxWidth stays whole on its own line. Blank text, or no Font, yields
    /// one empty line, so every caller gets at least one row.
    /// </summary>
    private List<string> WrapText(string text, float maxWidth, int size)
    {
        List<string> lines = new List<string>();
        if (string.IsNullOrWhiteSpace(text) || Font == null)
        {
            lines.Add(string.Empty);
            return lines;
        }

        string[] words = text.Replace("\r", string.Empty).Split(' ');
        string line = string.Empty;

        foreach (string wordRaw in words)
        {
            string word = wordRaw ?? string.Empty;
            if (string.IsNullOrEmpty(line))
            {
                line = word;
                continue;
            }

            string candidate = line + " " + word;
            float w = Font.MeasureString(candidate, (uint)size).X;
            if (w <= maxWidth)
            {
                line = candidate;
            }
            else
            {
                lines.Add(line);
                line = word;
            }
        }

        if (!string.IsNullOrEmpty(line))
            lines.Add(line);

        if (lines.Count == 0)
            lines.Add(string.Empty);

        return lines;
    }

    /// <summary>
    /// Turns the message text into styled rows, one source line at a time after carriage returns
    /// are removed. The first url directive of a line is pulled out and shown as its own indented
    /// link row after that line's text; any further directives are replaced by their text. Without
    /// UseMarkdown the rest is plain wrapped text; with it, leading spaces become indent, and
    /// separators, headings, bullets, quotes and numbered items get their own size, color, spacing
    /// or prefix. The result is never empty.
    /// </summary>
    private List<StyledLine> BuildStyledLines(NotificationMessage model, float wrapWidth, int bodySize, Color baseColor)
    {
        List<StyledLine> output = new List<StyledLine>();
        string raw = model.Message ?? string.Empty;
        if (string.IsNullOrEmpty(raw))
        {
            output.Add(new StyledLine(string.Empty, bodySize, 0f, bodySize + 3f, baseColor));
            return output;
        }

        string[] lines = raw.Replace("\r", string.Empty).Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string source = lines[i] ?? string.Empty;
            UrlDirective urlDirective = ExtractUrlDirective(source, out string withoutDirective);
            source = withoutDirective;

            if (string.IsNullOrWhiteSpace(source))
            {
                // A line holding only a directive becomes just its link rows, indented by 14; a
                // blank line becomes a spacer row, e.g. body size 14 gives spacing max(8, 9.52) =
                // 9.52.
                if (urlDirective.HasValue)
                {
                    string caption = string.IsNullOrWhiteSpace(urlDirective.Text) ? urlDirective.Url : urlDirective.Text;
                    List<string> wrappedCaption = WrapText(caption, wrapWidth, bodySize);
                    foreach (string seg in wrappedCaption)
                    {
                        output.Add(new StyledLine(
                            seg,
                            bodySize,
                            14f,
                            3f,
                            new Color(72, 126, 238, baseColor.A),
                            linkUrl: urlDirective.Url));
                    }
                }
                else
                {
                    output.Add(new StyledLine(string.Empty, bodySize, 0f, Math.Max(8f, bodySize * 0.68f), baseColor));
                }
                continue;
            }

            if (!model.UseMarkdown)
            {
                string plain = ExpandUrlDirectives(source.Trim());
                List<string> wrapped = WrapText(plain, wrapWidth, bodySize);
                foreach (string seg in wrapped)
                    output.Add(new StyledLine(seg, bodySize, 0f, 3f, baseColor));
                if (urlDirective.HasValue)
                {
                    string caption = string.IsNullOrWhiteSpace(urlDirective.Text) ? urlDirective.Url : urlDirective.Text;
                    List<string> wrappedCaption = WrapText(caption, wrapWidth, bodySize);
                    foreach (string seg in wrappedCaption)
                    {
                        output.Add(new StyledLine(
                            seg,
                            bodySize,
                            14f,
                            3f,
                            new Color(72, 126, 238, baseColor.A),
                            linkUrl: urlDirective.Url));
                    }
                }
                continue;
            }

            int leadingSpaces = source.Length - source.TrimStart().Length;
            string trimmed = source.TrimStart();
            trimmed = ExpandUrlDirectives(trimmed);

            // Four pixels per leading space, up to 42: two spaces give 8, eleven or more give 42.
            float indent = Math.Clamp(leadingSpaces * 4f, 0f, 42f);
            int lineFont = bodySize;
            float lineSpacing = 3f;
            Color lineColor = baseColor;
            bool bold = false;
            bool separator = false;

            string trimmedCheck = trimmed.Trim();
            // A line of exactly two or three hyphens becomes a separator; its text is emptied, so
            // WrapText returns one empty row that DrawNotification renders as a rule.
            if (trimmedCheck.Equals("--", global::System.StringComparison.Ordinal) ||
                trimmedCheck.Equals("---", global::System.StringComparison.Ordinal))
            {
                separator = true;
                lineSpacing = 7f;
                trimmed = string.Empty;
                lineColor = baseColor.Darken(0.06f);
            }

            // Headings are tested longest prefix first so a level-three marker is not read as
            // level one; sizes grow by 1, 2 and 4 over the body size and all are drawn bold.
            if (!separator && trimmed.StartsWith("### ", global::System.StringComparison.Ordinal))
            {
                trimmed = StripInlineMarkdown(trimmed.Substring(4).TrimStart());
                lineFont = bodySize + 1;
                lineSpacing = 5f;
                lineColor = baseColor.Lighten(0.03f);
                bold = true;
            }
            else if (!separator && trimmed.StartsWith("## ", global::System.StringComparison.Ordinal))
            {
                trimmed = StripInlineMarkdown(trimmed.Substring(3).TrimStart());
                lineFont = bodySize + 2;
                lineSpacing = 5f;
                lineColor = baseColor.Lighten(0.07f);
                bold = true;
            }
            else if (!separator && trimmed.StartsWith("# ", global::System.StringComparison.Ordinal))
            {
                trimmed = StripInlineMarkdown(trimmed.Substring(2).TrimStart());
                lineFont = bodySize + 4;
                lineSpacing = 6f;
                lineColor = baseColor.Lighten(0.1f);
                bold = true;
            }
            else
            {
                // Bullets and quotes get a visible prefix and extra indent; inline bold and code
                // markers are removed from their content.
                if (!separator && (trimmed.StartsWith("- ", global::System.StringComparison.Ordinal) || trimmed.StartsWith("* ", global::System.StringComparison.Ordinal)))
                {
                    trimmed = "• " + StripInlineMarkdown(trimmed.Substring(2).TrimStart());
                    indent += 10f;
                }
                else if (!separator && trimmed.StartsWith("> ", global::System.StringComparison.Ordinal))
                {
                    trimmed = "| " + StripInlineMarkdown(trimmed.Substring(2).TrimStart());
                    indent += 6f;
                    lineColor = baseColor.Lighten(0.06f);
                }
                else if (!separator && TrySplitOrderedList(trimmed, out string prefix, out string itemBody))
                {
                    // Numbered items keep their own number, e.g. "12. Step" gives prefix "12." and
                    // body "Step", plus 10 pixels of indent.
                    trimmed = prefix + " " + StripInlineMarkdown(itemBody);
                    indent += 10f;
                }
                else if (!separator)
                {
                    trimmed = StripInlineMarkdown(trimmed);
                }
            }

            // Wrap width shrinks by the indent but never below 32.
            float lineWrapWidth = Math.Max(32f, wrapWidth - indent);
            List<string> wrappedLines = WrapText(trimmed, lineWrapWidth, lineFont);
            foreach (string seg in wrappedLines)
                output.Add(new StyledLine(seg, lineFont, indent, lineSpacing, lineColor, bold, separator));

            if (!separator && urlDirective.HasValue)
            {
                const float urlIndentPad = 14f;
                // Link rows sit 14 pixels further in than their line, capped at 48, and wrap at
                // the body size whatever the line's heading size.
                float urlIndent = Math.Clamp(indent + urlIndentPad, 0f, 48f);
                float urlWrapWidth = Math.Max(32f, wrapWidth - urlIndent);
                Color urlColor = new Color(72, 126, 238, baseColor.A);
                string urlCaption = string.IsNullOrWhiteSpace(urlDirective.Text) ? urlDirective.Url : urlDirective.Text;
                foreach (string seg in WrapText(urlCaption, urlWrapWidth, bodySize))
                {
                    output.Add(new StyledLine(
                        seg,
                        bodySize,
                        urlIndent,
                        3f,
                        urlColor,
                        linkUrl: urlDirective.Url));
                }
            }
        }

        if (output.Count == 0)
            output.Add(new StyledLine(string.Empty, bodySize, 0f, bodySize + 3f, baseColor));

        return output;
    }

    /// <summary>
    /// Sums every row's vertical step, at least 1 pixel each; three rows of size 14 with spacing 3
    /// give 51. DrawNotification advances by the same step, so this is the scrollable content
    /// height.
    /// </summary>
    private float MeasureStyledHeight(List<StyledLine> lines)
    {
        if (lines == null || lines.Count == 0)
            return 0f;

        float height = 0f;
        for (int i = 0; i < lines.Count; i++)
        {
            StyledLine line = lines[i];
            height += Math.Max(1f, line.FontSize + line.LineSpacing);
        }

        return height;
    }

    /// <summary>
    /// Removes double asterisks, double underscores and backticks anywhere in the text with no
    /// further parsing, so single asterisks and other markup stay.
    /// </summary>
    private static string StripInlineMarkdown(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value
            .Replace("**", string.Empty)
            .Replace("__", string.Empty)
            .Replace("`", string.Empty);
    }

    /// <summary>
    /// Replaces every (url=..., text=...) directive, matched case-insensitively and with optional
    /// quotes, by its text, or by its address when the text is empty.
    /// </summary>
    private static string ExpandUrlDirectives(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value ?? string.Empty;

        return Regex.Replace(
            value,
            @"\(\s*url\s*=\s*([^,\)]+)\s*(?:,\s*text\s*=\s*([^)]+))?\s*\)",
            m =>
            {
                string url = NormalizeUrlDirectiveValue(m.Groups[1].Value);
                string text = m.Groups.Count > 2 ? NormalizeUrlDirectiveValue(m.Groups[2].Value) : string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
                return url;
            },
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Finds only the first directive on the line and returns the line without it, trimmed at the
    /// end; when the directive has no text, the address is used as its text.
    /// </summary>
    private static UrlDirective ExtractUrlDirective(string source, out string withoutDirective)
    {
        withoutDirective = source ?? string.Empty;
        if (string.IsNullOrWhiteSpace(source))
            return default;

        Match m = Regex.Match(source, @"\(\s*url\s*=\s*([^,\)]+)\s*(?:,\s*text\s*=\s*([^)]+))?\s*\)", RegexOptions.IgnoreCase);
        if (!m.Success)
            return default;

        string url = NormalizeUrlDirectiveValue(m.Groups[1].Value);
        string text = m.Groups.Count > 2 ? NormalizeUrlDirectiveValue(m.Groups[2].Value) : string.Empty;
        withoutDirective = (source.Remove(m.Index, m.Length) ?? string.Empty).TrimEnd();

        return new UrlDirective(url, string.IsNullOrWhiteSpace(text) ? url : text);
    }

    /// <summary>
    /// Trims, then removes one pair of matching single or double quotes, e.g. " 'abc' " becomes
    /// abc.
    /// </summary>
    private static string NormalizeUrlDirectiveValue(string raw)
    {
        string trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length >= 2)
        {
            if ((trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"') ||
                (trimmed[0] == '\'' && trimmed[trimmed.Length - 1] == '\''))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
            }
        }
        return trimmed;
    }

    /// <summary>
    /// Accepts one to three digits followed by a dot and non-empty content; "1." alone or "1234. x"
    /// is rejected, and the line stays ordinary text.
    /// </summary>
    private static bool TrySplitOrderedList(string text, out string prefix, out string body)
    {
        prefix = string.Empty;
        body = text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        int dot = text.IndexOf('.', global::System.StringComparison.Ordinal);
        if (dot <= 0 || dot >= 4)
            return false;

        string number = text.Substring(0, dot);
        if (!number.All(char.IsDigit))
            return false;

        string content = text.Substring(dot + 1).TrimStart();
        if (string.IsNullOrEmpty(content))
            return false;

        prefix = number + ".";
        body = content;
        return true;
    }

    /// <summary>
    /// Runs the message's OnClosed first and the component event in a finally block, so the event
    /// still fires if the callback throws; that exception then continues to the caller.
    /// </summary>
    private void NotifyClosed(NotificationMessage model)
    {
        try
        {
            model?.OnClosed?.Invoke(model);
        }
        finally
        {
            NotificationClosed?.Invoke(model);
        }
    }

    /// <summary>
    /// Smoothstep on 0..1 with flat ends: t = 0.5 gives 0.25 × 2 = 0.5.
    /// </summary>
    private static float SmoothStep01(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Back easing with overshoot factor 1.15: 0 at t = 0, 1 at t = 1, and above 1 just before the
    /// end.
    /// </summary>
    private static float EaseOutBack(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        const float s = 1.15f;
        float u = t - 1f;
        return 1f + (s + 1f) * u * u * u + s * u * u;
    }

    /// <summary>
    /// Sine ease in and out on 0..1: t = 0.5 gives 0.5, and the curve is flat at both ends.
    /// </summary>
    private static float EaseInOutSine(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return -(MathF.Cos(MathF.PI * t) - 1f) * 0.5f;
    }

    /// <summary>
    /// Linear interpolation with t clamped, so the result stays between a and b.
    /// </summary>
    private static float Lerp(float a, float b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return a + (b - a) * t;
    }

    /// <summary>
    /// A second call returns at once. Clearing immediately runs every close callback before the
    /// drawer is released.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed)
            return;

        Clear(immediate: true);
        componentBatch?.Dispose();
        IsDisposed = true;
    }

    /// <summary>
    /// Per-notification state kept next to its message: animation values, scroll state, the layout
    /// target, the rectangle drawn this frame and the hit areas recorded while drawing.
    /// </summary>
    private sealed class ActiveNotification
    {
        public int Id;
        public NotificationMessage Message;
        public float Lifetime;
        /// <summary>
        /// 0 is hidden and 1 fully shown; it drives alpha and the animation style, and decides
        /// whether the entry is drawn (above 0.001) and takes input (above 0.02).
        /// </summary>
        public float Progress;
        public bool Closing;
        /// <summary>
        /// Pixels scrolled, kept within 0..ScrollMax; ScrollMax is content height minus viewport
        /// height from the last draw.
        /// </summary>
        public float ScrollOffset;
        public float ScrollMax;
        /// <summary>
        /// BaseRect is the layout target from RefreshLayoutCache; RenderRect is the animated,
        /// smoothed rectangle used for drawing and hit testing.
        /// </summary>
        public Rectangle BaseRect = Rectangle.Empty;
        public Rectangle RenderRect = Rectangle.Empty;
        public Rectangle BodyRect = Rectangle.Empty;
        public Rectangle ScrollTrackRect = Rectangle.Empty;
        public Rectangle ScrollThumbRect = Rectangle.Empty;
        public readonly List<Rectangle> ButtonRects = new List<Rectangle>();
        public readonly List<NotificationLinkHit> LinkHits = new List<NotificationLinkHit>();
        /// <summary>
        /// Random phase in 0..100 for the shake animation.
        /// </summary>
        public readonly float ShakeSeed = Random.Shared.NextSingle() * 100f;
        /// <summary>
        /// False until AnimateRect first snaps the four smoothing channels for this entry.
        /// </summary>
        public bool HasSmoothRect;
        public float SmoothX;
        public float SmoothY;
        public float SmoothW;
        public float SmoothH;
    }
}
