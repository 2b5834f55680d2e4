/*
 * Shows a modal list for picking the Quick Play game-mode filter and reports the chosen value when
 * the popup finishes closing. The constructor turns the incoming filter into a starting row.
 * Update moves the highlight with vertical navigation, and a mouse click or confirm press stores
 * the row's value and starts the closing animation. Draw and the click test both compute row
 * rectangles from GetListRect with the same row height and gap, so the two must stay in step. The
 * stored value reaches onSelected only in FinalizeClosePopup, after the animation ends.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class QuickPlayModePopupScene : AbsorbScene
{
    /// <summary>
    /// Scales the layout against a 1366x768 reference and clamps the factor to 0.72–1.06; for
    /// example, 1366x768 gives 1, while 800x600 gives min(0.586, 0.781) = 0.586, which is clamped
    /// to 0.72.
    /// </summary>
    private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);
    private readonly Action<string> onSelected;
    private readonly Action? onClosed;
    /// <summary>
    /// Labels are what Draw shows; values are what gets matched against the incoming filter and
    /// handed to onSelected.
    /// </summary>
    private readonly (string Label, string Value)[] options = new[]
    {
        ("Any Mode", "any"),
        ("FFA", "ffa"),
        ("Teams", "teams"),
        ("Ranked", "ranked")
    };
    /// <summary>
    /// Stays 0 ("Any Mode") if the constructor's loop finds no matching value.
    /// </summary>
    private int selectedIndex;
    /// <summary>
    /// The previous stick and POV readings are passed by ref to the navigation helper, so they
    /// carry its state from one frame to the next.
    /// </summary>
    private float previousStickY;
    private float previousPovY;
    private float popupAnim;
    private bool closing;
    /// <summary>
    /// Set only by ConfirmSelection; if it is still null when closing finishes, onSelected is not
    /// called.
    /// </summary>
    private string? selectedValue;

    public QuickPlayModePopupScene(AbsorbGame game, string currentFilter, Action<string> onSelected, Action? onClosed = null)
        : base(game, "QuickPlayModePopup")
    {
        this.onSelected = onSelected;
        this.onClosed = onClosed;
        IsPopup = true;
        // NormalizeFilter always returns one of the four option values, so in practice the loop
        // picks a row; the case-insensitive compare is an extra allowance.
        var normalized = NormalizeFilter(currentFilter);
        for (int i = 0; i < options.Length; i++)
        {
            if (string.Equals(options[i].Value, normalized, StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = i;
                break;
            }
        }
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        // The animation advances every frame, including while closing, so the closing branch below
        // can finish.
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        if (closing)
        {
            // Once closing has started, all input is ignored until the helper reports that the
            // popup may be removed.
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

        // Moving clamps instead of wrapping: pressing up on row 0 leaves it at 0, and pressing
        // down on the last row leaves it there.
        int stepY = GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
        if (stepY != 0)
        {
            selectedIndex = Math.Clamp(selectedIndex + stepY, 0, options.Length - 1);
            GameApp.PlayUiNavigateSound();
        }

        if (GameApp.RawMouseClickedLeft())
        {
            Vector2 mouse = GameApp.MousePosition();
            Rectangle list = GetListRect();
            // Uses the same row formula as Draw; at scale 0.72, 44 × 0.72 = 31.68 rounds to 32 and
            // is raised to the minimum of 36.
            int rowHeight = Math.Clamp((int)MathF.Round(44f * UiScale), 36, 44);
            int rowGap = 8;
            for (int i = 0; i < options.Length; i++)
            {
                // Row i starts at list.Y + i × (rowHeight + 8); with rowHeight 44, row 2 starts
                // 104 pixels below the list top.
                Rectangle rect = new(list.X, list.Y + i * (rowHeight + rowGap), list.Width, rowHeight);
                if (Contains(rect, mouse))
                {
                    selectedIndex = i;
                    // A click both selects and confirms, and the return keeps the confirm-button
                    // check below from firing a second time in the same frame.
                    ConfirmSelection();
                    return;
                }
            }
        }

        if (GameApp.UiConfirmPressed())
            ConfirmSelection();
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        // Nothing is drawn until the UI font is loaded.
        if (GameApp.UiFont == null)
            return;

        Rectangle full = new(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight);
        Rectangle panel = GetPopupRect();
        Rectangle list = GetListRect();
        int rowHeight = Math.Clamp((int)MathF.Round(44f * UiScale), 36, 44);
        int rowGap = 8;

        // Shapes go in the first batch and text in the second, so the labels render on top of the
        // row fills.
        batch.Begin();
        // The overlay and panel alphas pass through PopupOverlayAlpha with popupAnim, so they
        // follow the open and close animation.
        batch.DrawRectangle(full, new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(batch, panel, 12f,
            PopupOverlayAlpha(198, popupAnim),
            PopupOverlayAlpha(95, popupAnim));
        for (int i = 0; i < options.Length; i++)
        {
            Rectangle rect = new(list.X, list.Y + i * (rowHeight + rowGap), list.Width, rowHeight);
            bool selected = i == selectedIndex;
            // Each row is drawn filled first and then outlined; the selected row gets a blue fill
            // and a thicker 2px border.
            batch.DrawRectangleRounded(rect, 7f, selected
                ? new Color(74, 146, 226, 215)
                : new Color(244, 249, 255, 248), true, 1f);
            batch.DrawRectangleRounded(rect, 7f, selected
                ? new Color(41, 120, 206, 235)
                : new Color(166, 179, 198, 218), false, selected ? 2f : 1.2f);
        }
        batch.End();

        batch.Begin();
        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font uiFont = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(34f * UiScale), 24, 34);
        int subtitleSize = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16);
        int rowLabelSize = Math.Clamp((int)MathF.Round(20f * UiScale), 14, 20);

        batch.DrawString("Quick Play", titleFont, titleSize, new Vector2(panel.X + 24, panel.Y + 20f * UiScale), new Color(46, 58, 76, 255));
        batch.DrawString("Choose a game-mode filter.", uiFont, subtitleSize, new Vector2(panel.X + 24, panel.Y + 74f * UiScale), new Color(92, 104, 121, 255));

        for (int i = 0; i < options.Length; i++)
        {
            Rectangle rect = new(list.X, list.Y + i * (rowHeight + rowGap), list.Width, rowHeight);
            bool selected = i == selectedIndex;
            string text = options[i].Label;
            Color textColor = selected ? Color.White : new Color(55, 67, 84, 255);
            // Places the label about a third of the way into the leftover height, with at least
            // 4px; a 44px row with a 20px label gives 24 × 0.35 = 8.4.
            float textY = rect.Y + MathF.Max(4f, (rect.Height - rowLabelSize) * 0.35f);
            batch.DrawString(text, uiFont, rowLabelSize, new Vector2(rect.X + 14, textY), textColor);
        }

        DrawPopupFooterHints(batch, panel, "Select", "Cancel", true, "Up/Down", false, popupAnim, 12f);
        batch.End();
    }

    private void ConfirmSelection()
    {
        // The clamp keeps the lookup inside the options array whatever selectedIndex holds.
        selectedValue = options[Math.Clamp(selectedIndex, 0, options.Length - 1)].Value;
        GameApp.PlayUiConfirmSound();
        // Only starts the close; the stored value is delivered once FinalizeClosePopup runs.
        BeginClosePopup();
    }

    private Rectangle GetPopupRect()
    {
        // At scale 1: rowHeight 44, header 120, list 4 × 44 + 3 × 8 = 200, so the desired height
        // is 120 + 200 + 10 = 330.
        float width = 520f * UiScale;
        int rowHeight = Math.Clamp((int)MathF.Round(44f * UiScale), 36, 44);
        int rowGap = 8;
        int headerHeight = Math.Clamp((int)MathF.Round(120f * UiScale), 92, 132);
        // Math.Max keeps the gap term from going negative if the option list were empty.
        int listCoreHeight = options.Length * rowHeight + Math.Max(0, options.Length - 1) * rowGap;
        float desiredHeight = headerHeight + listCoreHeight + 10f;

        Rectangle popup = BuildResponsivePopupRect(width, desiredHeight, 360f, 250f, 18f, 18f, bottomReserve: 76f);
        // The animation is applied here, so the list rect and the hit tests, which derive from
        // this rect, move with the popup.
        return ApplyPopupAnimation(popup, popupAnim, closing);
    }

    private Rectangle GetListRect()
    {
        Rectangle panel = GetPopupRect();
        int headerHeight = Math.Clamp((int)MathF.Round(120f * UiScale), 92, 132);
        // Insets the list 24px on each side below the header and keeps at least 84px of height
        // even if the panel was squeezed.
        return new Rectangle(panel.X + 24, panel.Y + headerHeight, panel.Width - 48, Math.Max(84, panel.Height - headerHeight - 10));
    }

    /// <summary>
    /// Null or whitespace maps to "any"; any "ranked:" prefix maps to "ranked". For example, "
    /// Ranked:Solo " is trimmed and lowercased to "ranked:solo" and returns "ranked", while an
    /// unknown value such as "duos" returns "any".
    /// </summary>
    private static string NormalizeFilter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "any";
        string normalized = value.Trim().ToLowerInvariant();
        if (normalized.StartsWith("ranked:", StringComparison.Ordinal))
            return "ranked";
        return normalized switch
        {
            "ffa" => "ffa",
            "teams" => "teams",
            "ranked" => "ranked",
            _ => "any"
        };
    }

    /// <summary>
    /// Only sets the flag; Update then runs the closing animation and finalizes.
    /// </summary>
    private void BeginClosePopup()
    {
        closing = true;
    }

    private void FinalizeClosePopup()
    {
        // The popup is removed first, then onClosed runs (on cancel as well), then onSelected runs
        // only when a value was confirmed; the field is cleared afterwards.
        GameApp.ClosePopup(this);
        onClosed?.Invoke();
        if (!string.IsNullOrWhiteSpace(selectedValue))
            onSelected(selectedValue!);
        selectedValue = null;
    }

    /// <summary>
    /// Inclusive on all four edges, so a point on a row's border counts as inside.
    /// </summary>
    private static bool Contains(Rectangle rect, Vector2 point)
    {
        return point.X >= rect.X && point.X <= rect.X + rect.Width
            && point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
    }
}
