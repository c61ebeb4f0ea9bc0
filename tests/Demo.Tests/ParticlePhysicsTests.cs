/*
 * Checks how ParticlePhysics resolves overlaps: one particle against a wall plane, a solid sphere,
 * a container sphere or a cylinder in a nested box, two particles against each other, and a
 * pressure step from ApplySPH. The geometry tests build a single particle with single, push solids
 * into BoundingBox, then call collide, which runs ApplyCollisions and returns the first particle.
 * The last test checks that the Spheres and Cylinders listings gather shapes from every level of
 * the box tree.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Demo.Tests
{
    public class ParticlePhysicsTests
    {
        // One particle of radius 0.1 with a perfectly elastic bounce.
        static ParticlePhysics single(Vector3 position, Vector3 velocity)
        {
            ParticlePhysics physics = new ParticlePhysics(0.1f, 1);
            // With elasticity 1 the normal speed comes back at full size, so each test can assert
            // the reflected velocity exactly, e.g. -2 becomes +2.
            physics.Elasticity = 1.0f;
            physics.getParticles()[0].Position = position;
            physics.getParticles()[0].Velocity = velocity;
            return physics;
        }

        static Particle collide(ParticlePhysics physics)
        {
            // The geometry tests expand the box after their solids are pushed and before
            // ApplyCollisions; the particle-pair tests further down skip this step.
            physics.BoundingBox.ExpandBBox();
            return physics.ApplyCollisions()[0];
        }

        // solids

        [Fact]
        public void wallPlaneKeepsParticleInFrontAndReflectsNormalSpeed()
        {
            // solid where x < -1
            ParticlePhysics physics = single(new Vector3(-1.05f, 0, 0), new Vector3(-2, 0, 0));
            // The plane (1,0,0,1) gives x + 1, so the surface is at x = -1. The particle's centre
            // at -1.05 is inside it and must end at least one radius out, at x >= -0.9. Its normal
            // speed of -2 must come back as +2.
            physics.BoundingBox.Planes.Push(new Vector4[] { new Vector4(1, 0, 0, 1) });
            Particle p = collide(physics);
            Assert.True(p.Position.X >= -0.9f - 1e-5f);
            Assert.Equal(2.0f, p.Velocity.X, 4);
        }

        [Fact]
        public void solidSpherePushesParticleOutAndReflects()
        {
            ParticlePhysics physics = single(new Vector3(0.55f, 0, 0), new Vector3(-1, 0, 0));
            // The sphere has radius 0.5, so a particle of radius 0.1 needs its centre at least 0.6
            // from the origin. At 0.55 it overlaps by 0.05, and its speed of -1 towards the centre
            // must reverse to +1.
            physics.BoundingBox.Spheres.Push(new Vector4(0, 0, 0, 0.5f));
            Particle p = collide(physics);
            Assert.True(p.Position.Length() >= 0.6f - 1e-5f);
            Assert.Equal(1.0f, p.Velocity.X, 4);
        }

        [Fact]
        public void containerSphereKeepsParticleInside()
        {
            ParticlePhysics physics = single(new Vector3(1.6f, 0, 0), new Vector3(1, 0, 0));
            // A negative radius makes the sphere a container. A centre at 1.6 must come back to
            // 1.5 - 0.1 = 1.4 or less, and the outward speed of +1 must turn to -1.
            physics.BoundingBox.Spheres.Push(new Vector4(0, 0, 0, -1.5f));
            Particle p = collide(physics);
            Assert.True(p.Position.Length() <= 1.4f + 1e-5f);
            Assert.Equal(-1.0f, p.Velocity.X, 4);
        }

        [Fact]
        public void cylinderInNestedBoxPushesParticleOffItsAxis()
        {
            ParticlePhysics physics = single(new Vector3(0.3f, 0.15f, 0), new Vector3(0, -1, 0));
            ParticlePhysics.BBox box = new ParticlePhysics.BBox();
            // The cylinder lies along X from -1 to 1 with radius 0.1, so the particle's centre
            // must end at least 0.2 from the axis. At y = 0.15 it is pushed straight off the axis:
            // Y reaches 0.2 or more, X stays at 0.3 and the speed of -1 along Y turns to +1.
            box.Cylinders.Push(new ParticlePhysics.Cylinder(new Vector3(-1, 0, 0), new Vector3(1, 0, 0), 0.1f));
            physics.BoundingBox.BBoxes.Push(box);
            Particle p = collide(physics);
            Assert.True(p.Position.Y >= 0.2f - 1e-5f);
            Assert.Equal(0.3f, p.Position.X, 4);
            Assert.Equal(1.0f, p.Velocity.Y, 4);
        }

        // particles

        [Fact]
        public void overlappingParticlesArePushedApart()
        {
            // Only the second particle is placed. The test relies on the two centres starting less
            // than 0.2 apart, the sum of the two radii of 0.1, and expects them at least that far
            // apart afterwards.
            ParticlePhysics physics = new ParticlePhysics(0.1f, 2);
            Particle[] parts = physics.getParticles();
            parts[1].Position = new Vector3(0.1f, 0, 0);
            physics.ApplyCollisions();
            Assert.True((parts[1].Position - parts[0].Position).Length() >= 0.2f - 1e-5f);
        }

        [Fact]
        public void elasticityScalesTheBounce()
        {
            ParticlePhysics physics = new ParticlePhysics(0.1f, 2);
            // The centres are 0.19 apart, so the particles overlap, and they close head-on at a
            // combined 2. With elasticity 0.5 they part at a combined 1, seen as -0.5 and +0.5.
            physics.Elasticity = 0.5f;
            Particle[] parts = physics.getParticles();
            parts[1].Position = new Vector3(0.19f, 0, 0);
            parts[0].Velocity = new Vector3(1, 0, 0);
            parts[1].Velocity = new Vector3(-1, 0, 0);
            physics.ApplyCollisions();
            Assert.Equal(-0.5f, parts[0].Velocity.X, 4);
            Assert.Equal(0.5f, parts[1].Velocity.X, 4);
        }

        [Fact]
        public void sphPressurePushesCrowdedPairApart()
        {
            ParticlePhysics physics = new ParticlePhysics(0.1f, 2);
            Particle[] parts = physics.getParticles();
            // The particles are given small masses and placed 0.02 apart. One ApplySPH call must
            // give them opposite velocities and also move them, since the gap must grow past 0.02.
            parts[0].Mass = parts[1].Mass = 0.01f;
            parts[1].Position = new Vector3(0.02f, 0, 0);
            physics.ApplySPH(0.01f);
            Assert.True(parts[0].Velocity.X < 0 && parts[1].Velocity.X > 0);
            Assert.True(parts[1].Position.X - parts[0].Position.X > 0.02f);
        }

        // geometry listing

        [Fact]
        public void spheresAndCylindersListTheWholeTree()
        {
            // The root holds a sphere, the child a cylinder, and the grandchild one of each. The
            // listings must return them root first, shown by Y 1 then 2 and radius 0.1 then 0.2,
            // with exactly two of each.
            ParticlePhysics physics = new ParticlePhysics(0.1f, 1);
            ParticlePhysics.BBox child = new ParticlePhysics.BBox();
            ParticlePhysics.BBox grandchild = new ParticlePhysics.BBox();
            physics.BoundingBox.Spheres.Push(new Vector4(0, 1, 0, 0.5f));
            child.Cylinders.Push(new ParticlePhysics.Cylinder(Vector3.Zero, Vector3.UnitX, 0.1f));
            grandchild.Spheres.Push(new Vector4(0, 2, 0, 0.25f));
            grandchild.Cylinders.Push(new ParticlePhysics.Cylinder(Vector3.Zero, Vector3.UnitZ, 0.2f));
            // The grandchild is attached to the child before the child joins the root. The listing
            // still reaches it, so the tree is walked when it is read.
            child.BBoxes.Push(grandchild);
            physics.BoundingBox.BBoxes.Push(child);

            Assert.Equal(new[] { 1.0f, 2.0f }, new[] { physics.Spheres[0].Y, physics.Spheres[1].Y });
            Assert.Equal(2, physics.Spheres.Size);
            Assert.Equal(new[] { 0.1f, 0.2f }, new[] { physics.Cylinders[0].Radius, physics.Cylinders[1].Radius });
            Assert.Equal(2, physics.Cylinders.Size);
        }
    }
}
