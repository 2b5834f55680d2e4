using System;
using SFML.Game.Framework.Logging;
using SFML.Graphics;

namespace SFML.Game.Framework.Graphics;

/// <summary>
/// Represents the graphics device responsible for managing rendering operations, 
/// including clearing and drawing to the game window or an active render target.
/// </summary>
public class GraphicsDevice : IDisposable, IGraphicsDevice
{
    /// <summary>
    /// Null means all clears and draws go to the game window.
    /// </summary>
    private RenderTarget2D activeRenderTarget;

    /// <summary>
    /// Gets the active render target in the graphics device
    /// </summary>
    internal RenderTarget2D ActiveRenderTarget => this.activeRenderTarget;

    /// <summary>
    /// Gets a value indicating whether this GraphicsDevice has been disposed
    /// </summary>
    public bool IsDisposed { get; private set; } = false;
    /// <summary>
    /// Gets the game instance associated with this GraphicsDevice
    /// </summary>
    public Game Game { get; }
    /// <summary>
    /// Creates a new instance of the GraphicsDevice
    /// </summary>
    /// <param name="game">The game that the GraphicsDevice will render to</param>
    /// <exception cref="ArgumentNullException">Thrown when the provided game is null</exception>
    public GraphicsDevice(Game game)
    {
        // Rejected up front because clearing and drawing without a render target go through the
        // game's window.
        if (game is null)
            throw new ArgumentNullException(nameof(game));

        this.Game = game;
        Game.logger?.Write("GraphicsDevice created", this);
    }

    /// <summary>
    /// Clears the current render target
    /// </summary>
    /// <param name="color">The color to use when clearing the render target</param>
    public void Clear(Color color)
    {
        if (this.activeRenderTarget is not null)
            this.activeRenderTarget.RenderTexture.Clear(color.ToSFMLColor());
        else
            Game.window.Clear(color.ToSFMLColor());
    }

    /// <summary>
    /// Sets the active render target in the graphics device
    /// </summary>
    /// <param name="target">The new render target to set. If null, the graphics device will render to the game window</param>
    /// <returns>The previously active render target</returns>
    public RenderTarget2D SetRenderTarget(RenderTarget2D target)
    {
        // Returning the previous target lets a caller draw into a texture and then restore
        // whatever was active before, with null meaning the window.
        var oldRenderTarget = this.activeRenderTarget;
        this.activeRenderTarget = target;
        return oldRenderTarget;
    }

    /// <summary>
    /// Disposes the graphics device and removes the active render target
    /// </summary>
    public void Dispose()
    {
        // Repeated Dispose calls only log a warning and leave the state unchanged.
        if(this.IsDisposed)
        {
            Game.logger?.Write("GraphicsDevice dispose called more than once", EntryType.Warning, this);
            return;
        }

        Game.logger?.Write("Disposing GraphicsDevice", this);
        // Only drops the reference; the render target itself is not disposed here, so its owner
        // still has to release it.
        this.activeRenderTarget = null;
        this.IsDisposed = true;
    }

    /// <summary>
    /// Draws a drawable to the screen
    /// </summary>
    /// <param name="drawable">The drawable to draw. Must implement the Drawable interface</param>
    /// <exception cref="ObjectDisposedException">Thrown when the GraphicsDevice has been disposed</exception>
    public void Draw(Drawable drawable)
    {
        // After Dispose the target reference is null, so without this check a draw would silently
        // fall through to the game window instead of failing.
        if(this.IsDisposed)
        {
            Game.logger?.Write("Attempted to draw using disposed GraphicsDevice", EntryType.Critical, this);
            throw new ObjectDisposedException(nameof(GraphicsDevice));
        }    

        if (this.activeRenderTarget is not null)
            this.activeRenderTarget.RenderTexture.Draw(drawable);
        else
            Game.window.Draw(drawable);
    }

    /// <summary>
    /// Draws a drawable to the screen
    /// </summary>
    /// <param name="drawable">The drawable to draw. Must implement the Drawable interface</param>
    /// <param name="renderState">The rendering states to apply to the drawable</param>
    /// <exception cref="ObjectDisposedException">Thrown when the GraphicsDevice has been disposed</exception>
    public void Draw(Drawable drawable, RenderStates renderState)
    {
        // Same disposed check as the single-argument overload, so neither path can reach the
        // window once disposed.
        if (this.IsDisposed)
        {
            Game.logger?.Write("Attempted to draw using disposed GraphicsDevice", EntryType.Critical, this);
            throw new ObjectDisposedException(nameof(GraphicsDevice));
        }

        if (this.activeRenderTarget is not null)
            this.activeRenderTarget.RenderTexture.Draw(drawable, renderState);
        else
            Game.window.Draw(drawable, renderState);
    }
}
