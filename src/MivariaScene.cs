/*
 * Loads a model, swings three of its named bones about Z each frame and draws it through one of
 * four cameras picked by demo events. loadContent must run before handleEvent, init, reset or
 * render, because it fills the bone lists and the camera list and sets currentCam. render sets the
 * positions of cameras 1 and 2 and the targets of cameras 0 and 1, rebuilds the absolute bone
 * transforms and draws each mesh with its BasicEffect. renderModel is a separate path that draws
 * the model with a custom shader technique.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class MivariaScene : DemoEffect
    {
        Model model;
        float aspectRatio;
        List<Camera> cams;
        Camera currentCam;
        /// <summary>
        /// bones and boneTranslations are parallel lists filled together by addBone, so index i in
        /// one matches index i in the other.
        /// </summary>
        List<ModelBone> bones;
        /// <summary>
        /// Holds each bone's rest transform, copied by value since Matrix is a struct, so render
        /// can rotate from the rest pose every frame without the rotations adding up.
        /// </summary>
        List<Matrix> boneTranslations;


        public Vector3 modelPosition = new Vector3(0, 0, 0);
        public float modelRotation = 0.0f;
        public Vector3 cameraPosition = new Vector3(0, 0, 3000);

        public MivariaScene(Game game, GraphicsDeviceManager graphics) : base(game, graphics) { }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);
            switch (ev.type)
            {
                case eType.ShakeStart:
                    currentCam.startShake(ev.time);
                    break;

                case eType.SelectCamera:
                    // par1 is cast to an index into cams, so it must be 0 to 3 or the list indexer
                    // throws.
                    currentCam = cams[(int)ev.par1];
                    break;

                case eType.InitCamera:
                    currentCam.init(ev.time);
                    break;
            }
        }

        public override void loadContent()
        {
            base.loadContent();
            int width = graphics.GraphicsDevice.Viewport.Width;
            int height = graphics.GraphicsDevice.Viewport.Height;
            // Computed once at load, so the projection keeps this ratio if the viewport later
            // changes.
            aspectRatio = (float)width / (float)height;

            model = content.Load<Model>("Content/Models/claws2");
            bones = new List<ModelBone>();
            boneTranslations = new List<Matrix>();
            addBone("Box11");
            addBone("Mesh09");
            addBone("ChamferCyl02");

            cams = new List<Camera>();


            //
            // camera 0
            //
            Camera c = new Camera();
            // s scales every waypoint of this path, e.g. (0,0,-1000) * 2 gives (0,0,-2000).
            float s = 2;
            c.addPosition(new Vector3(0, 0, -1000) * s);
            c.addPosition(new Vector3(500, 0, -500) * s);
            c.addPosition(new Vector3(-100, 100, -700) * s);
            c.addPosition(new Vector3(200, 200, -200) * s);
            c.addPosition(new Vector3(0, 100, -200) * s);
            c.addPosition(new Vector3(0, 0, -200) * s);

            c.speed = 0.05f;
            c.isLooping = true;
            c.shakeAmplitude = 30;
            c.shakeSpeed = 1.2f;
            cams.Add(c);


            // Manual cameras get no waypoints; render writes their position every frame.
            cams.Add(new Camera()); // camera 1
            cams[1].mode = Camera.Mode.Manual;
            cams[1].shakeAmplitude = 30;
            cams[1].shakeSpeed = 1.8f;

            cams.Add(new Camera()); // camera 2
            cams[2].mode = Camera.Mode.Manual;
            cams[2].shakeAmplitude = 30;
            cams[2].shakeSpeed = 1.8f;


            c = new Camera();
            // Camera 3 reuses c and s, with s = 3 so (0,-400,-100) becomes (0,-1200,-300).
            s = 3;
            c.addPosition(new Vector3(0, -400, -100) * s);
            c.addPosition(new Vector3(200, -400, -500) * s);
            c.addPosition(new Vector3(100, -600, -700) * s);
            c.addPosition(new Vector3(0, -400, -400) * s);
            c.addPosition(new Vector3(400, -400, -600) * s);

            c.addPosition(new Vector3(0, -600, 200) * s);
            c.addPosition(new Vector3(300, -800, 400) * s);
            c.addPosition(new Vector3(200, -1200, 0) * s);

            c.speed = 0.05f;
            c.isLooping = true;
            c.shakeAmplitude = 30;
            c.shakeSpeed = 1.2f;
            cams.Add(c);

            // Camera 0 is active until a SelectCamera event picks another.
            currentCam = cams[0];

        }

        public override void init(long time)
        {
            base.init(time);
            // Every camera is initialised, not only the current one, so a later switch finds it
            // started at the same time.
            foreach (Camera cc in cams) cc.init(time);
        }

        public override void reset()
        {
            base.reset();
            foreach (Camera cc in cams) cc.reset();
        }



        public void addBone(string identifier)
        {
            ModelBone b = model.Bones[identifier];
            // A bone name missing from the model stops loading with a general Exception.
            if (b == null)
                throw new Exception("bone not found");
            bones.Add(b);
            boneTranslations.Add(b.Transform);
        }

        public override void render(long time)
        {
            if (!isActive) return;
            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.AlphaTestEnable = false;

            // Seconds since the scene started, slowed by 0.4; e.g. 5000 ms elapsed gives t = 2.0.
            float t = (time - startTime) / 1000f;
            t *= 0.4f;

            // Each bone swings up to 0.6 rad; the rotation comes first in the product, so it acts
            // in the bone's local frame before its stored rest transform.
            bones[0].Transform = Matrix.CreateRotationZ((float)Math.Sin(t * 2) * 0.6f) * boneTranslations[0];
            bones[1].Transform = Matrix.CreateRotationZ((float)Math.Cos(t * 5) * 0.6f) * boneTranslations[1];
            bones[2].Transform = Matrix.CreateRotationZ((float)Math.Cos(t * 2 + MathHelper.PiOver4) * 0.6f) * boneTranslations[2];


            float radius = 2000;

            cams[0].target = new Vector3(0, -500, 0);
            // Camera 1 orbits at radius 2000 in XZ with height 250 + 800·sin t; at t = 0 it sits
            // at (0, 250, 2000).
            cams[1].pos = new Vector3((float)Math.Sin(t) * radius, radius / 8 + (float)Math.Sin(t) * radius * 0.4f, (float)Math.Cos(t) * radius);
            cams[1].target = new Vector3(0, -300, 0);
            // Camera 2 height is 500 + 1000·sin t; its target is not set here, so it keeps its
            // own.
            cams[2].pos = new Vector3((float)Math.Sin(t) * radius, radius / 4 + (float)Math.Sin(t) * radius * 0.5f, (float)Math.Cos(t) * radius);

            // renderen
            Camera cam = currentCam;


            Matrix view = cam.getMatrix(time);
            float distToLookAt = (cam.target - cam.pos).Length();

            Matrix proj = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), aspectRatio, 1f, 10000);

            Matrix modelMatrix = Matrix.CreateTranslation(modelPosition);



            Matrix[] modelTransforms = new Matrix[model.Bones.Count];
            // Recomputed after the bone edits above so the new rotations reach every child bone.
            model.CopyAbsoluteBoneTransformsTo(modelTransforms);

            foreach (ModelMesh mesh in model.Meshes)
            {
                // Mesh world is its absolute bone transform followed by the model translation.
                Matrix world = modelTransforms[mesh.ParentBone.Index] * modelMatrix;
                Matrix wvp = world * view * proj;

                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.EnableDefaultLighting();
                    effect.TextureEnabled = true;
                    effect.World = world;
                    effect.View = view;
                    effect.Projection = proj;
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Draws every mesh part by hand with the first pass of the chosen technique; transforms
        /// must be indexed by bone index, as CopyAbsoluteBoneTransformsTo fills them.
        /// </summary>
        private void renderModel(Model model, Effect fx, Matrix[] transforms, bool depthPass)
        {
            // ändert den aktuellen Technik-Typ im fx shader
            if (depthPass)
                fx.CurrentTechnique = fx.Techniques["writedepth"];
            else
                fx.CurrentTechnique = fx.Techniques["vsm"];

            fx.Begin();
            fx.CurrentTechnique.Passes[0].Begin();
            // durch alle MeshParts im Model iterieren
            foreach (ModelMesh mesh in model.Meshes)
            {
                // world-Matrix des Shaders für das aktuelle Teil
                fx.Parameters["world"].SetValue(transforms[mesh.ParentBone.Index]);
                // Parameter changes made inside Begin/End only reach the device after
                // CommitChanges.
                fx.CommitChanges();
                // Index-Listen setzen
                device.Indices = mesh.IndexBuffer;
                foreach (ModelMeshPart part in mesh.MeshParts)
                {
                    if (!depthPass)
                    {
                        // The texture is copied from each part's own effect, so only the colour
                        // pass needs it.
                        fx.Parameters["tex_tdiffuse"].SetValue(part.Effect.Parameters["BasicTexture"].GetValueTexture2D());
                        fx.CommitChanges();
                    }
                    device.VertexDeclaration = part.VertexDeclaration;
                    // Stream offset and stride come from the part, since parts can share one
                    // vertex buffer.
                    device.Vertices[0].SetSource(mesh.VertexBuffer, part.StreamOffset, part.VertexStride);
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.BaseVertex, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                }
            }
            fx.CurrentTechnique.Passes[0].End();
            fx.End();

        }


    }
}
