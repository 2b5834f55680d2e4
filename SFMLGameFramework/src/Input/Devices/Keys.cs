namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// Identifies a keyboard key. The first block follows SFML's key codes; the other spellings are aliases
/// with their own values (key code + 1000 or + 2000), so <see cref="Enum.GetValues{TEnum}()"/> lists every name once.
/// </summary>
public enum Keys
{
    /// <summary>
    /// The first block's order must match SFML's Keyboard.Key, because codes are cast between the
    /// two directly.
    /// </summary>
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
    Escape, LControl, LShift, LAlt, LSystem, RControl, RShift, RAlt, RSystem, Menu,
    LBracket, RBracket, Semicolon, Comma, Period, Quote, Slash, Backslash, Tilde, Equal, Hyphen,
    Space, Enter, Backspace, Tab, PageUp, PageDown, End, Home, Insert, Delete,
    Add, Subtract, Multiply, Divide, Left, Right, Up, Down,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Pause,

    /// <summary>
    /// Aliases must stay a multiple of 1000 above their key, and SFML codes must stay below 1000,
    /// for the % 1000 reduction to find the right key.
    /// </summary>
    D0 = Num0 + 1000, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    NumPad0 = Numpad0 + 1000, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    LeftShift = LShift + 1000, RightShift = RShift + 1000,
    LeftBracket = LBracket + 1000, RightBracket = RBracket + 1000,
    SemiColon = Semicolon + 1000, BackSlash = Backslash + 1000,
    Dash = Hyphen + 1000, Minus = Hyphen + 2000,
    Back = Backspace + 1000, BackSpace = Backspace + 2000,
}
