/*
 * A modal popup asking whether to leave the server, with a Yes/No choice held in selectedButton,
 * where 0 is Yes and 1 is No. Update moves the selection from horizontal input and starts the
 * close animation on confirm or back. Once ShouldFinalizePopupClose reports the animation done, it
 * removes the popup and runs exactly one of the two callbacks. Draw and Update both rebuild the
 * panel rectangle from popupAnim each frame, so the animation state drives both layout and fading.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;

namespace Absorb
{
    internal sealed class LeaveServerConfirmPopupScene : AbsorbScene
    {
        private readonly Action onYes;
        private readonly Action onNo;
        private int selectedButton;
        private float popupAnim;
        private bool closing;
        private bool accepted;
        private float previousStickX;
        private float previousPovX;
        /// <summary>
        /// For example, 1920x1080 gives min(1.405, 1.406), which is clamped to 1.06, while 1024x600
        /// gives min(0.75, 0.78) = 0.75.
        /// </summary>
        private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

        public LeaveServerConfirmPopupScene(AbsorbGame game, Action onYes, Action onNo)
            : base(game, "LeaveServerConfirmPopup")
        {
            // Both callbacks are required because FinalizeClosePopup invokes one of them
            // unconditionally.
            this.onYes = onYes ?? throw new ArgumentNullException(nameof(onYes));
            this.onNo = onNo ?? throw new ArgumentNullException(nameof(onNo));
            IsPopup = true;
        }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            float dt = ClampDt(frameTime);
            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);

            // While closing, input is skipped, so a repeated confirm or back press cannot change
            // accepted mid-animation.
            if (closing)
            {
                if (ShouldFinalizePopupClose(GetPanelRect(), popupAnim))
                {
                    FinalizeClosePopup();
                }
                return;
            }

            int horizontalStep = GetHorizontalStep();
            if (horizontalStep != 0)
            {
                // Clamping instead of wrapping means pressing right on No stays on No.
                selectedButton = Math.Clamp(selectedButton + horizontalStep, 0, 1);
            }

            if (GameApp.UiConfirmPressed())
            {
                // Confirm takes the highlighted button, but back always counts as No whatever is
                // highlighted.
                accepted = selectedButton == 0;
                BeginClosePopup();
                return;
            }

            if (GameApp.UiBackPressed())
            {
                accepted = false;
                BeginClosePopup();
                return;
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            Rectangle panelRect = GetPanelRect();

            batch.Begin();
            batch.DrawRectangle(
                new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight),
                new Color(7, 12, 19, PopupOverlayAlpha(179, popupAnim)));
            DrawPopupPanelBackground(
                batch,
                panelRect,
                12f,
                PopupOverlayAlpha(198, popupAnim),
                PopupOverlayAlpha(95, popupAnim));

            Font titleFont = GameApp.TitleFont ?? GameApp.UiFont!;
            // At UiScale 0.72 this gives round(28.8) = 29; at 1.06 it gives 42, which is capped to
            // 40.
            int titleSize = Math.Clamp((int)MathF.Round(40f * UiScale), 24, 40);
            batch.DrawString(
                "Leave Server",
                titleFont,
                titleSize,
                new Vector2(panelRect.X + 28, panelRect.Y + 22f * UiScale),
                new Color(45, 58, 75, 255));

            int messageSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
            // The width allows 30 pixels of margin on each side, matching the 30-pixel left offset
            // used below.
            string message = FitTextByWidth(GameApp.UiFont!, "Are you sure you want to leave this server?", messageSize, panelRect.Width - 60);
            batch.DrawString(
                message,
                GameApp.UiFont!,
                messageSize,
                new Vector2(panelRect.X + 30, panelRect.Y + 88f * UiScale),
                new Color(82, 94, 109, 255));

            // The confirm hint names the action it will trigger, so it reads "Yes" or "No"
            // depending on the selection.
            string confirmLabel = selectedButton == 0 ? "Yes" : "No";
            DrawPopupFooterHints(
                batch,
                panelRect,
                confirmLabel,
                "Cancel",
                false,
                "Navigate",
                false,
                popupAnim,
                12f);
            batch.End();
        }

        private Rectangle GetPanelRect()
        {
            int messageSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
            // The height needed is the message's top offset plus one line of message text and a
            // 10-pixel gap, so the panel grows to fit the message line.
            float requiredContentHeight = 88f * UiScale + messageSize + 10f;
            Rectangle panelRect = BuildResponsivePopupRect(
                760f * UiScale,
                requiredContentHeight,
                420f,
                150f,
                18f,
                18f,
                76f);
            // The static layout is passed through the animation on every call, so Update's close
            // check and Draw see the same animated rectangle.
            return ApplyPopupAnimation(panelRect, popupAnim, closing);
        }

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

            string candidate = text;
            // Characters are trimmed from the end one at a time until the text plus "..." fits. If
            // nothing fits down to one character, only "..." is returned.
            while (candidate.Length > 1)
            {
                candidate = candidate[..^1];
                string ellipsized = candidate + "...";
                if (font.MeasureString(ellipsized, (uint)size).X <= maxWidth)
                {
                    return ellipsized;
                }
            }

            return "...";
        }

        private int GetHorizontalStep()
        {
            // The previous axis values are fields passed by reference, so the helper can update
            // them and they carry over between frames of this scene.
            return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
        }

        private void BeginClosePopup()
        {
            closing = true;
        }

        private void FinalizeClosePopup()
        {
            // The popup is removed before the callback runs, so the callback sees this scene
            // already closed.
            GameApp.ClosePopup(this);
            if (accepted)
            {
                onYes();
            }
            else
            {
                onNo();
            }
        }
    }
}
