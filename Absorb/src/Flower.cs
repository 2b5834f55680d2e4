using SFML.Game.Framework;

namespace Absorb;

/// <summary>
/// Static food plant: new pellets often grow around it.
/// </summary>
public sealed class Flower
{
    /// <summary>
    /// Plain data with public setters, and no checks on Radius.
    /// </summary>
    public int Id { get; set; }
    public Vector2 Position { get; set; }
    public float Radius { get; set; }
}
