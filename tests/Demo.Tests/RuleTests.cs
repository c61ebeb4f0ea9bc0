/*
 * Checks the building blocks the scenes rely on. Camera must follow its spline and either hold at
 * the end or loop, and its shake must fade out. Spline must be closed and wrap. SineInterpolation
 * must clamp outside its points and ease between them. Vector must grow, HashMap and HashSet must
 * handle colliding keys and rehashing, and the fill Limit setters must reject bad values.
 * BeeEffect's private CubeData light cube is driven through reflection to check its fades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Demo.Tests
{
    // The rules the scenes rest on: cameras, splines, interpolation, containers, light cubes.
    public class RuleTests
    {
        [Fact]
        public void cameraFollowsItsSplineThenLoopsOrHolds()
        {
            Camera c = new Camera();
            c.mode = Camera.Mode.Free;
            c.addPosition(new Vector3(0, 0, 10));
            c.addPosition(new Vector3(10, 0, 0));
            c.addPosition(new Vector3(0, 0, -10));
            c.addPosition(new Vector3(-10, 0, 0));
            c.speed = 0.5f;
            // The asserted positions match a spline parameter of speed times seconds since init.
            // At 1500 that is 0.5 × 0.5 = 0.25, the second point. At 5000 it is 2.0, which holds
            // at the closing point, and at 6000 it is 2.5, which still holds.
            c.init(1000);

            c.getMatrix(1500);
            Assert.Equal(new Vector3(10, 0, 0), c.pos);

            c.getMatrix(5000);
            Assert.Equal(new Vector3(0, 0, 10), c.pos);
            c.getMatrix(6000);
            Assert.Equal(new Vector3(0, 0, 10), c.pos);

            c.isLooping = true;
            // With looping on, 4.5 s gives 2.25, which wraps to 0.25, the second point again.
            c.getMatrix(5500);
            Assert.Equal(new Vector3(10, 0, 0), c.pos);
        }

        [Fact]
        public void cameraShakeDecaysToNothing()
        {
            Camera c = new Camera();
            c.mode = Camera.Mode.Manual;
            c.pos = new Vector3(0, 0, 5);
            c.shakeAmplitude = 2;
            Matrix still = c.getMatrix(0);

            c.startShake(1000);
            // At the moment the shake starts, the view's M42 is shifted by the full amplitude of
            // 2. By 2000 the matrix equals the still one, and it stays equal long after.
            Assert.Equal(still.M42 + 2, c.getMatrix(1000).M42, 4);
            Assert.NotEqual(still.M42, c.getMatrix(1100).M42);
            Assert.Equal(still, c.getMatrix(2000));
            Assert.Equal(still, c.getMatrix(9000));
        }

        [Fact]
        public void splineIsClosedAndWraps()
        {
            Spline s = new Spline();
            s.addPoint(new Vector3(0, 0, 0));
            s.addPoint(new Vector3(4, 0, 0));
            s.addPoint(new Vector3(4, 4, 0));
            s.addPoint(new Vector3(0, 4, 0));

            // With four points, 0.25 is the second point. 1 lands back on the first point, which
            // closes the loop, and any t and t + 1 give the same value.
            Assert.Equal(new Vector3(4, 0, 0), s.getValue(0.25f));
            Assert.Equal(new Vector3(0, 0, 0), s.getValue(1));
            Assert.Equal(s.getValue(0.375f), s.getValue(1.375f));
        }

        [Fact]
        public void sineInterpolationClampsAndEases()
        {
            SineInterpolation s = new SineInterpolation();
            s.addPoint(100, 2);
            s.addPoint(200, 4);
            s.addPoint(400, 0);

            // Before the first key the value holds at 2, and after the last it holds at 0.
            Assert.Equal(2, s.getValue(0));
            Assert.Equal(0, s.getValue(1000));
            // Halfway between two keys the value is their mean: 3 at 150 and 2 at 300. At 125 it
            // is below the linear 2.5, so the curve starts slowly.
            Assert.Equal(3, s.getValue(150), 4);
            Assert.True(s.getValue(125) < 2.5f);
            Assert.Equal(2, s.getValue(300), 4);
        }

        [Fact]
        public void vectorGrowsAndKeepsItsElements()
        {
            Vector<int> v = new Vector<int>(0);
            for (int i = 0; i < 20; i++)
                v.Push(i);
            Assert.Equal(20, v.Size);
            // After 20 pushes from a capacity of 0 the capacity must be 32, and setting Size to 40
            // must raise it to 64 while earlier elements keep their values.
            Assert.Equal(32, v.Capacity);
            Assert.Equal(Enumerable.Range(0, 20), v);
            // Pop returns the last element, 19, and Back then reads the new last element, 18.
            Assert.Equal(19, v.Pop());
            Assert.Equal(18, v.Back);

            v.Size = 40;
            Assert.Equal(64, v.Capacity);
            Assert.Equal(5, v[5]);
        }

        [Fact]
        public void hashMapProbesCollidingKeysAndRehashKeepsEveryKey()
        {
            HashMap<int> map = new HashMap<int>();
            // 3, 10, 17, 24 ... all start in slot 3 of the first table of 7
            for (ulong k = 3; k < 3 + 7 * 30; k += 7)
                map[k] = (int)k * 2;
            // Key 10 is already present, so this overwrites it and Count stays at 30.
            map[10] = 1;

            Assert.Equal(30, map.Count);
            Assert.Equal(1, map[10]);
            // The check starts at 17: key 10 now holds 1, and the rest must keep k * 2 through
            // every probe and rehash.
            for (ulong k = 17; k < 3 + 7 * 30; k += 7)
                Assert.Equal((int)k * 2, map[k]);
            // Keys must list each of the 30 inserted keys once, in any order, hence the sort.
            Assert.Equal(map.Keys.OrderBy(k => k), Enumerable.Range(0, 30).Select(i => (ulong)(3 + 7 * i)));
            Assert.False(map.HasKey(4));
            Assert.Throws<KeyNotFoundException>(() => map[4]);

            int value;
            Assert.False(map.TryGetValue(4, out value));
            map.Clear();
            Assert.False(map.HasKey(3));
        }

        [Fact]
        public void hashSetProbesCollidingKeysAndRehashKeepsEveryKey()
        {
            HashSet set = new HashSet();
            for (ulong k = 3; k < 3 + 7 * 30; k += 7)
                set.Insert(k);
            // Inserting a key already present must not add a second copy. 206 = 3 + 7 × 29, the
            // last key inserted.
            set.Insert(10);

            Assert.Equal(30, set.Count);
            Assert.Equal(set.OrderBy(k => k), Enumerable.Range(0, 30).Select(i => (ulong)(3 + 7 * i)));
            Assert.True(set.HasKey(206));
            Assert.False(set.HasKey(4));
        }

        [Fact]
        public void fillLimitOutOfRangeThrowsAndALowerLimitGrowsAtOnce()
        {
            HashMap<int> map = new HashMap<int>();
            HashSet set = new HashSet();
            // Assert.Throws matches the exact type, so both setters must throw a plain Exception
            // for limits of 1 and 0.
            Assert.Throws<Exception>(() => map.Limit = 1);
            Assert.Throws<Exception>(() => set.Limit = 0);

            map[1] = 1;
            map[2] = 2;
            // After the limit drops to 0.2 with two keys stored, the map must still find key 2.
            map.Limit = 0.2f;
            Assert.Equal(2, map[2]);
        }

        // BeeEffect's light cube, a private nested class
        static Type cubeType = typeof(BeeEffect).GetNestedType("CubeData", BindingFlags.NonPublic);

        static float luminance(object cube, long time)
        {
            return (float)cubeType.GetMethod("GetLuminance").Invoke(cube, new object[] { time });
        }

        static void switchCube(object cube, long time, bool on)
        {
            cubeType.GetMethod("Switch").Invoke(cube, new object[] { time, on });
        }

        [Fact]
        public void lightCubeFadesOnAndOffAndAReversalContinuesFromItsLuminance()
        {
            object cube = Activator.CreateInstance(cubeType);
            // A switch time far in the past makes the cube start settled, with no fade in
            // progress.
            cubeType.GetField("SwitchTime").SetValue(cube, -10000L);

            switchCube(cube, 0, true);
            // The 0.25 read later at 1000 and the 0.5 read here at 2000 lie on one straight line
            // from 0 at time 0. By 9000 the cube reads a full 1.
            Assert.Equal(0.5f, luminance(cube, 2000));
            Assert.Equal(1f, luminance(cube, 9000));

            // Switching off at 1000 starts from the 0.25 the rising fade had reached, not from 1.
            switchCube(cube, 1000, false);
            Assert.Equal(0.25f, luminance(cube, 1000), 4);
            switchCube(cube, 1100, false);
            Assert.Equal(0.15f, luminance(cube, 1100), 4);

            // Switching back on at 1100 keeps the 0.15 reached at that instant, so a reversal
            // never jumps.
            switchCube(cube, 1100, true);
            Assert.Equal(0.15f, luminance(cube, 1100), 4);
        }
    }
}
