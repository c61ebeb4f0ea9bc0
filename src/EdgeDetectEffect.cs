/*
 * Replaces the frame drawn so far with an edge-detected copy of itself that can fade in and out.
 * render copies the back buffer into a texture made in loadContent with the back buffer's size and
 * format. It then clears the screen and draws a full-screen quad through the EdgeDetect shader
 * using that texture and the current alpha. alpha moves by fadeSpeed per second and is clamped to
 * 0..1, and handleEvent changes the fade direction, speed or alpha. The effect must render after
 * the effects whose output it processes in the same frame.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    // fullscreen edge detection (sobel) with fade
    // aka oldschool mode
    class EdgeDetectEffect : DemoEffect
    {
        private Texture2D tex;
        private Effect fxEdgeDetect;
        private VertexBuffer vbQuad;
        private VertexDeclaration declQuad;

        /// <summary>
        /// Fade level in 0..1, passed to the shader as fAlpha.
        /// </summary>
        private float alpha;
        private long lastTime;

        //speed and direction (neg == fade out, pos == fade in)
        private float fadeSpeed;

        public EdgeDetectEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            // The effect starts faded out and moving outward, so nothing shows until a FadeIn
            // event reverses the direction.
            reset();
        }

        public override void reset()
        {
            base.reset();

            alpha = 0;
            fadeSpeed = -1f;
        }

        public override void init(long time)
        {
            base.init(time);

            lastTime = time;
        }

        public override void loadContent()
        {
            base.loadContent();

            PresentationParameters pp = device.PresentationParameters;
            int width = pp.BackBufferWidth;
            int height = pp.BackBufferHeight;
            SurfaceFormat format = pp.BackBufferFormat;
            // The resolve target has to match the back buffer, so its size and format come from
            // the presentation parameters.
            tex = new Texture2D(device, width, height, 1, ResourceUsage.ResolveTarget, 
                        format, ResourceManagementMode.Manual);

            fxEdgeDetect = content.Load<Effect>("Content/Effects/EdgeDetect");

            // Pass the texture dimensions to the effect
            // offsets are used for convolution later on
            fxEdgeDetect.Parameters["fRTDimensions"].SetValue(new Vector2(width, height));

            // Set the current technique
            fxEdgeDetect.CurrentTechnique =
                fxEdgeDetect.Techniques["EdgeDetectColour"];

            // Create the quad used for post-processing
            // (spans the whole screen, from -1 to +1)
            vbQuad = new VertexBuffer(graphics.GraphicsDevice,
                4 * VertexPositionColor.SizeInBytes,
                ResourceUsage.WriteOnly);
            // The corners run around the quad in fan order; vertex colours are left at their
            // default.
            VertexPositionColor[] vertices = new VertexPositionColor[4];
            vertices[0].Position = new Vector3(-1.0f, -1.0f, 0.0f);
            vertices[1].Position = new Vector3(-1.0f, 1.0f, 0.0f);
            vertices[2].Position = new Vector3(1.0f, 1.0f, 0.0f);
            vertices[3].Position = new Vector3(1.0f, -1.0f, 0.0f);
            vbQuad.SetData(vertices);

            declQuad = new VertexDeclaration(graphics.GraphicsDevice,
                                    VertexPositionColor.VertexElements);
        }

        /// <remarks>
        /// By applying SetAlpha *after* setting the texture,
        /// it's sure to take affect
        /// </remarks> 
        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            // fadeSpeed is in alpha units per second. For example, with fadeSpeed 1 and 16 ms
            // between frames, alpha rises by 0.016 and reaches 1 after about one second.
            alpha += fadeSpeed * (time - lastTime) * 0.001f;
            if (alpha > 1.0f)
                alpha = 1.0f;
            if (alpha < 0.0f)
                alpha = 0.0f;
            // lastTime advances only on active frames, so after a pause in activity the first step
            // covers the whole gap; the clamp limits its effect.
            lastTime = time;

            // Resolve rendertarget, copy current RenderTarget buffer
            // to our texture map.
            device.ResolveBackBuffer(tex);            

            // Clearing after the resolve keeps the scene, which now lives in tex, and the quad
            // then redraws it filtered.
            device.Clear(Color.Black);

            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

            // Bind post-processing vertex shader
            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionColor.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;

            fxEdgeDetect.Parameters["base_Tex"].SetValue(tex);
            fxEdgeDetect.Parameters["fAlpha"].SetValue(alpha);

            fxEdgeDetect.Begin();
            foreach (EffectPass pass in fxEdgeDetect.CurrentTechnique.Passes)
            {
                pass.Begin();

                // Two fan triangles from the four vertices cover clip space from -1 to 1.
                graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);

                pass.End();
            }
            fxEdgeDetect.End();

            // Depth state is restored for whatever draws after this quad.
            graphics.GraphicsDevice.RenderState.DepthBufferEnable = true;
            graphics.GraphicsDevice.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
            graphics.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        }

        /// <summary>
        /// Handles events in effect
        /// </summary>
        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);
            switch (ev.type)
            {
                case eType.FadeIn:
                    // FadeIn and FadeOut change only the sign and keep the magnitude.
                    fadeSpeed = Math.Abs(fadeSpeed);
                    break;
                case eType.FadeOut:
                    fadeSpeed = -Math.Abs(fadeSpeed);
                    break;
                case eType.FadeSpeed:
                    // The new magnitude keeps the current direction: fadeSpeed -1 with par1 2
                    // gives -2. When fadeSpeed is 0, Math.Sign returns 0, so par1 is used as
                    // given, sign included.
                    fadeSpeed = Math.Sign(fadeSpeed) * Math.Abs(ev.par1);
                    if(fadeSpeed==0)
                        fadeSpeed = ev.par1;
                    break;
                case eType.FadeAlpha:
                    // Sets alpha directly; the next render applies the fade step and then clamps
                    // it to 0..1.
                    alpha = ev.par1;
                    break;
            }
        }

    }
}
