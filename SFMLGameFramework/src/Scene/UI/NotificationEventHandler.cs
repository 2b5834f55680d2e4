namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to notification lifecycle events.
/// </summary>
/// <param name="notification">The notification that triggered the event.</param>
public delegate void NotificationEventHandler(NotificationMessage notification);
