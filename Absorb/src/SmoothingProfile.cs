/*
 * Immutable set of twelve floats: durations and spring position and velocity values for camera,
 * rendering, pellets and flow.
 */
namespace Absorb.Rendering;

internal readonly record struct SmoothingProfile(
    float CameraDuration,
    float RenderDuration,
    float SpringPosition,
    float SpringVelocity,
    float RenderSpringPosition,
    float RenderSpringVelocity,
    float PelletSpringPosition,
    float PelletSpringVelocity,
    float FlowDuration,
    float VortexDuration,
    float FlowSpringPosition,
    float FlowSpringVelocity);
