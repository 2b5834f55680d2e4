/*
 * A game-over panel with two choices: retry (single-player) or return to the server browser
 * (multiplayer), and going to the main menu. Left/right navigation moves a clamped selection,
 * confirm activates it, and back always activates index 1. Activate replaces the whole scene
 * through GameApp.ChangeScene rather than closing a popup. Draw shows the title, the death message
 * shortened to fit the panel, and footer hints labelled with the selected option.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Scene;

namespace Absorb;

internal sealed class DeathScreen : AbsorbScene
{
    private readonly bool multiplayer;
    private readonly string message;
    private readonly string[] options;
    private int selectedIndex;
    private float previousStickX;
    private float previousPovX;
    /// <summary>
    /// Same clamped 1366x768 ratio as the other popups, from 0.72 to 1.06.
    /// </summary>
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);
    public override bool NeedsBlurBackdrop => true;

    public DeathScreen(AbsorbGame game, bool multiplayer, string message)
        : base(game, "Death")
    {
        this.multiplayer = multiplayer;
        // Null, empty or whitespace messages fall back to a default line.
        this.message = string.IsNullOrWhiteSpace(message) ? "You were absorbed by a larger cell." : message;
        // Index 1 is always Main Menu, and Activate and the back key rely on that. Only the
        // meaning of index 0 depends on the mode.
        options = multiplayer
            ? new[] { "Back To Browser", "Main Menu" }
            : new[] { "Play Again", "Main Menu" };
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        int step = GetHorizontalNavigationStep();
        if (step != 0)
        {
            // Clamped, not wrapped, so pressing right on the last option does nothing.
            selectedIndex = Math.Clamp(selectedIndex + step, 0, options.Length - 1);
        }

        if (GameApp.UiBackPressed())
        {
            // Back always goes to the main menu, whatever is selected.
            Activate(1);
            return;
        }

        if (GameApp.UiConfirmPressed())
        {
            Activate(selectedIndex);
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont == null)
        {
            return;
        }

        Rectangle panel = GetPanelRect();
        batch.Begin();
        // Fixed overlay alpha; unlike the animated popups, this screen has no open animation.
        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 11, 17, 142));
        DrawPopupPanelBackground(batch, panel, 14f, 198, 95);

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font textFont = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(42f * UiScale), 24, 42);
        int textSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
        // Leaves 28 px on each side of the panel for the message.
        string fittedMessage = FitTextByWidth(textFont, message, textSize, panel.Width - 56);
        string selectedOption = options[Math.Clamp(selectedIndex, 0, options.Length - 1)];

        batch.DrawString("You Were Absorbed", titleFont, titleSize, new Vector2(panel.X + 26, panel.Y + (28f * UiScale)), new Color(43, 56, 74, 255));
        batch.DrawString(fittedMessage, textFont, textSize, new Vector2(panel.X + 28, panel.Y + (84f * UiScale)), new Color(84, 96, 114, 255));
        DrawPopupFooterHints(batch, panel, selectedOption, "Main Menu", navigationLabel: "Navigate", includeNavigationHint: false);
        batch.End();
    }

    private Rectangle GetPanelRect()
    {
        // 560 px scaled, at least 410, and at most screen width minus 36. Because Math.Max keeps
        // the upper bound from dropping below 410, a narrow screen still gets 410.
        int width = Math.Clamp((int)MathF.Round(560f * UiScale), 410, Math.Max(410, GameApp.ScreenWidth - 36));
        int height = Math.Clamp((int)MathF.Round(226f * UiScale), 184, Math.Max(184, GameApp.ScreenHeight - 36));
        int x = (GameApp.ScreenWidth - width) / 2;
        int y = (GameApp.ScreenHeight - height) / 2;
        return new Rectangle(x, y, width, height);
    }

    private int GetHorizontalNavigationStep()
    {
        return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
    }

    private void Activate(int index)
    {
        // Index 0 or anything below retries or returns to the browser; every other index goes to
        // the main menu.
        if (index <= 0)
        {
            if (multiplayer)
            {
                GameApp.ChangeScene(new MultiplayerHubScreen(GameApp));
            }
            else
            {
                GameApp.ChangeScene(new SinglePlayerScreen(GameApp, "ffa"));
            }
        }
        else
        {
            GameApp.ChangeScene(new MenuScreen(GameApp));
        }
    }

    /// <summary>
    /// Whitespace input yields an empty string. Text that fits is returned unchanged. Otherwise one
    /// trailing character is dropped at a time, "..." is appended, and the first candidate that
    /// fits wins, re-measuring on every step.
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

        string trimmed = text;
        while (trimmed.Length > 1)
        {
            trimmed = trimmed[..^1];
            string candidate = $"{trimmed}...";
            if (font.MeasureString(candidate, (uint)size).X <= maxWidth)
            {
                return candidate;
            }
        }

        return "...";
    }
}
