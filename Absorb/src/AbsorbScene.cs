/*
 * Shared base for game scenes that supplies popup behaviour and drawing helpers. A scene advances
 * a progress value each frame with UpdatePopupAnimation, feeds it to ApplyPopupAnimation and
 * PopupOverlayAlpha to place and dim the popup, and after closing asks ShouldFinalizePopupClose
 * whether the rectangle has left the screen. Panel, coin, footer-hint and spinner drawing read
 * screen size, fonts, bindings and the shadow setting from the shared AbsorbGame.
 * BuildResponsivePopupRect sizes popups to the screen, and the shake helpers offset a rectangle
 * horizontally while a timer counts down.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Animation;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene;
using SFML.Game.Framework.Scene.UI;

namespace Absorb;

internal abstract class AbsorbScene : Scene
{
    protected AbsorbGame GameApp { get; }
    /// <summary>
    /// Defaults to false, so a scene must override it to report that it wants a blurred backdrop.
    /// </summary>
    public virtual bool NeedsBlurBackdrop => false;
    protected bool ShadowsEnabled => GameApp.ConfiguredEntityShadows;

    protected AbsorbScene(AbsorbGame game, string sceneName) : base(sceneName)
    {
        GameApp = game;
    }

    /// <summary>
    /// Caps the unscaled frame delta at 0.1 s, so a 0.5 s hitch advances animations by only 0.1 s;
    /// a negative delta becomes 0.
    /// </summary>
    protected static float ClampDt(GameTime frameTime)
    {
        return Math.Clamp(frameTime.UnscaledDelta, 0f, 0.1f);
    }

    /// <summary>
    /// Progress runs from 0 (hidden) to 1 (fully open). A NaN or infinite value restarts from the
    /// start of the current direction: 1 when closing, 0 when opening.
    /// </summary>
    protected static float UpdatePopupAnimation(float current, float dt, bool closing)
    {
        if (!float.IsFinite(current))
            current = closing ? 1f : 0f;

        // Limits dt again, to 0.08 s, so one long frame cannot jump the popup most of the way.
        dt = Math.Clamp(dt, 0f, 0.08f);
        float target = closing ? 0f : 1f;
        float speed = closing ? 14f : 13f;
        float next = AnimationSmoothing.Damp(Math.Clamp(current, 0f, 1f), target, speed, dt);

        // Snaps to exactly 0 or 1 near the target, so callers comparing progress with 0 or 1 see
        // the animation end instead of creeping toward it.
        if (next <= 0.001f)
            return 0f;
        if (next >= 0.999f)
            return 1f;
        return Math.Clamp(next, 0f, 1f);
    }

    /// <summary>
    /// When opening, the popup rises from 52 px below its base Y. When closing, it slides down to
    /// ScreenHeight + height + 5. Example: base Y 100, height 200, screen 768 gives closeY 1073; at
    /// eased 0.25 Y = 100 + 0.75 * 973 = 829.75, rounded to 830.
    /// </summary>
    protected Rectangle ApplyPopupAnimation(Rectangle baseRect, float progress, bool closing)
    {
        float eased = AnimationSmoothing.SmoothStep01(Math.Clamp(progress, 0f, 1f));
        int animatedY;
        if (closing)
        {
            float closeY = GameApp.ScreenHeight + baseRect.Height + 5f;
            animatedY = (int)MathF.Round(baseRect.Y + (1f - eased) * (closeY - baseRect.Y));
        }
        else
        {
            float slide = (1f - eased) * 52f;
            animatedY = (int)MathF.Round(baseRect.Y + slide);
        }
        return new Rectangle(baseRect.X, animatedY, baseRect.Width, baseRect.Height);
    }

    /// <summary>
    /// Scales the overlay alpha by progress and clamps it to a byte; for example, maxAlpha 160 at
    /// progress 0.5 gives 80.
    /// </summary>
    protected static int PopupOverlayAlpha(int maxAlpha, float progress)
    {
        return Math.Clamp((int)MathF.Round(maxAlpha * Math.Clamp(progress, 0f, 1f)), 0, 255);
    }

    /// <summary>
    /// Judges by position alone: true once Y reaches ScreenHeight plus the height (at least 1). The
    /// closing endpoint of ApplyPopupAnimation lies 5 px beyond that, so this holds once eased
    /// progress is near 0.
    /// </summary>
    protected bool ShouldFinalizePopupClose(Rectangle animatedPopupRect, float popupProgress)
    {
        int offscreenBottom = GameApp.ScreenHeight + Math.Max(1, animatedPopupRect.Height);
        return animatedPopupRect.Y >= offscreenBottom;
    }

    protected void DrawPopupPanelShadow(
        GraphicsDrawer batch,
        Rectangle panel,
        float cornerRadius = 12f,
        int alpha = 95,
        int offsetX = 4,
        int offsetY = 6)
    {
        // With entity shadows turned off, no shadow is drawn at all.
        if (!ShadowsEnabled)
            return;

        // Two faint offset layers build the shadow. Their alphas are scaled from a reference of
        // 95: the default alpha gives 22 and 12, and alpha 190 gives 44 and 24.
        Rectangle inner = new Rectangle(
            panel.X + Math.Max(1, offsetX / 2),
            panel.Y + Math.Max(1, offsetY / 2),
            panel.Width,
            panel.Height);
        Rectangle outer = new Rectangle(panel.X + 1, panel.Y + 2, panel.Width, panel.Height);
        batch.DrawRectangleRounded(inner, cornerRadius, new Color(0, 0, 0, Math.Clamp(alpha * 22 / 95, 0, 255)), true, 1f);
        batch.DrawRectangleRounded(outer, cornerRadius, new Color(0, 0, 0, Math.Clamp(alpha * 12 / 95, 0, 255)), true, 1f);
    }

    protected void DrawPopupPanelBackground(
        GraphicsDrawer batch,
        Rectangle panel,
        float cornerRadius = 12f,
        int fillAlpha = 198,
        int shadowAlpha = 95)
    {
        DrawPopupPanelShadow(batch, panel, cornerRadius, shadowAlpha);
        // The shadow is drawn first so the panel covers it. Fill alpha is scaled so the default
        // 198 becomes 242.
        batch.DrawRectangleRounded(panel, cornerRadius, new Color(232, 239, 248, Math.Clamp(fillAlpha * 242 / 198, 0, 255)), true, 1f);
    }

    protected static void DrawCoinIcon(GraphicsDrawer batch, Vector2 center, float radius)
    {
        // Radii of 1 px or less are skipped. The ring is 18% of the radius wide, and the glint is
        // offset up and to the left.
        if (radius <= 1f)
            return;

        Color coinFill = new Color(246, 196, 74, 255);
        Color coinRing = new Color(186, 128, 24, 255);
        Color coinGlint = new Color(255, 242, 206, 220);
        batch.DrawCircle(center, radius, coinFill, true, 1f);
        batch.DrawCircle(center, radius, coinRing, false, Math.Max(1f, radius * 0.18f));
        batch.DrawCircle(center + new Vector2(-radius * 0.22f, -radius * 0.22f), Math.Max(1f, radius * 0.38f), coinGlint, true, 1f);
    }

    protected void DrawPopupFooterHints(
        GraphicsDrawer batch,
        Rectangle popupRect,
        string confirmLabel = "Confirm",
        string backLabel = "Back",
        bool includeNavigationHint = false,
        string navigationLabel = "Navigate",
        bool navigationIsHorizontal = false,
        float popupProgress = 1f,
        float popupCornerRadius = 12f)
    {
        // Returns early when UiFont is null, even if MonoFont is set; MonoFont is preferred
        // whenever both exist.
        if (GameApp.UiFont is null)
            return;
        Font uiFont = GameApp.MonoFont ?? GameApp.UiFont;
        if (uiFont is null)
            return;

        bool usingController = GameApp.UsingControllerInput;
        // Scale relative to a 1366x768 reference, kept between 0.72 and 1. For example, 1024x576
        // gives 0.75, so the font is 11.25 rounded to 11, then raised to the floor of 12.
        float uiScale = Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1f);
        int hintFontSize = Math.Clamp((int)MathF.Round(15f * uiScale), 12, 15);
        Color hintColor = new Color(255, 255, 255, 255);
        // Sits below the popup by at least 10 px, but never closer to the screen bottom than the
        // font size plus 12.
        float hintY = Math.Min(GameApp.ScreenHeight - (hintFontSize + 12f), popupRect.Bottom + MathF.Max(10f, hintFontSize * 0.7f));

        string navigationKeyLabel = navigationIsHorizontal
            ? BuildDualKeyLabel(AbsorbGame.ControlAction.UiNavigateLeft, AbsorbGame.ControlAction.UiNavigateRight)
            : BuildDualKeyLabel(AbsorbGame.ControlAction.UiNavigateUp, AbsorbGame.ControlAction.UiNavigateDown);
        // Falls back to Dpad or B when the action has no controller binding.
        ControllerButton? navigationButton = navigationIsHorizontal
            ? GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiNavigateLeft) ?? ControllerButton.Dpad
            : GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiNavigateUp) ?? ControllerButton.Dpad;

        string backKeyLabel = GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiBack);
        ControllerButton? backButton = GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiBack) ?? ControllerButton.B;

        // When the confirm and back labels match ignoring case, the confirm hint is left out and
        // only the back hint is shown and measured.
        bool sharedConfirmBackButton = string.Equals(confirmLabel, backLabel, StringComparison.OrdinalIgnoreCase);
        float navigationHintWidth = includeNavigationHint
            ? MeasurePopupHintWidth(uiFont, navigationKeyLabel, navigationLabel, hintFontSize, usingController)
            : 0f;
        float confirmHintWidth = sharedConfirmBackButton
            ? 0f
            : MeasurePopupHintWidth(uiFont, usingController ? "A" : "Enter", confirmLabel, hintFontSize, usingController);
        float backHintWidth = MeasurePopupHintWidth(uiFont, backKeyLabel, backLabel, hintFontSize, usingController);
        float totalHintsWidth = navigationHintWidth + confirmHintWidth + backHintWidth;
        // Centers the estimated hint row under the popup, keeping 8 px margins. Math.Max keeps the
        // clamp range valid when the row is wider than the screen.
        float startX = popupRect.X + (popupRect.Width - totalHintsWidth) * 0.5f;
        startX = Math.Clamp(startX, 8f, Math.Max(8f, GameApp.ScreenWidth - totalHintsWidth - 8f));
        float hintRevealProgress = SmoothStep01(Math.Clamp(popupProgress, 0f, 1f));

        if (includeNavigationHint)
        {
            // DrawInputHint returns the X where the next hint starts, so the hints are chained in
            // the order navigation, confirm, back.
            startX = GameApp.DrawInputHint(
                batch,
                uiFont,
                startX,
                hintY,
                navigationKeyLabel,
                navigationButton,
                navigationLabel,
                hintColor,
                hintFontSize,
                true,
                true,
                true,
                hintRevealProgress);
        }

        if (!sharedConfirmBackButton)
        {
            startX = GameApp.DrawInputHint(
                batch,
                uiFont,
                startX,
                hintY,
                "Enter",
                ControllerButton.A,
                confirmLabel,
                hintColor,
                hintFontSize,
                true,
                true,
                true,
                hintRevealProgress);
        }

        GameApp.DrawInputHint(batch, uiFont, startX, hintY, backKeyLabel, backButton, backLabel, hintColor, hintFontSize, true, true, true, hintRevealProgress);
    }

    /// <summary>
    /// Produces labels such as "W/S", or a single label when both actions are bound to the same
    /// key.
    /// </summary>
    private string BuildDualKeyLabel(AbsorbGame.ControlAction first, AbsorbGame.ControlAction second)
    {
        string firstLabel = GameApp.GetKeyBindingLabel(first);
        string secondLabel = GameApp.GetKeyBindingLabel(second);
        if (string.Equals(firstLabel, secondLabel, StringComparison.OrdinalIgnoreCase))
            return firstLabel;
        return $"{firstLabel}/{secondLabel}";
    }

    /// <summary>
    /// Estimates one hint's width for centering only; actual positions come from DrawInputHint's
    /// returned X. Controller labels of two characters or fewer get a fixed 24 px cap. Other labels
    /// use text width at size 13 plus 14, or at size 14 plus 20 for the keyboard. The total adds
    /// the gap, the description, 8 px and an 18 px group gap.
    /// </summary>
    private static float MeasurePopupHintWidth(Font font, string keyLabel, string description, int fontSize, bool usingController)
    {
        float keyCapWidth;
        if (usingController)
        {
            keyCapWidth = keyLabel.Length <= 2
                ? 24f
                : MathF.Ceiling(Math.Max(1f, font.MeasureString(keyLabel, 13u).X) + 14f);
        }
        else
        {
            keyCapWidth = MathF.Ceiling(Math.Max(1f, font.MeasureString(keyLabel, 14u).X) + 20f);
        }

        float gap = usingController ? 7f : 6f;
        float descriptionWidth = Math.Max(0f, font.MeasureString(description, (uint)fontSize).X);
        float groupGap = 18f;
        return keyCapWidth + gap + descriptionWidth + 8f + groupGap;
    }

    private static float SmoothStep01(float t)
    {
        return AnimationSmoothing.SmoothStep01(t);
    }

    protected static void DrawPopupContentFade(
        GraphicsDrawer batch,
        Rectangle popupRect,
        float popupProgress,
        float cornerRadius = 12f)
    {
    }

    /// <summary>
    /// Counts the timer down to 0 and never below it; a negative dt is ignored.
    /// </summary>
    protected static float UpdateShakeTimer(float timer, float dt)
    {
        if (timer <= 0f)
            return 0f;
        return Math.Max(0f, timer - Math.Max(0f, dt));
    }

    /// <summary>
    /// The offset swings at least one full sine cycle over the duration, and its size decays
    /// linearly as the timer runs out. Example: timer 0.285 and duration 0.3 give normalized 0.05,
    /// envelope 0.95, sin(0.7π) ≈ 0.809, so dx = 0.809 * 11 * 0.95 ≈ 8.
    /// </summary>
    protected static Rectangle ApplyHorizontalShake(
        Rectangle rect,
        float timer,
        float duration,
        float amplitude = 11f,
        float oscillations = 7f)
    {
        // Guards the division below, and leaves the rectangle unmoved once the shake is over.
        if (timer <= 0f || duration <= 0.0001f)
            return rect;

        float normalized = 1f - Math.Clamp(timer / duration, 0f, 1f);
        float envelope = 1f - normalized;
        float wave = MathF.Sin(normalized * MathF.PI * 2f * Math.Max(1f, oscillations));
        int dx = (int)MathF.Round(wave * amplitude * envelope);
        return new Rectangle(rect.X + dx, rect.Y, rect.Width, rect.Height);
    }

    protected Rectangle BuildResponsivePopupRect(
        float targetWidth,
        float targetHeight,
        float minWidth,
        float minHeight,
        float horizontalMargin = 18f,
        float topMargin = 18f,
        float bottomReserve = 76f)
    {
        int outerWidth = Math.Max(1, GameApp.ScreenWidth);
        int outerHeight = Math.Max(1, GameApp.ScreenHeight);
        // The available area is the screen minus the margins, with floors of 280x180. The minimum
        // size is floored at 220x140 but capped at the available size, so the later clamp ranges
        // stay valid.
        int maxWidth = Math.Max(280, (int)MathF.Round(outerWidth - (horizontalMargin * 2f)));
        int maxHeight = Math.Max(180, (int)MathF.Round(outerHeight - topMargin - bottomReserve));
        int minW = Math.Min(Math.Max(220, (int)MathF.Round(minWidth)), maxWidth);
        int minH = Math.Min(Math.Max(140, (int)MathF.Round(minHeight)), maxHeight);

        float widthScale = maxWidth / Math.Max(1f, targetWidth);
        float heightScale = maxHeight / Math.Max(1f, targetHeight);
        // Uses one uniform scale so the aspect ratio is kept. It never enlarges the popup and
        // never shrinks it below 0.45.
        float fitScale = Math.Clamp(Math.Min(1f, Math.Min(widthScale, heightScale)), 0.45f, 1f);

        // Example on 1366x768 with target 900x700: the maxima are 1330x674 and the scale is
        // 674/700 ≈ 0.963, giving 867x674 at x 249 and y 18.
        int width = Math.Clamp((int)MathF.Round(targetWidth * fitScale), minW, maxWidth);
        int height = Math.Clamp((int)MathF.Round(targetHeight * fitScale), minH, maxHeight);
        int x = (outerWidth - width) / 2;
        // Centers vertically within the band between topMargin and bottomReserve, not on the whole
        // screen.
        int y = (int)MathF.Round(topMargin + ((maxHeight - height) * 0.5f));
        return new Rectangle(x, y, width, height);
    }

    protected Spinner CreatePopupSpinner(bool compact = false)
    {
        // The compact variant is smaller, with fewer segments, a smaller radius and a slightly
        // faster speed.
        int size = compact ? 36 : 46;
        Spinner spinner = new Spinner
        {
            ManageBeginEnd = false,
            Active = true
        };
        spinner.Size = new Point(size, size);
        spinner.Segments = compact ? 14 : 16;
        spinner.Speed = compact ? 6.4f : 6.0f;
        spinner.Radius = compact ? 9f : 11f;
        spinner.ArcRadians = MathF.PI * 1.95f;
        spinner.DotMinRadius = compact ? 1.3f : 1.5f;
        spinner.DotMaxRadius = compact ? 3.0f : 3.5f;
        spinner.DrawHalo = true;
        spinner.DrawCenterPulse = true;
        spinner.DrawRing = true;
        spinner.RingThickness = 1.25f;
        spinner.TrailColor = new Color(90, 147, 219, 232);
        spinner.HaloColor = new Color(95, 158, 236, 56);
        spinner.CenterColor = new Color(223, 240, 255, 224);
        spinner.RingColor = new Color(123, 164, 216, 66);
        return spinner;
    }

    protected static void DrawSpinnerCentered(Spinner spinner, GameTime frameTime, GraphicsDrawer batch, Vector2 center)
    {
        // Position is the top-left corner, so half the size is subtracted to center the spinner on
        // the given point.
        spinner.Position = new Point(
            (int)MathF.Round(center.X - (spinner.Size.X * 0.5f)),
            (int)MathF.Round(center.Y - (spinner.Size.Y * 0.5f)));
        spinner.Draw(frameTime, batch);
    }
}
