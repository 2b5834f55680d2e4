/*
 * Holds the settings for one notification as mutable data, including action buttons and embedded
 * controls; nothing in these classes draws, times or dismisses it. AddButton and AddControl return
 * the same message so calls can be chained, and RequestClose only sets the internal RequestedClose
 * flag.
 */
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace SFML.Game.Framework.Scene.UI
{
    /// <summary>
    /// One action button: the label and colors to show, a callback that receives the owning
    /// message, and whether the notification should close once it is clicked.
    /// </summary>
    public sealed class NotificationActionButton
    {
        public string Label { get; set; } = "OK";
        public Action<NotificationMessage>? OnClick { get; set; }
        public bool CloseAfterClick { get; set; } = true;

        public Color Fill { get; set; } = new(96, 155, 236, 228);
        public Color Border { get; set; } = new(55, 115, 198, 236);
        public Color TextColor { get; set; } = new(246, 252, 255, 255);
    }

    /// <summary>
    /// A control hosted inside a notification, placed at Offset.
    /// </summary>
    public sealed class NotificationControlItem
    {
        public ControlBase? Control { get; set; }
        public Point Offset { get; set; } = Point.Zero;
    }

    public sealed class NotificationMessage
    {
        /// <summary>
        /// Set by RequestClose; being internal, only code in this assembly can read it.
        /// </summary>
        internal bool RequestedClose;

        public NotificationIconType Icon { get; set; }
        public NotificationAnimationStyle Animation { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public NotificationAnchor Anchor { get; set; } = NotificationAnchor.TopRight;
        public float DurationSeconds { get; set; } = 4.0f;
        public bool AutoDismiss { get; set; } = true;
        public bool UseMarkdown { get; set; } = false;
        public bool BlocksGameInput { get; set; } = false;

        public int Width { get; set; } = 370;
        public int MinHeight { get; set; } = 84;
        public int MaxHeight { get; set; } = 420;
        public int TitleFontSize { get; set; } = 19;
        public int MessageFontSize { get; set; } = 15;

        public Color PanelColor { get; set; } = new(247, 251, 255, 240);
        public Color BorderColor { get; set; } = new(148, 167, 190, 232);
        public Color TitleColor { get; set; } = new(45, 58, 79, 255);
        public Color MessageColor { get; set; } = new(74, 91, 116, 255);

        /// <summary>
        /// Both lists are exposed directly, so callers can also add, remove or reorder entries
        /// without the helper methods.
        /// </summary>
        public List<NotificationActionButton> Buttons { get; } = new();
        public List<NotificationControlItem> Controls { get; } = new();

        public Action<NotificationMessage>? OnClosed { get; set; }

        /// <summary>Adds an interactive button element to the notification panel.</summary>
        public NotificationMessage AddButton(string label,
            Action<NotificationMessage>? onClick,
            bool closeAfterClick = true)
        {
            // A null label falls back to OK; onClick may be left null.
            Buttons.Add(new NotificationActionButton
            {
                Label = label ?? "OK",
                OnClick = onClick,
                CloseAfterClick = closeAfterClick
            });
            return this;
        }

        /// <summary>Appends an interactive UI control to the notification at the given offset.</summary>
        public NotificationMessage AddControl(ControlBase control, Point offset)
        {
            // Null controls are skipped, leaving the list unchanged, and a null offset becomes
            // Point.Zero.
            if (control is null) return this;
            Controls.Add(new NotificationControlItem
            {
                Control = control,
                Offset = offset ?? Point.Zero
            });
            return this;
        }

        /// <summary>Requests early closing of this notification.</summary>
        public void RequestClose() => RequestedClose = true;
    }
}
