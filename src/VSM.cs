/*
 * Runs a shadow-mapping pass with a shader effect, two 512x512 single-channel float render targets
 * and a lightmap texture. The expected order is SetLight and SetCamera, then BeginDepth, drawing
 * casters with the light's matrices into shadowmap, then EndDepth, then BeginNormal for the main
 * pass. EndDepth blurs the map three times by ping-ponging between the two targets, leaving the
 * result in bshadowmap. BeginNormal binds that blurred map, the lightmap and the camera matrices.
 * Blur is shared by these steps and draws one triangle into whatever target is current.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    public class VSM
    {

        public Effect fx = null;
        RenderTarget2D shadowmap = null;
        RenderTarget2D bshadowmap = null;
        VertexBuffer vb = null;
        VertexDeclaration vd = null;
        GraphicsDevice dev = null;
        Texture2D lightmap = null;

        Vector3 lightpos;
        Matrix lightview;
        Matrix lightviewproj;
        Matrix lightviewprojscale;

        Vector3 campos;
        Matrix view;
        Matrix viewproj;

        public VSM(GraphicsDevice dev, Microsoft.Xna.Framework.Content.ContentManager content)
        {
                this.dev = dev;

                fx = content.Load<Effect>("Content//Effects//vsm");
                // Single is a one-channel 32-bit float format, so stored depths are not quantised
                // to 8 bits.
                shadowmap = new RenderTarget2D(dev, 512, 512, 1, SurfaceFormat.Single);
                bshadowmap = new RenderTarget2D(dev, 512, 512, 1, SurfaceFormat.Single);

            // Three vertices of three floats at four bytes each: 36 bytes.
            vb = new VertexBuffer(dev, 3 * 3 * sizeof(float), ResourceUsage.WriteOnly);

            // Holds only positions, matching the one-element declaration below.
            float[] vb_array = {
                0.0f,-1.0f, 0.5f,
                2.0f, 1.0f, 0.5f,
                0.0f, 1.0f, 0.5f
            };
            vb.SetData<float>(vb_array);

            VertexElement[] veArray = new VertexElement[1];
            veArray[0] = new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0);

            vd = new VertexDeclaration(dev, veArray);

            lightmap = content.Load<Texture2D>("Content//Textures//lightmap");

        }

        public void Blur(Texture2D txtr)
        {

            // Reads txtr through sampler 0 and writes to whatever render target the caller has
            // already set.
            fx.CurrentTechnique = fx.Techniques["blur"];
            fx.Begin();
            fx.CurrentTechnique.Passes[0].Begin();

            Vector4 v = new Vector4();
            dev.VertexDeclaration = vd;
            dev.Vertices[0].SetSource(vb, 0, vd.GetVertexStrideSize(0));
            dev.RenderState.DepthBufferEnable = false;

            dev.Textures[0] = txtr;
            v.X = 0.0f;
            v.Y = 1.0f;
            v.Z = 1.0f;
            v.W = -1.0f;
            dev.SetVertexShaderConstant(0, v);
            // Pixel constants 0 to 3 hold tap offsets of 1.1 texels along both diagonals, then
            // horizontally, then vertically; for a 512-wide texture, 1.1 / 512 is about 0.00215 in
            // UV.
            v.X = -1.1f / (float)txtr.Width;
            v.Y = -1.1f / (float)txtr.Height;
            v.Z = 1.1f / (float)txtr.Width;
            v.W = 1.1f / (float)txtr.Height;
            dev.SetPixelShaderConstant(0, v);
            v.X = -1.1f / (float)txtr.Width;
            v.Y = 1.1f / (float)txtr.Height;
            v.Z = 1.1f / (float)txtr.Width;
            v.W = -1.1f / (float)txtr.Height;
            dev.SetPixelShaderConstant(1, v);
            v.X = -1.1f / (float)txtr.Width;
            v.Y = 0.0f;
            v.Z = 1.1f / (float)txtr.Width;
            v.W = 0.0f;
            dev.SetPixelShaderConstant(2, v);
            v.X = 0.0f;
            v.Y = -1.1f / (float)txtr.Height;
            v.Z = 0.0f;
            v.W = 1.1f / (float)txtr.Height;
            dev.SetPixelShaderConstant(3, v);

            // Point sampling reads exact texels, and clamping keeps taps past an edge from
            // wrapping to the opposite side.
            dev.SamplerStates[0].MinFilter = TextureFilter.Point;
            dev.SamplerStates[0].MagFilter = TextureFilter.Point;
            dev.SamplerStates[0].MipFilter = TextureFilter.None;
            dev.SamplerStates[0].AddressU = TextureAddressMode.Clamp;
            dev.SamplerStates[0].AddressV = TextureAddressMode.Clamp;
            dev.DrawPrimitives(PrimitiveType.TriangleList, 0, 1);

            fx.CurrentTechnique.Passes[0].End();
            fx.End();
        }

        public void SetLight(Vector3 pos, Vector3 target, float fov)
        {
            lightpos = pos;
            // fov is in degrees, converted using 3.1415; aspect 1 matches the square shadow map,
            // with near 1 and far 10000.
            Matrix proj = Matrix.CreatePerspectiveFieldOfView(fov * 3.1415f / 180.0f, 1.0f, 1.0f, 10000);
            Matrix blend = Matrix.Identity;
            blend.M11 = 0.5f; blend.M22 = -0.5f; blend.M31 = 0.5f; blend.M32 = 0.5f;

            lightview = Matrix.CreateLookAt(lightpos, target, new Vector3(0.0f, 1.0f, 0.0f));	//yup!!!
            lightviewprojscale = lightview * proj;
            lightviewproj = lightview * proj;

            // BeginNormal sets these three parameters again, because other code may change them
            // between the two calls.
            fx.Parameters["lightproject"].SetValue(lightviewprojscale);
            fx.Parameters["lightpos"].SetValue(lightpos);
            fx.Parameters["light"].SetValue(lightview);
        }

        public void SetCamera(Vector3 pos, Vector3 target, float fov)
        {
            campos = pos;
            // Uses a fixed 16:9 aspect.
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(fov * 3.1415f / 180.0f, 16.0f / 9.0f, 1.0f, 10000);

            view = Matrix.CreateLookAt(campos, target, new Vector3(0.0f, 1.0f, 0.0f));
            viewproj = view * projection;
        }

        /// <summary>
        /// For callers that already have matrices; campos is still needed for the campos parameter
        /// in BeginNormal.
        /// </summary>
        public void SetCamera(Matrix view, Matrix proj)
        {
            // The eye is the translation row of the inverse view matrix.
            Matrix inverse = Matrix.Invert(view);
            campos = new Vector3(inverse.M41, inverse.M42, inverse.M43);
            this.view = view;
            viewproj = view * proj;
        }

        public void BeginDepth()
        {
            dev.RenderState.DepthBufferEnable = true;
            dev.RenderState.DepthBufferWriteEnable = true;
            dev.RenderState.AlphaBlendEnable = false;
            dev.RenderState.AlphaTestEnable = false;

            // The depth pass uses the same viewproject and view parameters that BeginNormal later
            // fills with the camera's matrices.
            fx.Parameters["viewproject"].SetValue(lightviewproj);
            fx.Parameters["view"].SetValue(lightview);

            dev.RenderState.DepthBufferEnable = true;
            dev.SetRenderTarget(0, shadowmap);
            // Clears the map to 0 before any casters are drawn.
            dev.Clear(ClearOptions.Target | ClearOptions.Stencil | ClearOptions.DepthBuffer, new Color(0, 0, 0, 0), 1.0f, 0);
        }

        public void EndDepth()
        {
            // Makes shadowmap's texture readable before it is blurred.
            dev.ResolveRenderTarget(0);

            // A target cannot be read while it is bound, so each blur reads one target and writes
            // the other: shadowmap to bshadowmap, back to shadowmap, then to bshadowmap.
            dev.SetRenderTarget(0, bshadowmap);
            Blur(shadowmap.GetTexture());
            dev.ResolveRenderTarget(0);
            dev.SetRenderTarget(0, shadowmap);
            Blur(bshadowmap.GetTexture());
            dev.ResolveRenderTarget(0);
            dev.SetRenderTarget(0, bshadowmap);
            Blur(shadowmap.GetTexture());
            dev.ResolveRenderTarget(0);

            // Returns drawing to the back buffer.
            dev.SetRenderTarget(0, null);

            // Blur turned depth testing off, so it is switched back on for the main pass.
            dev.RenderState.DepthBufferEnable = true;
            dev.RenderState.DepthBufferWriteEnable = true;
        }

        public void BeginNormal()
        {
            dev.RenderState.AlphaBlendEnable = false;
            dev.RenderState.AlphaTestEnable = false;

            Vector4 v = new Vector4();
            // For a 512 map, const0 is (512, 512, 1/512, 0) and const1 is (1/512, 1/512, 0,
            // 1/512).
            v.X = bshadowmap.Width;
            v.Y = bshadowmap.Height;
            v.Z = 1.0f / bshadowmap.Width;
            v.W = 0.0f;
            fx.Parameters["const0"].SetValue(v);
            v.X = 1.0f / bshadowmap.Width;
            v.Y = 1.0f / bshadowmap.Height;
            v.Z = 0.0f;
            v.W = 1.0f / bshadowmap.Height;
            fx.Parameters["const1"].SetValue(v);

            fx.Parameters["viewproject"].SetValue(viewproj);
            fx.Parameters["campos"].SetValue(campos);
            fx.Parameters["view"].SetValue(view);
            fx.Parameters["tex_shadowmap"].SetValue(bshadowmap.GetTexture());
            fx.Parameters["tex_lightmap"].SetValue(lightmap);
            fx.Parameters["tex_tdiffuse"].SetValue(bshadowmap.GetTexture());

            // Clears only depth and stencil, keeping colour already drawn to the back buffer.
            dev.Clear(ClearOptions.DepthBuffer | ClearOptions.Stencil, Color.Yellow, 1.0f, 0);

            fx.Parameters["lightproject"].SetValue(lightviewprojscale);
            fx.Parameters["lightpos"].SetValue(lightpos);
            fx.Parameters["light"].SetValue(lightview);	//row major
        }
    }
}
