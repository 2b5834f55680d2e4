/*
 * Displays a fixed credits text in a modal popup, rendering a small markdown subset: "## "
 * headings, "- " bullets, "--" rules, blank-line spacers and plain lines. The popup height comes
 * from counting the text's lines, and Draw lays them out in order inside an inner panel, so both
 * must split the text the same way. Back starts the close animation, and the popup removes itself
 * when it ends.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class CreditsPopupScene : AbsorbScene
{
    /// <summary>
    /// Lines are split on '\n'; each line's prefix selects its style when drawn.
    /// </summary>
    private const string CreditsMarkdown = "## SoundSmith\n- Music/Songs (url=https://soundsmith.example/)\n--\nThis game is heavly inspired by the Agar.io game. So thanks to the Agar.io team, for making a brilient cell game.";

    private float popupAnim;
    private bool closing;
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

    public CreditsPopupScene(AbsorbGame game)
        : base(game, "CreditsPopup")
    {
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);

        if (closing)
        {
            // Unlike the other popups, GetPopupRect here returns the unanimated rectangle; Draw
            // applies the animation itself.
            if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
            {
                GameApp.ClosePopup(this);
            }

            return;
        }

        if (GameApp.UiBackPressed())
        {
            closing = true;
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont is null)
        {
            return;
        }

        Rectangle popup = GetPopupRect();
        Rectangle animatedPopup = ApplyPopupAnimation(popup, popupAnim, closing);
        // The inner panel is inset 24 pixels on each side and starts 84*scale below the top. It is
        // 134*scale shorter than the popup, which leaves the 84 above plus 50 below for the
        // footer.
        Rectangle markdownPanel = new(
            animatedPopup.X + 24,
            animatedPopup.Y + (int)MathF.Round(84f * UiScale),
            animatedPopup.Width - 48,
            animatedPopup.Height - (int)MathF.Round(134f * UiScale));

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font font = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(36f * UiScale), 22, 36);
        int bodySize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);

        batch.Begin();

        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(
            batch,
            animatedPopup,
            cornerRadius: 12f,
            fillAlpha: PopupOverlayAlpha(198, popupAnim),
            shadowAlpha: PopupOverlayAlpha(95, popupAnim));

        batch.DrawRectangleRounded(
            markdownPanel,
            10f,
            new Color(231, 238, 248, 230),
            true,
            1f);
        batch.DrawRectangleRounded(
            markdownPanel,
            10f,
            new Color(162, 178, 198, 214),
            false,
            1.6f);

        batch.DrawString("Credits", titleFont, titleSize, new Vector2(animatedPopup.X + 28, animatedPopup.Y + 24f * UiScale), new Color(45, 58, 75));

        float textX = markdownPanel.X + 20f;
        float textY = markdownPanel.Y + 18f * UiScale;
        DrawCreditsMarkdown(batch, font, textX, textY, markdownPanel.Width - 40f, bodySize);

        DrawPopupFooterHints(batch, animatedPopup, "Close", "Close", navigationLabel: "Navigate", includeNavigationHint: false, popupProgress: popupAnim);

        batch.End();
    }

    private Rectangle GetPopupRect()
    {
        // Height is 84*scale plus lines times (bodySize + 5) plus 36 for panel padding and 10
        // below. At scale 1 the four lines of text clamp up to 5, giving 84 + 5*24 + 36 + 10 =
        // 250.
        int bodySize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        int markdownLines = CountMarkdownVisualLines(bodySize);
        float markdownLineHeight = bodySize + 5f;
        float panelHeight = (markdownLines * markdownLineHeight) + 36f;
        float popupHeight = (84f * UiScale) + panelHeight + 10f;
        return BuildResponsivePopupRect(760f * UiScale, popupHeight, 460f, 220f, 18f, 18f, 76f);
    }

    /// <summary>
    /// Each raw line counts as one visual line whatever its kind; wrapping and the larger heading
    /// size are not considered. The result is clamped to 5..16, so short text still gets a minimum
    /// height.
    /// </summary>
    private int CountMarkdownVisualLines(int bodySize)
    {
        // Carriage returns are removed so CRLF text splits into the same lines.
        string[] rawLines = CreditsMarkdown.Replace("\r", string.Empty).Split('\n');
        int lines = 0;

        foreach (string raw in rawLines)
        {
            string line = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(line))
            {
                lines += 1;
                continue;
            }

            if (line.Equals("--", StringComparison.Ordinal))
            {
                lines += 1;
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                lines += 1;
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                lines += 1;
                continue;
            }

            lines += 1;
        }

        return Math.Clamp(lines, 5, 16);
    }

    /// <summary>
    /// Advances cursorY by line kind: blank lines by max(6, 0.35*bodySize), rules by 14, headings
    /// by their size (bodySize+4, at least 14) plus 6, and bullets and plain lines by bodySize+5.
    /// Width is used only for the rule length; text is not wrapped.
    /// </summary>
    private static void DrawCreditsMarkdown(GraphicsDrawer batch, Font font, float x, float y, float width, int bodySize)
    {
        string[] rawLines = CreditsMarkdown.Replace("\r", string.Empty).Split('\n');
        float cursorY = y;

        for (int i = 0; i < rawLines.Length; i++)
        {
            string line = rawLines[i]?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(line))
            {
                cursorY += Math.Max(6f, bodySize * 0.35f);
                continue;
            }

            if (line.Equals("--", StringComparison.Ordinal))
            {
                float ruleY = cursorY + 6f;
                batch.DrawLine(new Vector2(x, ruleY), new Vector2(x + width, ruleY), new Color(118, 136, 160, 210), 1.4f);
                cursorY += 14f;
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                string heading = line.Substring(3).Trim();
                int headingSize = Math.Max(bodySize + 4, 14);
                batch.DrawString(heading, font, headingSize, new Vector2(x, cursorY), new Color(42, 58, 79));
                cursorY += headingSize + 6f;
                continue;
            }

            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                // Bullets swap the "- " marker for a bullet glyph and indent 8 pixels.
                string item = "• " + line.Substring(2).Trim();
                batch.DrawString(item, font, bodySize, new Vector2(x + 8f, cursorY), new Color(58, 78, 102));
                cursorY += bodySize + 5f;
                continue;
            }

            batch.DrawString(line, font, bodySize, new Vector2(x, cursorY), new Color(58, 78, 102));
            cursorY += bodySize + 5f;
        }
    }
}
