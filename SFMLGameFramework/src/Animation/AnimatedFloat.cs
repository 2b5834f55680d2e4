namespace SFML.Game.Framework.Animation;

/// <summary>
/// Represents an animated float value with support for damped and spring-based smoothing.
/// </summary>
public sealed class AnimatedFloat
{
    /// <summary>
    /// This stays false until the first call, so the first DampTo or SpringTo snaps to its target
    /// instead of animating up from 0.
    /// </summary>
    private bool isInitialized;
    private float value;
    private float velocity;

    /// <summary>
    /// Immediately sets the value and clears the velocity.
    /// </summary>
    /// <param name="value">The value to snap to.</param>
    /// <returns>The new value.</returns>
    public float SnapTo(float value)
    {
        this.value = value;
        // Clearing velocity keeps a later SpringTo from carrying momentum from before the snap.
        velocity = 0f;
        isInitialized = true;
        return this.value;
    }

    /// <summary>
    /// Moves the value toward the target using exponential damping.
    /// </summary>
    /// <param name="target">The target value.</param>
    /// <param name="sharpness">How quickly the value approaches the target.</param>
    /// <param name="dt">The elapsed time in seconds.</param>
    /// <returns>The updated value.</returns>
    public float DampTo(float target, float sharpness, float dt)
    {
        if (!isInitialized)
            return SnapTo(target);

        value = AnimationSmoothing.Damp(value, target, sharpness, dt);
        return value;
    }

    /// <summary>
    /// Moves the value toward the target with a critically damped spring.
    /// </summary>
    /// <param name="target">The target value.</param>
    /// <param name="smoothTime">The approximate time to reach the target, in seconds.</param>
    /// <param name="dt">The elapsed time in seconds.</param>
    /// <param name="maxSpeed">The maximum speed of the value.</param>
    /// <returns>The updated value.</returns>
    public float SpringTo(float target, float smoothTime, float dt, float maxSpeed = 10000f)
    {
        if (!isInitialized)
            return SnapTo(target);

        // velocity persists between SpringTo calls through the ref parameter. DampTo leaves it
        // unchanged.
        value = AnimationSmoothing.SmoothDamp(value, target, ref velocity, smoothTime, maxSpeed, dt);
        return value;
    }
}
