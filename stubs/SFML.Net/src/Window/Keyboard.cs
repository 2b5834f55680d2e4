// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-window): keyboard state.
using System.Runtime.InteropServices;

namespace SFML.Window
{
    public static class Keyboard
    {
        public enum Key
        {
            Unknown = -1, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
            Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9, Escape, LControl, LShift, LAlt, LSystem,
            RControl, RShift, RAlt, RSystem, Menu, LBracket, RBracket, Semicolon, Comma, Period, Quote, Slash,
            Backslash, Tilde, Equal, Hyphen, Space, Enter, Backspace, Tab, PageUp, PageDown, End, Home, Insert,
            Delete, Add, Subtract, Multiply, Divide, Left, Right, Up, Down, Numpad0, Numpad1, Numpad2, Numpad3,
            Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11,
            F12, F13, F14, F15, Pause, KeyCount
        }

        public static bool IsKeyPressed(Key key) => sfKeyboard_isKeyPressed(key) != 0;

        [DllImport("libcsfml-window.so.2.5")]
        private static extern int sfKeyboard_isKeyPressed(Key key);
    }

    /// <summary>
    /// Carries only the key code; SFML.Net's key event arguments also report the Alt, Control,
    /// Shift and System modifiers.
    /// </summary>
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keyboard.Key code) { Code = code; }
        public Keyboard.Key Code { get; }
    }
}
