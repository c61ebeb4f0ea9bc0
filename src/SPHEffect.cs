/*
 * Runs a particle fluid simulation and draws the particles as additive point sprites. The
 * constructor creates a ParticlePhysics with PARTICLE_COUNT particles of size RADIUS and a vertex
 * array of the same length. reset lays the particles out on a grid with slightly varied masses and
 * gives each vertex a random colour. Each render advances the simulation by one fixed step, copies
 * positions into the vertices and draws them with the particle shader under a slowly rotating
 * view.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class SPHEffect : DemoEffect
    {
        const float TIME_STEP = 0.03f;
        const float RADIUS = 0.2f;
        const int PARTICLE_COUNT = 200;

        private ParticlePhysics particlePhysics;

        private Random random;

        private Effect effect;
        private VertexPositionColor[] vertices;
        private VertexDeclaration declVertices;
        private Texture2D texParticle;

        public SPHEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            particlePhysics = new ParticlePhysics(RADIUS, PARTICLE_COUNT);
            particlePhysics.BoundingBox.Spheres.Push(new Vector4(Vector3.Zero, -1.5f));

            random = new Random();

            vertices = new VertexPositionColor[PARTICLE_COUNT];
        }

        public override void loadContent()
        {
            base.loadContent();

            effect = content.Load<Effect>("Content/Effects/particle");

            declVertices = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionColor.VertexElements);

            texParticle = content.Load<Texture2D>("Content/Textures/particle");
        }

        public override void reset()
        {
            base.reset();
            Particle[] particles = particlePhysics.getParticles();
            float x = -0.9f, y = -0.9f, z = -0.9f;
            for (int i = 0; i < particles.Length; i++)
            {
                // Grid spacing is RADIUS. x runs -0.9, -0.7 … 0.9 (ten values) before wrapping,
                // and z does the same, so each layer holds 100 particles and 200 particles fill
                // two layers. The arguments are passed as x, z, y, so the variable z becomes the Y
                // coordinate and y becomes the Z coordinate.
                particles[i].Position = new Vector3(x, z, y);
                particles[i].Velocity = new Vector3();
                // Mass is 0.01 scaled by a random factor in [1, 1.1).
                particles[i].Mass = 0.01f*((float)random.NextDouble()*0.1f + 1f);
                x += RADIUS;
                if (x >= 1)
                {
                    x = -0.9f;
                    z += RADIUS;
                    if (z >= 1)
                    {
                        z = -0.9f;
                        y += RADIUS;
                    }
                }
            }

            // Colours are chosen once per reset, so each particle keeps its colour while it moves.
            for (int i = 0; i < vertices.Length; i++)
                vertices[i].Color = new Color((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            // The simulation advances one fixed step of 0.03 per rendered frame, independent of
            // the time passed in.
            particlePhysics.ApplySPH(TIME_STEP);
            Particle[] particles = particlePhysics.getParticles();
            for (int i = 0; i < particles.Length; i++)
                vertices[i].Position = particles[i].Position;

            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.PointSize = 32;

            // Clears to a solid colour, so anything drawn earlier in the frame is replaced.
            graphics.GraphicsDevice.Clear(Color.CornflowerBlue);

            graphics.GraphicsDevice.VertexDeclaration = declVertices;

            graphics.GraphicsDevice.RenderState.PointSpriteEnable = true;
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = true;
            // One/One additive blending makes overlapping sprites brighter and makes draw order
            // irrelevant.
            graphics.GraphicsDevice.RenderState.BlendFunction = BlendFunction.Add;
            graphics.GraphicsDevice.RenderState.SourceBlend = Blend.One;
            graphics.GraphicsDevice.RenderState.DestinationBlend = Blend.One;

            // The angle in radians is time × 0.1 × π/1000, so 10000 ms gives π and the view turns
            // once every 20 seconds.
            Matrix matRot = Matrix.CreateRotationY((float)time*0.1f*((float)Math.PI/1000.0f));
            Matrix matCam = Matrix.CreateLookAt(new Vector3(0, 0, 3), Vector3.Zero ,Vector3.Up);
            // The view volume is 0.2 wide and 0.15 high at the near plane 0.1, a 4:3 shape.
            Matrix matProj = Matrix.CreatePerspective(RADIUS, 0.15f,0.1f,100f);

            effect.Parameters["matViewProjection"].SetValue(matRot * matCam * matProj);

            effect.Parameters["particle_Tex"].SetValue(texParticle);

            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.PointList, vertices, 0, PARTICLE_COUNT);
                pass.End();
            }
            effect.End();

            // Point sprites and blending are switched off for the effects drawn after this one.
            graphics.GraphicsDevice.RenderState.PointSpriteEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
        }




    }
}
