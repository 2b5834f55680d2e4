using SFML.Graphics;

namespace SFML.Game.Framework.Content;

/// <summary>
/// A font loaded by the <see cref="ContentManager"/>, used to draw and measure text.
/// </summary>
public class Font : IDisposable
{
    /// <summary>
    /// One Text object is reused for every measurement, so each call overwrites its character size
    /// and string.
    /// </summary>
    private readonly Text measureText;
    private readonly Dictionary<(string, uint), Vector2> measureCache = new();

    internal Font(string path)
    {
        SFMLFont = new SFML.Graphics.Font(path);
        measureText = new Text(string.Empty, SFMLFont, 12);
    }

    internal SFML.Graphics.Font SFMLFont { get; }

    /// <summary>
    /// Measures the size of a string: the advance width of its widest line and the line spacing times the number of lines.
    /// </summary>
    /// <param name="text">The text to measure.</param>
    /// <param name="characterSize">The character size in pixels.</param>
    /// <returns>The width and height the text takes when drawn at a position.</returns>
    public Vector2 MeasureString(string text, uint characterSize)
    {
        if (string.IsNullOrEmpty(text))
            return Vector2.Zero;
        if (measureCache.TryGetValue((text, characterSize), out var size))
            return size;

        var lines = text.Split('\n');
        float width = 0f;
        measureText.CharacterSize = characterSize;
        foreach (var line in lines)
        {
            measureText.DisplayedString = line;
            // The position just after the last character gives the line's advance width.
            width = Math.Max(width, measureText.FindCharacterPos((uint)line.Length).X);
        }

        // Dropping the whole cache past 4096 entries bounds memory when many distinct strings are
        // measured.
        if (measureCache.Count > 4096)
            measureCache.Clear();
        // Height is line count times line spacing; e.g. "a\nb" at a spacing of 20 gives 40, empty
        // lines included.
        return measureCache[(text, characterSize)] = new Vector2(width, lines.Length * SFMLFont.GetLineSpacing(characterSize));
    }

    /// <summary>
    /// Measures the bounds of the glyphs of a string, relative to the position it is drawn at.
    /// </summary>
    /// <param name="text">The text to measure.</param>
    /// <param name="characterSize">The character size in pixels.</param>
    /// <returns>The left and top offset and the size of the drawn glyphs.</returns>
    public (float Left, float Top, float Width, float Height) MeasureStringBounds(string text, uint characterSize)
    {
        measureText.CharacterSize = characterSize;
        // Null measures as an empty string; unlike MeasureString, results here are not cached.
        measureText.DisplayedString = text ?? string.Empty;
        var bounds = measureText.GetLocalBounds();
        return (bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Releases the native font.
    /// </summary>
    public void Dispose()
    {
        measureText.Dispose();
        SFMLFont.Dispose();
    }
}
