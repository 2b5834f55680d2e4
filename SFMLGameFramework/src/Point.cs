namespace SFML.Game.Framework;

/// <summary>
/// Represents an integer position or size.
/// </summary>
public class Point
{
    /// <summary>
    /// Gets a point at the origin.
    /// </summary>
    public static Point Zero => new(0, 0);

    /// <summary>
    /// Gets the horizontal coordinate.
    /// </summary>
    public int X { get; }

    /// <summary>
    /// Gets the vertical coordinate.
    /// </summary>
    public int Y { get; }

    /// <summary>
    /// Initializes a new point from its coordinates.
    /// </summary>
    public Point(int x, int y)
    {
        // Point is a class, so Zero builds a new instance on each read and == compares references;
        // compare points by X and Y.
        X = x;
        Y = y;
    }

    /// <summary>
    /// Converts the point to a <see cref="Vector2"/>.
    /// </summary>
    public Vector2 ToVector2() => new(X, Y);
}
