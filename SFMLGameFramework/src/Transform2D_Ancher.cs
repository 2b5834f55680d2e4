namespace SFML.Game.Framework;

/// <summary>
/// Identifies the anchor point of a 2D transform.
/// </summary>
public enum Transform2D_Ancher
{
    /// <summary>
    /// TopLeft is 0 and the default; Center is last at 4.
    /// </summary>
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Center,
}
