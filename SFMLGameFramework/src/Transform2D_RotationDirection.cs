namespace SFML.Game.Framework;

/// <summary>
/// Identifies the direction of a rotation.
/// </summary>
public enum Transform2D_RotationDirection
{
    /// <summary>
    /// Clockwise is 0 and therefore the default.
    /// </summary>
    Clockwise,
    CounterClockwise,
}
