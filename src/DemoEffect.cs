/*
 * Base class for timed effects, holding the graphics objects, an on/off flag, a start time and a
 * speed factor. handleEvent acts on the Init, Begin, InitAndBegin, End and Speed events.
 * Subclasses call base.handleEvent first, then act on their own event types. Subclass render
 * methods return early while isActive is false.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Demo
{
    /// <summary>
    /// Base of every effect: a timeline loads, resets and renders it, and hands it the events
    /// addressed to its name.
    /// </summary>
    class DemoEffect
    {
        /// <summary>
        /// Lists every event kind of the timeline, but only five are handled here. Subclass
        /// overrides read the others.
        /// </summary>
        public enum eType
        {
            Begin,
            End,
            Init,
            InitAndBegin,
            StopDemo,
            Speed,
            SelectCamera,
            InitCamera,
            ShakeStart,
            SetTexture,
            SetInterpolator,
            ImageRect,
            ImageBlend,
            FlashDuration,
            FlashFadeDirection,
            FlashColor,
            FadeIn,
            FadeOut,
            FadeSpeed,
            FadeAlpha,
            FadeType,
            FadeDirection,
            GlowPreset,
            TextMessage,
            TextPos,
            TextSpeed,
            WavesLandSpeed,
            WavesLandHeight,
            WavesLandHeightTarget,
            StartAnimation,
            StopAnimation,
            BoidsBehaviour,
            RobotAnim
        }

        public Game game;
        public GraphicsDeviceManager graphics;
        public GraphicsDevice device;
        public ContentManager content;

        public bool isActive;
        public long startTime;
        public float speed;

        public DemoEffect(Game game, GraphicsDeviceManager graphics)
        {
            this.game = game;
            this.graphics = graphics;
            device = graphics.GraphicsDevice;
            // Each effect gets its own ContentManager, so unloadContent releases only what this
            // effect loaded.
            content = new ContentManager(game.Services);
            isActive = false;
            startTime = 0;
            speed = 1.0f;
        }

        public virtual void loadContent()
        {
        }

        public virtual void unloadContent()
        {
            content.Unload();
        }

        /// <summary>
        /// Brings back the constructor's values; subclasses extend it and call it from their own
        /// constructors.
        /// </summary>
        public virtual void reset()
        {
            isActive = false;
            startTime = 0;
            speed = 1.0f;
        }

        // Parameters set by events stay; only the start time moves.
        public virtual void init(long time)
        {
            startTime = time;
        }

        public virtual void render(long time)
        {
        }

        /// <summary>
        /// Event types not matched here are ignored, which lets one event list reach every effect.
        /// </summary>
        public virtual void handleEvent(DemoEvent ev)
        {
            switch (ev.type)
            {
                case eType.Init:
                    init(ev.time);
                    break;
                case eType.Begin:
                    isActive = true;
                    break;
                case eType.InitAndBegin:
                    // Init runs first so startTime is set when the effect turns active.
                    init(ev.time);
                    isActive = true;
                    break;
                case eType.End:
                    isActive = false;
                    break;
                case eType.Speed:
                    // par1 is a multiplier; RobotScene scales its frame step, clock and camera
                    // speeds by it.
                    speed = ev.par1;
                    break;
            }
        }
    }
}
