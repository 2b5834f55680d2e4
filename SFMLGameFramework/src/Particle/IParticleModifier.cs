namespace SFML.Game.Framework.Particle;

/// <summary>
/// Applies behavior changes to a particle each frame.
/// </summary>
/// <remarks>
/// Modifiers can alter lifetime, scale, position, velocity, or any other visual or simulation property.
/// Implementations are expected to be lightweight and deterministic.
/// </remarks>
public interface IParticleModifier
{
    /// <summary>
    /// Applies this modifier to a single particle.
    /// </summary>
    /// <param name="p">The particle being modified.</param>
    /// <param name="delta">The elapsed time in seconds.</param>
    void Apply(Particle p, float delta);
}
