/*
 * Runs the main menu scene: each Update call advances its timers, moves a selection across a grid
 * of tiles, and then either activates a tile, opens the account popup, or exits the process on
 * back. Draw renders a backdrop pass and then a foreground pass with a corner title, the tiles,
 * input hints and a version label. Layout is recomputed from the current screen size on every
 * call, so the drawing, mouse hit-testing and grid navigation all agree on tile positions. Several
 * flags track which popup this screen has opened, so repeated input does not stack duplicates.
 */
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene.UI;
using SFML.Game.Framework;

namespace Absorb;

/// <summary>
/// Main menu screen shown at game startup.
/// </summary>
internal sealed class MenuScreen : AbsorbScene
{
    /// <summary>
    /// Scale factor for fonts and paddings, set by the tighter of the two screen axes against a
    /// 1366x768 reference. At 1366x768 it is 1.0. At 1920x1080 it is about 1.405, which is clamped
    /// down to 1.10.
    /// </summary>
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.10f);
    /// <summary>
    /// Asks the host to place a blurred backdrop behind this scene.
    /// </summary>
    public override bool NeedsBlurBackdrop => true;

    // Main menu items (vertical order).
    private readonly string[] menuItems = ["Singleplayer", "Multiplayer", "Options", "Credits", "Exit"];
    /// <summary>
    /// Indexed in parallel with menuItems, so both arrays must keep the same length and order.
    /// </summary>
    private readonly string[] menuDescriptions = ["Play solo against bots", "Play online or ranked", "Tweak audio and controls", "See the credits", "Quit the game"];
    /// <summary>
    /// Starts at 0, which selects the first tile. ActivateSelected maps each index to an action by
    /// position.
    /// </summary>
    private int selectedIndex;
    /// <summary>
    /// -1 means the cursor is over no tile. UpdateMenuSelection recomputes it every frame.
    /// </summary>
    private int hoveredIndex = -1;
    /// <summary>
    /// Kept between frames so hover changes the selection only when the cursor actually moves. It
    /// starts at the default (0,0).
    /// </summary>
    private Vector2 lastMousePosition;
    /// <summary>
    /// The four previous stick and POV values are passed by ref to GameApp's navigation helpers.
    /// This lets those helpers keep their own per-axis state across frames.
    /// </summary>
    private float previousStickY;
    private float previousPovY;
    private float previousStickX;
    private float previousPovX;
    /// <summary>
    /// Base sizes in pixels at a UI scale of 1.0. GetTileLayout scales and clamps them.
    /// </summary>
    private const int TileBaseGap = 18;
    private const int TileMinSize = 110;
    private const int TileMaxSize = 220;
    /// <summary>
    /// These three flags guard against opening a second copy of the same popup. Each one is cleared
    /// by that popup's close callback.
    /// </summary>
    private bool namePopupOpen;
    private bool accountPopupOpen;
    private bool optionsPopupOpen;
    /// <summary>
    /// Accumulates unscaled seconds and drives the selected-border pulse.
    /// </summary>
    private float titleAnimTime;
    /// <summary>
    /// Back input is ignored until this countdown reaches zero, which happens after about 0.2 s of
    /// focused updates.
    /// </summary>
    private float backDebounceSeconds = 0.2f;

    /// <summary>
    /// Creates menu.
    /// </summary>
    public MenuScreen(AbsorbGame game)
        : base(game, "Menu")
    {
    }

    /// <summary>
    /// Updates selection and item activation.
    /// </summary>
    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        // Timers, navigation and input all pause while another screen holds focus. The debounce
        // therefore only counts down while the menu is focused.
        if (otherScreenHasFocus)
        {
            return;
        }

        // Clamp frame delta for animation and debounce timers.
        float sceneDelta = Math.Clamp(frameTime.UnscaledDelta, 0f, 0.1f);
        // Because the delta is capped at 0.1 s, a long stall advances the animation by at most
        // that amount.
        titleAnimTime += sceneDelta;
        backDebounceSeconds = Math.Max(0f, backDebounceSeconds - sceneDelta);

        // Process shared menu navigation first.
        if (UpdateMenuSelection())
        {
            // Returns when a click has already activated a tile, so the same frame cannot also act
            // on confirm or back.
            return;
        }

        // The account shortcut is checked before confirm. A frame with both presses opens the
        // account popup and skips activation.
        if (IsAccountShortcutPressed())
        {
            OpenAccountPopup();
            return;
        }

        // Confirm selected menu item
        // Selection is confirmed with A/A (controller) or Enter (keyboard).
        if (GameApp.UiConfirmPressed())
        {
            // Activates whatever UpdateMenuSelection left selected this frame, whether keyboard,
            // stick or mouse hover set it.
            ActivateSelected();
            return;
        }

        // Booted-from-main-menu semantics: back key exits game from menu.
        if (backDebounceSeconds <= 0f && GameApp.UiBackPressed())
        {
            // The back sound is played before the process terminates.
            GameApp.PlayUiBackSound();
            // Ends the whole process, not just this scene.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Renders logo and menu labels.
    /// </summary>
    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        // Without a UI font nothing is drawn. DrawMenuForeground depends on this check when it
        // uses the null-forgiving operator.
        Font? uiFont = GameApp.UiFont;
        if (uiFont is null)
        {
            return;
        }

        // Stage 1: draw shared backdrop treatment.
        batch.Begin();
        DrawMenuBackdrop(batch);
        batch.End();

        // Stage 2: draw brand and menu widgets on top.
        batch.Begin();
        // The foreground runs in its own Begin/End pair, so the backdrop batch is finished before
        // the tiles are drawn on top of it.
        DrawMenuForeground(batch);
        batch.End();
    }

    /// <summary>
    /// Draws title block, menu tiles, and footer helpers.
    /// </summary>
    private void DrawMenuForeground(GraphicsDrawer batch)
    {
        // Draw has already returned if UiFont is null, which is why this operator is safe to use
        // here.
        Font uiFont = GameApp.UiFont!;
        DrawMenuHeader(batch, uiFont);

        // Draw a square tile per item with compact checker layout.
        for (int i = 0; i < menuItems.Length; i++)
        {
            // Selected and hovered are independent flags, so one tile can show both states or two
            // tiles can show one each.
            bool selected = i == selectedIndex;
            bool hovered = i == hoveredIndex;
            Rectangle tile = GetTileRect(i);
            DrawMenuTile(batch, tile, menuItems[i], menuDescriptions[i], selected, hovered);
        }

        DrawFooterHints(batch);
        DrawVersionLabel(batch, uiFont);
    }

    /// <summary>
    /// Computes the rectangle for one menu tile.
    /// </summary>
    private Rectangle GetTileRect(int index)
    {
        // The same layout routine backs drawing, hit-testing and navigation, so all three place
        // the tiles identically.
        GetTileLayout(out int columns, out int tileSize, out int gap, out int startX, out int startY);

        int itemCount = menuItems.Length;
        // With 5 items and 3 columns there are 2 rows. With 2 columns there are 3.
        int rowCount = (int)MathF.Ceiling(itemCount / (float)columns);
        int lastRowIndex = rowCount - 1;

        // If pairwise layout leaves one tile alone, stretch it across the full row.
        if ((itemCount % columns) == 1 && index == itemCount - 1 && rowCount > 1)
        {
            // The stretched tile spans the whole grid width, which is 2 tiles plus 1 gap when
            // there are 2 columns. It keeps the normal tile height.
            int packedWidth = (columns * tileSize) + ((columns - 1) * gap);
            int stretchY = startY + (lastRowIndex * (tileSize + gap));
            return new Rectangle(startX, stretchY, packedWidth, tileSize);
        }

        // Row-major placement. At 1366x768 (3 columns, tile 220, gap 18, start 335,155), index 4
        // is row 1, column 1, giving the rectangle (573, 393, 220, 220).
        int column = index % columns;
        int row = index / columns;
        int x = startX + column * (tileSize + gap);
        int y = startY + row * (tileSize + gap);
        return new Rectangle(x, y, tileSize, tileSize);
    }

    /// <summary>
    /// Computes centered tile grid spacing/sizing for the current screen.
    /// </summary>
    private void GetTileLayout(out int columns, out int tileSize, out int gap, out int startX, out int startY)
    {
        // At 1366x768 this gives round(18 * 1.0) = 18, which is inside 10..28.
        gap = Math.Clamp((int)MathF.Round(TileBaseGap * UiScale), 10, 28);

        // Reserves 120 px horizontally and 140 px vertically, presumably for margins, the header
        // and the footer. Max(1, ...) keeps later divisions positive.
        int usableWidth = Math.Max(1, GameApp.ScreenWidth - 120);
        int usableHeight = Math.Max(1, GameApp.ScreenHeight - 140);
        // Same ratio as UiScale but with a wider clamp (0.7..1.3), so tiles can grow more than the
        // text does.
        float layoutScale = Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.7f, 1.3f);
        int minTileSize = Math.Clamp((int)MathF.Round(TileMinSize * layoutScale), 90, 180);
        // The maximum is kept at least 30 px above the minimum. At scale 1.0 the minimum is 110
        // and the maximum 220.
        int maxTileSize = Math.Clamp((int)MathF.Round(TileMaxSize * layoutScale), minTileSize + 30, 320);

        // Counts how many minimum-size tiles fit across the usable width, capped at 3. At
        // 1366x768, (1246 + 18) / 128 = 9, which clamps to 3.
        int maxColumnsByWidth = Math.Clamp((usableWidth + gap) / Math.Max(1, minTileSize + gap), 1, 3);
        // Never more columns than items, and at least 1.
        columns = Math.Clamp(Math.Min(menuItems.Length, maxColumnsByWidth), 1, 3);
        int rows = (int)MathF.Ceiling(menuItems.Length / (float)columns);

        // Largest tile that fits each axis. At 1366x768 this gives (1246 - 36) / 3 ≈ 403 and (628
        // - 18) / 2 = 305, so 305 is used and then clamped down to the maximum of 220.
        float maxByWidth = (usableWidth - (gap * (columns - 1))) / (float)columns;
        float maxByHeight = (usableHeight - (gap * (rows - 1))) / (float)rows;
        // The min/max clamp wins over fitting, so on small screens the grid can overflow the
        // usable area rather than shrink tiles below the minimum.
        tileSize = Math.Clamp((int)MathF.Floor(MathF.Min(maxByWidth, maxByHeight)), minTileSize, maxTileSize);

        int packedWidth = (columns * tileSize) + ((columns - 1) * gap);
        int packedHeight = (rows * tileSize) + ((rows - 1) * gap);
        // Centers the packed grid. At 1366x768 the grid is 696x458, so startX = 335 and startY =
        // 155.
        startX = (int)MathF.Round((GameApp.ScreenWidth - packedWidth) * 0.5f);
        startY = (int)MathF.Round((GameApp.ScreenHeight - packedHeight) * 0.5f);
        // Keeps at least a 20 px margin from the left and top edges. When the grid is wider or
        // taller than the screen allows, Max pins it at 20.
        startX = Math.Clamp(startX, 20, Math.Max(20, GameApp.ScreenWidth - packedWidth - 20));
        startY = Math.Clamp(startY, 20, Math.Max(20, GameApp.ScreenHeight - packedHeight - 20));
    }

    /// <summary>
    /// Computes vertical center alignment for the centered title block.
    /// </summary>
    private void GetTitleLayout(out float centerX, out float titleY, out float titleHeight)
    {
        // Produces a centered layout for a title whose letters are stacked vertically.
        centerX = GameApp.ScreenWidth * 0.5f;
        // 64 px at scale 1.0, clamped to 40..64.
        int titleFontSize = Math.Clamp((int)MathF.Round(64f * UiScale), 40, 64);
        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont!;
        // The height of "A" serves as the per-letter height. Max(1, ...) avoids a zero height from
        // an empty measurement.
        float glyphHeight = Math.Max(1f, titleFont.MeasureString("A", (uint)titleFontSize).Y);
        // The gap is 12% of the font size with a 6 px floor, so 7.68 px at size 64.
        float letterGap = MathF.Max(6f, titleFontSize * 0.12f);
        // Six letters and five gaps: at size 64 this is 6 * glyphHeight + 5 * 7.68.
        titleHeight = ("ABSORB".Length * glyphHeight) + (("ABSORB".Length - 1) * letterGap);
        // Centers the column vertically, but never places it above y = 20.
        titleY = MathF.Max(20f, (GameApp.ScreenHeight - titleHeight) * 0.5f);
    }

    /// <summary>
    /// Handles menu hover + directional navigation + mouse/controller activation.
    /// </summary>
    private bool UpdateMenuSelection()
    {
        // Recorded so the navigate sound plays once for any change this frame, whether from the
        // keys, the stick or the mouse.
        int previousIndex = selectedIndex;
        int verticalStep = GetVerticalNavigationStep();
        int horizontalStep = GetHorizontalNavigationStep();

        // D-pad or left stick navigation
        if (verticalStep != 0 || horizontalStep != 0)
        {
            // Both axes can apply in the same frame. MoveSelectionGrid handles them together.
            selectedIndex = MoveSelectionGrid(selectedIndex, horizontalStep, verticalStep);
            hoveredIndex = -1;
        }

        // Mouse hover: a cursor that moves onto a tile selects it, a resting one leaves the selection alone
        hoveredIndex = -1;
        // Hover is resolved after keyboard or stick movement. A moving cursor over a tile
        // therefore overrides a directional step in the same frame.
        Vector2 mouse = GameApp.MousePosition();
        // Exact float comparison: any change in the reported position counts as movement.
        bool mouseMoved = mouse.X != lastMousePosition.X || mouse.Y != lastMousePosition.Y;
        lastMousePosition = mouse;
        for (int i = 0; i < menuItems.Length; i++)
        {
            Rectangle tileRect = GetTileRect(i);
            if (Contains(tileRect, mouse))
            {
                hoveredIndex = i;
                // A stationary cursor resting on a tile only marks it as hovered. This stops the
                // mouse from undoing keyboard navigation.
                selectedIndex = mouseMoved ? i : selectedIndex;
                break;
            }
        }

        // Mouse click
        if (GameApp.MouseClickedLeft() && hoveredIndex >= 0)
        {
            // A click selects the tile under the cursor before activating it, even if the cursor
            // had not moved onto it. Returning true makes Update skip the rest of the frame.
            selectedIndex = hoveredIndex;
            ActivateSelected();
            return true;
        }

        // No sound plays when a step lands back on the same index, such as a clamped move at the
        // grid edge.
        if (selectedIndex != previousIndex)
        {
            GameApp.PlayUiNavigateSound();
        }

        return false;
    }

    /// <summary>
    /// Returns a signed step, or 0 for no step. Edge detection is left to GameApp through the
    /// previous-value fields.
    /// </summary>
    private int GetVerticalNavigationStep()
    {
        return GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
    }

    private int GetHorizontalNavigationStep()
    {
        return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
    }

    /// <summary>
    /// Moves one cell in a grid that wraps around, using the live column count. With 3 columns and
    /// 5 items, moving down from index 2 lands on the empty cell 5, which is pulled back to index
    /// 4.
    /// </summary>
    private int MoveSelectionGrid(int current, int dx, int dy)
    {
        GetTileLayout(out int columns, out _, out _, out _, out _);
        // GetTileLayout clamps columns to at least 1, so this only protects against a layout
        // change.
        if (columns <= 0)
        {
            return current;
        }

        int itemCount = menuItems.Length;
        // Uses the same row count as GetTileRect, so a stretched last tile is treated as occupying
        // column 0 of its row.
        int rowCount = (int)MathF.Ceiling(itemCount / (float)columns);
        int col = current % columns;
        int row = current / columns;

        if (dx != 0)
        {
            // Adding columns before the modulo keeps the result non-negative for dx = -1. Moving
            // left from column 0 wraps to the last column.
            col = (col + dx + columns) % columns;
        }

        if (dy != 0)
        {
            // Moving up from row 0 wraps to the last row, and moving down from the last row wraps
            // to row 0.
            row = (row + dy + rowCount) % rowCount;
        }

        int next = row * columns + col;
        // A cell past the end of a partial last row is clamped to the last item. From index 4 with
        // 3 columns, dx = +1 targets cell 5 and then falls back to 4.
        if (next >= itemCount)
        {
            next = Math.Min(itemCount - 1, row * columns + (columns - 1));
        }

        if (next < 0)
        {
            next = current;
        }

        return next;
    }

    /// <summary>
    /// Executes currently highlighted menu option.
    /// </summary>
    private void ActivateSelected()
    {
        // The confirm sound plays for every choice, including Exit.
        GameApp.PlayUiConfirmSound();
        // The case numbers must match the order of menuItems.
        switch (selectedIndex)
        {
            case 0: // Singleplayer
                LaunchGameMode(NameEntryPopupScene.TargetMode.SingleplayerSetup);
                break;
            case 1: // Multiplayer
                LaunchGameMode(NameEntryPopupScene.TargetMode.Multiplayer);
                break;
            case 2: // Options
                // Skips the call while an options popup from this screen is still open. The
                // onClosed callback resets the flag.
                if (!optionsPopupOpen)
                {
                    optionsPopupOpen = true;
                    GameApp.ShowPopup(new OptionsScreen(GameApp, onClosed: () => optionsPopupOpen = false));
                }
                break;
            case 3: // Credits
                ShowCreditsNotification();
                break;
            case 4: // Back / Exit
                Environment.Exit(0);
                break;
        }
    }

    /// <summary>
    /// Routes both singleplayer modes through name entry or mode selection. Any other mode switches
    /// straight to the multiplayer menu.
    /// </summary>
    private void LaunchGameMode(NameEntryPopupScene.TargetMode mode)
    {
        bool singlePlayerFlow = mode == NameEntryPopupScene.TargetMode.Singleplayer
            || mode == NameEntryPopupScene.TargetMode.SingleplayerSetup;

        // Singleplayer needs a saved name first. The requested mode is passed on to the name
        // popup.
        if (singlePlayerFlow && !GameApp.HasSavedPlayerName)
        {
            OpenNamePopup(mode);
            return;
        }

        // Once a name exists, singleplayer continues through the mode-choice popup instead of
        // starting a game directly.
        if (singlePlayerFlow)
        {
            OpenSinglePlayerModePopup();
            return;
        }

        // Multiplayer is reached through a scene change, not a popup.
        GameApp.ChangeScene(new MultiplayerMenuScreen(GameApp));
    }

    /// <summary>
    /// Opens name entry at most once. namePopupOpen stays set until the popup's onClosed callback
    /// runs.
    /// </summary>
    private void OpenNamePopup(NameEntryPopupScene.TargetMode mode)
    {
        if (namePopupOpen)
        {
            return;
        }

        namePopupOpen = true;
        GameApp.ShowPopup(new NameEntryPopupScene(
            GameApp,
            mode,
            onClosed: () => namePopupOpen = false));
    }

    /// <summary>
    /// Preselects the stored singleplayer mode. Choosing a mode saves it (the second argument is
    /// true) and then replaces this scene with the game screen.
    /// </summary>
    private void OpenSinglePlayerModePopup()
    {
        GameApp.ShowPopup(new SinglePlayerModePopupScene(
            GameApp,
            GameApp.GetSinglePlayerGameMode(),
            (mode) =>
            {
                // Runs before the scene change, so the game screen is created after the choice has
                // been stored.
                GameApp.SetSinglePlayerGameMode(mode, true);
                GameApp.ChangeScene(new SinglePlayerScreen(GameApp, mode));
            }));
    }

    /// <summary>
    /// Shows the credits notification popup.
    /// </summary>
    private void ShowCreditsNotification()
    {
        // Stage 1: show the credits popup through the shared notification system.
        NotificationMessage creditsPopup = new()
        {
            Title = "Credits",
            Message = "\n## Composer\n- Music/Songs (url=https://composer.example/, text=Pixabay)\n--\n## Contributor\n- Teams vs Team gamemode (url=https://contributor.example/, text=Discord)\n--\nThis game is heavily inspired by the Agar.io game. So thanks to the Agar.io team, for making a brilient cell game.",
            Icon = NotificationIconType.Info,
            Anchor = NotificationAnchor.Center,
            Animation = NotificationAnimationStyle.Fade,
            AutoDismiss = false,
            UseMarkdown = true,
            Width = 760,
            MinHeight = 210,
            MaxHeight = 420
        };

        // Stage 2: close the popup when the user hits close or presses back.
        creditsPopup.AddButton("Close", (_) =>
        {

        }, closeAfterClick: true);

        // Stage 3: display the popup in the menu.
        GameApp.Notifications.Show(creditsPopup);
    }

    /// <summary>
    /// Opens account login/profile popup depending on login state.
    /// </summary>
    private void OpenAccountPopup()
    {
        // The flag is cleared by the popup's callback, which ignores both of its arguments.
        if (accountPopupOpen)
        {
            return;
        }

        // Offline users who are not logged in get a warning instead. A logged-in user can still
        // open the profile while offline, which matches when the footer shows the account hint.
        if (!GameApp.HasInternetConnection && !GameApp.IsAccountLoggedIn)
        {
            GameApp.NotifyWarning("No Internet", "Login/Register is unavailable while offline.");
            return;
        }

        accountPopupOpen = true;
        // Login state decides which popup opens: the profile popup when logged in, the sign-in
        // popup otherwise.
        if (GameApp.IsAccountLoggedIn)
        {
            GameApp.ShowPopup(new AccountProfilePopupScene(GameApp, (_, _) => accountPopupOpen = false));
        }
        else
        {
            GameApp.ShowPopup(new AccountAuthPopupScene(GameApp, (_, _) => accountPopupOpen = false));
        }
    }

    /// <summary>
    /// Draws one tile: a tinted rounded rectangle, an icon, and a label with its description, each
    /// shrunk to fit. Square tiles stack the icon above the text; a wide tile puts the icon at the
    /// left edge.
    /// </summary>
    private void DrawMenuTile(GraphicsDrawer batch, Rectangle rect, string label, string description, bool selected, bool hovered)
    {
        Color baseTile = GetCellButtonColor(label);
        Color fill = new(baseTile.R, baseTile.G, baseTile.B, 190);
        Color fillHover = new(baseTile.R, baseTile.G, baseTile.B, 224);
        // Selected tiles are the opaque base color lightened by 18 per channel. Hovered tiles use
        // alpha 224 lightened by 8. All others use alpha 190.
        Color bg = selected ? AdjustColor(baseTile, 18, 18, 18) : (hovered ? AdjustColor(fillHover, 8, 8, 8) : fill);
        // Only the stretched last tile passes this test, since every other tile is square.
        bool wideTile = rect.Width > rect.Height * 1.25f;
        // Selected border pulses and fades in/out instead of using a fixed color.
        bool solidSelectedBorder = selected && !wideTile;
        // Quick pulse (~2s cycle) to make the frame feel less like a static UI.
        float pulse = 0.5f + 0.5f * MathF.Sin(titleAnimTime * 3.2f);
        // The pulse runs from 0 to 1 with a period of 2π / 3.2 ≈ 1.96 s, so the alpha swings
        // between 255 and 0. At time 0 the pulse is 0.5 and the alpha is about 127.
        int borderAlpha = (int)Math.Clamp(255f * (1f - pulse), 0f, 255f);
        Color selectedBorder = new(242, 248, 255, borderAlpha);

        // The fill is always drawn. The pulsing outline is drawn on top only for selected square
        // tiles.
        batch.DrawRectangleRounded(rect, 10f, bg, filled: true, thickness: 1f);
        if (solidSelectedBorder)
        {
            batch.DrawRectangleRounded(rect, 10f, selectedBorder, false, 2.4f);
        }

        float padding = Math.Max(10f, 12f * UiScale);
        int iconSize = Math.Clamp((int)MathF.Round(32f * UiScale), 16, 32);
        Rectangle iconRect;
        float textStartX;
        float textStartY;
        int labelFontSize = Math.Clamp((int)MathF.Round(20f * UiScale), 14, 20);
        int descFontSize = Math.Clamp((int)MathF.Round(13f * UiScale), 10, 13);

        // Wide tile: the icon is centered vertically at the left padding, and the
        // label/description group is centered vertically beside it.
        if (wideTile)
        {
            iconRect = new Rectangle(
                rect.X + (int)MathF.Round(padding),
                rect.Y + (rect.Height - iconSize) / 2,
                iconSize,
                iconSize);
            textStartX = iconRect.Right + MathF.Max(14f, 16f * UiScale);
            float groupHeight = labelFontSize + descFontSize + 4f;
            textStartY = rect.Y + (rect.Height - groupHeight) * 0.5f;
        }
        else
        {
            // Square tile: the icon is centered in the top 64% of the tile. For a 220 px tile that
            // area is round(140.8) = 141 px tall.
            int iconArea = (int)MathF.Round(rect.Height * 0.64f);
            Rectangle iconContainer = new(rect.X, rect.Y, rect.Width, iconArea);
            iconRect = new Rectangle(
                iconContainer.X + (iconContainer.Width - iconSize) / 2,
                iconContainer.Y + (iconContainer.Height - iconSize) / 2,
                iconSize,
                iconSize);
            textStartX = rect.X + padding;
            // Text is anchored to the bottom. At scale 1.0 this is bottom - 12 - 20 - 13 - 4, so
            // the label starts 49 px above the bottom edge.
            textStartY = rect.Bottom - padding - labelFontSize - descFontSize - 4f;
        }

        // Selected or hovered tiles get the brighter icon fill.
        DrawMenuIcon(batch, iconRect, label, active: selected || hovered);

        Font? uiFont = GameApp.UiFont;
        if (uiFont is not null)
        {
            Font textFont = uiFont;
            Font descFont = uiFont;
            // Both strings share one width limit. For wide tiles that limit is whatever remains to
            // the right of the text start.
            float labelMaxWidth = wideTile ? rect.Right - textStartX - padding : (rect.Width - (padding * 2f));
            string fittedLabel = FitTextByWidth(textFont, label, labelFontSize, labelMaxWidth);
            string fittedDescription = FitTextByWidth(descFont, description, descFontSize, labelMaxWidth);
            Color titleColor = new(245, 250, 255, 255);
            Color descColor = new(220, 232, 246, 255);
            // A faint copy offset by 1 px acts as a drop shadow under the label.
            batch.DrawString(fittedLabel, textFont, labelFontSize, new Vector2(textStartX + 1f, textStartY + 1f), new Color(8, 12, 20, 28));
            batch.DrawString(fittedLabel, textFont, labelFontSize, new Vector2(textStartX, textStartY), titleColor);
            batch.DrawString(fittedDescription, descFont, descFontSize, new Vector2(textStartX, textStartY + labelFontSize + 2f), descColor);
        }
    }

    /// <summary>
    /// Shifts each RGB channel and clamps it to 0..255. Alpha is left unchanged.
    /// </summary>
    private static Color AdjustColor(Color color, int dr, int dg, int db)
    {
        return new Color(
            Math.Clamp(color.R + dr, 0, 255),
            Math.Clamp(color.G + dg, 0, 255),
            Math.Clamp(color.B + db, 0, 255),
            color.A);
    }

    /// <summary>
    /// Shortens text until it fits maxWidth, adding "..." when anything is cut. Null or whitespace
    /// text, or a width of 12 px or less, gives an empty string.
    /// </summary>
    private static string FitTextByWidth(Font font, string text, int size, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Below 12 px even the ellipsis is treated as not fitting.
        if (maxWidth <= 12f)
        {
            return string.Empty;
        }

        if (font.MeasureString(text, (uint)size).X <= maxWidth)
        {
            return text;
        }

        // Drops one character at a time and re-measures with "..." appended, so a long string
        // costs one measurement per removed character.
        string candidate = text;
        while (candidate.Length > 1)
        {
            // If nothing fits, the loop ends with one character left and the method returns a bare
            // "...".
            candidate = candidate[..^1];
            string ellipsis = candidate + "...";
            if (font.MeasureString(ellipsis, (uint)size).X <= maxWidth)
            {
                return ellipsis;
            }
        }

        return "...";
    }

    /// <summary>
    /// Draws four faint radial spokes and a soft highlight disc inside a circle of the given
    /// radius. Radii of 2 px or less draw nothing.
    /// </summary>
    private static void DrawButtonCellTexture(GraphicsDrawer batch, Vector2 center, float radius, Color baseColor, bool active, string label)
    {
        if (radius <= 2f)
        {
            return;
        }

        int spokes = 4;
        // string.GetHashCode is randomized per process on modern .NET, so the jitter pattern can
        // differ between runs.
        int seed = Math.Abs(label.GetHashCode());
        float alphaScale = active ? 1.0f : 0.78f;

        for (int spoke = 0; spoke < spokes; spoke++)
        {
            float angle = ((float)spoke / spokes) * MathF.PI * 2f;
            // Each spoke reads three bits of the hash, giving a value of -3..4 that scales to
            // -0.24..0.32 radians around the base angles of 0°, 90°, 180° and 270°.
            float jitter = (((seed >> (spoke * 3)) & 7) - 3) * 0.08f;
            float a = angle + jitter;
            Vector2 direction = new(MathF.Cos(a), MathF.Sin(a));
            Vector2 start = center + (direction * (radius * 0.2f));
            Vector2 end = center + (direction * (radius * 0.86f));
            // A wider, near-white line is drawn first, then a thinner line tinted with the base
            // color over it. Inactive cells draw both at 78% alpha.
            batch.DrawLine(start, end, new Color(250, 254, 255, (int)(20f * alphaScale)), Math.Max(0.8f, radius * 0.06f));
            batch.DrawLine(start, end, new Color(baseColor.R, baseColor.G, baseColor.B, (int)(32f * alphaScale)), Math.Max(0.6f, radius * 0.04f));
        }

        // The highlight disc is offset toward the lower right of center and has about half the
        // radius.
        batch.DrawCircle(center + new Vector2(radius * 0.12f, radius * 0.08f), radius * 0.52f, new Color(255, 255, 255, (int)(14f * alphaScale)), filled: true);
    }

    /// <summary>
    /// Chooses the tile color by a case-insensitive label match. Any label that is not one of the
    /// first four gets the red tint used for Exit.
    /// </summary>
    private static Color GetCellButtonColor(string label)
    {
        if (label.Equals("Singleplayer", StringComparison.OrdinalIgnoreCase))
        {
            return new Color(90, 170, 115, 255);
        }

        if (label.Equals("Multiplayer", StringComparison.OrdinalIgnoreCase))
        {
            return new Color(83, 140, 194, 255);
        }

        if (label.Equals("Options", StringComparison.OrdinalIgnoreCase))
        {
            return new Color(116, 128, 160, 255);
        }

        if (label.Equals("Credits", StringComparison.OrdinalIgnoreCase))
        {
            return new Color(130, 113, 172, 255);
        }

        return new Color(182, 98, 103, 255);
    }

    /// <summary>
    /// Draws a vector icon selected by label. Each shape is laid out on a small grid multiplied by
    /// s.
    /// </summary>
    private static void DrawMenuIcon(GraphicsDrawer batch, Rectangle rect, string label, bool active)
    {
        Color icon = active ? new Color(252, 246, 228, 255) : new Color(244, 236, 214, 255);
        Color outline = new(73, 43, 28, 255);
        Vector2 center = new(rect.X + rect.Width * 0.5f, rect.Y + rect.Height * 0.5f);
        // Scales the shapes to a 26 px design size with a floor of 0.85. A 32 px icon rect gives s
        // ≈ 1.23.
        float s = MathF.Max(0.85f, Math.Min(rect.Width, rect.Height) / 26f);

        if (label.Equals("Singleplayer", StringComparison.OrdinalIgnoreCase))
        {
            // Play triangle.
            Vector2[] tri =
            [
                new Vector2(center.X - 7 * s, center.Y - 10 * s),
                new Vector2(center.X - 7 * s, center.Y + 10 * s),
                new Vector2(center.X + 10 * s, center.Y)
            ];
            // The fill is drawn first and the outline second, so the outline stays visible on top.
            batch.DrawPolygon(tri, icon, true, 1f);
            batch.DrawPolygon(tri, outline, false, 1.7f * s);
            return;
        }

        if (label.Equals("Multiplayer", StringComparison.OrdinalIgnoreCase))
        {
            // Nodes cluster.
            batch.DrawCircle(new Vector2(center.X - 9 * s, center.Y + 1 * s), 4 * s, icon, true);
            batch.DrawCircle(new Vector2(center.X + 9 * s, center.Y + 1 * s), 4 * s, icon, true);
            batch.DrawCircle(new Vector2(center.X, center.Y - 4 * s), 4 * s, icon, true);
            // All three fills are drawn before any outline, so overlapping discs do not cover each
            // other's outlines.
            batch.DrawCircle(new Vector2(center.X - 9 * s, center.Y + 1 * s), 4 * s, outline, false, 1.2f * s);
            batch.DrawCircle(new Vector2(center.X + 9 * s, center.Y + 1 * s), 4 * s, outline, false, 1.2f * s);
            batch.DrawCircle(new Vector2(center.X, center.Y - 4 * s), 4 * s, outline, false, 1.2f * s);
            return;
        }

        if (label.Equals("Options", StringComparison.OrdinalIgnoreCase))
        {
            // Gear-like ring and spokes.
            batch.DrawCircle(center, 4 * s, icon, true);
            // Six spokes 60° apart, running from radius 6s to 10s, leave a gap around the 4s hub.
            for (int i = 0; i < 6; i++)
            {
                float t = i * (MathF.PI / 3f);
                Vector2 dir = new(MathF.Cos(t), MathF.Sin(t));
                batch.DrawLine(center + dir * (6f * s), center + dir * (10f * s), icon, 2f * s);
            }
            // The hub outline is drawn last so it sits on top of the filled hub.
            batch.DrawCircle(center, 4 * s, outline, false, 1.2f * s);
            return;
        }

        if (label.Equals("Credits", StringComparison.OrdinalIgnoreCase))
        {
            // Star-like burst.
            const int rays = 8;
            // Eight rays 45° apart, from radius 4s to 9s.
            for (int i = 0; i < rays; i++)
            {
                float t = i * (MathF.PI * 2f) / rays;
                Vector2 dir = new(MathF.Cos(t), MathF.Sin(t));
                batch.DrawLine(center + dir * (4 * s), center + dir * (9 * s), icon, 1.7f * s);
            }
            // The hub is drawn after the rays so it covers their inner ends.
            batch.DrawCircle(center, 4.8f * s, icon, true);
            batch.DrawCircle(center, 4.8f * s, outline, false, 1.2f * s);
            return;
        }

        // Exit: simple door arrow.
        batch.DrawLine(new Vector2(center.X - 8 * s, center.Y - 8 * s), new Vector2(center.X + 8 * s, center.Y + 8 * s), icon, 3f * s);
        // Two thick crossing diagonals form an X. The thinner outline strokes are then drawn along
        // the same diagonals on top.
        batch.DrawLine(new Vector2(center.X + 8 * s, center.Y - 8 * s), new Vector2(center.X - 8 * s, center.Y + 8 * s), icon, 3f * s);
        batch.DrawLine(new Vector2(center.X - 8 * s, center.Y - 8 * s), new Vector2(center.X + 8 * s, center.Y + 8 * s), outline, 1.2f * s);
        batch.DrawLine(new Vector2(center.X + 8 * s, center.Y - 8 * s), new Vector2(center.X - 8 * s, center.Y + 8 * s), outline, 1.2f * s);
    }

    /// <summary>
    /// Lays out a single row of input hints along the bottom edge. It shrinks the font until an
    /// estimate of the total row width fits the screen, then draws each hint at the x returned by
    /// the previous one.
    /// </summary>
    private void DrawFooterHints(GraphicsDrawer batch)
    {
        if (GameApp.UiFont is null)
        {
            return;
        }

        // The monospace font is preferred when it is present.
        Font? hintFont = GameApp.MonoFont ?? GameApp.UiFont;
        if (hintFont is null)
        {
            return;
        }

        int hintFontSize = Math.Clamp((int)MathF.Round(17f * UiScale), 10, 17);
        // Local estimate of one hint's width, using the same chip and spacing figures for every
        // hint. A controller chip is a fixed 24 px; a keyboard chip is the key text measured at
        // size 14 plus 20 px.
        float EstimateHintWidth(string keyText, ControllerButton? button, string description, int fontSize)
        {
            float chipWidth = GameApp.ControllerConnected && button != null
                ? 24f
                : MathF.Ceiling(Math.Max(1f, hintFont.MeasureString(keyText, 14).X) + 20f);
            float chipGap = GameApp.ControllerConnected && button != null ? 7f : 6f;
            float descWidth = Math.Max(1f, hintFont.MeasureString(description, (uint)fontSize).X);
            float hintGap = 8f;
            float spacing = 18f;
            return chipWidth + chipGap + descWidth + hintGap + spacing;
        }

        // Keep layout stable: all entries fit inside the fixed footer with auto-size fallback.
        float estimatedTotalWidth = 0f;
        string closeKey = GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiBack);
        // Falls back to B when no controller binding exists for back. Parentheses are removed from
        // the glyph text.
        ControllerButton? closeButton = GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiBack) ?? ControllerButton.B;
        string closeGlyph = closeButton != null ? AbsorbGame.ControllerGlyph(closeButton.Value).Replace("(", "").Replace(")", "") : "Menu";
        string accountKey = "L";
        string selectKey = "Enter";
        const ControllerButton accountButton = ControllerButton.Y;
        ControllerButton selectButton = ControllerButton.A;
        string accountLabel = GameApp.IsAccountLoggedIn ? "My Account" : "Login";
        // Shown under the same condition in which OpenAccountPopup opens a popup rather than
        // warning about being offline.
        bool showAccountHint = GameApp.IsAccountLoggedIn || GameApp.HasInternetConnection;

        float horizontalPadding = MathF.Max(10f, 14f * UiScale);
        float innerPadding = MathF.Max(8f, 10f * UiScale);
        float availableWidth = Math.Max(180f, GameApp.ScreenWidth - (horizontalPadding * 2f));

        // Reduces the size one step at a time, starting from the scaled size, and stops at the
        // first size that fits or at 10. If the starting size is already 10, the loop body never
        // runs.
        for (; hintFontSize > 10; hintFontSize--)
        {
            estimatedTotalWidth = 0f;
            if (GameApp.ControllerConnected)
            {
                estimatedTotalWidth += EstimateHintWidth("LS", ControllerButton.LStick, "Navigate", hintFontSize);
                estimatedTotalWidth += EstimateHintWidth("A", selectButton, "Select", hintFontSize);
                if (showAccountHint)
                {
                    estimatedTotalWidth += EstimateHintWidth("Y", accountButton, accountLabel, hintFontSize);
                }
                estimatedTotalWidth += EstimateHintWidth(closeGlyph, closeButton, "Back / Exit", hintFontSize);
            }
            else
            {
                estimatedTotalWidth += EstimateHintWidth(GameApp.GetPopupNavigationKeyboardHint(), null, "Navigate", hintFontSize);
                estimatedTotalWidth += EstimateHintWidth(selectKey, null, "Select", hintFontSize);
                if (showAccountHint)
                {
                    estimatedTotalWidth += EstimateHintWidth(accountKey, null, accountLabel, hintFontSize);
                }
                estimatedTotalWidth += EstimateHintWidth(closeKey, null, "Back / Exit", hintFontSize);
            }

            // Accepts the current size when the estimated row plus both inner paddings fits the
            // available width.
            if (estimatedTotalWidth + (innerPadding * 2f) <= availableWidth)
            {
                break;
            }
        }

        // At size 17 the footer is round(35 * 1.35) = 47 px, which is inside 36..52.
        int footerHeight = Math.Clamp((int)MathF.Round((hintFontSize + 18f) * 1.35f), 36, 52);
        int footerX = (int)MathF.Round(horizontalPadding);
        int footerY = GameApp.ScreenHeight - footerHeight - (int)MathF.Round(MathF.Max(8f, 10f * UiScale));

        // The hint row is vertically centered in the footer band using a 22 px minimum line
        // height.
        float hintYCenter = MathF.Max(22f, hintFontSize + 6f);
        float y = footerY + (footerHeight - hintYCenter) * 0.5f;
        float x = footerX + innerPadding;

        if (GameApp.ControllerConnected)
        {
            // Each call returns the x where the next hint begins, which chains the hints left to
            // right. A connected controller switches the whole row to controller glyphs.
            x = GameApp.DrawInputHint(batch, hintFont, x, y, "LS", ControllerButton.LStick, "Navigate", new Color(255, 255, 255, 255), hintFontSize);
            x = GameApp.DrawInputHint(batch, hintFont, x, y, "A", selectButton, "Select", new Color(255, 255, 255, 255), hintFontSize);
            if (showAccountHint)
            {
                x = GameApp.DrawInputHint(batch, hintFont, x, y, "Y", accountButton, accountLabel, new Color(255, 255, 255, 255), hintFontSize);
            }
            GameApp.DrawInputHint(batch, hintFont, x, y, closeGlyph, closeButton, "Back Exit", new Color(255, 255, 255, 255), hintFontSize);
            return;
        }

        // Keyboard hints use the bound key labels, except Select and Account, which are the fixed
        // strings "Enter" and "L".
        x = GameApp.DrawInputHint(batch, hintFont, x, y, GameApp.GetPopupNavigationKeyboardHint(), null, "Navigate", new Color(255, 255, 255, 255), hintFontSize);
        x = GameApp.DrawInputHint(batch, hintFont, x, y, selectKey, null, "Select", new Color(255, 255, 255, 255), hintFontSize);
        if (showAccountHint)
        {
            x = GameApp.DrawInputHint(batch, hintFont, x, y, accountKey, null, accountLabel, new Color(255, 255, 255, 255), hintFontSize);
        }
        GameApp.DrawInputHint(batch, hintFont, x, y, closeKey, null, "Back Exit", new Color(255, 255, 255, 255), hintFontSize);
    }

    /// <summary>
    /// With a controller connected only Y opens the account popup, and the L key is ignored.
    /// Without one, the raw L key is read rather than a rebindable action.
    /// </summary>
    private bool IsAccountShortcutPressed()
    {
        if (GameApp.ControllerConnected)
        {
            // Reads the controller's Y button for the account shortcut.
            return GameApp.ControllerPressed(ControllerButton.Y);
        }

        return GameApp.RawKeyPressed(SFML.Game.Framework.Input.Devices.Keys.L);
    }

    /// <summary>
    /// Determines whether a screen-space point lies inside a rectangle.
    /// </summary>
    private static bool Contains(Rectangle rect, Vector2 point)
    {
        // Edges are inclusive on all four sides. Tiles are separated by gaps, so the first match
        // found is the only one.
        return point.X >= rect.X
            && point.X <= rect.X + rect.Width
            && point.Y >= rect.Y
            && point.Y <= rect.Y + rect.Height;
    }

    /// <summary>
    /// Darkens the full viewport with two translucent fills drawn on top of whatever backdrop the
    /// host provides.
    /// </summary>
    private void DrawMenuBackdrop(GraphicsDrawer batch)
    {
        // Menu uses the shared dimmer/dim pass handled by the game scene manager.
        Rectangle viewportRect = new(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight);
        // This fill and the next cover the same viewport rectangle, so their alphas stack.
        batch.DrawRectangle(viewportRect, new Color(8, 12, 18, 42));
        batch.DrawRectangle(new Rectangle(0, 0, viewportRect.Width, viewportRect.Height), new Color(7, 10, 15, 16));
    }

    /// <summary>
    /// Draws the game name small in the top-left corner at (10, 10). It prefers the HUD font, then
    /// the title font, then the UI font.
    /// </summary>
    private void DrawMenuHeader(GraphicsDrawer batch, Font uiFont)
    {
        string titleText = "ABSORB";
        int fontSize = Math.Clamp((int)MathF.Round(20f * UiScale), 13, 20);
        float x = 10f;
        float y = 10f;
        Font titleFont = GameApp.HudFont ?? GameApp.TitleFont ?? uiFont;
        DrawWhiteTextWithBlurShadow(batch, titleFont, titleText, fontSize, new Vector2(x, y));
    }

    /// <summary>
    /// Draws three nested rounded rectangles whose alpha grows with strength. Strength is clamped
    /// to 0..1, and the outer rings extend 3 px and 1 px beyond rect.
    /// </summary>
    private static void DrawLensBlurPlate(GraphicsDrawer batch, Rectangle rect, float strength)
    {
        strength = Math.Clamp(strength, 0f, 1f);
        Rectangle outer = new(rect.X - 3, rect.Y - 3, rect.Width + 6, rect.Height + 6);
        Rectangle inner = new(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2);
        batch.DrawRectangleRounded(outer, 12f, new Color(220, 230, 245, (int)(20f + 34f * strength)), filled: true);
        batch.DrawRectangleRounded(inner, 11f, new Color(200, 214, 234, (int)(16f + 30f * strength)), filled: true);
        batch.DrawRectangleRounded(rect, 10f, new Color(188, 203, 224, (int)(22f + 44f * strength)), filled: true);
    }

    /// <summary>
    /// Right-aligns the version text in the bottom-right corner by measuring its width. At scale
    /// 1.0 there is a 16 px margin on the right and 14 px below the text.
    /// </summary>
    private void DrawVersionLabel(GraphicsDrawer batch, Font uiFont)
    {
        string versionLabel = $"v{AbsorbRuntimeVersion.CurrentVersion}";
        int labelFontSize = Math.Clamp((int)MathF.Round(16f * UiScale), 11, 16);
        float labelWidth = Math.Max(1f, uiFont.MeasureString(versionLabel, (uint)labelFontSize).X);
        float labelX = GameApp.ScreenWidth - labelWidth - MathF.Max(12f, 16f * UiScale);
        float labelY = GameApp.ScreenHeight - labelFontSize - MathF.Max(10f, 14f * UiScale);
        DrawWhiteTextWithBlurShadow(batch, uiFont, versionLabel, labelFontSize, new Vector2(labelX, labelY));
    }

    /// <summary>
    /// Draws white text with an optional soft shadow. When entity shadows are enabled, very faint
    /// black copies are placed on three rings around the text, and their overlap builds up a blur.
    /// </summary>
    private void DrawWhiteTextWithBlurShadow(GraphicsDrawer batch, Font font, string text, int size, Vector2 position)
    {
        // Blurred shadow pass (approx: layered offsets + alpha fade).
        if (GameApp.ConfiguredEntityShadows)
        {
            // The rings have radii of 9.6, 12.4 and 15.2 px, with 18, 24 and 28 copies at alphas
            // of 3, 2 and 1. That adds 70 extra draw calls per string.
            for (int i = 0; i < 18; i++)
            {
                float t = (float)i / 18;
                float angle = t * MathF.PI * 2f;
                Vector2 offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 9.6f;
                batch.DrawString(text, font, size, position + offset, new Color(0, 0, 0, 3));
            }

            for (int i = 0; i < 24; i++)
            {
                float t = (float)i / 24;
                float angle = t * MathF.PI * 2f;
                Vector2 offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 12.4f;
                batch.DrawString(text, font, size, position + offset, new Color(0, 0, 0, 2));
            }

            for (int i = 0; i < 28; i++)
            {
                float t = (float)i / 28;
                float angle = t * MathF.PI * 2f;
                Vector2 offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 15.2f;
                batch.DrawString(text, font, size, position + offset, new Color(0, 0, 0, 1));
            }
        }

        // Small lift for separation.
        batch.DrawString(text, font, size, position + new Vector2(0f, 0.6f), new Color(206, 222, 244, 255));

        // Foreground pass.
        batch.DrawString(text, font, size, position + new Vector2(0f, -0.35f), Color.White);
    }
}
