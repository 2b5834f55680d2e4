namespace SFML.Game.Framework.Animation;

/// <summary>
/// A sequence of frames played by an <see cref="Animator"/>.
/// </summary>
public class Animation
{
    /// <summary>
    /// Gets the frames in playback order.
    /// </summary>
    public IReadOnlyList<AnimationFrame> Frames { get; }

    /// <summary>
    /// Gets a value indicating whether playback restarts after the last frame.
    /// </summary>
    public bool Loop { get; }

    /// <summary>
    /// Initializes a new animation.
    /// </summary>
    /// <param name="frames">The frames in playback order.</param>
    /// <param name="loop">Whether playback restarts after the last frame.</param>
    public Animation(IEnumerable<AnimationFrame> frames, bool loop = true)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // Copies the frames into an array, so the source is enumerated once and later changes to
        // it do not alter playback.
        Frames = frames.ToArray();
        Loop = loop;
    }
}
