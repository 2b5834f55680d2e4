namespace SFML.Game.Framework.Components;

/// <summary>
/// Represents a callback used to signal component events.
/// </summary>
public delegate void GameComponentEventHandler();

/// <summary>
/// Represents a callback used to signal component events with event data.
/// </summary>
/// <typeparam name="T">The event argument type.</typeparam>
/// <param name="eventArgs">The event data.</param>
public delegate void GameComponentEventHandler<T>(T eventArgs);

/// <summary>
/// Variant that also passes the sender ahead of the event data.
/// </summary>
public delegate void GameComponentEventHandler<T, T1>(T sender, T1 eventArgs);
