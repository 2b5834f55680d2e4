namespace SFML.Game.Framework;

/// <summary>
/// Defines the lifecycle of a game window.
/// </summary>
public interface IGameWindow
{
    void LoadContent();

    void UnloadContent();

    void Draw(GameTime gameTime);

    void Update(GameTime gameTime);

    void FixedUpdate(GameTime gameTime);

    void Initialize();

    /// <summary>
    /// Implementations decide when Run calls the other members.
    /// </summary>
    void Run();
}
