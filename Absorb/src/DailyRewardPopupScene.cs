/*
 * A modal popup that shows the player's daily reward streak, coin balance and either a claim
 * prompt or a countdown to the next reward. Update advances the open or close animation, then
 * handles back, confirm or a click on the button. Draw queries GameApp.CanClaimDailyReward each
 * frame and picks the title, text, colours and button label from the result. Claiming goes through
 * TryClaimOrClose, which claims if allowed and always starts closing. The popup is removed and
 * onClosed runs only after the close animation reports it is finished.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene;
using SFML.Game.Framework.Scene.UI;

namespace Absorb;

internal sealed class DailyRewardPopupScene : AbsorbScene
{
    /// <summary>
    /// Optional callback; FinalizeClose invokes it after the popup has been removed from GameApp.
    /// </summary>
    private readonly Action? onClosed;
    /// <summary>
    /// Animation progress, advanced every frame by UpdatePopupAnimation. It also scales the alpha
    /// of the overlay, panel and footer hints so they fade with the popup.
    /// </summary>
    private float popupAnim;
    /// <summary>
    /// Once set, this class never clears it. While it is true, Update only plays the close
    /// animation and ignores all input.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Scale against a 1366x768 reference, clamped to 0.72..1.06. At 1920x1080, min(1.405, 1.406)
    /// clamps to 1.06; at 800x600, min(0.586, 0.781) clamps to 0.72.
    /// </summary>
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

    public DailyRewardPopupScene(AbsorbGame game, Action? onClosed = null)
        : base(game, "DailyRewardPopup")
    {
        this.onClosed = onClosed;
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        // Runs before the closing check, so the close animation keeps advancing after input
        // handling stops.
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        if (closing)
        {
            if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
            {
                // Runs when ShouldFinalizePopupClose judges the animated rectangle and progress
                // finished.
                FinalizeClose();
            }

            return;
        }

        // Back, confirm and click are tested in that order, and each branch returns, so a frame
        // triggers at most one action.
        if (GameApp.UiBackPressed())
        {
            BeginClose();
            return;
        }

        if (GameApp.UiConfirmPressed())
        {
            TryClaimOrClose();
            return;
        }

        if (GameApp.RawMouseClickedLeft())
        {
            Vector2 mouse = GameApp.MousePosition();
            // Clicks outside the button are ignored. Clicking the dimmed overlay does not close
            // the popup.
            if (Contains(GetButtonRect(), mouse))
            {
                TryClaimOrClose();
            }
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont == null)
        {
            return;
        }

        Rectangle popup = GetPopupRect();
        Rectangle overlay = new(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight);
        Rectangle button = GetButtonRect();
        // Re-evaluated every frame, so the popup switches from countdown to claim state as soon as
        // the timer runs out.
        bool readyToClaim = GameApp.CanClaimDailyReward(out TimeSpan timeRemaining);
        int streak = GameApp.AccountDailyRewardStreak;
        int mmrValue = GameApp.AccountMmr;

        // Shapes are drawn in a first Begin/End pass and text in a second, so text always lands on
        // top of the panel and button.
        batch.Begin();
        batch.DrawRectangle(overlay, new Color(6, 11, 18, AbsorbScene.PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(batch, popup, 12f, AbsorbScene.PopupOverlayAlpha(198, popupAnim), AbsorbScene.PopupOverlayAlpha(95, popupAnim));
        batch.DrawRectangleRounded(button, 8f, readyToClaim ? new Color(82, 152, 226, 220) : new Color(194, 205, 222, 170));
        batch.DrawRectangleRounded(button, 8f, readyToClaim ? new Color(44, 124, 214, 235) : new Color(164, 176, 196, 210), false, 1.8f);
        batch.End();

        batch.Begin();
        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        // At UiScale 0.72, 32*0.72 = 23.04 rounds to 23, which is inside 22..32. The other sizes
        // follow the same pattern with their own bounds.
        int titleSize = Math.Clamp((int)MathF.Round(32f * UiScale), 22, 32);
        int infoSize = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 18);
        int statSize = Math.Clamp((int)MathF.Round(22f * UiScale), 14, 22);

        string title = readyToClaim ? "Daily Reward Ready" : "Daily Reward";
        float titleWidth = Math.Max(1f, titleFont.MeasureString(title, (uint)titleSize).X);
        batch.DrawString(
            title,
            titleFont,
            titleSize,
            new Vector2(popup.X + ((popup.Width - titleWidth) * 0.5f), popup.Y + (22f * UiScale)),
            new Color(46, 58, 76, 255));

        // Negative streak or balance values are shown as 0.
        string streakText = $"Streak: {Math.Max(0, streak)}";
        string coinsText = $"{Math.Max(0, mmrValue)}";
        string nextRewardText = readyToClaim ? "Claim your reward to boost your coins." : $"Next reward in {FormatTimeRemaining(timeRemaining)}";
        float centerX = popup.X + (popup.Width * 0.5f);
        float contentY = popup.Y + (76f * UiScale);
        float streakWidth = Math.Max(1f, GameApp.UiFont.MeasureString(streakText, (uint)statSize).X);
        float coinsWidth = Math.Max(1f, GameApp.UiFont.MeasureString(coinsText, (uint)statSize).X);
        float nextRewardWidth = Math.Max(1f, GameApp.UiFont.MeasureString(nextRewardText, (uint)infoSize).X);
        batch.DrawString(
            streakText,
            GameApp.UiFont,
            statSize,
            new Vector2(centerX - (streakWidth * 0.5f), contentY),
            new Color(55, 71, 92, 255));

        // The coin icon and the number are centred together as one row. At statSize 22, radius =
        // max(7, 9.9) = 9.9 and gap = max(6, 6.6) = 6.6, so the row is coinsWidth + 26.4 wide.
        float coinRadius = MathF.Max(7f, statSize * 0.45f);
        float coinGap = MathF.Max(6f, statSize * 0.3f);
        float coinRowWidth = coinsWidth + (coinRadius * 2f) + coinGap;
        float coinRowX = centerX - (coinRowWidth * 0.5f);
        float coinRowY = contentY + (30f * UiScale);
        AbsorbScene.DrawCoinIcon(
            batch,
            new Vector2(coinRowX + coinRadius, coinRowY + (statSize * 0.5f)),
            coinRadius);
        batch.DrawString(
            coinsText,
            GameApp.UiFont,
            statSize,
            new Vector2(coinRowX + (coinRadius * 2f) + coinGap, coinRowY),
            new Color(55, 71, 92, 255));

        batch.DrawString(
            nextRewardText,
            GameApp.UiFont,
            infoSize,
            new Vector2(centerX - (nextRewardWidth * 0.5f), contentY + (66f * UiScale)),
            new Color(92, 104, 121, 255));

        string buttonText = readyToClaim ? "Claim Reward" : "Close";
        int buttonSize = Math.Clamp((int)MathF.Round(20f * UiScale), 14, 20);
        float buttonWidth = Math.Max(1f, GameApp.UiFont.MeasureString(buttonText, (uint)buttonSize).X);
        float buttonX = button.X + ((button.Width - buttonWidth) * 0.5f);
        // Places text a little above true centre. A 44 px button with size 20 gives max(4,
        // 24*0.35) = 8.4 px from the top.
        float buttonY = button.Y + MathF.Max(4f, (button.Height - buttonSize) * 0.35f);
        batch.DrawString(
            buttonText,
            GameApp.UiFont,
            buttonSize,
            new Vector2(buttonX, buttonY),
            readyToClaim ? Color.White : new Color(78, 90, 109, 255));

        // The confirm hint reads Claim or Close to match what confirm will do, and back is always
        // Close.
        DrawPopupFooterHints(batch, popup, readyToClaim ? "Claim" : "Close", "Close", navigationLabel: "Navigate", includeNavigationHint: false, popupProgress: popupAnim);
        batch.End();
    }

    /// <summary>
    /// Confirm claims if a reward is available and then closes; when none is available, confirm
    /// just closes. The notification shows the coin amount returned by ClaimDailyReward.
    /// </summary>
    private void TryClaimOrClose()
    {
        if (GameApp.CanClaimDailyReward(out _))
        {
            int coins = GameApp.ClaimDailyReward();
            GameApp.NotifyInfo(
                "Daily Reward",
                $"Reward claimed: +{coins} coins.",
                durationSeconds: 4.2f,
                anchor: NotificationAnchor.BottomRight,
                style: NotificationAnimationStyle.Slide);
        }

        BeginClose();
    }

    /// <summary>
    /// Scales a 560x300 base by UiScale and hands it to BuildResponsivePopupRect with fixed limits.
    /// It then applies the current open or close animation, so every caller sees the animated
    /// position.
    /// </summary>
    private Rectangle GetPopupRect()
    {
        const float baseWidth = 560f;
        const float baseHeight = 300f;
        float width = baseWidth * UiScale;
        float height = baseHeight * UiScale;
        Rectangle target = BuildResponsivePopupRect(width, height, 360f, 220f, 18f, 18f, 76f);
        return ApplyPopupAnimation(target, popupAnim, closing);
    }

    /// <summary>
    /// Derived from the animated popup rectangle, so the button moves with the panel and the click
    /// test matches what is drawn. At UiScale 1: 200x44, centred horizontally, 20 px above the
    /// popup bottom.
    /// </summary>
    private Rectangle GetButtonRect()
    {
        Rectangle popup = GetPopupRect();
        int width = Math.Clamp((int)MathF.Round(200f * UiScale), 150, 240);
        int height = Math.Clamp((int)MathF.Round(44f * UiScale), 34, 44);
        int x = popup.X + ((popup.Width - width) / 2);
        int y = popup.Bottom - height - Math.Clamp((int)MathF.Round(20f * UiScale), 14, 24);
        return new Rectangle(x, y, width, height);
    }

    private void BeginClose()
    {
        closing = true;
    }

    /// <summary>
    /// The popup is removed before onClosed runs, so the callback sees the scene stack without this
    /// popup.
    /// </summary>
    private void FinalizeClose()
    {
        GameApp.ClosePopup(this);
        onClosed?.Invoke();
    }

    /// <summary>
    /// Picks the coarsest units. 1h05m30s gives "1h 5m", 2m09s gives "2m 9s", 45s gives "45s".
    /// TotalHours folds whole days into hours, so 1 day 2 hours gives "26h 0m". Negative spans
    /// clamp to "0s".
    /// </summary>
    private static string FormatTimeRemaining(TimeSpan timeRemaining)
    {
        int hours = Math.Max(0, (int)timeRemaining.TotalHours);
        int minutes = Math.Max(0, timeRemaining.Minutes);
        if (hours > 0)
        {
            return $"{hours}h {minutes}m";
        }

        int seconds = Math.Max(0, timeRemaining.Seconds);
        if (minutes > 0)
        {
            return $"{minutes}m {seconds}s";
        }

        return $"{seconds}s";
    }

    /// <summary>
    /// Inclusive on all four edges, so a point on the right or bottom border counts as inside.
    /// </summary>
    private static bool Contains(Rectangle rect, Vector2 point)
    {
        return point.X >= rect.X &&
               point.X <= rect.X + rect.Width &&
               point.Y >= rect.Y &&
               point.Y <= rect.Y + rect.Height;
    }
}
