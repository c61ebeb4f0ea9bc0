/*
 * Renders an animated skinned model through the shared Demo.vsm object. loadContent reads the
 * model and its skinning data and starts its animation clip. init records the start time. Each
 * render advances the animation by the time since the previous call, moves the camera on a circle
 * around the origin, and draws every mesh part twice: first with the depth-writing technique
 * between BeginDepth and EndDepth, then with the shading technique after BeginNormal. Bone
 * matrices are packed by ConvertTo4x3 before they are uploaded.
 */
using System;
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
    //effect to render the bee from the bee_scene. this effect contains:
    // - setup of vsm
    // - skinned scene rendering
    class BeeScene : DemoEffect
    {
        //model
        private Model model = null;

        //xna animation player
        private AnimationPlayer animationPlayer;

        //Animation time
        private TimeSpan animTime;

        /// <summary>
        /// Time of the previous render (or of init), used to turn absolute timeline times into
        /// per-frame animation steps.
        /// </summary>
        private long lastTime;

        //aspect ratio used for setup
        private float aspectRatio;

        public Vector3 modelPosition = new Vector3(0, 0, 0);
        public float modelRotation = 0.0f;
        public Vector3 cameraPosition = new Vector3(0, 0, 3000);

        public BeeScene(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
        }

        public override void loadContent()
        {
            base.loadContent();

            int w = graphics.GraphicsDevice.Viewport.Width;
            int h = graphics.GraphicsDevice.Viewport.Height;
            aspectRatio = (float)w / (float)h;

            //load model
            model = content.Load<Model>("Content/Models/bee_anim");

            //get skinning info
            SkinningData skinningData = model.Tag as SkinningData;
            // Animation needs SkinningData in the model's Tag, so a model built without it stops
            // loading here.
            if (skinningData == null)
                throw new InvalidOperationException
                    ("This model does not contain a SkinningData tag.");

            //start animation
            animationPlayer = new AnimationPlayer(skinningData);
            // The clip is looked up by the name stored in the model, so the model must contain a
            // clip with exactly this name.
            AnimationClip clip = skinningData.AnimationClips["Take 001"];
            animationPlayer.StartClip(clip);
        }

        public override void init(long time)
        {
            base.init(time);

            // Setting lastTime here makes the first render's animation step the time since init
            // rather than the time since zero.
            lastTime = time;
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            // These states are set every frame because other effects, such as the SpriteBatch in
            // ImageEffect drawn with SaveStateMode.None, leave the device in their own state.
            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;

            // Seconds since start, scaled by 0.4, give the orbit angle in radians. For example,
            // 5000 ms gives st = 2, which places the camera at about (18.2, 0, -8.3) on a circle
            // of radius 20.
            float st = (float)(time - this.startTime)/1000.0f;
            st *= 0.4f;
            float radius = 20f;

            //Animation step for xna animation player
            float ms = (float)(time - lastTime);
            lastTime = time;
            // The delta is a whole number of milliseconds. For example, times 1016 and 1033 give a
            // 17 ms step.
            TimeSpan ts = new TimeSpan(0, 0, 0, 0, (int)ms);
            animationPlayer.Update(ts, true, Matrix.Identity);

            cameraPosition = new Vector3((float)Math.Sin(st) * radius, 0, (float)Math.Cos(st) * radius);
            Vector3 lightPosition = new Vector3(8, 10, 15);

            // Skin transforms are read after Update, so they reflect the pose for this frame.
            Matrix[] bones = animationPlayer.GetSkinTransforms();
            Vector4[] vBones = ConvertTo4x3(bones);

            // Light and camera both aim at the origin, where the model is drawn. The camera uses
            // the orbit position computed above.
            Demo.vsm.SetLight(lightPosition, new Vector3(0,0,0), 50);
            Demo.vsm.SetCamera(cameraPosition, new Vector3(0,0,0), 50);
            Effect effect = Demo.vsm.fx;
            effect.CurrentTechnique = effect.Techniques["writedepth_skin"];
            // This is the first of two draws of the same geometry; it uses the depth-writing
            // technique and is enclosed by BeginDepth and EndDepth.
            Demo.vsm.BeginDepth();

            effect.Begin();
            effect.CurrentTechnique.Passes[0].Begin();
            // Bones are set once, inside the first pass and so committed before its draw; the second
            // pass reuses the same effect and so the same bone values.
            effect.Parameters["Bones"].SetValue(vBones);
            effect.CommitChanges();
            foreach (ModelMesh mesh in model.Meshes)
            {
                // The index buffer belongs to the whole mesh, so it is set once, while each part
                // binds its own declaration and vertex range.
                device.Indices = mesh.IndexBuffer;
                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    device.VertexDeclaration = meshPart.VertexDeclaration;
                    device.Vertices[0].SetSource(mesh.VertexBuffer, meshPart.StreamOffset, meshPart.VertexStride);
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, meshPart.BaseVertex, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                }
            }
            effect.CurrentTechnique.Passes[0].End();
            effect.End();

            Demo.vsm.EndDepth();

            // The second draw uses the shading technique; bones keep the values committed during
            // the first draw.
            effect.CurrentTechnique = effect.Techniques["vsm_skin"];

            Demo.vsm.BeginNormal();
            effect.Begin();
            effect.CurrentTechnique.Passes[0].Begin();
            foreach (ModelMesh mesh in model.Meshes)
            {
                device.Indices = mesh.IndexBuffer;
                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    device.VertexDeclaration = meshPart.VertexDeclaration;
                    device.Vertices[0].SetSource(mesh.VertexBuffer, meshPart.StreamOffset, meshPart.VertexStride);
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, meshPart.BaseVertex, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                }
            }
            effect.CurrentTechnique.Passes[0].End();
            effect.End();
        }

        /// <summary>
        /// Packs each bone matrix into three consecutive Vector4s, one for each matrix column.
        /// Vector 3k holds column 1 of bone k (M11, M21, M31, M41), so translation M41..M43 lands
        /// in the W components. The fourth column is dropped, so only affine transforms are kept
        /// exactly. Two bones yield six vectors, and an empty array yields an empty result.
        /// </summary>
        public Vector4[] ConvertTo4x3(Matrix[] bones)
        {
            Vector4[] ret = new Vector4[bones.Length * 3];
            int o = 0;
            foreach (Matrix m in bones)
            {
                ret[o].X = m.M11;
                ret[o].Y = m.M21;
                ret[o].Z = m.M31;
                ret[o].W = m.M41;
                o++;
                ret[o].X = m.M12;
                ret[o].Y = m.M22;
                ret[o].Z = m.M32;
                ret[o].W = m.M42;
                o++;
                ret[o].X = m.M13;
                ret[o].Y = m.M23;
                ret[o].Z = m.M33;
                ret[o].W = m.M43;
                o++;
            }
            return ret;
        }

    }
}
