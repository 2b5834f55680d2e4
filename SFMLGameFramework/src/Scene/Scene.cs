using SFML.Game.Framework.Graphics;

namespace SFML.Game.Framework.Scene;

/// <summary>
/// A screen or popup of the game, kept on the scene stack of the <see cref="SceneSystem"/>.
/// </summary>
public abstract class Scene
{
    /// <summary>
    /// Creates a scene with the given name.
    /// </summary>
    /// <param name="sceneName">The name of the scene.</param>
    protected Scene(string sceneName)
    {
        // Stored as given, with no null check. IsPopup starts false, so a scene covers the ones
        // below it unless it sets the flag. SceneSystem calls Initialize before the scene joins
        // the stack and Unload after it has left.
        Name = sceneName;
    }

    /// <summary>
    /// Gets the name of the scene.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a value indicating whether the scene is a popup that leaves the scenes below it uncovered.
    /// </summary>
    public bool IsPopup { get; protected set; }

    /// <summary>
    /// Called when the scene is added to the scene stack.
    /// </summary>
    public virtual void Initialize()
    {
    }

    /// <summary>
    /// Called when the scene is removed from the scene stack.
    /// </summary>
    public virtual void Unload()
    {
    }

    /// <summary>
    /// Updates the scene.
    /// </summary>
    /// <param name="frameTime">Timing information for the current frame.</param>
    /// <param name="otherScreenHasFocus">True when a scene above this one has the focus.</param>
    /// <param name="coveredByOtherScreen">True when a full (non-popup) scene lies above this one.</param>
    public abstract void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen);

    /// <summary>
    /// Draws the scene.
    /// </summary>
    /// <param name="frameTime">Timing information for the current frame.</param>
    /// <param name="batch">The drawer to draw with; the scene calls Begin and End itself.</param>
    public abstract void Draw(GameTime frameTime, GraphicsDrawer batch);
}
