namespace SFML.Game.Framework;

/// <summary>
/// Represents an axis-aligned rectangle with integer coordinates.
/// </summary>
public readonly struct Rectangle
{
    /// <summary>
    /// Gets a rectangle whose position and size are zero.
    /// </summary>
    public static Rectangle Empty => default;

    /// <summary>
    /// Nothing is validated. With zero or negative Width or Height, Contains is always false, and
    /// Right or Bottom overflow near int.MaxValue.
    /// </summary>
    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Gets the x-coordinate just past the right edge.
    /// </summary>
    public int Right => X + Width;

    /// <summary>
    /// Gets the y-coordinate just past the bottom edge.
    /// </summary>
    public int Bottom => Y + Height;

    /// <summary>
    /// Initializes a new rectangle from its position and size.
    /// </summary>
    public Rectangle(int X, int Y, int Width, int Height)
    {
        // The parameters share the property names, so this. is required.
        this.X = X;
        this.Y = Y;
        this.Width = Width;
        this.Height = Height;
    }

    /// <summary>
    /// Determines whether the point lies inside the rectangle (right and bottom edges exclusive).
    /// </summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
