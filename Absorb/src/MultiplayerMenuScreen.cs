/*
 * Shows a centered column of six colored menu tiles and turns the chosen one into a popup, a scene
 * change or a quick play search. Update handles input first, then draws nothing; Draw and the
 * mouse hit test both use GetTileRect, so what is drawn and what is clickable stay aligned. Each
 * popup gets a callback that clears popupOpen, and menu input is ignored until it runs. Quick play
 * runs as a task started from the mode popup's callback; each Update polls it and either switches
 * to the screen it found or warns that nothing was found.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;

namespace Absorb;

/// <summary>
/// Multiplayer landing screen: server browser, quick play, store, leaderboard and daily reward.
/// </summary>
internal sealed class MultiplayerMenuScreen : AbsorbScene
{
    /// <summary>
    /// Scale against a 1366x768 reference, using the tighter axis, limited to 0.72..1.10: 1920x1080
    /// gives about 1.405, clamped to 1.10; 1024x600 gives 0.75.
    /// </summary>
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.10f);
    public override bool NeedsBlurBackdrop => true;

    /// <summary>
    /// Indices in this array, menuDescriptions, GetTileColor and the switch in Activate must line
    /// up; index 1 is quick play and the last is Back.
    /// </summary>
    private readonly string[] menuItems = ["Server Browser", "Quick Play", "Store", "Leaderboard", "Daily Reward", "Back"];
    private readonly string[] menuDescriptions = ["Browse, host or join servers", "Join the first open server of a mode", "Skins and power-ups", "Top players by stats", "Claim your daily coins", "Return to the main menu"];
    private int selectedIndex;
    private Vector2 lastMousePosition;
    /// <summary>
    /// This and previousPovY are kept between frames and passed by reference to
    /// GetUiVerticalNavigationStep.
    /// </summary>
    private float previousStickY;
    private float previousPovY;
    private float animTime;
    /// <summary>
    /// Set when a popup is opened and cleared by that popup's onClosed callback.
    /// </summary>
    private bool popupOpen;
    /// <summary>
    /// Last filter chosen for quick play, handed back to the mode popup as its starting choice.
    /// </summary>
    private string quickPlayFilter = "any";
    /// <summary>
    /// Non-null from the start of a search until Update consumes the finished task.
    /// </summary>
    private Task<MultiplayerScreen?>? quickPlaySearch;

    public MultiplayerMenuScreen(AbsorbGame game)
        : base(game, "MultiplayerMenu")
    {
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        animTime += ClampDt(frameTime);
        // Polled before the focus check so a finished search is handled even while a popup is
        // open; a faulted or canceled task counts as no server found.
        if (quickPlaySearch is { IsCompleted: true })
        {
            MultiplayerScreen? found = quickPlaySearch.IsCompletedSuccessfully ? quickPlaySearch.Result : null;
            // Cleared before acting so each result is handled once and a new search can start.
            quickPlaySearch = null;
            if (found != null)
            {
                GameApp.ChangeScene(found);
                return;
            }

            GameApp.NotifyWarning("Quick Play", "No compatible server was found for this mode.");
        }

        if (otherScreenHasFocus || popupOpen)
        {
            return;
        }

        int step = GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
        if (step != 0)
        {
            // Wraps around: with six items, index 0 and step -1 gives (0 - 1 + 6) % 6 = 5.
            selectedIndex = (selectedIndex + step + menuItems.Length) % menuItems.Length;
            GameApp.PlayUiNavigateSound();
        }

        Vector2 mouse = GameApp.MousePosition();
        bool mouseMoved = mouse.X != lastMousePosition.X || mouse.Y != lastMousePosition.Y;
        lastMousePosition = mouse;
        for (int i = 0; i < menuItems.Length; i++)
        {
            Rectangle tile = GetTileRect(i);
            if (mouse.X >= tile.X && mouse.X <= tile.Right && mouse.Y >= tile.Y && mouse.Y <= tile.Bottom)
            {
                // Hovering changes the selection only when the mouse has moved, so a resting
                // cursor does not undo stick or keyboard navigation; a click still activates the
                // tile under the cursor.
                selectedIndex = mouseMoved ? i : selectedIndex;
                if (GameApp.MouseClickedLeft())
                {
                    Activate(i);
                    return;
                }
            }
        }

        if (GameApp.UiConfirmPressed())
        {
            Activate(selectedIndex);
            return;
        }

        if (GameApp.UiBackPressed())
        {
            GameApp.PlayUiBackSound();
            GameApp.ChangeScene(new MenuScreen(GameApp));
        }
    }

    private void Activate(int index)
    {
        GameApp.PlayUiConfirmSound();
        // One shared callback; every popup case below passes it so closing any popup re-enables
        // this menu.
        Action onClosed = () => popupOpen = false;
        switch (index)
        {
            case 0:
                popupOpen = true;
                GameApp.ShowPopup(new MultiplayerHubScreen(GameApp, onClosed));
                break;
            case 1:
                // While a search is pending the tile reads "Searching..." and pressing it again
                // does nothing.
                if (quickPlaySearch != null)
                {
                    return;
                }

                popupOpen = true;
                GameApp.ShowPopup(new QuickPlayModePopupScene(GameApp, quickPlayFilter, StartQuickPlay, onClosed));
                break;
            case 2:
                popupOpen = true;
                GameApp.ShowPopup(new SkinStorePopupScene(GameApp, onClosed));
                break;
            case 3:
                popupOpen = true;
                GameApp.ShowPopup(new AccountLeaderboardPopupScene(GameApp, onClosed));
                break;
            case 4:
                popupOpen = true;
                GameApp.ShowPopup(new DailyRewardPopupScene(GameApp, onClosed));
                break;
            // Index 5 (Back) and any other index return to the main menu.
            default:
                GameApp.ChangeScene(new MenuScreen(GameApp));
                break;
        }
    }

    /// <summary>
    /// Called by the mode popup with the chosen filter; the search runs on a separate hub screen
    /// instance and its task is picked up by Update.
    /// </summary>
    private void StartQuickPlay(string filter)
    {
        quickPlayFilter = filter;
        GameApp.NotifyInfo("Quick Play", "Searching for a server...", 2.5f);
        quickPlaySearch = new MultiplayerHubScreen(GameApp).FindQuickPlayServerAsync(filter);
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        Font? uiFont = GameApp.UiFont;
        if (uiFont is null)
        {
            // Without a UI font nothing is drawn; this also lets DrawFooterHints fall back to
            // UiFont.
            return;
        }

        Font titleFont = GameApp.TitleFont ?? uiFont;
        int labelSize = Math.Clamp((int)MathF.Round(22f * UiScale), 15, 24);
        int descSize = Math.Clamp((int)MathF.Round(14f * UiScale), 11, 15);
        batch.Begin();
        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(8, 12, 18, 58));
        batch.DrawString("MULTIPLAYER", titleFont, Math.Clamp((int)MathF.Round(20f * UiScale), 13, 22), new Vector2(10f, 10f), Color.White);
        // Pulse cycles 0..1; the selection outline's alpha is 255 * (1 - pulse), so it fades in
        // and out.
        float pulse = 0.5f + 0.5f * MathF.Sin(animTime * 3.2f);
        for (int i = 0; i < menuItems.Length; i++)
        {
            Rectangle tile = GetTileRect(i);
            bool selected = i == selectedIndex;
            Color baseColor = GetTileColor(i);
            batch.DrawRectangleRounded(tile, 10f, new Color(baseColor.R, baseColor.G, baseColor.B, selected ? 240 : 170), true, 1f);
            if (selected)
            {
                batch.DrawRectangleRounded(tile, 10f, new Color(242, 248, 255, (int)(255f * (1f - pulse))), false, 2.4f);
            }

            string description = i == 1 && quickPlaySearch != null ? "Searching..." : menuDescriptions[i];
            float textX = tile.X + 18f * UiScale;
            // The label sits just above the tile's vertical middle and the description just below
            // it.
            batch.DrawString(menuItems[i], titleFont, labelSize, new Vector2(textX, tile.Y + tile.Height * 0.5f - labelSize * 0.95f), Color.White);
            batch.DrawString(description, uiFont, descSize, new Vector2(textX, tile.Y + tile.Height * 0.5f + 4f), new Color(232, 240, 250, 230));
        }

        DrawFooterHints(batch);
        batch.End();
    }

    /// <summary>
    /// At 1366x768 (scale 1): gap 12, height (768 - 160 - 60) / 6 = 91 clamped to 78, width 520,
    /// total 6*78 + 5*12 = 528, startY (768 - 528) / 2 = 120, x = 423; tile 2 starts at y = 120 +
    /// 2*90 = 300.
    /// </summary>
    private Rectangle GetTileRect(int index)
    {
        int gap = Math.Clamp((int)MathF.Round(12f * UiScale), 8, 14);
        int height = Math.Clamp((GameApp.ScreenHeight - 160 - (gap * (menuItems.Length - 1))) / menuItems.Length, 48, 78);
        // The upper bound is kept at least 320 so the clamp range stays valid on screens narrower
        // than 360 pixels.
        int width = Math.Clamp((int)MathF.Round(520f * UiScale), 320, Math.Max(320, GameApp.ScreenWidth - 40));
        int total = (menuItems.Length * height) + ((menuItems.Length - 1) * gap);
        // Never starts above y = 44, leaving room for the title.
        int startY = Math.Max(44, (GameApp.ScreenHeight - total) / 2);
        return new Rectangle((GameApp.ScreenWidth - width) / 2, startY + index * (height + gap), width, height);
    }

    private static Color GetTileColor(int index) => index switch
    {
        0 => new Color(83, 140, 194, 255),
        1 => new Color(90, 170, 115, 255),
        2 => new Color(196, 150, 62, 255),
        3 => new Color(130, 113, 172, 255),
        4 => new Color(72, 160, 168, 255),
        _ => new Color(182, 98, 103, 255)
    };

    private void DrawFooterHints(GraphicsDrawer batch)
    {
        Font font = GameApp.MonoFont ?? GameApp.UiFont!;
        int size = Math.Clamp((int)MathF.Round(17f * UiScale), 12, 17);
        float y = GameApp.ScreenHeight - size - 24f;
        float x = 14f;
        // Each DrawInputHint call returns the x where the next hint starts, so the hints are laid
        // out left to right.
        x = GameApp.DrawInputHint(batch, font, x, y, GameApp.GetPopupNavigationKeyboardHint(), ControllerButton.LStick, "Navigate", Color.White, size);
        x = GameApp.DrawInputHint(batch, font, x, y, "Enter", ControllerButton.A, "Select", Color.White, size);
        GameApp.DrawInputHint(batch, font, x, y, GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiBack), GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiBack) ?? ControllerButton.B, "Back", Color.White, size);
        // The online count is shown only when it is zero or more; a negative count leaves just the
        // account status.
        string status = GameApp.OnlinePlayersCount >= 0 ? $"{GameApp.AccountStatusText}  |  {GameApp.OnlinePlayersCount} online" : GameApp.AccountStatusText;
        // Right-aligned by measuring the status text at the footer size.
        batch.DrawString(status, font, size, new Vector2(GameApp.ScreenWidth - font.MeasureString(status, (uint)size).X - 14f, y), Color.White);
    }
}
