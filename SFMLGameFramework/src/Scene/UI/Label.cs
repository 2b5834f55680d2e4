/*
 * Draws its text once at Position in the foreground color, with the font size raised to at least
 * 8, and sizes its bounds to that text; with no font it draws nothing and its bounds fall back to
 * Size.
 */
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Content;
using SFML.Game.Framework;
using System;

namespace SFML.Game.Framework.Scene.UI
{
    public class Label : ControlBase
    {
        public override void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch)
        {
            if (!Visible || Font == null) return;

            graphicsBatch.Begin();
            graphicsBatch.DrawString(
                Text ?? string.Empty,
                Font,
                Math.Max(8, FontSize),
                Position.ToVector2(),
                Foreground
            );
            graphicsBatch.End();
        }

        public override void Update(GameTime frameTime) { }

        /// <summary>
        /// Size and AutoSize are ignored when a font is set, so hover and click tests cover only
        /// the measured text, at least 1x1.
        /// </summary>
        protected override Rectangle ComputeBounds()
        {
            if (Font == null)
                return new Rectangle(Position.X, Position.Y, Math.Max(1, Size.X), Math.Max(1, Size.Y));

            int measurementSize = Math.Max(8, FontSize);
            int measuredWidth = Math.Max(1, (int)MathF.Ceiling(Font.MeasureString(Text ?? string.Empty, (uint)measurementSize).X));
            int measuredHeight = Math.Max(1, (int)MathF.Ceiling(Font.MeasureString(Text ?? string.Empty, (uint)measurementSize).Y));

            return new Rectangle(Position.X, Position.Y, measuredWidth, measuredHeight);
        }
    }
}
