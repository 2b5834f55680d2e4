/*
 * Presents a modal update prompt with a version line, scrollable patch notes and a Yes/No choice,
 * then runs one of two callbacks after its closing animation. Update drives the open/close
 * animation, moves the selection and scrolls the notes. Draw lays out the panel and wraps the
 * notes into lines. Draw records the visible and wrapped line counts of the last frame, and
 * Update's scroll clamping uses those counts, so scrolling limits trail the layout by one frame.
 * Choosing an option only marks the scene as closing; the callback fires after the base-class
 * animation reports that the close has finished.
 */
using System;
using System.Collections.Generic;
using SFML.Window;

using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class UpdateAvailablePopupScene : AbsorbScene
{
    private readonly string remoteVersion;
    private readonly string whatsNewText;
    private readonly Action onAccept;
    private readonly Action onDecline;
    /// <summary>
    /// Index 0 means accept (Yes) and 1 means decline; kept within 0..1.
    /// </summary>
    private int selectedButton;
    /// <summary>
    /// Animation progress passed to the base-class popup helpers, which advance it toward open or
    /// closed depending on closing.
    /// </summary>
    private float popupAnim;
    private bool closing;
    /// <summary>
    /// Previous stick and POV values handed by reference to the navigation helpers so they can tell
    /// a fresh press from a held direction.
    /// </summary>
    private float previousStickX;
    private float previousPovX;
    private float previousStickY;
    private float previousPovY;
    /// <summary>
    /// First visible wrapped line, kept as a float and truncated when drawing; clamped between 0
    /// and wrapped count minus visible count.
    /// </summary>
    private float scrollOffset;
    /// <summary>
    /// Written by DrawScrollableNotes each frame and read by the scrollbar and ClampScrollOffset;
    /// both stay 0 until the first Draw, which keeps scrolling pinned at 0.
    /// </summary>
    private int previousVisibleLineCount;
    private int previousWrappedLineCount;
    /// <summary>
    /// Choice captured by BeginClose and acted on later in FinalizeClose.
    /// </summary>
    private bool selectedResult;

    /// <summary>
    /// Same 1366x768 reference scale as the other screens, clamped to 0.72..1.06.
    /// </summary>
    private float UiScale => Math.Clamp(
        Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f),
        0.72f,
        1.06f);

    public UpdateAvailablePopupScene(AbsorbGame game, string remoteVersion, string whatsNewText, Action onAccept, Action onDecline)
        : base(game, "UpdateAvailablePopup")
    {
        // Blank versions show as "latest" and blank notes get a placeholder, so layout never works
        // on an empty string; both callbacks are required.
        this.remoteVersion = string.IsNullOrWhiteSpace(remoteVersion) ? "latest" : remoteVersion.Trim();
        this.whatsNewText = string.IsNullOrWhiteSpace(whatsNewText) ? "No patch notes available." : whatsNewText;
        this.onAccept = onAccept ?? throw new ArgumentNullException(nameof(onAccept));
        this.onDecline = onDecline ?? throw new ArgumentNullException(nameof(onDecline));
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        // Animation advances even while closing, and all input is ignored once closing starts.
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        if (closing) {
            // After the close finishes, the popup is removed and exactly one callback runs.
            if (ShouldFinalizePopupClose(GetPanelRect(), popupAnim)) {
                FinalizeClose();
            }

            return;
        }

        int horizontalStep = GetHorizontalStep();
        if (horizontalStep != 0)
        {
            selectedButton = Math.Clamp(selectedButton + horizontalStep, 0, 1);
        }

        if (GameApp.UiConfirmPressed())
        {
            // Confirm accepts only when Yes is selected; otherwise it declines.
            BeginClose(selectedButton == 0);
            return;
        }

        if (GameApp.UiBackPressed())
        {
            // Back always declines but does not return, so scrolling input is still handled this
            // frame.
            BeginClose(false);
        }

        float wheel = GameApp.RawMouseWheelDelta();
        if (MathF.Abs(wheel) > 0.001f)
        {
            // A positive wheel delta scrolls three lines toward the top.
            ScrollByLines(-MathF.Sign(wheel) * 3f);
        }

        if (GameApp.KeyPressed(GameApp.GetBinding(AbsorbGame.ControlAction.UiNavigateUp)))
        {
            ScrollByLines(-1f);
        }

        if (GameApp.KeyPressed(GameApp.GetBinding(AbsorbGame.ControlAction.UiNavigateDown)))
        {
            ScrollByLines(1f);
        }

        // Stick or POV steps scroll two lines at a time, unlike the one-line key steps above.
        int verticalStep = GetVerticalStep();
        if (verticalStep != 0)
        {
            ScrollByLines(verticalStep * 2f);
        }

        // Clamped again against the line counts from the last Draw.
        ClampScrollOffset();
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont == null)
        {
            return;
        }

        Rectangle panel = GetPanelRect();
        batch.Begin();

        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(batch, panel, 12f, PopupOverlayAlpha(198, popupAnim), PopupOverlayAlpha(95, popupAnim));

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font font = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(38f * UiScale), 24, 38);
        int bodySize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        int headerSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        int textSize = Math.Clamp((int)MathF.Round(15f * UiScale), 11, 15);
        string title = "Update Available";
        string line1 = $"A new version ({remoteVersion}) is available.";
        string line2 = "Do you want to update now?";
        // Header lines are cut with an ellipsis to the panel width minus 64 pixels instead of
        // wrapping.
        string line1Fit = FitTextByWidth(font, line1, bodySize, panel.Width - 64);
        string line2Fit = FitTextByWidth(font, line2, bodySize, panel.Width - 64);

        batch.DrawString(title, titleFont, titleSize, new Vector2(panel.X + 28, panel.Y + 24f * UiScale), new Color(45, 58, 75, 255));
        batch.DrawString(line1Fit, font, bodySize, new Vector2(panel.X + 30, panel.Y + 82f * UiScale), new Color(82, 94, 109, 255));
        batch.DrawString(line2Fit, font, bodySize, new Vector2(panel.X + 30, panel.Y + 108f * UiScale), new Color(82, 94, 109, 255));

        Rectangle notes = GetNotesRect(panel);
        batch.DrawRectangleRounded(notes, 8f, new Color(233, 240, 248, 216), true);
        batch.DrawRectangleRounded(notes, 8f, new Color(166, 180, 198, 210), false, 1.5f);
        batch.DrawString("What's New", titleFont, headerSize, new Vector2(notes.X + 10, notes.Y + 6), new Color(56, 67, 82, 255));

        // Insets leave room for the "What's New" header: 34 pixels on top and 42 in total
        // vertically, matching the 42 added in EstimateNotesHeight. The 16 extra pixels on the
        // right hold the scrollbar track.
        Rectangle textRect = new Rectangle(notes.X + 10, notes.Y + 34, notes.Width - 26, notes.Height - 42);
        DrawScrollableNotes(batch, font, textRect, textSize);
        DrawNotesScrollbar(batch, textRect);

        // The left footer label reflects the current selection.
        string footerLeftLabel = selectedButton == 0 ? "Yes" : "No";
        DrawPopupFooterHints(batch, panel, footerLeftLabel, "No", false, "Navigate", false, popupAnim, 12f);

        batch.End();
    }

    private Rectangle GetPanelRect()
    {
        // Panel height is a header band (144 scaled, clamped 118..168), the estimated notes height
        // and 10 pixels. At scale 1 with six note lines of size 15 this is 144 + 150 + 10 = 304.
        float notesHeight = EstimateNotesHeight();
        float width = 760f * UiScale;
        float height = Math.Clamp(144f * UiScale, 118f, 168f) + notesHeight + 10f;
        Rectangle basePanel = BuildResponsivePopupRect(width, height, 420f, 220f, 18f, 18f, 76f);
        // The animated rectangle is also used to decide when closing has finished.
        return ApplyPopupAnimation(basePanel, popupAnim, closing);
    }

    private Rectangle GetNotesRect(Rectangle panel)
    {
        int x = panel.X + 28;
        // Notes start at the same header-band offset used in GetPanelRect, inset 28 pixels on each
        // side, and fill to 10 pixels above the bottom with a minimum height of 120.
        int y = panel.Y + (int)MathF.Round(Math.Clamp(144f * UiScale, 118f, 168f));
        int width = panel.Width - 56;
        int height = Math.Max(120, panel.Bottom - y - 10);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Sizes the notes box before layout exists by wrapping at roughly the text width the panel
    /// will give. Between 6 and 14 lines are counted, plus 42 for header and padding. For example,
    /// 20 wrapped lines at scale 1 give 14 x 18 + 42 = 294, within the 140..320 range.
    /// </summary>
    private float EstimateNotesHeight()
    {
        if (GameApp.UiFont == null)
        {
            // With no font loaded, a scaled fixed height is used instead.
            return Math.Clamp(216f * UiScale, 140f, 260f);
        }

        int textSize = Math.Clamp((int)MathF.Round(15f * UiScale), 11, 15);
        Font font = GameApp.UiFont;
        float textMaxWidth = Math.Max(260f, 760f * UiScale - 56f - 26f - 18f);
        List<string> wrapped = WrapTextByWidth(font, whatsNewText, textSize, textMaxWidth);
        int visibleLines = Math.Clamp(wrapped.Count, 6, 14);
        float lineHeight = Math.Max(14f, textSize + 3f);
        float dynamicHeight = visibleLines * lineHeight + 42f;
        return Math.Clamp(dynamicHeight, 140f, 320f);
    }

    private int GetHorizontalStep()
    {
        return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
    }

    private int GetVerticalStep()
    {
        return GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
    }

    private void DrawScrollableNotes(GraphicsDrawer batch, Font font, Rectangle textRect, int fontSize)
    {
        // Notes are rewrapped every frame, 8 pixels narrower than the text box.
        List<string> wrappedLines = WrapTextByWidth(font, whatsNewText, fontSize, textRect.Width - 8);
        float lineHeight = Math.Max(14f, fontSize + 3f);
        // At least one line is always shown. For example, with 20 wrapped lines and 8 visible the
        // first line can range from 0 to 12.
        int visibleLines = Math.Max(1, (int)MathF.Floor(textRect.Height / lineHeight));
        previousVisibleLineCount = visibleLines;
        previousWrappedLineCount = wrappedLines.Count;
        int maxStartIndex = Math.Max(0, wrappedLines.Count - visibleLines);
        int firstLine = Math.Clamp((int)scrollOffset, 0, maxStartIndex);

        for (int i = 0; i < visibleLines; i++)
        {
            int lineIndex = firstLine + i;
            if (lineIndex < 0 || lineIndex >= wrappedLines.Count)
            {
                break;
            }

            float y = textRect.Y + (i * lineHeight);
            batch.DrawString(wrappedLines[lineIndex], font, fontSize, new Vector2(textRect.X, y), new Color(70, 82, 97, 255));
        }
    }

    /// <summary>
    /// Uses the counts recorded by the last DrawScrollableNotes, so it must be called after it;
    /// nothing is drawn when every line fits.
    /// </summary>
    private void DrawNotesScrollbar(GraphicsDrawer batch, Rectangle textRect)
    {
        int visibleLines = Math.Max(1, previousVisibleLineCount);
        int wrappedCount = Math.Max(1, previousWrappedLineCount);
        if (wrappedCount <= visibleLines)
        {
            return;
        }

        Rectangle track = new Rectangle(textRect.Right + 2, textRect.Y, 6, textRect.Height);
        batch.DrawRectangleRounded(track, 3f, new Color(185, 198, 214, 200), true);

        // The thumb covers the visible fraction, at least 8 percent and 18 pixels. For example, 8
        // of 20 lines on a 200-pixel track give an 80-pixel thumb; offset 6 of 12 puts it 60
        // pixels down.
        float thumbRatio = Math.Clamp((float)visibleLines / wrappedCount, 0.08f, 1f);
        int thumbHeight = Math.Max(18, (int)MathF.Round(track.Height * thumbRatio));
        int maxOffset = Math.Max(1, wrappedCount - visibleLines);
        float scrollRatio = Math.Clamp(scrollOffset / maxOffset, 0f, 1f);
        int thumbY = track.Y + (int)MathF.Round((track.Height - thumbHeight) * scrollRatio);
        Rectangle thumb = new Rectangle(track.X, thumbY, track.Width, thumbHeight);
        batch.DrawRectangleRounded(thumb, 3f, new Color(88, 134, 196, 228), true);
    }

    private void ScrollByLines(float lines)
    {
        // Near-zero amounts are ignored.
        if (MathF.Abs(lines) <= 0.001f)
        {
            return;
        }

        scrollOffset += lines;
        ClampScrollOffset();
    }

    private void ClampScrollOffset()
    {
        int visibleLines = Math.Max(1, previousVisibleLineCount);
        int wrappedCount = Math.Max(1, previousWrappedLineCount);
        int maxOffset = Math.Max(0, wrappedCount - visibleLines);
        scrollOffset = Math.Clamp(scrollOffset, 0f, maxOffset);
    }

    private void BeginClose(bool accepted)
    {
        // Only the first choice counts; later presses during the close animation cannot change the
        // result.
        if (closing) {
            return;
        }

        closing = true;
        selectedResult = accepted;
    }

    private void FinalizeClose()
    {
        // The popup is removed before the callback runs, so a callback that opens another scene
        // does so with this one gone.
        GameApp.ClosePopup(this);
        if (selectedResult) {
            onAccept();
            return;
        }

        onDecline();
    }

    /// <summary>
    /// Returns empty for blank text and the text unchanged when it fits. Otherwise it drops one
    /// trailing character at a time until text plus "..." fits, measuring on each step; if only one
    /// character is left, just "..." is returned.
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

        string ellipsis = "...";
        string candidate = text;
        while (candidate.Length > 1)
        {
            candidate = candidate[..^1];
            string fitted = candidate + ellipsis;
            if (font.MeasureString(fitted, (uint)size).X <= maxWidth)
            {
                return fitted;
            }
        }

        return ellipsis;
    }

    private static List<string> WrapTextByWidth(Font font, string text, int size, float maxWidth)
    {
        List<string> lines = new();
        if (string.IsNullOrWhiteSpace(text))
        {
            lines.Add("No patch notes available.");
            return lines;
        }

        // Carriage returns are stripped so both line-ending styles split the same way on newline.
        string[] paragraphs = text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        foreach (string paragraph in paragraphs)
        {
            string p = paragraph.TrimEnd();
            // A blank paragraph becomes an empty line, keeping the spacing between paragraphs.
            if (string.IsNullOrWhiteSpace(p))
            {
                lines.Add(string.Empty);
                continue;
            }

            // Words are split on spaces with empties removed, so runs of spaces collapse to one
            // when rejoined.
            string[] words = p.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string current = string.Empty;
            foreach (string word in words)
            {
                string candidate = string.IsNullOrWhiteSpace(current) ? word : current + " " + word;
                float width = font.MeasureString(candidate, (uint)size).X;
                if (width <= maxWidth)
                {
                    current = candidate;
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(current))
                {
                    lines.Add(current);
                }

                // A word that overflows starts a new line.
                current = word;
                // An over-wide word is hyphenated: the head is shortened until head plus "-" fits,
                // emitted, and the rest carries on. If the head shrinks to one character,
                // splitting stops and the remainder stays overlong.
                while (font.MeasureString(current, (uint)size).X > maxWidth && current.Length > 1)
                {
                    int breakAt = Math.Max(1, current.Length - 1);
                    string head = current[..breakAt];
                    while (head.Length > 1 && font.MeasureString(head + "-", (uint)size).X > maxWidth)
                    {
                        head = head[..^1];
                    }

                    if (head.Length <= 1)
                    {
                        break;
                    }

                    lines.Add(head + "-");
                    current = current[head.Length..];
                }
            }

            if (!string.IsNullOrWhiteSpace(current))
            {
                lines.Add(current);
            }
        }

        // Text with no non-blank paragraphs still yields the placeholder line.
        if (lines.Count == 0)
        {
            lines.Add("No patch notes available.");
        }

        return lines;
    }

    private static bool Contains(Rectangle rect, Vector2 point)
    {
        // Both edges count as inside.
        return point.X >= rect.X && point.X <= rect.X + rect.Width &&
               point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
    }
}
