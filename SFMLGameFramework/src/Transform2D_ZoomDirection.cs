namespace SFML.Game.Framework;

/// <summary>
/// Identifies the direction of a zoom.
/// </summary>
public enum Transform2D_ZoomDirection
{
    /// <summary>
    /// In is 0 and therefore the default.
    /// </summary>
    In,
    Out,
}
