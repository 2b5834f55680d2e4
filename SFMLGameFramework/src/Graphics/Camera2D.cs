namespace SFML.Game.Framework.Graphics;

/// <summary>
/// A 2D camera: the world point shown at the centre of the screen and the zoom factor.
/// </summary>
public class Camera2D
{
    /// <summary>
    /// Gets or sets the world position at the centre of the view.
    /// </summary>
    public Vector2 Position { get; set; } = Vector2.Zero;

    /// <summary>
    /// Gets or sets the zoom factor (screen pixels per world unit).
    /// </summary>
    public float Zoom { get; set; } = 1f;

    /// <summary>
    /// Gets the mode the camera views the scene in.
    /// </summary>
    internal CameraMode2D Mode { get; private set; }

    /// <summary>
    /// Sets the mode the camera views the scene in.
    /// </summary>
    public void SetMode(CameraMode2D mode) => Mode = mode;
}
