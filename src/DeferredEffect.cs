/*
 * Renders a lit scene by deferred shading: a square shaft of four textured walls with rows of
 * spheres and bars inside, lit by 640 small falling lights. loadContent builds the collision world
 * and the shared sphere, wall and cylinder meshes, and reset then gives every light a start
 * position, colour and radius. Each render call first advances the light particles (movement,
 * respawn, gravity, drag, then collisions). It then draws the scene three times into position,
 * normal and colour render targets. Last, it draws ambient light and one sphere per light onto the
 * back buffer, with point sprites marking each light. handleEvent switches between the two camera
 * paths set up in the constructor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace Demo
{
    /// <summary>
    /// Deferred shading.
    /// </summary>
    class DeferredEffect : DemoEffect
    {
        #region Private Vars
        // geometry and scene constants
        private const int SLICE_COUNT = 8;
        /// <summary>
        /// Sphere tessellation: 8 slices from pole to pole and 16 sectors around, giving
        /// (8+1)*(16+1) = 153 vertices and 8*16*2 = 256 triangles; the cylinder mesh also uses
        /// SECTOR_COUNT for its 16 sides.
        /// </summary>
        private const int SECTOR_COUNT = 16;
        /// <summary>
        /// Sizes the lights array, the point-sprite array and the particle pool in ParticlePhysics;
        /// all three are indexed by the same i.
        /// </summary>
        private const int LIGHT_COUNT = 640;
        /// <summary>
        /// Also used as the near clip distance of the projection in render.
        /// </summary>
        private const float COLLISION_RADIUS = 0.01f;
        /// <summary>
        /// The walls run from y = -64 to 64, and the far clip distance is twice this (128), so the
        /// far clip distance covers the whole shaft length.
        /// </summary>
        private const float SHAFT_HALF_LENGTH = 64.0f;
        /// <summary>
        /// Lights spawn in y from -12 to 12, respawn at +12 once below -12, and fade out over the
        /// outer half of that range in drawLights.
        /// </summary>
        private const float LIGHT_FALL_HEIGHT = 12.0f;
        /// <summary>
        /// AddCrosses splits the shaft into 3^(power-1) bands, and each leaf puts one sphere and
        /// six bars in its band: power 2 gives 3 bands, 3 spheres and 18 bars.
        /// </summary>
        private const int CROSS_POWER3 = 2;

        /// <summary>
        /// G-buffer targets written by the three data passes in render and read as textures by the
        /// lighting pass in drawLights.
        /// </summary>
        RenderTarget2D rtPosition;
        RenderTarget2D rtNormal;
        RenderTarget2D rtColour;

        // render passes
        Effect fxRenderData;
        Effect fxRenderAmbient;
        Effect fxRenderLighting;

        Effect fxParticles;

        // textures
        Texture2D texture;
        Texture2D texWalls;
        Texture2D bumpWalls;
        Texture2D texCylinder;
        Texture2D bumpCylinder;
        Texture2D texSphere;
        Texture2D bumpSphere;

        // mesh data shared by multiple instances
        VertexBuffer vbSphere;
        IndexBuffer ibSphere;

        VertexBuffer vbCylinder;
        IndexBuffer ibCylinder;

        VertexBuffer vbWalls;
        IndexBuffer ibWalls;

        // vertex declaration
        VertexDeclaration declObjects;

        ParticlePhysics particlePhysics;
        /// <summary>
        /// One entry per light, kept parallel to the physics particles: physics owns position and
        /// velocity, this array owns colour and radius.
        /// </summary>
        LightData[] lights;

        private Random random;

        private SpriteBatch batch;

        // light particles
        private VertexPositionColor[] particles;
        /// <summary>
        /// Point-sprite vertices refilled every frame in drawLights from the particle positions and
        /// faded light colours.
        /// </summary>
        private VertexDeclaration declParticles;
        private Texture2D texParticle;

        // cameras
        private Camera[] cameras;
        /// <summary>
        /// Index into cameras; reset sets it to 1 and handleEvent can change it, so it must stay 0
        /// or 1.
        /// </summary>
        private int currentCamera;

        /// <summary>
        /// Time in ms of the previous render or init call, used to turn the next frame time into
        /// elapsed seconds.
        /// </summary>
        private long lastTime;

        // bounding box crosses

        private ParticlePhysics.BBox AddCrosses(int power, float top, float bottom)
        {
            // Builds a collision tree recursively. Each level above 1 splits [top, bottom] into
            // thirds with one child per third. Each leaf holds a sphere of radius 0.25 at the band
            // centre, two diagonal bars crossing there, two bars along X near the top end and two
            // along Z near the bottom end, all of radius 0.1.
            ParticlePhysics.BBox result = new ParticlePhysics.BBox();
            if (power > 1)
            {
                // top*0.667 + bottom*0.333 is one third of the way from top to bottom; for top =
                // -12 and bottom = 12 the three bands are about [-12,-4], [-4,4] and [4,12].
                result.BBoxes.Push(AddCrosses(power - 1, top, top * 0.667f + bottom * 0.333f));
                result.BBoxes.Push(AddCrosses(power - 1, top * 0.667f + bottom * 0.333f, top * 0.333f + bottom * 0.667f));
                result.BBoxes.Push(AddCrosses(power - 1, top * 0.333f + bottom * 0.667f, bottom));
            }
            else
            {
                // Worked leaf for band [-4,4]: sphere and diagonal bars at y = 0, X bars at y =
                // -4*0.833 + 4*0.167 ≈ -2.66, Z bars at y ≈ 2.66.
                Vector3 offset = new Vector3(0.0f, top * 0.5f + bottom * 0.5f, 0.0f);
                result.Spheres.Push(new Vector4(offset, 0.25f));
                result.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(1.0f, 0.0f, -1.0f) + offset,
                                                                   new Vector3(-1.0f, 0.0f, 1.0f) + offset,
                                                                   0.1f));
                result.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(-1.0f, 0.0f, -1.0f) + offset,
                                                                   new Vector3(1.0f, 0.0f, 1.0f) + offset,
                                                                   0.1f));
                offset = new Vector3(0.0f, top * 0.833f + bottom * 0.167f, 0.0f);
                result.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(-1.0f, 0.0f, -0.5f) + offset,
                                                                   new Vector3(1.0f, 0.0f, -0.5f) + offset,
                                                                   0.1f));
                result.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(-1.0f, 0.0f, 0.5f) + offset,
                                                                   new Vector3(1.0f, 0.0f, 0.5f) + offset,
                                                                   0.1f));
                offset = new Vector3(0.0f, top * 0.167f + bottom * 0.833f, 0.0f);
                result.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(-0.5f, 0.0f, -1.0f) + offset,
                                                                   new Vector3(-0.5f, 0.0f, 1.0f) + offset,
                                                                   0.1f));
                result.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(0.5f, 0.0f, -1.0f) + offset,
                                                                   new Vector3(0.5f, 0.0f, 1.0f) + offset,
                                                                   0.1f));
            }
            return result;
        }
        #endregion

        #region Initialization
        /// <summary>
        /// constructor
        /// </summary>
        public DeferredEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            // The arrays are sized here, but light values are only filled in reset, which also
            // needs the particlePhysics created in loadContent.
            random = new Random();
            lights = new LightData[LIGHT_COUNT];
            particles = new VertexPositionColor[LIGHT_COUNT];
            // Camera 0 loops through eight points on a circle of radius 0.75 at height 0.25;
            // 0.53025 is about 0.75 times the square root of one half, the 45 degree points.
            cameras = new Camera[2];

            cameras[0] = new Camera();
            cameras[0].addPosition(new Vector3(0.0f, 0.25f, 0.75f));
            cameras[0].addPosition(new Vector3(0.53025f, 0.25f, 0.53025f));
            cameras[0].addPosition(new Vector3(0.75f, 0.25f, 0.0f));
            cameras[0].addPosition(new Vector3(0.53025f, 0.25f, -0.53025f));
            cameras[0].addPosition(new Vector3(0.0f, 0.25f, -0.75f));
            cameras[0].addPosition(new Vector3(-0.53025f, 0.25f, -0.53025f));
            cameras[0].addPosition(new Vector3(-0.75f, 0.25f, 0.0f));
            cameras[0].addPosition(new Vector3(-0.53025f, 0.25f, 0.53025f));
            cameras[0].speed = 1.0f / 6.0f;
            cameras[0].isLooping = true;

            // 8/3 scales the step heights so that the top and bottom waypoints at ±4.5 land on
            // ±12, the same as LIGHT_FALL_HEIGHT.
            float heightScale = 8.0f / 3.0f;
            cameras[1] = new Camera();
            cameras[1].addPosition(new Vector3(0.0f, 0.0f * heightScale, 0.75f));
            cameras[1].addPosition(new Vector3(0.00f, 1.0f * heightScale, 0.53025f));
            cameras[1].addPosition(new Vector3(0.75f, 2.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(0.53025f, 3.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(0.0f, 4.0f * heightScale, -0.75f));
            cameras[1].addPosition(new Vector3(-0.53025f, 4.5f * heightScale, -0.53025f));
            cameras[1].addPosition(new Vector3(-0.75f, 4.0f * heightScale, -0.75f));
            cameras[1].addPosition(new Vector3(-0.5f, 3.0f * heightScale, -0.0f));
            cameras[1].addPosition(new Vector3(-0.75f, 2.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(-0.0f, 1.0f * heightScale, 0.75f));
            cameras[1].addPosition(new Vector3(0.75f, 0.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(-0.00f, -1.0f * heightScale, 0.75f));
            cameras[1].addPosition(new Vector3(0.75f, -2.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(0.75f, -3.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(0.0f, -4.0f * heightScale, -0.75f));
            cameras[1].addPosition(new Vector3(-0.53025f, -4.5f * heightScale, -0.53025f));
            cameras[1].addPosition(new Vector3(-0.75f, -4.0f * heightScale, -0.0f));
            cameras[1].addPosition(new Vector3(-0.5f, -3.0f * heightScale, 0.0f));
            cameras[1].addPosition(new Vector3(-0.0f, -2.0f * heightScale, 0.25f));
            cameras[1].addPosition(new Vector3(-0.0f, -1.0f * heightScale, 0.75f));
            cameras[1].speed = 1.0f / 45.0f;
            cameras[1].isLooping = true;
        }

        /// <summary>
        /// Requires loadContent to have run first, since it reads particles from particlePhysics;
        /// it assumes that pool holds at least LIGHT_COUNT particles, which the constructor call in
        /// loadContent gives it.
        /// </summary>
        public override void reset()
        {
            // remember to call the base
            base.reset();

            // reset lights
            Particle[] parts = particlePhysics.getParticles();
            // Positions are uniform in x and z over [-1,1) across the shaft and in y over [-12,12)
            // along it.
            for (int i = 0; i < lights.Length; i++)
            {
                // random particle positions
                parts[i].Position.X = ((float)random.NextDouble() - 0.5f) * 2.0f;
                parts[i].Position.Y = ((float)random.NextDouble() - 0.5f) * 2.0f * LIGHT_FALL_HEIGHT;
                parts[i].Position.Z = ((float)random.NextDouble() - 0.5f) * 2.0f;

                // random colours
                // warm: (1, 0.5, 0.25)
                // cold: (0.25, 0.25, 1)

                // first choose between warm and cold extremes
                float randTemp = (float)random.NextDouble();
                // then bias towards brighter colours, and clamp to extremes
                float randBright = (float)Math.Sqrt(random.NextDouble());

                // The tint lies on a line from warm (randTemp 0) to cold (randTemp 1). The second
                // lerp then moves from white toward that tint by randBright. The square root
                // pushes randBright up (a draw of 0.25 gives 0.5), so most lights sit nearer the
                // tint than white.
                Vector3 tint = new Vector3(MathHelper.Lerp(1.0f, 0.25f, randTemp),
                                            MathHelper.Lerp(0.5f, 0.25f, randTemp),
                                            MathHelper.Lerp(0.25f, 1.0f, randTemp));
                lights[i].colour.X = MathHelper.Lerp(1.0f, tint.X, randBright);
                lights[i].colour.Y = MathHelper.Lerp(1.0f, tint.Y, randBright);
                lights[i].colour.Z = MathHelper.Lerp(1.0f, tint.Z, randBright);
                // Doubling puts components in [0.5, 2]: a fully warm light becomes (2, 1, 0.5) and
                // randBright 0 gives white (2, 2, 2).
                lights[i].colour *= 2.0f;

                // random radius
                lights[i].radius = (float)random.NextDouble() * 0.1f + 0.3f;
            }

            // Zeroing lastTime means the first frame's elapsed comes from init, which sets it to
            // the start time.
            lastTime = 0;
            currentCamera = 1;
        }

        /// <summary>
        /// Activate the effect at specified time.
        /// </summary>
        /// <param name="time">Time (in ms)</param>
        public override void init(long time)
        {
            // remember to call base
            base.init(time);
            // Records the start time so the first render's elapsed time covers only time since
            // activation; each camera is started at the same time.
            lastTime = time;
            for (int i = 0; i < cameras.Length; i++)
                cameras[i].init(time);
        }

        /// <summary>
        /// Load the scene.
        /// </summary>
        public override void loadContent()
        {
            // Builds the physics world and all GPU resources; reset and render both rely on the
            // objects created here.
            base.loadContent();

            // COLLISION_RADIUS is passed first and LIGHT_COUNT second when the particle system is
            // created.
            particlePhysics = new ParticlePhysics(COLLISION_RADIUS, LIGHT_COUNT);
            particlePhysics.Elasticity = 0.5f;
            // Each plane pairs an axis direction with 1, the same distance as the shaft walls
            // built below at x = ±1 and z = ±1.
            particlePhysics.BoundingBox.Planes.Push(new Vector4[] { new Vector4(1.0f, 0.0f, 0.0f, 1.0f) });
            particlePhysics.BoundingBox.Planes.Push(new Vector4[] { new Vector4(-1.0f, 0.0f, 0.0f, 1.0f) });
            particlePhysics.BoundingBox.Planes.Push(new Vector4[] { new Vector4(0.0f, 0.0f, 1.0f, 1.0f) });
            particlePhysics.BoundingBox.Planes.Push(new Vector4[] { new Vector4(0.0f, 0.0f, -1.0f, 1.0f) });
            // Top -12 and bottom 12 with CROSS_POWER3 give three bands spread over the light fall
            // range; the spheres and bars drawn in drawWorld come from particlePhysics' lists.
            particlePhysics.BoundingBox.BBoxes.Push(AddCrosses(CROSS_POWER3, -LIGHT_FALL_HEIGHT, LIGHT_FALL_HEIGHT));
            particlePhysics.BoundingBox.ExpandBBox();

            // cache viewport dimensions
            int vpWidth = graphics.GraphicsDevice.Viewport.Width;
            // Targets match the viewport so each G-buffer texel lines up with one screen pixel;
            // position uses Single (one 32-bit float channel) and normal and colour use 8-bit
            // RGBA.
            int vpHeight = graphics.GraphicsDevice.Viewport.Height;

            // create our rendertargets
            rtPosition = new RenderTarget2D(graphics.GraphicsDevice, vpWidth, vpHeight, 1, SurfaceFormat.Single);
            rtNormal = new RenderTarget2D(graphics.GraphicsDevice, vpWidth, vpHeight, 1, SurfaceFormat.Color);
            rtColour = new RenderTarget2D(graphics.GraphicsDevice, vpWidth, vpHeight, 1, SurfaceFormat.Color);

            // load effects
            fxRenderData = content.Load<Effect>("Content/Effects/DeferData");
            fxRenderAmbient = content.Load<Effect>("Content/Effects/DeferAmbient");
            fxRenderLighting = content.Load<Effect>("Content/Effects/DeferLights");
            fxParticles = content.Load<Effect>("Content/Effects/Particle");

            // load textures
            texture = content.Load<Texture2D>("Content/Textures/storycrop1");
            texParticle = content.Load<Texture2D>("Content/Textures/particle");

            // for the scene
            texWalls = content.Load<Texture2D>("Content/Textures/deferredWalls");
            bumpWalls = content.Load<Texture2D>("Content/Textures/deferredWallsBump");

            // for the scene
            texCylinder = content.Load<Texture2D>("Content/Textures/deferredWalls");
            // Cylinders and spheres load the same asset names as the walls, so all three shape
            // kinds use one texture and bump map; the content manager returns the already loaded
            // asset for a repeated name.
            bumpCylinder = content.Load<Texture2D>("Content/Textures/deferredWallsBump");
            texSphere = content.Load<Texture2D>("Content/Textures/deferredWalls");
            bumpSphere = content.Load<Texture2D>("Content/Textures/deferredWallsBump");

            // sprite batch for rendering text, etc
            batch = new SpriteBatch(graphics.GraphicsDevice);

            // geometry arrays
            VertexPositionTBNTexture[] vertTmp = new VertexPositionTBNTexture[(SLICE_COUNT + 1) * (SECTOR_COUNT + 1)];
            // 768 indices, six per quad for 8 slices by 16 sectors; 153 vertices fit easily in
            // 16-bit indices.
            UInt16[] indTmp = new UInt16[SLICE_COUNT * 6 * SECTOR_COUNT];

            // generate sphere geometry
            for (int i = 0; i <= SLICE_COUNT; i++)
            {
                // Column 0 is a half circle in the XY plane from the south pole (i = 0, y = -1) to
                // the north pole (i = 8, y = 1); on a unit sphere the normal equals the position.
                vertTmp[i].Position = new Vector3((float)Math.Sin(Math.PI * i / SLICE_COUNT), -(float)Math.Cos(Math.PI * i / SLICE_COUNT), 0.0f);
                vertTmp[i].Normal = vertTmp[i].Position;
                vertTmp[i].Tangent = new Vector3(0.0f, 0.0f, -1.0f);
                vertTmp[i].Binormal = Vector3.Cross(vertTmp[i].Normal, vertTmp[i].Tangent);
                vertTmp[i].TextureCoordinate = new Vector2(0.0f, 1.0f - i / (float)SLICE_COUNT);

                // Column 16 copies column 0 with U = 1 so the seam has its own texture coordinate
                // and the texture does not wrap back from 1 to 0 across one quad.
                vertTmp[i + (SLICE_COUNT + 1) * SECTOR_COUNT] = vertTmp[i];
                vertTmp[i + (SLICE_COUNT + 1) * SECTOR_COUNT].TextureCoordinate.X = 1.0f;
            }
            // Columns 1 to 15 rotate column 0 about Y by 2πj/16; for j = 4 the angle is 90
            // degrees, so x becomes 0 and z becomes -r.
            for (int j = 1; j < SECTOR_COUNT; j++)
            {
                for (int i = 0; i <= SLICE_COUNT; i++)
                {
                    vertTmp[i + (SLICE_COUNT + 1) * j].Position = new Vector3(vertTmp[i].Position.X * (float)Math.Cos(Math.PI * 2.0 * j / SECTOR_COUNT),
                                                              vertTmp[i].Position.Y,
                                                              vertTmp[i].Position.X * -(float)Math.Sin(Math.PI * 2.0 * j / SECTOR_COUNT));
                    vertTmp[i + (SLICE_COUNT + 1) * j].Normal = vertTmp[i + (SLICE_COUNT + 1) * j].Position;
                    // The tangent is the direction of the rotation around Y at this column,
                    // matching (0, 0, -1) used for column 0.
                    vertTmp[i + (SLICE_COUNT + 1) * j].Tangent = new Vector3(-(float)Math.Sin(Math.PI * 2.0 * j / SECTOR_COUNT),
                                                             0.0f,
                                                             -(float)Math.Cos(Math.PI * 2.0 * j / SECTOR_COUNT));
                    vertTmp[i + (SLICE_COUNT + 1) * j].Binormal = Vector3.Cross(vertTmp[i + (SLICE_COUNT + 1) * j].Normal, vertTmp[i + (SLICE_COUNT + 1) * j].Tangent);
                    vertTmp[i + (SLICE_COUNT + 1) * j].TextureCoordinate = new Vector2(j / (float)SECTOR_COUNT, 1.0f - i / (float)SLICE_COUNT);
                }
            }
            int indCount = 0;
            // Each quad between slices i, i+1 and columns j, j+1 becomes two triangles sharing the
            // diagonal from (i+1, j+1) to (i, j).
            for (int j = 0; j < SECTOR_COUNT; j++)
            {
                for (int i = 0; i < SLICE_COUNT; i ++)
                {
                    indTmp[indCount++] = (UInt16)(i + j * (SLICE_COUNT + 1));
                    indTmp[indCount++] = (UInt16)((i + 1) + j * (SLICE_COUNT + 1));
                    indTmp[indCount++] = (UInt16)((i + 1) + (j + 1) * (SLICE_COUNT + 1));
                    indTmp[indCount++] = (UInt16)((i + 1) + (j + 1) * (SLICE_COUNT + 1));
                    indTmp[indCount++] = (UInt16)(i + (j + 1) * (SLICE_COUNT + 1));
                    indTmp[indCount++] = (UInt16)(i + j * (SLICE_COUNT + 1));
                }
            }

            // create vertex buffer
            vbSphere = new VertexBuffer(graphics.GraphicsDevice, vertTmp.Length * VertexPositionTBNTexture.SizeInBytes, ResourceUsage.WriteOnly);
            // WriteOnly buffers are filled once here and never read back.
            vbSphere.SetData<VertexPositionTBNTexture>(vertTmp);

            // create index buffer
            ibSphere = new IndexBuffer(graphics.GraphicsDevice, indTmp.Length * sizeof(UInt16), ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibSphere.SetData<UInt16>(indTmp);

            // generate shaft geometry
            vertTmp = new VertexPositionTBNTexture[16];
            // Four walls of four vertices and two triangles each: 16 vertices and 24 indices.
            indTmp = new UInt16[6 * 4];

            // The first wall is the z = -1 face, 2 wide and 128 tall, centred on the origin.
            vertTmp[0].Position = new Vector3(-1.0f, -SHAFT_HALF_LENGTH, -1.0f);
            vertTmp[1].Position = new Vector3(-1.0f, SHAFT_HALF_LENGTH, -1.0f);
            vertTmp[2].Position = new Vector3(1.0f, SHAFT_HALF_LENGTH, -1.0f);
            vertTmp[3].Position = new Vector3(1.0f, -SHAFT_HALF_LENGTH, -1.0f);
            // V runs 0 to 64 over the 128 unit height while U runs 0 to 1 over the 2 unit width,
            // so the texture repeats as square tiles; this relies on the Wrap addressing set in
            // render.
            vertTmp[0].TextureCoordinate = new Vector2(0.0f, SHAFT_HALF_LENGTH);
            vertTmp[1].TextureCoordinate = new Vector2(0.0f, 0.0f);
            vertTmp[2].TextureCoordinate = new Vector2(1.0f, 0.0f);
            vertTmp[3].TextureCoordinate = new Vector2(1.0f, SHAFT_HALF_LENGTH);
            for (int i = 0; i < 4; i++)
            {
                // Normal +Z points from the z = -1 wall into the shaft.
                vertTmp[i].Normal = Vector3.UnitZ;
                vertTmp[i].Tangent = Vector3.UnitX;
                vertTmp[i].Binormal = Vector3.UnitY;
            }

            // a suitable transformation
            Matrix trans = new Matrix(0.0f, 0.0f, 1.0f, 0.0f,
                                      0.0f, 1.0f, 0.0f, 0.0f,
                                      -1.0f, 0.0f, 0.0f, 0.0f,
                                      0.0f, 0.0f, 0.0f, 1.0f);

            // The matrix maps (x, y, z) to (-z, y, x), a quarter turn about Y, so each wall is the
            // previous one rotated. The z = -1 wall becomes the x = 1 wall with normal (-1, 0, 0),
            // again facing inward.
            for (int i = 1; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    Vector3.Transform(ref vertTmp[(i - 1) * 4 + j].Position, ref trans, out vertTmp[i * 4 + j].Position);
                    Vector3.Transform(ref vertTmp[(i - 1) * 4 + j].Normal, ref trans, out vertTmp[i * 4 + j].Normal);
                    Vector3.Transform(ref vertTmp[(i - 1) * 4 + j].Tangent, ref trans, out vertTmp[i * 4 + j].Tangent);
                    Vector3.Transform(ref vertTmp[(i - 1) * 4 + j].Binormal, ref trans, out vertTmp[i * 4 + j].Binormal);
                    vertTmp[i * 4 + j].TextureCoordinate = vertTmp[(i - 1) * 4 + j].TextureCoordinate;
                }
            }

            // there are always 4 planes
            indCount = 0;
            // Two triangles per wall, 0-1-2 and 2-3-0, matching the 4*4 vertices and 4*2
            // primitives drawn in drawWorld.
            for (int i = 0; i < 4; i++)
            {
                indTmp[indCount++] = (UInt16)(i * 4 + 0);
                indTmp[indCount++] = (UInt16)(i * 4 + 1);
                indTmp[indCount++] = (UInt16)(i * 4 + 2);
                indTmp[indCount++] = (UInt16)(i * 4 + 2);
                indTmp[indCount++] = (UInt16)(i * 4 + 3);
                indTmp[indCount++] = (UInt16)(i * 4 + 0);
            }

            // create vertex buffer
            vbWalls = new VertexBuffer(graphics.GraphicsDevice, vertTmp.Length * VertexPositionTBNTexture.SizeInBytes, ResourceUsage.WriteOnly);
            vbWalls.SetData<VertexPositionTBNTexture>(vertTmp);

            // create index buffer
            ibWalls = new IndexBuffer(graphics.GraphicsDevice, indTmp.Length * sizeof(UInt16), ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibWalls.SetData<UInt16>(indTmp);

            // generate cylinder geometry
            vertTmp = new VertexPositionTBNTexture[2 * (SECTOR_COUNT + 1)];
            // Unit cylinder around Y from y = 0 to 1: 17 rings of two vertices (bottom j = 0, top
            // j = 1), with ring 16 repeating ring 0 at U = 1 for the seam.
            indTmp = new UInt16[6 * SECTOR_COUNT];

            for (int i = 0; i <= SECTOR_COUNT; i++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    vertTmp[j + 2 * i].Position = new Vector3((float)Math.Cos(Math.PI * 2.0 * i / SECTOR_COUNT),
                                                              (float)j,
                                                              -(float)Math.Sin(Math.PI * 2.0 * i / SECTOR_COUNT));
                    vertTmp[j + 2 * i].Normal = new Vector3((float)Math.Cos(Math.PI * 2.0 * i / SECTOR_COUNT),
                                                            0.0f,
                                                            -(float)Math.Sin(Math.PI * 2.0 * i / SECTOR_COUNT));
                    vertTmp[j + 2 * i].Tangent = new Vector3(-(float)Math.Sin(Math.PI * 2.0 * i / SECTOR_COUNT),
                                                             0.0f,
                                                             (float)Math.Cos(Math.PI * 2.0 * i / SECTOR_COUNT));
                    vertTmp[j + 2 * i].Binormal = Vector3.Cross(vertTmp[j].Normal, vertTmp[j].Tangent);
                    // V is 1 at the bottom edge and 0 at the top, so the texture's top row lies
                    // along the top of the cylinder.
                    vertTmp[j + 2 * i].TextureCoordinate = new Vector2(i / (float)SECTOR_COUNT, 1.0f - j);
                }
            }

            indCount = 0;
            // Each side quad uses bottom and top of ring i and ring i+1, giving 32 triangles.
            for (int i = 0; i < SECTOR_COUNT; i++)
            {
                indTmp[indCount++] = (UInt16)(i * 2);
                indTmp[indCount++] = (UInt16)(1 + i * 2);
                indTmp[indCount++] = (UInt16)(1 + (i + 1) * 2);
                indTmp[indCount++] = (UInt16)(1 + (i + 1) * 2);
                indTmp[indCount++] = (UInt16)((i + 1) * 2);
                indTmp[indCount++] = (UInt16)(i * 2);
            }

            // create vertex buffer
            this.vbCylinder = new VertexBuffer(graphics.GraphicsDevice, vertTmp.Length * VertexPositionTBNTexture.SizeInBytes, ResourceUsage.WriteOnly);
            vbCylinder.SetData<VertexPositionTBNTexture>(vertTmp);

            // create index buffer
            this.ibCylinder = new IndexBuffer(graphics.GraphicsDevice, indTmp.Length * sizeof(UInt16), ResourceUsage.WriteOnly, IndexElementSize.SixteenBits);
            ibCylinder.SetData<UInt16>(indTmp);

            // vertex declaration (how to read data out of vertex buffer)
            declObjects = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionTBNTexture.VertexElements);
            // declObjects serves the sphere, wall and cylinder buffers; declParticles serves the
            // point-sprite array.
            declParticles = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionColor.VertexElements);
        }
        #endregion
        #region Rendering

        /// <summary>
        /// Draws walls, spheres and bars with whatever technique the effect has selected. render
        /// calls it once per G-buffer pass and once for ambient, so all four outputs see the same
        /// geometry. matWorldView and matWorldViewProj carry no world transform; per-object world
        /// matrices are prepended here.
        /// </summary>
        private void drawWorld(Effect effect, Matrix matWorldView, Matrix matWorldViewProj)
        {
            graphics.GraphicsDevice.VertexDeclaration = declObjects;

            // start effect
            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();

                // plane
                effect.Parameters["matWorldViewProjection"].SetValue(matWorldViewProj);
                effect.Parameters["matWorldView"].SetValue(matWorldView);
                effect.Parameters["base_Tex"].SetValue(texWalls);
                effect.Parameters["bump_Tex"].SetValue(bumpWalls);
                // CommitChanges pushes parameters set inside a pass to the device; without it the
                // draw would use the previous values.
                effect.CommitChanges();

                // draw scene
                graphics.GraphicsDevice.Vertices[0].SetSource(vbWalls, 0, VertexPositionTBNTexture.SizeInBytes);
                graphics.GraphicsDevice.Indices = ibWalls;
                // 16 vertices and 8 triangles: the four shaft walls from loadContent.
                graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4 * 4, 0, 4 * 2);

                // spheres
                effect.Parameters["base_Tex"].SetValue(texSphere);
                effect.Parameters["bump_Tex"].SetValue(bumpSphere);

                // Spheres come from particlePhysics, so the drawn spheres are the same ones the
                // lights collide with.
                Vector<Vector4> list = particlePhysics.Spheres;
                for (int i = 0; i < list.Size; i++)
                {
                    // each sphere requires transformation matrices to be set
                    Matrix sphereWorld = Matrix.CreateScale(list[i].W) * Matrix.CreateTranslation(list[i].X, list[i].Y, list[i].Z);
                    // With XNA's row vectors, scale by W then translate, then view and projection,
                    // so the unit sphere mesh takes the collision sphere's radius and centre.
                    effect.Parameters["matWorldViewProjection"].SetValue(sphereWorld * matWorldViewProj);
                    effect.Parameters["matWorldView"].SetValue(sphereWorld * matWorldView);
                    effect.CommitChanges();

                    // draw sphere
                    graphics.GraphicsDevice.Vertices[0].SetSource(vbSphere, 0, VertexPositionTBNTexture.SizeInBytes);
                    graphics.GraphicsDevice.Indices = ibSphere;
                    // Counts match the sphere buffers: 153 vertices and 256 triangles.
                    graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (SLICE_COUNT + 1) * (SECTOR_COUNT + 1), 0, SLICE_COUNT * SECTOR_COUNT * 2);
                }

                // cylinders
                effect.Parameters["base_Tex"].SetValue(texCylinder);
                effect.Parameters["bump_Tex"].SetValue(bumpCylinder);

                Vector<ParticlePhysics.Cylinder> listCyl = particlePhysics.Cylinders;
                for (int i = 0; i < listCyl.Size; i++)
                {
                    // each cylinder requires transformation matrices to be set
                    Vector3 delta = listCyl[i].EndPoint - listCyl[i].StartPoint;
                    // up is UnitY with its component along delta removed, so it is perpendicular
                    // to the bar, then scaled to the radius. The bar must not be vertical or up
                    // has zero length; every bar AddCrosses builds is horizontal, so delta.Y is 0
                    // and up is simply UnitY.
                    Vector3 deltaNormalised = delta;
                    deltaNormalised.Normalize();
                    Vector3 up = Vector3.UnitY - delta.Y / Vector3.Dot(delta, delta) * delta;
                    up.Normalize();
                    up *= listCyl[i].Radius;
                    // xcross is perpendicular to both and has length Radius. For the bar from
                    // (1,y,-1) to (-1,y,1) it is about (-0.0707, 0, -0.0707), while up is (0, 0.1,
                    // 0).
                    Vector3 xcross = Vector3.Cross(deltaNormalised, up);

                    Vector3 start = listCyl[i].StartPoint;
                    // The rows map the unit cylinder: X goes to xcross, Y to the full segment, Z
                    // to up, and the origin to the start point.
                    Matrix world = new Matrix(xcross.X, xcross.Y, xcross.Z, 0.0f,
                                              delta.X, delta.Y, delta.Z, 0.0f,
                                              up.X, up.Y, up.Z, 0.0f,
                                              start.X, start.Y, start.Z, 1.0f);
                    effect.Parameters["matWorldViewProjection"].SetValue(world * matWorldViewProj);
                    effect.Parameters["matWorldView"].SetValue(world * matWorldView);
                    effect.CommitChanges();

                    // draw cylinder
                    graphics.GraphicsDevice.Vertices[0].SetSource(vbCylinder, 0, VertexPositionTBNTexture.SizeInBytes);
                    graphics.GraphicsDevice.Indices = ibCylinder;
                    // 34 vertices and 32 triangles, the cylinder buffers from loadContent.
                    graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 2 * (SECTOR_COUNT + 1), 0, 2 * SECTOR_COUNT);
                }

                pass.End();
            }
            effect.End();
        }
        
        /// <summary>
        /// Draws one sphere per light with the lighting effect reading the three G-buffer textures,
        /// then draws all lights as point sprites. It must run after the three data passes and
        /// their resolves in render, because it samples those targets.
        /// </summary>
        private void drawLights(Matrix matView, Matrix matViewProj)
        {
            graphics.GraphicsDevice.VertexDeclaration = declObjects;
            // pretty sure we're using this geometry
            graphics.GraphicsDevice.Vertices[0].SetSource(vbSphere, 0, VertexPositionTBNTexture.SizeInBytes);
            graphics.GraphicsDevice.Indices = ibSphere;

            // cache viewport dimensions
            int vpWidth = graphics.GraphicsDevice.Viewport.Width;
            int vpHeight = graphics.GraphicsDevice.Viewport.Height;

            // textures
            fxRenderLighting.Parameters["position_Tex"].SetValue(rtPosition.GetTexture());
            // The three textures are the targets resolved in render; they are valid only after
            // their ResolveRenderTarget calls.
            fxRenderLighting.Parameters["normal_Tex"].SetValue(rtNormal.GetTexture());
            fxRenderLighting.Parameters["colour_Tex"].SetValue(rtColour.GetTexture());

            // matrices
            fxRenderLighting.Parameters["matViewProjection"].SetValue(matViewProj);
            // The viewport size is passed with the matrices; the sphere buffers bound above stay
            // set for every light in the loop.
            fxRenderLighting.Parameters["matView"].SetValue(matView);

            // other params
            fxRenderLighting.Parameters["fViewportDimensions"].SetValue(new Vector2(vpWidth, vpHeight));

            // Particle i drives light i; the point-sprite array is filled inside this loop, so the
            // sprite draw below depends on this pass running first.
            Particle[] parts = particlePhysics.getParticles();

            fxRenderLighting.Begin();
            foreach (EffectPass pass in fxRenderLighting.CurrentTechnique.Passes)
            {
                pass.Begin();

                // pass-specific params
                for (int i = 0; i < lights.Length; i ++)
                {
                    particles[i].Position = parts[i].Position;
                    float brightness = 1.0f;
                    // Brightness is 1 for |y| ≤ 6 and falls linearly to 0 at ±12; y = 9 gives (12
                    // - 9) * 2 / 12 = 0.5, so lights fade in at the top and out at the bottom.
                    if (particles[i].Position.Y > 0.5f * LIGHT_FALL_HEIGHT)
                        brightness = (LIGHT_FALL_HEIGHT - particles[i].Position.Y) * 2.0f / LIGHT_FALL_HEIGHT;
                    else if (particles[i].Position.Y < -0.5f * LIGHT_FALL_HEIGHT)
                        brightness = (LIGHT_FALL_HEIGHT + particles[i].Position.Y) * 2.0f / LIGHT_FALL_HEIGHT;
                    // The packed Color saturates components above 1, while the shader below
                    // receives the unclamped colour, up to 2.
                    particles[i].Color = new Color(lights[i].colour * brightness);

                    // light source
                    fxRenderLighting.Parameters["fLightPosition"].SetValue(parts[i].Position);
                    // Position, faded colour and radius are set per draw, so each sphere draw
                    // lights the scene with one light.
                    fxRenderLighting.Parameters["fLightColour"].SetValue(lights[i].colour * brightness);
                    fxRenderLighting.Parameters["fRadius"].SetValue(lights[i].radius);

                    fxRenderLighting.CommitChanges();

                    // Same counts as the sphere draws in drawWorld, 153 vertices and 256
                    // triangles.
                    graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (SLICE_COUNT + 1) * (SECTOR_COUNT + 1), 0, SLICE_COUNT * SECTOR_COUNT * 2);
                }

                pass.End();
            }
            fxRenderLighting.End();

            // Switches from the TBN vertex format to VertexPositionColor for the user-memory
            // sprite draw.
            graphics.GraphicsDevice.VertexDeclaration = declParticles;

            // particles
            fxParticles.Parameters["matViewProjection"].SetValue(matViewProj);
            fxParticles.Parameters["particle_Tex"].SetValue(texParticle);
            fxParticles.Parameters["fParticleSize"].SetValue(16.0f);

            // Point sprites are switched on only around this draw and off again after, so later
            // draws are unaffected.
            graphics.GraphicsDevice.RenderState.PointSpriteEnable = true;
            fxParticles.Begin();
            foreach (EffectPass pass in fxParticles.CurrentTechnique.Passes)
            {
                pass.Begin();

                // Draws all LIGHT_COUNT points from the array filled in the lighting loop above.
                graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.PointList, particles, 0, LIGHT_COUNT);

                pass.End();
            }
            fxParticles.End();
            graphics.GraphicsDevice.RenderState.PointSpriteEnable = false;
        }

        /// <summary>
        /// main render loop
        /// </summary>
        public override void render(long time)
        {
            // Inactive frames return before lastTime is updated, so elapsed on the next active
            // frame includes the whole gap unless init resets lastTime.
            if (!isActive) return;

            base.render(time);

            // calculate time (seconds)
            float elapsed = (time - lastTime) * 0.001f;
            // time is in ms; a 16 ms step gives elapsed = 0.016 s.
            lastTime = time;

            // tell the particle system to update itself
            // (but not check collisions yet)
            particlePhysics.ApplyVelocity(elapsed);

            // handle physics when offscreen
            Particle[] parts = particlePhysics.getParticles();
            // ApplyVelocity has already moved the particles. Anything below -12 restarts at +12
            // with a new random x and z and no velocity. Then gravity of 1 unit/s² and exponential
            // drag, a factor of exp(-0.008) ≈ 0.992 for 16 ms, adjust velocity for the next frame
            // before collisions are applied.
            for (int i = 0; i < parts.Length; i ++)
            {
                if (parts[i].Position.Y < -LIGHT_FALL_HEIGHT)
                {
                    parts[i].Position.Y = LIGHT_FALL_HEIGHT;
                    parts[i].Position.X = ((float)random.NextDouble() - 0.5f) * 2.0f;
                    parts[i].Position.Z = ((float)random.NextDouble() - 0.5f) * 2.0f;
                    parts[i].Velocity = Vector3.Zero;
                }

                // gravity
                parts[i].Velocity -= 1.0f * Vector3.UnitY * elapsed;

                // drag
                parts[i].Velocity *= (float)Math.Exp(-elapsed * 0.5);
            }

            // now check collisions
            particlePhysics.ApplyCollisions();

            // reset render states
            this.graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // Blending and alpha testing are turned off so the G-buffer passes write plain values.
            this.graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

            // now set up matrices
            Matrix matView = this.cameras[currentCamera].getMatrix(time); // capture time
            // Field of view 1.2 radians; the near plane at COLLISION_RADIUS and the far plane at
            // 128, the full shaft length.
            Matrix matProj = Matrix.CreatePerspectiveFieldOfView(1.2f, (float)this.graphics.GraphicsDevice.Viewport.Width / (float)this.graphics.GraphicsDevice.Viewport.Height, COLLISION_RADIUS, 2.0f * SHAFT_HALF_LENGTH);

            // Wrap addressing on the first eight samplers is what lets the wall V range of 0 to 64
            // repeat the texture.
            for (int i = 0; i < 8; i ++)
            {
                graphics.GraphicsDevice.SamplerStates[i].AddressU = TextureAddressMode.Wrap;
                graphics.GraphicsDevice.SamplerStates[i].AddressV = TextureAddressMode.Wrap;
                graphics.GraphicsDevice.SamplerStates[i].AddressW = TextureAddressMode.Wrap;
            }

            // render position to colour target
            graphics.GraphicsDevice.SetRenderTarget(0, rtPosition);
            graphics.GraphicsDevice.Clear(Color.Black);
            // Each data pass clears its target to black, picks a technique of the same effect and
            // draws the same world. ResolveRenderTarget then makes the result readable as a
            // texture in drawLights.
            fxRenderData.CurrentTechnique = fxRenderData.Techniques["RenderPosition"];
            drawWorld(fxRenderData, matView, matView * matProj);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // render normals to colour target
            graphics.GraphicsDevice.SetRenderTarget(0, rtNormal);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxRenderData.CurrentTechnique = fxRenderData.Techniques["RenderBump"];
            drawWorld(fxRenderData, matView, matView * matProj);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // render colours to colour target
            graphics.GraphicsDevice.SetRenderTarget(0, rtColour);
            graphics.GraphicsDevice.Clear(Color.Black);
            fxRenderData.CurrentTechnique = fxRenderData.Techniques["RenderColour"];
            drawWorld(fxRenderData, matView, matView * matProj);
            graphics.GraphicsDevice.ResolveRenderTarget(0);

            // use lighting to draw to back buffer
            graphics.GraphicsDevice.SetRenderTarget(0, null);
            // Final image: with the back buffer bound again, ambient light is drawn over the whole
            // world first, then the per-light spheres and sprites.
            graphics.GraphicsDevice.Clear(Color.Black);
            drawWorld(fxRenderAmbient, matView, matView * matProj);
            drawLights(matView, matView * matProj);

            // reset render states
            this.graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // Restores blending off and ordinary depth testing and writing for whatever draws
            // after this effect.
            this.graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;
            this.graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            this.graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
            this.graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        }
        #endregion

        /// <summary>
        /// Only SelectCamera is handled here; other events are left to the base class.
        /// </summary>
        public override void handleEvent(DemoEvent ev)
        {
            // remember to call the base first!
            base.handleEvent(ev);
            switch (ev.type)
            {
                case eType.SelectCamera:
                    // par1 is rounded to the nearest whole number by adding 0.5 and truncating
                    // (0.6 gives 1). Only 0 and 1 index the two cameras, and render uses this
                    // value without a range check.
                    currentCamera = (int)(ev.par1 + 0.5f);
                    break;
            }
        }

        #region Private Structs
        /// <summary>
        /// Structure representing light data.
        /// </summary>
        public struct LightData
        {
            /// <summary>
            /// Colour components lie in [0.5, 2] and radius in [0.3, 0.4), as set in reset;
            /// drawLights scales colour by the height fade before use.
            /// </summary>
            public Vector3 colour;
            public float radius;
        }
        #endregion
    }
}
