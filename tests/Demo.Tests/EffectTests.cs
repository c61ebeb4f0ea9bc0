/*
 * Runs the demo's effects through a fresh DemoHarness in each test. A test takes the effect from
 * the harness's timeline, or builds it and calls loadContent and reset itself, then sends it
 * DemoEvents at millisecond times and calls render at later times. Results are read from the stub
 * SpriteBatch's Items, which hold only the draws since the last Begin, and from private fields and
 * shader parameters fetched by name with DemoHarness.field. Expected rectangles are in a 1280 by
 * 720 screen, the size of a full-screen draw here. Demo.vsm is reached as a static member, so it
 * is not made per harness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;
using Xunit;
using E = Demo.DemoEffect.eType;

namespace Demo.Tests
{
    // Each effect as Demo loads it, driven by the events its timeline sends.
    public class EffectTests
    {
        /// <summary>
        /// Takes the effect the timeline built under this name and sends it InitAndBegin at the
        /// given time. The expected values below are counted from that start.
        /// </summary>
        static DemoEffect start(DemoHarness h, string name, long time)
        {
            DemoEffect e = h.timeline.effects[name];
            DemoHarness.send(e, time, E.InitAndBegin);
            return e;
        }

        static SpriteBatch batch(DemoEffect e)
        {
            // A SplineEffect keeps its batch in a field named batch, while the other effects use
            // spriteBatch.
            return DemoHarness.field<SpriteBatch>(e, e is SplineEffect ? "batch" : "spriteBatch");
        }

        static Effect fx(DemoEffect e, string name)
        {
            return DemoHarness.field<Effect>(e, name);
        }

        /// <summary>
        /// Builds the event by hand so that a string and an interpolator can be set on it, then
        /// hands it straight to handleEvent with no timeline in between.
        /// </summary>
        static void send(DemoEffect e, long time, E type, string sParam, Interpolator interpolator)
        {
            DemoEvent ev = new DemoEvent(time, null, type);
            ev.sParam = sParam;
            ev.subEffParam = interpolator;
            e.handleEvent(ev);
        }

        static SineInterpolation constant(float value)
        {
            // A single point at time 0. The tests expect this to give the same value at later
            // times too, as with 0.8 at 1200 ms in the flash test.
            SineInterpolation s = new SineInterpolation();
            s.addPoint(0, value);
            return s;
        }

        [Fact]
        public void flashAlphaFollowsDurationDirectionColourOrInterpolator()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect flash = start(h, "flash", 1000);
            DemoHarness.send(flash, 1000, E.FlashDuration, 800);
            DemoHarness.send(flash, 1000, E.FlashColor, 1, 0.5f, 0, 1);

            flash.render(1400);
            SpriteItem item = batch(flash).Items.Single();
            Assert.Equal(new Rectangle(0, 0, 1280, 720), item.Destination);
            // Expected colours go through the same Vector4-to-Color conversion, so each alpha's
            // byte rounding matches.
            Assert.Equal(new Color(new Vector4(1, 0.5f, 0, 0.5f)), item.Color);

            // With direction 1, the 1200 mark is 200 of 800 ms in and must give 0.25.
            DemoHarness.send(flash, 1000, E.FlashFadeDirection, 1);
            flash.render(1200);
            Assert.Equal(new Color(new Vector4(1, 0.5f, 0, 0.25f)).A, batch(flash).Items[0].Color.A);

            // An interpolator takes over from the duration: the constant 0.8 is expected at 1200,
            // where the timing alone gave 0.25.
            send(flash, 1000, E.SetInterpolator, null, constant(0.8f));
            flash.render(1200);
            Assert.Equal(new Color(new Vector4(1, 0.5f, 0, 0.8f)).A, batch(flash).Items[0].Color.A);
        }

        [Fact]
        public void imageDrawsItsTextureWithInterpolatorAlphaRectAndBlend()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect image = start(h, "image", 0);
            send(image, 0, E.SetTexture, "Content/Textures/fullscreen1", null);
            send(image, 0, E.SetInterpolator, null, constant(0.4f));
            // The rectangle is x, y, width and height as fractions of the screen: 0.25×1280 = 320,
            // 0.5×720 = 360, 0.5×1280 = 640 and 0.25×720 = 180.
            DemoHarness.send(image, 0, E.ImageRect, 0.25f, 0.5f, 0.5f, 0.25f);
            send(image, 0, E.ImageBlend, "Additive", null);

            image.render(100);
            SpriteItem item = batch(image).Items.Single();
            // This assumes that loading the same asset name again returns the very texture the
            // effect drew.
            Assert.Same(image.content.Load<Texture2D>("Content/Textures/fullscreen1"), item.Texture);
            Assert.Equal(new Color(new Vector4(1, 1, 1, 0.4f)), item.Color);
            Assert.Equal(new Rectangle(320, 360, 640, 180), item.Destination);
            // The blend name arrives as a string and must reach the batch's last Begin as
            // SpriteBlendMode.Additive.
            Assert.Equal(SpriteBlendMode.Additive, batch(image).BlendMode);
        }

        [Fact]
        public void imageRectOfTheWholeViewportCoversExactlyTheViewport()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect bars = start(h, "blackbars", 0);
            // Whole-screen fractions must give exactly 1280 by 720, with no pixel lost to
            // rounding.
            DemoHarness.send(bars, 0, E.ImageRect, 0, 0, 1, 1);
            bars.render(0);
            Assert.Equal(new Rectangle(0, 0, 1280, 720), batch(bars).Items[0].Destination);
        }

        [Fact]
        public void changeMovesTByFadeSpeedAndFadeTypePicksTheTechnique()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect change = start(h, "change", 1000);
            // The parameter is fetched once and read after each render, so the effect must write
            // fT into this same parameter object.
            EffectParameter t = fx(change, "fxImage").Parameters["fT"];
            DemoHarness.send(change, 1000, E.FadeSpeed, 0.5f);

            // fT counts from the start at 1000. It is 0 then, and 0.5 after one second at 0.5 a
            // second.
            change.render(1000);
            Assert.Equal(0f, t.GetValueSingle());
            change.render(2000);
            Assert.Equal(0.5f, t.GetValueSingle(), 4);

            DemoHarness.send(change, 2000, E.FadeOut);
            // FadeOut reverses the direction: 0.5 − 0.4 s × 0.5 = 0.3 at 2400.
            change.render(2400);
            Assert.Equal(0.3f, t.GetValueSingle(), 4);

            DemoHarness.send(change, 2400, E.FadeAlpha, 0.9f);
            DemoHarness.send(change, 2400, E.FadeIn);
            // Two seconds at 0.5 a second would carry t past 1, whether it resumed from 0.3 or
            // from 0.9. Exactly 1 is expected, so t stops there.
            change.render(4400);
            Assert.Equal(1f, t.GetValueSingle());

            Effect fxImage = fx(change, "fxImage");
            // A numeric fade type switches the technique at once, with no render needed: 2 gives
            // ZoomTo and 0.2 gives Circles.
            DemoHarness.send(change, 4400, E.FadeType, 2);
            Assert.Same(fxImage.Techniques["ZoomTo"], fxImage.CurrentTechnique);
            DemoHarness.send(change, 4400, E.FadeType, 0.2f);
            Assert.Same(fxImage.Techniques["Circles"], fxImage.CurrentTechnique);
        }

        [Fact]
        public void edgeAlphaFadesBySpeedAndIsClamped()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect edge = start(h, "edge", 0);
            EffectParameter alpha = fx(edge, "fxEdgeDetect").Parameters["fAlpha"];
            DemoHarness.send(edge, 0, E.FadeIn);

            edge.render(500);
            // With no speed sent, alpha reads 0.5 after 500 ms. At 2000 ms it is held at 1, where
            // that same rate would reach 2.
            Assert.Equal(0.5f, alpha.GetValueSingle(), 4);
            edge.render(2000);
            Assert.Equal(1f, alpha.GetValueSingle());

            DemoHarness.send(edge, 2000, E.FadeOut);
            DemoHarness.send(edge, 2000, E.FadeSpeed, 0.5f);
            // Fading out at 0.5 a second from 1 gives 0.5 after one second. At 6000 the value
            // would be 1 − 4 × 0.5 = −1, and it is held at 0.
            edge.render(3000);
            Assert.Equal(0.5f, alpha.GetValueSingle(), 4);
            edge.render(6000);
            Assert.Equal(0f, alpha.GetValueSingle());
        }

        static string drawnText(SpriteBatch b)
        {
            // Ordering the drawn items by X puts them left to right, so the joined string is what
            // the screen reads.
            return string.Concat(b.Items.OrderBy(i => i.Position.X).Select(i => i.Text));
        }

        [Fact]
        public void textSettlesIntoItsMessageAtItsSpeedAndPosition()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect text = start(h, "text", 1000);
            // Fractions 0.5 and 0.25 of a 1280 by 720 screen put the leftmost item at (640, 180),
            // as checked after the frames below.
            DemoHarness.send(text, 1000, E.TextPos, 0.5f, 0.25f, 0, 0);
            DemoHarness.send(text, 1000, E.TextSpeed, 100);
            send(text, 1000, E.TextMessage, "HELLO", null);

            text.render(1000);
            // Right after the message arrives, the letters must not yet read HELLO.
            Assert.NotEqual("HELLO", drawnText(batch(text)));

            // one swap a frame at most, once a swap's time has passed
            for (long t = 1050; t <= 1600; t += 50)
                text.render(t);
            // The twelve frames from 1050 to 1600, in 50 ms steps, must be enough for HELLO to
            // settle.
            Assert.Equal("HELLO", drawnText(batch(text)));
            Assert.Equal(new Vector2(640, 180), batch(text).Items.OrderBy(i => i.Position.X).First().Position);
        }

        [Fact]
        public void aOneCharacterOrEmptyMessageIsDrawnAsItIs()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect text = start(h, "text", 0);
            // A single letter is expected to read as itself. An empty message must draw no items
            // at all, not a blank one.
            send(text, 0, E.TextMessage, "A", null);
            text.render(0);
            text.render(1000);
            Assert.Equal("A", drawnText(batch(text)));

            send(text, 1000, E.TextMessage, "", null);
            text.render(2000);
            Assert.Empty(batch(text).Items);
        }

        [Fact]
        public void statsDrawsTheTimeSinceItBegan()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect stats = h.timeline.effects["stats"];
            // Only Begin is sent, at 500. The drawn text must carry the render time as given,
            // 1234, not 1234 − 500.
            DemoHarness.send(stats, 500, E.Begin);
            stats.render(1234);
            Assert.Equal("t: 1234", batch(stats).Items.Single().Text);
        }

        [Fact]
        public void wipeColumnsFallInTurn()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect wipe = start(h, "wipe", 1000);

            // an even column slides down whole: the part still on screen is not squashed
            wipe.render(2000);
            // Column 0 has dropped 360 px in the first second and is drawn from the top half of
            // its source, so both rectangles are 320 by 360.
            Assert.Equal(new Rectangle(0, 360, 320, 360), batch(wipe).Items[0].Destination);
            Assert.Equal(new Rectangle(0, 0, 320, 360), batch(wipe).Items[0].Source.Value);

            wipe.render(3000);
            List<SpriteItem> columns = batch(wipe).Items;
            // By 3000, column 0 is at Y 720, the bottom edge, while column 1 still covers the full
            // height.
            Assert.Equal(720, columns[0].Destination.Y);
            Assert.Equal(720, columns[1].Destination.Height);

            wipe.render(4000);
            // A second later column 1 is down to 360 px and column 2 is still full, so the columns
            // move one after another, not together.
            Assert.Equal(360, batch(wipe).Items[1].Destination.Height);
            Assert.Equal(720, batch(wipe).Items[2].Destination.Height);
        }

        [Fact]
        public void splineLogosFadeInAtTheirTimes()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect splines = start(h, "splines", 0);

            splines.render(31000);
            // The first logo is still clear at 31 s and half in at 32 s. Since 0.5 × 255 = 127.5,
            // either rounding is accepted.
            Assert.Equal(0, batch(splines).Items[0].Color.A);
            splines.render(32000);
            Assert.InRange(batch(splines).Items[0].Color.A, 127, 128);
            // The second logo is still clear at 32 s, and by 36 s both logos are opaque.
            Assert.Equal(0, batch(splines).Items[1].Color.A);
            splines.render(36000);
            Assert.Equal(255, batch(splines).Items[0].Color.A);
            Assert.Equal(255, batch(splines).Items[1].Color.A);
        }

        [Fact]
        public void clawsSelectsShakesAndInitsItsCameraAndSwingsItsBones()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect claws = start(h, "claws", 0);
            List<Camera> cams = DemoHarness.field<List<Camera>>(claws, "cams");
            List<ModelBone> bones = DemoHarness.field<List<ModelBone>>(claws, "bones");

            // SelectCamera's number indexes cams, so 2 picks the third camera.
            DemoHarness.send(claws, 0, E.SelectCamera, 2);
            Camera cam = DemoHarness.field<Camera>(claws, "currentCam");
            Assert.Same(cams[2], cam);

            // Shake and init act on whichever camera is current, and each stamps it with its
            // event's time.
            DemoHarness.send(claws, 500, E.ShakeStart);
            Assert.True(DemoHarness.field<bool>(cam, "isShaking"));
            Assert.Equal(500, DemoHarness.field<long>(cam, "startShakeTime"));
            DemoHarness.send(claws, 700, E.InitCamera);
            Assert.Equal(700, DemoHarness.field<long>(cam, "startTime"));

            claws.render(0);
            Matrix before = bones[0].Transform;
            claws.render(1000);
            Assert.NotEqual(before, bones[0].Transform);
        }

        [Fact]
        public void wavesLandMovesToItsTargetAtItsSpeed()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect waves = start(h, "waves", 0);
            EffectParameter depth = fx(waves, "fxWave").Parameters["fDepthOffset"];
            // The speed is sent as −0.5, yet the depth must rise from 0 toward 0.75 at 0.5 a
            // second, so only the speed's size counts. After two seconds the depth must stop at
            // 0.75 rather than reach 1.
            DemoHarness.send(waves, 0, E.WavesLandSpeed, -0.5f);
            DemoHarness.send(waves, 0, E.WavesLandHeight, 0);
            DemoHarness.send(waves, 0, E.WavesLandHeightTarget, 0.75f);
            // A value of 0.9 must select camera 1, so the number is not truncated, since
            // truncation would give 0.
            DemoHarness.send(waves, 0, E.SelectCamera, 0.9f);

            waves.render(1000);
            Assert.Equal(0.5f, depth.GetValueSingle(), 4);
            waves.render(2000);
            Assert.Equal(0.75f, depth.GetValueSingle());
            Assert.Equal(1, DemoHarness.field<int>(waves, "currentCamera"));
        }

        [Fact]
        public void endImageSharpensByAQuarterASecond()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect end = start(h, "endimg", 1000);
            // Two seconds after its start at 1000, fT must be 0.5, which is 0.25 a second.
            end.render(3000);
            Assert.Equal(0.5f, fx(end, "fxEndImage").Parameters["fT"].GetValueSingle(), 4);
        }

        [Fact]
        public void eff3dRendersTheModelItWasGiven()
        {
            DemoHarness h = new DemoHarness();
            // The effect is built outside the timeline, so the test calls loadContent and then
            // reset itself before sending InitAndBegin.
            DemoEffect3d eff = new DemoEffect3d(h, h.manager, "Content/Models/p2_saucer");
            eff.loadContent();
            eff.reset();
            DemoHarness.send(eff, 0, E.InitAndBegin);
            eff.render(1000);
            // The effect must hold the very model that the content manager returns for its name.
            Assert.Same(eff.content.Load<Model>("Content/Models/p2_saucer"), DemoHarness.field<Model>(eff, "model"));
        }

        [Fact]
        public void beesFlyTheirPathsAndLightCubesFadeOnAndOff()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect bees = start(h, "beebox", 0);
            List<float> positions = DemoHarness.field<List<float>>(bees, "beePositions");
            bees.render(0);
            float first = positions[0];
            bees.render(1000);
            // Bee positions advance 0.07 a second and are compared modulo 1, so a wrap past 1
            // between the two renders still matches.
            Assert.Equal((first + 0.07f) % 1, positions[0] % 1, 4);

            // the shadow helper's eye is where the bees' camera stands: at the origin of its view
            Vector3 eye = DemoHarness.field<Vector3>(Demo.vsm, "campos"), seen;
            Matrix view = DemoHarness.field<Matrix>(Demo.vsm, "view");
            Vector3.Transform(ref eye, ref view, out seen);
            Assert.InRange(seen.Length(), 0, 1e-3f);

            // The cubes are read through the non-generic IEnumerable, with each SwitchTime read by
            // field name, so the test needs neither their collection type nor their element type.
            object cubes = DemoHarness.field<object>(bees, "lightCubes");
            IEnumerable<object> all = ((System.Collections.IEnumerable)cubes).Cast<object>();
            // Rendering on to 6 s in 100 ms steps must leave at least one cube with a SwitchTime
            // above 0.
            for (long t = 1100; t < 6000; t += 100)
                bees.render(t);
            Assert.Contains(all, c => DemoHarness.field<long>(c, "SwitchTime") > 0);
        }

        [Fact]
        public void beeSceneRendersTheSkinnedBeeThroughVsm()
        {
            DemoHarness h = new DemoHarness();
            BeeScene bee = new BeeScene(h, h.manager);
            bee.loadContent();
            bee.reset();
            DemoHarness.send(bee, 0, E.InitAndBegin);
            // Rendering at 0 and then at 250 must leave the animation player at 250 ms.
            bee.render(0);
            bee.render(250);

            AnimationPlayer player = DemoHarness.field<AnimationPlayer>(bee, "animationPlayer");
            Assert.Equal(TimeSpan.FromMilliseconds(250), player.CurrentTime);
            Effect vsm = Demo.vsm.fx;
            // The shadow helper must be on its skinned technique, and its Bones must equal the
            // skin transforms as ConvertTo4x3 packs them.
            Assert.Same(vsm.Techniques["vsm_skin"], vsm.CurrentTechnique);
            Vector4[] bones = bee.ConvertTo4x3(player.GetSkinTransforms());
            Assert.Equal(bones, vsm.Parameters["Bones"].GetValueVector4Array(bones.Length));
        }

        static Vector2 centre(Boid2d[] boids)
        {
            Vector2 sum = Vector2.Zero;
            foreach (Boid2d b in boids)
                sum += b.p;
            // This is the mean of the positions. An empty array would give NaN, because dividing
            // by 0 turns into multiplying 0 by infinity.
            return sum / boids.Length;
        }

        static float spread(Boid2d[] boids)
        {
            Vector2 c = centre(boids);
            // The mean distance of the boids from their centre, used as the flock's size.
            return boids.Average(b => (b.p - c).Length());
        }

        [Fact]
        public void metalFlockFollowsItsTargetAndBehaviourOneSpreadsIt()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect metal = start(h, "metal", 0);
            // The array is fetched once, so the checks see the flock move only if the effect keeps
            // updating this same array.
            Boid2d[] boids = DemoHarness.field<Boid2d[]>(metal, "boids");

            // the flock's centre keeps moving toward where the target is
            float following = 0;
            Vector2 last = centre(boids);
            long t = 0;
            for (; t < 20000; t += 40)
            {
                metal.render(t);
                // Each frame adds the dot product of the centre's step with the direction from the
                // old centre to the target, which is positive when the step heads toward it. A
                // positive total over 500 frames (20 s at 40 ms) means the flock closed on the
                // target overall.
                following += Vector2.Dot(centre(boids) - last, DemoHarness.field<Vector2>(metal, "targetPos") - last);
                last = centre(boids);
            }
            Assert.True(following > 0);
            // the lighting pass gets the view under its own name, not the view-projection
            Effect lighting = fx(metal, "fxLighting");
            // The matrices are compared exactly, so matViewInverse must be Matrix.Invert of the
            // very matrix that matView holds.
            Assert.Equal(Matrix.Invert(lighting.Parameters["matView"].GetValueMatrix()), lighting.Parameters["matViewInverse"].GetValueMatrix());
            float together = spread(boids);

            // Behaviour 1 starts where the first run stopped. After 10 s more (250 frames), the
            // mean distance must exceed 1.5 times its earlier value.
            DemoHarness.send(metal, t, E.BoidsBehaviour, 1);
            for (long end = t + 10000; t < end; t += 40)
                metal.render(t);
            Assert.True(spread(boids) > together * 1.5f);
        }
    }
}
