// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-graphics): colours and rectangles.
using System.Runtime.InteropServices;

namespace SFML.Graphics
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(byte red, byte green, byte blue) : this(red, green, blue, 255) { }

        public Color(byte red, byte green, byte blue, byte alpha) { R = red; G = green; B = blue; A = alpha; }

        /// <summary>
        /// Only three named colours are defined in this stub; SFML.Net's Color also offers Red,
        /// Green, Blue, Yellow, Magenta and Cyan.
        /// </summary>
        public static readonly Color Black = new(0, 0, 0);
        public static readonly Color White = new(255, 255, 255);
        public static readonly Color Transparent = new(0, 0, 0, 0);

        public override string ToString() => $"[Color] R({R}) G({G}) B({B}) A({A})";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FloatRect
    {
        public float Left;
        public float Top;
        public float Width;
        public float Height;

        public FloatRect(float left, float top, float width, float height) { Left = left; Top = top; Width = width; Height = height; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IntRect
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;

        public IntRect(int left, int top, int width, int height) { Left = left; Top = top; Width = width; Height = height; }
    }
}
