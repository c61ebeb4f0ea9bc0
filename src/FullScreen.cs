using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    /// <summary>
    /// Shared full-screen post-process helper: copies the frame into a texture, works on it in
    /// smaller render targets and draws the result back over the screen with a quad.
    /// </summary>
    public class FullScreen
    {
        public Effect fx = null;
        GraphicsDevice dev = null;
        Texture2D texBackBuffer = null;
        RenderTarget2D[] rtWork = null;
        VertexBuffer vbQuad = null;
        VertexDeclaration declQuad = null;

        /// <param name="divisor">work targets are the back buffer's size divided by this</param>
        public FullScreen(GraphicsDevice dev, ContentManager content, int divisor)
        {
            this.dev = dev;

            PresentationParameters pp = dev.PresentationParameters;
            int width = pp.BackBufferWidth;
            int height = pp.BackBufferHeight;
            texBackBuffer = new Texture2D(dev, width, height, 1, ResourceUsage.ResolveTarget,
                pp.BackBufferFormat, ResourceManagementMode.Manual);

            // Two work targets ping-pong between the horizontal and vertical blur.
            rtWork = new RenderTarget2D[2];
            for (int i = 0; i < rtWork.Length; i++)
                rtWork[i] = new RenderTarget2D(dev, width / divisor, height / divisor, 1, pp.BackBufferFormat);

            fx = content.Load<Effect>("Content/Effects/FullScreen");
            fx.Parameters["fRTDimensions"].SetValue(new Vector2(width / divisor, height / divisor));

            VertexPositionTexture[] quad = new VertexPositionTexture[4];
            quad[0].Position = new Vector3(-1, -1, 0.5f);
            quad[1].Position = new Vector3(-1, 1, 0.5f);
            quad[2].Position = new Vector3(1, 1, 0.5f);
            quad[3].Position = new Vector3(1, -1, 0.5f);
            for (int i = 0; i < quad.Length; i++)
                quad[i].TextureCoordinate = new Vector2(0.5f + 0.5f * quad[i].Position.X,
                                                    0.5f - 0.5f * quad[i].Position.Y);

            vbQuad = new VertexBuffer(dev, VertexPositionTexture.SizeInBytes * quad.Length, ResourceUsage.WriteOnly);
            vbQuad.SetData<VertexPositionTexture>(quad);
            declQuad = new VertexDeclaration(dev, VertexPositionTexture.VertexElements);
        }

        /// <summary>
        /// Copies what was drawn so far this frame.
        /// </summary>
        public void resolveBackBuffer()
        {
            dev.ResolveBackBuffer(texBackBuffer);
        }

        /// <summary>
        /// Keeps the part of the frame brighter than threshold, in the first work target.
        /// </summary>
        public void brightPass(float threshold)
        {
            fx.Parameters["fThreshold"].SetValue(threshold);
            fx.Parameters["base_Tex"].SetValue(texBackBuffer);
            drawQuad(rtWork[0], "BrightPass");
        }

        /// <summary>
        /// Blurs the first work target horizontally into the second, then vertically back.
        /// </summary>
        public void blur(float blurriness)
        {
            fx.Parameters["fBlurriness"].SetValue(blurriness);
            fx.Parameters["base_Tex"].SetValue(rtWork[0].GetTexture());
            drawQuad(rtWork[1], "BlurHorizontal");
            fx.Parameters["base_Tex"].SetValue(rtWork[1].GetTexture());
            drawQuad(rtWork[0], "BlurVertical");
        }

        /// <summary>
        /// Draws the frame with the blurred bright part added over it, scaled by strength.
        /// </summary>
        public void addGlow(float strength)
        {
            fx.Parameters["fStrength"].SetValue(strength);
            fx.Parameters["base_Tex"].SetValue(texBackBuffer);
            fx.Parameters["glow_Tex"].SetValue(rtWork[0].GetTexture());
            drawQuad(null, "Combine");
        }

        // null target draws to the back buffer
        void drawQuad(RenderTarget2D target, string technique)
        {
            dev.SetRenderTarget(0, target);

            dev.RenderState.AlphaBlendEnable = false;
            dev.RenderState.AlphaTestEnable = false;
            dev.RenderState.DepthBufferEnable = false;
            dev.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
            dev.VertexDeclaration = declQuad;

            fx.CurrentTechnique = fx.Techniques[technique];
            fx.Begin();
            foreach (EffectPass pass in fx.CurrentTechnique.Passes)
            {
                pass.Begin();
                dev.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                pass.End();
            }
            fx.End();

            // A target must be resolved before its texture is read.
            if (target != null)
                dev.ResolveRenderTarget(0);

            dev.RenderState.DepthBufferEnable = true;
        }
    }
}
