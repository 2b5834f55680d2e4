namespace SFML.Game.Framework.Graphics;

/// <summary>
/// Identifies the direction in which a gradient runs.
/// </summary>
public enum GradientDirection
{
    /// <summary>
    /// Horizontal is 0 and therefore the default direction.
    /// </summary>
    Horizontal,
    Vertical,
}
