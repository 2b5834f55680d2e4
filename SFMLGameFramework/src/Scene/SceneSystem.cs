using SFML.Game.Framework.Animation;
using SFML.Game.Framework.Graphics;

namespace SFML.Game.Framework.Scene;

/// <summary>
/// The scene stack: the top scene has the focus, scenes are drawn bottom to top.
/// </summary>
public class SceneSystem
{
    private readonly List<Scene> scenes = new();

    /// <summary>
    /// Gets the animator holding the named animation channels shared by the scenes.
    /// </summary>
    public Animator AnimationManager { get; } = new();

    /// <summary>
    /// Gets the scenes from bottom to top.
    /// </summary>
    public IReadOnlyList<Scene> Scenes => scenes;

    /// <summary>
    /// Initializes a scene and pushes it on top of the stack.
    /// </summary>
    /// <param name="scene">The scene to add.</param>
    public void AddScene(Scene scene)
    {
        // Initialize runs before the scene is on the stack, so the scene is not yet in Scenes; if
        // Initialize throws, the scene is not added.
        ArgumentNullException.ThrowIfNull(scene);
        scene.Initialize();
        scenes.Add(scene);
    }

    /// <summary>
    /// Unloads a scene and removes it from the stack.
    /// </summary>
    /// <param name="scene">The scene to remove.</param>
    public void RemoveScene(Scene scene)
    {
        // Unload runs only for a scene that was on the stack, so removing it a second time does
        // nothing.
        if (scenes.Remove(scene))
            scene.Unload();
    }

    /// <summary>
    /// Unloads every scene and empties the stack.
    /// </summary>
    public void ClearScenes()
    {
        // The stack is emptied first, so Scenes is already empty while each Unload runs.
        var removed = scenes.ToArray();
        scenes.Clear();
        foreach (var scene in removed)
            scene.Unload();
    }

    /// <summary>
    /// Updates the scenes from top to bottom; scenes may add or remove scenes meanwhile.
    /// </summary>
    internal void Update(GameTime gameTime)
    {
        AnimationManager.Update(gameTime.UnscaledDelta);
        // Work on a snapshot so scenes can change the stack during Update: scenes removed
        // meanwhile are skipped, and scenes added meanwhile wait for the next frame.
        var snapshot = scenes.ToArray();
        bool covered = false;
        for (int i = snapshot.Length - 1; i >= 0; i--)
        {
            var scene = snapshot[i];
            if (!scenes.Contains(scene))
                continue;

            // Only the snapshot's top scene has focus. For [Game, Menu, Popup], Popup and Menu are
            // uncovered and Game is covered.
            scene.Update(gameTime, i != snapshot.Length - 1, covered);
            covered |= !scene.IsPopup;
        }
    }

    /// <summary>
    /// Draws the scenes from bottom to top.
    /// </summary>
    internal void Draw(GameTime gameTime, GraphicsDrawer drawer)
    {
        // Works on a copy so a Draw can change the stack safely.
        foreach (var scene in scenes.ToArray())
            scene.Draw(gameTime, drawer);
    }
}
