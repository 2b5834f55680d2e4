namespace SFML.Game.Framework;

/// <summary>
/// Identifies how a 2D camera views the scene.
/// </summary>
public enum CameraMode2D
{
    /// <summary>
    /// Values follow declaration order from 0, so reordering changes them.
    /// </summary>
    TopDown,
    SideCamera,
    RightFacingCamera,
    ViewCamera,
}
