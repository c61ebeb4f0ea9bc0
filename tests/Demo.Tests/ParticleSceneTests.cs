/*
 * Runs the tunnel and liquid scenes through the full Demo timeline, and an SPHEffect on its own,
 * and inspects the ParticlePhysics particles each scene owns, read through reflection by
 * particles. The tunnel must keep falling lights inside its shaft and respawn one that left it,
 * and its sphere mesh must carry a perpendicular tangent frame. The liquid must stay within radius
 * 1.5, move along +X under StartAnimation and shift its glass view under ShakeStart. The SPH scene
 * must move its particles without producing NaN.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using E = Demo.DemoEffect.eType;

namespace Demo.Tests
{
    // The scenes that run on ParticlePhysics, as their timelines drive them.
    public class ParticleSceneTests
    {
        static Particle[] particles(DemoEffect e)
        {
            // The tests hold on to this array across later renders and read the new positions from
            // it, so they rely on it being the effect's live particle array.
            return DemoHarness.field<ParticlePhysics>(e, "particlePhysics").getParticles();
        }

        [Fact]
        public void tunnelLightsFallStayInTheShaftAndRespawnAtTheTop()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect tunnel = h.timeline.effects["tunnel"];
            Particle[] lights = particles(tunnel);
            // Playing in 40 ms frames up to 67000 makes the tunnel active before a light is moved
            // by hand.
            DemoHarness.play(h.timeline, 66000, 67000, 40);
            Assert.True(tunnel.isActive);

            // the shaft runs from -12 to 12: one light is sent below it
            lights[0].Position = new Vector3(0.5f, -13, 0.5f);
            // Playback resumes at 67040, the next 40 ms frame, so no time is rendered twice.
            DemoHarness.play(h.timeline, 67040, 70000, 40);

            Assert.True(lights.Average(p => p.Velocity.Y) < -0.1f);
            Assert.All(lights, p => Assert.InRange(p.Position.X, -1, 1));
            Assert.All(lights, p => Assert.InRange(p.Position.Z, -1, 1));
            // The light sent to -13 must come back near the top of the shaft, between 5 and 12.
            Assert.InRange(lights[0].Position.Y, 5, 12);

            // each sphere vertex's tangent frame turns with its meridian
            VertexBuffer vb = DemoHarness.field<VertexBuffer>(tunnel, "vbSphere");
            // The vertex array is read from the buffer's private data field. For every vertex the
            // normal must be perpendicular to the tangent, and the binormal must equal their cross
            // product exactly.
            Assert.All((VertexPositionTBNTexture[])DemoHarness.field<Array>(vb, "data"), v =>
            {
                Assert.Equal(0, Vector3.Dot(v.Normal, v.Tangent), 5);
                Assert.Equal(Vector3.Cross(v.Normal, v.Tangent), v.Binormal);
            });
        }

        [Fact]
        public void liquidStaysInTheGlassSlopsOnStartAnimationAndShakes()
        {
            DemoHarness h = new DemoHarness();
            DemoEffect liquid = h.timeline.effects["liquid"];
            Particle[] fluid = particles(liquid);
            Effect glass = DemoHarness.field<Effect>(liquid, "fxGlass");
            // 256240 is the last 40 ms frame before StartAnimation at 256272.
            DemoHarness.play(h.timeline, 252000, 256240, 40);
            Assert.True(liquid.isActive);
            Assert.All(fluid, p => Assert.True(p.Position.Length() <= 1.5f));

            // StartAnimation at 256272 pushes the fluid along +X for 2000 ms
            float x = fluid.Average(p => p.Position.X);
            // These frames cover 960 ms of the 2000 ms push. The mean X must rise by more than 0.1
            // and the fluid must still stay inside radius 1.5.
            DemoHarness.play(h.timeline, 256280, 257240, 40);
            Assert.True(fluid.Average(p => p.Velocity.X) > 0);
            Assert.True(fluid.Average(p => p.Position.X) > x + 0.1f);
            Assert.All(fluid, p => Assert.True(p.Position.Length() <= 1.5f));

            // ShakeStart moves the view the glass is drawn with
            DemoHarness.send(liquid, 257240, E.StopAnimation);
            liquid.render(258000);
            Matrix still = glass.Parameters["matWorldViewProjection"].GetValueMatrix();
            // The shake starts at 257000 with parameter 2000, so the same 258000 render falls 1000
            // ms into it and must give a different matrix.
            DemoHarness.send(liquid, 257000, E.ShakeStart, 2000);
            liquid.render(258000);
            Assert.NotEqual(still, glass.Parameters["matWorldViewProjection"].GetValueMatrix());
        }

        [Fact]
        public void sphParticlesMoveWhenItRenders()
        {
            DemoHarness h = new DemoHarness();
            // Outside a timeline the effect needs the same setup a timeline gives it: loadContent,
            // then reset, then an InitAndBegin event.
            SPHEffect sph = new SPHEffect(h, h.manager);
            sph.loadContent();
            sph.reset();
            DemoHarness.send(sph, 0, E.InitAndBegin);
            Vector3[] before = particles(sph).Select(p => p.Position).ToArray();

            for (long t = 0; t < 1000; t += 40)
                sph.render(t);
            Particle[] after = particles(sph);
            // At least one particle must have moved, and no X may be NaN after the 25 frames from
            // 0 to 960 ms.
            Assert.Contains(Enumerable.Range(0, after.Length), i => after[i].Position != before[i]);
            Assert.All(after, p => Assert.False(float.IsNaN(p.Position.X)));
        }
    }
}
