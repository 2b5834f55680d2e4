/*
 * Runs a modal popup where the player types a name, then either continues to single-player,
 * single-player mode setup or the multiplayer menu, or cancels. Update reads keyboard, mouse and
 * controller input each frame and moves focus between two rows: the text field (row 0) and a row
 * of three actions (Continue, Cancel, Random). Draw rebuilds the same popup and field rectangles
 * from UiScale and renders them with the cursor and footer hints. Closing is two-phase:
 * BeginClosePopup sets a flag, the close animation runs, and only then does FinalizeClosePopup
 * remove the popup and, if Continue was chosen, save the name and change scene.
 */
using System;
using System.Linq;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;

namespace Absorb
{
    internal sealed class NameEntryPopupScene : AbsorbScene
    {
        /// <summary>
        /// Picks where ConfirmAndContinue sends the player; Singleplayer and SingleplayerSetup
        /// share the "Singleplayer" title.
        /// </summary>
        internal enum TargetMode
        {
            Singleplayer,
            SingleplayerSetup,
            Multiplayer
        }

        private readonly TargetMode targetMode;
        private readonly Action onClosed;
        /// <summary>
        /// Edited copy of the name; it reaches GameApp only through ConfirmAndContinue, so Cancel
        /// and Back discard edits.
        /// </summary>
        private string pendingName;
        /// <summary>
        /// 0 is the text field and 1 is the action row; Update clamps it to that range.
        /// </summary>
        private int selectedRow;
        /// <summary>
        /// 0 Continue, 1 Cancel, 2 Random, matching ExecuteSelectedAction and the footer label
        /// switch in Draw.
        /// </summary>
        private int selectedActionIndex;
        /// <summary>
        /// Last stick and POV readings are passed by reference to the GameApp step helpers, which
        /// need them from frame to frame.
        /// </summary>
        private float previousStickX;
        private float previousPovX;
        private float previousStickY;
        private float previousPovY;
        private float blinkTime;
        /// <summary>
        /// Animation progress shared by the overlay alpha, the popup rectangle and the close-finish
        /// check.
        /// </summary>
        private float popupAnim;
        private bool closing;
        private bool pendingContinue;

        /// <summary>
        /// Fits a 1366x768 reference: at 1920x1080 the ratio is min(1.406, 1.406) and is capped at
        /// 1.06, and at 800x600 it is min(0.586, 0.781), raised to 0.72.
        /// </summary>
        private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

        public NameEntryPopupScene(AbsorbGame game, TargetMode targetMode, Action onClosed = null) : base(game, "NameEntryPopup")
        {
            this.targetMode = targetMode;
            this.onClosed = onClosed;
            pendingName = game.PlayerName;
            IsPopup = true;
        }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            float dt = ClampDt(frameTime);
            blinkTime += dt;
            // While closing, input is ignored and the scene waits only for the animation to reach
            // the point where the popup can be removed.
            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
            if (closing)
            {
                if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                {
                    FinalizeClosePopup();
                }

                return;
            }
            Rectangle popup = GetPopupRect();
            // Field geometry must match Draw and GetPopupRect; at scale 0.72, 42*0.72 = 30.24
            // rounds to 30 and is raised to 34.
            int fieldHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
            Rectangle field = new Rectangle(popup.X + 26, popup.Y + (int)MathF.Round(108f * UiScale), popup.Width - 52, fieldHeight);
            // Back is checked before anything else, so it always closes without continuing, even
            // while typing.
            if (GameApp.UiBackPressed())
            {
                GameApp.PlayUiBackSound();
                BeginClosePopup();
                return;
            }
            // A keystroke that types into the name suppresses navigation this frame, so it is not
            // also read as a row or action move.
            bool textInputIntent = selectedRow == 0 && HasNameTextInputIntent();
            int verticalStep = textInputIntent ? 0 : GetVerticalStep();
            if (verticalStep != 0)
            {
                selectedRow = Math.Clamp(selectedRow + verticalStep, 0, 1);
                GameApp.PlayUiNavigateSound();
            }
            int navStep = textInputIntent ? 0 : GetHorizontalStep();
            // Horizontal steps only move between actions on row 1; on row 0 they are ignored.
            if (selectedRow == 1 && navStep != 0)
            {
                selectedActionIndex = Math.Clamp(selectedActionIndex + navStep, 0, 2);
                GameApp.PlayUiNavigateSound();
            }
            if (selectedRow == 0)
            {
                pendingName = UpdateTextInput(pendingName, 16);
            }
            // Controller Y randomizes from either row, but R only counts off the text field, where
            // it would otherwise be typed as a letter.
            if ((GameApp.ControllerConnected && GameApp.ControllerPressed(ControllerButton.Y)) || (selectedRow != 0 && GameApp.RawKeyPressed(Keys.R)))
            {
                // Random.Next excludes the upper bound, giving Player-1000 to Player-9998.
                pendingName = $"Player-{Random.Shared.Next(1000, 9999)}";
                selectedActionIndex = 2;
                GameApp.PlayUiConfirmSound();
                return;
            }
            if (GameApp.RawMouseClickedLeft())
            {
                Vector2 mousePosition = GameApp.MousePosition();
                // Clicking the field focuses it and ends the frame, so the same frame's confirm is
                // not processed.
                if (Contains(field, mousePosition))
                {
                    selectedRow = 0;
                    return;
                }
            }
            if (GameApp.UiConfirmPressed())
            {
                // Confirm on the field only moves focus to the action row; a second confirm runs
                // the focused action.
                if (selectedRow == 0)
                {
                    selectedRow = 1;
                    GameApp.PlayUiNavigateSound();
                    return;
                }
                ExecuteSelectedAction(selectedActionIndex);
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }
            Rectangle overlay = new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight);
            Rectangle popup = GetPopupRect();
            int fieldHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
            Rectangle field = new Rectangle(popup.X + 26, popup.Y + (int)MathF.Round(108f * UiScale), popup.Width - 52, fieldHeight);
            // Shapes are drawn in one batch pass and text in a second, so text sits above the
            // field fill.
            batch.Begin();
            batch.DrawRectangle(overlay, new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
            DrawPopupPanelBackground(batch, popup, 12f, PopupOverlayAlpha(198, popupAnim), PopupOverlayAlpha(95, popupAnim));
            batch.DrawRectangleRounded(field, 7f, new Color(250, 252, 255, 255), true, 1f);
            batch.DrawRectangleRounded(field, 7f, selectedRow == 0 ? new Color(86, 151, 226, 240) : new Color(152, 166, 185, 230), false, selectedRow == 0 ? 2.2f : 1.8f);
            batch.End();
            batch.Begin();
            Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
            Font uiFont = GameApp.UiFont;
            int titleSize = Math.Clamp((int)MathF.Round(34f * UiScale), 24, 34);
            int labelSize = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16);
            int inputSize = Math.Clamp((int)MathF.Round(22f * UiScale), 16, 22);
            string focusedLabel = selectedActionIndex switch
            {
                1 => "Cancel",
                2 => "Random",
                _ => "Continue"
            };
            string targetLabel = targetMode == TargetMode.Multiplayer ? "Multiplayer" : "Singleplayer";
            batch.DrawString($"Set Name - {targetLabel}", titleFont, titleSize, new Vector2(popup.X + 24, popup.Y + 20f * UiScale), new Color(47, 59, 76, 255));
            batch.DrawString("Choose your player name before launching.", uiFont, labelSize, new Vector2(popup.X + 26, popup.Y + 74f * UiScale), new Color(96, 107, 124, 255));
            // The cursor toggles every 1/2.2 ≈ 0.45 s; e.g. blinkTime 0.5 gives (int)1.1 = 1, so
            // no bar is drawn.
            string cursor = ((int)(blinkTime * 2.2f) % 2 == 0) ? "|" : string.Empty;
            string displayName = pendingName + cursor;
            // Measured with the cursor appended, so the visible tail stays at the caret end when
            // the name is too wide.
            string fittedName = FitInputText(uiFont, displayName, inputSize, field.Width - 24);
            batch.DrawString(fittedName,
                             uiFont,
                             inputSize,
                             new Vector2(field.X + 12, field.Y + Math.Max(4f, (field.Height - inputSize) * 0.35f)),
                             new Color(50, 62, 79, 255));
            // The confirm hint reads "Next" on the field and the focused action's name on the
            // action row.
            DrawPopupFooterHints(
                batch,
                popup,
                selectedRow == 1 ? focusedLabel : "Next",
                "Cancel",
                false,
                "Navigate",
                false,
                popupAnim,
                12f);
            batch.End();
        }

        private int GetHorizontalStep()
        {
            return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
        }

        private int GetVerticalStep()
        {
            return GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
        }

        /// <summary>
        /// Continue and Cancel both start the close animation; only Continue sets pendingContinue
        /// so FinalizeClosePopup goes on to ConfirmAndContinue. Random replaces the name and leaves
        /// the popup open.
        /// </summary>
        private void ExecuteSelectedAction(int actionIndex)
        {
            GameApp.PlayUiConfirmSound();
            switch (actionIndex)
            {
                case 0:
                    pendingContinue = true;
                    BeginClosePopup();
                    break;
                case 1:
                    BeginClosePopup();
                    break;
                case 2:
                    pendingName = $"Player-{Random.Shared.Next(1000, 9999)}";
                    break;
            }
        }

        /// <summary>
        /// A blank or whitespace name falls back to the current GameApp.PlayerName before it is
        /// stored.
        /// </summary>
        private void ConfirmAndContinue()
        {
            if (string.IsNullOrWhiteSpace(pendingName))
            {
                pendingName = GameApp.PlayerName;
            }
            GameApp.SetPlayerName(pendingName);
            if (targetMode == TargetMode.Singleplayer)
            {
                string mode = GameApp.GetSinglePlayerGameMode();
                GameApp.ChangeScene(new SinglePlayerScreen(GameApp, mode));
                return;
            }
            if (targetMode == TargetMode.SingleplayerSetup)
            {
                // Setup mode opens the mode popup first; its callback stores the chosen mode and
                // then opens the single-player screen with it.
                GameApp.ShowPopup(new SinglePlayerModePopupScene(
                    GameApp,
                    GameApp.GetSinglePlayerGameMode(),
                    mode =>
                    {
                        GameApp.SetSinglePlayerGameMode(mode, true);
                        GameApp.ChangeScene(new SinglePlayerScreen(GameApp, mode));
                    }));
                return;
            }
            GameApp.ChangeScene(new MultiplayerMenuScreen(GameApp));
        }

        /// <summary>
        /// Typed characters are appended until the limit is reached and extra ones dropped; a
        /// Backspace press then removes one trailing character.
        /// </summary>
        private string UpdateTextInput(string current, int maxLength)
        {
            string value = current;
            foreach (char c in GameApp.GetTypedCharacters(true, true, true, false, true, true, false, false, true))
            {
                if (value.Length >= maxLength) break;
                value += c;
            }
            if (GameApp.RawKeyPressed(Keys.BackSpace) && value.Length > 0)
            {
                value = value.Substring(0, value.Length - 1);
            }
            return value;
        }

        /// <summary>
        /// Returns true if any key that can produce a name character, or Backspace, was pressed
        /// this frame.
        /// </summary>
        private bool HasNameTextInputIntent()
        {
            if (GameApp.RawKeyPressed(Keys.BackSpace) ||
                GameApp.RawKeyPressed(Keys.Space) ||
                GameApp.RawKeyPressed(Keys.Hyphen) ||
                GameApp.RawKeyPressed(Keys.LBracket) ||
                GameApp.RawKeyPressed(Keys.RBracket) ||
                GameApp.RawKeyPressed(Keys.Semicolon) ||
                GameApp.RawKeyPressed(Keys.Comma) ||
                GameApp.RawKeyPressed(Keys.Period) ||
                GameApp.RawKeyPressed(Keys.Quote) ||
                GameApp.RawKeyPressed(Keys.Slash) ||
                GameApp.RawKeyPressed(Keys.BackSlash) ||
                GameApp.RawKeyPressed(Keys.Tilde) ||
                GameApp.RawKeyPressed(Keys.Equal))
            {
                return true;
            }
            for (Keys key = Keys.A; key <= Keys.Z; key++)
            {
                if (GameApp.RawKeyPressed(key))
                {
                    return true;
                }
            }
            return new[]
            {
                Keys.Num0, Keys.Num1, Keys.Num2, Keys.Num3, Keys.Num4,
                Keys.Num5, Keys.Num6, Keys.Num7, Keys.Num8, Keys.Num9,
                Keys.Numpad0, Keys.Numpad1, Keys.Numpad2, Keys.Numpad3, Keys.Numpad4,
                Keys.Numpad5, Keys.Numpad6, Keys.Numpad7, Keys.Numpad8, Keys.Numpad9
            }.Any(GameApp.RawKeyPressed);
        }

        private Rectangle GetPopupRect()
        {
            int fieldHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
            // The popup height is the field's top offset plus its height plus 10, leaving a
            // 10-pixel margin under the field.
            float height = MathF.Round(108f * UiScale) + fieldHeight + 10f;
            return ApplyPopupAnimation(BuildResponsivePopupRect(560f * UiScale, height, 390f, 150f, 18f, 18f, 76f), popupAnim, closing);
        }

        /// <summary>
        /// Trims from the front and prefixes "...", so the end of the text stays visible; e.g. for
        /// "abcdef" it tries "...bcdef", then "...cdef", until one fits or only "..." is left.
        /// </summary>
        private static string FitInputText(SFML.Game.Framework.Content.Font font, string value, int size, float maxWidth)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            if (font.MeasureString(value, (uint)size).X <= maxWidth)
            {
                return value;
            }
            string fitted = value;
            while (fitted.Length > 1)
            {
                string candidate = $"...{fitted[1..]}";
                if (font.MeasureString(candidate, (uint)size).X <= maxWidth)
                {
                    return candidate;
                }
                fitted = fitted[1..];
            }
            return "...";
        }

        private void BeginClosePopup()
        {
            closing = true;
        }

        /// <summary>
        /// The popup is removed and onClosed runs before any scene change, and pendingContinue is
        /// reset afterwards.
        /// </summary>
        private void FinalizeClosePopup()
        {
            GameApp.ClosePopup(this);
            onClosed?.Invoke();
            if (pendingContinue)
            {
                ConfirmAndContinue();
            }
            pendingContinue = false;
        }

        /// <summary>
        /// Inclusive on all four edges, so a click on the border counts as inside.
        /// </summary>
        private static bool Contains(Rectangle rect, Vector2 point)
        {
            return point.X >= rect.X && point.X <= rect.X + rect.Width && point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
        }
    }
}
