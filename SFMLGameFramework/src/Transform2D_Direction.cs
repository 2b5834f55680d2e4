namespace SFML.Game.Framework;

/// <summary>
/// Identifies a facing direction of a 2D transform.
/// </summary>
public enum Transform2D_Direction
{
    /// <summary>
    /// Down is 0, so an unset direction means Down.
    /// </summary>
    Down,
    Up,
    Left,
    Right,
}
