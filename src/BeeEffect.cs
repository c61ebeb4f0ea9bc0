/*
 * Renders a block terrain, glowing blocks and a swarm of animated bees. loadContent builds a 150
 * by 150 grid of unit columns with random heights into one vertex and index buffer. It also copies
 * the exposed faces of randomly chosen inner columns into separate buffers for the light cubes,
 * and loads the skinned bee model, 37 spline flight paths and two cameras. init must run after
 * loadContent, because it takes the first camera from the list built there. Each render call draws
 * a full-screen skybox quad, the terrain, the light cubes tinted by their fading luminance, and
 * then each visible bee along its path, advancing the shared path positions and animation by the
 * time since the previous frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using SkinnedModel;

namespace Demo
{
	class BeeEffect : DemoEffect
	{
		#region Ground Plane
		/// <summary>
		/// Cells along each side of the terrain; cell (j, i) spans x from j-75 to j-74 and z from
		/// i-75 to i-74, so the grid covers -75 to 75 on both axes.
		/// </summary>
		private const int GRID_SIZE = 150;

		private Random random;

		/// <summary>
		/// Terrain geometry: each cell owns 12 consecutive vertices (top, +X side and +Z side
		/// quads) in row-major order with x varying fastest, and the light-cube code relies on that
		/// layout.
		/// </summary>
		private VertexBuffer vbCubes;
		private int cubesVertexCount;
		private IndexBuffer ibCubes;
		private int cubesIndexCount;
		/// <summary>
		/// Index pairs for face edges: four for each top, two for each +X side and one for each +Z
		/// side.
		/// </summary>
		private IndexBuffer ibCubesWire;
		private int cubesWireIndexCount;
		private VertexDeclaration declCubes;
		private Effect fxCubes;

		#endregion

		#region Cubes
		/// <summary>
		/// Light cubes come only from cells 50 to 99 on each axis, the middle third of the grid, so
		/// their -X and -Z neighbours always exist.
		/// </summary>
		private const int INNER_GRID_SIZE = 50;
		/// <summary>
		/// Each inner cell becomes a light cube with probability 1 in 5, so about 500 of the 2500
		/// inner cells, matching the capacity given in the constructor.
		/// </summary>
		private const int LIGHT_CUBE_INV_PROB = 5;

		/// <summary>
		/// One glowing column: its own copies of the terrain faces that stand above its neighbours,
		/// plus a fade that ramps luminance up over SWITCH_ON_TIME and down over SWITCH_OFF_TIME,
		/// in the time units render receives (milliseconds, since render divides by 1000 to get
		/// seconds).
		/// </summary>
		class CubeData
		{
			public const long SWITCH_ON_TIME = 4000;
			public const long SWITCH_OFF_TIME = 1000;
			
			public bool IsOn;
			/// <summary>
			/// Start of the current fade; Switch may move it into the past so a new fade resumes
			/// from the current brightness.
			/// </summary>
			public long SwitchTime;
			public float Height;
			public int I;
			public int J;
			public VertexBuffer vbCube;
			public IndexBuffer ibCube;
			public int VertexCount;
			public int IndexCount;

			/// <summary>
			/// Changes state while keeping luminance continuous: if the opposite fade is still
			/// running, SwitchTime is back-dated so the new fade starts at the current brightness.
			/// Example: switching off 1000 after switching on gives luminance 0.25; SwitchTime
			/// becomes time - 750, and 1 - 750/1000 is again 0.25. Requesting the current state
			/// changes nothing.
			/// </summary>
			public void Switch(long time, bool on)
			{
				if (IsOn == on) return;
				IsOn = on;
				long t = time - SwitchTime;
				if (on)
				{
					// Example: turned off 250 ago, luminance is 0.75; back-dating by (1000 - 250)
					// * 4000 / 1000 = 3000 gives 3000 / 4000 = 0.75 on the rising ramp.
					if (t < SWITCH_OFF_TIME)
						SwitchTime = time - (SWITCH_OFF_TIME - t) * SWITCH_ON_TIME / SWITCH_OFF_TIME;
					else
						SwitchTime = time;
				}
				else
				{
					if (t < SWITCH_ON_TIME)
						SwitchTime = time - (SWITCH_ON_TIME - t) * SWITCH_OFF_TIME / SWITCH_ON_TIME;
					else
						SwitchTime = time;
				}
			}

			/// <summary>
			/// Linear ramp from 0 to 1 over 4000 while on and from 1 to 0 over 1000 while off, held
			/// at the end value once the fade has finished.
			/// </summary>
			public float GetLuminance(long time)
			{
				long t = time - SwitchTime;
				if (IsOn)
				{
					if (t > SWITCH_ON_TIME)
						return 1;
					else
						return (float)t / SWITCH_ON_TIME;
				}
				else
				{
					if (t > SWITCH_OFF_TIME)
						return 0;
					else
						return 1 - (float)t / SWITCH_OFF_TIME;
				}
			}
		}

		/// <summary>
		/// reset and render both walk this list, and render also switches one random entry each
		/// frame.
		/// </summary>
		Vector<CubeData> lightCubes;
		#endregion

		#region Skybox and Reflection
		/// <summary>
		/// Normal map for terrain and light cubes; the sampler wraps, so side faces whose texture
		/// coordinates span the height difference tile it once per unit of height.
		/// </summary>
		Texture2D bumpCubes;
		private const float NEAR_Z = 0.01f;
		private const float FAR_Z = 1000.0f;

		TextureCube texReflection;
		#endregion

		#region Bee Animation
		Model model;
		AnimationPlayer animationPlayer;

		/// <summary>
		/// Time of the previous render (or of init), used to measure each frame's elapsed time for
		/// the animation and path positions.
		/// </summary>
		private long lastTime;

		public enum BeeState
		{
			Flocking,
			Landing,
			Resting
		}

		private Vector3 beePos;
		private Vector3 beeTarget;
		private long landTime;

		/// <summary>
		/// One path per bee, with a matching entry in beePositions holding the bee's current
		/// parameter along it; render advances it each frame and wraps it back once it passes 1.
		/// </summary>
		List<Spline> beePaths;
		List<float> beePositions;
		#endregion

		#region Cameras
		/// <summary>
		/// cams[0] orbits the terrain centre and cams[1] follows path 4; render recomputes both
		/// each frame but takes the view from currentCam.
		/// </summary>
		List<Camera> cams;
		private Camera currentCam;
		#endregion

		#region Environment
		Effect fxSkybox;
		TextureCube texEnvironment;
		/// <summary>
		/// Full-screen quad used to draw the skybox.
		/// </summary>
		VertexBuffer vbQuad;
		VertexDeclaration declQuad;
		#endregion


		public BeeEffect(Game game, GraphicsDeviceManager graphics)
			: base(game, graphics)
		{
			random = new Random();
			lightCubes = new Vector<CubeData>(500);
		}

        public override void init(long time)
        {
            base.init(time);
            // The first frame's elapsed time is measured from here.
            lastTime = time;
            landTime = time;

            beePos = new Vector3(0, 10, 0);
			beeTarget = new Vector3(0, 10, -1);

            currentCam = cams[0];
        }

        public override void loadContent()
		{
			base.loadContent();
			bumpCubes = content.Load<Texture2D>("Content/Textures/CubeNormals");
			texReflection = content.Load<TextureCube>("Content/Textures/skybox");

			// Height Map

			float[,] height = new float[GRID_SIZE+1, GRID_SIZE+1];
			// Heights are 0.3 / (r + 0.1) for r in [0, 1), so between about 0.27 and 3: r = 0
			// gives 3 and r = 0.5 gives 0.5, and 80% of columns are below 1. Only indices 0 to 149
			// are filled; the extra row and column at 150 stay 0 and act as the neighbour of the
			// last cells.
			for (int i = 0; i < GRID_SIZE; i++)
				for (int j = 0; j < GRID_SIZE; j++)
                    height[i, j] = 0.3f/((float)random.NextDouble() + 0.1f);
	
			// Capacity of 90000 quads: the 22500 cells need 67500 quads of 4 vertices, and at most
			// 24 indices each (18 for three quads plus 6 more for inner cells), exactly 540000 = 6
			// * 90000.
			int tris = 90000;
			int id, ib, iw;
			id = 0; ib = 0;
			iw = 0;
			VertexPositionTBNTexture[] vpbn = new VertexPositionTBNTexture[4 * tris];
			uint[] indices = new uint[6 * tris];
			uint[] wireIndices = new uint[6 * tris];

			id = 0;

            // Each cell is built as three quads in fixed order: the top at the column height, the
            // side on the +X edge spanning this column's and the +X neighbour's height, and the
            // side on the +Z edge spanning this column's and the +Z neighbour's. Cell (j, i)
            // therefore starts at vertex 12 * (j + i * GRID_SIZE).
            for (int i = 0; i < GRID_SIZE; i++ )
			{
				float z = i-75;
				for (int j = 0; j < GRID_SIZE; j++)
				{
					float x = j-75;
					
					vpbn[id + 0].Position = new Vector3(x, height[j, i], z + 1);
					vpbn[id + 0].TextureCoordinate = new Vector2(0, 1);
					vpbn[id + 1].Position = new Vector3(x, height[j, i], z);
					vpbn[id + 1].TextureCoordinate = new Vector2(0, 0);
					vpbn[id + 2].Position = new Vector3(x + 1, height[j, i], z);
					vpbn[id + 2].TextureCoordinate = new Vector2(1, 0);
					vpbn[id + 3].Position = new Vector3(x + 1, height[j, i], z + 1);
					vpbn[id + 3].TextureCoordinate = new Vector2(1, 1);
					for (int k = 0; k < 4; k++)
					{
						vpbn[id + k].Normal = Vector3.UnitY;
						vpbn[id + k].Tangent = Vector3.UnitX;
						vpbn[id + k].Binormal = -Vector3.UnitZ;
					}

					indices[ib++] = (uint)id; indices[ib++] = (uint)(id + 1); indices[ib++] = (uint)(id + 2);
					indices[ib++] = (uint)(id + 2); indices[ib++] = (uint)(id + 3); indices[ib++] = (uint)(id);
					wireIndices[iw++] = (uint)id; wireIndices[iw++] = (uint)(id + 1);
					wireIndices[iw++] = (uint)(id + 1); wireIndices[iw++] = (uint)(id + 2);
					wireIndices[iw++] = (uint)(id + 2); wireIndices[iw++] = (uint)(id + 3);
					wireIndices[iw++] = (uint)(id + 3); wireIndices[iw++] = (uint)(id);
					
					id += 4;

					// The +X side is a vertical quad at x+1 from height[j, i] to height[j+1, i];
					// when both heights are equal it has no area.
					vpbn[id + 0].Position = new Vector3(x + 1, height[j, i], z + 1);
					vpbn[id + 1].Position = new Vector3(x + 1, height[j, i], z);
					vpbn[id + 2].Position = new Vector3(x + 1, height[j + 1, i], z);
					vpbn[id + 3].Position = new Vector3(x + 1, height[j + 1, i], z + 1);

					// The face points toward the lower column: +X when this column is taller, -X
					// when the neighbour is. U spans the height difference, so the wrapped texture
					// repeats once per unit of height; for heights 2.5 and 0.5 it runs from 0 to
					// 2. In the else branch the difference is zero or negative, so U runs from
					// that value up to 0.
					if(height[j, i] > height[j + 1, i])
					{

						vpbn[id + 0].TextureCoordinate = new Vector2(0, 1);
						vpbn[id + 1].TextureCoordinate = new Vector2(0, 0);
						vpbn[id + 2].TextureCoordinate = new Vector2(height[j, i] - height[j + 1, i], 0);
						vpbn[id + 3].TextureCoordinate = new Vector2(height[j, i] - height[j + 1, i], 1);
						for (int k = 0; k < 4; k++)
						{
							vpbn[id + k].Normal = Vector3.UnitX;
							vpbn[id + k].Tangent = -Vector3.UnitY;
							vpbn[id + k].Binormal = -Vector3.UnitZ;
						}
					}
					else
					{
						vpbn[id + 0].TextureCoordinate = new Vector2(height[j, i] - height[j + 1, i], 1);
						vpbn[id + 1].TextureCoordinate = new Vector2(height[j, i] - height[j + 1, i], 0);
						vpbn[id + 2].TextureCoordinate = new Vector2(0, 0);
						vpbn[id + 3].TextureCoordinate = new Vector2(0, 1);
						for (int k = 0; k < 4; k++)
						{
							vpbn[id + k].Normal = -Vector3.UnitX;
							vpbn[id + k].Tangent = Vector3.UnitY;
							vpbn[id + k].Binormal = -Vector3.UnitZ;
						}
					}
					indices[ib++] = (uint)id; indices[ib++] = (uint)(id + 1); indices[ib++] = (uint)(id + 2);
					indices[ib++] = (uint)(id + 2); indices[ib++] = (uint)(id + 3); indices[ib++] = (uint)(id);
					// Only the two vertical edges of this side are added; its top edge lies on an
					// edge of this cell's top quad.
					wireIndices[iw++] = (uint)(id + 1); wireIndices[iw++] = (uint)(id + 2);
					wireIndices[iw++] = (uint)(id + 3); wireIndices[iw++] = (uint)(id);

					id += 4;

					// The +Z side mirrors the +X side on the z+1 edge, using the +Z neighbour
					// height[j, i+1], with V spanning the height difference.
					vpbn[id + 0].Position = new Vector3(x, height[j, i + 1], z + 1);
					vpbn[id + 1].Position = new Vector3(x, height[j, i], z + 1);
					vpbn[id + 2].Position = new Vector3(x + 1, height[j, i], z + 1);
					vpbn[id + 3].Position = new Vector3(x + 1, height[j, i + 1], z + 1);
					
					if(height[j, i] > height[j, i + 1])
					{
						vpbn[id + 0].TextureCoordinate = new Vector2(0, height[j, i] - height[j, i + 1]);
						vpbn[id + 1].TextureCoordinate = new Vector2(0, 0);
						vpbn[id + 2].TextureCoordinate = new Vector2(1, 0);
						vpbn[id + 3].TextureCoordinate = new Vector2(1, height[j, i] - height[j, i + 1]);
						for (int k = 0; k < 4; k++)
						{
							vpbn[id + k].Normal = Vector3.UnitZ;
							vpbn[id + k].Tangent = Vector3.UnitX;
							vpbn[id + k].Binormal = Vector3.UnitY;
						}
					}
					else
					{
						vpbn[id + 0].TextureCoordinate = new Vector2(0, 0);
						vpbn[id + 1].TextureCoordinate = new Vector2(0, height[j, i] - height[j, i + 1]);
						vpbn[id + 2].TextureCoordinate = new Vector2(1, height[j, i] - height[j, i + 1]);
						vpbn[id + 3].TextureCoordinate = new Vector2(1, 0);
						for (int k = 0; k < 4; k++)
						{
							vpbn[id + k].Normal = -Vector3.UnitZ;
							vpbn[id + k].Tangent = Vector3.UnitX;
							vpbn[id + k].Binormal = -Vector3.UnitY;
						}
					}
					indices[ib++] = (uint)id; indices[ib++] = (uint)(id + 1); indices[ib++] = (uint)(id + 2);
					indices[ib++] = (uint)(id + 2); indices[ib++] = (uint)(id + 3); indices[ib++] = (uint)(id);
					// Only the vertical edge at x is added; the one at x+1 is the same edge the
					// next cell in the row adds for its own +Z side.
					wireIndices[iw++] = (uint)id; wireIndices[iw++] = (uint)(id + 1);
					id += 4;

					if(i < GRID_SIZE - 1 && j < GRID_SIZE - 1)
					{
						indices[ib++] = (uint)(id - 1); indices[ib++] = (uint)(id - 2); indices[ib++] = (uint)(id - 5);
						indices[ib++] = (uint)(id - 5); indices[ib++] = (uint)(id + 8); indices[ib++] = (uint)(id - 1);
					}
					
				}
			}
			

			// Buffers are sized from the counts actually written, not from the 90000-quad
			// capacity; indices are 32-bit because the 270000 vertices exceed the 16-bit range.
			vbCubes = new VertexBuffer(graphics.GraphicsDevice, id * VertexPositionTBNTexture.SizeInBytes, ResourceUsage.WriteOnly);
			vbCubes.SetData<VertexPositionTBNTexture>(vpbn, 0, id, SetDataOptions.None);
			cubesVertexCount = id;
			ibCubes = new IndexBuffer(graphics.GraphicsDevice, 4 * ib, ResourceUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
			ibCubes.SetData<uint>(indices, 0, ib, SetDataOptions.None);
			cubesIndexCount = ib;
			ibCubesWire = new IndexBuffer(graphics.GraphicsDevice, 4 * iw, ResourceUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
			ibCubesWire.SetData<uint>(wireIndices, 0, iw, SetDataOptions.None);
			cubesWireIndexCount = iw;
			declCubes = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionTBNTexture.VertexElements);

			fxCubes = content.Load<Effect>("Content/Effects/Cubes");

			// Cubes
			VertexPositionTBNTexture[] vpbn2 = new VertexPositionTBNTexture[20];
			// Scratch arrays reused for each light cube: at most five quads (top plus four sides),
			// so 20 vertices and 30 indices.
			uint[] indices2 = new uint[30];
			for (int i = 0; i < INNER_GRID_SIZE; i++)
				for (int j = 0; j < INNER_GRID_SIZE; j++)
				{
					if (random.Next(LIGHT_CUBE_INV_PROB) == 0)
					{ 
						CubeData cube = new CubeData();
					
						cube.Height = height[j + INNER_GRID_SIZE, i + INNER_GRID_SIZE];
						cube.IsOn = (random.Next(2) == 0);
						cube.I = j + INNER_GRID_SIZE;
						cube.J = i + INNER_GRID_SIZE;

						int vertexCount = 0;
						int indexCount = 0;

						int start = 12 * (cube.I + cube.J * GRID_SIZE);
						for (int k = 0; k < 4; k++)
						{
							vpbn2[vertexCount++] = vpbn[start + k];
						}
				
						// A side is copied only where this column is taller than that neighbour,
						// so the cube gets only faces that stand above the surrounding terrain;
						// the +X and +Z sides are this cell's own quads at start+4 and start+8.
						if (height[cube.I, cube.J] > height[cube.I + 1, cube.J])
						{
							for (int k = 0; k < 4; k++)
							{
								vpbn2[vertexCount++] = vpbn[start + 4 + k];
							}
						}
						
						if (height[cube.I, cube.J] > height[cube.I, cube.J + 1])
						{
							for (int k = 0; k < 4; k++)
							{
								vpbn2[vertexCount++] = vpbn[start + 8 + k];
							}
						}
						
						// The -X side is the previous cell's +X quad (its start+4, here start-8),
						// and the -Z side is the previous row's +Z quad; because that neighbour is
						// lower, those quads were built facing away from this column.
						if (height[cube.I, cube.J] > height[cube.I - 1, cube.J])
						{
							for (int k = 0; k < 4; k++)
							{
								vpbn2[vertexCount++] = vpbn[start - 8 + k];
							}
						}
						
						if (height[cube.I, cube.J] > height[cube.I, cube.J - 1])
						{
							for (int k = 0; k < 4; k++)
							{
								vpbn2[vertexCount++] = vpbn[start - (GRID_SIZE * 12) + 8 + k];
							}
						}

						// Every copied face is a quad, so each group of four vertices gets the
						// same two triangles as the terrain.
						for (int k = 0; k < vertexCount / 4; k++)
						{
							indices2[indexCount++] = (uint)(k * 4); indices2[indexCount++] = (uint)(k * 4 + 1); indices2[indexCount++] = (uint)(k * 4 + 2);
							indices2[indexCount++] = (uint)(k * 4 + 2); indices2[indexCount++] = (uint)(k * 4 + 3); indices2[indexCount++] = (uint)(k * 4);
						}

						cube.vbCube = new VertexBuffer(graphics.GraphicsDevice, vertexCount * VertexPositionTBNTexture.SizeInBytes, ResourceUsage.WriteOnly);
						cube.vbCube.SetData<VertexPositionTBNTexture>(vpbn2, 0, vertexCount, SetDataOptions.None);
						cube.VertexCount = vertexCount;

						cube.ibCube = new IndexBuffer(graphics.GraphicsDevice, indexCount * 4, ResourceUsage.WriteOnly, IndexElementSize.ThirtyTwoBits);
						cube.ibCube.SetData<uint>(indices2, 0, indexCount, SetDataOptions.None);
						cube.IndexCount = indexCount;

						lightCubes.Push(ref cube);
						
					}

					
				}

			// Bee
			beeLoadContent();

			// Skybox
			fxSkybox = content.Load<Effect>("Content/Effects/Skybox");
			texEnvironment = content.Load<TextureCube>("Content/Textures/skybox");
			fxSkybox.Parameters["fNearClipPlane"].SetValue(NEAR_Z);
			fxSkybox.Parameters["fFarClipPlane"].SetValue(FAR_Z);

			VertexPositionTexture[] vpt = new VertexPositionTexture[4];
			// Quad at clip-space depth 0.5 covering the screen; texture coordinates map x from
			// -1..1 to 0..1 and flip y, so (-1, -1) gets (0, 1).
			vpt[0].Position = new Vector3(-1, -1, 0.5f);
			vpt[1].Position = new Vector3(-1, 1, 0.5f);
			vpt[2].Position = new Vector3(1, 1, 0.5f);
			vpt[3].Position = new Vector3(1, -1, 0.5f);
			
			for (int i = 0; i < vpt.Length; i++)
				vpt[i].TextureCoordinate = new Vector2(0.5f + 0.5f * vpt[i].Position.X, 0.5f - 0.5f * vpt[i].Position.Y);
			vbQuad = new VertexBuffer(graphics.GraphicsDevice, VertexPositionTexture.SizeInBytes * vpt.Length, ResourceUsage.WriteOnly);
			vbQuad.SetData<VertexPositionTexture>(vpt);

			declQuad = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionTexture.VertexElements);
		}

		private void beeLoadContent()
		{
			int width = graphics.GraphicsDevice.Viewport.Width;
			int height = graphics.GraphicsDevice.Viewport.Height;
			float aspectRatio = (float)width / (float)height;

            model = content.Load<Model>("Content/Models/bee_anim");
			// The animation player needs skinning data in the model's Tag, so loading stops here
			// without it.
			SkinningData skinningData = model.Tag as SkinningData;
			if (skinningData == null)
				throw new InvalidOperationException
					("This model does not contain a SkinningData tag.");

			// Create an animation player, and start decoding an animation clip.
			animationPlayer = new AnimationPlayer(skinningData);

			AnimationClip clip = skinningData.AnimationClips["Take 001"];
			// Every bee shares this one clip and player, so all bees are drawn in the same pose.
			animationPlayer.StartClip(clip);
			beePaths = new List<Spline>();
			beePositions = new List<float>();
			// A fixed seed gives the same flight paths and starting positions on every run, unlike
			// the terrain, which uses the unseeded random field.
			Random pathRandom = new Random(1338);
			for(int i = 0; i < 37; i++)
			{
				Spline spline = new Spline();
				
				// Path i starts at x = -90 + 9i (from -90 to 234), height 26, z = -335. Each
				// further point moves -5 to 4 in x, -1 to 2 in y and 14 to 19 in z (Next excludes
				// its upper bound), so 32 points advance about 448 to 608 in z.
				Vector3 start = new Vector3(-90 + 9 * i, 26, -335);
				while (spline.controlPoints.Count < 32)
				{
					float x = pathRandom.Next(-5, 5);
					float y = pathRandom.Next(-1, 3);
					float z = pathRandom.Next(14, 20);
					Vector3 next = start + new Vector3(x, y, z);
					start = next;
					spline.addPoint(next);
					
				}
				// Starting parameter from 0 to 0.99 in steps of 0.01, spreading the bees along
				// their paths.
				float position = pathRandom.Next(100) / 100.0f;
				beePositions.Add(position);
				beePaths.Add(spline);
			}
			cams = new List<Camera>();

			// Both cameras are placed manually each frame in render.
			Camera cam = new Camera();
			cam.mode = Camera.Mode.Manual;
			cams.Add(cam);

			cam = new Camera();
			cam.mode = Camera.Mode.Manual;

			cams.Add(cam);
		}

        public override void reset()
        {
            base.reset();
            
            // Gives each light cube a new random state and moves SwitchTime far into the past, so
            // the fade has already run its full length and the cube shows fully on or off.
            for(int i=0; i<lightCubes.Size; i++)
            {
                // CubeData is a class, so changes made through c apply to the stored cube.
                CubeData c = lightCubes[i];
                c.IsOn = random.Next(2) == 0;
                c.SwitchTime = -10000;
            }

        }

		public override void render(long time)
		{
            if (!isActive)
                return;
			base.render(time);
			
			// Seconds since the effect started, used for the camera orbit and for path 4.
			float t = (float)(time - startTime) / 1000;

            // Swings from side to side between x = -8 and x = 8 with a period of 8π seconds, about
            // 25 s.
            cams[0].pos = new Vector3((float)Math.Sin(t/4) * 8, 4, 16);
            cams[0].target = new Vector3(0, 3, 0);
			
			// The follow camera looks slightly further along path 4 to get its view direction.
			beePos = beePaths[4].getValue(t);
			beeTarget = beePaths[4].getValue(t + 0.1f);

			cams[1].pos = beePos;
			cams[1].target = beeTarget;

            Vector3 lightpos = new Vector3(100, 100, 100);
            Vector3 lightdir = Vector3.Zero;
            

            Matrix matView = currentCam.getMatrix(time);

            Matrix matProj = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(90.0f), graphics.GraphicsDevice.Viewport.Width / (float)graphics.GraphicsDevice.Viewport.Height, 0.1f, FAR_Z);
			

			Demo.vsm.BeginDepth();
			Demo.vsm.EndDepth();

			
            fxSkybox.Parameters["matProjectionInverse"].SetValue(Matrix.Invert(matProj));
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
			
            // Each frame one random light cube is asked for a random state; Switch ignores
            // requests for the state it already has.
            int i = random.Next(lightCubes.Size);
            lightCubes[i].Switch(time, random.Next(2) == 0);

			// Draw cubes
			graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
			// LessEqual lets the light cubes, whose vertices are exact copies of terrain vertices,
			// pass the depth test where they redraw the same faces.
			graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
			graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
			graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
			graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;
			graphics.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
			graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;
			graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
			
			graphics.GraphicsDevice.VertexDeclaration = declCubes;
			graphics.GraphicsDevice.SamplerStates[0].AddressU = TextureAddressMode.Wrap;
			graphics.GraphicsDevice.SamplerStates[0].AddressV = TextureAddressMode.Wrap;
			
			graphics.GraphicsDevice.Vertices[0].SetSource(vbCubes, 0, VertexPositionTBNTexture.SizeInBytes);
			graphics.GraphicsDevice.Indices = ibCubes;
			
			fxCubes.Parameters["matView"].SetValue(matView);
			fxCubes.Parameters["matViewProjection"].SetValue(matView * matProj);
			fxCubes.Parameters["bump_Tex"].SetValue(bumpCubes);
			fxCubes.Parameters["reflection_Tex"].SetValue(texReflection);
			fxCubes.Parameters["fDiffuse"].SetValue(new Vector4(0.1f, 0.1f, 0.3f, 1));
			 
			// Terrain is drawn with black ambient; the light cubes below reuse this effect and
			// change only fAmbient.
			fxCubes.Parameters["fAmbient"].SetValue(new Vector4(0, 0, 0, 1));
			fxCubes.Begin();
			
			foreach (EffectPass pass in fxCubes.CurrentTechnique.Passes)
			{
				pass.Begin();
				graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, cubesVertexCount, 0, cubesIndexCount / 3);
				pass.End();
			}
			fxCubes.End();

			// Each light cube redraws its faces with an orange ambient scaled by its luminance;
			// luminance 0.5 gives (0.45, 0.25, 0). The vertex declaration set for the terrain
			// stays in effect, and Begin and End wrap each cube so its own fAmbient value is used.
			for (int j = 0; j < lightCubes.Size; j++)
			{
				graphics.GraphicsDevice.Vertices[0].SetSource(lightCubes[j].vbCube, 0, VertexPositionTBNTexture.SizeInBytes);
				graphics.GraphicsDevice.Indices = lightCubes[j].ibCube;

				float luminance = lightCubes[j].GetLuminance(time);
				fxCubes.Parameters["fAmbient"].SetValue(new Vector4(0.9f * luminance, 0.5f * luminance, 0 * luminance, 1));
				fxCubes.Begin();

				foreach (EffectPass pass in fxCubes.CurrentTechnique.Passes)
				{
					pass.Begin();
					graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, lightCubes[j].VertexCount, 0, lightCubes[j].IndexCount / 3);
					pass.End();
				}
				fxCubes.End();
			}
			//render bee
			device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
			device.RenderState.DepthBufferEnable = true;
			device.RenderState.DepthBufferWriteEnable = true;
			device.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
			device.RenderState.AlphaBlendEnable = false;
			//model drawing code

			float deltaTime = (time - lastTime);
			lastTime = time;
			for(int j=0; j < beePositions.Count; j++)
			{
				// At 0.00007 per unit of time, a bee crosses the range 0 to 1 in about 14300
				// units, about 14 seconds with millisecond times.
				beePositions[j] += deltaTime * 0.00007f;
			}
			// TimeSpan takes whole milliseconds, so the fraction of deltaTime is dropped.
			TimeSpan elapsedTime = new TimeSpan(0, 0, 0, 0, (int)deltaTime);
			animationPlayer.Update(elapsedTime, true, Matrix.Identity);

			Demo.vsm.SetLight(lightpos, lightdir, 90);
			Demo.vsm.SetCamera(matView, matProj);
			
			Matrix world = Matrix.Identity;
			Matrix scale = Matrix.CreateScale(0.3f);
			Matrix[] bones = animationPlayer.GetSkinTransforms();
			// One bone palette is built per frame and shared by all bees.
			Vector4[] bones4X3 = ConvertTo4x3(bones);

			
			Demo.vsm.BeginNormal();
			Effect fx = Demo.vsm.fx;
			for (int j = 0; j < beePaths.Count; j++)
			{
				float pos = beePositions[j];
				// A bee is drawn only while its parameter is below (n - 1) / n for n control
				// points, 31/32 = 0.96875 for these paths. Between that and 1 it is hidden, and
				// once above 1 it drops back by 1 and restarts at the beginning.
				if (pos < (float)(beePaths[j].controlPoints.Count - 1)/ (float)beePaths[j].controlPoints.Count )
				{ 
					beePos = beePaths[j].getValue(pos);
					beeTarget = beePaths[j].getValue(pos + 0.001f);

					world = getBeeMatrix(beePos, beeTarget);

					// world * scale applies the 0.3 scale after the world transform, so positions
					// along the path are scaled toward the origin as well as the model.
					renderBee(fx, bones4X3, world * scale);
				}
				if(pos > 1)
					beePositions[j] -= 1;
			}

		}

		/// <summary>
		/// Reads the beePos and beeTarget fields, which render sets to the same values as its
		/// arguments just before each call. Up is world Y with its component along forward removed
		/// and then normalised, which keeps the bee level about its flight direction; this needs a
		/// direction that is not vertical.
		/// </summary>
		private Matrix getBeeMatrix(Vector3 pos, Vector3 target)
		{
			Vector3 forward = beeTarget - beePos;
			forward.Normalize();
			Vector3 up = Vector3.UnitY - forward.Y * forward;
			up.Normalize();

			Vector3 left = Vector3.Cross(forward, up);

			Vector3 p = beePos;

			// Rows are the model's local axes in world space: X along the negated cross product, Y
			// along up, Z along forward, and the fourth row places the bee at its position.
			Matrix world = new Matrix(-left.X, -left.Y, -left.Z, 0, up.X, up.Y, up.Z, 0, forward.X, forward.Y, forward.Z, 0, p.X, p.Y, p.Z, 1);
			return world;
		}

		/// <summary>
		/// Uses only the first pass of the skin_noshadows technique and draws every part of every
		/// mesh with the same bone palette and world matrix.
		/// </summary>
		private void renderBee(Effect fx, Vector4[] bones, Matrix world)
		{
			fx.CurrentTechnique = fx.Techniques["skin_noshadows"];
			fx.Begin();
			fx.CurrentTechnique.Passes[0].Begin();

			fx.Parameters["Bones"].SetValue(bones);
			
			fx.Parameters["world"].SetValue(world);
			// set inside the active pass, so committed before the draw
			fx.CommitChanges();

			foreach (ModelMesh mesh in model.Meshes)
			{
				device.Indices = mesh.IndexBuffer;
				// Render the skinned mesh.
				foreach (ModelMeshPart part in mesh.MeshParts)
				{
					device.VertexDeclaration = part.VertexDeclaration;
					device.Vertices[0].SetSource(mesh.VertexBuffer, part.StreamOffset, part.VertexStride);
					device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.BaseVertex, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
				}
			}
			fx.CurrentTechnique.Passes[0].End();
			fx.End();
		}

		/// <summary>
		/// Packs each bone matrix into three Vector4 values, one for each of its first three
		/// columns, written as (M1k, M2k, M3k, M4k); the fourth column, (0, 0, 0, 1) for an affine
		/// transform, is dropped. For 20 bones the result holds 60 vectors, in bone order.
		/// </summary>
		public Vector4[] ConvertTo4x3(Matrix[] bones)
		{
			Vector4[] transposed = new Vector4[bones.Length * 3];
		
			int index = 0;

			foreach (Matrix m in bones)
			{
				transposed[index].X = m.M11;
				transposed[index].Y = m.M21;
				transposed[index].Z = m.M31;
				transposed[index].W = m.M41;
				++index;
				transposed[index].X = m.M12;
				transposed[index].Y = m.M22;
				transposed[index].Z = m.M32;
				transposed[index].W = m.M42;
				++index;
				transposed[index].X = m.M13;
				transposed[index].Y = m.M23;
				transposed[index].Z = m.M33;
				transposed[index].W = m.M43;
				++index;
			}


			return transposed;
		}
	}
}
