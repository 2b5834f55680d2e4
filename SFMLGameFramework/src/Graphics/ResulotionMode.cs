using System.Text.Json.Serialization;

namespace SFML.Game.Framework.Graphics;


/// <summary>
/// Represents the available window modes used to present the game.
/// </summary>
public enum ResulotionMode
{
    /// <summary>
    /// Windowed is 0 and therefore the default mode.
    /// </summary>
    Windowed,
    Fullscreen,
    Borderless,
}
