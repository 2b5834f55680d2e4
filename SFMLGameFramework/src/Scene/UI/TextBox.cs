/*
 * A single-line text field that edits Text from keyboard input and places a caret by mouse. In
 * HandleInput, a left click over the box focuses it and moves the caret, while a click elsewhere
 * removes focus. While focused and not ReadOnly, navigation and delete keys run first, then typed
 * characters are inserted into a working copy. If anything changed, that copy is written to Text
 * and TextChanged is raised once. Update drives the hover, focus and caret-alpha values through
 * animated channels for Draw to read. Password mode draws and hit-tests against asterisks of the
 * same length, so caret positions still line up.
 */
using System;
using System.Text;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Textbox control with keyboard editing and simple visual state for focus/hover.
/// </summary>
public class TextBox : ControlBase
{
    /// <summary>
    /// The caret is an insertion point counted in characters, from 0 to Text.Length. It is clamped
    /// before use because Text can change outside this control.
    /// </summary>
    private int caretIndex = 0;
    /// <summary>
    /// This is the argument of the blink sine. Edits and caret moves reset it to 0.
    /// </summary>
    private float caretPhase = 0f;
    private float caretAlpha = 0f;
    /// <summary>
    /// Hover and focus values run from 0 to 1; Draw uses them to lighten the background.
    /// </summary>
    private float hoverBlend = 0f;
    private float focusBlend = 0f;
    public event TextBoxChangedEventHandler? TextChanged;
    public string PlaceholderText { get; set; } = string.Empty;
    public bool IsPassword { get; set; } = false;
    public bool ReadOnly { get; set; } = false;
    /// <summary>
    /// Typed text is cut to fit this limit, but text assigned directly to Text is not trimmed.
    /// </summary>
    public int MaxLength { get; set; } = 64;
    public int PaddingX { get; set; } = 12;
    public int PaddingY { get; set; } = 8;
    public bool AllowLetters { get; set; } = true;
    public bool AllowDigits { get; set; } = true;
    public bool AllowWhitespace { get; set; } = true;
    public bool AllowSpecialChars { get; set; } = true;

    public TextBox()
    {
        Size = new Point(240, 42);
        Background = new Color(245, 249, 255, 238);
        Foreground = new Color(48, 61, 79, 255);
        FontSize = 20;
        CanFocus = true;
        AutoSize = false;
        Text = string.Empty;
    }

    public override void Update(GameTime frameTime)
    {
        // Clamps the delta to 1/240..0.1 s, so a zero unscaled delta still advances by 1/240.
        float delta = Math.Clamp(frameTime.UnscaledDelta, 1f / 240f, 0.1f);
        hoverBlend = AnimateFloatChannel("hover", IsMouseOver ? 1f : 0f, delta, smoothTime: 0.08f, maxSpeed: 100f);
        focusBlend = AnimateFloatChannel("focus", Focused ? 1f : 0f, delta, smoothTime: 0.08f, maxSpeed: 100f);

        if (Focused)
        {
            // At 8 radians per second, one blink cycle lasts 2π/8, about 0.79 s. The phase stays
            // frozen while the box is unfocused.
            caretPhase += delta * 8f;
        }
        else
        {
            caretIndex = Math.Clamp(caretIndex, 0, (Text ?? string.Empty).Length);
        }

        float blinkWave = 0.5f + 0.5f * MathF.Sin(caretPhase);
        // While focused, the caret's alpha target stays between 0.35 and 1, so the caret dims but
        // never vanishes. At phase 0 the target is 0.675, and unfocused it is 0.
        float targetCaretAlpha = Focused ? 0.35f + 0.65f * blinkWave : 0f;
        caretAlpha = AnimateFloatChannel("caret.alpha", targetCaretAlpha, delta, smoothTime: 0.06f, maxSpeed: 120f);
    }

    public override void HandleInput()
    {
        base.HandleInput();
        if (!Visible || !Enabled || Font == null)
        {
            return;
        }

        var mouse = InputSystem.GetDevice<Mouse>();
        var keyboard = InputSystem.GetDevice<Keyboard>();

        if (mouse != null && mouse.IsButtonDown(MouseButton.Left))
        {
            if (IsMouseOver)
            {
                Focus();
                UpdateCaretFromMouse(mouse.Position.X);
                ResetCaretBlink();
            }
            else if (Focused)
            {
                Blur();
            }
        }

        // A ReadOnly box can still take focus and move its caret by mouse, but keys neither move
        // the caret nor edit the text.
        if (!Focused || ReadOnly || keyboard == null)
        {
            return;
        }

        // All edits in this call go to a local copy. Text is assigned only once, at the end, and
        // only if something changed.
        string workingText = Text ?? string.Empty;
        caretIndex = Math.Clamp(caretIndex, 0, workingText.Length);
        bool changed = false;

        if (keyboard.IsKeyDown(Keys.Left))
        {
            caretIndex = Math.Max(0, caretIndex - 1);
            ResetCaretBlink();
        }

        if (keyboard.IsKeyDown(Keys.Right))
        {
            caretIndex = Math.Min(workingText.Length, caretIndex + 1);
            ResetCaretBlink();
        }

        if (keyboard.IsKeyDown(Keys.Home))
        {
            caretIndex = 0;
            ResetCaretBlink();
        }

        if (keyboard.IsKeyDown(Keys.End))
        {
            caretIndex = workingText.Length;
            ResetCaretBlink();
        }

        // Backspace removes the character before the caret and Delete removes the one at the
        // caret. Both can apply in the same call.
        if (keyboard.IsKeyDown(Keys.Backspace) && workingText.Length > 0 && caretIndex > 0)
        {
            workingText = workingText.Remove(caretIndex - 1, 1);
            caretIndex--;
            changed = true;
            ResetCaretBlink();
        }

        if (keyboard.IsKeyDown(Keys.Delete) && workingText.Length > 0 && caretIndex < workingText.Length)
        {
            workingText = workingText.Remove(caretIndex, 1);
            changed = true;
            ResetCaretBlink();
        }

        bool shift = keyboard.IsKeyDown(Keys.LShift, allowRepeat: true) || keyboard.IsKeyDown(Keys.RShift, allowRepeat: true);
        StringBuilder typed = new();
        // Scans every Keys value. Several keys mapped in one call are inserted in enum order, not
        // in the order they were pressed.
        foreach (Keys key in Enum.GetValues<Keys>())
        {
            if (keyboard.IsKeyDown(key) && TryMapKeyToChar(key, shift, out char mapped))
            {
                typed.Append(mapped);
            }
        }

        // Inserts only as much as fits. For example, with MaxLength 64, a text of 62 characters
        // and typed "abc", only "ab" is inserted.
        if (typed.Length > 0 && workingText.Length < MaxLength)
        {
            string insert = typed.ToString();
            int capacity = MaxLength - workingText.Length;
            if (insert.Length > capacity)
            {
                insert = insert.Substring(0, capacity);
            }

            if (insert.Length > 0)
            {
                workingText = workingText.Insert(Math.Clamp(caretIndex, 0, workingText.Length), insert);
                caretIndex = Math.Clamp(caretIndex + insert.Length, 0, workingText.Length);
                changed = true;
                ResetCaretBlink();
            }
        }

        if (changed)
        {
            Text = workingText;
            TextChanged?.Invoke(this, workingText);
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch)
    {
        if (!Visible || Font == null)
        {
            return;
        }

        Rectangle rect = Bounds;
        int textSize = Math.Max(8, FontSize);
        string source = Text ?? string.Empty;
        // The mask has the same length as the text, so prefix widths used for the caret match what
        // is drawn.
        string visualText = IsPassword && source.Length > 0 ? new string('*', source.Length) : source;

        Color bg = Background;
        Color border = new(165, 180, 201, 224);
        if (hoverBlend > 0.001f)
        {
            bg = bg.Lighten(0.04f * hoverBlend);
        }

        if (focusBlend > 0.001f)
        {
            bg = bg.Lighten(0.06f * focusBlend);
            border = new Color(88, 151, 230, 236);
        }

        // Draw always opens and closes its own batch, unlike TabControl.
        graphicsBatch.Begin();
        graphicsBatch.DrawRectangleRounded(rect, cornerRadius: 8f, fill: bg, filled: true);
        graphicsBatch.DrawRectangleRounded(rect, cornerRadius: 8f, fill: border, filled: false, thickness: Focused ? 2f : 1.2f);

        // Text is drawn from the top padding and is neither vertically centered nor clipped or
        // scrolled horizontally.
        float textY = rect.Y + PaddingY;
        if (string.IsNullOrEmpty(visualText))
        {
            // The placeholder appears only when the text is empty and the placeholder contains
            // something other than whitespace.
            if (!string.IsNullOrWhiteSpace(PlaceholderText))
            {
                graphicsBatch.DrawString(
                    text: PlaceholderText,
                    font: Font!,
                    textSize: textSize,
                    position: new Vector2(rect.X + PaddingX, textY),
                    color: new Color(122, 136, 156, 170));
            }
        }
        else
        {
            graphicsBatch.DrawString(
                text: visualText,
                font: Font!,
                textSize: textSize,
                position: new Vector2(rect.X + PaddingX, textY),
                color: Foreground);
        }

        if (caretAlpha > 0.02f)
        {
            // The caret x comes from the width of the drawn prefix of visualText, so in password
            // mode it lines up with the asterisks.
            float caretX = rect.X + PaddingX + MeasureSubstringWidth(visualText, caretIndex, textSize);
            // The caret is inset by max(5, PaddingY - 1) at both ends. With the default PaddingY
            // of 8 and a height of 42, it runs from Y+7 to Bottom-7.
            float yStart = rect.Y + Math.Max(5f, PaddingY - 1f);
            float yEnd = rect.Bottom - Math.Max(5f, PaddingY - 1f);
            int alpha = Math.Clamp((int)MathF.Round(242 * caretAlpha), 0, 255);
            Color caretColor = new(58, 73, 96, alpha);
            graphicsBatch.DrawLine(new Vector2(caretX, yStart), new Vector2(caretX, yEnd), caretColor, thickness: 1.5f);
        }

        graphicsBatch.End();
    }

    /// <summary>
    /// Enforces a minimum size of 120 by 30 regardless of Size.
    /// </summary>
    protected override Rectangle ComputeBounds()
    {
        int width = Math.Max(120, Size.X);
        int height = Math.Max(30, Size.Y);
        return new Rectangle(Position.X, Position.Y, width, height);
    }

    /// <summary>
    /// Picks the character boundary whose prefix width is closest to the click offset, keeping the
    /// earliest boundary on ties. For example, prefix widths 0, 10 and 21 with an offset of 14 give
    /// index 1. A click at or left of the padding returns 0. Each boundary costs one font
    /// measurement.
    /// </summary>
    private void UpdateCaretFromMouse(int mouseX)
    {
        if (Font == null)
        {
            return;
        }

        string source = IsPassword && !string.IsNullOrEmpty(Text) ? new string('*', Text.Length) : Text ?? string.Empty;
        int textSize = Math.Max(8, FontSize);
        float localX = mouseX - (Bounds.X + PaddingX);
        if (localX <= 0f)
        {
            caretIndex = 0;
            return;
        }

        int bestIndex = source.Length;
        float bestDiff = float.MaxValue;

        for (int i = 0; i <= source.Length; i++)
        {
            float width = MeasureSubstringWidth(source, i, textSize);
            float diff = MathF.Abs(width - localX);
            if (diff < bestDiff)
            {
                bestDiff = diff;
                bestIndex = i;
            }
        }

        caretIndex = Math.Clamp(bestIndex, 0, source.Length);
    }

    /// <summary>
    /// Returns the drawn width of the first length characters, clamping length into
    /// 0..value.Length. A length of 0 returns 0 without measuring.
    /// </summary>
    private float MeasureSubstringWidth(string value, int length, int fontSize)
    {
        if (Font == null)
        {
            return 0f;
        }

        length = Math.Clamp(length, 0, value.Length);
        if (length == 0)
        {
            return 0f;
        }

        return Font.MeasureString(value.Substring(0, length), (uint)fontSize).X;
    }

    private void ResetCaretBlink()
    {
        caretPhase = 0f;
    }

    /// <summary>
    /// Tries the layout mapper first and accepts its character only if IsCharacterAllowed passes.
    /// Otherwise it falls back to a fixed key table. In that table, Period and Hyphen keep '.' and
    /// '-' even without AllowSpecialChars, and every key after that check requires it.
    /// </summary>
    private bool TryMapKeyToChar(Keys key, bool shift, out char value)
    {
        value = '\0';

        if (KeyboardLayoutMapper.TryMapKeyToChar(key, out char layoutChar) && IsCharacterAllowed(layoutChar))
        {
            value = layoutChar;
            return true;
        }

        if (AllowLetters && key >= Keys.A && key <= Keys.Z)
        {
            int index = key - Keys.A;
            char c = (char)('a' + index);
            // Letters are uppercase only while Shift is held; no other key state is consulted.
            value = shift ? char.ToUpperInvariant(c) : c;
            return true;
        }

        if (AllowDigits && key >= Keys.D0 && key <= Keys.D9)
        {
            int digit = key - Keys.D0;
            // Shifted digits become symbols only when special characters are allowed. For example,
            // Shift+2 gives '@'.
            if (shift && AllowSpecialChars && TryMapShiftedDigit(digit, out char shifted))
            {
                value = shifted;
            }
            else
            {
                value = (char)('0' + digit);
            }
            return true;
        }

        // Numpad digits ignore Shift.
        if (AllowDigits && key >= Keys.Numpad0 && key <= Keys.Numpad9)
        {
            int digit = key - Keys.Numpad0;
            value = (char)('0' + digit);
            return true;
        }

        if (AllowWhitespace && key == Keys.Space)
        {
            value = ' ';
            return true;
        }

        if (key == Keys.Period)
        {
            value = shift && AllowSpecialChars ? '>' : '.';
            return true;
        }

        if (key == Keys.Comma && AllowSpecialChars)
        {
            value = shift && AllowSpecialChars ? '<' : ',';
            return true;
        }

        if (key == Keys.Hyphen)
        {
            value = shift && AllowSpecialChars ? '_' : '-';
            return true;
        }

        if (key == Keys.Equal && AllowSpecialChars)
        {
            value = shift && AllowSpecialChars ? '+' : '=';
            return true;
        }

        if (key == Keys.Slash && AllowSpecialChars)
        {
            value = shift && AllowSpecialChars ? '?' : '/';
            return true;
        }

        if (key == Keys.Semicolon && AllowSpecialChars)
        {
            value = shift && AllowSpecialChars ? ':' : ';';
            return true;
        }

        if (!AllowSpecialChars)
        {
            return false;
        }

        if (key == Keys.Quote)
        {
            value = shift ? '"' : '\'';
            return true;
        }

        if (key == Keys.LBracket)
        {
            value = shift ? '{' : '[';
            return true;
        }

        if (key == Keys.RBracket)
        {
            value = shift ? '}' : ']';
            return true;
        }

        if (key == Keys.Backslash)
        {
            value = shift ? '|' : '\\';
            return true;
        }

        if (key == Keys.Tilde)
        {
            value = shift ? '~' : '`';
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks categories in order: letter, digit, whitespace, then punctuation. '.' and '-' pass
    /// even when AllowSpecialChars is false, and any other character falls back to
    /// AllowSpecialChars.
    /// </summary>
    private bool IsCharacterAllowed(char c)
    {
        if (char.IsLetter(c))
        {
            return AllowLetters;
        }

        if (char.IsDigit(c))
        {
            return AllowDigits;
        }

        if (char.IsWhiteSpace(c))
        {
            return AllowWhitespace;
        }

        if (c == '.' || c == ',' || c == '-' || c == '_' || c == '+' || c == '=' || c == '>' || c == '<')
        {
            return AllowSpecialChars || c == '.' || c == '-';
        }

        if (c == ':' || c == ';' || c == '/' || c == '\\' || c == '?' || c == '\'' || c == '"' ||
            c == '[' || c == ']' || c == '{' || c == '}' || c == '`' || c == '~' || c == '|' ||
            c == '@' || c == '!' || c == '#' || c == '$' || c == '%' || c == '^' || c == '&' || c == '*' || c == '(' || c == ')')
        {
            return AllowSpecialChars;
        }

        return AllowSpecialChars;
    }

    /// <summary>
    /// Maps 1 through 9 to the shifted symbols and 0 to ')'. Digits outside 0..9 yield '\0' and
    /// return false.
    /// </summary>
    private static bool TryMapShiftedDigit(int digit, out char c)
    {
        c = digit switch
        {
            1 => '!',
            2 => '@',
            3 => '#',
            4 => '$',
            5 => '%',
            6 => '^',
            7 => '&',
            8 => '*',
            9 => '(',
            0 => ')',
            _ => '\0'
        };
        return c != '\0';
    }
}
