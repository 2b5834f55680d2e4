namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// Identifies a gamepad axis: the left stick and the D-pad (point-of-view hat).
/// </summary>
public enum ControllerAxis
{
    /// <summary>
    /// The order is independent of SFML's axes; Controller maps each value explicitly.
    /// </summary>
    X,
    Y,
    PovX,
    PovY,
}
