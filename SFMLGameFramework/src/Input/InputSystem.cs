using System.Linq;
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Input;

/// <summary>
/// The registry of the input devices: one keyboard, one mouse and one gamepad, sampled by the game loop.
/// </summary>
public static class InputSystem
{
    /// <summary>
    /// One device per type; GetDevice returns the first match, so a second device of the same type
    /// would never be returned.
    /// </summary>
    private static readonly object[] devices = { new Keyboard(), new Mouse(), new Controller() };

    /// <summary>
    /// Gets the device of the given type (<see cref="Keyboard"/>, <see cref="Mouse"/> or <see cref="Controller"/>).
    /// </summary>
    /// <typeparam name="T">The device type.</typeparam>
    /// <returns>The device, or null when there is none of that type.</returns>
    public static T? GetDevice<T>() where T : class => devices.OfType<T>().FirstOrDefault();
}
