namespace SFML.Game.Framework;

/// <summary>
/// Holds the timing values of the current frame.
/// </summary>
public class GameTime
{
    /// <summary>
    /// Gets the scaled elapsed time of the frame in seconds.
    /// </summary>
    public float Delta { get; private set; }

    /// <summary>
    /// Gets the real elapsed time of the frame in seconds, unaffected by time scaling.
    /// </summary>
    public float UnscaledDelta { get; private set; }

    /// <summary>
    /// Gets the real time elapsed since the game started.
    /// </summary>
    public TimeSpan TotalGameTime { get; private set; }

    /// <summary>
    /// Advances the clock by one frame.
    /// </summary>
    /// <param name="unscaledDelta">The real elapsed frame time in seconds.</param>
    /// <param name="timeScale">The factor applied to <see cref="Delta"/>.</param>
    internal void Advance(float unscaledDelta, float timeScale = 1f)
    {
        // Negative elapsed time and negative scales count as zero, so Delta is never negative.
        UnscaledDelta = Math.Max(0f, unscaledDelta);
        Delta = UnscaledDelta * Math.Max(0f, timeScale);
        // The total sums unscaled time, so a time scale of 0 still advances it.
        TotalGameTime += TimeSpan.FromSeconds(UnscaledDelta);
    }
}
