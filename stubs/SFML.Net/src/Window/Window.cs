// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-window): video modes, window styles, context settings, event arguments.
using System.Runtime.InteropServices;

namespace SFML.Window
{
    [StructLayout(LayoutKind.Sequential)]
    public struct VideoMode
    {
        public uint Width;
        public uint Height;
        public uint BitsPerPixel;

        public VideoMode(uint width, uint height, uint bpp = 32) { Width = width; Height = height; BitsPerPixel = bpp; }

        public static VideoMode DesktopMode => sfVideoMode_getDesktopMode();

        [DllImport("libcsfml-window.so.2.5")] private static extern VideoMode sfVideoMode_getDesktopMode();
    }

    [Flags]
    public enum Styles
    {
        None = 0,
        Titlebar = 1,
        Resize = 2,
        Close = 4,
        Fullscreen = 8,
        Default = Titlebar | Resize | Close,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ContextSettings
    {
        public uint DepthBits;
        public uint StencilBits;
        public uint AntialiasingLevel;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint AttributeFlags;
        public int SRgbCapability;

        public ContextSettings(uint depthBits, uint stencilBits, uint antialiasingLevel)
            : this() { DepthBits = depthBits; StencilBits = stencilBits; AntialiasingLevel = antialiasingLevel; MajorVersion = 1; MinorVersion = 1; }
    }

    public class SizeEventArgs : EventArgs
    {
        public SizeEventArgs(uint width, uint height) { Width = width; Height = height; }
        public uint Width { get; }
        public uint Height { get; }
    }

    public class TextEventArgs : EventArgs
    {
        public TextEventArgs(string unicode) { Unicode = unicode; }
        public string Unicode { get; }
    }

    /// <summary>
    /// Holds only the delta; SFML.Net's scroll arguments also name the wheel and give the cursor's
    /// X and Y.
    /// </summary>
    public class MouseWheelScrollEventArgs : EventArgs
    {
        public MouseWheelScrollEventArgs(float delta) { Delta = delta; }
        public float Delta { get; }
    }
}
