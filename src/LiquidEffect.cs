/*
 * Simulates a few hundred particles with ParticlePhysics and draws them as small spheres inside a
 * rotating, bobbing glass ball. Each render call steps the physics and writes per-pixel position
 * and normal of the particle spheres into off-screen targets. It then blurs those targets and
 * redraws an environment cube map from a textured backdrop sphere and a skinned model. Finally it
 * composes the back buffer from the backdrop and model, the far glass surface, a full-screen
 * lighting pass over the blurred targets, and the near glass surface. loadContent must run before
 * render, since it builds every mesh, target and effect and pre-settles the particles. handleEvent
 * sets flags that render and renderEnvironment read: a timed sideways push with model animation,
 * and a camera shake that grows over its duration.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Demo
{
    /// <summary>
    /// Holds the simulation, every GPU resource and the animation and shake state; content,
    /// graphics, device, isActive and startTime are inherited from DemoEffect and only read here.
    /// </summary>
    class LiquidEffect : DemoEffect
    {
        /// <summary>
        /// Particle sphere resolution: (6+1)*12+6+1 = 91 vertices and 6*12*6 = 432 indices, that is
        /// 144 triangles; the draw calls recompute the same expressions, so changing a constant
        /// keeps them in step.
        /// </summary>
        private const int SLICE_COUNT = 6;
        private const int SECTOR_COUNT = 12;
        /// <summary>
        /// Glass resolution: (32+1)*64+33 = 2145 vertices and 32*64*6 = 12288 indices; the largest
        /// index, 31+1+64*33 = 2144, must stay within the 16-bit index buffers built from these.
        /// </summary>
        private const int GLASS_SLICE_COUNT = 32;
        private const int GLASS_SECTOR_COUNT = 64;
        /// <summary>
        /// Scale of the unit sphere for every drawn particle, regardless of each particle's own
        /// Radius.
        /// </summary>
        private const float SPHERE_RADIUS = 0.1f;
        /// <summary>
        /// Step passed to ParticlePhysics each frame and factor of the per-frame gravity and push;
        /// particle masses are also multiples of it.
        /// </summary>
        private const float TIME_STEP = 0.01f;

        /// <summary>
        /// Radius handed to ParticlePhysics, base of each particle's randomised Radius, and spacing
        /// of the starting grid.
        /// </summary>
        private const float RADIUS = 0.1f;
        private const int PARTICLE_COUNT = 400;
        /// <summary>
        /// Shared by the glass mesh scale and the sphere registered in the physics bounding box.
        /// </summary>
        private const float GLASS_RADIUS = 1.5f;

        ParticlePhysics particlePhysics;
        Random random;

        SpriteBatch batch;
        Effect fxDefer, fxBlur, fxLighting, fxGlass;
        BasicEffect fxBasic;

        VertexBuffer vbSphere, vbQuad, vbGlass;
        IndexBuffer ibSphere, ibGlass;

        VertexDeclaration declSphere, declQuad;

        /// <summary>
        /// rtDepth and rtBlurredDepth are viewport-sized, rtNormal and rtBlurred half size, so the
        /// normal blur ping-pongs between the two half-size targets and the depth blur between the
        /// two full-size ones.
        /// </summary>
        RenderTarget2D rtDepth, rtNormal, rtBlurred, rtBlurredDepth;
        RenderTargetCube rtEnvironment;
        Texture2D texBasic;

        Model model;
        SkinnedModel.AnimationPlayer animationPlayer;
        /// <summary>
        /// Frame time relative to startTime, stored at the end of render and zeroed by init;
        /// subtracting it from the current relative time gives the milliseconds since the previous
        /// frame.
        /// </summary>
        long lastTime;

        bool isAnimating;
        long startAnimTime;

        /// <summary>
        /// Milliseconds added only while animating; it drives the glass bob, so the bob freezes in
        /// place when animation stops.
        /// </summary>
        long glassFloatingTime;

        bool isShaking;
        long startShakeTime;
        /// <summary>
        /// Length of a shake in milliseconds; reset sets 1 and ShakeStart overwrites it from the
        /// event.
        /// </summary>
        long shakeDuration;
        float shakeAmplitude;
        float shakeFrequency;

 
        public LiquidEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            // Registers a sphere at the origin whose W is the negated glass radius, then calls
            // ExpandBBox; how W is read is up to ParticlePhysics.
            particlePhysics = new ParticlePhysics(RADIUS, PARTICLE_COUNT);
            particlePhysics.BoundingBox.Spheres.Push(new Vector4(Vector3.Zero, -GLASS_RADIUS));
            particlePhysics.BoundingBox.ExpandBBox();

            random = new Random();
        }

        public override void loadContent()
        {
            base.loadContent();

            fxDefer = content.Load<Effect>("Content/Effects/DeferData");
            fxBlur = content.Load<Effect>("Content/Effects/Blur");
            fxLighting = content.Load<Effect>("Content/Effects/DeferredLighting");
            fxGlass = content.Load<Effect>("Content/Effects/Glass");
            fxBasic = new BasicEffect(graphics.GraphicsDevice, null);
            batch = new SpriteBatch(graphics.GraphicsDevice);

            // Targets take the viewport size current when content loads.
            int w = graphics.GraphicsDevice.Viewport.Width;
            int h = graphics.GraphicsDevice.Viewport.Height;

            rtDepth = new RenderTarget2D(graphics.GraphicsDevice, w, h, 1, SurfaceFormat.Color);
            rtBlurredDepth = new RenderTarget2D(graphics.GraphicsDevice, w, h, 1, SurfaceFormat.Color);
            rtNormal = new RenderTarget2D(graphics.GraphicsDevice, w / 2, h / 2, 1, SurfaceFormat.Color);
            rtBlurred = new RenderTarget2D(graphics.GraphicsDevice, w / 2, h / 2, 1, SurfaceFormat.Color);
            // Cube map of 512 pixels per face with one mip level, redrawn face by face in
            // renderCubemap.
            rtEnvironment = new RenderTargetCube(graphics.GraphicsDevice, 512, 1, SurfaceFormat.Color);
            texBasic = content.Load<Texture2D>("Content/Textures/fullscreen2");

            // create sphere vertices
            VertexPositionNormalTexture[] verts = new VertexPositionNormalTexture[(SLICE_COUNT + 1) * SECTOR_COUNT + SLICE_COUNT + 1];
            // Six indices per cell, two triangles for each slice and sector pair.
            ushort[] indices = new ushort[SLICE_COUNT * SECTOR_COUNT * 6];

            // Builds the first meridian in the XY plane, from the bottom pole (i=0, y=-1) to the
            // top (i=6, y=1); for i=3 the angle is π/2, giving (1,0,0). On a unit sphere at the
            // origin the position doubles as the normal. Each vertex is also copied into the extra
            // column after the last sector with U=1, so the seam carries both U=0 and U=1 and the
            // texture does not run backwards across the last sector.
            for (int i = 0; i <= SLICE_COUNT; i++)
            {
                verts[i].Position = new Vector3((float)Math.Sin(Math.PI * i / (float)SLICE_COUNT), -(float)Math.Cos(Math.PI * i / (float)SLICE_COUNT), 0);
                verts[i].Normal = verts[i].Position;
                verts[i].TextureCoordinate = new Vector2(0, 1 - i / (float)SLICE_COUNT);
                verts[i + (SLICE_COUNT + 1) * SECTOR_COUNT] = verts[i];
                verts[i + (SLICE_COUNT + 1) * SECTOR_COUNT].TextureCoordinate.X = 1;
            }

            for (int j = 1; j < SECTOR_COUNT; j++)
            {
                for (int i = 0; i <= SLICE_COUNT; i++)
                {
                    // Rotates the meridian about Y by a = 2πj/SECTOR_COUNT, mapping radius X to (X
                    // cos a, -X sin a) with Y unchanged; for j=3, a = π/2, so the equator vertex
                    // (1,0,0) lands at (0,0,-1).
                    verts[i + (SLICE_COUNT + 1) * j].Position = new Vector3(verts[i].Position.X * (float)Math.Cos((2 * Math.PI) * (float)j / (float)SECTOR_COUNT), verts[i].Position.Y, verts[i].Position.X * -(float)Math.Sin((2 * Math.PI) * (float)j / (float)SECTOR_COUNT));
                    verts[i + (SLICE_COUNT + 1) * j].Normal = verts[i + (SLICE_COUNT + 1) * j].Position;
                    verts[i + (SLICE_COUNT + 1) * j].TextureCoordinate = new Vector2(j / (float)(SECTOR_COUNT), 1 - i / (float)(SLICE_COUNT));
                }
            }

            // Column c starts at c*(SLICE_COUNT+1); each cell becomes two triangles, and for the
            // last sector i+1 equals SECTOR_COUNT, reaching the duplicated seam column. Example:
            // i=1, j=2 gives 9, 10, 17 and 17, 16, 9.
            int k = 0;
            for (int i = 0; i < SECTOR_COUNT; i++)
            {
                for (int j = 0; j < SLICE_COUNT; j++)
                {
                    indices[k++] = (ushort)((j) + (i) * (SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j + 1) + (i) * (SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j + 1) + (i + 1) * (SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j + 1) + (i + 1) * (SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j) + (i + 1) * (SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j) + (i) * (SLICE_COUNT + 1));
                }
            }

            // Write-only buffers filled once here and only bound afterwards.
            vbSphere = new VertexBuffer(graphics.GraphicsDevice, verts.Length * VertexPositionNormalTexture.SizeInBytes, ResourceUsage.WriteOnly);
            vbSphere.SetData<VertexPositionNormalTexture>(verts);

            ibSphere = new IndexBuffer(graphics.GraphicsDevice, indices.Length * sizeof(ushort), ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibSphere.SetData<ushort>(indices);

            // Also used as the declaration for the glass mesh, which has the same vertex type.
            declSphere = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionNormalTexture.VertexElements);

            // create glass sphere vertices
            verts = new VertexPositionNormalTexture[(GLASS_SLICE_COUNT + 1) * GLASS_SECTOR_COUNT + GLASS_SLICE_COUNT + 1];
            indices = new ushort[GLASS_SLICE_COUNT * GLASS_SECTOR_COUNT * 6];

            // Same construction as the particle sphere at finer resolution; the result is a unit
            // sphere later scaled by GLASS_RADIUS.
            for (int i = 0; i <= GLASS_SLICE_COUNT; i++)
            {
                verts[i].Position = new Vector3((float)Math.Sin(Math.PI * i / (float)GLASS_SLICE_COUNT), -(float)Math.Cos(Math.PI * i / (float)GLASS_SLICE_COUNT), 0);
                verts[i].Normal = verts[i].Position;
                verts[i].TextureCoordinate = new Vector2(0, 1 - i / (float)GLASS_SLICE_COUNT);
                verts[i + (GLASS_SLICE_COUNT + 1) * GLASS_SECTOR_COUNT] = verts[i];
                verts[i + (GLASS_SLICE_COUNT + 1) * GLASS_SECTOR_COUNT].TextureCoordinate.X = 1;
            }

            for (int j = 1; j < GLASS_SECTOR_COUNT; j++)
            {
                for (int i = 0; i <= GLASS_SLICE_COUNT; i++)
                {
                    verts[i + (GLASS_SLICE_COUNT + 1) * j].Position = new Vector3(verts[i].Position.X * (float)Math.Cos((2 * Math.PI) * (float)j / (float)GLASS_SECTOR_COUNT), verts[i].Position.Y, verts[i].Position.X * -(float)Math.Sin((2 * Math.PI) * (float)j / (float)GLASS_SECTOR_COUNT));
                    verts[i + (GLASS_SLICE_COUNT + 1) * j].Normal = verts[i + (GLASS_SLICE_COUNT + 1) * j].Position;
                    verts[i + (GLASS_SLICE_COUNT + 1) * j].TextureCoordinate = new Vector2(j / (float)(GLASS_SECTOR_COUNT), 1 - i / (float)(GLASS_SLICE_COUNT));
                }
            }

            k = 0;
            for (int i = 0; i < GLASS_SECTOR_COUNT; i++)
            {
                for (int j = 0; j < GLASS_SLICE_COUNT; j++)
                {
                    indices[k++] = (ushort)((j) + (i) * (GLASS_SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j + 1) + (i) * (GLASS_SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j + 1) + (i + 1) * (GLASS_SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j + 1) + (i + 1) * (GLASS_SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j) + (i + 1) * (GLASS_SLICE_COUNT + 1));
                    indices[k++] = (ushort)((j) + (i) * (GLASS_SLICE_COUNT + 1));
                }
            }

            vbGlass = new VertexBuffer(graphics.GraphicsDevice, verts.Length * VertexPositionNormalTexture.SizeInBytes, ResourceUsage.WriteOnly);
            vbGlass.SetData<VertexPositionNormalTexture>(verts);

            ibGlass = new IndexBuffer(graphics.GraphicsDevice, indices.Length * sizeof(ushort), ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibGlass.SetData<ushort>(indices);

            // Corners span -1 to 1 on X and Y at depth 0.5; the blur and lighting passes draw them
            // as a two-triangle fan over the bound target.
            VertexPositionColor[] v = new VertexPositionColor[4];
            v[0].Position = new Vector3(-1, -1, 0.5f);
            v[1].Position = new Vector3(-1, 1, 0.5f);
            v[2].Position = new Vector3(1, 1, 0.5f);
            v[3].Position = new Vector3(1, -1, 0.5f);

            vbQuad = new VertexBuffer(graphics.GraphicsDevice, v.Length * VertexPositionColor.SizeInBytes, ResourceUsage.WriteOnly);
            vbQuad.SetData<VertexPositionColor>(v);

            declQuad = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionColor.VertexElements);

            //
            // animation
            //
            model = content.Load<Model>("Content/Models/magicball_anim");
            // The skinned model must carry SkinningData in its Tag; otherwise loading stops with
            // an exception.
            SkinnedModel.SkinningData skinningData = model.Tag as SkinnedModel.SkinningData;
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");
            animationPlayer = new SkinnedModel.AnimationPlayer(skinningData);
            SkinnedModel.AnimationClip clip = skinningData.AnimationClips["Take 001"];
            animationPlayer.StartClip(clip);
            //
            // end animation
            //

            // initialize particle physics
            Particle[] particles = particlePhysics.getParticles();
                                                                 
            // Particles start on a grid 0.1 apart from -0.95. x runs -0.95 to about 0.95, 20
            // values, before the next step passes 1; z does the same, so a layer holds 20*20 = 400
            // particles and all 400 sit in the single layer at y = -0.95.
            float x = -0.95f, y = -0.95f, z = -0.95f;
            for (int i = 0; i < particles.Length; i++)
            {
                particles[i].Position = new Vector3(x, y, z);
                particles[i].Velocity = new Vector3(0, 0, 0);
                // Mass ranges from 0.01 to 0.011, that is TIME_STEP times 1 to 1.1.
                particles[i].Mass = TIME_STEP * ((float)random.NextDouble() * 0.1f + 1);
                // Radius ranges from 0.08 to 0.1; drawing always uses SPHERE_RADIUS instead.
                particles[i].Radius = RADIUS * ((float)random.NextDouble() * 0.2f + 0.8f);

                // x is advanced before the test, so the value that reaches 1 or more is never
                // used: after 0.95 comes about 1.05, which resets x and steps z.
                if ((x += RADIUS) >= 1)
                {
                    x = -0.95f;

                    if ((z += RADIUS) >= 1)
                    {
                        z = -0.95f;
                        y += RADIUS;
                    }
                }
            }

            // Settles the particles before the first frame with 90 steps in the order render uses,
            // taking 25*0.01 = 0.25 off each Y velocity after every step.
            for (int i = 0; i < 90; i++)
            {
                particlePhysics.ApplyVelocity(TIME_STEP);
                particlePhysics.ApplySPH(TIME_STEP);
                particlePhysics.ApplyCollisions();

                for (int n = 0; n < particles.Length; n++)
                    particles[n].Velocity -= Vector3.UnitY * 25 * TIME_STEP;
            }
        }

        public override void reset()
        {
            base.reset();

            // Restores the event-driven state so a replay starts without animation, bob offset or
            // shake.
            isAnimating = false;

            glassFloatingTime = 0;

            isShaking = false;
            startShakeTime = 0;
            shakeDuration = 1;
            // Amplitude and frequency are only set here; ShakeStart changes only the start time
            // and duration.
            shakeAmplitude = 0.5f;
            shakeFrequency = 10.0f;
        }

        /// <summary>
        /// Draws each particle as a scaled copy of the unit sphere, one draw call per particle
        /// within each pass of the effect's current technique. The caller chooses the technique and
        /// binds the render target; matView and matViewProj must already include any scene rotation
        /// and offset, as render passes r*m*view.
        /// </summary>
        private void renderSpheres(Effect effect, Matrix matView, Matrix matViewProj)
        {
            Particle[] particles = particlePhysics.getParticles();

            graphics.GraphicsDevice.Vertices[0].SetSource(vbSphere, 0, VertexPositionNormalTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibSphere;
            graphics.GraphicsDevice.VertexDeclaration = declSphere;

            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                for (int i = 0; i < particles.Length; i++)
                {
                    // Each particle is a scaled copy of the unit sphere; the view and
                    // projection are multiplied on the next lines.
                    Matrix world = Matrix.CreateScale(SPHERE_RADIUS) * Matrix.CreateTranslation(particles[i].Position);
                    effect.Parameters["matWorldViewProjection"].SetValue(world * matViewProj);
                    effect.Parameters["matWorldView"].SetValue(world * matView);
                    // Parameters changed inside an active pass reach the device only after
                    // CommitChanges, so without it every particle would use the first world
                    // matrix.
                    effect.CommitChanges();
                    // 91 vertices and 432/3 = 144 triangles, matching the particle sphere buffers.
                    graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (SLICE_COUNT + 1) * SECTOR_COUNT + SLICE_COUNT + 1, 0, SLICE_COUNT * SECTOR_COUNT * 6 / 3);
                }
                pass.End();
            }
            effect.End();
        }

        /// <summary>
        /// Two-pass separable blur of the normal target: horizontal from rtNormal into rtBlurred,
        /// then vertical back into rtNormal. Because the result lands in rtNormal again, render can
        /// call it several times in a row.
        /// </summary>
        private void blur()
        {
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;

            // Dimensions come from the device viewport at call time, unlike blurDepth, which reads
            // its own target.
            int w = graphics.GraphicsDevice.Viewport.Width;
            int h = graphics.GraphicsDevice.Viewport.Height;

            fxBlur.Parameters["fViewportDimensions"].SetValue(new Vector2(w, h));
            fxBlur.Parameters["fBlurriness"].SetValue(1.0f);
            fxBlur.Parameters["fMaxDepthDiff"].SetValue(0.03f);
            graphics.GraphicsDevice.SetRenderTarget(0, rtBlurred);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxBlur.Parameters["base_Tex"].SetValue(rtNormal.GetTexture());
            // rtDepth is bound as depth_Tex alongside fMaxDepthDiff; the depth target also stays
            // bound there for blurDepth.
            fxBlur.Parameters["depth_Tex"].SetValue(rtDepth.GetTexture());
            fxBlur.CurrentTechnique = fxBlur.Techniques["BlurHorizontal"];
            fxBlur.Begin();
            foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxBlur.End();
            // Resolving after each pass makes the drawn image readable through GetTexture for the
            // next pass.
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // Vertical pass reads the horizontally blurred half-size image back into rtNormal.
            graphics.GraphicsDevice.SetRenderTarget(0, rtNormal);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxBlur.Parameters["base_Tex"].SetValue(rtBlurred.GetTexture());
            fxBlur.CurrentTechnique = fxBlur.Techniques["BlurVertical"];
            fxBlur.Begin();
            foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxBlur.End();
            graphics.GraphicsDevice.ResolveRenderTarget(0);
        }


        /// <summary>
        /// Same two-pass blur on the position target: rtDepth into rtBlurredDepth horizontally,
        /// then back into rtDepth vertically, leaving the blurred result where the lighting pass
        /// reads it.
        /// </summary>
        private void blurDepth()
        {
            //draw
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;

            // Sized from the full-size target rather than the viewport.
            int w = rtBlurredDepth.Width;
            int h = rtBlurredDepth.Height;

            fxBlur.Parameters["fViewportDimensions"].SetValue(new Vector2(w, h));
            fxBlur.Parameters["fBlurriness"].SetValue(1.0f);
            fxBlur.Parameters["fMaxDepthDiff"].SetValue(0.03f);
            graphics.GraphicsDevice.SetRenderTarget(0, rtBlurredDepth);
            graphics.GraphicsDevice.Clear(Color.Black);
            // depth_Tex is not set here, so it keeps the rtDepth texture that blur() bound;
            // blurDepth relies on blur having run first.
            fxBlur.Parameters["base_Tex"].SetValue(rtDepth.GetTexture());
            fxBlur.CurrentTechnique = fxBlur.Techniques["BlurHorizontal"];
            fxBlur.Begin();
            foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxBlur.End();
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            graphics.GraphicsDevice.SetRenderTarget(0, rtDepth);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxBlur.Parameters["base_Tex"].SetValue(rtBlurredDepth.GetTexture());
            fxBlur.CurrentTechnique = fxBlur.Techniques["BlurVertical"];
            fxBlur.Begin();
            foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxBlur.End();
            graphics.GraphicsDevice.ResolveRenderTarget(0);
        }

        /// <summary>
        /// Packs each bone matrix into three Vector4 values, each holding one column of its first
        /// three columns: (M11, M21, M31, M41), then (M12, …, M42), then (M13, …, M43). The fourth
        /// column is dropped. Two bones give six vectors; a pure translation with M41 = 5 puts 5 in
        /// the W of the first vector.
        /// </summary>
        public Vector4[] ConvertTo4x3(Matrix[] bones)
        {
            Vector4[] s = new Vector4[bones.Length * 3];

            int j = 0;
            foreach (Matrix m in bones)
            {
                s[j].X = m.M11;
                s[j].Y = m.M21;
                s[j].Z = m.M31;
                s[j].W = m.M41;

                j++;

                s[j].X = m.M12;
                s[j].Y = m.M22;
                s[j].Z = m.M32;
                s[j].W = m.M42;

                j++;

                s[j].X = m.M13;
                s[j].Y = m.M23;
                s[j].Z = m.M33;
                s[j].W = m.M43;

                j++;
            }

            return s;
        }
        
        /// <summary>
        /// Draws the backdrop and the skinned model with the given view and projection; dof is true
        /// only for the main view, which alone advances the animation.
        /// </summary>
        private void renderEnvironment(long time, Matrix view, Matrix proj, bool dof)
        {
            fxBasic.EnableDefaultLighting();
            fxBasic.Texture = texBasic;
            fxBasic.TextureEnabled = true;
            // The low-poly sphere, scaled to radius 30, serves as a textured backdrop around the
            // scene.
            fxBasic.World = Matrix.CreateScale(30);
            fxBasic.View = view;
            fxBasic.Projection = proj;

            // With culling off, the sphere's faces draw whatever their winding, so its inside is
            // visible from cameras within it.
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.None;

            graphics.GraphicsDevice.Vertices[0].SetSource(vbSphere, 0, VertexPositionNormalTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibSphere;
            graphics.GraphicsDevice.VertexDeclaration = declSphere;

            fxBasic.Begin();
            foreach (EffectPass pass in fxBasic.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (SLICE_COUNT + 1) * SECTOR_COUNT + SLICE_COUNT + 1, 0, SLICE_COUNT * SECTOR_COUNT * 6 / 3);
                pass.End();
            }
            fxBasic.End();

            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;

            //
            // animation
            //
            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            // These states are set through the inherited device field rather than
            // graphics.GraphicsDevice before the model draw.
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;

            // Elapsed time since the previous frame, scaled by 0.05 and truncated to whole
            // milliseconds: a 20 ms frame gives 1 ms of animation. The player advances once a
            // frame, in the main view (dof); the cube faces and a frame while not animating advance
            // it by zero so the pose holds.
            float d = time - lastTime;
            d *= 5.0E-2f;

            TimeSpan stime = new TimeSpan(0, 0, 0, 0, isAnimating && dof ? (int)d : 0);
            // The cube faces and frames while not animating pass a zero span and an identity root,
            // so the pose holds.
            animationPlayer.Update(stime, true, Matrix.Identity);

            // Repacked every call, once per cube face and once for the main view.
            Vector4[] bones = ConvertTo4x3(animationPlayer.GetSkinTransforms());

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    // Only bones, view and projection are set; placement comes from the skin
                    // transforms computed with an identity root.
                    effect.Parameters["Bones"].SetValue(bones);
                    effect.Parameters["View"].SetValue(view);
                    effect.Parameters["Projection"].SetValue(proj);
                }

                mesh.Draw();
            }
            //
            // end animation
            //
        }

        public override void init(long time)
        {
            base.init(time);

            // Makes the first frame's delta the whole time since startTime.
            lastTime = 0;
        }

        /// <summary>
        /// Redraws all six faces of the environment cube from the origin with renderEnvironment,
        /// passing dof false so the animation stays put. Each face binds its face target, clears,
        /// draws and resolves before the next face is bound.
        /// </summary>
        private void renderCubemap(long time)
        {
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;

            // A 90-degree field of view with aspect 1 makes each face cover exactly one sixth of
            // the surrounding view; far plane 100.
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver2, 1, 0.1f, 10.0f * 10);

            // first make +Z clip face (looking down -Z)
            Matrix view = Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitZ, Vector3.UnitY);
            graphics.GraphicsDevice.SetRenderTarget(0, rtEnvironment, CubeMapFace.PositiveZ);
            graphics.GraphicsDevice.Clear(Color.Black);
            renderEnvironment(time, view, projection, false);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // second make -Z clip face (looking down +Z)
            view = Matrix.CreateLookAt(Vector3.Zero, Vector3.UnitZ, Vector3.UnitY);
            graphics.GraphicsDevice.SetRenderTarget(0, rtEnvironment, CubeMapFace.NegativeZ);
            graphics.GraphicsDevice.Clear(Color.Black);
            renderEnvironment(time, view, projection, false);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // third make +X clip face
            view = Matrix.CreateLookAt(Vector3.Zero, Vector3.UnitX, Vector3.UnitY);
            graphics.GraphicsDevice.SetRenderTarget(0, rtEnvironment, CubeMapFace.PositiveX);
            graphics.GraphicsDevice.Clear(Color.Black);
            renderEnvironment(time, view, projection, false);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // fourth make -X clip face
            view = Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitX, Vector3.UnitY);
            graphics.GraphicsDevice.SetRenderTarget(0, rtEnvironment, CubeMapFace.NegativeX);
            graphics.GraphicsDevice.Clear(Color.Black);
            renderEnvironment(time, view, projection, false);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // fifth make +Y clip face
            view = Matrix.CreateLookAt(Vector3.Zero, Vector3.UnitY, Vector3.UnitZ);
            // The Y faces use ±Z as up, since UnitY would be parallel to the look direction and
            // leave the look-at matrix undefined.
            graphics.GraphicsDevice.SetRenderTarget(0, rtEnvironment, CubeMapFace.PositiveY);
            graphics.GraphicsDevice.Clear(Color.Black);
            renderEnvironment(time, view, projection, false);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // sixth make -Y clip face
            view = Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitY, -Vector3.UnitZ);
            graphics.GraphicsDevice.SetRenderTarget(0, rtEnvironment, CubeMapFace.NegativeY);
            graphics.GraphicsDevice.Clear(Color.Black);
            renderEnvironment(time, view, projection, false);
            graphics.GraphicsDevice.ResolveRenderTarget(0);
        }

        public override void render(long time)
        {
            // An inactive effect neither steps physics nor draws, so the simulation pauses with
            // it.
            if (!isActive)
                return;

            base.render(time);

            // Steps the simulation once per frame with a fixed step, independent of real elapsed
            // time.
            particlePhysics.ApplyVelocity(TIME_STEP);
            particlePhysics.ApplySPH(TIME_STEP);
            // ApplyCollisions returns the particle array, which the force loops below edit in
            // place.
            Particle[] particles = particlePhysics.ApplyCollisions();

            // For the first 2000 ms after StartAnimation each velocity gains 0.25 along +X per
            // frame instead of gravity; afterwards, or when not animating, each loses 0.25 along
            // Y.
            if (isAnimating && time - startAnimTime < 2000)
            {
                for (int n = 0; n < particles.Length; n++)
                    particles[n].Velocity += Vector3.UnitX * 25 * TIME_STEP;
            }
            else
            {
                for (int n = 0; n < particles.Length; n++)
                    particles[n].Velocity -= Vector3.UnitY * 25 * TIME_STEP;
            }

            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

            // compute transformations
            if (isAnimating)
                glassFloatingTime += (time - startTime) - lastTime;
            // Vertical bob of ±0.05 with period 2π/0.003, about 2094 ms of animated time.
            Matrix m = Matrix.CreateTranslation(0, 0.05f * (float)Math.Sin(glassFloatingTime * 3.0e-3), 0);
            // Scene turns about Y at 0.0005 rad per ms, a full turn about every 12566 ms.
            Matrix r = Matrix.CreateRotationY((time - startTime) * 0.5e-3f);
            // The camera sits at (0, 0.3, 4) looking at the origin and sways up to ±0.1 rad about
            // Y.
            Matrix view = Matrix.CreateRotationY(0.1f * (float)Math.Sin((time - startTime) * 0.5e-3)) * Matrix.CreateLookAt(new Vector3(0, 0.3f, 4), Vector3.Zero, Vector3.Up);
            
            // Field of view of 1 radian with the current viewport's aspect ratio.
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(1, (float)graphics.GraphicsDevice.Viewport.Width / (float)graphics.GraphicsDevice.Viewport.Height, 0.1f, 100);

            // shaking
            if (isShaking)
            {
                // x is the fraction of the shake elapsed; above 1 the shake ends and this frame is
                // left unshaken.
                float x = (float)(time - startShakeTime) / (float)shakeDuration;
                if (x > 1)
                    isShaking = false;
                else
                {
                    // Shifts the view translation in Y by 0.5 * x² * sin(elapsed * 10); at x = 0.5
                    // the peak offset is 0.125. The sine argument is in radians per millisecond.
                    view.M42 += shakeAmplitude * x * x * (float)Math.Sin((double)(time - startShakeTime) * shakeFrequency);
                }
            }

            // draw spheres in 2 passes
            // first pass gets world position and depth of each pixel
            // second pass gets world normal and depth of each pixel
            // third and fourth pass blurs the normals

            graphics.GraphicsDevice.SetRenderTarget(0, rtDepth);
            // The position target is cleared to black and the normal target to gray, so pixels no
            // sphere covers hold those values.
            graphics.GraphicsDevice.Clear(Color.Black);
            fxDefer.CurrentTechnique = fxDefer.Techniques["RenderPosition"];
            // Both sphere passes use the rotated and bobbing view r*m*view; the blurs then run
            // before the cube map reuses the device.
            renderSpheres(fxDefer, r * m * view, r * m * view * projection);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            graphics.GraphicsDevice.SetRenderTarget(0, rtNormal);
            graphics.GraphicsDevice.Clear(Color.Gray);
            fxDefer.CurrentTechnique = fxDefer.Techniques["RenderNormal"];
            renderSpheres(fxDefer, r * m * view, r * m * view * projection);
            //
            // blur normals
            //
            graphics.GraphicsDevice.ResolveRenderTarget(0);
            // Four successive blurs of the normals, each a horizontal and vertical pass, then one
            // blur of the positions.
            blur();
            blur();
            blur();
            blur();
            blurDepth();


            // render environment cubemap
            renderCubemap(time - startTime);

            // draw glass sphere with environment map
            graphics.GraphicsDevice.SetRenderTarget(0, null); 
            // SetRenderTarget(0, null) returns to the back buffer; the backdrop and model are
            // drawn first, advancing the animation.
            graphics.GraphicsDevice.Clear(Color.Gray);
            renderEnvironment(time - startTime, view, projection, true);
            //
            // draw back glass
            //
            graphics.GraphicsDevice.Vertices[0].SetSource(vbGlass, 0, VertexPositionNormalTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibGlass;
            graphics.GraphicsDevice.VertexDeclaration = declSphere;
            // Culling clockwise faces, the opposite of the front pass, draws the far half of the
            // glass before the lighting pass lays the liquid over it.
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullClockwiseFace;

            // The glass gets the bob m but not the rotation r, while the particles get both.
            Matrix w = Matrix.CreateScale(GLASS_RADIUS);
            fxGlass.Parameters["matWorldViewProjection"].SetValue(w * m * view * projection);
            // The inverse of world-view is passed along with the world matrix and the cube map for
            // the glass shader.
            fxGlass.Parameters["matWorldViewInverse"].SetValue(Matrix.Invert(w * m * view));
            fxGlass.Parameters["matWorld"].SetValue(w * m);
            fxGlass.Parameters["env_Tex"].SetValue(rtEnvironment.GetTexture());

            fxGlass.Begin();
            foreach (EffectPass pass in fxGlass.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (GLASS_SLICE_COUNT + 1) * GLASS_SECTOR_COUNT + GLASS_SLICE_COUNT + 1, 0, GLASS_SLICE_COUNT * GLASS_SECTOR_COUNT * 6 / 3);
                pass.End();
            }
            fxGlass.End();

            //
            // deferred lighting
            //
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            
            int width = graphics.GraphicsDevice.Viewport.Width;
            int h = graphics.GraphicsDevice.Viewport.Height;

            fxLighting.Parameters["fViewportDimensions"].SetValue(new Vector2(width, h));
            // Lighting gets the plain view, without r and m, together with the blurred normal and
            // position targets.
            fxLighting.Parameters["matViewProjection"].SetValue(view * projection);
            fxLighting.Parameters["matView"].SetValue(view);
            fxLighting.Parameters["normal_Tex"].SetValue(rtNormal.GetTexture());
            fxLighting.Parameters["position_Tex"].SetValue(rtDepth.GetTexture());
            fxLighting.CurrentTechnique = fxLighting.Techniques["PhongLights"];        
            // fColour is the vector (1, 0, 0).
            fxLighting.Parameters["fColour"].SetValue(Vector3.UnitX);
            fxLighting.Begin();
            foreach (EffectPass pass in fxLighting.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxLighting.End();
            //
            // end lighting
            //

            //
            // draw front glass
            //
            graphics.GraphicsDevice.Vertices[0].SetSource(vbGlass, 0, VertexPositionNormalTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibGlass;
            graphics.GraphicsDevice.VertexDeclaration = declSphere;
            // Counter-clockwise culling now draws the near half of the glass over the lit liquid.
            graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;

            w = Matrix.CreateScale(GLASS_RADIUS);
            fxGlass.Parameters["matWorldViewProjection"].SetValue(w * m * view * projection);
            fxGlass.Parameters["matWorldViewInverse"].SetValue(Matrix.Invert(w * m * view));
            fxGlass.Parameters["matWorld"].SetValue(w * m);
            fxGlass.Parameters["env_Tex"].SetValue(rtEnvironment.GetTexture());

            fxGlass.Begin();
            foreach (EffectPass pass in fxGlass.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (GLASS_SLICE_COUNT + 1) * GLASS_SECTOR_COUNT + GLASS_SLICE_COUNT + 1, 0, GLASS_SLICE_COUNT * GLASS_SECTOR_COUNT * 6 / 3);
                pass.End();
            }
            fxGlass.End();
            
            // end
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // Leaves depth testing and writing on and blending off for whatever renders next.
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;

            // Stored relative to startTime, matching the time renderEnvironment and the glass bob
            // compare against.
            lastTime = time - startTime;
        }

        public override void handleEvent(DemoEvent ev)
        {
            // Base handling runs first; only the three cases below change this effect's state.
            base.handleEvent(ev);

            switch (ev.type)
            {
                case eType.StartAnimation:
                    isAnimating = true;
                    // Start time of the 2000 ms push in render, compared against render's time
                    // argument.
                    startAnimTime = ev.time;
                    break;
                case eType.StopAnimation:
                    // Stopping animation also freezes the pose and the glass bob, since both
                    // advance only while isAnimating is set.
                    isAnimating = false;
                    break;
                case eType.ShakeStart:
                    isShaking = true;
                    startShakeTime = ev.time;
                    // par1 is truncated to whole milliseconds for the shake duration.
                    shakeDuration = (long)ev.par1;
                    break;
            }
        }
    }
}
