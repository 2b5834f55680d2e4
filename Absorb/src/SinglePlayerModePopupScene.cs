/*
 * Asks the player to pick FFA or Teams before a singleplayer game starts, and passes the chosen
 * mode to onStart after the popup closes. The constructor sets the initial highlight from a mode
 * string. Update wraps horizontal navigation between the two chips, and a click only moves the
 * highlight. A confirm press stores "ffa" or "teams" and begins closing, and FinalizeClosePopup
 * removes the popup before calling onStart. GetModeRect derives both chips from the animated popup
 * rect, so hit tests and drawing share the same geometry.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class SinglePlayerModePopupScene : AbsorbScene
{
    /// <summary>
    /// Used as the modulus for wrap-around navigation between the two chips.
    /// </summary>
    private const int ModeOptionCount = 2;
    private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);
    private readonly Action<string> onStart;
    private int selectedModeIndex;
    private float previousStickX;
    private float previousPovX;
    private float popupAnim;
    private bool closing;
    /// <summary>
    /// Holds the confirmed mode between Confirm and FinalizeClosePopup; it stays null on cancel, so
    /// onStart is skipped.
    /// </summary>
    private string? pendingModeStart;

    public SinglePlayerModePopupScene(AbsorbGame game, string? initialMode, Action<string> onStart)
        : base(game, "SinglePlayerModePopup")
    {
        this.onStart = onStart;
        // "teams" or "team", trimmed and in any letter case, selects index 1; anything else,
        // including null, selects FFA at 0.
        selectedModeIndex = string.Equals(initialMode?.Trim().ToLowerInvariant(), "teams", StringComparison.Ordinal)
            || string.Equals(initialMode?.Trim().ToLowerInvariant(), "team", StringComparison.Ordinal)
            ? 1
            : 0;
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        if (closing)
        {
            if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                FinalizeClosePopup();
            return;
        }

        if (GameApp.UiBackPressed())
        {
            GameApp.PlayUiBackSound();
            BeginClosePopup();
            return;
        }

        int move = GetHorizontalStep();
        if (move != 0)
        {
            // Wraps instead of clamping: from index 0 a move of −1 gives (0 − 1 + 2) % 2 = 1.
            // Adding the count keeps the dividend non-negative.
            selectedModeIndex = (selectedModeIndex + move + ModeOptionCount) % ModeOptionCount;
            GameApp.PlayUiNavigateSound();
        }

        // A click only moves the highlight and returns, so it never starts a game in the same
        // frame; starting needs a confirm press.
        if (GameApp.RawMouseClickedLeft())
        {
            Vector2 mouse = GameApp.MousePosition();
            if (Contains(GetModeRect(0), mouse))
            {
                selectedModeIndex = 0;
                GameApp.PlayUiNavigateSound();
                return;
            }
            else if (Contains(GetModeRect(1), mouse))
            {
                selectedModeIndex = 1;
                GameApp.PlayUiNavigateSound();
                return;
            }
        }

        if (GameApp.UiConfirmPressed())
            Confirm();
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont == null)
            return;

        Rectangle panel = GetPopupRect();
        Rectangle ffaRect = GetModeRect(0);
        Rectangle teamsRect = GetModeRect(1);

        batch.Begin();
        // The overlay and panel use fixed alpha values instead of PopupOverlayAlpha, so they do
        // not fade with popupAnim.
        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, 172));
        DrawPopupPanelBackground(batch, panel, 12f, 198, 95);
        batch.End();

        batch.Begin();
        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font uiFont = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(34f * UiScale), 24, 34);
        int subtitleSize = Math.Clamp((int)MathF.Round(17f * UiScale), 12, 17);
        batch.DrawString("Singleplayer Mode", titleFont, titleSize, new Vector2(panel.X + 24, panel.Y + 20f * UiScale), new Color(48, 58, 74, 255));
        batch.DrawString("Pick a mode before launching.", uiFont, subtitleSize, new Vector2(panel.X + 24, panel.Y + 74f * UiScale), new Color(93, 105, 122, 255));

        // The same flag is passed as both activeMode and selected, so the chosen chip gets the
        // tinted fill and the thicker blue border together.
        DrawModeChip(batch, ffaRect, "FFA", selectedModeIndex == 0, selectedModeIndex == 0);
        DrawModeChip(batch, teamsRect, "Teams", selectedModeIndex == 1, selectedModeIndex == 1);

        DrawPopupFooterHints(batch, panel, "Start", "Cancel", true, "Left/Right", true, popupAnim, 12f);
        batch.End();
    }

    private void DrawModeChip(GraphicsDrawer batch, Rectangle rect, string label, bool activeMode, bool selected)
    {
        Color fill = activeMode
            ? new Color(220, 236, 255, 252)
            : new Color(248, 252, 255, 246);
        Color border = selected
            ? new Color(80, 150, 228, 236)
            : new Color(170, 184, 204, 216);
        batch.DrawRectangleRounded(rect, 8f, fill, true, 1f);
        batch.DrawRectangleRounded(rect, 8f, border, false, selected ? 2.2f : 1.2f);
        int fontSize = Math.Clamp((int)MathF.Round(20f * UiScale), 14, 20);
        // Centers the label horizontally; the minimum of 1 keeps the width positive.
        float textWidth = MathF.Max(1f, GameApp.UiFont!.MeasureString(label, (uint)fontSize).X);
        float textX = rect.X + (rect.Width - textWidth) * 0.5f;
        // Uses the same vertical placement as the Quick Play rows: about 35% of the leftover
        // height, with at least 4px.
        float textY = rect.Y + MathF.Max(4f, (rect.Height - fontSize) * 0.35f);
        batch.DrawString(label, GameApp.UiFont!, fontSize, new Vector2(textX, textY), new Color(45, 59, 78, 255));
    }

    private int GetHorizontalStep()
    {
        return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
    }

    private void Confirm()
    {
        // These strings are what onStart receives.
        string mode = selectedModeIndex == 1 ? "teams" : "ffa";
        GameApp.PlayUiConfirmSound();
        pendingModeStart = mode;
        BeginClosePopup();
    }

    private void BeginClosePopup()
    {
        closing = true;
    }

    private void FinalizeClosePopup()
    {
        GameApp.ClosePopup(this);
        // onStart runs only after the popup is removed and only if a mode was confirmed; clearing
        // the field afterwards stops it from being sent twice.
        if (!string.IsNullOrWhiteSpace(pendingModeStart))
            onStart(pendingModeStart!);
        pendingModeStart = null;
    }

    private Rectangle GetPopupRect()
    {
        int rowHeight = Math.Clamp((int)MathF.Round(44f * UiScale), 34, 44);
        // Header offset plus one chip row plus padding; at scale 1 that is 96 + 44 + 10 = 150.
        float desiredHeight = MathF.Round(96f * UiScale) + rowHeight + 10f;
        Rectangle popup = BuildResponsivePopupRect(620f * UiScale, desiredHeight, 420f, 156f, 18f, 18f, bottomReserve: 76f);
        return ApplyPopupAnimation(popup, popupAnim, closing);
    }

    private Rectangle GetModeRect(int index)
    {
        Rectangle panel = GetPopupRect();
        // Splits the inner width into two equal chips with a gap between them. For a 620px panel
        // with a 12px gap, each chip is (620 − 48 − 12) / 2 = 280, and chip 1 starts 292px to the
        // right of chip 0.
        int gap = Math.Clamp((int)MathF.Round(12f * UiScale), 6, 14);
        int width = (panel.Width - 48 - gap) / 2;
        int height = Math.Clamp((int)MathF.Round(44f * UiScale), 34, 44);
        int x = panel.X + 24 + index * (width + gap);
        // Uses the same 96 × UiScale offset as GetPopupRect, so the chip row sits in the space
        // reserved for it below the header.
        int y = panel.Y + (int)MathF.Round(96f * UiScale);
        return new Rectangle(x, y, width, height);
    }

    private static bool Contains(Rectangle rect, Vector2 point)
    {
        return point.X >= rect.X && point.X <= rect.X + rect.Width
            && point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
    }
}
