/*
 * Runs a flock of 2D boids that steer around fixed line-segment obstacles, and draws them as a
 * blurred, environment-lit surface with a boat model over a tiled ground plane. loadContent loads
 * assets, allocates the boid array and render targets, and builds the sphere, cylinder and quad
 * meshes. reset must follow loadContent to scatter the boids, and init starts the cameras. Each
 * render call moves the flock target and the camera, steps the simulation once through
 * updateBoids, and writes per-sphere position and normal images into off-screen targets. It then
 * blurs those images and lights them with a full-screen pass before drawing the boat. handleEvent
 * switches the flock between gathering and scattering, which updateBoids reads on the next frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using SkinnedModel;

namespace Demo
{
    /// <summary>
    /// Holds flock, obstacle and mesh state as fields shared by loadContent, reset, render and the
    /// helpers; the arrays and GPU resources stay null until loadContent runs.
    /// </summary>
    class LiquidBoidScene : DemoEffect
    {
        /// <summary>
        /// Sphere tessellation: 8 bands from pole to pole and 16 columns around, giving 9 x 17 =
        /// 153 vertices and 256 triangles; SECTOR_COUNT also sets the column count of the obstacle
        /// cylinder mesh.
        /// </summary>
        const int SLICE_COUNT = 8;
        const int SECTOR_COUNT = 16;
        /// <summary>
        /// Scale applied to the unit sphere per boid; spheres touch when centres are 0.48 apart,
        /// more than twice safeDist, so neighbours held at the safe distance overlap.
        /// </summary>
        const float SPHERE_RADIUS = 0.24f;

        /// <summary>
        /// Selects the sign of the alignment and cohesion terms in updateBoids; set by reset and
        /// handleEvent.
        /// </summary>
        public enum BoidState { StayTogether, GoAway };
        public BoidState boidState;

        /// <summary>
        /// Sizes the boids array in loadContent and bounds every loop over it, so changing it after
        /// loadContent would index past the array.
        /// </summary>
        int maxBoids = 300;
        const float TIME_STEP = 0.01f;
        /// <summary>
        /// Radius given to each obstacle segment, and also the near-plane distance of the
        /// projection in render.
        /// </summary>
        const float RADIUS = 0.1f;
        /// <summary>
        /// Zero, so the obstacles array is empty and the point-obstacle loops in loadContent and
        /// updateBoids run no iterations.
        /// </summary>
        int maxObstacles = 0;
        const int PARTICLE_COUNT = 400;
        Random rand;
        /// <summary>
        /// Interaction ranges in boid-plane units, squared in updateBoids: boids closer than
        /// safeDist repel each other, those within neighbourDistance feed alignment and cohesion,
        /// and obstacleRad is the reach of point and segment obstacles.
        /// </summary>
        float safeDist = 0.21f;
        float neighbourDistance = 0.8f;
        float obstacleRad = 0.4f;
        /// <summary>
        /// Cap on velocity length; because position advances by the whole velocity each update, it
        /// is also the largest step per frame.
        /// </summary>
        float maxSpeed = 0.05f;
        /// <summary>
        /// Point the flock drifts toward; render recomputes it before updateBoids reads it.
        /// </summary>
        Vector2 targetPos;
        /// <summary>
        /// Scales the combined steering vector before it is added to velocity.
        /// </summary>
        float timeStep = 0.05f;

        float aspectRatio;

        /// <summary>
        /// One entry per boid: p is the position in the boid plane and v the displacement applied
        /// per update.
        /// </summary>
        Boid2d[] boids;
        Boid2d[] obstacles;
        /// <summary>
        /// Segments in boid-plane coordinates, used for repulsion in updateBoids and for drawing in
        /// renderObstacles.
        /// </summary>
        Cylinder2d[] obstacleCylinders;
        int maxObstacleCylinders;
        /// <summary>
        /// Unit cylinder of radius 1 around +Y from y 0 to 1, placed on each segment by
        /// renderObstacles.
        /// </summary>
        VertexBuffer vbCylinder;
        IndexBuffer ibCylinder;
        Effect obstacleEffect;
        VertexDeclaration obstacleVertDecl;
        /// <summary>
        /// Quad with corners at -1..1 in X and Y, drawn as a two-triangle fan by the blur and
        /// lighting passes.
        /// </summary>
        VertexBuffer vbQuad;
        VertexDeclaration declQuad;
        VertexDeclaration vertDecl;
        Texture2D bumpTex;

        Model model;

        List<Camera> cams;
        SpriteBatch batch;

        /// <summary>
        /// rtDepth receives sphere positions and rtNormal sphere normals; rtBlurred and
        /// rtBlurredDepth are same-sized ping-pong targets for blur and blurDepth.
        /// </summary>
        Effect fxDefer, fxBlur, fxLighting;
        VertexBuffer vbSphere;
        IndexBuffer ibSphere;
        VertexDeclaration declSphere;
        RenderTarget2D rtDepth, rtNormal, rtBlurred, rtBlurredDepth;

        TextureCube texSkybox;
        TextureCube texEnv;

        /// <summary>
        /// Only forwards to the base; all resources wait for loadContent.
        /// </summary>
        public LiquidBoidScene (Game game, GraphicsDeviceManager graphics) : base(game, graphics)
        {
            
        }

        /// <summary>
        /// Must run before reset, init or render, since it allocates the boid array, cameras,
        /// render targets and meshes they all use.
        /// </summary>
        public override void loadContent ()
        {
            base.loadContent ();

            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;
            aspectRatio = (float)width / (float)height;

            // GEOM
            model = content.Load<Model>("Content/Models/exp");

            // PARTICLES
            bumpTex = content.Load<Texture2D>("Content/Textures/CubeNormals");

            boids = new Boid2d[maxBoids];

            // Fixed seed 7 makes every run produce the same boid layouts.
            rand = new Random (7);

            cams = new List<Camera> ();

            // Camera 0 is the one render uses, and render sets its position directly every frame.
            cams.Add (new Camera ());
            cams [0].mode = Camera.Mode.Manual;

            // Camera 1 is given five positions in Target mode and is started with the others in
            // init.
            cams.Add (new Camera ());
            cams [1].mode = Camera.Mode.Target;
            cams [1].addPosition (new Vector3 (-3, 0, 3));
            cams [1].addPosition (new Vector3 (0, 1, 2));
            cams [1].addPosition (new Vector3 (1, 0, 3));
            cams [1].addPosition (new Vector3 (3, 0, 1));
            cams [1].addPosition (new Vector3 (0, 2, 2));

            obstacles = new Boid2d[maxObstacles];
            for (int i = 0; i < maxObstacles; i++)
            {
                // Random direction normalised onto the unit circle.
                obstacles[i].p = new Vector2(randFloat(), randFloat());
                obstacles[i].p.Normalize();
                obstacles[i].v = Vector2.Zero;
            }

            // Twelve segments: the left group is a vertical bar with three bars running toward +X,
            // the right group a vertical bar with a closed loop on its lower half, and the middle
            // two diagonals crossing at the origin.
            maxObstacleCylinders = 12;
            float harbourX = -2.7f;
            obstacleCylinders = new Cylinder2d[maxObstacleCylinders];
            // The 0.0001 X offset keeps the segment from being exactly vertical: renderObstacles
            // removes cylDir's projection from UnitY, which for a direction of (0, 2) leaves a
            // zero vector to normalise; with the offset, a small X component remains.
            obstacleCylinders[0] = new Cylinder2d(new Vector2(harbourX+0,-1), new Vector2(harbourX+0.0001f, 1), RADIUS);
            obstacleCylinders[1] = new Cylinder2d(new Vector2(harbourX + 0, -1), new Vector2(harbourX + 1, -1), RADIUS);
            obstacleCylinders[2] = new Cylinder2d(new Vector2(harbourX + 0, 1), new Vector2(harbourX + 1, 1), RADIUS);
            obstacleCylinders[3] = new Cylinder2d(new Vector2(harbourX + 0, 0), new Vector2(harbourX + 0.5f, 0), RADIUS);

            // Rebases X for the right-hand group; its segments use the same tiny X offsets on
            // their vertical pieces.
            harbourX = 0.2f;
            obstacleCylinders[4] = new Cylinder2d(new Vector2(harbourX + 2, -1), new Vector2(harbourX + 2.00001f, 1), RADIUS);
            obstacleCylinders[5] = new Cylinder2d(new Vector2(harbourX + 2, -1), new Vector2(harbourX + 2.7f, -1), RADIUS);
            obstacleCylinders[7] = new Cylinder2d(new Vector2(harbourX + 2.7f, -1), new Vector2(harbourX + 2.95f, -0.75f), RADIUS);

            obstacleCylinders[6] = new Cylinder2d(new Vector2(harbourX + 2, 0), new Vector2(harbourX + 2.7f, 0), RADIUS);
            obstacleCylinders[8] = new Cylinder2d(new Vector2(harbourX + 2.7f, 0), new Vector2(harbourX + 2.95f, -0.25f), RADIUS);
            obstacleCylinders[9] = new Cylinder2d(new Vector2(harbourX + 2.95f, -0.25f), new Vector2(harbourX + 2.950001f, -0.75f), RADIUS);

            // Zero offset, so the two diagonals cross at the origin.
            harbourX = 0.0f;
            obstacleCylinders[10] = new Cylinder2d(new Vector2(harbourX + -0.5f, -0.5f), new Vector2(harbourX + 0.5f, 0.5f), RADIUS);
            obstacleCylinders[11] = new Cylinder2d(new Vector2(harbourX + 0.5f, -0.5f), new Vector2(harbourX - 0.5f, 0.5f), RADIUS);

            fxDefer = content.Load<Effect>("Content/Effects/DeferData");
            fxBlur = content.Load<Effect>("Content/Effects/Blur");
            fxLighting = content.Load<Effect>("Content/Effects/DeferredLighting");
            batch = new SpriteBatch(graphics.GraphicsDevice);

            // Positions are kept at full size in 8-bit colour channels and normals at half size in
            // 10-bit channels; each blur pair shares a size so reads and writes line up.
            rtDepth = new RenderTarget2D(graphics.GraphicsDevice, width, height, 1, SurfaceFormat.Color);
            rtBlurredDepth = new RenderTarget2D(graphics.GraphicsDevice, width, height, 1, SurfaceFormat.Color);
            rtNormal = new RenderTarget2D(graphics.GraphicsDevice, width / 2, height / 2, 1, SurfaceFormat.Rgba1010102);
            rtBlurred = new RenderTarget2D(graphics.GraphicsDevice, width / 2, height / 2, 1, SurfaceFormat.Rgba1010102);

            VertexPositionNormalTexture[] vertSphere = new VertexPositionNormalTexture[(SLICE_COUNT+1)+(SLICE_COUNT+1)*SECTOR_COUNT];
            // Six indices per quad, two triangles each, over 8 x 16 quads: 768 indices.
            ushort[] indexSphere = new ushort[SLICE_COUNT*SECTOR_COUNT*6];

            for (int slice=0;slice<=SLICE_COUNT;slice++)
            {
                // Sector 0 profile in the XY plane: slice 0 is the bottom pole (0,-1,0), slice 4
                // is (1,0,0) and slice 8 is the top pole. Because each point lies on the unit
                // sphere, its position doubles as its normal, and V runs from 1 at the bottom to 0
                // at the top.
                vertSphere[slice].Position = new Vector3((float)Math.Sin((Math.PI*slice)/SLICE_COUNT), -(float)Math.Cos((Math.PI*slice)/SLICE_COUNT), 0);
                vertSphere[slice].Normal = vertSphere[slice].Position;
                vertSphere[slice].TextureCoordinate = new Vector2(0, 1-slice/(float)SLICE_COUNT);
                // Copies each slice vertex into the last column with U set to 1, so the texture
                // seam has its own vertices.
                vertSphere[slice + (SLICE_COUNT + 1) * SECTOR_COUNT] = vertSphere[slice];
                vertSphere[slice + (SLICE_COUNT + 1) * SECTOR_COUNT].TextureCoordinate.X = 1;
            }

            // Starts at 1 because column 0 is the profile itself and column 16 was filled above.
            for (int sector=1;sector<(SECTOR_COUNT);sector++)
            {
                for(int slice=0;slice<=SLICE_COUNT;slice++)
                {
                    // Sweeps the sector 0 profile around the Y axis. Column "sector" starts at
                    // index 9 * sector, so the mesh has 17 columns of 9 vertices, 153 in all,
                    // which matches the array size.
                    vertSphere[slice + (SLICE_COUNT + 1) * sector].Position = new Vector3(vertSphere[slice].Position.X * (float)Math.Cos((Math.PI*2*sector)/SECTOR_COUNT), vertSphere[slice].Position.Y, vertSphere[slice].Position.X * -(float)Math.Sin((Math.PI*2*sector)/SECTOR_COUNT));
                    vertSphere[slice + (SLICE_COUNT + 1) * sector].Normal = vertSphere[slice + (SLICE_COUNT + 1) * sector].Position;
                    vertSphere[slice + (SLICE_COUNT + 1) * sector].TextureCoordinate = new Vector2(sector/(float)SECTOR_COUNT, 1-slice/(float)SLICE_COUNT);
                }
            }

            int index=0;
            for (int sector = 0; sector < SECTOR_COUNT; sector++)
            {
                for (int slice = 0; slice < (SLICE_COUNT); slice++)
                {
                    // Each quad joins columns sector and sector+1 between slice and slice+1 as two
                    // triangles sharing the first and third corners; for sector 15 the +1 column
                    // is the seam copy, whose U of 1 stops the texture interpolating back to 0.
                    indexSphere[index++] = (ushort)(slice + sector * (SLICE_COUNT + 1));
                    indexSphere[index++] = (ushort)((slice + 1) + sector * (SLICE_COUNT + 1));
                    indexSphere[index++] = (ushort)((slice + 1) + ((sector + 1) * (SLICE_COUNT + 1)));
                    indexSphere[index++] = (ushort)((slice + 1) + ((sector + 1) * (SLICE_COUNT + 1)));
                    indexSphere[index++] = (ushort)((slice) + ((sector + 1) * (SLICE_COUNT + 1)));
                    indexSphere[index++] = (ushort)(slice + sector * (SLICE_COUNT + 1));
                }
            }

            // Byte size is vertex count times stride, and SetData then fills the whole buffer.
            vbSphere = new VertexBuffer(graphics.GraphicsDevice, vertSphere.Length * VertexPositionNormalTexture.SizeInBytes, ResourceUsage.WriteOnly);
            vbSphere.SetData<VertexPositionNormalTexture>(vertSphere);
            
            // Two bytes per 16-bit index; ushort indices allow up to 65,536 vertices, far above
            // 153.
            ibSphere = new IndexBuffer(graphics.GraphicsDevice, indexSphere.Length * 2, ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibSphere.SetData<ushort>(indexSphere);
            
            declSphere = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionNormalTexture.VertexElements);

            VertexPositionColor[] vertQuad = new VertexPositionColor[4];
            // Corners at depth 0.5, listed around the rectangle so that a two-triangle fan covers
            // it.
            vertQuad[0].Position=new Vector3(-1,-1,0.5f);
            vertQuad[1].Position=new Vector3(-1,1,0.5f);
            vertQuad[2].Position=new Vector3(1,1,0.5f);
            vertQuad[3].Position=new Vector3(1,-1,0.5f);

            vbQuad = new VertexBuffer(graphics.GraphicsDevice, vertQuad.Length * VertexPositionColor.SizeInBytes, ResourceUsage.WriteOnly);
            vbQuad.SetData<VertexPositionColor>(vertQuad);

            declQuad = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionColor.VertexElements);

            texSkybox = content.Load<TextureCube>("Content/Textures/skybox");
            // Both cube maps load the same asset: texSkybox feeds the ground reflection and texEnv
            // the lighting pass.
            texEnv = content.Load<TextureCube>("Content/Textures/skybox");
            
            obstacleEffect = content.Load<Effect>("Content/Effects/Cubes");

            // The sphere arrays are reused for the cylinder: 17 columns of 2 vertices, the last
            // repeating column 0 at angle 2π, and two triangles per column pair.
            vertSphere = new VertexPositionNormalTexture[(2) + (2) * SECTOR_COUNT];
            indexSphere = new ushort[SECTOR_COUNT * 6];

            for (int sector = 0; sector <= SECTOR_COUNT; sector++)
            {
                for (int slice = 0; slice < 2; slice++)
                {
                    // slice is 0 or 1 and becomes the height, so the cylinder spans y 0 to 1 with
                    // radius 1; normals are radial with no Y part.
                    vertSphere[slice + 2 * sector].Position = new Vector3((float)(Math.Cos((Math.PI * 2 * sector) / SECTOR_COUNT)), slice, -(float)(Math.Sin((Math.PI * 2 * sector) / SECTOR_COUNT)));
                    vertSphere[slice + 2 * sector].Normal = new Vector3((float)(Math.Cos((Math.PI * 2 * sector) / SECTOR_COUNT)), 0, -(float)(Math.Sin((Math.PI * 2 * sector) / SECTOR_COUNT)));
                    vertSphere[slice + 2 * sector].TextureCoordinate = new Vector2(sector / (float)SECTOR_COUNT, 1-slice );
                }

            }

            index = 0;
            // The same two-triangle pattern as the sphere, with a single band; column 16 closes
            // the seam.
            for (int sector = 0; sector < SECTOR_COUNT; sector++)
            {                
                    indexSphere[index++] = (ushort)(sector *  2);
                    indexSphere[index++] = (ushort)(1+sector *  2);
                    indexSphere[index++] = (ushort)((1) +((sector + 1) * 2));
                    indexSphere[index++] = (ushort)(1+((sector + 1) * 2));
                    indexSphere[index++] = (ushort)(((sector + 1) * 2));
                    indexSphere[index++] = (ushort)(sector * 2);                               
            }
            
            vbCylinder = new VertexBuffer(graphics.GraphicsDevice, vertSphere.Length * VertexPositionNormalTexture.SizeInBytes, ResourceUsage.WriteOnly);
            vbCylinder.SetData<VertexPositionNormalTexture>(vertSphere);

            ibCylinder = new IndexBuffer(graphics.GraphicsDevice, indexSphere.Length * 2, ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibCylinder.SetData<ushort>(indexSphere);

            // Built on the base class's device, with the layout matching the cylinder buffer.
            obstacleVertDecl = new VertexDeclaration (device, VertexPositionNormalTexture.VertexElements);
        }

        /// <summary>
        /// Re-scatters the flock and returns it to StayTogether; it needs loadContent first. It
        /// draws further values from the shared Random, so repeated resets give different but
        /// reproducible layouts.
        /// </summary>
        public override void reset ()
        {
            base.reset ();

            boidState = BoidState.StayTogether;
            for (int i = 0; i < maxBoids; i++)
            {
                // randFloat returns [-1,1), so after the x6 scale boids start inside the square
                // from -6 to 6, wider than the obstacle layout, which spans x -2.7 to 3.15.
                boids[i].p = new Vector2(randFloat(), randFloat());
                boids[i].p*=6;
                boids[i].v = new Vector2(0, 0);                
            }

        }

        /// <summary>
        /// Draws the sphere mesh once per boid with whatever technique the caller selected on
        /// effect, binding the sphere buffers first. Spheres sit at z 0, so the caller's matrices
        /// must include the rotation that lays the boid plane flat.
        /// </summary>
        private void renderSpheres(Effect effect, Matrix matView, Matrix matViewProj)
        {
            graphics.GraphicsDevice.Vertices[0].SetSource(vbSphere, 0, VertexPositionNormalTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibSphere;
            graphics.GraphicsDevice.VertexDeclaration = declSphere;
            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();                
                for (int i = 0; i < boids.Length; i++)
                {
                    // Scale then translate: the unit sphere shrinks to radius 0.24 and moves to
                    // (p.x, p.y, 0).
                    Matrix matWorld = Matrix.CreateScale(SPHERE_RADIUS) * Matrix.CreateTranslation(new Vector3(boids[i].p, 0));

                    effect.Parameters["matWorldViewProjection"].SetValue(matWorld * matViewProj);
                    effect.Parameters["matWorldView"].SetValue(matWorld * matView);
                    // Parameter changes made inside an active pass reach the device only through
                    // CommitChanges, so each boid gets its own transform.
                    effect.CommitChanges();

                    // 153 vertices and 256 triangles, the full sphere mesh.
                    graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                            (SLICE_COUNT + 1) * (SECTOR_COUNT + 1), 0, SLICE_COUNT * SECTOR_COUNT * 2);
                }
                pass.End();
            }
            effect.End();
        }

        /// <summary>
        /// One separable blur of the normal image: horizontal from rtNormal into rtBlurred, then
        /// vertical back into rtNormal, with both passes also given rtDepth and a depth-difference
        /// limit of 0.03. The result ends in rtNormal, so render can call this repeatedly to widen
        /// the blur.
        /// </summary>
        private void blur()
        {
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;

            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;

            fxBlur.Parameters["fViewportDimensions"].SetValue(new Vector2(width, height));
            fxBlur.Parameters["fBlurriness"].SetValue(1.0f);
            fxBlur.Parameters["fMaxDepthDiff"].SetValue(0.03f);
            graphics.GraphicsDevice.SetRenderTarget(0, rtBlurred);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxBlur.Parameters["base_Tex"].SetValue(rtNormal.GetTexture());
            fxBlur.Parameters["depth_Tex"].SetValue(rtDepth.GetTexture());
            fxBlur.CurrentTechnique=fxBlur.Techniques["BlurSameDepthHorizontal"];
            fxBlur.Begin();
            foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxBlur.End();

            // The resolve completes rtBlurred before the vertical pass reads its texture.
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // The vertical pass writes into rtNormal, so its input has to come from rtBlurred
            // rather than from the target being drawn.
            graphics.GraphicsDevice.SetRenderTarget(0, rtNormal);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxBlur.Parameters["base_Tex"].SetValue(rtBlurred.GetTexture());
            fxBlur.CurrentTechnique = fxBlur.Techniques["BlurSameDepthVertical"];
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
        /// The same ping-pong applied to the position image, through rtBlurredDepth and back into
        /// rtDepth, using the BlurHorizontal and BlurVertical techniques. render calls it after the
        /// normal blurs, so those read unblurred positions.
        /// </summary>
        private void blurDepth()
        {
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;

            // The size comes from the target itself, which matches rtDepth, not from the viewport.
            int width = rtBlurredDepth.Width;
            int height = rtBlurredDepth.Height;

            fxBlur.Parameters["fViewportDimensions"].SetValue(new Vector2(width, height));
            fxBlur.Parameters["fBlurriness"].SetValue(1.0f);
            fxBlur.Parameters["fMaxDepthDiff"].SetValue(0.03f);
            graphics.GraphicsDevice.SetRenderTarget(0, rtBlurredDepth);
            graphics.GraphicsDevice.Clear(Color.Black);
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
        /// Maps NextDouble's [0,1) onto [-1,1); for example, 0.25 gives -0.5.
        /// </summary>
        float randFloat ()
        {
            return (float)rand.NextDouble() * 2 - 1.0f;
        }

        /// <summary>
        /// Passes the start time on to every camera, including the one render never selects.
        /// </summary>
        public override void init (long time)
        {
            base.init (time);

            foreach (Camera cam in cams)
                cam.init (time);
        }

        /// <summary>
        /// Runs one simulation step and draws one frame, doing nothing while inactive. Order:
        /// target and camera, updateBoids, position and normal passes, four normal blurs, one
        /// position blur, ground, full-screen lighting, then the boat.
        /// </summary>
        public override void render (long time)
        {
            if (!isActive)
                return;

            // Converts elapsed milliseconds to seconds, then slows time to 0.4 so all motion below
            // runs at 40% speed.
            float t = (time - startTime) / 1000.0f;
            t *= 0.4f;


            // Lissajous-style path with frequencies 1 and 1.5 and radius 1.8, scaled by 3 to 5.4;
            // at t 0 the target is about (0.54, 5.16).
            targetPos = new Vector2((float)Math.Sin(t * 1 + 0.1) * 1.8f, (float)Math.Cos(t * 1.5f + 0.3) * 1.8f);
            targetPos *= 3;

            // zoom swings between 0 and 6 and ang between -1 and 1 radian, so camera 0 circles up
            // to 6 units from the Y axis at a height of 6.5 to 7.5.
            float zoom = (float)Math.Sin(2 * t) * 3 + 3;
            float ang = (float)Math.Sin(-t) * 1;

            cams[0].pos = new Vector3((float)Math.Sin(ang) * zoom, 7 + (float)Math.Sin(t) * 0.5f ,(float) Math.Cos(ang) * zoom);

            // Runs after targetPos is set, since the steering reads it.
            updateBoids();


            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

            // A π/2 turn about X maps (x, y, 0) to (x, 0, y), laying the boid plane on the ground
            // with boid y as world z.
            Matrix matViewFlip = Matrix.CreateRotationX((float)Math.PI / 2);
            Matrix matView = cams[0].getMatrix(time);
            Matrix matProj = Matrix.CreatePerspectiveFieldOfView(1.0f, (float)graphics.GraphicsDevice.Viewport.Width / (float)graphics.GraphicsDevice.Viewport.Height, RADIUS, 100);

            Matrix[] bones = new Matrix[model.Bones.Count];
            // Bone transforms are gathered here but used only when the boat is drawn.
            model.CopyAbsoluteBoneTransformsTo(bones);

            // Each pass clears, draws every sphere and resolves, so its texture is readable by the
            // blur and lighting steps.
            graphics.GraphicsDevice.SetRenderTarget(0, rtDepth);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxDefer.CurrentTechnique = fxDefer.Techniques["RenderPosition"];
            renderSpheres(fxDefer, matViewFlip * matView, matViewFlip * matView * matProj);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            graphics.GraphicsDevice.SetRenderTarget(0, rtNormal);
            graphics.GraphicsDevice.Clear(Color.Gray);
            fxDefer.CurrentTechnique = fxDefer.Techniques["RenderNormal"];
            renderSpheres(fxDefer, matViewFlip * matView, matViewFlip * matView * matProj);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // Each call reads what the previous one left in rtNormal, so four calls blur four
            // times as far.
            blur();
            blur();
            blur();
            blur();

            blurDepth();
            

            // Switches back to the back buffer for the visible frame.
            graphics.GraphicsDevice.SetRenderTarget(0, null);
            graphics.GraphicsDevice.Clear(Color.CornflowerBlue);

            // The unit quad is scaled to 150, turned by -π/2 about X to lie flat, and set 0.5
            // below the boid plane.
            Matrix matGround = Matrix.CreateScale(150) * Matrix.CreateRotationX((float)-Math.PI / 2) * Matrix.CreateTranslation(0, -0.5f, 0);

            obstacleEffect.Parameters["bump_Tex"].SetValue(bumpTex);
            obstacleEffect.Parameters["reflection_Tex"].SetValue(texSkybox);
            obstacleEffect.Parameters["matView"].SetValue(matGround * matView);
            obstacleEffect.Parameters["matViewProjection"].SetValue(matGround * matView * matProj);
            obstacleEffect.Parameters["fColour"].SetValue(new Vector4(0, 0, 0, 1));
            // The quad spans 300 units, and tiling 200 repeats the bump texture 200 times across
            // it.
            drawQuad(graphics, obstacleEffect, matGround, 200);

            // DEFERRED LIGHTING
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;
            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;

            // The full-screen lighting pass shades from the blurred normal and position images and
            // the environment cube, so every blur above must be resolved first.
            fxLighting.Parameters["fViewportDimensions"].SetValue(new Vector2(width, height));
            fxLighting.Parameters["matViewProjection"].SetValue(matView * matProj);
            fxLighting.Parameters["matView"].SetValue(matView);
            fxLighting.Parameters["normal_Tex"].SetValue(rtNormal.GetTexture());
            fxLighting.Parameters["position_Tex"].SetValue(rtDepth.GetTexture());
            fxLighting.Parameters["env_Tex"].SetValue(texEnv);
            fxLighting.Parameters["matViewInverse"].SetValue(Matrix.Invert(matView));
            fxLighting.Parameters["fColour"].SetValue(Vector3.One);
            fxLighting.CurrentTechnique = fxLighting.Techniques["EnvLights"];
            fxLighting.Begin();
            foreach (EffectPass pass in fxLighting.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxLighting.End();

            // Sets depth testing and writing for the boat's meshes, whatever state the lighting
            // passes left.
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;

            // BOAT
            foreach (ModelMesh mesh in model.Meshes)
            {
                // matViewFlip is reused as the boat's world matrix, after the sphere passes have
                // used the flip: bone, scale 1.65, quarter turns about Y then X, and a 0.02 shift
                // in X.
                matViewFlip = bones[mesh.ParentBone.Index] * Matrix.CreateScale(1.65f) * Matrix.CreateRotationY((float) -Math.PI / 2) * Matrix.CreateRotationX((float)-Math.PI / 2) * Matrix.CreateTranslation(0.02f, 0, 0);
                Matrix matWorldViewProj = matViewFlip * matView * matProj;
                
                // The foreach casts each mesh effect to BasicEffect, so a model with any other
                // effect type throws InvalidCastException here.
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.EnableDefaultLighting();

                    effect.World = matViewFlip;
                    effect.View = matView;
                    effect.Projection = matProj;
                }

                mesh.Draw();
            }

            // Leaves depth testing on for whatever draws next.
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;            
        }

        /// <summary>
        /// Draws each segment as a cylinder by mapping the unit cylinder mesh onto it. eff is cast
        /// to BasicEffect, so any other effect type throws InvalidCastException.
        /// </summary>
        private void renderObstacles(Effect eff, Matrix world, Matrix view, Matrix proj)
        {            
            for (int i = 0; i < obstacleCylinders.Length; i++)
            {
                Cylinder2d curCyl = obstacleCylinders[i];

                ParticlePhysics.Cylinder cyl = new ParticlePhysics.Cylinder(new Vector3(curCyl.StartPoint, 0), new Vector3(curCyl.EndPoint, 0), curCyl.Radius);
                Vector3 cylDir = cyl.EndPoint - cyl.StartPoint;

                // Subtracts from UnitY its component along cylDir, leaving a direction
                // perpendicular to the segment; for a segment along X this is UnitY itself.
                Vector3 up = Vector3.UnitY - cylDir.Y / Vector3.Dot(cylDir, cylDir) * cylDir;
                
                up.Normalize();
                up *= cyl.Radius;  

                // up has length Radius; left, the cross of the unit direction with up, is
                // perpendicular to both and also of length Radius.
                Vector3 left = Vector3.Cross(Vector3.Normalize(cylDir), up);

                Vector3 start=cyl.StartPoint;

                // The rows send the mesh's X to left, Y to the whole segment and Z to up, then
                // translate to the start, so height 0..1 spans start to end. For (-2.7,-1) to
                // (-1.7,-1) this gives X to (0,0,0.1), Y to (1,0,0) and Z to (0,0.1,0).
                Matrix cylMat = new Matrix(left.X, left.Y, left.Z, 0, cylDir.X, cylDir.Y, cylDir.Z, 0, up.X, up.Y, up.Z, 0, start.X, start.Y, start.Z, 1);  

                // world applies after placement, so it moves all cylinders together.
                Matrix mat = cylMat * world;

                BasicEffect b = (BasicEffect)eff;
                b.EnableDefaultLighting();

                b.World = mat;
                b.View = view;
                b.Projection = proj;

                device.VertexDeclaration = obstacleVertDecl;

                graphics.GraphicsDevice.Vertices[0].SetSource(vbCylinder, 0, VertexPositionNormalTexture.SizeInBytes);
                graphics.GraphicsDevice.Indices = ibCylinder;

                eff.Begin();
                foreach (EffectPass pass in eff.CurrentTechnique.Passes)
                {
                    pass.Begin();                    

                    // 34 vertices and 32 triangles, the whole cylinder mesh.
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                            (2) * (SECTOR_COUNT + 1), 0, 1 * SECTOR_COUNT * 2);

                    pass.End();
                }
                eff.End();
            }
        }

        /// <summary>
        /// Advances every boid one step using separation, alignment, cohesion, target seeking and
        /// repulsion from obstacles. Velocities change in place in the first loop, so later boids
        /// average the new velocities of earlier ones, while positions move only in the final loop.
        /// </summary>
        private void updateBoids ()
        {
            int bCount = 4;
            Vector2[] vecs = new Vector2[bCount];

            // Squared thresholds let every test use LengthSquared without square roots.
            float safeDist2 = safeDist * safeDist;
            float neig2 = neighbourDistance * neighbourDistance;
            float obs2 = obstacleRad * obstacleRad;

            for (int i = 0; i < maxBoids; i++)
            {
                Vector2 inRepulsion = Vector2.Zero;
                Vector2 avgVelocity = Vector2.Zero;
                Vector2 centerOfMass = Vector2.Zero;

                int neighbours = 0;
                for (int j = 0; j < maxBoids; j++)
                {
                    Vector2 diff;
                    Vector2.Subtract(ref boids[j].p, ref boids[i].p, out diff);
                    float leng = diff.LengthSquared();
                    // Self is skipped only for repulsion; it still passes the neighbour test at
                    // distance 0, so neighbours is always at least 1.
                    if (j != i)
                    { 
                        if (leng < safeDist2)
                        {
                            Vector2 diff1 = diff;
                            diff1.Normalize();
                            // The weight falls from 1 at contact to 0 at safeDist; at distance 0.1
                            // it is (0.0441 - 0.01) / 0.0441, about 0.77, directed away from the
                            // other boid.
                            inRepulsion -= diff1 * ((safeDist2 - leng) / safeDist2);
                        }
                    }

                    if (leng < neig2)
                    {
                        // The sums include the boid itself.
                        Vector2.Add(ref avgVelocity, ref boids[j].v, out avgVelocity);
                        Vector2.Add(ref centerOfMass, ref boids[j].p, out centerOfMass);
                        neighbours++;
                    }
                }

                for (int j = 0; j < maxObstacles; j++)
                {
                    Vector2 diff = obstacles[j].p - boids[i].p;
                    float leng = diff.LengthSquared();
                     
                    if (leng < obs2)
                    {
                        diff.Normalize();
                        inRepulsion -= diff * ((obs2 - leng) / obs2);
                    }                    
                }

                for (int j = 0; j < obstacleCylinders.Length; j++)
                {
                    Cylinder2d eCyl = obstacleCylinders[j];

                    Boid2d eBoid = boids[i];

                    Vector2 startToEnd = eCyl.EndPoint - eCyl.StartPoint;
                    // Projects the boid onto the segment's line and clamps t to [0,1] to get the
                    // closest point on the segment. Example: for (-2.7,-1) to (-1.7,-1) and a boid
                    // at (-2.2,-0.8), t is 0.5 and p is (-2.2,-1); the distance squared 0.04 is
                    // below 0.16, so a weight of 0.75 pushes the boid toward +y.
                    float t = Vector2.Dot(startToEnd, eBoid.p - eCyl.StartPoint) / Vector2.Dot(startToEnd, startToEnd);
                    if (t < 0) t = 0;
                    else if (t > 1) t = 1;
                    Vector2 p = eCyl.StartPoint + t * startToEnd;

                    Vector2 diff = p - eBoid.p;
                    float leng = diff.LengthSquared();
                    if (leng < obs2)
                    {
                        diff.Normalize();
                        inRepulsion -= diff * ((obs2 - leng) / obs2);
                    }
                }


                // The division is defined because the boid itself always counts as a neighbour.
                avgVelocity /= neighbours;
                Vector2 aliDir;
                // StayTogether steers toward the neighbour average velocity and centre; GoAway
                // flips both signs to steer away from them.
                if (boidState == BoidState.StayTogether)
                    aliDir = avgVelocity - boids[i].v;
                else
                    aliDir = boids[i].v - avgVelocity;
                
                centerOfMass /= neighbours;
                Vector2 cohDir;
                if (boidState == BoidState.StayTogether)
                    cohDir = centerOfMass - boids[i].p;
                else
                    cohDir = boids[i].p - centerOfMass;

                Vector2 tarDir = targetPos - boids[i].p;

                // The fixed weights and array order set priority: repulsion, then alignment,
                // cohesion and target.
                vecs[0] = inRepulsion * 1.0f;
                vecs[1] = aliDir * 0.4f;
                vecs[2] = cohDir * 0.3f;
                vecs[3] = tarDir * 0.003f;

                Vector2 res = Vector2.Zero;
                float d = 0;
                int vecIndex = 0;
                // Sums the vectors in priority order until their lengths total 1; the one crossing
                // the limit is cut to the remaining budget and later ones are dropped. Example:
                // repulsion 0.7 and alignment 0.5 give repulsion plus alignment scaled to 0.3, d
                // becomes 1.2, and cohesion and target are ignored.
                while (d < 1.0f && vecIndex < bCount)
                {
                    float le = vecs[vecIndex].Length();
                    if (d + le > 1.0f)
                    {
                        float scale = 1 - d;
                        vecs[vecIndex] *= scale / le;
                    }
                    res += vecs[vecIndex];
                    d += le;
                    vecIndex++;
                }

                // res is at most 1 long, so one update changes velocity by at most 0.05.
                res *= timeStep;

                boids[i].v += res;
                // Speeds above maxSpeed are scaled back to exactly maxSpeed, keeping direction.
                if (boids[i].v.Length() > maxSpeed)
                    boids[i].v *= maxSpeed / boids[i].v.Length();
            }

            // Moves boids only after every velocity is final.
            for (int i = 0; i < maxBoids; i++)
            {
                boids[i].p += boids[i].v;
            }
        }

        /// <summary>
        /// Computes a push on a boid from one segment with obstacleRad as the reach, using the same
        /// clamped closest-point projection as updateBoids.
        /// </summary>
        private Vector2 collideCylinder(Cylinder2d cyl, Boid2d boid)
        {
            float obs2 = obstacleRad * obstacleRad;

            Vector2 startToEnd = cyl.EndPoint - cyl.StartPoint;
            float t = Vector2.Dot(startToEnd, boid.p - cyl.StartPoint) / Vector2.Dot(startToEnd, startToEnd);
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            Vector2 p = cyl.StartPoint + t * startToEnd;

            Vector2 diff = boid.p - p;
            // The sign of Radius picks the side: a positive radius acts only within reach of the
            // segment, a negative one only beyond it.
            if (cyl.Radius > 0 && diff.LengthSquared() > obs2) return Vector2.Zero;
            if (cyl.Radius < 0 && diff.LengthSquared() < obs2) return Vector2.Zero;
            diff.Normalize();
            Vector2 res = diff * ((obstacleRad-diff.Length())/obstacleRad);


            return res;
        }

        /// <summary>
        /// Draws a textured quad from -1 to 1 at z 0 with the effect's current technique, building
        /// the vertices on each call and sending them with DrawUserPrimitives. The caller sets the
        /// effect's matrices first, as render does.
        /// </summary>
        public void drawQuad(GraphicsDeviceManager graphics, Effect eff, Matrix world, float tiling)
        {
            GraphicsDevice device = graphics.GraphicsDevice;
            VertexPositionTBNTexture[] vert = new VertexPositionTBNTexture[4];

            vert[0].Position = new Vector3(-1, -1, 0);
            vert[1].Position = new Vector3(-1, 1, 0);
            vert[2].Position = new Vector3(1, 1, 0);
            vert[3].Position = new Vector3(1, -1, 0);

            for (int i = 0; i < vert.Length; i++)
            {
                // Maps X -1..1 to U 0..1 and Y -1..1 to V 1..0, then multiplies by tiling; at 200,
                // corner (1,1) gets UV (200, 0).
                vert[i].TextureCoordinate = new Vector2(0.5f + 0.5f * vert[i].Position.X, 0.5f - 0.5f * vert[i].Position.Y) * tiling;
                // The tangent +X follows increasing U and the binormal -Y follows increasing V,
                // with the normal along +Z.
                vert[i].Normal = Vector3.UnitZ;
                vert[i].Tangent = Vector3.UnitX;
                vert[i].Binormal = -Vector3.UnitY;
            }
            

            // The declaration is created on the first call and kept.
            if (vertDecl == null)
                vertDecl = new VertexDeclaration(device, VertexPositionTBNTexture.VertexElements);

            // These states stay set after the call returns.
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;

            device.VertexDeclaration = vertDecl;

            eff.Begin();
            foreach (EffectPass pCurrentPass in eff.CurrentTechnique.Passes)
            {
                pCurrentPass.Begin();

                graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionTBNTexture>(PrimitiveType.TriangleFan, vert, 0, 2);

                pCurrentPass.End();
            }
            eff.End();
        }

        /// <summary>
        /// Handles only BoidsBehaviour here: par1 0 selects StayTogether, 1 selects GoAway, and any
        /// other value leaves the state unchanged until the next updateBoids reads it.
        /// </summary>
        public override void handleEvent (DemoEvent ev)
        {
            base.handleEvent (ev);

            switch (ev.type)
            {
                case eType.BoidsBehaviour:
                    if (ev.par1 == 0)
                        boidState = BoidState.StayTogether;
                    if (ev.par1 == 1)
                        boidState = BoidState.GoAway;
                    break;
            }                    
        }
    }

}
