// Stand-in for XNA Framework 2.0: the graphics device. It takes the calls and keeps the values, computes no pixels.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public class GraphicsDevice
    {
        private readonly RenderTarget[] renderTargets = new RenderTarget[4];

        internal GraphicsDevice()
        {
            PresentationParameters = new PresentationParameters();
            RenderState = new RenderState();
            SamplerStates = new SamplerStateCollection();
            Vertices = new VertexStreamCollection();
            Textures = new TextureCollection();
            ClipPlanes = new ClipPlaneCollection();
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public Viewport Viewport { get; set; }
        public RenderState RenderState { get; private set; }
        public SamplerStateCollection SamplerStates { get; private set; }
        public VertexStreamCollection Vertices { get; private set; }
        public TextureCollection Textures { get; private set; }
        public ClipPlaneCollection ClipPlanes { get; private set; }
        public IndexBuffer Indices { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public DepthStencilBuffer DepthStencilBuffer { get; set; }

        /// <summary>
        /// This only stores the target; XNA also resets the viewport to cover the new target, and
        /// this stub leaves the viewport as it was.
        /// </summary>
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            renderTargets[renderTargetIndex] = renderTarget;
        }

        /// <summary>
        /// The face is ignored here; XNA renders into the given face of the cube.
        /// </summary>
        public void SetRenderTarget(int renderTargetIndex, RenderTargetCube renderTarget, CubeMapFace faceType)
        {
            renderTargets[renderTargetIndex] = renderTarget;
        }

        public void ResolveRenderTarget(int renderTargetIndex)
        {
        }

        public void ResolveBackBuffer(Texture2D destinationTexture)
        {
        }

        public void ResolveBackBuffer(Texture2D destinationTexture, int backBufferIndex)
        {
        }

        public void Clear(Color color)
        {
        }

        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
        }

        public void SetVertexShaderConstant(int startRegister, Vector4 constantData)
        {
        }

        public void SetPixelShaderConstant(int startRegister, Vector4 constantData)
        {
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
        {
        }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct
        {
        }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public SurfaceFormat BackBufferFormat { get; set; }
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class DepthStencilBuffer
    {
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format)
        {
            Width = width;
            Height = height;
            Format = format;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public DepthFormat Format { get; private set; }
    }

    /// <summary>
    /// A new device here starts with every field at its C# default, so depth writing is off,
    /// CullMode is None, SourceBlend is Zero and StencilFunction is LessEqual. Direct3D starts with
    /// depth writing on, counter-clockwise culling, SourceBlend One and StencilFunction Always.
    /// </summary>
    public class RenderState
    {
        public bool AlphaBlendEnable { get; set; }
        public BlendFunction AlphaBlendOperation { get; set; }
        public bool AlphaTestEnable { get; set; }
        public BlendFunction BlendFunction { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public CullMode CullMode { get; set; }
        public bool DepthBufferEnable { get; set; }
        public bool DepthBufferWriteEnable { get; set; }
        public CompareFunction DepthBufferFunction { get; set; }
        public bool PointSpriteEnable { get; set; }
        public float PointSize { get; set; }
        public bool StencilEnable { get; set; }
        public bool TwoSidedStencilMode { get; set; }
        public CompareFunction StencilFunction { get; set; }
        public StencilOperation StencilPass { get; set; }
        public CompareFunction CounterClockwiseStencilFunction { get; set; }
        public StencilOperation CounterClockwiseStencilPass { get; set; }
        public int ReferenceStencil { get; set; }
    }

    /// <summary>
    /// Filters start as None here, while Direct3D samplers start with point filtering for
    /// minification and magnification.
    /// </summary>
    public class SamplerState
    {
        public TextureFilter MinFilter { get; set; }
        public TextureFilter MagFilter { get; set; }
        public TextureFilter MipFilter { get; set; }
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
        public TextureAddressMode AddressW { get; set; }
        public int MaxMipLevel { get; set; }
    }

    public class SamplerStateCollection
    {
        private readonly SamplerState[] states = new SamplerState[16];

        internal SamplerStateCollection()
        {
            for (int i = 0; i < states.Length; i++)
                states[i] = new SamplerState();
        }

        public SamplerState this[int index]
        {
            get { return states[index]; }
        }
    }

    public class VertexStream
    {
        public VertexBuffer VertexBuffer { get; private set; }
        public int OffsetInBytes { get; private set; }
        public int VertexStride { get; private set; }

        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride)
        {
            VertexBuffer = vb;
            OffsetInBytes = offsetInBytes;
            VertexStride = vertexStride;
        }
    }

    public class VertexStreamCollection
    {
        private readonly VertexStream[] streams = new VertexStream[16];

        internal VertexStreamCollection()
        {
            for (int i = 0; i < streams.Length; i++)
                streams[i] = new VertexStream();
        }

        public VertexStream this[int index]
        {
            get { return streams[index]; }
        }
    }

    public class TextureCollection
    {
        private readonly Texture[] textures = new Texture[16];

        public Texture this[int index]
        {
            get { return textures[index]; }
            set { textures[index] = value; }
        }
    }

    public class ClipPlane
    {
        public bool IsEnabled { get; set; }
        public Plane Plane { get; set; }
    }

    public class ClipPlaneCollection
    {
        private readonly ClipPlane[] planes = new ClipPlane[6];

        internal ClipPlaneCollection()
        {
            for (int i = 0; i < planes.Length; i++)
                planes[i] = new ClipPlane();
        }

        public ClipPlane this[int index]
        {
            get { return planes[index]; }
        }
    }

    public enum SurfaceFormat
    {
        Color,
        Single,
        HalfVector4,
        Luminance8,
        Rgba1010102
    }

    public enum DepthFormat
    {
        Depth24Stencil8
    }

    public enum CubeMapFace
    {
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ
    }

    [Flags]
    public enum ClearOptions
    {
        Target = 1,
        DepthBuffer = 2,
        Stencil = 4
    }

    public enum PrimitiveType
    {
        PointList = 1,
        LineStrip = 3,
        TriangleList = 4,
        TriangleFan = 6
    }

    public enum CompareFunction
    {
        LessEqual,
        NotEqual,
        Always
    }

    public enum Blend
    {
        Zero,
        One
    }

    public enum BlendFunction
    {
        Add
    }

    public enum CullMode
    {
        None,
        CullClockwiseFace,
        CullCounterClockwiseFace
    }

    public enum StencilOperation
    {
        Keep,
        Increment,
        Decrement
    }

    public enum TextureFilter
    {
        None,
        Point
    }

    public enum TextureAddressMode
    {
        Wrap,
        Clamp
    }
}
