using System.Text.Json.Serialization;

namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// Identifies a mouse button binding.
/// </summary>
public enum MouseButton
{
    Left,
    Right,
    Middle,
    XButton1,
    XButton2,

    /// <summary>
    /// None comes last, so it is 5; the default value is Left.
    /// </summary>
    None,
}
