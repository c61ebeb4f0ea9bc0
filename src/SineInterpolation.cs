/*
 * Interpolates between added (time, value) points with a half-cosine ease, clamping to the end
 * values outside the covered time range.
 */
using System;
using Microsoft.Xna.Framework;

namespace Demo
{
    /// <summary>
    /// Interplator using a sinus for smooth easing
    /// </summary>
    class SineInterpolation : Interpolator
    {
        private Vector<float> values;
        private Vector<long> times;

        public SineInterpolation()
        {
            values = new Vector<float>(8);
            times = new Vector<long>(8);
        }

        public void addPoint(long time, float value)
        {
            times.Push(time);
            values.Push(value);
        }

        public float getValue(long time)
        {
            if (time <= times.Front)
                return values.Front;

            if (time >= times.Back)
                return values.Back;

            // The scan stops at the segment where times[i] < time <= times[i+1], so points must be
            // added in ascending time order.
            int i = 0;
            while (times[i + 1] < time)
                i++;

            // x should be between 0 and 1
            float x = 0.5f - 0.5f * (float)Math.Cos(Math.PI * (time - times[i]) / (times[i + 1] - times[i]));

            // With points (0, 0) and (1000, 1), time 250 gives x ≈ 0.146 and time 500 gives 0.5.
            return MathHelper.Lerp(values[i], values[i + 1], x);
        }
    }
}
