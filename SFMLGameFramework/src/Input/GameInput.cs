using System.Collections.Generic;
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Input;

/// <summary>
/// The game's view of the input devices: key queries, gamepad presence and the text typed this frame.
/// </summary>
public sealed class GameInput
{
    private readonly List<char> typedCharacters = new();

    /// <summary>
    /// InputSystem always holds one keyboard, mouse and controller, so the lookup is treated as
    /// non-null.
    /// </summary>
    private static Keyboard Keyboard => InputSystem.GetDevice<Keyboard>()!;

    /// <summary>
    /// Gets a value indicating whether a gamepad is connected.
    /// </summary>
    public bool IsAnyGamepadConnected => InputSystem.GetDevice<Controller>()!.IsConnected;

    /// <summary>
    /// Gets whether a key is held.
    /// </summary>
    public bool IsKeyDown(Keys key) => Keyboard.IsKeyDown(key, read: true);

    /// <summary>
    /// Gets whether a key went down this frame.
    /// </summary>
    public bool WasKeyPressed(Keys key) => Keyboard.IsKeyDown(key);

    /// <summary>
    /// Gets the characters the window's text events delivered this frame.
    /// </summary>
    public IEnumerable<char> GetTypedCharacters() => typedCharacters;

    /// <summary>
    /// Called at frame start, so only text events after it are returned for this frame.
    /// </summary>
    internal void BeginFrame() => typedCharacters.Clear();

    internal void OnTextEntered(uint unicode)
    {
        // Code points above U+FFFF do not fit one char and are dropped.
        if (unicode <= char.MaxValue)
            typedCharacters.Add((char)unicode);
    }

    internal void OnKeyPressed(int code) => Keyboard.OnKeyPressed(code);

    internal void OnMouseButtonPressed(int button) => InputSystem.GetDevice<Mouse>()!.OnButtonPressed(button);

    internal void OnMouseWheelScrolled(float delta) => InputSystem.GetDevice<Mouse>()!.Scroll(delta);

    /// <summary>
    /// Presses recorded from events before this call are counted in this frame; later ones are
    /// counted in the next frame.
    /// </summary>
    internal void Update(bool focused)
    {
        Keyboard.Update(focused);
        InputSystem.GetDevice<Mouse>()!.Update(focused);
        InputSystem.GetDevice<Controller>()!.Update();
    }
}
