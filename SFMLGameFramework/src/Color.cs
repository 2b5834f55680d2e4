namespace SFML.Game.Framework;

/// <summary>
/// Represents an RGBA color with channels in the range 0-255.
/// </summary>
public readonly struct Color
{
    public static Color White => new(255, 255, 255);
    public static Color Black => new(0, 0, 0);
    public static Color Transparent => new(0, 0, 0, 0);

    /// <summary>
    /// Every channel stays within 0-255 because the constructor clamps, so the byte casts in
    /// ToSFMLColor never wrap.
    /// </summary>
    public int R { get; }
    public int G { get; }
    public int B { get; }
    public int A { get; }

    /// <summary>
    /// Initializes a new color; channels are clamped to 0-255.
    /// </summary>
    public Color(int r, int g, int b, int a = 255)
    {
        R = Math.Clamp(r, 0, 255);
        G = Math.Clamp(g, 0, 255);
        B = Math.Clamp(b, 0, 255);
        A = Math.Clamp(a, 0, 255);
    }

    /// <summary>
    /// Moves the color channels toward white by the given fraction (0-1); alpha is kept.
    /// </summary>
    public Color Lighten(float amount)
    {
        // Amounts outside 0-1 are clamped, so Lighten(2) returns white with the same alpha.
        float t = Math.Clamp(amount, 0f, 1f);
        return new Color(Mix(R, 255, t), Mix(G, 255, t), Mix(B, 255, t), A);
    }

    /// <summary>
    /// Moves the color channels toward black by the given fraction (0-1); alpha is kept.
    /// </summary>
    public Color Darken(float amount)
    {
        float t = Math.Clamp(amount, 0f, 1f);
        return new Color(Mix(R, 0, t), Mix(G, 0, t), Mix(B, 0, t), A);
    }

    /// <summary>
    /// Returns this color with another alpha value.
    /// </summary>
    public Color WithAlpha(byte alpha) => new(R, G, B, alpha);

    /// <summary>
    /// Converts the color to its SFML counterpart.
    /// </summary>
    public SFML.Graphics.Color ToSFMLColor() => new((byte)R, (byte)G, (byte)B, (byte)A);

    /// <summary>
    /// Rounds to nearest; e.g. Lighten(0.5) on a channel of 100 gives 177.5, rounded to 178.
    /// </summary>
    private static int Mix(int from, int to, float t) => (int)MathF.Round(from + ((to - from) * t));
}
