using SFML.Graphics;
using System;

namespace SFML.Game.Framework.Graphics;

/// <summary>
/// Defines the frame-level drawing operations supplied by a graphics device.
/// </summary>
/// <remarks>
/// Implementations are responsible for clearing the target and submitting drawables to the active frame.
/// </remarks>
public interface IGraphicsDevice: IDisposable
{
    /// <summary>
    /// Gets the game instance that owns this graphics device.
    /// </summary>
    Game Game { get; }

    /// <summary>
    /// Clears the target using the specified color.
    /// </summary>
    /// <param name="color">The clear color.</param>
    void Clear(Color color);

    /// <summary>
    /// Draws an SFML drawable to the active frame.
    /// </summary>
    /// <param name="drawable">The drawable to render.</param>
    void Draw(Drawable drawable);

    /// <summary>
    /// Draws with explicit render states, such as transform, blend mode, texture or shader, instead
    /// of the defaults.
    /// </summary>
    void Draw(Drawable drawable, RenderStates renderState);
}
