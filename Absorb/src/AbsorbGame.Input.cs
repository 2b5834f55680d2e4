using System.Reflection;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;

namespace Absorb;

public sealed partial class AbsorbGame : Game
{
    /// <summary>
    /// Member names are looked up as AbsorbClientSettings properties: the keyboard binding under
    /// the plain name, the pad and mouse bindings under "Controller" and "Mouse" prefixes. Renaming
    /// a member breaks its binding.
    /// </summary>
    public enum ControlAction
    {
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight,
        Split,
        Eject,
        Scoreboard,
        SpectatePrevious,
        SpectateNext,
        UiNavigateUp,
        UiNavigateDown,
        UiNavigateLeft,
        UiNavigateRight,
        UiBack,
        MusicPlay,
        MusicStop,
        MusicPrevious,
        MusicNext
    }

    /// <summary>
    /// Normalized axis value a stick or D-pad must pass to count as one navigation step.
    /// </summary>
    private const float StickThreshold = 0.55f;
    private Keys moveUpKey, moveDownKey, moveLeftKey, moveRightKey, splitKey, ejectKey, scoreboardKey;
    private Keys spectatePreviousKey, spectateNextKey, uiNavigateUpKey, uiNavigateDownKey, uiNavigateLeftKey, uiNavigateRightKey;
    private Keys uiBackKey, musicPlayKey, musicStopKey, musicPreviousKey, musicNextKey;
    private readonly Dictionary<ControlAction, ControllerButton> controllerBindings = new();
    private readonly Dictionary<ControlAction, MouseButton> mouseBindings = new();
    private HashSet<ControllerButton> controllerDown = new(), controllerDownBefore = new();
    private float mouseWheelTotal, mouseWheelThisFrame;

    private static Keyboard keyboard => InputSystem.GetDevice<Keyboard>()!;
    private static Mouse mouse => InputSystem.GetDevice<Mouse>()!;
    private static Controller? controller => InputSystem.GetDevice<Controller>();

    public bool ControllerConnected => Input.IsAnyGamepadConnected;
    /// <summary>
    /// Hints switch to pad glyphs as soon as any gamepad is connected, whichever device was used
    /// last.
    /// </summary>
    public bool UsingControllerInput => ControllerConnected;

    private static PropertyInfo? BindingSetting(string prefix, ControlAction action) => typeof(AbsorbClientSettings).GetProperty(prefix + action);

    private static TEnum? ParseBinding<TEnum>(string? text) where TEnum : struct, Enum
    {
        // Null becomes empty, which no enum parses, so the result is null. The second try accepts
        // long names, so "LeftBumper" is read as "LBumper".
        var value = (text ?? string.Empty).Trim();
        if (Enum.TryParse<TEnum>(value, true, out var parsed) ||
            Enum.TryParse(value.Replace("Left", "L").Replace("Right", "R"), true, out parsed))
        {
            return parsed;
        }

        return null;
    }

    private void LoadBindings()
    {
        var defaults = new AbsorbClientSettings();
        foreach (var action in Enum.GetValues<ControlAction>())
        {
            // The null-forgiving operator assumes every action has a same-named property; a
            // missing one throws here. Keyboard falls back to the default setting, then to
            // default(Keys).
            var setting = BindingSetting(string.Empty, action)!;
            SetBinding(action, ParseBinding<Keys>((string?)setting.GetValue(clientSettings)) ?? ParseBinding<Keys>((string?)setting.GetValue(defaults)) ?? default);
            if (ParseBinding<ControllerButton>((string?)BindingSetting("Controller", action)?.GetValue(clientSettings)) is { } button)
            {
                controllerBindings[action] = button;
            }

            // MouseButton.None means unbound, so it is never stored.
            if (ParseBinding<MouseButton>((string?)BindingSetting("Mouse", action)?.GetValue(clientSettings)) is { } mouseButton && mouseButton != MouseButton.None)
            {
                mouseBindings[action] = mouseButton;
            }
        }
    }

    public ControllerButton? GetControllerBinding(ControlAction action) => controllerBindings.TryGetValue(action, out var button) ? button : null;

    public MouseButton? GetMouseBinding(ControlAction action) => mouseBindings.TryGetValue(action, out var button) ? button : null;

    public bool SetControllerBinding(ControlAction action, ControllerButton button)
    {
        var setting = BindingSetting("Controller", action);
        if (setting == null)
        {
            return false;
        }

        controllerBindings[action] = button;
        // Only the in-memory settings change; writing them to disk is left to a later save.
        setting.SetValue(clientSettings, button.ToString());
        return true;
    }

    public bool SetMouseBinding(ControlAction action, MouseButton button)
    {
        var setting = BindingSetting("Mouse", action);
        if (setting == null || button == MouseButton.None)
        {
            return false;
        }

        mouseBindings[action] = button;
        setting.SetValue(clientSettings, button.ToString());
        return true;
    }

    public string GetKeyBindingLabel(ControlAction action)
    {
        var key = GetBinding(action);
        // Num0 to Num9 show as bare digits, e.g. Num7 gives "7"; this relies on those keys being
        // contiguous in Keys.
        return key switch
        {
            Keys.Escape => "Esc",
            >= Keys.Num0 and <= Keys.Num9 => (key - Keys.Num0).ToString(),
            _ => key.ToString()
        };
    }

    public string GetPopupNavigationKeyboardHint()
    {
        var up = GetKeyBindingLabel(ControlAction.UiNavigateUp);
        var down = GetKeyBindingLabel(ControlAction.UiNavigateDown);
        // One label when both directions share a key.
        return up == down ? up : $"{up}/{down}";
    }

    public static string ControllerGlyph(ControllerButton button) => "(" + button switch
    {
        ControllerButton.PrimaryConfirm => "A",
        ControllerButton.PrimaryBack => "B",
        ControllerButton.PrimarySecondary => "Y",
        ControllerButton.LBumper => "LB",
        ControllerButton.RBumper => "RB",
        ControllerButton.LTrigger => "LT",
        ControllerButton.RTrigger => "RT",
        ControllerButton.LStick => "LS",
        ControllerButton.RStick => "RS",
        ControllerButton.Dpad or ControllerButton.DPadRight => "D-Pad",
        _ => button.ToString()
    } + ")";

    /// <summary>
    /// Must run once per frame before anything calls ControllerPressed. The two sets are swapped
    /// rather than reallocated, so last frame's buttons become controllerDownBefore. While
    /// unfocused the set stays empty, so a button still held when focus returns counts as a new
    /// press.
    /// </summary>
    private void SampleInputState()
    {
        (controllerDownBefore, controllerDown) = (controllerDown, controllerDownBefore);
        controllerDown.Clear();
        var pad = controller;
        if (pad?.IsConnected == true && IsFocused)
        {
            foreach (var button in Enum.GetValues<ControllerButton>())
            {
                if (pad.IsButtonDown(button))
                {
                    controllerDown.Add(button);
                }
            }
        }

        // WheelDelta is cumulative; the difference from last frame's total is this frame's
        // movement, e.g. totals 3 then 5 give 2.
        mouseWheelThisFrame = mouse.WheelDelta - mouseWheelTotal;
        mouseWheelTotal = mouse.WheelDelta;
    }

    private float PadAxis(ControllerAxis axis) => controller is { IsConnected: true } pad ? pad.GetAxisNormalized(axis) : 0f;

    public bool ControllerPressed(ControllerButton button) => controllerDown.Contains(button) && !controllerDownBefore.Contains(button);

    public bool KeyPressed(Keys key) => IsFocused && Input.WasKeyPressed(key);

    public bool RawKeyPressed(Keys key) => Input.WasKeyPressed(key);

    public Vector2 MousePosition()
    {
        var position = mouse.Position;
        return new Vector2(position.X, position.Y);
    }

    public bool RawMouseClickedLeft() => mouse.IsButtonDown(MouseButton.Left);

    public bool MouseClickedLeft() => IsFocused && RawMouseClickedLeft();

    public bool RawMouseHeldLeft() => mouse.IsButtonDown(MouseButton.Left, read: true);

    public float RawMouseWheelDelta() => mouseWheelThisFrame;

    public bool UiConfirmPressed() => KeyPressed(Keys.Enter) || ControllerPressed(ControllerButton.A);

    public bool UiBackPressed() => KeyPressed(uiBackKey) || ControllerPressed(GetControllerBinding(ControlAction.UiBack) ?? ControllerButton.B);

    /// <summary>
    /// Edge-triggered: the stick or D-pad steps only on the frame it crosses the threshold, so
    /// holding it gives one step. The caller keeps the previous values between frames. Stick up is
    /// negative Y, but D-pad up is positive PovY. Returns -1 for up, 1 for down, 0 for neither or
    /// both.
    /// </summary>
    public int GetUiVerticalNavigationStep(ref float previousStickY, ref float previousPovY)
    {
        var stickY = PadAxis(ControllerAxis.Y);
        var povY = PadAxis(ControllerAxis.PovY);
        var up = IsControlPressed(ControlAction.UiNavigateUp) || (stickY < -StickThreshold && previousStickY >= -StickThreshold) || (povY > StickThreshold && previousPovY <= StickThreshold);
        var down = IsControlPressed(ControlAction.UiNavigateDown) || (stickY > StickThreshold && previousStickY <= StickThreshold) || (povY < -StickThreshold && previousPovY >= -StickThreshold);
        previousStickY = stickY;
        previousPovY = povY;
        return up == down ? 0 : up ? -1 : 1;
    }

    /// <summary>
    /// Same as the vertical version, except stick and D-pad both use negative X for left.
    /// </summary>
    public int GetUiHorizontalNavigationStep(ref float previousStickX, ref float previousPovX)
    {
        var stickX = PadAxis(ControllerAxis.X);
        var povX = PadAxis(ControllerAxis.PovX);
        var left = IsControlPressed(ControlAction.UiNavigateLeft) || (stickX < -StickThreshold && previousStickX >= -StickThreshold) || (povX < -StickThreshold && previousPovX >= -StickThreshold);
        var right = IsControlPressed(ControlAction.UiNavigateRight) || (stickX > StickThreshold && previousStickX <= StickThreshold) || (povX > StickThreshold && previousPovX <= StickThreshold);
        previousStickX = stickX;
        previousPovX = povX;
        return left == right ? 0 : left ? -1 : 1;
    }

    /// <summary>
    /// Keyboard counts only while the window is focused; keyboard and pad count only on the frame
    /// they go down.
    /// </summary>
    public bool IsControlPressed(ControlAction action)
    {
        return KeyPressed(GetBinding(action)) ||
               (GetMouseBinding(action) is { } button && mouse.IsButtonDown(button)) ||
               (GetControllerBinding(action) is { } padButton && ControllerPressed(padButton));
    }

    /// <summary>
    /// Pad buttons count as held only when allowController is set.
    /// </summary>
    public bool IsControlHeld(ControlAction action, bool allowController = false)
    {
        return (IsFocused && Input.IsKeyDown(GetBinding(action))) ||
               (GetMouseBinding(action) is { } button && mouse.IsButtonDown(button, read: true)) ||
               (allowController && GetControllerBinding(action) is { } padButton && controllerDown.Contains(padButton));
    }

    /// <summary>
    /// Must stay in step with DrawInputHint: labels of two characters or fewer get a fixed 24-pixel
    /// pill, and the trailing 8 + 18 matches what DrawInputHint adds after the description.
    /// </summary>
    public float MeasureInputHintWidth(Font font, string keyLabel, ControllerButton? button, string description, int fontSize)
    {
        var glyph = UsingControllerInput && button != null;
        var label = glyph ? ControllerGlyph(button!.Value).Trim('(', ')') : keyLabel;
        var capWidth = glyph
            ? label.Length <= 2 ? 24f : MathF.Ceiling(Math.Max(1f, font.MeasureString(label, 13u).X) + 14f)
            : MathF.Ceiling(Math.Max(1f, font.MeasureString(label, 14u).X) + 20f);
        return capWidth + (glyph ? 7f : 6f) + Math.Max(0f, font.MeasureString(description, (uint)fontSize).X) + 8f + 18f;
    }

    public float DrawInputHint(
        GraphicsDrawer batch,
        Font font,
        float x,
        float y,
        string keyLabel,
        ControllerButton? controllerButton,
        string description,
        Color color,
        int fontSize,
        bool textShadow = false,
        bool capOutline = true,
        bool capFill = true,
        float revealProgress = 1f)
    {
        // revealProgress fades the hint in and slides it up into place: at 0.5 the alpha is halved
        // and the top sits at y + 5.
        var reveal = Math.Clamp(revealProgress, 0f, 1f);
        var alpha = (int)MathF.Round(color.A * reveal);
        var top = y + (1f - reveal) * 10f;
        var glyph = UsingControllerInput && controllerButton != null;
        var label = glyph ? ControllerGlyph(controllerButton!.Value).Trim('(', ')') : keyLabel;
        var labelSize = glyph ? 13u : 14u;
        var labelWidth = font.MeasureString(label, labelSize).X;
        var capWidth = glyph
            ? label.Length <= 2 ? 24f : MathF.Ceiling(Math.Max(1f, labelWidth) + 14f)
            : MathF.Ceiling(Math.Max(1f, labelWidth) + 20f);
        // At least 22 pixels tall; fontSize 20 gives 26.
        var capHeight = Math.Max(22f, fontSize + 6f);
        var cap = new Rectangle((int)MathF.Round(x), (int)MathF.Round(top - 2f), (int)capWidth, (int)capHeight);
        if (capFill)
        {
            // Alpha is scaled in integer math: full alpha 255 gives a fill alpha of 200 and an
            // outline alpha of 150.
            batch.DrawRectangleRounded(cap, glyph ? capHeight * 0.5f : 5f, new Color(22, 30, 42, alpha * 200 / 255), true, 1f);
        }

        if (capOutline)
        {
            batch.DrawRectangleRounded(cap, glyph ? capHeight * 0.5f : 5f, new Color(color.R, color.G, color.B, alpha * 150 / 255), false, 1f);
        }

        var labelColor = capFill ? new Color(255, 255, 255, alpha) : new Color(color.R, color.G, color.B, alpha);
        batch.DrawString(label, font, (int)labelSize, new Vector2(cap.X + (capWidth - labelWidth) * 0.5f, cap.Y + (capHeight - labelSize) * 0.5f - 2f), labelColor);
        var textX = x + capWidth + (glyph ? 7f : 6f);
        if (textShadow && ConfiguredEntityShadows)
        {
            batch.DrawString(description, font, fontSize, new Vector2(textX + 1f, top + 1f), new Color(0, 0, 0, alpha / 2));
        }

        batch.DrawString(description, font, fontSize, new Vector2(textX, top), new Color(color.R, color.G, color.B, alpha));
        // Returns the x where the next hint can start, not a width.
        return textX + Math.Max(0f, font.MeasureString(description, (uint)fontSize).X) + 8f + 18f;
    }
}
