// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-graphics): drawables, render targets and render states.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics
{
    /// <summary>Something that can draw itself to a render target.</summary>
    public interface Drawable
    {
        void Draw(RenderTarget target, RenderStates states);
    }

    /// <summary>A surface that drawables are drawn to (a window or a texture).</summary>
    public interface RenderTarget
    {
        Vector2u Size { get; }
        void Clear(Color color);
        void Draw(Drawable drawable);
        void Draw(Drawable drawable, RenderStates states);
    }

    /// <summary>The states used when drawing: the shader and the texture.</summary>
    public struct RenderStates
    {
        public Texture? Texture;
        public Shader? Shader;

        public RenderStates(Shader shader) { Texture = null; Shader = shader; }

        public static RenderStates Default => default;

        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct MarshalData
        {
            public fixed int BlendMode[6];
            public fixed float Transform[9];
            public IntPtr Texture;
            public IntPtr Shader;
        }

        internal unsafe MarshalData Marshal()
        {
            var data = new MarshalData { Texture = Texture?.CPointer ?? IntPtr.Zero, Shader = Shader?.CPointer ?? IntPtr.Zero };
            // sfBlendAlpha: SrcAlpha, OneMinusSrcAlpha, Add, One, OneMinusSrcAlpha, Add
            data.BlendMode[0] = 6; data.BlendMode[1] = 7; data.BlendMode[3] = 1; data.BlendMode[4] = 7;
            data.Transform[0] = 1f; data.Transform[4] = 1f; data.Transform[8] = 1f;
            return data;
        }
    }

    /// <summary>Resolves CSFML graphics functions by name and draws native objects on a window or a render texture.</summary>
    internal static unsafe class NativeDraw
    {
        private static readonly IntPtr Library = NativeLibrary.Load("libcsfml-graphics.so.2.5");
        private static readonly Dictionary<string, IntPtr> Exports = new();

        internal static IntPtr Export(string name)
        {
            lock (Exports)
            {
                if (!Exports.TryGetValue(name, out var fn))
                    Exports[name] = fn = NativeLibrary.GetExport(Library, name);
                return fn;
            }
        }

        internal static void Draw(RenderTarget target, IntPtr obj, RenderStates states, string kind)
        {
            var data = states.Marshal();
            var (owner, prefix) = target switch
            {
                RenderWindow window => (window.CPointer, "sfRenderWindow_draw"),
                RenderTexture texture => (texture.CPointer, "sfRenderTexture_draw"),
                _ => throw new NotSupportedException(target.GetType().Name)
            };
            ((delegate* unmanaged<IntPtr, IntPtr, RenderStates.MarshalData*, void>)Export(prefix + kind))(owner, obj, &data);
        }
    }
}
