// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-window, csfml-graphics): mouse state.
using System.Runtime.InteropServices;
using SFML.Graphics;
using SFML.System;

namespace SFML.Window
{
    public static class Mouse
    {
        public enum Button { Left, Right, Middle, XButton1, XButton2, ButtonCount }

        public static bool IsButtonPressed(Button button) => sfMouse_isButtonPressed(button) != 0;

        public static Vector2i GetPosition(RenderWindow relativeTo) => sfMouse_getPositionRenderWindow(relativeTo.CPointer);

        [DllImport("libcsfml-window.so.2.5")]
        private static extern int sfMouse_isButtonPressed(Button button);

        [DllImport("libcsfml-graphics.so.2.5")]
        private static extern Vector2i sfMouse_getPositionRenderWindow(IntPtr relativeTo);
    }

    /// <summary>
    /// Carries only the button; SFML.Net's arguments also give the cursor's X and Y.
    /// </summary>
    public class MouseButtonEventArgs : EventArgs
    {
        public MouseButtonEventArgs(Mouse.Button button) { Button = button; }
        public Mouse.Button Button { get; }
    }
}
