namespace SFML.Game.Framework;

/// <summary>
/// Defines a component that can provide draw calls each frame.
/// </summary>
public interface IDrawableGameComponent: IGameComponent
{
    /// <summary>
    /// Renders the component output.
    /// </summary>
    /// <param name="gameTime">Timing information for the current frame.</param>
    void Draw(GameTime gameTime);
}
