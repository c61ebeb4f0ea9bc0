// Stand-in for XNA Framework 2.0: MathHelper, computing as XNA does.
using System;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Only part of XNA's MathHelper: ToDegrees, Clamp, Min, Max, Hermite, Distance and the E
    /// constants are absent.
    /// </summary>
    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;
        public const float TwoPi = (float)(Math.PI * 2.0);
        public const float PiOver2 = (float)(Math.PI / 2.0);
        public const float PiOver4 = (float)(Math.PI / 4.0);

        public static float ToRadians(float degrees)
        {
            return degrees * (float)(Math.PI / 180.0);
        }

        public static float Lerp(float value1, float value2, float amount)
        {
            return value1 + (value2 - value1) * amount;
        }

        // Amount clamped to 0..1, then cubic Hermite with zero tangents.
        public static float SmoothStep(float value1, float value2, float amount)
        {
            float t = amount < 0f ? 0f : (amount > 1f ? 1f : amount);
            return value1 + (value2 - value1) * (t * t * (3f - 2f * t));
        }

        // Catmull-Rom spline through value2 (amount 0) and value3 (amount 1).
        public static float CatmullRom(float value1, float value2, float value3, float value4, float amount)
        {
            float a = amount;
            float a2 = a * a;
            float a3 = a2 * a;
            return 0.5f * (2f * value2
                + (value3 - value1) * a
                + (2f * value1 - 5f * value2 + 4f * value3 - value4) * a2
                + (3f * value2 - value1 - 3f * value3 + value4) * a3);
        }
    }
}
