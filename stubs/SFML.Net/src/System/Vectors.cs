// Stand-in binding for SFML.Net over CSFML 2.5 (csfml-system): the vector types.
using System.Runtime.InteropServices;

namespace SFML.System
{
    /// <summary>
    /// These vectors have none of the arithmetic operators, equality or ToString of SFML.Net's
    /// vector types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2f
    {
        public float X;
        public float Y;

        public Vector2f(float x, float y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2i
    {
        public int X;
        public int Y;

        public Vector2i(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2u
    {
        public uint X;
        public uint Y;

        public Vector2u(uint x, uint y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3f
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }
}
