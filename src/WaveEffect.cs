/*
 * Runs a water scene in which a height-field wave simulation is stepped on the GPU each frame in
 * three rotating render targets. Scene objects are stamped into that simulation through a stencil
 * pass, and the newest heights are turned into a bump map. A mirrored pass then renders the scene
 * above the water into a reflection target. The final image combines a skybox, the bump-mapped
 * water surface and the objects. render calls simulateWaves, renderReflection, renderSurface and
 * renderObjects in that order, and later passes read the textures that earlier ones resolved.
 * loadContent must run before reset or render, because it creates every target, buffer and camera
 * they use.
 */
namespace Demo
{
    #region Using Statements
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Media;
    using SkinnedModel;
    #endregion

    /// <summary>
    /// Derives from DemoEffect, and every override calls the base method first; content, graphics,
    /// device, isActive and startTime are not declared in this class and come from the base.
    /// </summary>
    internal class WaveEffect : DemoEffect
    {
        /// <summary>
        /// Size of the wave height and bump targets, which the wave, drop and bump shaders receive
        /// as fRTDimensions.
        /// </summary>
        private const int RT_WIDTH = 1024;
        private const int RT_HEIGHT = 1024;
        /// <summary>
        /// Clip distances handed to the skybox shader; render builds its perspective projection
        /// with the same 0.01 and 100, and the top-down stamping projection uses FAR_Z as its far
        /// plane.
        /// </summary>
        private const float NEAR_Z = 0.01f;
        private const float FAR_Z = 100.0f;
        private Random random;
        private Effect fxWave;
        private Effect fxDrop;
        private Effect fxHeightToBump;
        private Effect fxWater;
        private Effect fxSkybox;
        private Effect fxFixed;
        /// <summary>
        /// Three height fields used as a ring: the newest one, the one before it, and the slot that
        /// the next step overwrites.
        /// </summary>
        private RenderTarget2D[] rtWaveHeight;
        /// <summary>
        /// Index of the newest height field in rtWaveHeight; simulateWaves advances it by one,
        /// modulo the ring size, before it draws.
        /// </summary>
        private int currentWave;
        /// <summary>
        /// Data derived from the newest heights, which the water shader reads as bump_Tex.
        /// </summary>
        private RenderTarget2D rtBump;
        /// <summary>
        /// Screen-sized image of the mirrored scene, which the water shader reads as
        /// reflection_Tex.
        /// </summary>
        private RenderTarget2D rtReflection;
        private Texture2D texDepth;
        private TextureCube texEnvironment;
        private Texture2D texDamping;
        private Texture2D texLandscape;
        private VertexBuffer vbQuad;
        private VertexDeclaration declQuad;
        private VertexBuffer vbWaterSurface;
        private IndexBuffer ibWaterSurface;
        private VertexDeclaration declWaterSurface;
        /// <summary>
        /// landHeight eases toward landHeightTarget in render at a rate set by landSpeed;
        /// landMoving only records whether the two values differ in the current frame.
        /// </summary>
        private float landHeight;
        private float landSpeed;
        private float landHeightTarget;
        private bool landMoving;
        /// <summary>
        /// Time of the previous render call, used to size the landscape step; init sets it and
        /// every active frame updates it.
        /// </summary>
        private long lastTime;
        /// <summary>
        /// Index into camera, chosen by the SelectCamera event.
        /// </summary>
        private int currentCamera;
        private Model spikeBall;
        private Model landscape;
        private SpriteBatch batch;
        private Camera[] camera;

        public WaveEffect(Game game, GraphicsDeviceManager graphics) : base(game, graphics)
        {
            // Only the array is made here; the targets need the device and are created in
            // loadContent.
            rtWaveHeight = new RenderTarget2D[3];

            currentWave = 0;

            random = new Random();
        }

        public override void loadContent()
        {
            base.loadContent();

            fxHeightToBump = content.Load<Effect>("Content/Effects/Bump");
            fxWater = content.Load<Effect>("Content/Effects/Water");
            fxWave = content.Load<Effect>("Content/Effects/Wave");
            fxDrop = content.Load<Effect>("Content/Effects/Drop");
            fxSkybox = content.Load<Effect>("Content/Effects/Skybox");
            fxFixed = content.Load<Effect>("Content/Effects/fixedFunc");
            // The wave, drop and bump shaders work on RT_WIDTH by RT_HEIGHT targets, while the
            // water shader gets the viewport size, which is also the size of rtReflection.
            fxWave.Parameters["fRTDimensions"].SetValue(new Vector2(RT_WIDTH, RT_HEIGHT));
            fxDrop.Parameters["fRTDimensions"].SetValue(new Vector2(RT_WIDTH, RT_HEIGHT));
            fxHeightToBump.Parameters["fRTDimensions"].SetValue(new Vector2(RT_WIDTH, RT_HEIGHT));
            fxWater.Parameters["fRTDimensions"].SetValue(new Vector2(graphics.GraphicsDevice.Viewport.Width, graphics.GraphicsDevice.Viewport.Height));
            fxSkybox.Parameters["fNearClipPlane"].SetValue(NEAR_Z);
            fxSkybox.Parameters["fFarClipPlane"].SetValue(FAR_Z);

            texEnvironment = content.Load<TextureCube>("Content/Textures/skybox");
            texDepth = content.Load<Texture2D>("Content/Textures/Depth");
            texDamping = content.Load<Texture2D>("Content/Textures/Damping");
            texLandscape = content.Load<Texture2D>("Content/Textures/landscape");

            declQuad = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionTexture.VertexElements);
            declWaterSurface = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionTBNTexture.VertexElements);

            // A mip level count of 0 asks for a full mip chain on the bump target, unlike the
            // single-level height targets.
            rtBump = new RenderTarget2D(graphics.GraphicsDevice, RT_WIDTH, RT_HEIGHT, 0, SurfaceFormat.Rgba1010102);

            // Each height target starts cleared to black, so the first simulation steps read a
            // flat surface of zero heights.
            for (int i = 0; i < rtWaveHeight.Length; i++)
            {
                rtWaveHeight[i] = new RenderTarget2D(graphics.GraphicsDevice, RT_WIDTH, RT_HEIGHT, 1, SurfaceFormat.Single);
                graphics.GraphicsDevice.SetRenderTarget(0, rtWaveHeight[i]);
                graphics.GraphicsDevice.Clear(Color.Black);
                graphics.GraphicsDevice.ResolveRenderTarget(0);
            }

            // Puts the back buffer back as the active target.
            graphics.GraphicsDevice.SetRenderTarget(0, null);

            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;

            rtReflection = new RenderTarget2D(graphics.GraphicsDevice, width, height, 1, SurfaceFormat.HalfVector4);

            // A full-screen quad in clip space, drawn as a two-triangle fan by every screen-space
            // pass.
            VertexPositionTexture[] quadVertices = new VertexPositionTexture[4];
            quadVertices[0].Position = new Vector3(-1.0f, -1.0f, 0.5f);
            quadVertices[1].Position = new Vector3(-1.0f, 1.0f, 0.5f);
            quadVertices[2].Position = new Vector3(1.0f, 1.0f, 0.5f);
            quadVertices[3].Position = new Vector3(1.0f, -1.0f, 0.5f);

            // Maps x from -1..1 to u 0..1 and flips y so that v runs downward: the corner (-1, 1)
            // gets (0, 0) and the corner (1, -1) gets (1, 1).
            for (int i = 0; i < quadVertices.Length; i++)
                quadVertices[i].TextureCoordinate = new Vector2(0.5f + 0.5f * quadVertices[i].Position.X, 0.5f - 0.5f * quadVertices[i].Position.Y);

            vbQuad = new VertexBuffer(graphics.GraphicsDevice, VertexPositionTexture.SizeInBytes * quadVertices.Length, ResourceUsage.WriteOnly);
            vbQuad.SetData<VertexPositionTexture>(quadVertices);

            // The water plane at y = 0: vertices 0 to 3 form the square from -1 to 1, and vertices
            // 4 to 7 form a square 64 times larger around it.
            VertexPositionTBNTexture[] vertices = new VertexPositionTBNTexture[8];
            ushort[] indices = new ushort[30];

            vertices[0].Position = new Vector3(-1.0f, 0.0f, 1.0f);
            vertices[1].Position = new Vector3(-1.0f, 0.0f, -1.0f);
            vertices[2].Position = new Vector3(1.0f, 0.0f, -1.0f);
            vertices[3].Position = new Vector3(1.0f, 0.0f, 1.0f);
            vertices[4].Position = new Vector3(-1.0f * 64.0f, 0.0f, 1.0f * 64.0f);
            vertices[5].Position = new Vector3(-1.0f * 64.0f, 0.0f, -1.0f * 64.0f);
            vertices[6].Position = new Vector3(1.0f * 64.0f, 0.0f, -1.0f * 64.0f);
            vertices[7].Position = new Vector3(1.0f * 64.0f, 0.0f, 1.0f * 64.0f);

            // Texture coordinates follow x and z, so the inner square spans 0..1 of the height
            // field while the outer corners reach -31.5 and 32.5; every vertex shares the same
            // flat tangent frame with its normal along +Y.
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i].TextureCoordinate.X = 0.5f + 0.5f * vertices[i].Position.X;
                vertices[i].TextureCoordinate.Y = 0.5f + 0.5f * vertices[i].Position.Z;
                vertices[i].Tangent = Vector3.UnitX;
                vertices[i].Binormal = Vector3.UnitZ;
                vertices[i].Normal = Vector3.UnitY;
            }

            // Ten triangles: two fill the inner square, and eight join each inner edge to the
            // matching outer edge to form a border ring; renderSurface draws exactly these 8
            // vertices and 10 primitives.
            indices[0] = 0; indices[1] = 1; indices[2] = 2;
            indices[3] = 2; indices[4] = 3; indices[5] = 0;
            indices[6] = 4; indices[7] = 5; indices[8] = 1;
            indices[9] = 4; indices[10] = 1; indices[11] = 0;
            indices[12] = 4; indices[13] = 0; indices[14] = 3;
            indices[15] = 4; indices[16] = 3; indices[17] = 7;
            indices[18] = 6; indices[19] = 7; indices[20] = 3;
            indices[21] = 6; indices[22] = 3; indices[23] = 2;
            indices[24] = 6; indices[25] = 2; indices[26] = 1;
            indices[27] = 6; indices[28] = 1; indices[29] = 5;

            vbWaterSurface = new VertexBuffer(graphics.GraphicsDevice, VertexPositionTBNTexture.SizeInBytes * vertices.Length, ResourceUsage.WriteOnly);
            vbWaterSurface.SetData<VertexPositionTBNTexture>(vertices);

            // Indices are 16-bit, so the buffer holds 30 times 2 bytes, which is 60 in all.
            ibWaterSurface = new IndexBuffer(graphics.GraphicsDevice, sizeof(short) * indices.Length, ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibWaterSurface.SetData<ushort>(indices);

            spikeBall = content.Load<Model>("Content/Models/abstract2");
            landscape = content.Load<Model>("Content/Models/scene");

            batch = new SpriteBatch(graphics.GraphicsDevice);

            // Camera 0 gets paired positions and look targets while camera 1 gets positions only;
            // both are set to loop, each with its own speed value.
            camera = new Camera[2];
            camera[0] = new Camera();
            camera[0].addPosition(new Vector3(0f, 0.1f, 2.0f));
            camera[0].addTarget(new Vector3(0, 0, 1.5f));
            camera[0].addPosition(new Vector3(0f, 0.05f, 0.5f));
            camera[0].addTarget(new Vector3(0, 0, 0));
            camera[0].addPosition(new Vector3(0.1f, 0.05f, 0.25f));
            camera[0].addTarget(new Vector3(0, 0, 0));
            camera[0].addPosition(new Vector3(0.25f, 0.05f, 0f));
            camera[0].addTarget(new Vector3(0, 0, 0));
            camera[0].addPosition(new Vector3(0f, 0.05f, -0.25f));
            camera[0].addTarget(new Vector3(0, 0, 0));
            camera[0].addPosition(new Vector3(-0.25f, 0.05f, 0f));
            camera[0].addTarget(new Vector3(0, 0, 0));
            camera[0].speed = 0.05f;
            camera[0].isLooping = true;

            camera[1] = new Camera();
            camera[1].addPosition(new Vector3(0f, 0.3f, 0.5f));
            camera[1].addPosition(new Vector3(0.5f, 0.2f, 0f));
            camera[1].addPosition(new Vector3(0f, 0.1f, -0.5f));
            camera[1].addPosition(new Vector3(-0.5f, 0.2f, -0f));
            camera[1].speed = 0.01f;
            camera[1].isLooping = true;
        }

        /// <summary>
        /// Returns the effect to its starting state: heights cleared to zero, landscape at height 0
        /// with speed 1 and no pending move, camera 0 selected and every camera reset. It draws to
        /// the device, so it needs the targets created in loadContent.
        /// </summary>
        public override void reset()
        {
            base.reset();

            for (int i = 0; i < rtWaveHeight.Length; i++)
            {
                graphics.GraphicsDevice.SetRenderTarget(0, rtWaveHeight[i]);
                graphics.GraphicsDevice.Clear(Color.Black);
                graphics.GraphicsDevice.ResolveRenderTarget(0);
            }

            graphics.GraphicsDevice.SetRenderTarget(0, null);

            landHeight = 0f;
            landSpeed = 1f;
            landHeightTarget = 0f;
            landMoving = false;
            lastTime = 0;
            currentCamera = 0;

            for (int i = 0; i < camera.Length; i++)
                camera[i].reset();
        }

        /// <summary>
        /// Stores the start time so that the first landscape step in render measures from it, and
        /// passes the same time to each camera.
        /// </summary>
        public override void init(long time)
        {
            base.init(time);

            lastTime = time;

            for (int i = 0; i < camera.Length; i++)
                camera[i].init(time);
        }

        /// <summary>
        /// Advances the height field by one step, stamps the scene objects into it and rebuilds the
        /// bump map; it leaves the newest height target and the bump target resolved for later
        /// reads.
        /// </summary>
        private void simulateWaves(long time)
        {
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

            int count = rtWaveHeight.Length;

            // Reads the two latest fields before advancing. With three slots and currentWave 0,
            // previous is slot 2 and current is slot 0, and the new result goes into slot 1, the
            // oldest.
            fxWave.Parameters["previous_Tex"].SetValue(rtWaveHeight[(currentWave + count - 1) % count].GetTexture());
            fxWave.Parameters["current_Tex"].SetValue(rtWaveHeight[currentWave].GetTexture());
            fxWave.Parameters["depth_Tex"].SetValue(texDepth);

            currentWave = (currentWave + 1) % count;

            graphics.GraphicsDevice.SetRenderTarget(0, rtWaveHeight[currentWave]);
            // Only the stencil is cleared, because the quad rewrites every colour texel and the
            // counting pass below needs the stencil to start at 0.
            graphics.GraphicsDevice.Clear(ClearOptions.Stencil, Color.Black, 1.0f, 0);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
            fxWave.Begin();
            foreach (EffectPass pass in fxWave.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxWave.End();

            // Rotating the view 90 degrees about X looks straight down, and the orthographic box
            // spans x and z from -1 to 1, the extent of the inner water square.
            Matrix matView = Matrix.CreateRotationX((float)Math.PI / 2.0f);
            Matrix matProj = Matrix.CreateOrthographicOffCenter(-1.0f, 1.0f, -1.0f, 1.0f, 0.0f, FAR_Z);

            // Counting pass: blending with Zero and One keeps colour unchanged, culling and depth
            // testing are off, and two-sided stencil decrements for clockwise faces and increments
            // for counterclockwise ones. A closed mesh that lies fully inside the volume leaves 0
            // everywhere, while one cut by the near plane at 0 leaves nonzero counts where its
            // open side shows.
            graphics.GraphicsDevice.RenderState.StencilEnable = true;
            graphics.GraphicsDevice.RenderState.TwoSidedStencilMode = true;
            graphics.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Always;
            graphics.GraphicsDevice.RenderState.CounterClockwiseStencilFunction = CompareFunction.Always;
            graphics.GraphicsDevice.RenderState.StencilPass = StencilOperation.Decrement;
            graphics.GraphicsDevice.RenderState.CounterClockwiseStencilPass = StencilOperation.Increment;
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = true;
            graphics.GraphicsDevice.RenderState.SourceBlend = Blend.Zero;
            graphics.GraphicsDevice.RenderState.DestinationBlend = Blend.One;
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.None;
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = false;

            renderObjects(time, matView, matProj, true);

            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.TwoSidedStencilMode = false;
            // Drop pass: the full-screen quad now passes only where the stencil is not 0, so
            // fxDrop changes just the pixels where an object produced an unbalanced count.
            graphics.GraphicsDevice.RenderState.StencilFunction = CompareFunction.NotEqual;
            graphics.GraphicsDevice.RenderState.ReferenceStencil = 0;
            graphics.GraphicsDevice.RenderState.StencilPass = StencilOperation.Keep;
            graphics.GraphicsDevice.RenderState.CounterClockwiseStencilPass = StencilOperation.Keep;
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
            fxDrop.Begin();
            foreach (EffectPass pass in fxDrop.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxDrop.End();
            // Turns stencil off and restores counterclockwise culling, then resolves so the new
            // heights can be read as a texture; depth testing is still left off here.
            graphics.GraphicsDevice.RenderState.StencilEnable = false;
            graphics.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Always;
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // Calculate normals
            graphics.GraphicsDevice.SetRenderTarget(0, rtBump);
            // Reads only the newest heights, so the bump data follows the step just taken.
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
            fxHeightToBump.Parameters["current_Tex"].SetValue(rtWaveHeight[currentWave].GetTexture());
            fxHeightToBump.Begin();
            foreach (EffectPass pass in fxHeightToBump.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxHeightToBump.End();
            graphics.GraphicsDevice.ResolveRenderTarget(0);
        }

        /// <summary>
        /// Draws a model with the fxFixed shader instead of the model's own effects, placing each
        /// mesh by its absolute bone transform combined with matWorld. A non-null tex selects the
        /// Textured technique and null selects NonTextured; the light and material values are fixed
        /// constants.
        /// </summary>
        private void renderAbstract(Model model, Matrix matWorld, Matrix matView, Matrix matProj, Texture2D tex)
        {
            Matrix[] matBone = new Matrix[model.Bones.Count];

            model.CopyAbsoluteBoneTransformsTo(matBone);

            foreach (ModelMesh mesh in model.Meshes)
            {
                // The bone transform comes first, so the mesh is placed within the model before
                // matWorld moves the whole model.
                Matrix matAux = matBone[mesh.ParentBone.Index] * matWorld;

                fxFixed.Parameters["worldViewProj"].SetValue(matAux * matView * matProj);
                fxFixed.Parameters["view"].SetValue(matView);
                fxFixed.Parameters["world"].SetValue(matAux);
                fxFixed.Parameters["ambient"].SetValue(new Vector3(0.2f, 0.2f, 0.2f));
                fxFixed.Parameters["lightDir"].SetValue(new Vector3(-785f, 423f, 453f));
                fxFixed.Parameters["diffuse"].SetValue(new Vector3(0.5f, 0.4f, 0.4f));
                fxFixed.Parameters["specular"].SetValue(new Vector3(0.5f, 0.4f, 0.4f));
                fxFixed.Parameters["colour"].SetValue(Vector4.One);
                fxFixed.Parameters["specularPower"].SetValue(64.0f);

                if (tex != null)
                {
                    fxFixed.CurrentTechnique = fxFixed.Techniques["Textured"];
                    fxFixed.Parameters["texturemap"].SetValue(tex);
                }
                else
                    fxFixed.CurrentTechnique = fxFixed.Techniques["NonTextured"];

                fxFixed.Begin();
                foreach (EffectPass pass in fxFixed.CurrentTechnique.Passes)
                {
                    // The index buffer belongs to the mesh, while each part sets its own
                    // declaration, stream offset and stride before drawing its slice from
                    // StartIndex.
                    device.Indices = mesh.IndexBuffer;
                    pass.Begin();
                    foreach (ModelMeshPart sphereMeshPart in mesh.MeshParts)
                    {
                        device.VertexDeclaration = sphereMeshPart.VertexDeclaration;
                        device.Vertices[0].SetSource(mesh.VertexBuffer, sphereMeshPart.StreamOffset, sphereMeshPart.VertexStride);
                        device.DrawIndexedPrimitives(
                              PrimitiveType.TriangleList, sphereMeshPart.BaseVertex,
                              0, sphereMeshPart.NumVertices, sphereMeshPart.StartIndex,
                              sphereMeshPart.PrimitiveCount);
                    }
                    pass.End();
                }
                fxFixed.End();
            }
        }

        /// <summary>
        /// Draws a model through its own effects, each cast to BasicEffect. When shaded is true,
        /// default lighting is enabled with a dark red diffuse colour and per-pixel lighting;
        /// otherwise lighting is switched off. The settings remain on the model's effect objects
        /// until a later call changes them.
        /// </summary>
        private void renderModel(Model model, Matrix matWorld, Matrix matView, Matrix matProj, bool shaded)
        {
            Matrix[] matBone = new Matrix[model.Bones.Count];

            model.CopyAbsoluteBoneTransformsTo(matBone);

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    if (shaded)
                    {
                        effect.EnableDefaultLighting();
                        effect.DiffuseColor = new Vector3(0.2f, 0.1f, 0.1f);
                        effect.PreferPerPixelLighting = true;
                    }
                    else
                    {
                        effect.LightingEnabled = false;
                    }

                    effect.World = matBone[mesh.ParentBone.Index] * matWorld;
                    effect.View = matView;
                    effect.Projection = matProj;
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Draws the scene content for every pass: the landscape when drawLandscape is set, then
        /// the spinning ball. Callers pass time relative to the effect start, so the ball's pose
        /// depends only on elapsed time.
        /// </summary>
        private void renderObjects(long time, Matrix matView, Matrix matProj, bool drawLandscape)
        {
            if (drawLandscape)
            {
                // The translation comes before the scale, so it is scaled too: landHeight 0 gives
                // y = -16 times 0.1/12.7, about -0.126, and landHeight 1 gives 0.
                Matrix matWorld = Matrix.CreateTranslation(0, (landHeight - 1.0f) * 16.0f, 0);

                matWorld *= Matrix.CreateScale(0.1f / 12.7f);

                renderAbstract(landscape, matWorld, matView, matProj, texLandscape);
            }

            Matrix matWorldSpikeBall;

            // Applies the scale, then rotations about X, Y and Z at different rates, then a bob: y
            // = 0.18 - 0.05 sin(time times 0.0002), which stays between 0.13 and 0.23.
            matWorldSpikeBall = Matrix.CreateScale(0.1f);
            matWorldSpikeBall *= Matrix.CreateRotationX(time * 0.00015f);
            matWorldSpikeBall *= Matrix.CreateRotationY(time * 0.0002f);
            matWorldSpikeBall *= Matrix.CreateRotationZ(time * 0.00025f);
            matWorldSpikeBall *= Matrix.CreateTranslation(0, 0.18f - 0.05f * (float)Math.Sin(time * 0.0002f), 0);

            renderModel(spikeBall, matWorldSpikeBall, matView, matProj, true);
        }

        /// <summary>
        /// Draws the final background and water into the current target, expecting rtBump and
        /// rtReflection to have been resolved earlier in the same frame.
        /// </summary>
        private void renderSurface(Matrix matView, Matrix matProj)
        {
            // Render background and details
            fxSkybox.Parameters["matProjectionInverse"].SetValue(Matrix.Invert(matProj));
            // The skybox is a full-screen quad that receives the inverted projection and view
            // rather than the forward ones.
            fxSkybox.Parameters["matViewInverse"].SetValue(Matrix.Invert(matView));
            fxSkybox.Parameters["skybox_Tex"].SetValue(texEnvironment);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
            fxSkybox.Begin();
            foreach (EffectPass pass in fxSkybox.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxSkybox.End();

            // Render surface
            graphics.GraphicsDevice.VertexDeclaration = declWaterSurface;
            graphics.GraphicsDevice.Vertices[0].SetSource(vbWaterSurface, 0, VertexPositionTBNTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibWaterSurface;
            fxWater.Parameters["bump_Tex"].SetValue(rtBump.GetTexture());
            fxWater.Parameters["reflection_Tex"].SetValue(rtReflection.GetTexture());
            fxWater.Parameters["damping_Tex"].SetValue(texDamping);
            fxWater.Parameters["matView"].SetValue(matView);
            // The water shader takes the view and the view-projection separately, with the product
            // formed here on the CPU.
            fxWater.Parameters["matViewProjection"].SetValue(matView * matProj);
            fxWater.Begin();
            foreach (EffectPass pass in fxWater.CurrentTechnique.Passes)
            {
                pass.Begin();
                // Draws all 8 surface vertices as the 10 triangles in the index buffer.
                graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 8, 0, 10);
                pass.End();
            }
            fxWater.End();
            // After the water pass, the first three sampler stages have MaxMipLevel set back to 0.
            for (int i = 0; i < 3; i++)
                graphics.GraphicsDevice.SamplerStates[i].MaxMipLevel = 0;
        }

        /// <summary>
        /// Renders the mirrored sky and objects into rtReflection, using a view reflected through
        /// the plane y = 0 and a user clip plane so that only geometry on the positive-y side is
        /// drawn.
        /// </summary>
        private void renderReflection(long time, Matrix matView, Matrix matProj)
        {
            graphics.GraphicsDevice.SetRenderTarget(0, rtReflection);

            // Reflects across the horizontal plane through the origin, the height of the water
            // surface.
            Matrix reflectMatrix = Matrix.CreateReflection(new Plane(new Vector3(0, 1, 0), 0f));

            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;

            // Render background and details
            fxSkybox.Parameters["matProjectionInverse"].SetValue(Matrix.Invert(matProj));
            // The reflection comes before the view, so the world is mirrored first and then seen
            // by the same camera.
            fxSkybox.Parameters["matViewInverse"].SetValue(Matrix.Invert(reflectMatrix * matView));
            fxSkybox.Parameters["skybox_Tex"].SetValue(texEnvironment);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
            fxSkybox.Begin();
            foreach (EffectPass pass in fxSkybox.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxSkybox.End();

            // Render mirrored objects
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.None;
            // Culling is off because mirroring reverses triangle winding, which would otherwise
            // cull the faces that should show; depth testing is on with LessEqual.
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;

            // A plane moves between spaces by the inverse transpose of the transform. Here the
            // plane y = 0, written as (0, 1, 0, 0), is taken into the clip space of the reflected
            // camera, which is the space where Direct3D 9 tests user clip planes when shaders are
            // in use.
            Matrix clipPlane = Matrix.Transpose(Matrix.Invert(reflectMatrix * matView * matProj));

            graphics.GraphicsDevice.ClipPlanes[0].Plane = new Plane(Vector4.Transform(new Vector4(0, 1, 0, 0), clipPlane));
            graphics.GraphicsDevice.ClipPlanes[0].IsEnabled = true;

            renderObjects(time, reflectMatrix * matView, matProj, true);
            // Resolves while the clip plane is still on, then disables it so that later passes are
            // not clipped.
            graphics.GraphicsDevice.ResolveRenderTarget(0);
            graphics.GraphicsDevice.ClipPlanes[0].IsEnabled = false;

            // Cull mode is set back to its previous default value
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        }

        /// <summary>
        /// Draws one frame when the effect is active. It updates the landscape height, takes the
        /// view from the selected camera, simulates the waves, renders the reflection and composes
        /// the final image on the back buffer. Landscape easing uses absolute time against
        /// lastTime, while every pass uses time minus startTime.
        /// </summary>
        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            // Animate the landscape
            landMoving = !(landHeight == landHeightTarget);

            // The height steps toward the target by elapsed time times |landSpeed| times 0.001 and
            // is clamped so it never overshoots. With 16 units elapsed and speed 1 it moves 0.016,
            // and a height 0.01 from the target lands exactly on it. The sign of landSpeed is
            // ignored.
            if (landMoving)
            {
                if (landHeight > landHeightTarget)
                {
                    landHeight -= (time - lastTime) * Math.Abs(landSpeed) * 0.001f;

                    if (landHeight < landHeightTarget)
                        landHeight = landHeightTarget;
                }
                else
                {
                    landHeight += (time - lastTime) * Math.Abs(landSpeed) * 0.001f;

                    if (landHeight > landHeightTarget)
                        landHeight = landHeightTarget;
                }
            }

            // The current landscape height goes to the wave shader as fDepthOffset every frame,
            // whether or not it is moving.
            fxWave.Parameters["fDepthOffset"].SetValue(landHeight);

            lastTime = time;

            // Update the camera
            Matrix matView = camera[currentCamera].getMatrix(time);

            // Uses the same near and far distances, 0.01 and 100, as NEAR_Z and FAR_Z.
            Matrix matProj = Matrix.CreatePerspectiveFieldOfView(1.2f, (float)graphics.GraphicsDevice.Viewport.Width / graphics.GraphicsDevice.Viewport.Height, 0.01f, 100f);

            // Calculate the wave simulation
            simulateWaves(time - startTime);

            // Calculate the reflection
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            // These depth settings turn depth testing back on, since simulateWaves leaves it
            // disabled.
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            renderReflection(time - startTime, matView, matProj);

            // Render the real image
            graphics.GraphicsDevice.SetRenderTarget(0, null);
            // The back buffer is cleared before the skybox and water are drawn over it.
            graphics.GraphicsDevice.Clear(Color.CornflowerBlue);
            renderSurface(matView, matProj);
            // Objects are drawn last, over the water, with the unreflected view.
            renderObjects(time - startTime, matView, matProj, true);

            // Leaves counterclockwise culling set for whatever draws next.
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        }

        /// <summary>
        /// Applies demo events after the base class has seen them: three event types set landscape
        /// values straight from par1, and SelectCamera picks a camera. Other event types are
        /// ignored here.
        /// </summary>
        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);

            switch (ev.type)
            {
                case eType.WavesLandHeightTarget:
                    landHeightTarget = ev.par1;
                    break;

                case eType.WavesLandHeight:
                    // Setting landHeight jumps immediately, and render then resumes easing toward
                    // landHeightTarget from the new value.
                    landHeight = ev.par1;
                    break;

                case eType.WavesLandSpeed:
                    // render uses only the magnitude of this value.
                    landSpeed = ev.par1;
                    break;

                case eType.SelectCamera:
                    // Adding 0.5 before the integer cast rounds non-negative values to the nearest
                    // index, so 0.4 gives 0 and 0.6 gives 1.
                    currentCamera = (int)(ev.par1 + 0.5f);
                    break;
            }
        }
    }
}
