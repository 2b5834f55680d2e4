namespace SFML.Game.Framework.Animation;

/// <summary>
/// Frame-rate independent smoothing and easing functions.
/// </summary>
public static class AnimationSmoothing
{
    /// <summary>
    /// Moves a value toward a target by exponential damping.
    /// </summary>
    /// <param name="current">The current value.</param>
    /// <param name="target">The target value.</param>
    /// <param name="sharpness">How quickly the value approaches the target; higher is faster.</param>
    /// <param name="dt">The elapsed time in seconds.</param>
    public static float Damp(float current, float target, float sharpness, float dt)
    {
        // The factor is 1 - e^(-sharpness·dt), so two 0.5 s steps land where one 1 s step would;
        // e.g. sharpness 2, dt 0.5 gives about 0.63.
        return current + ((target - current) * DampFactor(sharpness, dt));
    }

    /// <inheritdoc cref="Damp(float, float, float, float)"/>
    public static Vector2 Damp(Vector2 current, Vector2 target, float sharpness, float dt)
    {
        return Vector2.Lerp(current, target, DampFactor(sharpness, dt));
    }

    /// <summary>
    /// Moves a value toward a target with a critically damped spring.
    /// </summary>
    /// <param name="current">The current value.</param>
    /// <param name="target">The target value.</param>
    /// <param name="velocity">The spring velocity, carried between calls.</param>
    /// <param name="smoothTime">The approximate time to reach the target, in seconds.</param>
    /// <param name="maxSpeed">The maximum speed of the value.</param>
    /// <param name="dt">The elapsed time in seconds.</param>
    public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float dt)
    {
        if (dt <= 0f)
            return current;

        // Floors the smooth time so omega stays finite; zero would divide by zero.
        smoothTime = MathF.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime;
        float x = omega * dt;
        // Cheap approximation of e^(-x); e.g. x = 1 gives 1/2.715 ≈ 0.368.
        float exp = 1f / (1f + x + (0.48f * x * x) + (0.235f * x * x * x));
        // Caps the offset the spring works on, which caps speed; e.g. maxSpeed 10 and smoothTime
        // 0.5 allow 5 units.
        float maxChange = maxSpeed * smoothTime;
        float change = Math.Clamp(current - target, -maxChange, maxChange);
        float clampedTarget = current - change;
        float temp = (velocity + (omega * change)) * dt;
        velocity = (velocity - (omega * temp)) * exp;
        float result = clampedTarget + ((change + temp) * exp);

        // Overshoot guard: a result past the target in the direction of travel snaps to it and
        // stops the velocity.
        if ((target - current > 0f) == (result > target))
        {
            result = target;
            velocity = 0f;
        }

        return result;
    }

    /// <inheritdoc cref="SmoothDamp(float, float, ref float, float, float, float)"/>
    public static Vector2 SmoothDamp(Vector2 current, Vector2 target, ref Vector2 velocity, float smoothTime, float maxSpeed, float dt)
    {
        if (dt <= 0f)
            return current;

        smoothTime = MathF.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime;
        float x = omega * dt;
        float exp = 1f / (1f + x + (0.48f * x * x) + (0.235f * x * x * x));
        float maxChange = maxSpeed * smoothTime;
        Vector2 change = current - target;

        // Clamps by length rather than per axis, keeping the direction toward the target.
        if (change.LengthSquared() > maxChange * maxChange)
            change = change.Normalized() * maxChange;

        Vector2 clampedTarget = current - change;
        Vector2 temp = (velocity + (change * omega)) * dt;
        velocity = (velocity - (temp * omega)) * exp;
        Vector2 result = clampedTarget + ((change + temp) * exp);

        if (Vector2.Dot(target - current, result - target) > 0f)
        {
            result = target;
            velocity = Vector2.Zero;
        }

        return result;
    }

    /// <summary>
    /// Smooth-step easing of a value clamped to 0-1.
    /// </summary>
    public static float SmoothStep01(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    /// <summary>
    /// Sinusoidal ease-in-out of a value clamped to 0-1.
    /// </summary>
    public static float EaseInOutSine(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
    }

    private static float DampFactor(float sharpness, float dt)
    {
        // Negative sharpness or dt count as zero, giving a factor of 0 so the value stays put.
        return 1f - MathF.Exp(-MathF.Max(0f, sharpness) * MathF.Max(0f, dt));
    }
}
