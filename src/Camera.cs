using System;
using Microsoft.Xna.Framework;

namespace Demo
{
    class Camera
    {
        public enum Mode
        {
            Free = 0,       // Target and position are spline controlled
            Target = 1,     // Target interpolates with position on an interpolator
            Manual = 2      // Free for manual movement using pos and target
        }

        Spline posSpline;
        Spline targetSpline;

        public Mode mode;
        public bool isLooping;
        public Vector3 pos;
        public Vector3 target;
        public float speed;

        long startTime;

        bool isShaking;
        long startShakeTime;
        public float shakeSpeed;
        public float shakeAmplitude;

        /// <summary>
        /// Set a default camera
        /// </summary>
        public Camera()
        {
            posSpline = new Spline();
            targetSpline = new Spline();

            mode = Mode.Target;
            isLooping = false;
            speed = 1.0f;

            shakeSpeed = 1.0f;
            shakeAmplitude = 1.0f;

            reset();
        }

        /// <summary>
        /// Reset the camera position and target. This does not remove any frames.
        /// Use this e.g. to move an object while the camera remains still
        /// </summary>
        public void reset()
        {
            isShaking = false;

            pos = Vector3.UnitZ;
            target = Vector3.Zero;
        }

        /// <summary>
        /// Initializes the camera position and target, but shows the first frame after time position
        /// </summary>
        /// <param name="time">time position to start from</param>
        public void init(long time)
        {
            startTime = time;

            pos = Vector3.UnitZ;
            target = Vector3.Zero;
        }

        /// <summary>
        /// Start shake
        /// </summary>
        /// <param name="time">time to start from</param>
        public void startShake(long time)
        {
            startShakeTime = time;
            isShaking = true;
        }

        /// <summary>
        /// Add a frame to the position spline
        /// </summary>
        /// <param name="pos">coordinate</param>
        public void addPosition(Vector3 pos)
        {
            posSpline.addPoint(pos);
        }

        /// <summary>
        /// Add a frame to the target spline
        /// </summary>
        /// <param name="target">coordinate</param>
        public void addTarget(Vector3 target)
        {
            targetSpline.addPoint(target);
        }

        /// <summary>
        /// Get the camera matrix. Time position is used to determine position and target on splines
        /// </summary>
        /// <param name="time">the time position. May be larger than the last frame</param>
        /// <returns></returns>
        public Matrix getMatrix(long time)
        {
            // Calculate spline position
            float splinePos = (time - startTime) / 1000f * speed;
            // One spline pass takes 1000 / speed ms. Without looping the position stops at the
            // last frame (1). For example, 2500 ms at speed 1 gives 2.5, which is clamped to 1.
            if (!isLooping && splinePos > 1)
                splinePos = 1;

            if (mode != Mode.Manual)
            {
                if (posSpline.controlPoints.Count > 0)
                    pos = posSpline.getValue(splinePos);
                else
                    pos = new Vector3(0, 0, -1);

                // In free mode the camera looks slightly ahead along its own path, so it faces the
                // direction of travel.
                if (mode == Mode.Free)
                {
                    if (posSpline.controlPoints.Count > 0)
                        target = posSpline.getValue(splinePos + 0.0001f);
                    else
                        target = Vector3.Zero;
                }
                else
                {
                    if (targetSpline.controlPoints.Count > 0)
                        target = targetSpline.getValue(splinePos);
                    else
                        target = Vector3.Zero;
                }
            }

            // Calculate shake
            Vector3 shakePos = Vector3.Zero;
            if (isShaking)
            {
                // A shake runs for 1000 / shakeSpeed ms. Five cosine cycles decay with 1 - t²,
                // reaching 0 at t = 1. The shake is never switched off, but after that point it
                // adds nothing.
                float shakeProgress = (time - startShakeTime) / 1000f * shakeSpeed;
                if (shakeProgress > 1f)
                    shakeProgress = 1f;

                float y = (float)Math.Cos(shakeProgress * 5 * MathHelper.TwoPi);
                y *= (1f - shakeProgress * shakeProgress);
                y *= shakeAmplitude;

                shakePos = new Vector3(0, y, 0);
            }

            // Create matrix
            Matrix matrix = Matrix.CreateLookAt(pos, target, Vector3.Up);
            // The offset is added to the view matrix translation, so the shake moves the camera
            // vertically in view space.
            matrix.M42 += shakePos.Y;

            return matrix;
        }
    }
}
