// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-graphics): transformable drawables and shapes.
using SFML.System;

namespace SFML.Graphics
{
    /// <summary>A native CSFML object with a position, rotation, scale and origin; calls its sf{Kind}_* functions.</summary>
    public abstract unsafe class Transformable : ObjectBase
    {
        private readonly string kind;
        private Vector2f position, scale = new(1f, 1f), origin;
        private float rotation;

        protected Transformable(string kind) : base(Create(kind)) { this.kind = kind; }

        private static IntPtr Create(string kind) => ((delegate* unmanaged<IntPtr>)NativeDraw.Export($"sf{kind}_create"))();

        public Vector2f Position { get => position; set { position = value; Call("setPosition", value); } }

        public float Rotation { get => rotation; set { rotation = value; Call("setRotation", value); } }

        public Vector2f Scale { get => scale; set { scale = value; Call("setScale", value); } }

        public Vector2f Origin { get => origin; set { origin = value; Call("setOrigin", value); } }

        private IntPtr Fn(string name) => NativeDraw.Export($"sf{kind}_{name}");

        internal void Call(string name, Vector2f value) => ((delegate* unmanaged<IntPtr, Vector2f, void>)Fn(name))(CPointer, value);
        internal void Call(string name, float value) => ((delegate* unmanaged<IntPtr, float, void>)Fn(name))(CPointer, value);
        internal void Call(string name, nuint value) => ((delegate* unmanaged<IntPtr, nuint, void>)Fn(name))(CPointer, value);
        internal void Call(string name, Color value) => ((delegate* unmanaged<IntPtr, Color, void>)Fn(name))(CPointer, value);
        internal void Call(string name, IntRect value) => ((delegate* unmanaged<IntPtr, IntRect, void>)Fn(name))(CPointer, value);
        internal void Call(string name, IntPtr value) => ((delegate* unmanaged<IntPtr, IntPtr, void>)Fn(name))(CPointer, value);
        internal void Call(string name, IntPtr value, bool flag) => ((delegate* unmanaged<IntPtr, IntPtr, int, void>)Fn(name))(CPointer, value, flag ? 1 : 0);
        internal void Call(string name, uint index, Vector2f value) => ((delegate* unmanaged<IntPtr, nuint, Vector2f, void>)Fn(name))(CPointer, index, value);

        protected override void Destroy(bool disposing) => ((delegate* unmanaged<IntPtr, void>)Fn("destroy"))(CPointer);
    }

    /// <summary>A filled and outlined shape.</summary>
    public abstract class Shape : Transformable, Drawable
    {
        private readonly string kind;

        protected Shape(string kind) : base(kind) { this.kind = kind; }

        public Color FillColor { set => Call("setFillColor", value); }

        public Color OutlineColor { set => Call("setOutlineColor", value); }

        public float OutlineThickness { set => Call("setOutlineThickness", value); }

        public void Draw(RenderTarget target, RenderStates states) => NativeDraw.Draw(target, CPointer, states, kind);
    }

    public class RectangleShape : Shape
    {
        public RectangleShape(Vector2f size) : base("RectangleShape") { Size = size; }

        /// <summary>
        /// Write-only in this stub, as are FillColor, OutlineColor and OutlineThickness; in
        /// SFML.Net these can also be read back.
        /// </summary>
        public Vector2f Size { set => Call("setSize", value); }
    }

    public class CircleShape : Shape
    {
        public CircleShape(float radius, uint pointCount) : base("CircleShape") { Radius = radius; SetPointCount(pointCount); }

        public float Radius { set => Call("setRadius", value); }

        public void SetPointCount(uint count) => Call("setPointCount", (nuint)count);
    }

    public class ConvexShape : Shape
    {
        public ConvexShape(uint pointCount) : base("ConvexShape") { SetPointCount(pointCount); }

        public void SetPointCount(uint count) => Call("setPointCount", (nuint)count);

        public void SetPoint(uint index, Vector2f point) => Call("setPoint", index, point);
    }
}
