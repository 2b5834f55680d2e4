namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Specifies which built-in icon, if any, should be displayed with a notification.
/// </summary>
public enum NotificationIconType
{
    /// <summary>
    /// None is 0, so an unset icon type shows no icon.
    /// </summary>
    None,
    Info,
    Success,
    Warning,
    Error,
    Network,
    Trophy,
    Message
}
