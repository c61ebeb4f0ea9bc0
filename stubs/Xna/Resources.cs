// Stand-in for XNA Framework 2.0: textures, render targets, vertex and index buffers, vertex formats. They keep sizes and data, hold no video memory.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public abstract class Texture
    {
    }

    public class Texture2D : Texture
    {
        private Array data;

        /// <summary>
        /// Only the size and format are kept. The device, level count and usage are ignored and no
        /// memory is allocated, so a null device is accepted where XNA throws
        /// ArgumentNullException.
        /// </summary>
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, ResourceUsage usage, SurfaceFormat format)
        {
            Width = width;
            Height = height;
            Format = format;
        }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, ResourceUsage usage, SurfaceFormat format, ResourceManagementMode resourceManagementMode)
            : this(graphicsDevice, width, height, numberLevels, usage, format)
        {
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public SurfaceFormat Format { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            // Any length is kept without being checked against the texture size, and there is no
            // GetData to read the copy back.
            this.data = (T[])data.Clone();
        }
    }

    public class TextureCube : Texture
    {
        internal TextureCube(int size)
        {
            Size = size;
        }

        public int Size { get; private set; }
    }

    public abstract class RenderTarget
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public SurfaceFormat Format { get; protected set; }
    }

    public class RenderTarget2D : RenderTarget
    {
        private readonly Texture2D texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
        {
            Width = width;
            Height = height;
            Format = format;
            texture = new Texture2D(graphicsDevice, width, height, numberLevels, ResourceUsage.ResolveTarget, format);
        }

        // Always the same texture, sized like the target.
        public Texture2D GetTexture()
        {
            // Nothing is ever rendered into this texture, so unlike XNA's it never holds the
            // pixels drawn to the target.
            return texture;
        }
    }

    public class RenderTargetCube : RenderTarget
    {
        private readonly TextureCube texture;

        public RenderTargetCube(GraphicsDevice graphicsDevice, int size, int numberLevels, SurfaceFormat format)
        {
            Width = size;
            Height = size;
            Format = format;
            texture = new TextureCube(size);
        }

        public TextureCube GetTexture()
        {
            return texture;
        }
    }

    public class VertexBuffer
    {
        private Array data;

        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, ResourceUsage usage)
        {
            // The device and usage are ignored and no memory is reserved. SizeInBytes is only
            // recorded.
            SizeInBytes = sizeInBytes;
        }

        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, ResourceUsage usage, ResourceManagementMode resourceManagementMode)
            : this(graphicsDevice, sizeInBytes, usage)
        {
        }

        public int SizeInBytes { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            this.data = (T[])data.Clone();
        }

        public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct
        {
            // The stored data becomes just this slice, and the options argument is ignored.
            T[] copy = new T[elementCount];
            Array.Copy(data, startIndex, copy, 0, elementCount);
            this.data = copy;
        }
    }

    public class IndexBuffer
    {
        private Array data;

        public IndexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, ResourceUsage usage, IndexElementSize elementSize)
        {
            // The device and usage are ignored, and SizeInBytes is not checked against the element
            // size.
            SizeInBytes = sizeInBytes;
            IndexElementSize = elementSize;
        }

        public int SizeInBytes { get; private set; }
        public IndexElementSize IndexElementSize { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
            this.data = (T[])data.Clone();
        }

        public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct
        {
            T[] copy = new T[elementCount];
            Array.Copy(data, startIndex, copy, 0, elementCount);
            this.data = copy;
        }
    }

    public class VertexDeclaration
    {
        private readonly VertexElement[] elements;

        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
        {
            this.elements = (VertexElement[])elements.Clone();
        }

        // The end of the furthest element of the stream.
        public int GetVertexStrideSize(int stream)
        {
            int stride = 0;
            foreach (VertexElement e in elements)
            {
                if (e.Stream == stream)
                    stride = Math.Max(stride, e.Offset + FormatSize(e.VertexElementFormat));
            }
            return stride;
        }

        private static int FormatSize(VertexElementFormat format)
        {
            switch (format)
            {
                case VertexElementFormat.Single: return 4;
                case VertexElementFormat.Vector2: return 8;
                case VertexElementFormat.Vector3: return 12;
                default: return 4;
            }
        }
    }

    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            VertexElementFormat = elementFormat;
            VertexElementMethod = elementMethod;
            VertexElementUsage = elementUsage;
            UsageIndex = usageIndex;
        }

        public short Stream { get; set; }
        public short Offset { get; set; }
        public VertexElementFormat VertexElementFormat { get; set; }
        public VertexElementMethod VertexElementMethod { get; set; }
        public VertexElementUsage VertexElementUsage { get; set; }
        public byte UsageIndex { get; set; }
    }

    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;

        public VertexPositionColor(Vector3 position, Color color)
        {
            Position = position;
            Color = color;
        }

        public static int SizeInBytes
        {
            get { return 16; }
        }

        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0)
        };
    }

    public struct VertexPositionTexture
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public static int SizeInBytes
        {
            get { return 20; }
        }

        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }

    public struct VertexPositionNormalTexture
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;

        public static int SizeInBytes
        {
            get { return 32; }
        }

        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
            new VertexElement(0, 24, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }

    [Flags]
    public enum ResourceUsage
    {
        AutoGenerateMipMap = 1,
        ResolveTarget = 2,
        WriteOnly = 4
    }

    public enum ResourceManagementMode
    {
        Automatic,
        Manual
    }

    public enum SetDataOptions
    {
        /// <summary>
        /// XNA also offers Discard and NoOverwrite. Only None exists here.
        /// </summary>
        None
    }

    public enum IndexElementSize
    {
        SixteenBits,
        ThirtyTwoBits
    }

    public enum VertexElementFormat
    {
        Single,
        Vector2,
        Vector3,
        Color
    }

    public enum VertexElementMethod
    {
        Default
    }

    // Tangent and Binormal are for VertexPositionTBNTexture.
    public enum VertexElementUsage
    {
        /// <summary>
        /// There are fewer members than in XNA's VertexElementUsage, with BlendIndices, PointSize,
        /// Fog and others absent, so from Normal on the integer values differ from XNA's.
        /// </summary>
        Position,
        BlendWeight,
        Normal,
        TextureCoordinate,
        Tangent,
        Binormal,
        Color
    }
}
