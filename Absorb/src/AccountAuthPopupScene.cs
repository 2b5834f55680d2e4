/*
 * Runs a modal login popup. Each Update frame advances the animation timers and polls any pending
 * asynchronous login task, then handles back, navigation, text entry, mouse clicks and confirm
 * across four rows: username, password, the keep-signed-in toggle and the register link. Draw
 * repaints the same rows from the shared layout helpers, so GetPopupRect and GetLayoutRects must
 * agree for clicks to land on what is drawn. Opening registration sets two flags that freeze both
 * input handling and drawing until the register popup's callback clears them. Closing happens in
 * two phases: BeginClose starts the exit animation, and FinalizeClose then removes the popup and
 * reports success and the status text to the optional callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene.UI;

namespace Absorb
{
    /// <summary>
    /// Compact login popup.
    /// </summary>
    internal sealed class AccountAuthPopupScene : AbsorbScene
    {
        /// <summary>
        /// Length in seconds of the horizontal error shake. TriggerErrorShake resets the timer to
        /// this value, and GetPopupRect passes both the timer and this duration to
        /// ApplyHorizontalShake.
        /// </summary>
        private const float ErrorShakeDuration = 0.34f;

        /// <summary>
        /// Called once from FinalizeClose with the success flag and the final status text. It may
        /// be null, in which case closing reports nothing.
        /// </summary>
        private readonly Action<bool, string>? onCompleted;

        private string username;
        private string password = string.Empty;
        private bool keepSignedIn;
        /// <summary>
        /// Focused row: 0 is username, 1 is password, 2 is the keep-signed-in toggle and 3 is the
        /// register link. Keyboard and pad navigation clamp it to 0..3.
        /// </summary>
        private int selectedRow;
        /// <summary>
        /// Set by BeginClose. From then on Update only polls the auth task and waits for the exit
        /// animation before calling FinalizeClose.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Set only from an auth result, and reset to false after a successful registration. Its
        /// value at close time is what onCompleted receives.
        /// </summary>
        private bool success;

        private string status = "Enter your account to login.";
        /// <summary>
        /// This flag and suspendWhileRegister are set together in OpenRegisterPopup and cleared
        /// together in its callback. The first prevents a second register popup; the second makes
        /// Update and Draw return early.
        /// </summary>
        private bool registerPopupOpen;
        private bool suspendWhileRegister;
        private float popupAnim;
        private float blinkTime;
        /// <summary>
        /// Kept between frames and passed by ref to GetUiVerticalNavigationStep together with
        /// previousPovY.
        /// </summary>
        private float previousStickY;
        private float previousPovY;
        /// <summary>
        /// Non-null while a login request is in flight. Update polls it every frame and nulls it
        /// once the result is handled; while it is set, all input except back is ignored.
        /// </summary>
        private Task<AccountAuthResult>? pendingAuth;
        private float errorShakeTimer;

        /// <summary>
        /// Example: at 1024x600 the value is min(0.75, 0.78) = 0.75. At 1920x1080 it is min(1.41,
        /// 1.41), clamped down to 1.06. At 800x480 it is about 0.59, clamped up to 0.72.
        /// </summary>
        private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

        public AccountAuthPopupScene(AbsorbGame game, Action<bool, string>? onCompleted = null)
            : base(game, "AccountAuthPopup")
        {
            this.onCompleted = onCompleted;
            // Prefills the username with the logged-in account name if there is one, otherwise
            // with the player name.
            username = game.IsAccountLoggedIn ? game.AccountUsername : game.PlayerName;
            keepSignedIn = game.KeepAccountSignedIn;
            IsPopup = true;
        }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            float dt = ClampDt(frameTime);
            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
            blinkTime += dt;
            errorShakeTimer = UpdateShakeTimer(errorShakeTimer, dt);

            // The task is polled before the closing check. This lets a success start the close in
            // the same frame, and a result that arrives during the exit animation still updates
            // status and success.
            if (pendingAuth is not null && pendingAuth.IsCompleted)
            {
                if (pendingAuth.IsFaulted)
                {
                    // GetBaseException unwraps the task's AggregateException, so the inner
                    // exception's message is the one shown.
                    status = "Auth error: " + (pendingAuth.Exception?.GetBaseException().Message ?? "Unknown error");
                    TriggerErrorShake();
                    GameApp.NotifyError("Login Error", status, 6f, NotificationAnchor.BottomRight, NotificationAnimationStyle.Slide);
                }
                else
                {
                    AccountAuthResult res = pendingAuth.Result;
                    // Falls back to a generic message when the server message is blank.
                    status = string.IsNullOrWhiteSpace(res.Message)
                        ? (res.Success ? "Signed in." : "Authentication failed.")
                        : res.Message;
                    success = res.Success;
                    if (res.Success)
                    {
                        GameApp.NotifySuccess("Logged In", "Welcome, " + GameApp.DisplayPlayerName + ".", 4.8f, NotificationAnchor.BottomRight, NotificationAnimationStyle.Bop);
                        // Only a successful result closes the popup; failures keep it open for
                        // another attempt.
                        BeginClose();
                    }
                    else if (res.IsBanned)
                    {
                        // The notification title prefers the server-returned name, then the typed
                        // name, then a fixed placeholder if both are blank.
                        string bannedUser = string.IsNullOrWhiteSpace(res.Username) ? username.Trim() : res.Username.Trim();
                        if (string.IsNullOrWhiteSpace(bannedUser))
                        {
                            bannedUser = "Username";
                        }

                        string reason = string.IsNullOrWhiteSpace(res.BanReason) ? "no reason provided" : res.BanReason.Trim();
                        string until = string.IsNullOrWhiteSpace(res.BanLength) ? "permanent" : res.BanLength.Trim();
                        string banMessage = "your banned for " + reason + " untill " + until;
                        status = banMessage;
                        TriggerErrorShake();
                        GameApp.NotifyError(bannedUser, banMessage, 7f, NotificationAnchor.BottomRight, NotificationAnimationStyle.Slide);
                    }
                    else
                    {
                        TriggerErrorShake();
                        GameApp.NotifyError("Login Error", status, 6f, NotificationAnchor.BottomRight, NotificationAnimationStyle.Slide);
                    }
                }

                // Clearing the task re-enables input from the next check onward and prevents the
                // result being handled twice.
                pendingAuth = null;
            }

            if (closing)
            {
                // Waits until the exit animation reports it is done before removing the popup.
                if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                {
                    FinalizeClose();
                }
                return;
            }

            // Skips all input while the register popup is up, including back, so back only acts on
            // the top popup.
            if (suspendWhileRegister)
            {
                return;
            }

            // Back is checked before the pending-auth guard, so the user can cancel even while a
            // login is in flight.
            if (GameApp.UiBackPressed())
            {
                status = "Cancelled.";
                BeginClose();
                return;
            }

            if (pendingAuth is not null || registerPopupOpen)
            {
                return;
            }

            bool textIntent = HasTextInputIntent();
            // Block vertical navigation if we are typing text.
            int navStep = textIntent ? 0 : GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
            if (navStep != 0)
            {
                // Navigation clamps rather than wraps; for example, pressing down on row 3 stays
                // on row 3. The sound still plays at either edge.
                selectedRow = Math.Clamp(selectedRow + navStep, 0, 3);
                GameApp.PlayUiNavigateSound();
            }

            // Only the focused field receives typed characters, up to 28 for the username and 32
            // for the password. Dots are allowed in the username but not in the password.
            if (selectedRow == 0)
            {
                username = UpdateTextInput(username, 28, letters: true, digits: true, spaces: false, allowDots: true, allowHyphen: true, allowSpecial: true);
            }
            else if (selectedRow == 1)
            {
                password = UpdateTextInput(password, 32, letters: true, digits: true, spaces: false, allowDots: false, allowHyphen: true, allowSpecial: true);
            }

            // The R or Y shortcut is checked only on rows 2 and 3, so typing R into a text field
            // never opens registration.
            if (selectedRow >= 2 && IsRegisterShortcutPressed())
            {
                OpenRegisterPopup();
                return;
            }

            if (GameApp.RawMouseClickedLeft())
            {
                // Hit-testing uses the same animated and shaken rectangle as Draw, so clicks match
                // what is on screen even during a shake.
                var popup = GetPopupRect();
                GetLayoutRects(popup, out var userRect, out var passRect, out var keepRect, out var registerRect);
                var mouse = GameApp.MousePosition();
                if (Contains(userRect, mouse))
                {
                    selectedRow = 0;
                }
                else if (Contains(passRect, mouse))
                {
                    selectedRow = 1;
                }
                else if (Contains(keepRect, mouse))
                {
                    selectedRow = 2;
                    // A click on the toggle row flips the preference and saves it immediately,
                    // without waiting for login.
                    keepSignedIn = !keepSignedIn;
                    GameApp.SetKeepAccountSignedIn(keepSignedIn);
                    GameApp.PlayUiNavigateSound();
                }
                else if (Contains(registerRect, mouse))
                {
                    selectedRow = 3;
                    OpenRegisterPopup();
                    return;
                }
            }

            // Confirm on the username moves focus to the password, confirm on the password
            // submits, confirm on the toggle flips it, and confirm on the register row opens
            // registration.
            if (GameApp.UiConfirmPressed())
            {
                if (selectedRow == 0)
                {
                    selectedRow = 1;
                    GameApp.PlayUiNavigateSound();
                }
                else if (selectedRow == 1)
                {
                    ExecuteLogin();
                }
                else if (selectedRow == 2)
                {
                    keepSignedIn = !keepSignedIn;
                    GameApp.SetKeepAccountSignedIn(keepSignedIn);
                    GameApp.PlayUiNavigateSound();
                }
                else
                {
                    OpenRegisterPopup();
                }
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            // Nothing is drawn until a UI font is loaded, and no layout is computed either.
            if (GameApp.UiFont is null)
            {
                return;
            }

            // Stays hidden while the register popup covers it.
            if (suspendWhileRegister)
            {
                return;
            }

            var popup = GetPopupRect();
            GetLayoutRects(popup, out var userRect, out var passRect, out var keepRect, out var registerRect);

            // Font sizes scale with UiScale but are clamped, so at scale 0.72 the title is
            // round(24.48) = 24.
            int titleSize = Math.Clamp((int)MathF.Round(34f * UiScale), 24, 34);
            int labelSize = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16);
            int inputSize = Math.Clamp((int)MathF.Round(22f * UiScale), 16, 22);
            float titleY = popup.Y + Math.Clamp(20f * UiScale, 14f, 22f);

            // Shapes are drawn in the first batch and text in the second, so labels and carets
            // always sit on top of the fields.
            batch.Begin();
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
            DrawPopupPanelBackground(batch, popup, 12f, PopupOverlayAlpha(198, popupAnim), PopupOverlayAlpha(95, popupAnim));
            DrawInputRect(batch, userRect, selectedRow == 0);
            DrawInputRect(batch, passRect, selectedRow == 1);
            DrawToggleChip(batch, keepRect, keepSignedIn, selectedRow == 2);
            batch.End();

            batch.Begin();
            Font titleFont = GameApp.TitleFont ?? GameApp.UiFont!;
            Font uiFont = GameApp.UiFont!;
            batch.DrawString("Login", titleFont, titleSize, new Vector2(popup.X + 24, titleY), new Color(47, 59, 76, 255));

            // The caret toggles every 1/2.2 s. For example, a blinkTime of 0.5 gives int(1.1) = 1,
            // which is odd, so the caret is hidden.
            bool showCaret = ((int)(blinkTime * 2.2f) % 2) == 0;

            string usernameValue = username;
            // The password is shown only as asterisks. Because asterisks are never whitespace, the
            // placeholder appears only when the password is empty.
            string passwordMasked = new string('*', Math.Max(0, password.Length));
            string usernameText = usernameValue;
            string passwordText = passwordMasked;
            bool hasUsernameValue = !string.IsNullOrWhiteSpace(usernameValue);
            bool hasPasswordValue = !string.IsNullOrWhiteSpace(passwordMasked);

            if (!hasUsernameValue)
            {
                usernameText = "Username";
            }

            if (!hasPasswordValue)
            {
                passwordText = "Password";
            }

            Color textColor = hasUsernameValue ? new Color(50, 62, 79, 255) : new Color(112, 124, 140, 210);
            Color passColor = hasPasswordValue ? new Color(50, 62, 79, 255) : new Color(112, 124, 140, 210);

            batch.DrawString(usernameText, uiFont, inputSize, new Vector2(userRect.X + 12, userRect.Y + 8), textColor);
            batch.DrawString(passwordText, uiFont, inputSize, new Vector2(passRect.X + 12, passRect.Y + 8), passColor);

            batch.DrawString("Keep me signed in", uiFont, labelSize, new Vector2(keepRect.X + 12, keepRect.Y + 7), new Color(50, 62, 79, 255));

            // The register link highlights when row 3 is focused or the mouse is over it.
            DrawRegisterLink(batch, uiFont, registerRect, selectedRow == 3 || Contains(registerRect, GameApp.MousePosition()));

            if (showCaret && selectedRow == 0)
            {
                DrawCaret(batch, uiFont, inputSize, userRect, usernameValue);
            }

            if (showCaret && selectedRow == 1)
            {
                // The caret is measured against the masked text, so it sits after the last
                // asterisk rather than after the hidden characters.
                DrawCaret(batch, uiFont, inputSize, passRect, passwordMasked);
            }

            DrawPopupFooterHints(batch, popup, "Login", "Close", true, "Up/Down", false, popupAnim);

            batch.End();
        }

        private bool IsRegisterShortcutPressed()
        {
            // Controller Y opens registration while a pad is connected.
            if (GameApp.ControllerConnected)
            {
                // While a pad is connected, the R key is not checked at all.
                return GameApp.ControllerPressed(ControllerButton.Y);
            }
            // Keyboard: R-key shortcut.
            return GameApp.RawKeyPressed(Keys.R);
        }

        private void OpenRegisterPopup()
        {
            // Prevents stacking a second register popup if the shortcut and a click arrive
            // together.
            if (registerPopupOpen)
            {
                return;
            }

            registerPopupOpen = true;
            suspendWhileRegister = true;
            // The current username is passed in to prefill the register form. The callback clears
            // both suspend flags before it looks at the outcome.
            GameApp.ShowPopup(new AccountRegisterPopupScene(GameApp, username, (ok, message, registeredUser) =>
            {
                registerPopupOpen = false;
                suspendWhileRegister = false;
                if (ok)
                {
                    success = false;
                    // After a successful registration the user must still log in: success stays
                    // false, the password is cleared and focus returns to the username.
                    status = string.IsNullOrWhiteSpace(message) ? "Registered. You can now login." : message;
                    if (!string.IsNullOrWhiteSpace(registeredUser))
                    {
                        username = registeredUser;
                    }
                    password = string.Empty;
                    selectedRow = 0;
                }
                else if (!string.IsNullOrWhiteSpace(message) && !message.Equals("Cancelled.", StringComparison.OrdinalIgnoreCase))
                {
                    // Failures show their message, but a cancel (matched case-insensitively
                    // against "Cancelled.") leaves the previous status as it was.
                    status = message;
                }
            }));
        }

        private void ExecuteLogin()
        {
            // Whitespace-only input counts as empty in both fields.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                status = "Username and password are required.";
                TriggerErrorShake();
                GameApp.NotifyError("Login Error", status, 5.5f, NotificationAnchor.BottomRight, NotificationAnimationStyle.Slide);
                return;
            }

            // The toggle preference is saved before the request is sent, whatever the outcome.
            GameApp.SetKeepAccountSignedIn(keepSignedIn);
            status = "Logging in...";
            // Only the username is trimmed; the password is sent exactly as typed.
            pendingAuth = GameApp.LoginOrRegisterAccountAsync(username.Trim(), password, register: false, email: "", keepSignedIn: keepSignedIn);
        }

        private static void DrawInputRect(GraphicsDrawer batch, Rectangle rect, bool selected)
        {
            // Draws a filled background, then a thicker blue outline when the field is focused.
            batch.DrawRectangleRounded(rect, 7f, new Color(250, 252, 255, 255), true);
            batch.DrawRectangleRounded(rect, 7f,
                selected ? new Color(86, 151, 226, 240) : new Color(152, 166, 185, 230),
                false,
                selected ? 2.2f : 1.8f);
        }

        private Rectangle GetPopupRect()
        {
            int inputHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
            int sectionGap = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 28);
            int keepRowGap = Math.Clamp((int)MathF.Round(14f * UiScale), 10, 18);
            int keepRowHeight = Math.Clamp((int)MathF.Round(34f * UiScale), 30, 36);
            int registerLinkGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            int registerHeight = Math.Clamp((int)MathF.Round(22f * UiScale), 18, 24);
            // At scale 1.0 this is 94 + 42 + 24 + 42 + 14 + 34 + 10 + 22 + 10 = 292, which is the
            // stacked layout from GetLayoutRects plus 10 of bottom padding.
            float popupHeight = Math.Clamp((int)MathF.Round(94f * UiScale), 74, 104)
                              + inputHeight + sectionGap + inputHeight + keepRowGap + keepRowHeight
                              + registerLinkGap
                              + registerHeight + 10f;
            Rectangle popup = BuildResponsivePopupRect(620f * UiScale, popupHeight, 420f, 180f, 18f, 18f, 84f);
            // The open or close animation is applied first, then the shake offset, so the shake
            // moves the animated rectangle.
            return ApplyHorizontalShake(ApplyPopupAnimation(popup, popupAnim, closing), errorShakeTimer, ErrorShakeDuration);
        }

        private void GetLayoutRects(Rectangle popup, out Rectangle userRect, out Rectangle passRect, out Rectangle keepRect, out Rectangle registerRect)
        {
            // These formulas repeat the ones in GetPopupRect and must stay identical. At scale 1.0
            // the rows span y+94..136, 160..202, 216..250 and 260..282 from the popup top.
            int margin = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 24);
            int inputHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
            int sectionGap = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 28);
            int keepRowGap = Math.Clamp((int)MathF.Round(14f * UiScale), 10, 18);
            int keepRowHeight = Math.Clamp((int)MathF.Round(34f * UiScale), 30, 36);
            int registerLinkGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            int registerLinkHeight = Math.Clamp((int)MathF.Round(22f * UiScale), 18, 24);
            int inputTop = popup.Y + Math.Clamp((int)MathF.Round(94f * UiScale), 74, 104);
            int width = popup.Width - margin * 2;

            userRect = new Rectangle(popup.X + margin, inputTop, width, inputHeight);
            passRect = new Rectangle(userRect.X, userRect.Bottom + sectionGap, width, inputHeight);
            keepRect = new Rectangle(userRect.X, passRect.Bottom + keepRowGap, width, keepRowHeight);
            registerRect = new Rectangle(userRect.X, keepRect.Bottom + registerLinkGap, width, registerLinkHeight);
        }

        private static void DrawRegisterLink(GraphicsDrawer batch, SFML.Game.Framework.Content.Font font, Rectangle rect, bool hoveredOrSelected)
        {
            // A 22-pixel row gives min(19, 16) = 16 for the text size.
            int textSize = Math.Clamp(rect.Height - 3, 12, 16);
            string leading = "Don't have an account?";
            string clickable = "Register";
            Color mutedText = new Color(89, 102, 121, 255);
            Color linkColor = hoveredOrSelected ? new Color(48, 116, 219, 255) : new Color(66, 132, 228, 255);

            float leadingWidth = Math.Max(1f, font.MeasureString(leading, (uint)textSize).X);
            float linkWidth = Math.Max(1f, font.MeasureString(clickable, (uint)textSize).X);
            float separatorGap = 8f;
            float totalWidth = leadingWidth + separatorGap + linkWidth;
            // Centres the combined "leading text, gap, link" run within the row. If the text is
            // wider than the row, it starts left of the row.
            float startX = rect.X + (rect.Width - totalWidth) * 0.5f;
            // Places the text slightly above vertical centre; the offset is never negative.
            float y = rect.Y + MathF.Max(0f, (rect.Height - textSize) * 0.28f);

            batch.DrawString(leading, font, textSize, new Vector2(startX, y), mutedText);
            float linkX = startX + leadingWidth + separatorGap;
            batch.DrawString(clickable, font, textSize, new Vector2(linkX, y), linkColor);

            float underlineY = y + textSize + 1f;
            batch.DrawLine(new Vector2(linkX, underlineY), new Vector2(linkX + linkWidth, underlineY), linkColor, 1.2f);
        }

        private string UpdateTextInput(string current, int maxLength, bool letters, bool digits, bool spaces, bool allowDots, bool allowHyphen, bool allowSpecial)
        {
            string value = current;
            // Characters that arrive after the limit is reached are dropped, not truncated later.
            foreach (char c in GameApp.GetTypedCharacters(letters, digits, spaces, allowDots, allowHyphen, true, allowSpecial, allowSpecial, allowSpecial))
            {
                if (value.Length >= maxLength)
                {
                    continue;
                }

                value += c;
            }

            // Backspace runs after this frame's characters are appended, so it removes at most one
            // character per frame, even one just typed.
            if (GameApp.RawKeyPressed(Keys.BackSpace) && value.Length > 0)
            {
                value = value.Substring(0, value.Length - 1);
            }

            return value;
        }

        private bool HasTextInputIntent()
        {
            if (GameApp.RawKeyPressed(Keys.BackSpace) ||
                GameApp.RawKeyPressed(Keys.Space) ||
                GameApp.RawKeyPressed(Keys.Period) ||
                GameApp.RawKeyPressed(Keys.Hyphen) ||
                GameApp.RawKeyPressed(Keys.Slash) ||
                GameApp.RawKeyPressed(Keys.Comma) ||
                GameApp.RawKeyPressed(Keys.Semicolon) ||
                GameApp.RawKeyPressed(Keys.Quote) ||
                GameApp.RawKeyPressed(Keys.LeftBracket) ||
                GameApp.RawKeyPressed(Keys.RightBracket) ||
                GameApp.RawKeyPressed(Keys.Backslash) ||
                GameApp.RawKeyPressed(Keys.Equal) ||
                GameApp.RawKeyPressed(Keys.Tilde))
            {
                return true;
            }

            // Relies on the letter keys being consecutive values in Keys. This check ignores the
            // focused row, so on rows 2 and 3 a letter press also suppresses navigation for that
            // frame.
            for (Keys key = Keys.A; key <= Keys.Z; key++)
            {
                if (GameApp.RawKeyPressed(key))
                {
                    return true;
                }
            }

            return new[] { Keys.Num0, Keys.Num1, Keys.Num2, Keys.Num3, Keys.Num4, Keys.Num5, Keys.Num6, Keys.Num7, Keys.Num8, Keys.Num9,
                           Keys.Numpad0, Keys.Numpad1, Keys.Numpad2, Keys.Numpad3, Keys.Numpad4, Keys.Numpad5, Keys.Numpad6, Keys.Numpad7, Keys.Numpad8, Keys.Numpad9 }.Any(GameApp.RawKeyPressed);
        }

        private static void DrawToggleChip(GraphicsDrawer batch, Rectangle rect, bool value, bool selected)
        {
            batch.DrawRectangleRounded(rect, 8f, new Color(244, 248, 255, 230), true);
            batch.DrawRectangleRounded(rect, 8f, selected ? new Color(86, 151, 226, 220) : new Color(152, 166, 185, 205), false, selected ? 2.2f : 1.6f);

            // With a 34-pixel row the track is 24 high and max(66, 58) = 66 wide, placed 10 pixels
            // from the right edge.
            int trackHeight = rect.Height - 10;
            int trackWidth = Math.Max(66, trackHeight + 34);
            Rectangle track = new(rect.Right - trackWidth - 10, rect.Y + 5, trackWidth, trackHeight);
            batch.DrawRectangleRounded(track, track.Height * 0.5f, value ? new Color(83, 189, 94, 238) : new Color(149, 160, 177, 238), true);
            // The knob is a circle 4 pixels smaller than the track height; it sits at the right
            // end when on and the left end when off.
            Rectangle knob = new(
                value ? track.Right - trackHeight - 2 : track.X + 2,
                track.Y + 2,
                trackHeight - 4,
                trackHeight - 4);
            batch.DrawRectangleRounded(knob, knob.Height * 0.5f, new Color(245, 250, 255, 248), true);
            batch.DrawRectangleRounded(knob, knob.Height * 0.5f, new Color(112, 129, 154, 180), false, 1.3f);
        }

        private static void DrawCaret(GraphicsDrawer batch, SFML.Game.Framework.Content.Font font, int size, Rectangle inputRect, string text)
        {
            float textWidth = string.IsNullOrEmpty(text) ? 0f : Math.Max(0f, font.MeasureString(text, (uint)size).X);
            // With no text the caret sits at the 12-pixel text inset; otherwise it is pulled 1
            // pixel back from the end of the measured text.
            float x = inputRect.X + 12f + Math.Max(0f, textWidth - 1f);
            float y1 = inputRect.Y + 8f;
            float y2 = inputRect.Bottom - 8f;
            batch.DrawLine(new Vector2(x, y1), new Vector2(x, y2), new Color(50, 62, 79, 240), 1.4f);
        }

        private void BeginClose()
        {
            closing = true;
        }

        private void TriggerErrorShake()
        {
            errorShakeTimer = ErrorShakeDuration;
        }

        private void FinalizeClose()
        {
            // The popup is removed before the callback runs, so the callback sees this scene
            // already closed.
            GameApp.ClosePopup(this);
            onCompleted?.Invoke(success, status);
        }

        private static bool Contains(Rectangle rect, Vector2 point)
        {
            // Edges are inclusive, so a click exactly on a row's border counts as inside it.
            return point.X >= rect.X && point.X <= rect.X + rect.Width &&
                   point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
        }
    }
}
