namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Describes how a notification animates while it is entering or exiting.
/// </summary>
public enum NotificationAnimationStyle
{
    /// <summary>
    /// AnimateRect also slides for any style it has no case for.
    /// </summary>
    Slide,
    Bop,
    Shake,
    Zoom,
    Fade
}
