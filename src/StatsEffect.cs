/*
 * Draws the time since this effect began, as "t: " plus the difference, in white text near the
 * top-left corner at (32, 62). The sprite batch and font come from loadContent, which must run
 * before render. render does not call base.render.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    class StatsEffect : DemoEffect
    {
	SpriteBatch spriteBatch;
	SpriteFont spriteFont;

	public StatsEffect(Game game, GraphicsDeviceManager graphics) : base(game, graphics)
	{
	}

	public override void loadContent()
	{
	    base.loadContent();

	    spriteBatch = new SpriteBatch(device);
	    spriteFont = content.Load<SpriteFont>("Content/font");
	}

	public override void render(long time)
	{
	    if (!isActive)
		return;

	    long t = time-startTime;
	    string s = string.Format("t: {0}", t);
	    
	    spriteBatch.Begin();
	    spriteBatch.DrawString(spriteFont, s, new Vector2(32, 62), Color.White);
	    spriteBatch.End();
	}
    }
}
