using SFML.Graphics;

namespace SFML.Game.Framework.Graphics;

/// <summary>
/// An off-screen surface that the <see cref="GraphicsDevice"/> can draw to instead of the window.
/// </summary>
public class RenderTarget2D
{
    /// <summary>
    /// Creates a render target of the given size in pixels.
    /// </summary>
    public RenderTarget2D(int width, int height)
    {
        // Each side is at least 1, so zero or negative sizes do not wrap to a huge unsigned value.
        RenderTexture = new RenderTexture((uint)Math.Max(1, width), (uint)Math.Max(1, height));
    }

    /// <summary>
    /// Gets the SFML render texture drawn to; its Texture holds the result after <see cref="GraphicsDrawer.End"/>.
    /// </summary>
    public RenderTexture RenderTexture { get; }
}
