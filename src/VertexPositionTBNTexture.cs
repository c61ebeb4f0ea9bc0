/*
 * Describes a vertex with position, normal, tangent, binormal and texture coordinate, and the
 * element list that lets the device read it from stream 0, with each element at the byte offset of
 * the matching field.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    /// <summary>
    /// Vertex with a tangent frame (tangent, binormal, normal) for bump mapping.
    /// </summary>
    [Serializable]
    public struct VertexPositionTBNTexture
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector3 Tangent;
        public Vector3 Binormal;
        public Vector2 TextureCoordinate;

        /// <summary>
        /// This is the stride: four Vector3 of 12 bytes at offsets 0, 12, 24 and 36, then a Vector2
        /// at 48, so 48 + 8 = 56. The offsets hold only while the fields keep this order and these
        /// types.
        /// </summary>
        public static int SizeInBytes { get { return 56; } }

        public static readonly VertexElement[] VertexElements = new VertexElement[] {
            new VertexElement(0, 0, VertexElementFormat.Vector3,
                VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector3,
                VertexElementMethod.Default, VertexElementUsage.Normal, 0),
            new VertexElement(0, 24, VertexElementFormat.Vector3,
                VertexElementMethod.Default, VertexElementUsage.Tangent, 0),
            new VertexElement(0, 36, VertexElementFormat.Vector3,
                VertexElementMethod.Default, VertexElementUsage.Binormal, 0),
            new VertexElement(0, 48, VertexElementFormat.Vector2,
                VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }
}
