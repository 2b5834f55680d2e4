using System;

namespace SFML.Game.Framework;

/// <summary>
/// Defines a component that participates in the framework lifecycle.
/// </summary>
public interface IGameComponent: IDisposable
{
    /// <summary>
    /// Gets a value indicating whether this component has been disposed.
    /// </summary>
    bool IsDisposed { get; }

    /// <summary>
    /// Gets the owning game instance, when available.
    /// </summary>
    Game Game { get;  }

    /// <summary>
    /// Loads assets or content required by this component.
    /// </summary>
    void LoadContent();

    /// <summary>
    /// Unloads previously loaded assets or resources.
    /// </summary>
    void UnloadContent();

    /// <summary>
    /// Initializes component state before updates begin.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Performs per-frame update logic.
    /// </summary>
    /// <param name="gameTime">Timing information for the current frame.</param>
    void Update(GameTime gameTime);
}
