namespace SFML.Game.Framework.Animation;

/// <summary>
/// Represents an animated Vector2 value with support for damped and spring-based smoothing.
/// </summary>
public sealed class AnimatedVector2
{
    /// <summary>
    /// Gets a value indicating whether the animated value has been initialized.
    /// </summary>
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Gets the current animated value.
    /// </summary>
    public Vector2 Value { get; private set; } = Vector2.Zero;

    /// <summary>
    /// Gets the current animated velocity.
    /// </summary>
    public Vector2 Velocity { get; private set; } = Vector2.Zero;


    /// <summary>
    /// Clears the value and velocity and marks the value as uninitialized.
    /// </summary>
    public void Reset()
    {
        Value = Vector2.Zero;
        Velocity = Vector2.Zero;
        IsInitialized = false;
    }

    /// <summary>
    /// Immediately sets the value and clears the velocity.
    /// </summary>
    /// <param name="value">The value to snap to.</param>
    /// <returns>The new value.</returns>
    public Vector2 SnapTo(Vector2 value)
    {
        Value = value;
        Velocity = Vector2.Zero;
        IsInitialized = true;
        return Value;
    }

    /// <summary>
    /// Moves the value toward the target using exponential damping.
    /// </summary>
    /// <param name="target">The target value.</param>
    /// <param name="sharpness">How quickly the value approaches the target.</param>
    /// <param name="dt">The elapsed time in seconds.</param>
    /// <returns>The updated value.</returns>
    public Vector2 DampTo(Vector2 target, float sharpness, float dt)
    {
        // The first call snaps to the target, so the value never eases in from zero.
        if (!IsInitialized)
            return SnapTo(target);

        Value = AnimationSmoothing.Damp(Value, target, sharpness, dt);
        return Value;
    }

    /// <summary>
    /// Moves toward the target with a spring that keeps its velocity between calls. The first call
    /// snaps instead. The default maxSpeed caps the speed high enough that it rarely limits
    /// movement.
    /// </summary>
    public Vector2 SpringTo(Vector2 target, float smoothTime, float dt, float maxSpeed = 10000f)
    {
        if (!IsInitialized)
            return SnapTo(target);

        // Velocity is a property and cannot be passed by ref, so it goes through a local and is
        // stored back afterwards.
        Vector2 velocity = Velocity;
        Value = AnimationSmoothing.SmoothDamp(Value, target, ref velocity, smoothTime, maxSpeed, dt);
        Velocity = velocity;
        return Value;
    }
}
