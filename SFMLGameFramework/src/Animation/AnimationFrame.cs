namespace SFML.Game.Framework.Animation;

/// <summary>
/// A single frame of an <see cref="Animation"/>: a texture region shown for a duration, plus named value tracks.
/// </summary>
public class AnimationFrame
{
    /// <summary>
    /// Both track dictionaries ignore case, so "Offset" and "offset" name one track and setting
    /// either replaces the other's value.
    /// </summary>
    private readonly Dictionary<string, float> floatTracks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Vector2> vectorTracks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the texture the frame is drawn from.
    /// </summary>
    public SFML.Graphics.Texture Texture { get; }

    /// <summary>
    /// Gets the region of <see cref="Texture"/> that is drawn.
    /// </summary>
    public Rectangle SourceRect { get; }

    /// <summary>
    /// Gets how long the frame is shown, in seconds.
    /// </summary>
    public float Duration { get; }

    /// <summary>
    /// Gets the easing used when track values blend toward the next frame.
    /// </summary>
    public AnimationEasing Easing { get; }

    /// <summary>
    /// Initializes a new frame.
    /// </summary>
    public AnimationFrame(SFML.Graphics.Texture texture, Rectangle sourceRect, float duration, AnimationEasing easing = AnimationEasing.Linear)
    {
        // Only the texture is checked; the rectangle, duration and easing are stored exactly as
        // passed.
        Texture = texture ?? throw new ArgumentNullException(nameof(texture));
        SourceRect = sourceRect;
        Duration = duration;
        Easing = easing;
    }

    /// <summary>
    /// Sets the value of a float track at this frame.
    /// </summary>
    public void SetFloat(string track, float value) => floatTracks[track] = value;

    /// <summary>
    /// Sets the value of a vector track at this frame.
    /// </summary>
    public void SetVector(string track, Vector2 value) => vectorTracks[track] = value;

    /// <summary>
    /// Gets the value of a float track at this frame.
    /// </summary>
    public bool TryGetFloat(string track, out float value) => floatTracks.TryGetValue(track, out value);

    /// <summary>
    /// Gets the value of a vector track at this frame.
    /// </summary>
    public bool TryGetVector(string track, out Vector2 value) => vectorTracks.TryGetValue(track, out value);
}
