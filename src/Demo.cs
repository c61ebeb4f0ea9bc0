/*
 * Hosts the demo. It sets up music, timer, 1280x720 graphics and the DemoTimeline, and creates the
 * shared VSM and FullScreen objects in Initialize. Each frame it renders the timeline at the
 * timer's time. Loading graphics content resets the timeline and starts music and timer again, and
 * holding Y on the first gamepad stops drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Demo
{
    // wrapper for demo
    public class Demo : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        GraphicsDevice device;
        ContentManager content;

        Music music;
        Timer timer;
        Timeline timeline;
        bool pause;

        // global effects
        public static VSM vsm;
        /// <summary>
        /// These are static so effects can reach the shared instances as Demo.vsm and Demo.fs; they
        /// exist only after Initialize.
        /// </summary>
        public static FullScreen fs;

        public Demo() : base()
        {
            music = new Music(this);
            timer = new Timer();

            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            graphics.ApplyChanges();

            content = new ContentManager(Services);

            timeline = new DemoTimeline(this, graphics);

            pause = false;
        }

        protected override void Initialize()
        {
            device = graphics.GraphicsDevice;
            device.DepthStencilBuffer = new DepthStencilBuffer(device, 1280, 1024, DepthFormat.Depth24Stencil8);

            vsm = new VSM(device, content);
            fs = new FullScreen(device, content, 1);

            // vsm and fs are created before base.Initialize, which calls LoadGraphicsContent, so
            // effects loaded through the timeline can already use them.
            base.Initialize();
        }

        protected override void LoadGraphicsContent(bool loadAllContent)
        {
            if (loadAllContent)
            {
                timeline.loadContent();
            }

            // This runs on every call, including device resets where loadAllContent is false, so
            // the timeline is reset and music and timer are started again each time.
            timeline.reset();

            music.startMusic();
            timer.init();
        }

        protected override void UnloadGraphicsContent(bool unloadAllContent)
        {
            if (unloadAllContent == true)
            {
                content.Unload();
                timeline.unloadContent();
            }

            music.stopMusic();
        }

        protected override void Update(GameTime gameTime)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();

            // Pause is computed again every frame, so it lasts only while Y is held.
            if (GamePad.GetState(PlayerIndex.One).Buttons.Y == ButtonState.Pressed)
                pause = true;
            else
                pause = false;

            music.update();
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // The timeline is driven by the timer rather than by gameTime. While paused, nothing
            // is cleared or drawn, so the last frame stays on screen.
            long time = timer.getTime();
            if ( !pause ) 
            {
                graphics.GraphicsDevice.Clear(Color.Black);

                timeline.render(time);
                base.Draw(gameTime); 
            }
        }
    }
}
