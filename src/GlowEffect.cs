using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    /// <summary>
    /// Glow over everything drawn before it: the bright part of the frame, blurred, is added back
    /// through Demo.fs.
    /// </summary>
    class GlowEffect : DemoEffect
    {
        // threshold, blurriness, strength; GlowPreset n picks row n
        public static readonly float[,] PRESETS = {
            { 0.8f, 1.0f, 0.5f },   // 0: faint
            { 0.6f, 2.0f, 1.0f },   // 1: normal
            { 0.5f, 3.0f, 1.2f },   // 2: soft and strong
            { 0.7f, 1.5f, 0.8f },   // 3: light
            { 0.4f, 4.0f, 1.5f },   // 4: heavy
            { 0.3f, 2.0f, 1.0f },   // 5: wide
            { 0.9f, 4.0f, 2.0f }    // 6: highlights only, bright halo
        };

        public int preset;

        public GlowEffect(Game game, GraphicsDeviceManager graphics)
            : base(game, graphics)
        {
            reset();
        }

        public override void reset()
        {
            base.reset();
            preset = 0;
        }

        public override void handleEvent(DemoEvent ev)
        {
            base.handleEvent(ev);

            switch (ev.type)
            {
                case eType.GlowPreset:
                    preset = (int)(ev.par1 + 0.5f);
                    break;
            }
        }

        public override void render(long time)
        {
            if (!isActive)
                return;

            base.render(time);

            Demo.fs.resolveBackBuffer();
            Demo.fs.brightPass(PRESETS[preset, 0]);
            Demo.fs.blur(PRESETS[preset, 1]);
            Demo.fs.addGlow(PRESETS[preset, 2]);
        }
    }
}
