using System.Linq;

namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// The keyboard, sampled once per frame.
/// </summary>
public sealed class Keyboard
{
    /// <summary>
    /// Covers SFML's codes up to Pause; alias values are reduced with % 1000 before indexing.
    /// </summary>
    private const int KeyCount = (int)Keys.Pause + 1;
    private bool[] down = new bool[KeyCount];
    private bool[] downBefore = new bool[KeyCount];
    private readonly bool[] pressed = new bool[KeyCount];

    /// <summary>
    /// Gets whether a key went down this frame, or, with <paramref name="read"/> or <paramref name="allowRepeat"/>,
    /// whether it is held. An alias answers for the key it names.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="read">Reads the held state.</param>
    /// <param name="allowRepeat">Reads the held state, so the answer repeats while the key stays down.</param>
    public bool IsKeyDown(Keys key, bool read = false, bool allowRepeat = false)
    {
        // Reduces an alias to the key it names: Minus, Hyphen + 2000, reads Hyphen's slot.
        int code = (int)key % 1000;
        // Without read or allowRepeat this is true only on the first frame a key is down.
        return code >= 0 && code < KeyCount && down[code] && (read || allowRepeat || !downBefore[code]);
    }

    /// <summary>
    /// An unfocused game or a missing window reads every key up, apart from presses recorded from
    /// events.
    /// </summary>
    internal void Update(bool focused) =>
        Advance(code => focused && Game.window is not null && global::SFML.Window.Keyboard.IsKeyPressed((global::SFML.Window.Keyboard.Key)code));

    /// <summary>
    /// Records a key press from the window's events, so a press released before the next sample still counts.
    /// </summary>
    internal void OnKeyPressed(int code)
    {
        // Codes outside the table, such as SFML's Unknown key, are ignored.
        if (code >= 0 && code < KeyCount)
            pressed[code] = true;
    }

    /// <summary>
    /// Starts a frame in which exactly the given keys are held.
    /// </summary>
    internal void Inject(params Keys[] held) => Advance(code => held.Any(key => (int)key % 1000 == code));

    private void Advance(Func<int, bool> isDown)
    {
        (downBefore, down) = (down, downBefore);
        for (int code = 0; code < KeyCount; code++)
        {
            // A press recorded from events counts as down for this frame even if the key was
            // already released; it is then cleared.
            down[code] = pressed[code] || isDown(code);
            pressed[code] = false;
        }
    }
}
