/*
 * Plays the main timeline to check the robot scene and the scroller frame by frame. The robot
 * tests read modelPosition, the animation clock, currentCam and a point beside the robot as seen
 * through view, which shows what each camera does. The scroller tests read the SpriteBatch items
 * to check how the layers move and how a shake rises and dies. It also plays three other timelines
 * to their StopDemo, and checks Evvetia's front logos by the texture and colour drawn.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Demo.Tests
{
    // The robot and the scroller as the timelines drive them, and the other shows played to their end.
    public class SceneTests
    {
        // a point beside the robot as the last frame's camera sees it
        static Vector3 seen(RobotScene robot)
        {
            // A point offset from the robot and moved through the view lets two frames be compared
            // by where the robot appears on screen, not by raw matrices.
            Vector3 p = robot.modelPosition + new Vector3(1, 2, 0);
            Vector3 r;
            Vector3.Transform(ref p, ref robot.view, out r);
            return r;
        }

        [Fact]
        public void robotStandsThenRunsAndItsCamerasFollowTheTimeline()
        {
            DemoHarness h = new DemoHarness();
            RobotScene robot = (RobotScene)h.timeline.effects["robot"];

            // standing from 209330: the camera moves, the robot and its pose hold
            DemoHarness.play(h.timeline, 209000, 212000, 250);
            Vector3 pos = robot.modelPosition;
            TimeSpan pose = robot.animationPlayer.CurrentTime;
            Matrix view = robot.view;
            DemoHarness.play(h.timeline, 212250, 217500, 250);
            Assert.True(robot.isActive);
            Assert.Equal(2, robot.currentCam);
            Assert.Equal(pos, robot.modelPosition);
            Assert.Equal(pose, robot.animationPlayer.CurrentTime);
            Assert.NotEqual(view, robot.view);

            // RobotAnim 1 at 217628: it runs forward and the clip plays
            DemoHarness.play(h.timeline, 217628, 221628, 250);
            Assert.Equal(0, robot.currentCam);
            Assert.True(robot.modelPosition.Z > pos.Z + 10);
            pose = robot.animationPlayer.CurrentTime;
            // 221650 is off the 250 ms grid, so this render is at a new time and the clip must
            // have moved on.
            h.timeline.render(221650);
            Assert.NotEqual(pose, robot.animationPlayer.CurrentTime);

            // Init at 221692 restarts camera 1's path: it frames the robot as after a fresh init
            h.timeline.render(221692);
            h.timeline.render(222192);
            Assert.Equal(1, robot.currentCam);
            // This is camera 1 500 ms after Init. One second later the view must have moved, and
            // the same reading after a later Init is checked against it at the end.
            Vector3 restarted = seen(robot);
            h.timeline.render(223192);
            Assert.True((seen(robot) - restarted).Length() > 0.5f);

            // SelectCamera 3 at 225757: a view camera 1 would not give at that moment
            DemoHarness.play(h.timeline, 223442, 225757, 250);
            h.timeline.render(225757);
            Assert.Equal(3, robot.currentCam);
            Vector3 third = seen(robot);
            // Switching to camera 1 at the same instant must move the seen point by more than 1,
            // so camera 3 is not just camera 1 under another number.
            DemoHarness.send(robot, 225757, DemoEffect.eType.SelectCamera, 1);
            robot.render(225757);
            Assert.True((seen(robot) - third).Length() > 1);

            // An Init at 300000, rendered 500 ms later, must frame the robot as the 221692 Init
            // did 500 ms after it, so each Init restarts the path from its own time.
            DemoHarness.send(robot, 300000, DemoEffect.eType.Init);
            robot.render(300500);
            Assert.True((seen(robot) - restarted).Length() < 1e-3f);
        }

        [Fact]
        public void scrollerLayersMoveAndAShakeDiesAway()
        {
            DemoHarness h = new DemoHarness();
            ScrollerEffect scroll = (ScrollerEffect)h.timeline.effects["scroll"];
            SpriteBatch batch = DemoHarness.field<SpriteBatch>(scroll, "spriteBatch");

            DemoHarness.play(h.timeline, 150000, 156500, 250);
            // The scroller draws 8 sprites. Their X values are kept so the render at the shake can
            // show every layer has moved, and before the shake none is offset in Y.
            Assert.Equal(8, batch.Items.Count);
            int[] xs = batch.Items.ConvertAll(i => i.Destination.X).ToArray();
            Assert.All(batch.Items, i => Assert.Equal(0, i.Destination.Y));

            // ShakeStart at 156605: every layer has moved on, and the front ones jump
            h.timeline.render(156605);
            for (int i = 0; i < 8; i++)
                Assert.NotEqual(xs[i], batch.Items[i].Destination.X);
            // At the start of the shake the offset equals the full amplitude, and the front layer,
            // item 7, is lowered by its integer part.
            Assert.Equal(scroll.shakeAmplitude, scroll.shakeOffset);
            Assert.Equal((int)scroll.shakeAmplitude, batch.Items[7].Destination.Y);

            h.timeline.render(156605 + scroll.shakeDuration / 2);
            // Halfway through, the offset lies strictly between 0 and the amplitude, at least 1
            // away from each end. At the full duration it is 0 and every layer is back at Y 0.
            Assert.InRange(Math.Abs(scroll.shakeOffset), 1, scroll.shakeAmplitude - 1);

            h.timeline.render(156605 + scroll.shakeDuration);
            Assert.Equal(0, scroll.shakeOffset);
            Assert.All(batch.Items, i => Assert.Equal(0, i.Destination.Y));
        }

        [Theory]
        [InlineData(typeof(AreTimeline))]
        [InlineData(typeof(EvvodexTimeline))]
        [InlineData(typeof(EvvetiaTimeline))]
        public void otherShowsPlayToTheirStopDemo(Type show)
        {
            DemoHarness h = new DemoHarness();
            Timeline t = (Timeline)Activator.CreateInstance(show, h, h.manager);
            t.loadContent();
            t.reset();

            // Each show must not request exit through 199750 and must exit after the render at
            // 200000.
            DemoHarness.play(t, 0, 199750, 250);
            Assert.False(h.IsExiting);
            t.render(200000);
            Assert.True(h.IsExiting);
        }

        [Fact]
        public void evvetiaFrontLogosShowUnderTheirEnvelope()
        {
            DemoHarness h = new DemoHarness();
            EvvetiaTimeline t = new EvvetiaTimeline(h, h.manager);
            t.loadContent();
            t.reset();
            DemoEffect front = t.effects["frontimg"];
            SpriteBatch batch = DemoHarness.field<SpriteBatch>(front, "spriteBatch");

            // 500 ms into the sine envelope its alpha is 0.5
            DemoHarness.play(t, 0, 10500, 250);
            // Load returns the texture the effect drew with, so Assert.Same can tell which logo is
            // on screen. At 10500 the first logo is drawn at alpha 0.5.
            Assert.Same(front.content.Load<Texture2D>("Content/Textures/logo_evoiddroid"), batch.Items[0].Texture);
            Assert.Equal(new Color(new Vector4(1, 1, 1, 0.5f)), batch.Items[0].Color);

            // By 12500 the first slot shows the second logo.
            DemoHarness.play(t, 10750, 12500, 250);
            Assert.Same(front.content.Load<Texture2D>("Content/Textures/logo_excessprocess"), batch.Items[0].Texture);
        }
    }
}
