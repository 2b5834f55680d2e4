using System.Text.Json.Serialization;

namespace SFML.Game.Framework.Input;

/// <summary>
    /// A value used to describe the slot/location of an Input Device on their respective hub.
    /// </summary>
public enum InputDeviceIndex
{
    One,
    Two,
    Three,
    Four,
    /// <summary>
    /// Max equals 4, one past the last slot, and works as a count.
    /// </summary>
    Max
}
