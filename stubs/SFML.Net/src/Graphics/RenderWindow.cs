// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-graphics): the render window and its events.
using System.Runtime.InteropServices;
using SFML.System;
using SFML.Window;

namespace SFML.Graphics
{
    /// <summary>A window that can be drawn to.</summary>
    public class RenderWindow : ObjectBase, RenderTarget
    {
        private const string Lib = "libcsfml-graphics.so.2.5";

        public event EventHandler? Closed;
        public event EventHandler<SizeEventArgs>? Resized;
        public event EventHandler? LostFocus;
        public event EventHandler? GainedFocus;
        public event EventHandler<TextEventArgs>? TextEntered;
        public event EventHandler<MouseWheelScrollEventArgs>? MouseWheelScrolled;
        public event EventHandler<KeyEventArgs>? KeyPressed;
        public event EventHandler<MouseButtonEventArgs>? MouseButtonPressed;

        public RenderWindow(VideoMode mode, string title, Styles style, ContextSettings settings)
            : base(sfRenderWindow_create(mode, title, (uint)style, ref settings)) { }

        public bool IsOpen => sfRenderWindow_isOpen(CPointer);

        public Vector2u Size => sfRenderWindow_getSize(CPointer);

        /// <summary>
        /// Can only be set here; SFML.Net also lets the window position be read.
        /// </summary>
        public Vector2i Position { set => sfRenderWindow_setPosition(CPointer, value); }

        public bool HasFocus() => sfRenderWindow_hasFocus(CPointer);

        public void Close() => sfRenderWindow_close(CPointer);

        public void Display() => sfRenderWindow_display(CPointer);

        public void SetVerticalSyncEnabled(bool enabled) => sfRenderWindow_setVerticalSyncEnabled(CPointer, enabled);

        public void Clear(Color color) => sfRenderWindow_clear(CPointer, color);

        public void SetView(View view) => sfRenderWindow_setView(CPointer, view.CPointer);

        public void Draw(Drawable drawable) => Draw(drawable, RenderStates.Default);

        public void Draw(Drawable drawable, RenderStates states) => drawable.Draw(this, states);

        /// <summary>Polls the pending window events and raises the matching .NET events.</summary>
        public void DispatchEvents()
        {
            while (sfRenderWindow_pollEvent(CPointer, out var e))
            {
                // Only these eight event kinds raise events. Other kinds are taken from the queue
                // and dropped, such as key release, mouse move, button release, mouse enter or
                // leave, joystick and touch. SFML.Net raises a .NET event for each of them.
                switch (e.Type)
                {
                    case 0: Closed?.Invoke(this, EventArgs.Empty); break;
                    case 1: Resized?.Invoke(this, new SizeEventArgs(e.A, e.B)); break;
                    case 2: LostFocus?.Invoke(this, EventArgs.Empty); break;
                    case 3: GainedFocus?.Invoke(this, EventArgs.Empty); break;
                    case 4: TextEntered?.Invoke(this, new TextEventArgs(char.ConvertFromUtf32((int)e.A))); break;
                    case 5: KeyPressed?.Invoke(this, new KeyEventArgs((Keyboard.Key)e.A)); break;
                    case 8: MouseWheelScrolled?.Invoke(this, new MouseWheelScrollEventArgs(e.Delta)); break;
                    case 9: MouseButtonPressed?.Invoke(this, new MouseButtonEventArgs((Mouse.Button)e.A)); break;
                }
            }
        }

        protected override void Destroy(bool disposing) => sfRenderWindow_destroy(CPointer);

        [StructLayout(LayoutKind.Explicit, Size = 32)]
        private struct Event
        {
            [FieldOffset(0)] public int Type;
            [FieldOffset(4)] public uint A;
            [FieldOffset(8)] public uint B;
            [FieldOffset(8)] public float Delta;
        }

        [DllImport(Lib)] private static extern IntPtr sfRenderWindow_create(VideoMode mode, string title, uint style, ref ContextSettings settings);
        [DllImport(Lib)] private static extern void sfRenderWindow_destroy(IntPtr window);
        [DllImport(Lib)] private static extern void sfRenderWindow_close(IntPtr window);
        [DllImport(Lib)] private static extern bool sfRenderWindow_isOpen(IntPtr window);
        [DllImport(Lib)] private static extern bool sfRenderWindow_hasFocus(IntPtr window);
        [DllImport(Lib)] private static extern bool sfRenderWindow_pollEvent(IntPtr window, out Event e);
        [DllImport(Lib)] private static extern void sfRenderWindow_setPosition(IntPtr window, Vector2i position);
        [DllImport(Lib)] private static extern Vector2u sfRenderWindow_getSize(IntPtr window);
        [DllImport(Lib)] private static extern void sfRenderWindow_setVerticalSyncEnabled(IntPtr window, bool enabled);
        [DllImport(Lib)] private static extern void sfRenderWindow_display(IntPtr window);
        [DllImport(Lib)] private static extern void sfRenderWindow_clear(IntPtr window, Color color);
        [DllImport(Lib)] private static extern void sfRenderWindow_setView(IntPtr window, IntPtr view);
    }

    /// <summary>A 2D camera: the region of the world shown on a render target.</summary>
    public class View : ObjectBase
    {
        private const string Lib = "libcsfml-graphics.so.2.5";

        public View(FloatRect viewRect) : base(sfView_createFromRect(viewRect)) { }

        protected override void Destroy(bool disposing) => sfView_destroy(CPointer);

        [DllImport(Lib)] private static extern IntPtr sfView_createFromRect(FloatRect rect);
        [DllImport(Lib)] private static extern void sfView_destroy(IntPtr view);
    }
}
