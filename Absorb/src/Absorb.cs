/*
 * Declares byte-sized enums for skin outline shapes and three animation smoothing levels.
 */
namespace Absorb;

internal enum SkinShape : byte
{
    Circle = 0,
    Oval = 1,
    RoundedSquare = 2,
    Hexagon = 3,
    Diamond = 4,
    Teardrop = 5
}

public enum AnimationSmoothingMode : byte
{
    Snappy = 0,
    Balanced = 1,
    UltraSmooth = 2
}
