/*
 * Mutable state of one ejected blob: owner, position, velocity, mass and age, with the skin id
 * defaulting to empty and the color to white.
 */
using SFML.Game.Framework;

namespace Absorb;

public sealed class EjectedMass
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public float Mass { get; set; }
    public float AgeSeconds { get; set; }
    public string SkinId { get; set; } = string.Empty;
    public Color Color { get; set; } = Color.White;
}
