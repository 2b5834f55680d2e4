/*
 * Shows the account leaderboard as a modal popup: Initialize starts an asynchronous fetch, Update
 * polls that task each frame and turns its outcome into a stored result plus a status line, and
 * Draw renders either a spinner, an empty-state message or a table of up to ten top entries. When
 * the local player ranks below tenth and is not already listed, Draw adds a separator and that
 * player's own row. Draw and GetPopupRect compute the row count with the same formula, so the
 * table always fits the popup. Closing is two-phase: BeginClose only sets a flag, and
 * FinalizeClose runs once the closing animation reports it is done.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Scene.UI;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Absorb
{
    internal sealed class AccountLeaderboardPopupScene : AbsorbScene
    {
        private readonly Action onClosed;
        /// <summary>
        /// Non-null only while the request is in flight; Draw uses this to decide whether to show
        /// the spinner.
        /// </summary>
        private Task<AccountLeaderboardResult>? pendingLeaderboard;
        private AccountLeaderboardResult? leaderboard;
        /// <summary>
        /// Once set, Update stops reading input and only waits for the close animation to finish.
        /// </summary>
        private bool closing;
        private float popupAnim;
        /// <summary>
        /// Scale relative to a 1366x768 layout, clamped to 0.72..1.06; for example 1024x600 gives
        /// min(0.75, 0.78) = 0.75, and 1920x1080 gives about 1.405, clamped to 1.06.
        /// </summary>
        private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

        private readonly Spinner loadingSpinner;
        private string statusText = "Loading leaderboard...";

        public AccountLeaderboardPopupScene(AbsorbGame game, Action? onClosed = null)
            : base(game, "AccountLeaderboardPopup")
        {
            this.onClosed = onClosed;
            loadingSpinner = CreatePopupSpinner();
            IsPopup = true;
        }

        public override void Initialize()
        {
            base.Initialize();
            // The task is not awaited; Update checks IsCompleted every frame and picks up the
            // result on the scene's own update path.
            pendingLeaderboard = GameApp.GetAccountLeaderboardAsync();
        }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            _ = otherScreenHasFocus;
            _ = coveredByOtherScreen;

            float dt = ClampDt(frameTime);

            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
            loadingSpinner.Update(frameTime);

            // A faulted task shows the innermost exception's message and clears any result;
            // otherwise the result is stored and the status comes from the server message, with a
            // generic text when that message is blank.
            if (pendingLeaderboard != null && pendingLeaderboard.IsCompleted)
            {
                if (pendingLeaderboard.IsFaulted)
                {
                    string error = pendingLeaderboard.Exception?.GetBaseException().Message ?? "Unknown error.";
                    statusText = "Failed to load leaderboard: " + error;
                    leaderboard = null;
                }
                else
                {
                    leaderboard = pendingLeaderboard.Result!;
                    statusText = leaderboard.Success
                        ? $"Showing top {Math.Max(0, leaderboard.Top.Count)} players."
                        : string.IsNullOrWhiteSpace(leaderboard.Message)
                            ? "Leaderboard unavailable."
                            : leaderboard.Message;
                }

                // Clearing the task means the result is processed only once, and the spinner in
                // Draw stops.
                pendingLeaderboard = null;
            }

            // While closing, the early return ignores back and confirm, so a second press cannot
            // restart the close.
            if (closing)
            {
                if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                {
                    FinalizeClose();
                }
                return;
            }

            if (GameApp.UiBackPressed() || GameApp.UiConfirmPressed())
            {
                BeginClose();
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            Rectangle popupRect = GetPopupRect();
            int rowHeight = 34;
            // Up to ten top entries, plus two extra rows (separator and own row) when the player's
            // rank is above 10, clamped to 4..12; for example 3 entries with own rank 25 gives 5,
            // and 10 entries with own rank 15 gives 12. This must match the formula in
            // GetPopupRect.
            int visibleRows = leaderboard != null && leaderboard.Success
                ? Math.Clamp(Math.Min(10, leaderboard.Top.Count) + (leaderboard.Self != null && leaderboard.Self.Rank > 10 ? 2 : 0), 4, 12)
                : 5;
            // 44 for the header area, the rows, and 20 of padding; 5 rows gives 44 + 170 + 20 =
            // 234.
            int tableHeight = 44 + (visibleRows * rowHeight) + 20;
            int panelY = popupRect.Y + 88;
            var tableRect = new Rectangle(popupRect.X + 24, panelY, popupRect.Width - 48, tableHeight);
            Rectangle headerRect = new Rectangle(tableRect.X, tableRect.Y, tableRect.Width, 36);

            // The first pass draws only shapes, so all text from the second pass lands on top of
            // them.
            batch.Begin();
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
            DrawPopupPanelBackground(batch, popupRect, 12f, PopupOverlayAlpha(198, popupAnim), PopupOverlayAlpha(95, popupAnim));
            batch.DrawRectangleRounded(tableRect, 10f, new Color(246, 250, 255, 246));
            batch.DrawRectangleRounded(tableRect, 10f, new Color(158, 174, 196, 210), false, 1.8f);
            batch.DrawRectangleRounded(headerRect, 8f, new Color(227, 236, 248, 236));
            batch.End();

            batch.Begin();
            Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
            Font uiFont = GameApp.UiFont;
            int titleSize = Math.Clamp((int)MathF.Round(32f * UiScale), 22, 32);
            int uiSize = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16);
            int rowFontSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);

            batch.DrawString("Leaderboard", titleFont, titleSize, new Vector2(popupRect.X + 24, popupRect.Y + 22), new Color(46, 60, 80));
            batch.DrawString(statusText, uiFont, uiSize, new Vector2(popupRect.X + 24, popupRect.Y + 58), new Color(94, 108, 126));

            float rankX = tableRect.X + 16f;
            float nameX = tableRect.X + 74f;
            // The K/D and mass columns are anchored to the table's right edge, so they keep their
            // place when the popup width changes.
            float kdX = tableRect.X + tableRect.Width - 220f;
            float massX = tableRect.X + tableRect.Width - 88f;

            DrawTableHeader(batch, uiFont, rowFontSize, headerRect, rankX, nameX, kdX, massX);

            // Priority: spinner while loading, then the empty message for a failed, missing or
            // empty result, then the rows.
            if (pendingLeaderboard != null)
            {
                DrawSpinnerCentered(loadingSpinner, frameTime, batch, new Vector2(tableRect.X + (tableRect.Width * 0.5f), tableRect.Y + (tableRect.Height * 0.5f)));
            }
            else if (leaderboard == null || !leaderboard.Success || leaderboard.Top.Count == 0)
            {
                string emptyText = "No leaderboard data available.";
                float textWidth = Math.Max(1f, uiFont.MeasureString(emptyText, (uint)rowFontSize).X);
                batch.DrawString(
                    emptyText,
                    uiFont,
                    rowFontSize,
                    new Vector2(tableRect.X + ((tableRect.Width - textWidth) * 0.5f), tableRect.Y + 62),
                    new Color(108, 121, 138));
            }
            else
            {
                int topCount = Math.Min(10, leaderboard.Top.Count);
                for (int i = 0; i < topCount; i++)
                {
                    AccountLeaderboardEntry entry = leaderboard.Top[i];
                    // Rows start 8 pixels below the header; each rect is 4 pixels shorter than the
                    // row pitch, which leaves a gap between highlights.
                    int rowY = headerRect.Bottom + 8 + (i * rowHeight);
                    var rowRect = new Rectangle(tableRect.X + 6, rowY, tableRect.Width - 12, rowHeight - 4);
                    bool highlight = IsSelfEntry(entry);
                    DrawLeaderboardRow(batch, uiFont, rowRect, entry, rowFontSize, rankX, nameX, kdX, massX, highlight);
                }

                // The own row is appended only when the player ranks beyond tenth and no top entry
                // has the same name ignoring case. The separator sits 4 pixels below the last top
                // row, and the own row sits 10 pixels below the separator.
                if (leaderboard.Self != null
                    && leaderboard.Self.Rank > 10
                    && !leaderboard.Top.Any(e => string.Equals(e.Username, leaderboard.Self.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    int separatorY = headerRect.Bottom + 8 + (topCount * rowHeight) + 4;
                    batch.DrawLine(new Vector2(tableRect.X + 12f, separatorY), new Vector2(tableRect.Right - 12f, separatorY), new Color(154, 170, 191, 180), 1.6f);

                    var selfRect = new Rectangle(tableRect.X + 6, separatorY + 10, tableRect.Width - 12, rowHeight - 4);
                    DrawLeaderboardRow(batch, uiFont, selfRect, leaderboard.Self, rowFontSize, rankX, nameX, kdX, massX, highlight: true);
                }
            }

            DrawPopupFooterHints(
                batch,
                popupRect,
                "Close",
                "Close",
                false,
                "Navigate",
                false,
                popupAnim,
                12f);

            batch.End();
        }

        private void DrawTableHeader(GraphicsDrawer batch, Font uiFont, int size, Rectangle headerRect, float rankX, float nameX, float kdX, float massX)
        {
            // Text is placed 34% of the way into the header's spare height, and never closer than
            // 2 pixels to its top.
            float y = headerRect.Y + Math.Max(2f, (headerRect.Height - size) * 0.34f);
            var headerColor = new Color(66, 82, 104);

            batch.DrawString("Rank", uiFont, size, new Vector2(rankX, y), headerColor);
            batch.DrawString("Player", uiFont, size, new Vector2(nameX, y), headerColor);
            batch.DrawString("K/D", uiFont, size, new Vector2(kdX, y), headerColor);
            batch.DrawString("Top Mass", uiFont, size, new Vector2(massX, y), headerColor);
        }

        private void DrawLeaderboardRow(
            GraphicsDrawer batch,
            Font uiFont,
            Rectangle rowRect,
            AccountLeaderboardEntry entry,
            int rowFontSize,
            float rankX,
            float nameX,
            float kdX,
            float massX,
            bool highlight)
        {
            if (highlight)
            {
                batch.DrawRectangleRounded(rowRect, 7f, new Color(109, 163, 229, 110));
            }

            float rowTextY = rowRect.Y + Math.Max(1f, (rowRect.Height - rowFontSize) * 0.28f);
            Color textColor = highlight ? new Color(38, 57, 84) : new Color(62, 77, 98);
            // A rank of zero or below is displayed as #1.
            string rankText = $"#{Math.Max(1, entry.Rank)}";
            string kdText = FormatKillDeathRatio(entry.Kills, entry.Deaths);

            batch.DrawString(rankText, uiFont, rowFontSize, new Vector2(rankX, rowTextY), textColor);
            batch.DrawString(entry.Username, uiFont, rowFontSize, new Vector2(nameX, rowTextY), textColor);
            batch.DrawString(kdText, uiFont, rowFontSize, new Vector2(kdX, rowTextY), textColor);
            batch.DrawString(entry.TopMass.ToString(), uiFont, rowFontSize, new Vector2(massX, rowTextY), textColor);
        }

        /// <summary>
        /// A guest never gets a highlighted row; otherwise the entry's name is matched against the
        /// account name, ignoring case.
        /// </summary>
        private bool IsSelfEntry(AccountLeaderboardEntry entry)
        {
            if (!GameApp.IsAccountLoggedIn)
            {
                return false;
            }

            return string.Equals(entry.Username, GameApp.AccountUsername, StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatKillDeathRatio(int kills, int deaths)
        {
            // With no deaths the ratio is the kill count, so 7 kills and 0 deaths shows "7.00",
            // and 5 kills and 2 deaths shows "2.50". The formatting uses the current culture's
            // decimal separator.
            float ratio = deaths <= 0 ? kills : kills / MathF.Max(1f, deaths);
            return ratio.ToString("0.00");
        }

        private Rectangle GetPopupRect()
        {
            // Popup height is 88 for the title and status text, plus the table, plus 10; with 5
            // rows that is 88 + 234 + 10 = 332 before responsive clamping and the open/close
            // animation are applied.
            int rowCount = leaderboard != null && leaderboard.Success
                ? Math.Clamp(Math.Min(10, leaderboard.Top.Count) + (leaderboard.Self != null && leaderboard.Self.Rank > 10 ? 2 : 0), 4, 12)
                : 5;
            int tableHeight = 44 + (rowCount * 34) + 20;
            float popupHeight = 88f + tableHeight + 10f;
            Rectangle popupBaseRect = BuildResponsivePopupRect(targetWidth: 760f * UiScale, targetHeight: popupHeight, minWidth: 520f, minHeight: 220f, horizontalMargin: 18f, bottomReserve: 18f, topMargin: 76f);
            return ApplyPopupAnimation(popupBaseRect, popupAnim, closing);
        }

        private void BeginClose()
        {
            closing = true;
        }

        /// <summary>
        /// The popup is removed before the callback runs, so the callback sees the popup stack
        /// without this scene.
        /// </summary>
        private void FinalizeClose()
        {
            GameApp.ClosePopup(this);
            onClosed?.Invoke();
        }
    }
}
