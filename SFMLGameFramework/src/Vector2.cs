namespace SFML.Game.Framework;

/// <summary>
/// Represents a two-dimensional vector with single-precision components.
/// </summary>
public struct Vector2
{
    /// <summary>
    /// The horizontal component.
    /// </summary>
    public float X;

    /// <summary>
    /// The vertical component.
    /// </summary>
    public float Y;

    /// <summary>
    /// Gets a vector whose components are zero.
    /// </summary>
    public static Vector2 Zero => new(0f, 0f);

    /// <summary>
    /// Initializes a new vector from its components.
    /// </summary>
    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    /// <summary>
    /// Returns the squared length of the vector.
    /// </summary>
    public readonly float LengthSquared() => (X * X) + (Y * Y);

    /// <summary>
    /// Scales this vector to unit length; a zero vector stays zero.
    /// </summary>
    public void Normalize()
    {
        float length = MathF.Sqrt(LengthSquared());
        // Components below about 4e-23 square to 0 in float, so such a tiny nonzero vector is also
        // left unchanged.
        if (length <= 0f)
            return;

        X /= length;
        Y /= length;
    }

    /// <summary>
    /// Returns a unit-length copy of this vector; a zero vector stays zero.
    /// </summary>
    public readonly Vector2 Normalized()
    {
        // Normalize runs on a copy, so the readonly receiver keeps its value.
        Vector2 copy = this;
        copy.Normalize();
        return copy;
    }

    /// <summary>
    /// Returns the dot product of two vectors.
    /// </summary>
    public static float Dot(Vector2 a, Vector2 b) => (a.X * b.X) + (a.Y * b.Y);

    /// <summary>
    /// Linearly interpolates between two vectors.
    /// </summary>
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => new(a.X + ((b.X - a.X) * t), a.Y + ((b.Y - a.Y) * t));

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    /// <summary>
    /// Dividing by 0 follows float rules and gives infinite or NaN components, with no exception.
    /// </summary>
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);

    /// <summary>
    /// The doubled braces print literal ones, as in "{X:1 Y:2}".
    /// </summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y}}}";
}
