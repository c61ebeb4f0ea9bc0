/*
 * Draws one texture into a rectangle of the viewport with SpriteBatch. The texture is chosen by
 * name from a set that is loaded in advance. Events set the rectangle, blend mode, texture and an
 * optional interpolator. render uses the interpolator's value at the time since start as the
 * sprite's alpha, or 1 when there is no interpolator.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    /// <summary>
    /// Draws one picture (+ maybe effect)
    /// </summary>
    class ImageEffect : DemoEffect
    {
        private SpriteBatch spriteBatch;
        private Texture2D tex;
        private Rectangle targetRect;
        private SpriteBlendMode blendMode;

        //interpolator to smoothly fade in and out
        private Interpolator interpolator;

        /// <summary>
        /// Keys are the asset names given to the constructor, and values stay null until
        /// loadContent; duplicate names collapse into one entry.
        /// </summary>
        private Dictionary<string, Texture2D> textures;
        private Texture2D currentTex;

        public ImageEffect(Game game, GraphicsDeviceManager graphics, params string[] textures)
            : base(game, graphics)
        {
            reset();
            interpolator = null;
            this.textures = new Dictionary<string, Texture2D>();
            for (int i = 0; i < textures.Length; i++)
                this.textures[textures[i]] = null;
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);
            switch (ev.type)
            {
                case eType.ImageRect:
                    Viewport v = device.Viewport;
                    int w = v.Width;
                    int h = v.Height;
                    // Parameters are fractions of the viewport.
                    targetRect = new Rectangle((int)(w*ev.par1), (int)(h*ev.par2), (int)(w*ev.par3), (int)(h*ev.par4));
                    break;
                case eType.ImageBlend:
                    // Any other string leaves the current mode unchanged; only reset returns it to
                    // AlphaBlend.
                    if (ev.sParam == "Additive")
                        blendMode = SpriteBlendMode.Additive;
                    break;
                case eType.SetInterpolator:
                    interpolator = ev.subEffParam;
                    break;
                case eType.SetTexture:
                    // An unknown name sets currentTex to null, because TryGetValue writes the
                    // default value when the lookup fails.
                    textures.TryGetValue(ev.sParam, out currentTex);
                    break;
            }
        }

        public override void loadContent()
        {
            base.loadContent();

            // Keys are copied first because assigning dictionary values while enumerating Keys
            // invalidates the enumerator.
            string[] keys = new string[textures.Count];
            int j = 0;
            foreach (string s in textures.Keys)
            {
                keys[j++] = s;
            }
            for (int i = 0; i < keys.Length; i++)
            {
                textures[keys[i]] = content.Load<Texture2D>(keys[i]);
            }

            spriteBatch = new SpriteBatch(graphics.GraphicsDevice);
        }

        public override void reset()
        {
            base.reset();
            targetRect = new Rectangle(0, 0, graphics.GraphicsDevice.Viewport.Width, graphics.GraphicsDevice.Viewport.Height);
            blendMode = SpriteBlendMode.AlphaBlend;
            currentTex = null;
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            Viewport v = device.Viewport;
            int w = v.Width;
            int h = v.Height;

            float a = 1.0f;
            // Interpolator time is measured from the effect's start, in the same units as the
            // timeline time.
            if(interpolator!=null)
                a = interpolator.getValue(time - this.startTime);

            device.RenderState.AlphaTestEnable = false;

            // SaveStateMode.None leaves the sprite render states on the device after End.
            spriteBatch.Begin(blendMode, SpriteSortMode.Deferred, SaveStateMode.None);
            spriteBatch.Draw(currentTex, targetRect, new Color(new Vector4(1,1,1,a)));
            spriteBatch.End();
        }

    }
}
