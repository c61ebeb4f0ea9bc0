/*
 * Cross-fades from whatever is already on the back buffer to a loaded image by drawing a
 * full-screen quad through a shader that blends the two textures by a progress value t.
 * loadContent must run first: it loads the image and shader, creates a resolve texture matching
 * the back buffer, and builds the quad. reset sets the fade state and init records the start time.
 * Each active render advances t by the elapsed time, clamps it, copies the current frame into
 * texBackbuffer and draws over it. Timeline events change the direction, speed, swipe direction,
 * shader technique or t itself.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Demo
{
    class ChangeImageEffect : DemoEffect
    {
        Texture2D texImage = null;
        Texture2D texBackbuffer = null;
        string imageName;

        VertexDeclaration declQuad;
        VertexBuffer vbQuad;

        Effect fxImage = null;

        bool isFadingIn;
        float t;
        long lastTime;
        float fadeSpeed;

        public ChangeImageEffect(Game game,
                GraphicsDeviceManager graphics,
                string imageName)
            : base(game, graphics)
        {
            this.imageName = imageName;
        }

        public override void loadContent()
        {
            base.loadContent();

            texImage = content.Load<Texture2D>(imageName);

            PresentationParameters p = graphics.GraphicsDevice.PresentationParameters;
            int nWidth = p.BackBufferWidth;
            int nHeight = p.BackBufferHeight;
            SurfaceFormat format = p.BackBufferFormat;
            // Matches the back buffer's size and format so that ResolveBackBuffer in render can
            // copy the finished frame into it.
            texBackbuffer = new Texture2D(graphics.GraphicsDevice, nWidth, nHeight, 1, ResourceUsage.ResolveTarget, format, ResourceManagementMode.Manual);

            fxImage = content.Load<Effect>("Content/Effects/ChangeImage");
            fxImage.Parameters["fRTDimensions"].SetValue( new Vector2( nWidth, nHeight ));

            VertexPositionTexture[] quad = new VertexPositionTexture[4];
            // Clip-space corners in fan order (-1,-1), (-1,1), (1,1), (1,-1), so two fan triangles
            // cover the whole screen.
            quad[0].Position = new Vector3(-1, -1, 0.5f);
            quad[1].Position = new Vector3(-1, 1, 0.5f);
            quad[2].Position = new Vector3(1, 1, 0.5f);
            quad[3].Position = new Vector3(1, -1, 0.5f);

            // Maps clip space to texture space with Y flipped: corner (-1,-1) gets UV (0,1) and
            // corner (1,1) gets UV (0,0).
            for (int i = 0; i < quad.Length; i++)
                quad[i].TextureCoordinate = new Vector2(0.5f + 0.5f * quad[i].Position.X,
                                                    0.5f - 0.5f * quad[i].Position.Y);

            vbQuad = new VertexBuffer(graphics.GraphicsDevice,
                VertexPositionTexture.SizeInBytes * quad.Length,
                ResourceUsage.WriteOnly);
            vbQuad.SetData<VertexPositionTexture>(quad);

            declQuad = new VertexDeclaration(graphics.GraphicsDevice,
                                            VertexPositionTexture.VertexElements);

        }

        public override void reset()
        {
            base.reset();

            isFadingIn = true;
            t = 0;
            // fadeSpeed is in units of t per second, so at 0.5 a full fade from 0 to 1 takes two
            // seconds.
            fadeSpeed = 0.5f;
        }

        public override void init(long time)
        {
            base.init(time);

            // Without this, the first render would measure its elapsed time from an unset
            // lastTime.
            lastTime = time;
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            // Time is in milliseconds: a 40 ms frame at fadeSpeed 0.5 changes t by 40 * 0.001 *
            // 0.5 = 0.02.
            if (isFadingIn)
                t += (float)(time - lastTime) * 0.001f * fadeSpeed;
            else
                t -= (float)(time - lastTime) * 0.001f * fadeSpeed;

            // Saturate t between 0 and 1
            if (t < 0) t = 0;
            else if (t > 1) t = 1;

            fxImage.Parameters["fT"].SetValue(t);

            // With blending off, the quad replaces the frame with the shader output rather than
            // mixing with it.
            graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

            // Must come before the quad is drawn, since the quad covers the screen and the shader
            // reads this copy as from_Tex.
            graphics.GraphicsDevice.ResolveBackBuffer( texBackbuffer, 0 );

            graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad,
                0, VertexPositionTexture.SizeInBytes);
            graphics.GraphicsDevice.VertexDeclaration = declQuad;


            fxImage.Parameters["from_Tex"].SetValue(texBackbuffer);
            fxImage.Parameters["to_Tex"].SetValue(texImage);

            fxImage.Begin();
            foreach (EffectPass pass in fxImage.CurrentTechnique.Passes)
            {
                pass.Begin();
                    graphics.GraphicsDevice.DrawPrimitives(
                        PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fxImage.End();

            // Inactive frames return before this line, so the first active frame after a pause
            // counts the whole paused time, which the clamp above keeps within 0 to 1.
            lastTime = time;
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);

            switch (ev.type)
            {
                case eType.FadeIn:
                    isFadingIn = true;
                    break;
                case eType.FadeOut:
                    isFadingIn = false;
                    break;
                case eType.FadeSpeed:
                    fadeSpeed = ev.par1;
                    break;
                case eType.FadeDirection:
                    fxImage.Parameters["fSwipeDir"].SetValue(
                            new Vector2(ev.par1, ev.par2) );
                    break;
                case eType.FadeType:
                    // Rounds par1 to the nearest integer, so 0.6 selects ZoomFrom; any result
                    // other than 0, 1 or 2 leaves the technique unchanged.
                    int nType = (int)(ev.par1 + 0.5f);
                    if (nType == 0)
                        fxImage.CurrentTechnique = fxImage.Techniques["Circles"];
                    else if (nType == 1)
                        fxImage.CurrentTechnique = fxImage.Techniques["ZoomFrom"];
                    else if (nType == 2)
                        fxImage.CurrentTechnique = fxImage.Techniques["ZoomTo"];
                    break;
                case eType.FadeAlpha:
                    // The next render still moves t by the elapsed time and clamps it.
                    t = ev.par1;
                    break;
            }
          
        }

        

    }
}
