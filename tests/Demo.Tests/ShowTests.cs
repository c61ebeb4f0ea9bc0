/*
 * Builds the whole Demo through DemoHarness and checks it end to end. Startup must create the
 * device buffers, the static vsm and fs, every effect in order, and a playing cue. The show must
 * play to its exit, and unload must stop the music. The gamepad must hide the drawing while Y is
 * held and exit on Back. The timeline must keep its events sorted and start effects at the right
 * times, glow presets must come from the events, and Music must start and restart the way the last
 * test asserts. The gamepad is shared state, so the test that sets it clears it again in a finally
 * block.
 */
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Demo.Tests
{
    // The show as Program and Demo join it: start, playback, gamepad, timeline, glow and music.
    public class ShowTests
    {
        static Cue cue(DemoHarness h)
        {
            // The cue sits two private fields deep: Demo's music field holds a Music, and that
            // object's own music field holds the Cue.
            return DemoHarness.field<Cue>(DemoHarness.field<Music>(h, "music"), "music");
        }

        [Fact]
        public void startBuildsTheDeviceLoadsEveryEffectAndPlaysTheMusic()
        {
            DemoHarness h = new DemoHarness();
            GraphicsDevice device = h.manager.GraphicsDevice;

            Assert.Equal(1280, device.PresentationParameters.BackBufferWidth);
            Assert.Equal(720, device.PresentationParameters.BackBufferHeight);
            Assert.Equal(1280, device.DepthStencilBuffer.Width);
            // The depth-stencil buffer is asserted at 1280 × 1024, taller than the 1280 × 720 back
            // buffer.
            Assert.Equal(1024, device.DepthStencilBuffer.Height);
            Assert.NotNull(Demo.vsm);
            Assert.NotNull(Demo.fs);

            string[] names = { "scroll", "claws", "tunnel", "robot", "beebox", "waves", "liquid", "metal",
                "splines", "glow", "wipe", "endimg", "edge", "image", "fade", "change", "text", "flash",
                "blackbars", "stats" };
            // Assert.Equal compares the two sequences in order, so the effects must be listed in
            // exactly this order.
            Assert.Equal(names, h.timeline.effects.Keys);
            Assert.NotNull(DemoHarness.field<SpriteFont>(h.timeline.effects["stats"], "spriteFont"));
            Assert.NotNull(DemoHarness.field<Model>(h.timeline.effects["claws"], "model"));

            // Constructing the harness is enough to start the cue named demotest.
            Assert.Equal("demotest", cue(h).Name);
            Assert.True(cue(h).IsPlaying);
        }

        [Fact]
        public void theWholeShowPlaysToStopDemoAndUnloadStopsTheMusic()
        {
            DemoHarness h = new DemoHarness();
            // In 50 ms frames the last render before StopDemo at 305000 is 304950, and the show
            // must not request exit until that event.
            DemoHarness.play(h.timeline, 0, 304950, 50);
            Assert.False(h.IsExiting);

            h.timeline.render(305000);
            Assert.True(h.IsExiting);

            Cue music = cue(h);
            // The cue is captured before unload so its state can be read after Demo has unloaded.
            h.unload();
            Assert.True(music.IsStopped);
            Assert.False(music.IsPlaying);
        }

        [Fact]
        public void backExitsAndYHeldDrawsNothingWhileTheTimerRunsOn()
        {
            DemoHarness h = new DemoHarness();
            SpriteBatch bars = DemoHarness.field<SpriteBatch>(h.timeline.effects["blackbars"], "spriteBatch");
            SpriteBatch fade = DemoHarness.field<SpriteBatch>(h.timeline.effects["fade"], "spriteBatch");
            try
            {
                h.frame();
                // An ordinary frame draws one item through the black bars batch.
                Assert.Single(bars.Items);

                GamePad.SetState(PlayerIndex.One, new GamePadState(new GamePadButtons(Buttons.Y)));
                bars.Items.Clear();
                // The items are cleared before this frame, so an empty batch shows that holding Y
                // drew nothing in the frame.
                h.frame();
                Assert.Empty(bars.Items);
                Assert.False(h.IsExiting);

                // the fade from black started at 0 and lasts 15000 ms: 300 ms take 2% off
                Thread.Sleep(300);
                GamePad.SetState(PlayerIndex.One, new GamePadState());
                h.frame();
                Assert.Single(bars.Items);
                Assert.InRange(fade.Items[0].Color.A, 0, 250);

                GamePad.SetState(PlayerIndex.One, new GamePadState(new GamePadButtons(Buttons.Back)));
                // Back alone is enough to make Demo request exit.
                h.frame();
                Assert.True(h.IsExiting);
            }
            finally
            {
                // Tests run one at a time and share the pad, so it is released here even when an
                // assert fails.
                GamePad.SetState(PlayerIndex.One, new GamePadState());
            }
        }

        [Fact]
        public void timelineDispatchesSortedEventsToTheirEffectsWhenTheirTimeComes()
        {
            DemoHarness h = new DemoHarness();
            Timeline t = h.timeline;
            // Every event must be no earlier than the one before it.
            for (int i = 1; i < t.events.Count; i++)
                Assert.True(t.events[i - 1].time <= t.events[i].time);

            DemoEffect change = t.effects["change"], splines = t.effects["splines"];
            DemoEffect flash = t.effects["flash"], glow = t.effects["glow"], robot = t.effects["robot"];

            t.render(0);
            Assert.True(splines.isActive);
            Assert.True(glow.isActive);
            t.render(40699);
            Assert.False(change.isActive);

            // Change stays off at 40699 and starts exactly at 40700, taking that time as
            // startTime, while glow keeps its start of 0.
            t.render(40700);
            Assert.True(change.isActive);
            Assert.Equal(40700, change.startTime);
            Assert.Equal(0, glow.startTime);

            t.render(42713);
            Assert.False(splines.isActive);
            Assert.Equal(42713, flash.startTime);
            // events of one time keep the order they were added in: claws selects camera 1, then shakes it
            Assert.True(DemoHarness.field<bool>(DemoHarness.field<Camera>(t.effects["claws"], "currentCam"), "isShaking"));

            // Flash starts again at 58969 and takes the new time as its startTime.
            t.render(58969);
            Assert.Equal(58969, flash.startTime);
            Assert.True(flash.isActive);

            t.render(209331);
            // By 209331 an event has set the robot's speed to 1.8.
            Assert.Equal(1.8f, robot.speed);
        }

        [Fact]
        public void glowRunsItsPassesWithThePresetTheEventsChose()
        {
            DemoHarness h = new DemoHarness();
            EffectParameter threshold = Demo.fs.fx.Parameters["fThreshold"];
            EffectParameter strength = Demo.fs.fx.Parameters["fStrength"];

            h.timeline.render(0);
            // Column 0 of a PRESETS row is compared with fThreshold and column 2 with fStrength.
            // Row 6 applies from time 0, and row 1 takes over at 42713.
            Assert.Equal(GlowEffect.PRESETS[6, 0], threshold.GetValueSingle());
            Assert.Equal(GlowEffect.PRESETS[6, 2], strength.GetValueSingle());

            h.timeline.render(42713);
            Assert.Equal(GlowEffect.PRESETS[1, 0], threshold.GetValueSingle());
        }

        [Fact]
        public void glowPresetReplacesTheOldAndAnInactiveGlowRunsNoPass()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect glow = h.timeline.effects["glow"];
            EffectParameter threshold = Demo.fs.fx.Parameters["fThreshold"];

            DemoHarness.send(glow, 0, DemoEffect.eType.InitAndBegin);
            DemoHarness.send(glow, 0, DemoEffect.eType.GlowPreset, 2);
            // Two presets at one time: the later one, 5, must be the one the render applies.
            DemoHarness.send(glow, 0, DemoEffect.eType.GlowPreset, 5);
            glow.render(0);
            Assert.Equal(GlowEffect.PRESETS[5, 0], threshold.GetValueSingle());

            DemoHarness.send(glow, 100, DemoEffect.eType.End);
            // A value no preset gives is written by hand. It survives the render after End, so a
            // glow that is not active sets no parameters.
            threshold.SetValue(-1f);
            glow.render(100);
            Assert.Equal(-1f, threshold.GetValueSingle());
        }

        [Fact]
        public void musicStartsOnceAndPlaysAnewAfterStop()
        {
            DemoHarness h = new DemoHarness();
            Music music = DemoHarness.field<Music>(h, "music");
            Cue first = cue(h);

            // Starting while the music plays keeps the same cue. After a stop, starting again must
            // create a new cue that is playing.
            music.startMusic();
            Assert.Same(first, cue(h));

            music.stopMusic();
            Assert.True(first.IsStopped);

            music.startMusic();
            Assert.NotSame(first, cue(h));
            Assert.True(cue(h).IsPlaying);
        }
    }
}
