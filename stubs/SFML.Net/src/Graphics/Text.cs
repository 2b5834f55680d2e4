// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-graphics): fonts, text and shaders.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics
{
    /// <summary>A font loaded from a file.</summary>
    public class Font : ObjectBase
    {
        private const string Lib = "libcsfml-graphics.so.2.5";

        public Font(string filename) : base(sfFont_createFromFile(filename)) { }

        public float GetLineSpacing(uint characterSize) => sfFont_getLineSpacing(CPointer, characterSize);

        protected override void Destroy(bool disposing) => sfFont_destroy(CPointer);

        [DllImport(Lib)] private static extern IntPtr sfFont_createFromFile(string filename);
        [DllImport(Lib)] private static extern void sfFont_destroy(IntPtr font);
        [DllImport(Lib)] private static extern float sfFont_getLineSpacing(IntPtr font, uint characterSize);
    }

    /// <summary>A drawable string in a font.</summary>
    public unsafe class Text : Transformable, Drawable
    {
        private string displayedString = string.Empty;
        private Font font;
        private uint characterSize;

        public Text(string str, Font font, uint characterSize) : base("Text")
        {
            Font = this.font = font;
            CharacterSize = characterSize;
            DisplayedString = str;
        }

        public string DisplayedString
        {
            get => displayedString;
            set
            {
                displayedString = value;
                var utf32 = new uint[value.Length + 1];
                int n = 0;
                for (int i = 0; i < value.Length; i += char.IsSurrogatePair(value, i) ? 2 : 1)
                    utf32[n++] = (uint)char.ConvertToUtf32(value, i);
                fixed (uint* p = utf32)
                    Call("setUnicodeString", (IntPtr)p);
            }
        }

        public Font Font
        {
            get => font;
            set { font = value; Call("setFont", value.CPointer); }
        }

        public uint CharacterSize
        {
            get => characterSize;
            set { characterSize = value; Call("setCharacterSize", (nuint)value); }
        }

        public Color FillColor { set => Call("setFillColor", value); }

        public FloatRect GetLocalBounds() => ((delegate* unmanaged<IntPtr, FloatRect>)NativeDraw.Export("sfText_getLocalBounds"))(CPointer);

        public Vector2f FindCharacterPos(uint index) => ((delegate* unmanaged<IntPtr, nuint, Vector2f>)NativeDraw.Export("sfText_findCharacterPos"))(CPointer, index);

        public void Draw(RenderTarget target, RenderStates states) => NativeDraw.Draw(target, CPointer, states, "Text");
    }

    /// <summary>A GLSL shader program.</summary>
    public class Shader : ObjectBase
    {
        private const string Lib = "libcsfml-graphics.so.2.5";

        /// <summary>Marks the uniform that receives the texture of the object being drawn.</summary>
        public sealed class CurrentTextureType { }

        public static readonly CurrentTextureType CurrentTexture = new();

        private Shader(IntPtr cPointer) : base(cPointer) { }

        public static Shader FromString(string? vertexShader, string? geometryShader, string? fragmentShader)
            => new(sfShader_createFromMemory(vertexShader, geometryShader, fragmentShader));

        public void SetUniform(string name, float x) => sfShader_setFloatUniform(CPointer, name, x);

        public void SetUniform(string name, Vector2f vector) => sfShader_setVec2Uniform(CPointer, name, vector);

        public void SetUniform(string name, Vector3f vector) => sfShader_setVec3Uniform(CPointer, name, vector);

        /// <summary>
        /// Keeps no reference to the texture. SFML.Net stores it in the shader so that it stays
        /// alive while bound, so here the caller has to keep it undisposed for as long as the
        /// shader uses it.
        /// </summary>
        public void SetUniform(string name, Texture texture) => sfShader_setTextureUniform(CPointer, name, texture.CPointer);

        public void SetUniform(string name, CurrentTextureType current) => sfShader_setCurrentTextureUniform(CPointer, name);

        protected override void Destroy(bool disposing) => sfShader_destroy(CPointer);

        [DllImport(Lib)] private static extern IntPtr sfShader_createFromMemory(string? vertex, string? geometry, string? fragment);
        [DllImport(Lib)] private static extern void sfShader_destroy(IntPtr shader);
        [DllImport(Lib)] private static extern void sfShader_setFloatUniform(IntPtr shader, string name, float x);
        [DllImport(Lib)] private static extern void sfShader_setVec2Uniform(IntPtr shader, string name, Vector2f vector);
        [DllImport(Lib)] private static extern void sfShader_setVec3Uniform(IntPtr shader, string name, Vector3f vector);
        [DllImport(Lib)] private static extern void sfShader_setTextureUniform(IntPtr shader, string name, IntPtr texture);
        [DllImport(Lib)] private static extern void sfShader_setCurrentTextureUniform(IntPtr shader, string name);
    }
}
