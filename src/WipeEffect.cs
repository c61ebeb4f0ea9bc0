/*
 * Copies the current back buffer into a texture, clears the screen to black, and redraws the copy
 * as four vertical strips that wipe away one after another. Even strips slide down. Odd strips
 * squash upward toward the top. loadContent sizes the texture to the back buffer. reset sets the
 * speed, which stretches each strip's move over two seconds.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class WipeEffect : DemoEffect
    {
	SpriteBatch spriteBatch;
	Texture2D tex;

	public WipeEffect(Game game, GraphicsDeviceManager graphics) : base(game, graphics)
	{
	    // Calling reset here sets speed before the first render.
	    reset();
	}

	public override void loadContent()
	{
	    base.loadContent();
	    spriteBatch = new SpriteBatch(graphics.GraphicsDevice);

	    PresentationParameters presentParams =
		device.PresentationParameters;
	    int width = presentParams.BackBufferWidth;
	    int height = presentParams.BackBufferHeight;
	    SurfaceFormat format = presentParams.BackBufferFormat;

	    tex = new Texture2D(device, width, height, 1, ResourceUsage.ResolveTarget, format,
		    ResourceManagementMode.Manual);
	}

	public override void reset()
	{
	    base.reset();
	    speed = 0.5f;
	}

	public override void render(long time) 
	{
	    if (!isActive)
		return;

	    base.render(time);

	    float t = (float)(time-startTime)/1000.0f;
	    t *= speed;

	    // The frame must be captured before Clear erases it.
	    device.ResolveBackBuffer(tex);
	    device.Clear(Color.Black);

	    int width = device.Viewport.Width;
	    int height = device.Viewport.Height;

	    spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);

	    int numSplit = 4;
	    for (int i = 0; i < numSplit; i++)
	    {
		int x = width / numSplit * i;
		// SmoothStep clamps its amount to 0..1, so strip i moves while t runs from i to i + 1. For
		// example, with height 720 and t = 1.5, strip 1 has y = 360.
		int y = (int)MathHelper.SmoothStep(0.0f, height, Math.Max(t-i, 0.0f));

		// Even strips draw the top height-y rows shifted down by y. Odd strips squeeze the
		// full-height source into height-y rows at the top.
		if ((i % 2) == 0)
		    spriteBatch.Draw(tex, new Rectangle(x, y, width/numSplit, height-y),
			    new Rectangle(x, 0, width/numSplit, height-y), Color.White);
		else
		    spriteBatch.Draw(tex, new Rectangle(x, 0, width/numSplit, height-y),
			    new Rectangle(x, 0, width/numSplit, height), Color.White);
	    }

	    spriteBatch.End();
	}
    }
}
