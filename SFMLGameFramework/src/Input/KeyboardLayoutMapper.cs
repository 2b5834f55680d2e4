using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Input;

/// <summary>
/// Maps keys to the characters they type on the US keyboard layout.
/// </summary>
public static class KeyboardLayoutMapper
{
    /// <summary>
    /// Indexed by key - LBracket, so both punctuation strings must follow the Keys order from
    /// LBracket to Hyphen, 11 characters each.
    /// </summary>
    private const string Punctuation = "[];,.'/\\`=-";
    private const string ShiftedPunctuation = "{}:<>\"?|~+_";
    /// <summary>
    /// Indexed by digit: D0 gives ')' and D1 gives '!'.
    /// </summary>
    private const string ShiftedDigits = ")!@#$%^&*(";

    /// <summary>
    /// Maps a key to its character, shifted while a Shift key is held. A key maps under one of its names only
    /// (D0–D9 for the digit row, Hyphen, Semicolon, Backslash, LBracket, RBracket), so a loop over every
    /// <see cref="Keys"/> value types it once.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="c">The character, or '\0'.</param>
    /// <returns>True when the key types a character.</returns>
    public static bool TryMapKeyToChar(Keys key, out char c)
    {
        // Without a keyboard device every key maps unshifted.
        bool shift = InputSystem.GetDevice<Keyboard>() is { } keyboard &&
                     (keyboard.IsKeyDown(Keys.LShift, read: true) || keyboard.IsKeyDown(Keys.RShift, read: true));
        c = key switch
        {
            >= Keys.A and <= Keys.Z => (char)((shift ? 'A' : 'a') + (key - Keys.A)),
            >= Keys.D0 and <= Keys.D9 => shift ? ShiftedDigits[key - Keys.D0] : (char)('0' + (key - Keys.D0)),
            >= Keys.Numpad0 and <= Keys.Numpad9 => (char)('0' + (key - Keys.Numpad0)),
            >= Keys.LBracket and <= Keys.Hyphen => (shift ? ShiftedPunctuation : Punctuation)[key - Keys.LBracket],
            Keys.Space => ' ',
            Keys.Add => '+',
            Keys.Subtract => '-',
            Keys.Multiply => '*',
            Keys.Divide => '/',
            _ => '\0'
        };
        return c != '\0';
    }
}
