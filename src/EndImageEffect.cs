/*
 * Draws a closing image. A blurred copy of a background texture is mixed by a shader with
 * foreground, light and logo textures on a full-screen quad. The blur fades out as time passes.
 * loadContent must run before render, because it creates the shaders, the two render targets, the
 * textures and the quad. Each blur call renders a horizontal pass into rtBlurred[0], then a
 * vertical pass into rtBlurred[1]. rtBlurred[1] is both the output of blur and the input to its
 * second call in render.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class EndImageEffect : DemoEffect
    {
	/// <summary>
	/// Scales elapsed seconds into t. At 0.25, t reaches 1 after 4 seconds, and blur reaches zero
	/// there.
	/// </summary>
	const float ZOOM_SPEED = 0.25f;
	Effect fxBlur, fxEndImage;
	Texture2D texForeground, texBackground, texLight, texLogo;
	/// <summary>
	/// Index 0 holds the horizontal pass, index 1 the finished two-pass result.
	/// </summary>
	RenderTarget2D[] rtBlurred;

	VertexBuffer vbQuad;
	VertexDeclaration declQuad;

	public EndImageEffect(Game game, GraphicsDeviceManager graphics) : base(game, graphics)
	{
	    // Only the array is made here; the targets need the device and are created in loadContent.
	    rtBlurred = new RenderTarget2D[2];
	}

	public override void loadContent()
	{
	    base.loadContent();

	    fxBlur = content.Load<Effect>("Content/Effects/Blur");
	    fxEndImage = content.Load<Effect>("Content/Effects/EndImage");

	    int w = graphics.GraphicsDevice.Viewport.Width;
	    int h = graphics.GraphicsDevice.Viewport.Height;

	    fxBlur.Parameters["fViewportDimensions"].SetValue(
		    new Vector2(w, h));
	    fxEndImage.Parameters["fRTDimensions"].SetValue(
		    new Vector2(w, h));

	    rtBlurred[0] = new RenderTarget2D(graphics.GraphicsDevice,
		    w, h, 1, SurfaceFormat.Color);
	    rtBlurred[1] = new RenderTarget2D(graphics.GraphicsDevice,
		    w, h, 1, SurfaceFormat.Color);

	    texForeground = content.Load<Texture2D>("Content/Textures/endpic_1280_fore");
	    texBackground = content.Load<Texture2D>("Content/Textures/endpic_1280_back");
	    texLight = content.Load<Texture2D>("Content/Textures/endpic_1280_light");
	    texLogo = content.Load<Texture2D>("Content/Textures/logo_evoiddroid");

	    VertexPositionTexture[] vertices = new VertexPositionTexture[4];

	    // The corners go around the screen in order, so the fan draws two triangles, 0-1-2 and
	    // 0-2-3, that cover clip space.
	    vertices[0].Position = new Vector3(-1f, -1f, 0.5f);
	    vertices[1].Position = new Vector3(-1f, 1f, 0.5f);
	    vertices[2].Position = new Vector3(1f, 1f, 0.5f);
	    vertices[3].Position = new Vector3(1f, -1f, 0.5f);

	    // Maps x from -1..1 to u 0..1 and flips y. For example, corner (-1, 1) gets (0, 0), the
	    // texture's top-left.
	    for (int i = 0; i < vertices.Length; i++)
		vertices[i].TextureCoordinate = new Vector2(
			0.5f + 0.5f*vertices[i].Position.X, 
			0.5f - 0.5f*vertices[i].Position.Y);

	    vbQuad = new VertexBuffer(graphics.GraphicsDevice, 
		    VertexPositionTexture.SizeInBytes * vertices.Length, ResourceUsage.WriteOnly);

	    vbQuad.SetData<VertexPositionTexture>(vertices);

	    declQuad = new VertexDeclaration(graphics.GraphicsDevice, VertexPositionTexture.VertexElements);
	}

	void blur(Texture2D tex, float t)
	{
	    // Clamps t to 0..1 so fBlurriness stays between 0 and 4.
	    if (t > 1f) t = 1f;
	    else if (t < 0f) t = 0f;
	    
	    // DrawPrimitives draws from whatever is bound to stream 0, so the quad and its declaration
	    // are bound before each blur.
	    graphics.GraphicsDevice.Vertices[0].SetSource(vbQuad, 0, VertexPositionTexture.SizeInBytes);
	    graphics.GraphicsDevice.VertexDeclaration = declQuad;

	    // first pass: horizontal blurring
	    graphics.GraphicsDevice.SetRenderTarget(0, rtBlurred[0]);

	    // Blur falls as t rises: t=0 gives 4, t=0.5 gives 2, and t at or above 1 gives 0.
	    fxBlur.Parameters["fBlurriness"].SetValue(4f*(1f-t));
	    fxBlur.Parameters["base_Tex"].SetValue(tex);
	    fxBlur.CurrentTechnique = fxBlur.Techniques["BlurHorizontal"];

	    fxBlur.Begin();
	    foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
	    {
		pass.Begin();
		graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
		pass.End();
	    }
	    fxBlur.End();

	    // The resolve makes the drawn pass readable through GetTexture for the next step.
	    graphics.GraphicsDevice.ResolveRenderTarget(0);

	    // second pass: vertical blurring
	    graphics.GraphicsDevice.SetRenderTarget(0, rtBlurred[1]);

	    // The vertical pass reads the horizontal result, so together the two passes blur in both
	    // directions.
	    fxBlur.Parameters["base_Tex"].SetValue(rtBlurred[0].GetTexture());
	    fxBlur.CurrentTechnique = fxBlur.Techniques["BlurVertical"];

	    fxBlur.Begin();
	    foreach (EffectPass pass in fxBlur.CurrentTechnique.Passes)
	    {
		pass.Begin();
		graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
		pass.End();
	    }
	    fxBlur.End();

	    graphics.GraphicsDevice.ResolveRenderTarget(0);
	}

	public override void render(long time)
	{
	    if (!isActive)
		return;

	    base.render(time);

	    // Milliseconds become seconds, then are scaled. For example, 2000 ms gives 2 * 0.25 = 0.5.
	    float t = ((float)(time-startTime)*0.001f)*ZOOM_SPEED;

	    // Blending and alpha testing are off, so each blur pass overwrites its target fully.
	    graphics.GraphicsDevice.RenderState.AlphaBlendEnable = false;
	    graphics.GraphicsDevice.RenderState.AlphaTestEnable = false;

	    blur(texBackground, t);
	    // Blurs the already blurred background a second time.
	    blur(rtBlurred[1].GetTexture(), t);

	    // Drawing returns to the back buffer for the final composite.
	    graphics.GraphicsDevice.SetRenderTarget(0, null);

	    fxEndImage.Parameters["back_Tex"].SetValue(rtBlurred[1].GetTexture());
	    fxEndImage.Parameters["fore_Tex"].SetValue(texForeground);
	    fxEndImage.Parameters["light_Tex"].SetValue(texLight);
	    fxEndImage.Parameters["logo_Tex"].SetValue(texLogo);

	    // fT is not clamped here, so the shader sees t keep growing past 1.
	    fxEndImage.Parameters["fT"].SetValue(t);

	    fxEndImage.Begin();
	    foreach (EffectPass pass in fxEndImage.CurrentTechnique.Passes)
	    {
		pass.Begin();
		graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
		pass.End();
	    }
	    fxEndImage.End();
	}
    }
}
