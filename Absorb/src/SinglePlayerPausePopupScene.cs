/*
 * Shows a pause notice during singleplayer. A confirm press resumes and a back press goes to the
 * main menu, and either one starts the closing animation. The choice is kept in exitRequested
 * until the animation finishes. FinalizeClosePopup then removes the popup and calls exactly one of
 * the two callbacks.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb;

internal sealed class SinglePlayerPausePopupScene : AbsorbScene
{
    private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);
    private readonly Action onResume;
    private readonly Action onExit;
    private float popupAnim;
    private bool closing;
    /// <summary>
    /// Decides which callback FinalizeClosePopup runs; confirm sets it to false and back sets it to
    /// true.
    /// </summary>
    private bool exitRequested;

    public SinglePlayerPausePopupScene(AbsorbGame game, Action onResume, Action onExit) : base(game, "SinglePlayerPausePopup")
    {
        // Both callbacks are required, since one of them always runs when the popup closes.
        this.onResume = onResume ?? throw new ArgumentNullException(nameof(onResume));
        this.onExit = onExit ?? throw new ArgumentNullException(nameof(onExit));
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

        // Confirm is checked first, so if confirm and back are both pressed in one frame, the game
        // resumes.
        if (GameApp.UiConfirmPressed())
        {
            exitRequested = false;
            BeginClosePopup();
            return;
        }

        if (GameApp.UiBackPressed())
        {
            exitRequested = true;
            BeginClosePopup();
        }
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
        int titleSize = Math.Clamp((int)MathF.Round(42f * UiScale), 24, 42);
        int messageSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        batch.DrawString("Paused", titleFont, titleSize, new Vector2(panel.X + 28, panel.Y + 22f * UiScale), new Color(45, 58, 75, 255));
        batch.DrawString("Singleplayer is paused.", uiFont, messageSize, new Vector2(panel.X + 30, panel.Y + 88f * UiScale), new Color(82, 94, 109, 255));
        DrawPopupFooterHints(batch, panel, "Resume", "Main Menu", false, "Navigate", false, popupAnim, 12f);
        batch.End();
    }

    private Rectangle GetPanelRect()
    {
        int messageSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
        float desiredHeight = 88f * UiScale + messageSize + 10f;
        Rectangle popup = BuildResponsivePopupRect(760f * UiScale, desiredHeight, 420f, 150f, 18f, 18f, bottomReserve: 76f);
        return ApplyPopupAnimation(popup, popupAnim, closing);
    }

    private void BeginClosePopup()
    {
        closing = true;
    }

    private void FinalizeClosePopup()
    {
        GameApp.ClosePopup(this);
        // The early return makes the exit and resume callbacks mutually exclusive.
        if (exitRequested)
        {
            onExit();
            return;
        }

        onResume();
    }
}
