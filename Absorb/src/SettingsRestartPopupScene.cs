/*
 * Shows a notice that display settings were saved and a restart is needed, with Restart and Cancel
 * options chosen by horizontal navigation. Confirming on Restart launches the game executable
 * again and ends the current process. Confirming on Cancel, or pressing back, starts the closing
 * animation, and once it finishes the popup is removed with no callback.
 */
using System.Diagnostics;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class SettingsRestartPopupScene : AbsorbScene
{
    private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);
    /// <summary>
    /// 0 means Restart and 1 means Cancel; it starts at 0, so an immediate confirm restarts.
    /// </summary>
    private int selectedButton;
    private float popupAnim;
    private bool closing;
    private float previousStickX;
    private float previousPovX;

    public SettingsRestartPopupScene(AbsorbGame game) : base(game, "SettingsRestartPopup")
    {
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        if (closing)
        {
            if (ShouldFinalizePopupClose(GetPanelRect(), popupAnim))
                FinalizeClosePopup();
            return;
        }

        int move = GetHorizontalStep();
        // Clamped between the two buttons, so repeated moves do not wrap around.
        if (move != 0)
            selectedButton = Math.Clamp(selectedButton + move, 0, 1);

        if (GameApp.UiConfirmPressed())
        {
            if (selectedButton == 0)
            {
                // The return is reached only if the process survives Environment.Exit, because
                // RestartGame ends the process.
                RestartGame();
                return;
            }

            BeginClosePopup();
            return;
        }

        if (GameApp.UiBackPressed())
            BeginClosePopup();
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont == null)
            return;

        Rectangle panel = GetPanelRect();
        batch.Begin();
        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(batch, panel, 12f,
            PopupOverlayAlpha(198, popupAnim),
            PopupOverlayAlpha(95, popupAnim));

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font uiFont = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(40f * UiScale), 24, 40);
        int messageSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        // The footer's confirm hint names whichever button is currently selected.
        string selectionLabel = selectedButton == 0 ? "Restart" : "Cancel";
        // Keeps 30px of margin on each side by trimming the message to panel width minus 60.
        string line = FitTextByWidth(uiFont, "Display settings were saved. Restart now to apply resolution/fullscreen.", messageSize, panel.Width - 60);
        batch.DrawString("Restart Required", titleFont, titleSize, new Vector2(panel.X + 28, panel.Y + 22f * UiScale), new Color(45, 58, 75, 255));
        batch.DrawString(line, uiFont, messageSize, new Vector2(panel.X + 30, panel.Y + 88f * UiScale), new Color(82, 94, 109, 255));
        DrawPopupFooterHints(batch, panel, selectionLabel, "Cancel", false, "Navigate", false, popupAnim, 12f);
        batch.End();
    }

    private Rectangle GetPanelRect()
    {
        int messageSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        // The height covers the message offset, one message line and 10px of padding; at scale 1
        // that is 88 + 19 + 10 = 117.
        float desiredHeight = 88f * UiScale + messageSize + 10f;
        Rectangle popup = BuildResponsivePopupRect(760f * UiScale, desiredHeight, 420f, 150f, 18f, 18f, bottomReserve: 76f);
        return ApplyPopupAnimation(popup, popupAnim, closing);
    }

    /// <summary>
    /// Returns empty for null or whitespace and the whole text if it fits. Otherwise it removes one
    /// trailing character at a time and returns the first shortened text plus "..." that fits, or
    /// just "..." if nothing fits.
    /// </summary>
    private static string FitTextByWidth(Font font, string text, int size, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        if (font.MeasureString(text, (uint)size).X <= maxWidth)
            return text;
        string candidate = text;
        while (candidate.Length > 1)
        {
            candidate = candidate[..^1];
            string probe = candidate + "...";
            if (font.MeasureString(probe, (uint)size).X <= maxWidth)
                return probe;
        }
        return "...";
    }

    private int GetHorizontalStep()
    {
        return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
    }

    private void RestartGame()
    {
        try
        {
            // The new process is started only when the current executable path is known and still
            // exists on disk.
            string? exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
            {
                // Starts the executable through the shell with its own folder as the working
                // directory, or the current directory if the folder cannot be found.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
        }

        // Runs whether or not the launch succeeded, since the empty catch swallows any exception
        // from starting the process.
        Environment.Exit(0);
    }

    private void BeginClosePopup()
    {
        closing = true;
    }

    private void FinalizeClosePopup()
    {
        GameApp.ClosePopup(this);
    }
}
