/*
 * Shows a timed photosensitivity warning on a faded, star-speckled backdrop and then replaces
 * itself with the menu. Update advances elapsedSeconds from clamped frame time while no other
 * screen has focus. Draw reads that same counter to fade everything in over the first 0.9 seconds
 * and out over the last 1.1. Text sizes are found by shrinking a preferred size until the line
 * fits the screen width. Each line goes through a centering helper that draws an optional dark
 * halo and two slightly offset copies of the text.
 */
using System;
using SFML.Window;

using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;


namespace Absorb;

internal sealed class StartupWarningScreen : AbsorbScene {
    /// <summary>
    /// Total time before the menu replaces this screen; Draw's fade-out window is measured back
    /// from this value.
    /// </summary>
    private const float SplashDurationSeconds = 5f;

    /// <summary>
    /// Seconds counted only on frames where this screen has focus, reset to zero in Initialize.
    /// </summary>
    private float elapsedSeconds;

    public override bool NeedsBlurBackdrop => true;

    public StartupWarningScreen(AbsorbGame game)
        : base(game, "StartupWarning") {
    }

    public override void Initialize() {
        base.Initialize();
        elapsedSeconds = 0f;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen) {
        // The timer pauses while another screen has focus, so the warning is never cut short
        // behind an overlay.
        if (otherScreenHasFocus) {
            return;
        }

        float dt = ClampDt(frameTime);
        elapsedSeconds += dt;
        // Once five focused seconds have passed, control moves to a new MenuScreen.
        if (elapsedSeconds >= SplashDurationSeconds) {
            GameApp.ChangeScene(new MenuScreen(GameApp));
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch) {
        // Without a UI font nothing is drawn, not even the backdrop.
        if (GameApp.UiFont == null) {
            return;
        }

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font bodyFont = GameApp.UiFont;
        // Fade is the lower of the two ramps. At 0.45 s fadeIn is 0.5 and fadeOut is clamped to 1,
        // giving 0.5; at 4.45 s fadeOut is 0.55 / 1.1 = 0.5.
        float fadeIn = Math.Clamp(elapsedSeconds / 0.9f, 0f, 1f);
        float fadeOut = Math.Clamp((SplashDurationSeconds - elapsedSeconds) / 1.1f, 0f, 1f);
        float fade = Math.Min(fadeIn, fadeOut);
        float centerX = GameApp.ScreenWidth * 0.5f;
        float centerY = GameApp.ScreenHeight * 0.5f;
        // Scale against a 1366x768 reference, clamped to 0.78..1.1. For example, 1920x1080 gives
        // about 1.405, clamped to 1.1, and 1024x600 gives 0.75, raised to 0.78.
        float uiScale = Math.Clamp(
            Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f),
            0.78f,
            1.1f);

        batch.Begin();
        // Two translucent dark fills whose alpha grows with fade, reaching 42 and 16 at full fade.
        batch.DrawRectangle(
            new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight),
            new Color(8, 12, 18, (byte)Math.Clamp((int)MathF.Round(42f * fade), 0, 255)));
        batch.DrawRectangle(
            new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight),
            new Color(7, 10, 15, (byte)Math.Clamp((int)MathF.Round(16f * fade), 0, 255)));

        float time = (float)frameTime.TotalGameTime.TotalSeconds;
        // Seventy stars sit at fixed positions derived from the index by modular arithmetic; for i
        // = 3, x01 is 291/1000 and y01 is 364/1000, so the pattern is the same every frame and at
        // every resolution.
        for (int i = 0; i < 70; i++) {
            float x01 = (i * 97 % 1000) / 1000f;
            float y01 = ((i * 57 + 193) % 1000) / 1000f;
            float x = x01 * GameApp.ScreenWidth;
            float starY = y01 * GameApp.ScreenHeight;
            // Twinkle swings between 0.1 and 1.0 with a per-star phase, so alpha before fading
            // ranges from about 50 to 158.
            float twinkle = 0.55f + 0.45f * MathF.Sin(time * 0.8f + i * 0.73f);
            byte alpha = (byte)Math.Clamp((int)MathF.Round((38f + twinkle * 120f) * fade), 0, 255);
            // Every fourth star is drawn larger.
            float radius = i % 4 == 0 ? 1.8f : 1.1f;
            batch.DrawCircle(new Vector2(x, starY), radius, new Color(196, 217, 255, alpha), true);
        }

        // Text may use the screen width minus a 84-pixel margin, but never less than 420 pixels.
        float maxTextWidth = Math.Max(420f, GameApp.ScreenWidth - 84f);
        int titleSize = FitTextSize(
            titleFont,
            "WARNING: PHOTOSENSITIVITY / EPILEPSY",
            Math.Clamp((int)MathF.Round(34f * uiScale), 20, 38),
            18,
            maxTextWidth);
        // Only the first body line is measured, and all five body lines share the resulting size.
        int bodySize = FitTextSize(
            bodyFont,
            "This game contains flashing lights and rapid visual effects",
            Math.Clamp((int)MathF.Round(24f * uiScale), 16, 26),
            14,
            maxTextWidth);

        string title = "WARNING: PHOTOSENSITIVITY / EPILEPSY";
        string line1 = "This game contains flashing lights and rapid visual effects";
        string line2 = "that may trigger seizures in susceptible individuals.";
        string line3 = "If you experience dizziness, eye strain, or discomfort,";
        string line4 = "stop playing immediately.";
        string line5 = "Player discretion is advised.";

        float titleLineGap = Math.Max(10f, 12f * uiScale);
        float bodyLineGap = Math.Max(7f, 9f * uiScale);
        float paragraphGap = Math.Max(18f, 24f * uiScale);
        // Vertical extent of the title, five body lines with their gaps and two paragraph gaps;
        // half of it is placed above the screen centre.
        float totalBlockHeight =
            titleSize +
            titleLineGap + (bodySize + bodyLineGap) * 2f + paragraphGap +
            (bodySize + bodyLineGap) * 2f + paragraphGap +
            (bodySize + bodyLineGap);
        float y = centerY - (totalBlockHeight * 0.5f);

        DrawCenteredWhiteText(batch, titleFont, title, titleSize, centerX, y, fade);
        y += titleSize + titleLineGap;

        DrawCenteredWhiteText(batch, bodyFont, line1, bodySize, centerX, y, fade);
        y += bodySize + bodyLineGap;
        DrawCenteredWhiteText(batch, bodyFont, line2, bodySize, centerX, y, fade);
        y += bodySize + bodyLineGap + paragraphGap;

        DrawCenteredWhiteText(batch, bodyFont, line3, bodySize, centerX, y, fade);
        y += bodySize + bodyLineGap;
        DrawCenteredWhiteText(batch, bodyFont, line4, bodySize, centerX, y, fade);
        y += bodySize + bodyLineGap + paragraphGap;

        DrawCenteredWhiteText(batch, bodyFont, line5, bodySize, centerX, y, fade);

        batch.End();
    }

    /// <summary>
    /// Alpha follows fade, so at fade 0.5 the main text is drawn at alpha 128.
    /// </summary>
    private void DrawWhiteText(GraphicsDrawer batch, Font font, string text, int size, Vector2 position, float fade) {
        byte alpha = (byte)Math.Clamp((int)MathF.Round(255f * Math.Clamp(fade, 0f, 1f)), 0, 255);
        bool shadows = GameApp.ConfiguredEntityShadows;
        // With shadows on, three rings of black copies (18, 24 and 28 copies at radii 9.6, 12.4
        // and 15.2) stack into a soft halo. Each copy's alpha is only 3, 2 or 1 scaled by fade, so
        // at fade 0.4 they round to 1, 1 and 0 and the outer ring vanishes.
        if (shadows) {
            for (int i = 0; i < 18; i++) {
                float a = i / 18f * MathF.PI * 2f;
                Vector2 halo = new Vector2(MathF.Cos(a), MathF.Sin(a)) * 9.6f;
                batch.DrawString(text, font, size, position + halo, new Color(0, 0, 0, (byte)Math.Clamp((int)MathF.Round(3f * fade), 0, 255)));
            }

            for (int i = 0; i < 24; i++) {
                float a = i / 24f * MathF.PI * 2f;
                Vector2 halo = new Vector2(MathF.Cos(a), MathF.Sin(a)) * 12.4f;
                batch.DrawString(text, font, size, position + halo, new Color(0, 0, 0, (byte)Math.Clamp((int)MathF.Round(2f * fade), 0, 255)));
            }

            for (int i = 0; i < 28; i++) {
                float a = i / 28f * MathF.PI * 2f;
                Vector2 halo = new Vector2(MathF.Cos(a), MathF.Sin(a)) * 15.2f;
                batch.DrawString(text, font, size, position + halo, new Color(0, 0, 0, (byte)Math.Clamp((int)MathF.Round(1f * fade), 0, 255)));
            }
        }

        // A blue-grey copy slightly below and a white copy slightly above give the text a faint
        // embossed edge.
        batch.DrawString(text, font, size, position + new Vector2(0f, 0.6f), new Color(206, 222, 244, alpha));
        batch.DrawString(text, font, size, position + new Vector2(0f, -0.35f), new Color(255, 255, 255, alpha));
    }

    private void DrawCenteredWhiteText(GraphicsDrawer batch, Font font, string text, int size, float centerX, float y, float fade) {
        // Width is floored at 1, and the left edge is centerX minus half the measured width.
        float width = Math.Max(1f, font.MeasureString(text, (uint)size).X);
        DrawWhiteText(batch, font, text, size, new Vector2(centerX - width * 0.5f, y), fade);
    }

    /// <summary>
    /// Steps the size down by one until the text fits maxWidth or minSize is reached. The result is
    /// never below minSize even when the text still overflows, and a preferred size under minSize
    /// is raised to it.
    /// </summary>
    private static int FitTextSize(Font font, string text, int preferredSize, int minSize, float maxWidth) {
        int size = Math.Max(minSize, preferredSize);
        while (size > minSize && font.MeasureString(text, (uint)size).X > maxWidth) {
            size--;
        }

        return size;
    }
}
