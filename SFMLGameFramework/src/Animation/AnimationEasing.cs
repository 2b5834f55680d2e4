namespace SFML.Game.Framework.Animation;

/// <summary>
/// Provides tweening support for frame animations.
/// </summary>
public enum AnimationEasing
{
    /// <summary>
    /// Represents linear interpolation.
    /// </summary>
    Linear,



    /// <summary>
    /// Represents smooth-step interpolation.
    /// </summary>
    SmoothStep,

    /// <summary>
    /// Represents ease-in-out sinusoidal interpolation.
    /// </summary>
    EaseInOutSine
}
