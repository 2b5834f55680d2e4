/*
 * Shows the signed-in account's profile as a modal popup: the name, four lifetime stats, and a
 * footer with MMR, ranked win-loss record and reward streak, all read from GameApp each frame.
 * Update handles input in priority order: back closes the popup, the logout shortcut signs out and
 * then closes it, and confirm closes it. Each path records a message and, for logout, a flag, and
 * FinalizeClose passes both to the callback after the close animation ends. Draw and GetPopupRect
 * compute the same stacked layout heights separately, so any change to one must be mirrored in the
 * other, or the content will overflow or leave gaps in the popup.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using System;

namespace Absorb
{
    internal sealed class AccountProfilePopupScene : AbsorbScene
    {
        /// <summary>
        /// Receives whether the popup closed by logging out, and a short message describing how it
        /// closed.
        /// </summary>
        private readonly Action<bool, string>? onClosed;
        private float popupAnim;
        private bool closing;
        private bool loggedOut;
        private string closeMessage = string.Empty;
        /// <summary>
        /// Same 1366x768 reference scale as the other popups, clamped to 0.72..1.06.
        /// </summary>
        private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

        public AccountProfilePopupScene(AbsorbGame game, Action<bool, string>? onClosed = null)
            : base(game, "AccountProfilePopup")
        {
            this.onClosed = onClosed;
            IsPopup = true;
        }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            _ = otherScreenHasFocus;
            _ = coveredByOtherScreen;

            float dt = ClampDt(frameTime);

            // The animation advances before the closing check, so the close animation keeps
            // progressing on frames that return early.
            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
            if (closing)
            {
                if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                {
                    FinalizeClose();
                }
                return;
            }

            // Back is checked first, and each branch returns, so at most one close reason is
            // recorded per frame.
            if (GameApp.UiBackPressed())
            {
                closeMessage = "Profile closed.";
                BeginClose();
                return;
            }

            // The shortcut only works while signed in; as a guest, the press falls through to the
            // confirm check.
            if (IsLogoutShortcutPressed() && GameApp.IsAccountLoggedIn)
            {
                GameApp.LogoutAccount();
                GameApp.NotifyInfo(
                    title: "Logged Out",
                    message: "You have been signed out.");
                loggedOut = true;
                closeMessage = "Logged out.";
                BeginClose();
                return;
            }

            if (GameApp.UiConfirmPressed())
            {
                closeMessage = "Profile closed.";
                BeginClose();
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            Rectangle popup = GetPopupRect();
            // Matches topMargin in GetPopupRect; the two values must stay equal.
            const int panelTop = 20;
            int nameBarHeight = Math.Clamp((int)MathF.Round(58f * UiScale), 44, 58);
            int afterNameGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            int statsCellHeight = Math.Clamp((int)MathF.Round(36f * UiScale), 30, 38);
            int statValuesHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 44);
            const int statsPadding = 10;
            const int statsGapY = 8;
            const int statsStripBottomPadding = 10;
            // At a scale of 1 this is 10 + 36 + 8 + 42 + 10 = 106. At 0.72 the clamps raise the
            // cell to 30 and the values to 34, which gives 92.
            int statsStripHeight = statsPadding + statsCellHeight + statsGapY + statValuesHeight + statsStripBottomPadding;
            int afterStatsGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            int footerRowHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 32);

            // At a scale of 1 this is 58 + 10 + 106 + 10 + 30 = 214. At 0.72 it is 44 + 7 + 92 + 7
            // + 24 = 174, because the minimum clamps apply.
            int panelHeight = nameBarHeight + afterNameGap + statsStripHeight + afterStatsGap + footerRowHeight;
            var panel = new Rectangle(popup.X + 24, popup.Y + panelTop, popup.Width - 48, panelHeight);
            var nameBar = new Rectangle(panel.X, panel.Y, panel.Width, nameBarHeight);
            var statsStrip = new Rectangle(panel.X, nameBar.Bottom + afterNameGap, panel.Width, statsStripHeight);
            var statsGrid = new Rectangle(statsStrip.X + 10, statsStrip.Y + statsPadding, statsStrip.Width - 20, statsCellHeight);
            var statValuesStrip = new Rectangle(statsStrip.X + 10, statsGrid.Bottom + statsGapY, statsStrip.Width - 20, statValuesHeight);
            var footerRow = new Rectangle(panel.X, statsStrip.Bottom + afterStatsGap, panel.Width, footerRowHeight);

            // Shapes are drawn in their own pass, before the text pass, so labels are never
            // covered.
            batch.Begin();
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
            DrawPopupPanelBackground(batch, popup, 12f, PopupOverlayAlpha(198, popupAnim), PopupOverlayAlpha(95, popupAnim));
            batch.DrawRectangleRounded(statsStrip, 9f, new Color(245, 249, 255, 245));
            batch.DrawRectangleRounded(statsStrip, 9f, new Color(158, 175, 198, 210), false, 1.6f);
            batch.DrawRectangleRounded(statsGrid, 7f, new Color(227, 236, 248, 236));
            batch.DrawRectangleRounded(statValuesStrip, 7f, new Color(237, 245, 255, 242));
            batch.DrawRectangleRounded(footerRow, 7f, new Color(235, 243, 252, 230));
            batch.DrawRectangleRounded(footerRow, 7f, new Color(163, 177, 198, 210), false, 1.2f);
            batch.End();

            batch.Begin();
            Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
            Font uiFont = GameApp.UiFont;
            int titleSize = Math.Clamp((int)MathF.Round(30f * UiScale), 21, 30);
            int statSize = Math.Clamp((int)MathF.Round(17f * UiScale), 12, 17);
            int valueSize = Math.Clamp((int)MathF.Round(29f * UiScale), 17, 29);
            int footerTextSize = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 18);
            int hintFontSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);

            // An empty or whitespace account name is shown as "Guest".
            string username = string.IsNullOrWhiteSpace(GameApp.AccountUsername) ? "Guest" : GameApp.AccountUsername!;
            string profileLabel = "Profile";
            float profileWidth = Math.Max(1f, titleFont.MeasureString(profileLabel, (uint)titleSize).X);
            // The label is centered on the name bar, and the name is drawn titleSize + 2 pixels
            // lower, 4 points smaller and clamped to 14..24.
            batch.DrawString(profileLabel, titleFont, titleSize, new Vector2(nameBar.X + ((nameBar.Width - profileWidth) * 0.5f), nameBar.Y), new Color(47, 59, 76));
            int userSize = Math.Clamp(titleSize - 4, 14, 24);
            float userWidth = Math.Max(1f, titleFont.MeasureString(username, (uint)userSize).X);
            batch.DrawString(username, titleFont, userSize, new Vector2(panel.X + ((panel.Width - userWidth) * 0.5f), nameBar.Y + titleSize + 2f), new Color(63, 78, 100));

            // Four equal columns; labels and values share each column's X, so every value sits
            // centered under its label.
            float statsColumnWidth = statsGrid.Width / 4f;
            float statLabelY = statsGrid.Y + Math.Max(2f, (statsGrid.Height - statSize) * 0.34f);
            float statValueY = statValuesStrip.Y + Math.Max(2f, (statValuesStrip.Height - valueSize) * 0.24f);
            DrawCenteredColumnText(batch, uiFont, "Kills", statSize, statLabelY, statsGrid.X, statsColumnWidth, new Color(66, 82, 104));
            DrawCenteredColumnText(batch, uiFont, "Deaths", statSize, statLabelY, statsGrid.X + statsColumnWidth, statsColumnWidth, new Color(66, 82, 104));
            DrawCenteredColumnText(batch, uiFont, "Top Mass", statSize, statLabelY, statsGrid.X + (statsColumnWidth * 2f), statsColumnWidth, new Color(66, 82, 104));
            DrawCenteredColumnText(batch, uiFont, "Virus Kills", statSize, statLabelY, statsGrid.X + (statsColumnWidth * 3f), statsColumnWidth, new Color(66, 82, 104));
            DrawCenteredColumnText(batch, uiFont, GameApp.AccountKills.ToString(), valueSize, statValueY, statValuesStrip.X, statsColumnWidth, new Color(44, 59, 82));
            DrawCenteredColumnText(batch, uiFont, GameApp.AccountDeaths.ToString(), valueSize, statValueY, statValuesStrip.X + statsColumnWidth, statsColumnWidth, new Color(44, 59, 82));
            DrawCenteredColumnText(batch, uiFont, GameApp.AccountTopMass.ToString(), valueSize, statValueY, statValuesStrip.X + (statsColumnWidth * 2f), statsColumnWidth, new Color(44, 59, 82));
            DrawCenteredColumnText(batch, uiFont, GameApp.AccountVirusKills.ToString(), valueSize, statValueY, statValuesStrip.X + (statsColumnWidth * 3f), statsColumnWidth, new Color(44, 59, 82));

            // Three equal footer columns: MMR with a coin icon, the ranked win-loss record, and
            // the daily streak.
            float footerColumnWidth = footerRow.Width / 3f;
            float footerTextY = footerRow.Y + Math.Max(2f, (footerRow.Height - footerTextSize) * 0.32f);
            DrawCenteredCoinText(batch, uiFont, $"{GameApp.AccountMmr}", footerTextSize, footerTextY, footerRow.X, footerColumnWidth, new Color(60, 74, 92));
            DrawCenteredColumnText(batch, uiFont, $"W-L {GameApp.AccountRankedWins}-{GameApp.AccountRankedLosses}", footerTextSize, footerTextY, footerRow.X + footerColumnWidth, footerColumnWidth, new Color(60, 74, 92));
            DrawCenteredColumnText(batch, uiFont, $"Streak {GameApp.AccountDailyRewardStreak}", footerTextSize, footerTextY, footerRow.X + (footerColumnWidth * 2f), footerColumnWidth, new Color(60, 74, 92));

            DrawProfileFooterHints(
                batch,
                popup,
                uiFont,
                hintFontSize);

            // Runs after all text and hints in this pass, using the current animation value.
            DrawPopupContentFade(batch, popup, popupAnim, 12f);

            batch.End();
        }

        private static void DrawCenteredColumnText(
            GraphicsDrawer batch,
            Font font,
            string text,
            int size,
            float y,
            float columnX,
            float columnWidth,
            Color color)
        {
            // Centering uses (columnWidth - width) / 2, so text wider than its column overhangs
            // both sides equally.
            float width = Math.Max(1f, font.MeasureString(text, (uint)size).X);
            float x = columnX + ((columnWidth - width) * 0.5f);
            batch.DrawString(text, font, size, new Vector2(x, y), color);
        }

        private static void DrawCenteredCoinText(
            GraphicsDrawer batch,
            Font font,
            string text,
            int size,
            float y,
            float columnX,
            float columnWidth,
            Color color)
        {
            // The coin, the gap and the text are centered as one unit. At size 18, the radius is
            // max(6, 8.1) = 8.1 and the gap is max(6, 5.4) = 6, so the unit is text + 22.2 wide,
            // and the coin's center is half a font size below y.
            float textWidth = Math.Max(1f, font.MeasureString(text, (uint)size).X);
            float coinRadius = MathF.Max(6f, size * 0.45f);
            float gap = MathF.Max(6f, size * 0.3f);
            float totalWidth = textWidth + (coinRadius * 2f) + gap;
            float x = columnX + ((columnWidth - totalWidth) * 0.5f);

            Vector2 coinCenter = new Vector2(x + coinRadius, y + (size * 0.5f));
            DrawCoinIcon(batch, coinCenter, coinRadius);

            batch.DrawString(text, font, size, new Vector2(x + (coinRadius * 2f) + gap, y), color);
        }

        private void DrawProfileFooterHints(
            GraphicsDrawer batch,
            Rectangle popup,
            Font font,
            int size)
        {
            // The hint scale is capped at 1 rather than 1.06. At size 18 and scale 1, round(17 ×
            // 1) = 17, clamped to 12..17. The Y position sits just under the popup, but is limited
            // so the hint row stays on screen.
            Font hintFont = GameApp.MonoFont ?? font;
            float uiScale = Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1f);
            int hintSize = Math.Clamp((int)MathF.Round((size - 1) * uiScale), 12, 17);
            float hintY = Math.Min(GameApp.ScreenHeight - (hintSize + 12f), popup.Bottom + MathF.Max(10f, hintSize * 0.7f));
            Color hintColor = new Color(255, 255, 255);

            float confirmWidth = EstimateHintWidth(hintFont, "Enter", "Close", hintSize);
            float backWidth = EstimateHintWidth(
                hintFont,
                GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiBack),
                "Back",
                hintSize);
            // The logout hint and its width are only included while signed in, and its key label
            // matches what IsLogoutShortcutPressed listens for: Y on a controller, L otherwise.
            float logoutWidth = GameApp.IsAccountLoggedIn
                ? EstimateHintWidth(hintFont, GameApp.ControllerConnected ? "Y" : "L", "Logout", hintSize)
                : 0f;
            float totalWidth = confirmWidth + backWidth + logoutWidth;
            // The estimated total is centered under the popup, then kept at least 8 pixels from
            // both screen edges.
            float cursorX = popup.X + ((popup.Width - totalWidth) * 0.5f);
            cursorX = Math.Clamp(cursorX, 8f, Math.Max(8f, GameApp.ScreenWidth - totalWidth - 8f));

            // DrawInputHint returns the X where the next hint starts, so the hints chain left to
            // right.
            cursorX = GameApp.DrawInputHint(
                batch,
                hintFont,
                cursorX,
                hintY,
                "Enter",
                ControllerButton.PrimaryConfirm,
                "Close",
                hintColor,
                hintSize);
            cursorX = GameApp.DrawInputHint(
                batch,
                hintFont,
                cursorX,
                hintY,
                GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiBack),
                GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiBack) ?? ControllerButton.PrimaryBack,
                "Back",
                hintColor,
                hintSize);
            if (GameApp.IsAccountLoggedIn)
            {
                GameApp.DrawInputHint(
                    batch,
                    hintFont,
                    cursorX,
                    hintY,
                    GameApp.ControllerConnected ? "Y" : "L",
                    ControllerButton.PrimarySecondary,
                    "Logout",
                    hintColor,
                    hintSize);
            }
        }

        private bool IsLogoutShortcutPressed()
        {
            // With a controller connected, only its button is checked, and the L key is ignored.
            if (GameApp.ControllerConnected)
            {
                return GameApp.ControllerPressed(ControllerButton.PrimarySecondary);
            }

            return GameApp.RawKeyPressed(Keys.L);
        }

        private static float EstimateHintWidth(Font font, string keyLabel, string description, int size)
        {
            // Key labels are measured at a fixed size of 14 and padded by 20 for the key box. For
            // a key 30 wide and a description 40 wide, the result is 50 + 6 + 40 + 8 + 18 = 122.
            int keyTextSize = 14;
            float textWidth = Math.Max(1f, font.MeasureString(keyLabel, (uint)keyTextSize).X);
            float keyVisualWidth = MathF.Ceiling(textWidth + 20f);
            float descWidth = Math.Max(1f, font.MeasureString(description, (uint)size).X);
            return keyVisualWidth + 6f + descWidth + 8f + 18f;
        }

        private Rectangle GetPopupRect()
        {
            const int topMargin = 20;
            int nameBarHeight = Math.Clamp((int)MathF.Round(58f * UiScale), 44, 58);
            int afterNameGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            int statsCellHeight = Math.Clamp((int)MathF.Round(36f * UiScale), 30, 38);
            int statValuesHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 44);
            const int statsPadding = 10;
            const int statsGapY = 8;
            const int statsStripBottomPadding = 10;
            int statsStripHeight = statsPadding + statsCellHeight + statsGapY + statValuesHeight + statsStripBottomPadding;
            int afterStatsGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            int footerRowHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 32);

            int panelHeight = nameBarHeight + afterNameGap + statsStripHeight + afterStatsGap + footerRowHeight;
            // At a scale of 1 this is 20 + 214 + 10 = 244 before responsive clamping and the
            // animation are applied.
            float popupHeight = topMargin + panelHeight + 10f;
            Rectangle popupBaseRect = BuildResponsivePopupRect(targetWidth: 580f * UiScale, targetHeight: popupHeight, minWidth: 410f, minHeight: 180f, horizontalMargin: 18f, bottomReserve: 18f, topMargin: 84f);
            return ApplyPopupAnimation(popupBaseRect, popupAnim, closing);
        }

        private void BeginClose()
        {
            closing = true;
        }

        private void FinalizeClose()
        {
            // The callback runs after the popup is removed, and receives whether logout happened
            // along with the recorded message; the back and confirm paths leave the flag false.
            GameApp.ClosePopup(this);
            onClosed?.Invoke(loggedOut, closeMessage);
        }
    }
}
