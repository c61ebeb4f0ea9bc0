/*
 * Draws a full-screen rectangle in fadeCol whose alpha is scaled by a mix value, giving a flash or
 * fade over the scene. loadContent builds a one-pixel white texture that the sprite batch
 * stretches over the viewport. render computes the mix from the time since startTime, either from
 * an attached interpolator or as a linear ramp over duration. Events set the duration, direction,
 * colour and interpolator.
 */
using SkinnedModel;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Demo
{
    class FlashEffect : DemoEffect
    {
        Vector4 fadeCol = new Vector4(1, 1, 1, 1);
        SpriteBatch spriteBatch;

        Texture2D tex;

        int duration;
        bool fadeIn;
        Interpolator interpolator = null;

        public FlashEffect(Game game,
                GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            // Gives every field its default before any event arrives.
            reset();
        }

        public override void loadContent()
        {
            base.loadContent();

            spriteBatch = new SpriteBatch(graphics.GraphicsDevice);

            // A single Luminance8 texel of 255 is white, so the sprite's colour alone decides what
            // is drawn.
            tex = new Texture2D(device, 1, 1, 0, ResourceUsage.AutoGenerateMipMap, SurfaceFormat.Luminance8);
            byte[] data = {
                            255,
                        };
            tex.SetData<byte>(data);

        }

        public override void reset()
        {
            base.reset();

            fadeCol = new Vector4(1, 1, 1, 1);
            duration = 100;
            fadeIn = false;
            interpolator = null;
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);

            switch (ev.type)
            {
                case eType.FlashDuration:
                        duration = (int)ev.par1;
                    break;
                case eType.FlashFadeDirection:
                        // Only exactly 1 selects fade-in; any other value fades out.
                        fadeIn = ev.par1 == 1;
                    break;
                case eType.FlashColor:
                        fadeCol = new Vector4(ev.par1, ev.par2, ev.par3, ev.par4);
                    break;
                case eType.SetInterpolator:
                    interpolator = ev.subEffParam;
                    break;
            }
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            long delay = time - startTime;
            float fClrMix;

            if (interpolator != null)
            {
                fClrMix = interpolator.getValue(delay);
            }
            else
            {
                if (fadeIn)
                {
                    // Lerp does not clamp: with duration 100, a delay of 50 gives 0.5, but a delay
                    // of 150 gives 1.5 here or -0.5 in the fade-out branch.
                    fClrMix = MathHelper.Lerp(0, 1, (float)delay / (float)duration);
                }
                else
                {
                    fClrMix = MathHelper.Lerp(1, 0, (float)delay / (float)duration);
                }
            }

            spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None);
            // Alpha is fadeCol.W times the mix, so the default white fade-out starts fully white
            // and clears over duration.
            spriteBatch.Draw(tex, new Rectangle(0, 0, 
                device.Viewport.Width, device.Viewport.Height),
                new Color(new Vector4( fadeCol.X, fadeCol.Y, fadeCol.Z, fadeCol.W * fClrMix )) );
            spriteBatch.End();
        }
    }
}
