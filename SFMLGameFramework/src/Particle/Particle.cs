namespace SFML.Game.Framework.Particle;

/// <summary>
/// The state of a single particle that <see cref="IParticleModifier"/> implementations change each frame.
/// </summary>
public class Particle
{
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    /// <summary>
    /// Starts at 1, while the other members start at zero.
    /// </summary>
    public float Scale { get; set; } = 1f;
    public float Lifetime { get; set; }
}
