/*
 * Builds five thin random tubes and a ball of point particles once in loadContent, then each frame
 * draws the tubes with a custom shader, adds the particles on top, and fades two logos in on a
 * schedule. loadContent fills one shared vertex array and one index array. Each tube owns its own
 * block of maxVerts2 vertices, but its indices count from zero within that block, so render passes
 * a base vertex per tube. One seeded random generator feeds both the tube paths and the particle
 * positions, so any change to tube generation also moves the particles. Cache issues one draw
 * straight after the buffers are built.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Demo
{
    /// <summary>
    /// Per-vertex layout for the tubes: surface position, the curve point its ring surrounds,
    /// texture coordinate, normal and a position-along-curve value T. VertexElements must match
    /// this field order at byte offsets 0, 12, 24, 32 and 44; adding T's 4 bytes gives the 48
    /// returned by SizeInBytes.
    /// </summary>
    [Serializable]
    public struct VertexPositionTextureSpline
    {
        public Vector3 Position;
        public Vector3 Centre;
        public Vector2 TextureCoordinate;
        public Vector3 Normal;
        public float T;

        public static int SizeInBytes { get { return 48; } }

        /// <summary>
        /// Centre reaches the shader as a second Position channel (usage index 1) and T as
        /// BlendWeight, so the shader must read them under those semantics.
        /// </summary>
        public static readonly VertexElement[] VertexElements = new VertexElement[] {
			new VertexElement(0 ,  0, VertexElementFormat.Vector3, 
				VertexElementMethod.Default, VertexElementUsage.Position, 0),
			new VertexElement( 0 , 12, VertexElementFormat.Vector3, 
				VertexElementMethod.Default, VertexElementUsage.Position, 1),
			new VertexElement( 0 , 24, VertexElementFormat.Vector2, 
				VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
			new VertexElement( 0, 32, VertexElementFormat.Vector3, 
				VertexElementMethod.Default, VertexElementUsage.Normal, 0),
			new VertexElement( 0, 44, VertexElementFormat.Single, 
				VertexElementMethod.Default, VertexElementUsage.BlendWeight, 0)
		};
    }

    struct CoordSystem
    {
        public Vector3 i, j, k;

        public CoordSystem(Vector3 i, Vector3 j, Vector3 k)
        {
            this.i = i;
            this.j = j;
            this.k = k;
        }
    }

    class SplineEffect : DemoEffect
    {
        private const int SPLINE_COUNT = 5;
        private const int PARTICLE_COUNT = 5000;
        private const float RADIUS = 100.0f;
        /// <summary>
        /// Fade windows measured in elapsed time: the first logo goes from transparent to opaque
        /// between 31000 and 33000, the second between 34000 and 36000.
        /// </summary>
        private const long START_EVOIDDRIOD = 31000;
        private const long START_BRATETIX = 34000;
        private const long END_EVOIDDRIOD = 33000;
        private const long END_BRATETIX = 36000;

        private int maxVerts;
        private Vector3[] verts;
        private VertexDeclaration vertDecl2;
        private VertexPositionTextureSpline[] verts2;
        private VertexBuffer vbParticles;
        private VertexDeclaration declParticles;

        private int maxVerts2;
        private int circlePoints;
        private float circleRadius;
        private VertexBuffer vBuffer2;

        private uint[] indices;
        private int maxIndices;
        private IndexBuffer iBuffer;
        private BasicEffect eff;
        private Effect eff2;
        private Effect fxParticle;

        private Texture2D texParticles;
        private Texture2D texBase;
        private Texture2D texGroupLogo;
        private Texture2D texDemoLogo;
        private SpriteBatch batch;

        /// <summary>
        /// One tint per tube, indexed by tube number in render, so this array needs at least
        /// SPLINE_COUNT entries.
        /// </summary>
        private readonly Vector4[] COLOURS = {
            new Vector4(1f, 0.5f, 0.5f, 1),
            new Vector4(0.39f, 0.27f, 0.39f, 1),
            new Vector4(0.77f, 0.30f, 0.39f, 1),
            new Vector4(1f, 0.66f, 0.75f, 1),
            new Vector4(0.73f, 0.55f, 0.73f, 1) };

        public SplineEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {

        }

        public override void loadContent()
        {
            base.loadContent();

            eff2 = content.Load<Effect>("Content/Effects/Spline");
            fxParticle = content.Load<Effect>("Content/Effects/Particle");

            texBase = content.Load<Texture2D>("Content/Textures/deferredWalls");
            texGroupLogo = content.Load<Texture2D>("Content/Textures/logo_bratetix");
            texDemoLogo = content.Load<Texture2D>("Content/Textures/logo_evoiddroid");
            texParticles = content.Load<Texture2D>("Content/Textures/particle");

            batch = new SpriteBatch(graphics.GraphicsDevice);

            EffectPool pool = new EffectPool();
            eff = new BasicEffect(device, pool);

            // With these values maxVerts is 6400 samples per tube and maxVerts2 is 7 × 6401 =
            // 44807 vertices per tube, since an extra ring closes the end. maxIndices is 6 × 2 × 3
            // × 6400 = 230400 per tube.
            int precision = 400;
            int points = 16;
            maxVerts = points * precision;

            circlePoints = 6;
            circleRadius = 0.03f;
            maxVerts2 = (circlePoints + 1) * (maxVerts + 1);
            verts2 = new VertexPositionTextureSpline[maxVerts2 * SPLINE_COUNT];

            maxIndices = circlePoints * 2 * 3 * maxVerts;
            indices = new uint[maxIndices * SPLINE_COUNT];
            int curIndex = 0;

            Vector3[] Normals = new Vector3[maxVerts];

            verts = new Vector3[maxVerts];
            // Seeded, so every run builds the same tubes and the same particles.
            Random rand = new Random(1339);
            for (int i = 0; i < SPLINE_COUNT; i++)
            {
                Spline spline = new Spline();
                // Each control point is a unit-length step in a random direction from the one
                // before, so each tube is a random walk of 400 points starting at the origin.
                Vector3 point = Vector3.Zero;
                spline.addPoint(point);
                for (int j = 1; j < precision; j++)
                {
                    point = new Vector3((float)rand.NextDouble() * 2 - 1, (float)rand.NextDouble() * 2 - 1, (float)rand.NextDouble() * 2 - 1);
                    point.Normalize();
                    point += spline.controlPoints[j - 1];
                    spline.addPoint(point);
                }
                // Samples the curve at evenly spaced T in [0, 1); verts is reused for every tube.
                for (int j = 0; j < maxVerts; j++)
                {
                    float T = (float)j / maxVerts;
                    verts[j] = spline.getValue(T);
                }
                for (int j = 0; j < maxVerts; j++)
                {
                    Vector3 v = verts[j];
                    // The tangent is a central difference, and the indices wrap, so the first and
                    // last samples use each other as neighbours.
                    Vector3 j2 = verts[(j + 1) % maxVerts] - verts[(j + maxVerts - 1) % maxVerts];
                    j2.Normalize();
                    Vector3 krp;
                    // The reference direction carries over from the previous sample. Removing its
                    // part along the new tangent gives a normal that turns only as much as the
                    // curve does, which keeps neighbouring rings from twisting. The first sample
                    // starts from straight up.
                    if (j == 0)
                        krp = new Vector3(0, 1, 0);
                    else
                        krp = Normals[j - 1];
                    Vector3 j3 = krp - Vector3.Dot(krp, j2) / j2.LengthSquared() * j2;
                    j3.Normalize();
                    Normals[j] = j3;
                    // i2 completes a right-angled frame with the tangent and the normal, giving
                    // the two axes that the ring is laid out in.
                    Vector3 i2 = Vector3.Cross(j2, j3);

                    // k runs up to circlePoints inclusive, so each ring has 7 vertices. The first
                    // and last share a position but carry texture U of 0 and 1, so the texture
                    // wraps without a seam. The offset doubles as the normal, with length
                    // circleRadius rather than unit length.
                    for (int k = 0; k <= circlePoints; k++)
                    {
                        float localCircleRadius = circleRadius;
                        Vector3 offset = new Vector3(0, 0, 0);
                        offset += Normals[j] * localCircleRadius * (float)Math.Sin(k / (float)circlePoints * MathHelper.Pi * 2);
                        offset += i2 * localCircleRadius * (float)Math.Cos(k / (float)circlePoints * MathHelper.Pi * 2);
                        Vector3 newPos = v + offset;
                        Vector3 newNormal = offset;
                        // The vertex index is ring j times 7 plus k, offset by i times maxVerts2
                        // for tube i. For example, tube 1, ring 2, point 3 lands at 2 × 7 + 3 +
                        // 44807 = 44824.
                        verts2[j * (circlePoints + 1) + k + i * maxVerts2].Position = newPos;
                        verts2[j * (circlePoints + 1) + k + i * maxVerts2].Normal = newNormal;
                        verts2[j * (circlePoints + 1) + k + i * maxVerts2].TextureCoordinate = new Vector2((float)k / circlePoints, (float)j);
                        verts2[j * (circlePoints + 1) + k + i * maxVerts2].Centre = v;
                        // T advances by 1/16 per sample and reaches 400 at the end of the tube,
                        // while texture V advances by one per sample.
                        verts2[j * (circlePoints + 1) + k + i * maxVerts2].T = (float)j / points;
                    }
                }
                // An extra ring after the last sample copies ring 0, so the final band of
                // triangles can join back to the start. Only its V and T are carried on, so they
                // continue the sequence instead of dropping back to zero.
                for (int k = 0; k <= circlePoints; k++)
                {
                    verts2[maxVerts * (circlePoints + 1) + k + i * maxVerts2] = verts2[k + i * maxVerts2];
                    verts2[maxVerts * (circlePoints + 1) + k + i * maxVerts2].TextureCoordinate.Y = (float)maxVerts;
                    verts2[maxVerts * (circlePoints + 1) + k + i * maxVerts2].T = (float)maxVerts / points;
                }

                // Two triangles per quad between neighbouring rings, with indices local to the
                // tube's vertex block. The same pattern is appended once per tube, and for the
                // last segment j + 1 reaches the extra ring.
                for (int j = 0; j < maxVerts; j++)
                {
                    for (int k = 0; k < circlePoints; k++)
                    {
                        indices[curIndex++] = (uint)(k + j * (circlePoints + 1));
                        indices[curIndex++] = (uint)(k + 1 + j * (circlePoints + 1));
                        indices[curIndex++] = (uint)(k + 1 + (j + 1) * (circlePoints + 1));

                        indices[curIndex++] = (uint)(k + 1 + (j + 1) * (circlePoints + 1));
                        indices[curIndex++] = (uint)(k + (j + 1) * (circlePoints + 1));
                        indices[curIndex++] = (uint)(k + j * (circlePoints + 1));
                    }
                }
            }

            vertDecl2 = new VertexDeclaration(this.graphics.GraphicsDevice, VertexPositionTextureSpline.VertexElements);

            vBuffer2 = new VertexBuffer(device, VertexPositionTextureSpline.SizeInBytes * verts2.Length, ResourceUsage.WriteOnly, ResourceManagementMode.Automatic);
            vBuffer2.SetData<VertexPositionTextureSpline>(verts2);
            
            iBuffer = new IndexBuffer(device, sizeof(uint) * indices.Length, ResourceUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
            iBuffer.SetData<uint>(indices);

            vbParticles = new VertexBuffer(graphics.GraphicsDevice, PARTICLE_COUNT * VertexPositionColor.SizeInBytes, ResourceUsage.WriteOnly);
            VertexPositionColor[] particles = new VertexPositionColor[PARTICLE_COUNT];
            for (int i = 0; i < particles.Length; i++)
            {
                // Rejection sampling: draws points in the cube until one falls inside the unit
                // sphere, then scales by RADIUS, filling a ball of radius 100 evenly.
                do
                {
                    particles[i].Position = new Vector3((float)rand.NextDouble() * 2 - 1, (float)rand.NextDouble() * 2 - 1, (float)rand.NextDouble() * 2 - 1);
                } while (particles[i].Position.LengthSquared() > 1);
                particles[i].Position *= RADIUS;
                // Grey level between 128 and 255, the same on all three channels.
                byte g = (byte)(rand.Next(128) + 128);
                particles[i].Color = new Color(g, g, g);
            }
            vbParticles.SetData<VertexPositionColor>(particles);
            declParticles = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionColor.VertexElements);
            // Cache needs the buffers, declaration and effect built above, so it has to stay last.
            Cache();
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            // Elapsed time divided by 3000 drives the rotation and the zoom; fT scales the same
            // elapsed time by 0.007 for the shader.
            float timeInSeconds = (time - startTime) / 3000.0f;
            Matrix globRot = Matrix.CreateFromAxisAngle(new Vector3(-0.2f, 0.3f, 1.0f), timeInSeconds * 0.25f);
            // The camera looks straight down -Z from a point that backs away as fZoom grows: 3 at
            // the start, 5 after 3000 of elapsed time. Its x and y offsets grow in proportion.
            float fZoom = 3.0f + 2.0f * timeInSeconds;
            Matrix matView = Matrix.CreateLookAt(new Vector3(0.4f * fZoom, 0.2f * fZoom, fZoom), new Vector3(0.4f * fZoom, 0.2f * fZoom, 0), Vector3.Up);
            Matrix matProjection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), (float)device.Viewport.Width / device.Viewport.Height, 1.0f, 1000.0f);
            float fT = ((time - startTime) * 0.007f);

            eff.World = globRot;
            eff.View = matView;
            eff.Projection = matProjection;

            // The shader gets the rotation folded into its view matrix, so the tubes turn about
            // the origin before the camera applies.
            eff2.Parameters["matView"].SetValue(globRot * matView);
            eff2.Parameters["matViewProjection"].SetValue(globRot * matView * matProjection);
            eff2.Parameters["fT"].SetValue(fT);
            eff2.Parameters["base_Tex"].SetValue(texBase);

            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            device.VertexDeclaration = vertDecl2;
            device.Vertices[0].SetSource(vBuffer2, 0, VertexPositionTextureSpline.SizeInBytes);
            device.Indices = iBuffer;

            // Each tube is a separate draw with its own colour. Base vertex i × maxVerts2 maps the
            // tube's zero-based indices onto its block, and start index i × 230400 selects its
            // share of the indices.
            for (int i = 0; i < SPLINE_COUNT; i++)
            {
                eff2.Parameters["fColour"].SetValue(COLOURS[i]);
                eff2.Begin();
                foreach (EffectPass pass in eff2.CurrentTechnique.Passes)
                {
                    pass.Begin();
                    // indices.Length / 15 is the triangle count of one tube: 1152000 indices / (3
                    // per triangle × 5 tubes) = 76800. The 15 therefore follows from SPLINE_COUNT
                    // being 5.
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, i * maxVerts2, 0, maxVerts2, i * indices.Length / SPLINE_COUNT, indices.Length / 15);
                    pass.End();
                }
                eff2.End();
            }

            // The particles turn at a quarter of the tubes' rate.
            globRot = Matrix.CreateFromAxisAngle(new Vector3(-0.2f, 0.3f, 1.0f), timeInSeconds * 0.0625f);
            // Additive One/One blending makes the draw order of the particles irrelevant. Depth
            // testing stays on so the tubes hide them, while depth writes are off so particles
            // don't hide each other. These states are reset after the draw.
            graphics.GraphicsDevice.RenderState.PointSpriteEnable = true;
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = true;
            graphics.GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
            graphics.GraphicsDevice.RenderState.SourceBlend = Blend.One;
            graphics.GraphicsDevice.RenderState.DestinationBlend = Blend.One;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;

            device.VertexDeclaration = declParticles;
            device.Vertices[0].SetSource(vbParticles, 0, VertexPositionColor.SizeInBytes);

            fxParticle.Parameters["matViewProjection"].SetValue(globRot * matView * matProjection);
            fxParticle.Parameters["particle_Tex"].SetValue(texParticles);
            fxParticle.Parameters["fParticleSize"].SetValue(256.0f);

            fxParticle.Begin();
            foreach (EffectPass pass in fxParticle.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.PointList, 0, PARTICLE_COUNT);
                pass.End();
            }
            fxParticle.End();
            graphics.GraphicsDevice.RenderState.PointSpriteEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;

            // Logo fade
            float alpha1 = (time - startTime - START_EVOIDDRIOD) / (float)(END_EVOIDDRIOD - START_EVOIDDRIOD);
            float alpha2 = (time - startTime - START_BRATETIX) / (float)(END_BRATETIX - START_BRATETIX);
            // Each fade maps its window to 0..1 and clamps. At 32000 elapsed, for example, alpha1
            // is (32000 − 31000) / 2000 = 0.5, while alpha2 is negative and clamps to 0.
            if (alpha1 < 0) alpha1 = 0; else if (alpha1 > 1) alpha1 = 1;
            if (alpha2 < 0) alpha2 = 0; else if (alpha2 > 1) alpha2 = 1;
          
            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;
            // A centred rectangle half the viewport wide and a quarter high; at 1280×720 it is
            // 640×180 at (320, 270). Both logos share it, and the second is drawn over the first.
            Rectangle logoRect = new Rectangle(width / 4, 3 * height / 8, width / 2, height / 4);
            batch.Begin(SpriteBlendMode.AlphaBlend);
            batch.Draw(texDemoLogo, logoRect, new Color(new Vector4(1, 1, 1, alpha1)));
            batch.Draw(texGroupLogo, logoRect, new Color(new Vector4(1, 1, 1, alpha2)));
            batch.End();
        }

        /// <summary>
        /// Draws every tube vertex and index once with source blend Zero, destination blend One and
        /// depth writes off, so the colour and depth buffers keep their contents. Afterwards it
        /// turns only alpha blending and depth writes back, leaving the blend factors at Zero/One
        /// for the next code that enables blending without setting them.
        /// </summary>
        public void Cache()
        {
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = true;
            graphics.GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
            graphics.GraphicsDevice.RenderState.SourceBlend = Blend.Zero;
            graphics.GraphicsDevice.RenderState.DestinationBlend = Blend.One;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;

            device.VertexDeclaration = vertDecl2;
            device.Vertices[0].SetSource(vBuffer2, 0, VertexPositionTextureSpline.SizeInBytes);
            device.Indices = iBuffer;

            eff2.Begin();
            foreach (EffectPass pass in eff2.CurrentTechnique.Passes)
            {
                pass.Begin();
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, maxVerts2 * SPLINE_COUNT, 0, indices.Length / 3);
                pass.End();
            }
            eff2.End();

            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;         
        }
    }
}
