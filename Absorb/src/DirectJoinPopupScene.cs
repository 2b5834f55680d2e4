/*
 * A modal dialog for typing a server host and port. It hands the pair to a callback only after its
 * close animation finishes. Update advances the animation, handles back, up/down row selection,
 * per-field typing, clicks on a field, and confirm, in that order. Confirm runs ExecuteJoin, which
 * normalises the inputs, stores them as a pending join and starts closing. FinalizeClosePopup then
 * removes the popup and calls onJoin only if a join is pending, so cancelling closes without
 * joining. Update and Draw each compute the field rectangles with identical formulas, so both stay
 * aligned with GetPopupRect.
 */
using System;
using System.Linq;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene;

namespace Absorb;

internal sealed class DirectJoinPopupScene : AbsorbScene
{
    /// <summary>
    /// Receives the trimmed host and a port in 1..65535, once, after the popup has been removed.
    /// </summary>
    private readonly Action<string, int> onJoin;
    private string hostInput;
    /// <summary>
    /// Stored as text so the field can be empty while editing; ExecuteJoin turns it into a number.
    /// </summary>
    private string portInput;
    /// <summary>
    /// 0 is the host field and 1 is the port field.
    /// </summary>
    private int selectedRow;
    private float previousStickY;
    private float previousPovY;
    /// <summary>
    /// Grows by dt every frame and drives only the caret blink.
    /// </summary>
    private float blinkTime;
    private float popupAnim;
    private bool closing;
    /// <summary>
    /// Set only by ExecuteJoin. If still null when the close animation ends, the close counts as a
    /// cancel and onJoin is not called.
    /// </summary>
    private string? pendingHostJoin;
    private int? pendingPortJoin;
    private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

    public DirectJoinPopupScene(AbsorbGame game, string initialHost, int initialPort, Action<string, int> onJoin)
        : base(game, "DirectJoinPopup")
    {
        this.onJoin = onJoin;
        hostInput = string.IsNullOrWhiteSpace(initialHost) ? "127.0.0.1" : initialHost.Trim();
        // A port outside 1..65535 is clamped into range before it is shown.
        portInput = Math.Clamp(initialPort, 1, 65535).ToString();
        IsPopup = true;
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        blinkTime += dt;
        popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);
        if (closing)
        {
            if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
            {
                FinalizeClosePopup();
            }

            return;
        }

        // These must match the rectangles computed in Draw, or clicks would land on different
        // fields than the ones drawn.
        Rectangle popup = GetPopupRect();
        int fieldHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
        int gap = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 22);
        Rectangle hostRect = new(popup.X + 24, popup.Y + (int)MathF.Round(116f * UiScale), popup.Width - 48, fieldHeight);
        Rectangle portRect = new(popup.X + 24, hostRect.Bottom + gap, popup.Width - 48, fieldHeight);

        if (GameApp.UiBackPressed())
        {
            // Back is checked before any typing, so Escape-style back always cancels even while a
            // field is being edited.
            GameApp.PlayUiBackSound();
            BeginClosePopup();
            return;
        }

        // If the key pressed this frame counts as typing for the selected field, vertical
        // navigation is skipped for the frame. That way one press cannot both edit the text and
        // move the selection.
        bool hostCaptureIntent = selectedRow == 0 && HasHostTextInputIntent();
        bool portCaptureIntent = selectedRow == 1 && HasPortTextInputIntent();
        int delta = (hostCaptureIntent || portCaptureIntent) ? 0 : GetVerticalStep();
        if (delta != 0)
        {
            selectedRow = Math.Clamp(selectedRow + delta, 0, 1);
            GameApp.PlayUiNavigateSound();
        }

        // Only the selected field receives typed characters; the other keeps its value.
        if (selectedRow == 0)
        {
            hostInput = UpdateTextInput(hostInput, 64);
        }
        else if (selectedRow == 1)
        {
            portInput = UpdatePortInput(portInput, 5);
        }

        if (GameApp.RawMouseClickedLeft())
        {
            Vector2 mouse = GameApp.MousePosition();
            if (Contains(hostRect, mouse))
            {
                selectedRow = 0;
                // Returning here means a click on a field cannot also trigger confirm in the same
                // frame.
                return;
            }

            if (Contains(portRect, mouse))
            {
                selectedRow = 1;
                return;
            }
        }

        if (GameApp.UiConfirmPressed())
        {
            ExecuteJoin();
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        if (GameApp.UiFont == null)
        {
            return;
        }

        Rectangle overlay = new(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight);
        Rectangle popup = GetPopupRect();
        int fieldHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
        int gap = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 22);
        Rectangle hostRect = new(popup.X + 24, popup.Y + (int)MathF.Round(116f * UiScale), popup.Width - 48, fieldHeight);
        Rectangle portRect = new(popup.X + 24, hostRect.Bottom + gap, popup.Width - 48, fieldHeight);

        batch.Begin();
        batch.DrawRectangle(overlay, new Color(6, 11, 18, AbsorbScene.PopupOverlayAlpha(179, popupAnim)));
        DrawPopupPanelBackground(batch, popup, 12f, AbsorbScene.PopupOverlayAlpha(198, popupAnim), AbsorbScene.PopupOverlayAlpha(95, popupAnim));
        batch.DrawRectangleRounded(hostRect, 7f, new Color(250, 252, 255, 255));
        batch.DrawRectangleRounded(hostRect, 7f, selectedRow == 0 ? new Color(86, 151, 226, 240) : new Color(152, 166, 185, 230), false, selectedRow == 0 ? 2.2f : 1.8f);
        batch.DrawRectangleRounded(portRect, 7f, new Color(250, 252, 255, 255));
        batch.DrawRectangleRounded(portRect, 7f, selectedRow == 1 ? new Color(86, 151, 226, 240) : new Color(152, 166, 185, 230), false, selectedRow == 1 ? 2.2f : 1.8f);
        batch.End();

        batch.Begin();
        Font titleFont = GameApp.TitleFont ?? GameApp.UiFont;
        Font textFont = GameApp.UiFont;
        int titleSize = Math.Clamp((int)MathF.Round(34f * UiScale), 24, 34);
        int textSize = Math.Clamp((int)MathF.Round(22f * UiScale), 16, 22);

        batch.DrawString("Direct Connect", titleFont, titleSize, new Vector2(popup.X + 24, popup.Y + (20f * UiScale)), new Color(47, 59, 76, 255));
        batch.DrawString("Enter server host/IP and port.", textFont, Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16), new Vector2(popup.X + 24, popup.Y + (74f * UiScale)), new Color(96, 107, 124, 255));

        // The caret shows when floor(blinkTime*2.2) is even. At blinkTime 0.3 it gives 0 and the
        // caret is visible; at 0.5 it gives 1 and the caret is hidden, so it toggles about every
        // 0.45 s.
        string blinkSuffix = ((int)(blinkTime * 2.2f) % 2 == 0) ? "|" : string.Empty;
        string hostDisplay = selectedRow == 0 ? hostInput + blinkSuffix : hostInput;
        bool hostHasValue = !string.IsNullOrWhiteSpace(hostInput);
        // An empty field shows a dimmed placeholder instead of the text and caret.
        string fittedHost = hostHasValue ? FitInputText(textFont, hostDisplay, textSize, hostRect.Width - 24) : "Address / IP";
        batch.DrawString(
            fittedHost,
            textFont,
            textSize,
            new Vector2(hostRect.X + 12, hostRect.Y + MathF.Max(4f, (hostRect.Height - textSize) * 0.35f)),
            hostHasValue ? new Color(50, 62, 79, 255) : new Color(112, 124, 140, 210));

        string portDisplay = selectedRow == 1 ? portInput + blinkSuffix : portInput;
        bool portHasValue = !string.IsNullOrWhiteSpace(portInput);
        string fittedPort = portHasValue ? FitInputText(textFont, portDisplay, textSize, portRect.Width - 24) : "Port";
        batch.DrawString(
            fittedPort,
            textFont,
            textSize,
            new Vector2(portRect.X + 12, portRect.Y + MathF.Max(4f, (portRect.Height - textSize) * 0.35f)),
            portHasValue ? new Color(50, 62, 79, 255) : new Color(112, 124, 140, 210));

        DrawPopupFooterHints(batch, popup, "Join", "Cancel", navigationLabel: "Up/Down", includeNavigationHint: false, popupProgress: popupAnim);
        batch.End();
    }

    private void ExecuteJoin()
    {
        if (string.IsNullOrWhiteSpace(hostInput))
        {
            hostInput = "127.0.0.1";
        }

        if (!int.TryParse(portInput, out int port))
        {
            port = 7777;
        }

        port = Math.Clamp(port, 1, 65535);
        portInput = port.ToString();
        GameApp.PlayUiConfirmSound();
        pendingHostJoin = hostInput.Trim();
        pendingPortJoin = port;
        BeginClosePopup();
    }

    private int GetVerticalStep()
    {
        return GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
    }

    /// <summary>
    /// Appends the characters allowed by GetTypedCharacters until maxLength, dropping the rest.
    /// Backspace is applied after appending, so if both happen in one frame it removes the last
    /// typed character.
    /// </summary>
    private string UpdateTextInput(string current, int maxLength)
    {
        string result = current;
        foreach (char c in GameApp.GetTypedCharacters(
                     allowLetters: true,
                     allowSpace: true,
                     allowDigits: true,
                     allowSpecialChars: false,
                     allowDot: true,
                     allowHyphen: true,
                     allowColon: true,
                     allowSlash: true))
        {
            if (result.Length >= maxLength)
            {
                break;
            }

            result += c;
        }

        if (GameApp.RawKeyPressed(Keys.Backspace) && result.Length > 0)
        {
            result = result[..^1];
        }

        return result;
    }

    /// <summary>
    /// Same append-then-backspace order as UpdateTextInput, followed by validation. An empty result
    /// is kept, so the last digit can be deleted. Text that does not parse, such as a typed colon,
    /// discards the whole edit and keeps the previous value. A parsed value is clamped: typing 0
    /// into an empty field gives "1", and "6553" plus "6" gives "65535".
    /// </summary>
    private string UpdatePortInput(string current, int maxLength)
    {
        string result = current;
        foreach (char c in GameApp.GetTypedCharacters(
                     allowLetters: false,
                     allowSpace: false,
                     allowDigits: true,
                     allowSpecialChars: false,
                     allowDot: false,
                     allowHyphen: false,
                     allowColon: true,
                     allowSlash: false))
        {
            if (result.Length >= maxLength)
            {
                break;
            }

            result += c;
        }

        if (GameApp.RawKeyPressed(Keys.Backspace) && result.Length > 0)
        {
            result = result[..^1];
        }

        if (string.IsNullOrWhiteSpace(result))
        {
            return string.Empty;
        }

        if (!int.TryParse(result, out int parsed))
        {
            return current;
        }

        return Math.Clamp(parsed, 1, 65535).ToString();
    }

    /// <summary>
    /// True when backspace, any listed punctuation key, any key from A through Z in enum order, or
    /// any digit or numpad digit is pressed this frame.
    /// </summary>
    private bool HasHostTextInputIntent()
    {
        if (GameApp.RawKeyPressed(Keys.Backspace) ||
            GameApp.RawKeyPressed(Keys.Space) ||
            GameApp.RawKeyPressed(Keys.Period) ||
            GameApp.RawKeyPressed(Keys.Minus) ||
            GameApp.RawKeyPressed(Keys.Slash) ||
            GameApp.RawKeyPressed(Keys.Semicolon) ||
            GameApp.RawKeyPressed(Keys.Comma) ||
            GameApp.RawKeyPressed(Keys.Quote) ||
            GameApp.RawKeyPressed(Keys.LBracket) ||
            GameApp.RawKeyPressed(Keys.RBracket) ||
            GameApp.RawKeyPressed(Keys.Backslash) ||
            GameApp.RawKeyPressed(Keys.Equal) ||
            GameApp.RawKeyPressed(Keys.Tilde))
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

        Keys[] digitAndNamedKeys =
        {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4,
            Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9
        };
        return digitAndNamedKeys.Any(GameApp.RawKeyPressed);
    }

    /// <summary>
    /// For the port field only backspace and digit keys count as typing, so other keys still
    /// navigate rows.
    /// </summary>
    private bool HasPortTextInputIntent()
    {
        if (GameApp.RawKeyPressed(Keys.Backspace))
        {
            return true;
        }

        Keys[] digitKeys =
        {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4,
            Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9
        };
        return digitKeys.Any(GameApp.RawKeyPressed);
    }

    /// <summary>
    /// The height is built from the same field layout that Update and Draw use, so both fields fit.
    /// At UiScale 1 that is 116 + 2*42 + 18 + 10 = 228. The popup is then passed through the
    /// open/close animation.
    /// </summary>
    private Rectangle GetPopupRect()
    {
        int fieldHeight = Math.Clamp((int)MathF.Round(42f * UiScale), 34, 42);
        int gap = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 22);
        float height = MathF.Round(116f * UiScale) + (fieldHeight * 2f) + gap + 10f;
        Rectangle target = BuildResponsivePopupRect(560f * UiScale, height, 390f, 220f, 18f, 18f, 76f);
        return ApplyPopupAnimation(target, popupAnim, closing);
    }

    /// <summary>
    /// Trims from the front and prefixes "...", so the end of the text (where the caret is) stays
    /// visible. Empty input is returned as is; if nothing fits, only "..." remains.
    /// </summary>
    private static string FitInputText(Font font, string value, int size, float maxWidth)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (font.MeasureString(value, (uint)size).X <= maxWidth)
        {
            return value;
        }

        string working = value;
        while (working.Length > 1)
        {
            working = working[1..];
            string candidate = "..." + working;
            if (font.MeasureString(candidate, (uint)size).X <= maxWidth)
            {
                return candidate;
            }
        }

        return "...";
    }

    private void BeginClosePopup()
    {
        closing = true;
    }

    /// <summary>
    /// The popup is removed first and the callback runs afterwards. The pending values are cleared
    /// in either case, so a second call cannot repeat the join.
    /// </summary>
    private void FinalizeClosePopup()
    {
        GameApp.ClosePopup(this);
        if (!string.IsNullOrWhiteSpace(pendingHostJoin))
        {
            onJoin(pendingHostJoin!, pendingPortJoin ?? 7777);
        }

        pendingHostJoin = null;
        pendingPortJoin = null;
    }

    /// <summary>
    /// Inclusive on every edge, the same test as in the other popups.
    /// </summary>
    private static bool Contains(Rectangle rect, Vector2 point)
    {
        return point.X >= rect.X &&
               point.X <= rect.X + rect.Width &&
               point.Y >= rect.Y &&
               point.Y <= rect.Y + rect.Height;
    }
}
