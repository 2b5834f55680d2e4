using SFML.Graphics;
using SFML.System;
using Font = SFML.Game.Framework.Content.Font;

namespace SFML.Game.Framework.Graphics;

/// <summary>
/// Draws shapes, text and textures in screen-pixel coordinates through a <see cref="GraphicsDevice"/>.
/// </summary>
public class GraphicsDrawer : IDisposable
{
    private readonly GraphicsDevice device;
    /// <summary>
    /// One unit rectangle is shared by DrawRectangle and DrawLine, so every call sets the size and
    /// position it needs.
    /// </summary>
    private readonly RectangleShape rectangle = new(new Vector2f(1f, 1f));
    private readonly CircleShape circle = new(1f, 32);
    /// <summary>
    /// Shared by DrawRectangleRounded and DrawPolygon; each call resets the point count and every
    /// point.
    /// </summary>
    private readonly ConvexShape convex = new(3);
    private Text? text;
    private Sprite? sprite;

    /// <summary>
    /// Creates a drawer that draws through the given graphics device.
    /// </summary>
    public GraphicsDrawer(GraphicsDevice device)
    {
        this.device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>
    /// Starts a group of draw calls; drawing happens immediately in call order.
    /// </summary>
    public void Begin()
    {
    }

    /// <summary>
    /// Ends a group of draw calls and, when a render target is active, makes its texture hold what was drawn.
    /// </summary>
    public void End()
    {
        // The render texture's Texture is only updated by Display, so skipping End leaves a render
        // target's texture without this group's drawing.
        device.ActiveRenderTarget?.RenderTexture.Display();
    }

    /// <summary>
    /// Draws a string with its top-left corner at the position (as <see cref="Font.MeasureString"/> measures it).
    /// </summary>
    public void DrawString(string text, Font font, int textSize, Vector2 position, Color color)
    {
        if (string.IsNullOrEmpty(text) || font is null || textSize <= 0)
            return;

        // Created on first use because a Text needs a font; the same instance is then reused for
        // every string.
        this.text ??= new Text(string.Empty, font.SFMLFont, 12);
        // Only properties that differ are assigned, so drawing the same string again skips those
        // native updates.
        if (!ReferenceEquals(this.text.Font, font.SFMLFont))
            this.text.Font = font.SFMLFont;
        if (this.text.CharacterSize != (uint)textSize)
            this.text.CharacterSize = (uint)textSize;
        if (!string.Equals(this.text.DisplayedString, text, StringComparison.Ordinal))
            this.text.DisplayedString = text;
        this.text.FillColor = color.ToSFMLColor();
        // Rounded to whole pixels so glyph edges land on pixel boundaries.
        this.text.Position = new Vector2f(MathF.Round(position.X), MathF.Round(position.Y));
        device.Draw(this.text);
    }

    /// <summary>
    /// Draws a filled rectangle, or its outline inside the rectangle.
    /// </summary>
    public void DrawRectangle(Rectangle rect, Color color, bool filled = true, float thickness = 1f)
    {
        // Relies on the rectangle's origin and rotation being zero, which DrawLine restores after
        // each use.
        rectangle.Size = new Vector2f(rect.Width, rect.Height);
        rectangle.Position = new Vector2f(rect.X, rect.Y);
        Draw(rectangle, color, filled, thickness);
    }

    /// <summary>
    /// Draws a filled rectangle with rounded corners, or its outline inside the rectangle.
    /// </summary>
    public void DrawRectangleRounded(Rectangle rect, float cornerRadius, Color fill, bool filled = true, float thickness = 1f)
    {
        // The radius is clamped to half the shorter side, so arcs meet at most; for example a
        // 40×20 rectangle with radius 15 uses 10.
        float radius = Math.Clamp(cornerRadius, 0f, Math.Min(rect.Width, rect.Height) * 0.5f);
        // A radius under half a pixel would not show a curve, so a plain rectangle is drawn.
        if (radius < 0.5f)
        {
            DrawRectangle(rect, fill, filled, thickness);
            return;
        }

        // Larger radii get more segments per arc: radius 10 gives 7, radius 2 gives 3, and radius
        // 40 is capped at 16.
        int segments = Math.Clamp((int)(radius * 0.5f) + 2, 3, 16);
        // Each corner's arc includes both end points, so a corner has segments + 1 points; 7
        // segments give 32 points.
        convex.SetPointCount((uint)(segments + 1) * 4);
        // Points are set in screen coordinates, so the shape itself stays at the origin.
        convex.Position = new Vector2f(0f, 0f);
        uint index = 0;
        for (int corner = 0; corner < 4; corner++)
        {
            // Corners run 0 bottom-right, 1 bottom-left, 2 top-left, 3 top-right, matching angles
            // 0–90°, 90–180°, 180–270° and 270–360° with y pointing down.
            float cx = corner is 0 or 3 ? rect.Right - radius : rect.X + radius;
            float cy = corner is 0 or 1 ? rect.Bottom - radius : rect.Y + radius;
            for (int i = 0; i <= segments; i++)
            {
                float angle = (corner + (float)i / segments) * MathF.PI * 0.5f;
                convex.SetPoint(index++, new Vector2f(cx + MathF.Cos(angle) * radius, cy + MathF.Sin(angle) * radius));
            }
        }

        Draw(convex, fill, filled, thickness);
    }

    /// <summary>
    /// Draws a filled circle, or its outline inside the circle.
    /// </summary>
    public void DrawCircle(Vector2 center, float radius, Color color, bool filled = true, float thickness = 1f)
    {
        if (radius <= 0f)
            return;

        circle.Radius = radius;
        // Point count grows with size: radius 50 gives 40 points; small circles get 16 and large
        // ones at most 96.
        circle.SetPointCount((uint)Math.Clamp(radius * 0.8f, 16f, 96f));
        // Origin at the radius makes Position the centre rather than the top-left corner.
        circle.Origin = new Vector2f(radius, radius);
        circle.Position = new Vector2f(center.X, center.Y);
        Draw(circle, color, filled, thickness);
    }

    /// <summary>
    /// Draws a line of the given thickness, centred on the segment from start to end.
    /// </summary>
    public void DrawLine(Vector2 start, Vector2 end, Color color, float thickness = 1f)
    {
        float dx = end.X - start.X, dy = end.Y - start.Y;
        float length = MathF.Sqrt((dx * dx) + (dy * dy));
        // A zero-length segment has no direction, so nothing is drawn for it or for a non-positive
        // thickness.
        if (length <= 0f || thickness <= 0f)
            return;

        rectangle.Size = new Vector2f(length, thickness);
        // Half the thickness as origin centres the band on the segment instead of hanging it
        // below.
        rectangle.Origin = new Vector2f(0f, thickness * 0.5f);
        // SFML rotations are in degrees.
        rectangle.Rotation = MathF.Atan2(dy, dx) * 180f / MathF.PI;
        rectangle.Position = new Vector2f(start.X, start.Y);
        Draw(rectangle, color, true, 0f);
        // Restores the shared rectangle so DrawRectangle sees no origin offset or rotation.
        rectangle.Origin = new Vector2f(0f, 0f);
        rectangle.Rotation = 0f;
    }

    /// <summary>
    /// Draws a filled polygon (fanned from the centre of its bounds), or its closed outline.
    /// </summary>
    public void DrawPolygon(Vector2[] points, Color color, bool filled = true, float thickness = 1f)
    {
        // A single point or an empty array draws nothing; two points draw the same segment there
        // and back as an outline.
        if (points is null || points.Length < 2)
            return;

        if (!filled)
        {
            for (int i = 0; i < points.Length; i++)
                DrawLine(points[i], points[(i + 1) % points.Length], color, thickness);
            return;
        }

        convex.SetPointCount((uint)points.Length);
        convex.Position = new Vector2f(0f, 0f);
        for (int i = 0; i < points.Length; i++)
            convex.SetPoint((uint)i, new Vector2f(points[i].X, points[i].Y));
        Draw(convex, color, true, 0f);
    }

    /// <summary>
    /// Draws a region of a texture at a position, tinted, rotated (radians, about the top-left corner) and scaled.
    /// </summary>
    public void DrawTexture(Texture texture, Rectangle sourceRect, Vector2 position, Color color, float rotation, Vector2 scale)
    {
        if (texture is null)
            return;

        sprite ??= new Sprite(texture);
        sprite.Texture = texture;
        var size = texture.Size;
        // A source rectangle with zero or negative width or height selects the whole texture.
        sprite.TextureRect = sourceRect.Width > 0 && sourceRect.Height > 0
            ? new IntRect(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height)
            : new IntRect(0, 0, (int)size.X, (int)size.Y);
        sprite.Color = color.ToSFMLColor();
        sprite.Position = new Vector2f(position.X, position.Y);
        // Rotation arrives in radians and is converted to SFML's degrees; no origin is set, so it
        // turns about the top-left corner.
        sprite.Rotation = rotation * 180f / MathF.PI;
        sprite.Scale = new Vector2f(scale.X, scale.Y);
        device.Draw(sprite);
    }

    /// <summary>
    /// Releases the native shapes, text and sprite.
    /// </summary>
    public void Dispose()
    {
        rectangle.Dispose();
        circle.Dispose();
        convex.Dispose();
        text?.Dispose();
        sprite?.Dispose();
    }

    private void Draw(Shape shape, Color color, bool filled, float thickness)
    {
        var sfmlColor = color.ToSFMLColor();
        shape.FillColor = filled ? sfmlColor : SFML.Graphics.Color.Transparent;
        shape.OutlineColor = sfmlColor;
        // A negative outline thickness draws the outline inside the shape's edge; negative input
        // thickness is treated as zero.
        shape.OutlineThickness = filled ? 0f : -Math.Max(0f, thickness);
        device.Draw(shape);
    }
}
