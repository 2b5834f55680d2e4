// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-graphics): textures, images, render textures and sprites.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics
{
    /// <summary>An image living on the graphics card.</summary>
    public class Texture : ObjectBase
    {
        private const string Lib = "libcsfml-graphics.so.2.5";
        private readonly bool owned = true;

        public Texture(string filename) : base(sfTexture_createFromFile(filename, IntPtr.Zero)) { }

        internal Texture(IntPtr borrowed) : base(borrowed) { owned = false; }

        public Vector2u Size => sfTexture_getSize(CPointer);

        public Image CopyToImage() => new(sfTexture_copyToImage(CPointer));

        protected override void Destroy(bool disposing)
        {
            if (owned)
                sfTexture_destroy(CPointer);
        }

        [DllImport(Lib)] private static extern IntPtr sfTexture_createFromFile(string filename, IntPtr area);
        [DllImport(Lib)] private static extern void sfTexture_destroy(IntPtr texture);
        [DllImport(Lib)] private static extern Vector2u sfTexture_getSize(IntPtr texture);
        [DllImport(Lib)] private static extern IntPtr sfTexture_copyToImage(IntPtr texture);
    }

    /// <summary>An image in memory whose pixels can be read.</summary>
    public class Image : ObjectBase
    {
        private const string Lib = "libcsfml-graphics.so.2.5";

        internal Image(IntPtr cPointer) : base(cPointer) { }

        public Color GetPixel(uint x, uint y) => sfImage_getPixel(CPointer, x, y);

        protected override void Destroy(bool disposing) => sfImage_destroy(CPointer);

        [DllImport(Lib)] private static extern void sfImage_destroy(IntPtr image);
        [DllImport(Lib)] private static extern Color sfImage_getPixel(IntPtr image, uint x, uint y);
    }

    /// <summary>A texture that can be drawn to.</summary>
    public class RenderTexture : ObjectBase, RenderTarget
    {
        private const string Lib = "libcsfml-graphics.so.2.5";

        public RenderTexture(uint width, uint height) : base(sfRenderTexture_create(width, height, false))
        {
            Texture = new Texture(sfRenderTexture_getTexture(CPointer));
        }

        public Texture Texture { get; }

        public Vector2u Size => sfRenderTexture_getSize(CPointer);

        public void Clear(Color color) => sfRenderTexture_clear(CPointer, color);

        public void Display() => sfRenderTexture_display(CPointer);

        public void Draw(Drawable drawable) => Draw(drawable, RenderStates.Default);

        public void Draw(Drawable drawable, RenderStates states) => drawable.Draw(this, states);

        protected override void Destroy(bool disposing) => sfRenderTexture_destroy(CPointer);

        [DllImport(Lib)] private static extern IntPtr sfRenderTexture_create(uint width, uint height, bool depthBuffer);
        [DllImport(Lib)] private static extern void sfRenderTexture_destroy(IntPtr renderTexture);
        [DllImport(Lib)] private static extern Vector2u sfRenderTexture_getSize(IntPtr renderTexture);
        [DllImport(Lib)] private static extern IntPtr sfRenderTexture_getTexture(IntPtr renderTexture);
        [DllImport(Lib)] private static extern void sfRenderTexture_clear(IntPtr renderTexture, Color color);
        [DllImport(Lib)] private static extern void sfRenderTexture_display(IntPtr renderTexture);
    }

    /// <summary>A drawable rectangle of a texture.</summary>
    public class Sprite : Transformable, Drawable
    {
        private Texture texture;

        public Sprite(Texture texture) : base("Sprite") { Texture = this.texture = texture; }

        public Texture Texture
        {
            get => texture;
            // Always passes true, so assigning a texture resets the texture rectangle to the whole
            // texture and drops any TextureRect set earlier. SFML.Net passes false and keeps the
            // rectangle.
            set { texture = value; Call("setTexture", value.CPointer, true); }
        }

        public IntRect TextureRect { set => Call("setTextureRect", value); }

        public Color Color { set => Call("setColor", value); }

        public void Draw(RenderTarget target, RenderStates states) => NativeDraw.Draw(target, CPointer, states, "Sprite");
    }
}
