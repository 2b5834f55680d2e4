// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-window): joystick state.
using System.Runtime.InteropServices;

namespace SFML.Window
{
    /// <summary>
    /// SFML.Net's Joystick also has ButtonCount, AxisCount, GetButtonCount, HasAxis and
    /// GetIdentification, which this stub leaves out.
    /// </summary>
    public static class Joystick
    {
        public const uint Count = 8;

        public enum Axis { X, Y, Z, R, U, V, PovX, PovY }

        public static void Update() => sfJoystick_update();

        public static bool IsConnected(uint joystick) => sfJoystick_isConnected(joystick) != 0;

        public static bool IsButtonPressed(uint joystick, uint button) => sfJoystick_isButtonPressed(joystick, button) != 0;

        /// <summary>Position of an axis, from -100 to 100.</summary>
        public static float GetAxisPosition(uint joystick, Axis axis) => sfJoystick_getAxisPosition(joystick, axis);

        [DllImport("libcsfml-window.so.2.5")]
        private static extern void sfJoystick_update();

        [DllImport("libcsfml-window.so.2.5")]
        private static extern int sfJoystick_isConnected(uint joystick);

        [DllImport("libcsfml-window.so.2.5")]
        private static extern int sfJoystick_isButtonPressed(uint joystick, uint button);

        [DllImport("libcsfml-window.so.2.5")]
        private static extern float sfJoystick_getAxisPosition(uint joystick, Axis axis);
    }
}
