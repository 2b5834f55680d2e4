/*
 * Runs a modal registration popup with three text rows (username, email, password). The user types
 * into the focused row and moves between rows with up/down, the confirm input or mouse clicks;
 * confirming on the last row submits. Each frame Update advances the open/close animation and the
 * error shake, then polls the pending register task and turns its outcome into status text,
 * notifications and possibly a close. It handles input only while the popup is neither closing nor
 * waiting on a request. Draw recomputes the same layout through GetPopupRect and GetLayoutRects,
 * so hit-testing and rendering line up. When the close animation ends, FinalizeClose removes the
 * popup and reports the outcome to the optional callback.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;

namespace Absorb;

internal sealed class AccountRegisterPopupScene : AbsorbScene
{
    /// <summary>
    /// Seconds a failed attempt shakes the popup sideways; also passed to ApplyHorizontalShake as
    /// the full shake length.
    /// </summary>
    private const float ErrorShakeDuration = 0.34f;
    /// <summary>
    /// Receives the success flag, the final status text and the trimmed username, once, after the
    /// popup has been removed; may be null.
    /// </summary>
    private readonly Action<bool, string, string>? onCompleted;
    private string username;
    private string email = string.Empty;
    private string password = string.Empty;
    /// <summary>
    /// Focused row: 0 username, 1 email, 2 password; every change keeps it within 0..2.
    /// </summary>
    private int selectedRow;
    /// <summary>
    /// Once set, input is ignored and Update only waits for the close animation (and any pending
    /// request) before finalizing.
    /// </summary>
    private bool closing;
    private string status = "Create a new account.";
    private bool success;
    private float popupAnim;
    private float blinkTime;
    /// <summary>
    /// Previous stick and POV positions are kept across frames and passed by ref to the navigation
    /// helper.
    /// </summary>
    private float previousStickY;
    private float previousPovY;
    /// <summary>
    /// Non-null while a register request is in flight; it blocks input and holds off the final
    /// close until its result has been consumed and cleared.
    /// </summary>
    private Task<AccountAuthResult>? pendingAuth;
    private float errorShakeTimer;
    /// <summary>
    /// Scale relative to a 1366x768 reference, using the tighter axis; e.g. 1920x1080 gives
    /// min(1.406, 1.406), clamped to 1.06, while 800x600 gives 0.586, clamped to 0.72.
    /// </summary>
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

    public AccountRegisterPopupScene(AbsorbGame game, string initialUsername, Action<bool, string, string>? onCompleted = null)
        : base(game, "AccountRegisterPopup")
    {
        this.onCompleted = onCompleted;
        // A blank or whitespace-only starting name falls back to the game's player name; otherwise
        // it is trimmed.
        username = string.IsNullOrWhiteSpace(initialUsername) ? game.PlayerName : initialUsername.Trim();
        email = string.Empty;
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        blinkTime += dt;
        errorShakeTimer = UpdateShakeTimer(errorShakeTimer, dt);

        // The finished task is handled in exactly one frame, because pendingAuth is cleared at the
        // end of this block.
        if (pendingAuth is not null && pendingAuth.IsCompleted)
        {
            if (pendingAuth.IsFaulted)
            {
                // Uses the innermost exception's message, so a wrapped failure shows its root
                // cause.
                status = "Register error: " + (pendingAuth.Exception?.GetBaseException().Message ?? "Unknown error");
                TriggerErrorShake();
                GameApp.NotifyError("Register Error", status, 6f);
            }
            else
            {
                AccountAuthResult result = pendingAuth.Result;
                // A blank server message is replaced by a default chosen by the Success flag.
                status = string.IsNullOrWhiteSpace(result.Message) ? (result.Success ? "Registered." : "Registration failed.") : result.Message;
                success = result.Success;
                if (result.Success)
                {
                    GameApp.NotifySuccess("Registered", "Account '" + username.Trim() + "' created.", 4.8f);
                    BeginClose();
                }
                else if (result.IsBanned)
                {
                    // The notification title prefers the server's username, then the typed one,
                    // then the literal "Username".
                    string bannedUsername = string.IsNullOrWhiteSpace(result.Username) ? username.Trim() : result.Username.Trim();
                    if (string.IsNullOrWhiteSpace(bannedUsername)) bannedUsername = "Username";
                    string reason = string.IsNullOrWhiteSpace(result.BanReason) ? "no reason provided" : result.BanReason.Trim();
                    // A missing ban length is shown as permanent and a missing reason as "no
                    // reason provided".
                    string length = string.IsNullOrWhiteSpace(result.BanLength) ? "permanent" : result.BanLength.Trim();
                    var banMessage = $"your banned for {reason} untill {length}";
                    status = banMessage;
                    TriggerErrorShake();
                    GameApp.NotifyError(bannedUsername, banMessage, 7f);
                }
                else
                {
                    TriggerErrorShake();
                    GameApp.NotifyError("Register Error", status, 6f);
                }
            }

            pendingAuth = null;
        }

        if (closing)
        {
            // Both conditions are needed: if the user cancelled during a request, the close waits
            // for it, and the block above records its result first.
            if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim) && pendingAuth is null)
            {
                FinalizeClose();
            }

            return;
        }

        // Back is checked before the pending-request guard, so cancelling works mid-request; that
        // request's outcome then overwrites the "Cancelled." status before the callback runs.
        if (GameApp.UiBackPressed())
        {
            status = "Cancelled.";
            BeginClose();
            return;
        }

        if (pendingAuth is not null)
        {
            return;
        }

        // On frames where a typing key is pressed, navigation reads as 0, so a typed key never
        // also moves the selection.
        int verticalStep = HasTextInputIntent()
            ? 0
            : GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
        if (verticalStep != 0)
        {
            // No wrap-around: up on row 0 stays on 0, yet the sound still plays for any non-zero
            // step.
            selectedRow = Math.Clamp(selectedRow + verticalStep, 0, 2);
            GameApp.PlayUiNavigateSound();
        }

        // Only the focused row gets typed characters and backspace, with limits of 28, 96 and 32
        // characters; the password row disallows dots.
        if (selectedRow == 0)
        {
            username = UpdateTextInput(username, 28, letters: true, digits: true, spaces: false, dots: true, hyphen: true, allowSpecial: true);
        }
        else if (selectedRow == 1)
        {
            email = UpdateTextInput(email, 96, letters: true, digits: true, spaces: false, dots: true, hyphen: true, allowSpecial: true);
        }
        else if (selectedRow == 2)
        {
            password = UpdateTextInput(password, 32, letters: true, digits: true, spaces: false, dots: false, hyphen: true, allowSpecial: true);
        }

        // The rects come from the current animated, shaking popup position, so clicks hit the
        // boxes as drawn.
        if (GameApp.RawMouseClickedLeft())
        {
            Rectangle popup = GetPopupRect();
            GetLayoutRects(popup, out Rectangle userRect, out Rectangle emailRect, out Rectangle passRect);
            Vector2 mouse = GameApp.MousePosition();
            if (Contains(userRect, mouse))
            {
                selectedRow = 0;
            }
            else if (Contains(emailRect, mouse))
            {
                selectedRow = 1;
            }
            else if (Contains(passRect, mouse))
            {
                selectedRow = 2;
            }
        }

        // Confirm on the username or email row only advances focus; a submit happens only from the
        // password row.
        if (GameApp.UiConfirmPressed())
        {
            if (selectedRow < 2)
            {
                selectedRow++;
                GameApp.PlayUiNavigateSound();
                return;
            }

            ExecuteRegister();
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont is null)
        {
            return;
        }

        Rectangle popup = GetPopupRect();
        GetLayoutRects(popup, out Rectangle userRect, out Rectangle emailRect, out Rectangle passRect);

        // Shapes go in the first batch and all text in a second one, so labels and caret draw over
        // the input boxes.
        batch.Begin();

        batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(batch, popup, 12f, PopupOverlayAlpha(198, popupAnim), PopupOverlayAlpha(95, popupAnim));

        DrawInputRect(batch, userRect, selectedRow == 0);
        DrawInputRect(batch, emailRect, selectedRow == 1);
        DrawInputRect(batch, passRect, selectedRow == 2);
        batch.End();

        batch.Begin();

        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font font = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(34f * UiScale), 24, 34);
        int rowSize = Math.Clamp((int)MathF.Round(22f * UiScale), 16, 22);

        float y = popup.Y + Math.Clamp(20f * UiScale, 14f, 22f);

        batch.DrawString("Register", titleFont, titleSize, new Vector2(popup.X + 24, y), new Color(47, 59, 76));

        // Toggle the caret 2.2 times per second.
        bool cursorOn = ((int)(blinkTime * 2.2f) % 2) == 0;
        string userText = username;
        string emailText = email;
        // One asterisk per character, so the caret position follows the masked width.
        string passText = new string('*', Math.Max(0, password.Length));

        // Whitespace-only text counts as empty and shows the grey placeholder; the asterisk mask
        // is never whitespace, so the password placeholder shows only when the password is empty.
        bool userHasVal = !string.IsNullOrWhiteSpace(userText);
        bool emailHasVal = !string.IsNullOrWhiteSpace(emailText);
        bool passHasVal = !string.IsNullOrWhiteSpace(passText);

        batch.DrawString(
            userHasVal ? userText : "Username",
            font,
            rowSize,
            new Vector2(userRect.X + 12, userRect.Y + 8),
            userHasVal ? new Color(50, 62, 79) : new Color(112, 124, 140, 210));
        batch.DrawString(
            emailHasVal ? emailText : "Email",
            font,
            rowSize,
            new Vector2(emailRect.X + 12, emailRect.Y + 8),
            emailHasVal ? new Color(50, 62, 79) : new Color(112, 124, 140, 210));
        batch.DrawString(
            passHasVal ? passText : "Password",
            font,
            rowSize,
            new Vector2(passRect.X + 12, passRect.Y + 8),
            passHasVal ? new Color(50, 62, 79) : new Color(112, 124, 140, 210));

        // The caret appears only in the focused row, and only during the "on" half of each blink
        // period.
        if (cursorOn && selectedRow == 0)
        {
            DrawCaret(batch, font, rowSize, userRect, userText);
        }
        if (cursorOn && selectedRow == 1)
        {
            DrawCaret(batch, font, rowSize, emailRect, emailText);
        }
        if (cursorOn && selectedRow == 2)
        {
            DrawCaret(batch, font, rowSize, passRect, passText);
        }

        DrawPopupFooterHints(batch, popup, "Register", "Back", true, "Up/Down", false, popupAnim);

        batch.End();
    }

    /// <summary>
    /// Validates locally before sending: username and password must be non-blank, and email
    /// non-blank and containing '@'. A failure sets status, shakes and notifies without starting a
    /// request. On success, username and email are sent trimmed but the password as typed, and
    /// Update polls the returned task.
    /// </summary>
    private void ExecuteRegister()
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            status = "Username and password are required.";
            TriggerErrorShake();
            GameApp.NotifyError("Register Error", status, 5.5f);
            return;
        }

        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            status = "Valid email is required.";
            TriggerErrorShake();
            GameApp.NotifyError("Register Error", status, 5.5f);
            return;
        }

        status = "Registering...";
        pendingAuth = GameApp.LoginOrRegisterAccountAsync(username.Trim(), password, register: true, email: email.Trim());
    }

    /// <summary>
    /// Draws a white rounded fill, then an outline that is blue and thicker for the focused row.
    /// </summary>
    private static void DrawInputRect(GraphicsDrawer batch, Rectangle rect, bool selected)
    {
        batch.DrawRectangleRounded(rect, 7f, new Color(250, 252, 255), true, 1f);
        batch.DrawRectangleRounded(
            rect,
            7f,
            selected ? new Color(86, 151, 226, 240) : new Color(152, 166, 185, 230),
            false,
            selected ? 2.2f : 1.8f);
    }

    /// <summary>
    /// The height holds the title area, three rows, two gaps and 10 pixels: at scale 1 that is
    /// 94+42+24+42+24+42+10 = 278. It reuses GetLayoutRects' constants, so the inputs fit inside.
    /// Animation and shake are applied last, so callers get the on-screen position.
    /// </summary>
    private Rectangle GetPopupRect()
    {
        int rowH = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
        int rowGap = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 28);
        float rowTop = Math.Clamp((int)MathF.Round(94f * UiScale), 74, 106);
        float popupH = rowTop + rowH + rowGap + rowH + rowGap + rowH + 10f;
        Rectangle rect = BuildResponsivePopupRect(620f * UiScale, popupH, 430f, 190f, 18f, 18f, 84f);
        return ApplyHorizontalShake(ApplyPopupAnimation(rect, popupAnim, closing), errorShakeTimer, ErrorShakeDuration);
    }

    /// <summary>
    /// Rows stack below the popup top, inset by the padding on both sides. At scale 1 the username
    /// box starts at popup.Y+94, email at +160 (136 + 24 gap) and password at +226.
    /// </summary>
    private void GetLayoutRects(Rectangle popup, out Rectangle userRect, out Rectangle emailRect, out Rectangle passRect)
    {
        int inputPad = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 24);
        int inputH = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
        int inputGap = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 28);
        int rowTop = popup.Y + Math.Clamp((int)MathF.Round(94f * UiScale), 74, 106);
        int rowW = popup.Width - inputPad * 2;

        userRect = new Rectangle(popup.X + inputPad, rowTop, rowW, inputH);
        emailRect = new Rectangle(userRect.X, userRect.Bottom + inputGap, rowW, inputH);
        passRect = new Rectangle(userRect.X, emailRect.Bottom + inputGap, rowW, inputH);
    }

    /// <summary>
    /// Appends this frame's typed characters while under maxLength and drops the rest, then applies
    /// one backspace. Because backspace comes after the appends, typing and backspacing in the same
    /// frame removes the new character.
    /// </summary>
    private string UpdateTextInput(
        string current,
        int maxLength,
        bool letters,
        bool digits,
        bool spaces,
        bool dots,
        bool hyphen,
        bool allowSpecial)
    {
        string value = current;
        foreach (char c in GameApp.GetTypedCharacters(letters, digits, spaces, dots, hyphen, true, allowSpecial, allowSpecial, allowSpecial))
        {
            if (value.Length < maxLength)
            {
                value += c;
            }
        }

        if (GameApp.RawKeyPressed(Keys.Backspace) && value.Length > 0)
        {
            value = value.Substring(0, value.Length - 1);
        }

        return value;
    }

    /// <summary>
    /// True if any letter, top-row or numpad digit, space, backspace or one of the listed
    /// punctuation keys was pressed this frame; Update uses it only to mute vertical navigation.
    /// </summary>
    private bool HasTextInputIntent()
    {
        if (GameApp.RawKeyPressed(Keys.Backspace)
            || GameApp.RawKeyPressed(Keys.Space)
            || GameApp.RawKeyPressed(Keys.Quote)
            || GameApp.RawKeyPressed(Keys.Dash)
            || GameApp.RawKeyPressed(Keys.Slash)
            || GameApp.RawKeyPressed(Keys.Semicolon)
            || GameApp.RawKeyPressed(Keys.Comma)
            || GameApp.RawKeyPressed(Keys.Period)
            || GameApp.RawKeyPressed(Keys.LBracket)
            || GameApp.RawKeyPressed(Keys.RBracket)
            || GameApp.RawKeyPressed(Keys.Backslash)
            || GameApp.RawKeyPressed(Keys.Equal)
            || GameApp.RawKeyPressed(Keys.Tilde))
        {
            return true;
        }

        // Walks the key enum from A through Z.
        for (Keys key = Keys.A; key <= Keys.Z; key++)
        {
            if (GameApp.RawKeyPressed(key))
            {
                return true;
            }
        }

        return new[]
        {
            Keys.Num0, Keys.Num1, Keys.Num2, Keys.Num3, Keys.Num4, Keys.Num5, Keys.Num6, Keys.Num7, Keys.Num8, Keys.Num9,
            Keys.Numpad0, Keys.Numpad1, Keys.Numpad2, Keys.Numpad3, Keys.Numpad4, Keys.Numpad5, Keys.Numpad6, Keys.Numpad7, Keys.Numpad8, Keys.Numpad9,
        }.Any(GameApp.RawKeyPressed);
    }

    /// <summary>
    /// The caret sits at the box's 12-pixel text inset plus the measured text width minus 1, so an
    /// empty row puts it at the inset. It spans the box height minus 8 pixels at top and bottom.
    /// </summary>
    private static void DrawCaret(GraphicsDrawer batch, Font font, int size, Rectangle inputRect, string text)
    {
        float textWidth = string.IsNullOrEmpty(text) ? 0f : Math.Max(0f, font.MeasureString(text, (uint)size).X);
        float caretX = inputRect.X + 12f + Math.Max(0f, textWidth - 1);
        float caretTop = inputRect.Y + 8f;
        float caretBottom = inputRect.Bottom - 8f;
        batch.DrawLine(new Vector2(caretX, caretTop), new Vector2(caretX, caretBottom), new Color(50, 62, 79, 240), 1.4f);
    }

    /// <summary>
    /// Only sets the flag; removal happens in Update once the close animation reports it is done.
    /// </summary>
    private void BeginClose()
    {
        closing = true;
    }

    /// <summary>
    /// Restarts the shake at full length, so repeated errors restart rather than stack.
    /// </summary>
    private void TriggerErrorShake()
    {
        errorShakeTimer = ErrorShakeDuration;
    }

    /// <summary>
    /// Removes the popup before invoking the callback, so the callback runs with this popup already
    /// closed.
    /// </summary>
    private void FinalizeClose()
    {
        GameApp.ClosePopup(this);
        onCompleted?.Invoke(success, status, username.Trim());
    }

    /// <summary>
    /// Inclusive on every edge, so a click exactly on a box border still selects it.
    /// </summary>
    private static bool Contains(Rectangle rect, Vector2 point)
    {
        return point.X >= rect.X
            && point.X <= rect.X + rect.Width
            && point.Y >= rect.Y
            && point.Y <= rect.Y + rect.Height;
    }
}
