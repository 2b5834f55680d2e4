/*
 * Keeps one frame animation playing, advances it by elapsed time and draws its current frame. It
 * also keeps named smoothing channels for float and Vector2 values. Play and Stop set the
 * animation, frame index and frame timer, and Update moves the timer and index forward. Draw and
 * the track readers read that same index and timer, so call Update before them to see this frame's
 * state. Track readers blend a frame's named value toward the next frame's value by how much of
 * the frame has elapsed. Channels are created on first use and snap to their first target.
 */
using SFML.Game.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace SFML.Game.Framework.Animation;

/// <summary>
/// Plays and renders frame-based sprite animations.
/// </summary>
public class Animator
{
    /// <summary>
    /// Channel keys ignore case, so "Alpha" and "alpha" share one channel; float and vector
    /// channels live in separate maps, so one key can name one of each.
    /// </summary>
    private readonly Dictionary<string, AnimatedFloat> floatChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AnimatedVector2> vectorChannels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null means idle; every reader checks this and the frame count before indexing into Frames.
    /// </summary>
    private Animation currentAnimation;
    private int currentFrameIndex;
    /// <summary>
    /// Seconds spent in the current frame; Update keeps it below that frame's duration, and
    /// GetCurrentFrameBlend divides it by that duration.
    /// </summary>
    private float frameTimer;

    /// <summary>
    /// Gets or sets the world position used when rendering the animation.
    /// </summary>
    public Vector2 Position { get; set; } = new(0, 0);

    /// <summary>
    /// Gets or sets the render rotation in radians.
    /// </summary>
    public float Rotation { get; set; }

    /// <summary>
    /// Gets or sets the render scale.
    /// </summary>
    public Vector2 Scale { get; set; } = new(1, 1);

    /// <summary>
    /// Gets or sets the tint color used during rendering.
    /// </summary>
    public Color Color { get; set; } = SFML.Game.Framework.Color.White;

    /// <summary>
    /// Gets the currently active animation, or null when idle.
    /// </summary>
    public Animation CurrentAnimation => currentAnimation;

    /// <summary>
    /// Gets the current frame index of the active animation.
    /// </summary>
    public int CurrentFrameIndex => currentFrameIndex;

    /// <summary>
    /// Begins playback of the supplied animation from its first frame.
    /// </summary>
    /// <param name="animation">The animation to play.</param>
    public void Play(Animation animation)
    {
        // Passing the instance already playing keeps its frame and timer, so calling Play every
        // frame does not restart it; call Stop first to restart.
        if (ReferenceEquals(currentAnimation, animation))
            return;

        currentAnimation = animation;
        currentFrameIndex = 0;
        frameTimer = 0f;
    }

    /// <summary>
    /// Stops the current animation and resets playback state.
    /// </summary>
    public void Stop()
    {
        // With no animation, Update, Draw and both track readers return early until Play is called
        // again.
        currentAnimation = null;
        currentFrameIndex = 0;
        frameTimer = 0f;
    }

    /// <summary>
    /// Advances the current animation by the supplied delta time in seconds.
    /// </summary>
    public void Update(float delta)
    {
        if (currentAnimation == null || currentAnimation.Frames.Count == 0)
            return;

        // A negative delta counts as zero, so playback never steps backwards.
        frameTimer += MathF.Max(0f, delta);

        AnimationFrame frame = currentAnimation.Frames[currentFrameIndex];
        // The floor keeps a zero or negative duration from stalling the loop below, which
        // subtracts the duration on each pass.
        float duration = MathF.Max(0.0001f, frame.Duration);

        // A large delta can cross several frames in one call: with 0.1 s frames and a timer of
        // 0.25, two passes advance two frames and leave 0.05.
        while (frameTimer >= duration)
        {
            frameTimer -= duration;
            currentFrameIndex++;

            if (currentFrameIndex >= currentAnimation.Frames.Count)
            {
                if (currentAnimation.Loop)
                {
                    // Looping wraps to the first frame and keeps the leftover time.
                    currentFrameIndex = 0;
                }
                else
                {
                    // A non-looping animation holds its last frame with the timer cleared, so
                    // later Updates land back here and the blend reads 0.
                    currentFrameIndex = currentAnimation.Frames.Count - 1;
                    frameTimer = 0f;
                    break;
                }
            }

            // Each pass reads the newly reached frame's own duration.
            frame = currentAnimation.Frames[currentFrameIndex];
            duration = MathF.Max(0.0001f, frame.Duration);
        }
    }

    /// <summary>
    /// Draws the active animation frame using the supplied graphics drawer.
    /// </summary>
    public void Draw(GraphicsDrawer drawer)
    {
        if (currentAnimation == null || currentAnimation.Frames.Count == 0)
            return;

        // Uses the index Update last set and passes Position, Color, Rotation and Scale as they
        // stand at this call.
        AnimationFrame frame = currentAnimation.Frames[currentFrameIndex];

       

        drawer.DrawTexture(
            frame.Texture,
            frame.SourceRect,
            Position,
            Color,
            Rotation,
            Scale);
    }

    /// <summary>
    /// Blank keys bypass the channels and return target as is; a new key stores a channel snapped
    /// to target, and later calls spring toward it using smoothTime and maxSpeed.
    /// </summary>
    public float AnimateFloat(string key, float target, float dt, float smoothTime = 0.12f, float maxSpeed = 10000f)
    {
        if (string.IsNullOrWhiteSpace(key))
            return target;

        if (!floatChannels.TryGetValue(key, out AnimatedFloat channel))
        {
            channel = new AnimatedFloat();
            floatChannels[key] = channel;
            return channel.SnapTo(target);
        }

        return channel.SpringTo(target, smoothTime, dt, maxSpeed);
    }

    /// <summary>
    /// Shares the float map with AnimateFloat, so one key can switch between springing and damping
    /// while keeping its current value.
    /// </summary>
    public float DampFloat(string key, float target, float dt, float sharpness = 14f)
    {
        if (string.IsNullOrWhiteSpace(key))
            return target;

        if (!floatChannels.TryGetValue(key, out AnimatedFloat channel))
        {
            channel = new AnimatedFloat();
            floatChannels[key] = channel;
            return channel.SnapTo(target);
        }

        return channel.DampTo(target, sharpness, dt);
    }

    /// <summary>
    /// Unlike the animate calls, an existing channel is snapped too; a missing one is created
    /// first, so later animate calls start from this value.
    /// </summary>
    public float SnapFloat(string key, float value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return value;

        if (!floatChannels.TryGetValue(key, out AnimatedFloat channel))
        {
            channel = new AnimatedFloat();
            floatChannels[key] = channel;
        }

        return channel.SnapTo(value);
    }

    /// <summary>
    /// Vector counterpart of AnimateFloat, kept in its own map so float keys never collide with it.
    /// </summary>
    public Vector2 AnimateVector2(string key, Vector2 target, float dt, float smoothTime = 0.12f, float maxSpeed = 10000f)
    {
        if (string.IsNullOrWhiteSpace(key))
            return target;

        if (!vectorChannels.TryGetValue(key, out AnimatedVector2 channel))
        {
            channel = new AnimatedVector2();
            vectorChannels[key] = channel;
            return channel.SnapTo(target);
        }

        return channel.SpringTo(target, smoothTime, dt, maxSpeed);
    }

    public Vector2 DampVector2(string key, Vector2 target, float dt, float sharpness = 14f)
    {
        if (string.IsNullOrWhiteSpace(key))
            return target;

        if (!vectorChannels.TryGetValue(key, out AnimatedVector2 channel))
        {
            channel = new AnimatedVector2();
            vectorChannels[key] = channel;
            return channel.SnapTo(target);
        }

        return channel.DampTo(target, sharpness, dt);
    }

    public Vector2 SnapVector2(string key, Vector2 value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return value;

        if (!vectorChannels.TryGetValue(key, out AnimatedVector2 channel))
        {
            channel = new AnimatedVector2();
            vectorChannels[key] = channel;
        }

        return channel.SnapTo(value);
    }

    public void ClearAnimationChannels()
    {
        floatChannels.Clear();
        vectorChannels.Clear();
    }

    /// <summary>
    /// Removes the key from both maps, since one key may hold a float and a vector channel; a key
    /// missing from either map is ignored.
    /// </summary>
    public void RemoveAnimationChannel(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        floatChannels.Remove(key);
        vectorChannels.Remove(key);
    }

    /// <summary>
    /// Returns false when idle, when the name is blank or when the current frame lacks the track;
    /// otherwise value starts from the current frame's value.
    /// </summary>
    public bool TryGetFrameFloatTrack(string trackName, out float value)
    {
        value = 0f;

        if (currentAnimation == null || currentAnimation.Frames.Count == 0)
            return false;

        if (string.IsNullOrWhiteSpace(trackName))
            return false;

        AnimationFrame current = currentAnimation.Frames[currentFrameIndex];
        if (!current.TryGetFloat(trackName, out float currentValue))
            return false;

        AnimationFrame next = GetNextFrame();
        if (next != null && next.TryGetFloat(trackName, out float nextValue))
        {
            // With a timer of 0.025 on a 0.1 s frame, t is 0.25; SmoothStep turns that into
            // 0.15625, so values 0 and 10 give 1.5625.
            float localT = GetCurrentFrameBlend();
            value = LerpWithEasing(current.Easing, currentValue, nextValue, localT);
            return true;
        }

        // With no next frame, as on a non-looping animation's last frame, or with no track on it,
        // the current value is held.
        value = currentValue;
        return true;
    }

    /// <summary>
    /// Attempts to evaluate a vector track from the current frame and following frame.
    /// </summary>
    public bool TryGetFrameVectorTrack(string trackName, out Vector2 value)
    {
        value = Vector2.Zero;

        if (currentAnimation == null || currentAnimation.Frames.Count == 0)
            return false;

        if (string.IsNullOrWhiteSpace(trackName))
            return false;

        AnimationFrame current = currentAnimation.Frames[currentFrameIndex];
        if (!current.TryGetVector(trackName, out Vector2 currentValue))
            return false;

        AnimationFrame next = GetNextFrame();
        if (next != null && next.TryGetVector(trackName, out Vector2 nextValue))
        {
            float localT = GetCurrentFrameBlend();
            // The easing comes from the current frame, not the next one.
            float easedT = ApplyEasing(current.Easing, localT);
            value = Vector2.Lerp(currentValue, nextValue, easedT);
            return true;
        }

        value = currentValue;
        return true;
    }

    /// <summary>
    /// On the last frame a looping animation wraps to frame 0, so tracks blend back toward the
    /// start; a non-looping one yields null.
    /// </summary>
    private AnimationFrame? GetNextFrame()
    {
        if (currentAnimation == null || currentAnimation.Frames.Count == 0)
            return null;

        int nextIndex = currentFrameIndex + 1;
        if (nextIndex >= currentAnimation.Frames.Count)
        {
            if (!currentAnimation.Loop)
                return null;

            nextIndex = 0;
        }

        return currentAnimation.Frames[nextIndex];
    }

    private float GetCurrentFrameBlend()
    {
        if (currentAnimation == null || currentAnimation.Frames.Count == 0)
            return 0f;

        AnimationFrame frame = currentAnimation.Frames[currentFrameIndex];
        // Same floor as Update, so the division never uses zero, and the clamp keeps the blend
        // between 0 and 1.
        float duration = MathF.Max(0.0001f, frame.Duration);
        return Math.Clamp(frameTimer / duration, 0f, 1f);
    }

    private static float LerpWithEasing(AnimationEasing easing, float a, float b, float t)
    {
        return a + (b - a) * ApplyEasing(easing, t);
    }

    private static float ApplyEasing(AnimationEasing easing, float t)
    {
        // Clamping first means each curve maps 0 to 0 and 1 to 1.
        t = Math.Clamp(t, 0f, 1f);

        // Linear and any unlisted value fall through to identity; at t 0.25, EaseInOutSine gives
        // about 0.146.
        return easing switch
        {
            AnimationEasing.SmoothStep => t * t * (3f - 2f * t),
            AnimationEasing.EaseInOutSine => 0.5f - 0.5f * MathF.Cos(t * MathF.PI),
            _ => t
        };
    }
}
