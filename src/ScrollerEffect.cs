using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    /// <summary>
    /// Full-screen background layers that scroll sideways, each at its own speed and wrapping
    /// around. ShakeStart bounces them up and down for a moment.
    /// </summary>
    class ScrollerEffect : DemoEffect
    {
        SpriteBatch spriteBatch;
        Texture2D[] layers;

        // pixels per second, back layer first
        float[] layerSpeeds = { 40, 90, 180, 320 };

        bool isShaking;
        long startShakeTime;
        public long shakeDuration = 800;   // ms
        public float shakeAmplitude = 20;  // pixels, front layer

        // vertical offset of the last frame, before the per-layer scale
        public float shakeOffset;

        public ScrollerEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            reset();
        }

        public override void loadContent()
        {
            base.loadContent();
            spriteBatch = new SpriteBatch(device);
            layers = new Texture2D[layerSpeeds.Length];
            for (int i = 0; i < layers.Length; i++)
                layers[i] = content.Load<Texture2D>("Content/Textures/scroll_layer" + i);
        }

        public override void reset()
        {
            base.reset();
            isShaking = false;
            shakeOffset = 0;
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);
            if (ev.type == eType.ShakeStart)
            {
                startShakeTime = ev.time;
                isShaking = true;
            }
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            // Three bounces under a 1 - s² envelope, as in Camera: zero once the shake is over.
            shakeOffset = 0;
            if (isShaking)
            {
                float s = (float)(time - startShakeTime) / shakeDuration;
                if (s >= 1)
                    isShaking = false;
                else
                    shakeOffset = (float)Math.Cos(s * 3 * MathHelper.TwoPi) * (1 - s * s) * shakeAmplitude;
            }

            int width = device.Viewport.Width;
            int height = device.Viewport.Height;
            float t = (time - startTime) / 1000f * speed;

            spriteBatch.Begin(SpriteBlendMode.AlphaBlend);
            for (int i = 0; i < layers.Length; i++)
            {
                // Each layer is drawn twice side by side, so the screen stays covered as it wraps.
                int x = (int)(t * layerSpeeds[i] % width);
                if (x < 0)
                    x += width;
                // Front layers bounce more than the back ones.
                int y = (int)(shakeOffset * (i + 1) / layers.Length);
                spriteBatch.Draw(layers[i], new Rectangle(-x, y, width, height), Color.White);
                spriteBatch.Draw(layers[i], new Rectangle(width - x, y, width, height), Color.White);
            }
            spriteBatch.End();
        }
    }
}
