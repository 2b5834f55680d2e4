/*
 * Shows a modal message popup with a title and a word-wrapped body. It closes on the back input
 * or, when given a positive duration, by itself after that many seconds. Update advances the
 * open/close animation and the countdown. After the close animation ends, the popup is removed and
 * onClosed is invoked. The panel height comes from an estimated line count of the message, while
 * Draw wraps and clips the message to the panel width.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class ConnectionStatusPopupScene : AbsorbScene
{
    private readonly string title;
    private readonly string message;
    /// <summary>
    /// Invoked once, right after the popup is removed.
    /// </summary>
    private readonly Action onClosed;
    /// <summary>
    /// Zero disables auto-close; negative inputs are clamped to zero by the constructor.
    /// </summary>
    private readonly float autoCloseSeconds;
    private float autoCloseRemaining;
    private float popupAnim;
    private bool closing;
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

    public ConnectionStatusPopupScene(
        AbsorbGame game,
        string title,
        string message,
        Action onClosed,
        float autoCloseSeconds = 0f)
        : base(game, "ConnectionPopup")
    {
        // A blank title or message gets a default text.
        this.title = string.IsNullOrWhiteSpace(title) ? "Connection Lost" : title;
        this.message = string.IsNullOrWhiteSpace(message) ? "Lost connection to the server." : message;
        this.onClosed = onClosed;
        this.autoCloseSeconds = Math.Max(0f, autoCloseSeconds);
        autoCloseRemaining = this.autoCloseSeconds;
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);

        if (closing)
        {
            if (ShouldFinalizePopupClose(GetPanelRect(), popupAnim))
            {
                FinalizeClose();
            }

            return;
        }

        // The countdown runs only when enabled and stops once closing begins, since the closing
        // branch returns earlier.
        if (autoCloseSeconds > 0f)
        {
            autoCloseRemaining = Math.Max(0f, autoCloseRemaining - dt);
            if (autoCloseRemaining <= 0f)
            {
                BeginClosePopup();
                return;
            }
        }

        if (GameApp.UiBackPressed())
        {
            BeginClosePopup();
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont is null)
        {
            return;
        }

        Rectangle panel = GetPanelRect();

        batch.Begin();

        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(
            batch,
            panel,
            cornerRadius: 12f,
            fillAlpha: PopupOverlayAlpha(198, popupAnim),
            shadowAlpha: PopupOverlayAlpha(95, popupAnim));

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font font = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(42f * UiScale), 24, 42);
        int messageSize = Math.Clamp((int)MathF.Round(22f * UiScale), 14, 22);
        // Wraps to the panel width minus 58, leaving room for the 30-pixel text inset on the left
        // and a margin on the right.
        string wrappedMessage = WrapTextByWidth(font, message, messageSize, panel.Width - 58);
        batch.DrawString(
            title,
            titleFont,
            titleSize,
            new Vector2(panel.X + 28, panel.Y + 26f * UiScale),
            new Color(45, 58, 75));
        batch.DrawString(
            wrappedMessage,
            font,
            messageSize,
            new Vector2(panel.X + 30, panel.Y + 92f * UiScale),
            new Color(82, 94, 109));

        DrawPopupFooterHints(batch, panel, "Close", "Close", navigationLabel: "Navigate", includeNavigationHint: false, popupProgress: popupAnim);

        batch.End();
    }

    /// <summary>
    /// Returns fitting text unchanged. Otherwise it removes trailing characters one at a time until
    /// the rest plus "..." fits, returning "..." alone if only one character would remain. Blank
    /// input gives an empty string.
    /// </summary>
    private static string FitTextByWidth(Font font, string text, int size, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        if (font.MeasureString(text, (uint)size).X <= maxWidth)
        {
            return text;
        }

        string clipped = text;
        while (clipped.Length > 1)
        {
            clipped = clipped[..^1];
            string withSuffix = clipped + "...";
            if (font.MeasureString(withSuffix, (uint)size).X <= maxWidth)
            {
                return withSuffix;
            }
        }

        return "...";
    }

    /// <summary>
    /// Greedy wrap: words join the current line while the measured line fits. The first word of a
    /// line is always taken, and any over-wide line is shortened by FitTextByWidth. An empty
    /// message yields one empty line.
    /// </summary>
    private static string WrapTextByWidth(Font font, string text, int size, float maxWidth)
    {
        List<string> lines = [];
        string current = string.Empty;
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = string.IsNullOrWhiteSpace(current) ? word : current + " " + word;
            if (string.IsNullOrWhiteSpace(current) || font.MeasureString(candidate, (uint)size).X <= maxWidth)
            {
                current = candidate;
                continue;
            }

            lines.Add(FitTextByWidth(font, current, size, maxWidth));
            current = word;
        }

        lines.Add(FitTextByWidth(font, current, size, maxWidth));
        return string.Join('\n', lines);
    }

    private Rectangle GetPanelRect()
    {
        if (GameApp.UiFont is null)
        {
            // Without a font, falls back to a fixed size; Draw draws nothing in that case anyway.
            return ApplyPopupAnimation(BuildResponsivePopupRect(720f * UiScale, 180f * UiScale, 420f, 150f, 18f, 18f, 76f), popupAnim, closing);
        }

        int messageSize = Math.Clamp((int)MathF.Round(22f * UiScale), 14, 22);
        // The estimate uses the requested width minus 58, at least 320, not the final panel width.
        float textWidth = Math.Max(320f, 720f * UiScale - 58f);
        int lines = EstimateLineCount(GameApp.UiFont, message, messageSize, textWidth);
        float lineHeight = messageSize + 6f;
        // Height is the scaled top offset plus lines times (size + 6) plus 10; e.g. at scale 1
        // with two lines, 92 + 2*28 + 10 = 158.
        float popupHeight = (92f * UiScale) + (lines * lineHeight) + 10f;
        Rectangle rect = BuildResponsivePopupRect(720f * UiScale, popupHeight, 420f, 150f, 18f, 18f, 76f);
        return ApplyPopupAnimation(rect, popupAnim, closing);
    }

    /// <summary>
    /// Counts lines with the same greedy word rule as the wrapper. Blank or fitting text counts as
    /// one line, and the result is clamped to 1..6, so long messages cannot grow the panel past six
    /// lines.
    /// </summary>
    private static int EstimateLineCount(Font font, string text, int size, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 1;
        }

        if (font.MeasureString(text, (uint)size).X <= maxWidth)
        {
            return 1;
        }

        int lines = 1;
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string current = string.Empty;
        foreach (string word in words)
        {
            string candidate = string.IsNullOrWhiteSpace(current) ? word : current + " " + word;
            if (font.MeasureString(candidate, (uint)size).X <= maxWidth)
            {
                current = candidate;
                continue;
            }

            lines++;
            current = word;
        }

        return Math.Clamp(lines, 1, 6);
    }

    private void BeginClosePopup()
    {
        closing = true;
    }

    /// <summary>
    /// Removes the popup before invoking the callback.
    /// </summary>
    private void FinalizeClose()
    {
        GameApp.ClosePopup(this);
        onClosed();
    }
}
