using SFML.Game.Framework.Graphics;

namespace SFML.Game.Framework.Window;

/// <summary>
/// Holds the window properties a game opens its window with.
/// </summary>
public class GameProperties
{
    private bool vSyncronization = true;

    /// <summary>
    /// Gets or sets the window width in pixels.
    /// </summary>
    public int Width { get; set; } = 1366;

    /// <summary>
    /// Gets or sets the window height in pixels.
    /// </summary>
    public int Height { get; set; } = 768;

    /// <summary>
    /// Gets or sets the window mode.
    /// </summary>
    public ResulotionMode ResolutionMode { get; set; } = ResulotionMode.Windowed;

    /// <summary>
    /// Gets or sets whether vertical sync is enabled; applied to an open window at once.
    /// </summary>
    public bool VSyncronization
    {
        get => vSyncronization;
        set
        {
            vSyncronization = value;
            // When Game.window is null, the value is only stored.
            Game.window?.SetVerticalSyncEnabled(value);
        }
    }

    /// <summary>
    /// Gets the graphics settings used when the window is created.
    /// </summary>
    public GameSettings Settings { get; } = new();
}

/// <summary>
/// Holds the graphics settings used when the window is created.
/// </summary>
public class GameSettings
{
    /// <summary>
    /// Gets or sets the anti-aliasing level (0, 2, 4, 6 or 8 samples).
    /// </summary>
    public uint Antialising { get; set; }
}
