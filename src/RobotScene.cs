using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Demo
{
    /// <summary>
    /// A skinned robot drawn with the shadow map. It stands or runs (RobotAnim) and five cameras
    /// frame it. All camera positions and targets are relative to the robot, so the spline
    /// cameras follow it while it runs.
    /// </summary>
    class RobotScene : DemoEffect
    {
        //model and animation
        Model model;
        AnimationClip clip;
        public AnimationPlayer animationPlayer;

        //what the robot does: 0 stands, 1 runs
        public int robotAnim;
        public Vector3 modelPosition;
        public float modelRotation;
        Vector3 startPosition = new Vector3(0, 0, 0);
        // Units per second at speed 1; the robot runs along its facing direction.
        const float runSpeed = 3.0f;

        //cameras
        List<Camera> cams;
        // Path speeds at speed 1; the Speed event scales them.
        float[] camSpeeds;
        public int currentCam;

        // view matrix of the last frame
        public Matrix view;

        private long lastTime;

        public RobotScene(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            addCameras();
            reset();
        }

        public override void loadContent()
        {
            base.loadContent();

            model = content.Load<Model>("Content/Models/robot_anim");
            SkinningData skinningData = model.Tag as SkinningData;
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            animationPlayer = new AnimationPlayer(skinningData);
            clip = skinningData.AnimationClips["Take 001"];
            animationPlayer.StartClip(clip);
        }

        private void addCameras()
        {
            cams = new List<Camera>();

            // camera 0: wide loop around the robot, looking at its chest
            Camera c = new Camera();
            c.addPosition(new Vector3(0, 2, 14));
            c.addPosition(new Vector3(12, 5, 6));
            c.addPosition(new Vector3(10, 8, -10));
            c.addPosition(new Vector3(-8, 4, -12));
            c.addPosition(new Vector3(-12, 1, 4));
            c.addTarget(new Vector3(0, 2, 0));
            cams.Add(c);

            // camera 1: close sweep from the front over the robot's head
            c = new Camera();
            c.addPosition(new Vector3(2, 1, 7));
            c.addPosition(new Vector3(6, 3, 2));
            c.addPosition(new Vector3(1, 9, -3));
            c.addPosition(new Vector3(-6, 4, 2));
            c.addTarget(new Vector3(0, 2.5f, 0));
            cams.Add(c);

            // camera 2: slow orbit, placed by hand in render
            cams.Add(new Camera());
            cams[2].mode = Camera.Mode.Manual;

            // camera 3: low tracking shot beside the robot, placed by hand in render
            cams.Add(new Camera());
            cams[3].mode = Camera.Mode.Manual;

            // camera 4: high crane loop
            c = new Camera();
            c.addPosition(new Vector3(0, 14, 12));
            c.addPosition(new Vector3(14, 9, 0));
            c.addPosition(new Vector3(0, 5, -14));
            c.addPosition(new Vector3(-14, 9, 0));
            c.addTarget(new Vector3(0, 1, 0));
            cams.Add(c);

            camSpeeds = new float[] { 0.05f, 0.08f, 0.3f, 0, 0.04f };
            foreach (Camera cc in cams)
                cc.isLooping = true;
        }

        public override void reset()
        {
            base.reset();
            robotAnim = 0;
            modelPosition = startPosition;
            modelRotation = 0;
            currentCam = 0;
            lastTime = 0;
            view = Matrix.Identity;
            foreach (Camera cc in cams)
                cc.reset();
            if (animationPlayer != null)
                animationPlayer.StartClip(clip);
        }

        // Restarts the camera paths; the robot keeps its place and what it is doing.
        public override void init(long time)
        {
            base.init(time);
            lastTime = time;
            foreach (Camera cc in cams)
                cc.init(time);
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);
            switch (ev.type)
            {
                case eType.SelectCamera:
                    currentCam = (int)ev.par1;
                    break;
                case eType.RobotAnim:
                    robotAnim = (int)ev.par1;
                    break;
            }
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;

            // Frame step in ms, scaled by the Speed event; a step back in time counts as zero.
            float dt = Math.Max(time - lastTime, 0) * speed;
            lastTime = time;

            // Standing updates with a zero step, so the pose holds.
            Vector3 forward = new Vector3((float)Math.Sin(modelRotation), 0, (float)Math.Cos(modelRotation));
            if (robotAnim == 1)
                modelPosition += forward * runSpeed * dt / 1000f;
            else
                dt = 0;
            Matrix root = Matrix.CreateRotationY(modelRotation) * Matrix.CreateTranslation(modelPosition);
            animationPlayer.Update(TimeSpan.FromTicks((long)(dt * TimeSpan.TicksPerMillisecond)), true, root);

            // Hand-placed cameras, relative to the robot like the spline ones.
            float t = (time - startTime) / 1000f * speed;
            Vector3 right = Vector3.Cross(forward, Vector3.Up);
            cams[2].pos = new Vector3((float)Math.Sin(t * camSpeeds[2]) * 10, 3, (float)Math.Cos(t * camSpeeds[2]) * 10);
            cams[2].target = new Vector3(0, 2, 0);
            cams[3].pos = right * 6 + forward * 2 + Vector3.Up * 0.5f;
            cams[3].target = forward * 1.5f + Vector3.Up * 2;

            Camera cam = cams[currentCam];
            cam.speed = camSpeeds[currentCam] * speed;
            cam.getMatrix(time);
            Vector3 eye = modelPosition + cam.pos;
            Vector3 at = modelPosition + cam.target;
            view = Matrix.CreateLookAt(eye, at, Vector3.Up);

            Effect fx = Demo.vsm.fx;
            Demo.vsm.SetLight(modelPosition + new Vector3(8, 10, 15), modelPosition, 50);
            Demo.vsm.SetCamera(eye, at, 50);
            fx.Parameters["Bones"].SetValue(convertTo4x3(animationPlayer.GetSkinTransforms()));

            // Depth from the light into the shadow map first; the normal pass reads it.
            Demo.vsm.BeginDepth();
            drawModel(fx, "writedepth_skin");
            Demo.vsm.EndDepth();

            Demo.vsm.BeginNormal();
            drawModel(fx, "vsm_skin");
        }

        private void drawModel(Effect fx, string technique)
        {
            fx.CurrentTechnique = fx.Techniques[technique];
            fx.Begin();
            fx.CurrentTechnique.Passes[0].Begin();
            foreach (ModelMesh mesh in model.Meshes)
            {
                device.Indices = mesh.IndexBuffer;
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

        // Same packing as BeeScene.ConvertTo4x3: three float4 rows of the transposed matrix per bone.
        private static Vector4[] convertTo4x3(Matrix[] bones)
        {
            Vector4[] ret = new Vector4[bones.Length * 3];
            for (int i = 0; i < bones.Length; i++)
            {
                Matrix m = bones[i];
                ret[i * 3] = new Vector4(m.M11, m.M21, m.M31, m.M41);
                ret[i * 3 + 1] = new Vector4(m.M12, m.M22, m.M32, m.M42);
                ret[i * 3 + 2] = new Vector4(m.M13, m.M23, m.M33, m.M43);
            }
            return ret;
        }
    }
}
