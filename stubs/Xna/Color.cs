// Stand-in for XNA Framework 2.0: Color (8-bit RGBA, packed as in XNA 2.0).
using System;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Graphics
{
    public struct Color
    {
        // Packed A8R8G8B8, as XNA 2.0 stores it.
        uint packed;

        public Color(byte r, byte g, byte b)
            : this(r, g, b, (byte)255)
        {
        }

        public Color(byte r, byte g, byte b, byte a)
        {
            packed = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        // Each component saturated to 0..1, then scaled to 0..255 and rounded.
        public Color(Vector3 vector)
            : this(ToByte(vector.X), ToByte(vector.Y), ToByte(vector.Z), (byte)255)
        {
        }

        public Color(Vector4 vector)
            : this(ToByte(vector.X), ToByte(vector.Y), ToByte(vector.Z), ToByte(vector.W))
        {
        }

        static byte ToByte(float value)
        {
            if (!(value > 0f))
                return 0; // also NaN
            if (value >= 1f)
                return 255;
            return (byte)Math.Round(value * 255f, MidpointRounding.AwayFromZero);
        }

        public byte A
        {
            get { return (byte)(packed >> 24); }
            set { packed = (packed & 0x00FFFFFFu) | ((uint)value << 24); }
        }

        public byte R
        {
            get { return (byte)(packed >> 16); }
            set { packed = (packed & 0xFF00FFFFu) | ((uint)value << 16); }
        }

        public byte G
        {
            get { return (byte)(packed >> 8); }
            set { packed = (packed & 0xFFFF00FFu) | ((uint)value << 8); }
        }

        public byte B
        {
            get { return (byte)packed; }
            set { packed = (packed & 0xFFFFFF00u) | value; }
        }

        public Vector3 ToVector3()
        {
            return new Vector3(R / 255f, G / 255f, B / 255f);
        }

        public Vector4 ToVector4()
        {
            return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f);
        }

        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128, 255); } }
        public static Color Yellow { get { return new Color(255, 255, 0, 255); } }
        public static Color CornflowerBlue { get { return new Color(100, 149, 237, 255); } }

        public static bool operator ==(Color a, Color b)
        {
            return a.packed == b.packed;
        }

        public static bool operator !=(Color a, Color b)
        {
            return a.packed != b.packed;
        }

        public override bool Equals(object obj)
        {
            return obj is Color && ((Color)obj).packed == packed;
        }

        public override int GetHashCode()
        {
            return packed.GetHashCode();
        }
    }
}
