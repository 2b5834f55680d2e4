namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Describes where the notification should be placed on the screen.
/// </summary>
public enum NotificationAnchor
{
    /// <summary>
    /// TopLeft is 0 and therefore the default placement.
    /// </summary>
    TopLeft,
    Left,
    BottomLeft,

    TopRight,
    Right,
    BottomRight,

    TopCenter,
    BottomCenter,
    Center
}
