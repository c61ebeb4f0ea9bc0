/*
 * Loads one model file and draws it each frame with default lighting under a fixed camera,
 * tumbling slowly about the X axis. loadContent must run before render, because it captures the
 * aspect ratio and loads the model that render then walks mesh by mesh.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Demo
{
    class DemoEffect3d : DemoEffect
    {
        Model model;
        String modelFileName;
        /// <summary>
        /// Taken once in loadContent from the viewport at that moment, so a later change of
        /// viewport size is not picked up by the projection.
        /// </summary>
        float aspectRatio;

        public Vector3 modelPosition = new Vector3(0, -800, 0);
        public float modelRotation = 0.0f;
        public Vector3 cameraPosition = new Vector3(0, 0, 6500);

        public DemoEffect3d(Game game, GraphicsDeviceManager graphics, String modelFileName)
            : base(game, graphics)
        {
            this.modelFileName = modelFileName;
        }

        public override void loadContent()
        {
            base.loadContent();

            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;
            aspectRatio = (float)width / (float)height;

            model = content.Load<Model>(modelFileName);
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            // Set on every frame because other draws can leave culling, depth or blending changed;
            // the model needs depth testing and depth writing with blending off.
            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;

            float timeInSeconds = (time - startTime) / 1000.0f;
            Matrix viewMatrix = Matrix.CreateLookAt(cameraPosition, Vector3.Zero, Vector3.Up);
            Matrix projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), aspectRatio, 1.0f, 10000.0f);

            // Order matters: a quarter-turn about Y comes first, then the tumble about X, which
            // grows with elapsed time at one radian per 10 of timeInSeconds, then the move to
            // modelPosition.
            Matrix world = Matrix.CreateRotationY((float)-Math.PI / 2) * Matrix.CreateRotationX(timeInSeconds / 10) * Matrix.CreateTranslation(modelPosition);

            Matrix[] transforms = new Matrix[model.Bones.Count];
            // Absolute transforms already fold in each bone's parents, so indexing by a mesh's
            // parent bone places that mesh correctly within the model.
            model.CopyAbsoluteBoneTransformsTo(transforms);

            foreach (ModelMesh mesh in model.Meshes)
            {
                Matrix local = transforms[mesh.ParentBone.Index] * world;
                Matrix wvp = local * viewMatrix * projectionMatrix;

                foreach (BasicEffect be in mesh.Effects)
                {
                    be.EnableDefaultLighting();
                    be.World = local;
                    be.View = viewMatrix;
                    be.Projection = projectionMatrix;
                }

                mesh.Draw();
            }
        }
    }
}
