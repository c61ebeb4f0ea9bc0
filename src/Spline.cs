/*
 * Stores 3D control points and evaluates a closed Catmull-Rom curve through them, where a
 * parameter from 0 to 1 runs once around all points and indices past the last wrap to the first.
 * drawSpline samples getValue evenly over that range and draws the samples as a white line strip
 * with a BasicEffect.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Demo
{
    class Spline
    {
        public List<Vector3> controlPoints;

        VertexPositionColor[] verts;

        BasicEffect basicEffect;
        VertexDeclaration decl;

        public void drawSpline(GraphicsDeviceManager graphics, Matrix world, Matrix view, Matrix projection)
        {
            GraphicsDevice device = graphics.GraphicsDevice;

            // Twenty samples per control point: with 4 points, 80 vertices at f = 0, 1/80, ...
            // 79/80, so the strip stops one sample before returning to the first point; the array
            // is rebuilt on each call, so points added between draws show up on the next one.
            const int NUMPOINTS = 20;
            int nPoints = NUMPOINTS * controlPoints.Count;


            verts = new VertexPositionColor[nPoints];
            for (int i = 0; i < nPoints; i++)
            {
                float f = (float)i / (float)nPoints;
                Vector3 v = getValue(f);
                verts[i] = new VertexPositionColor(v, Color.White);
            }

            // The effect, pool and declaration are created on the first draw call and kept.
            if (basicEffect == null)
            {
                EffectPool ep = new EffectPool();

                basicEffect = new BasicEffect(device, ep);
                decl = new VertexDeclaration(device, VertexPositionColor.VertexElements);
            }

            basicEffect.World = world;
            basicEffect.View = view;
            basicEffect.Projection = projection;
            device.RenderState.DepthBufferEnable = true;
            device.RenderState.DepthBufferWriteEnable = true;
            device.RenderState.AlphaBlendEnable = false;
            // The declaration is set on the device before DrawUserPrimitives so the
            // VertexPositionColor layout of verts is read correctly.
            device.VertexDeclaration = decl;


            basicEffect.Begin();
            foreach (EffectPass pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Begin();
                // A line strip of n vertices has n - 1 segments, hence verts.Length - 1, e.g. 79
                // for 80 vertices.
                graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineStrip, verts, 0, verts.Length - 1);
                pass.End();

            }
            basicEffect.End();
        }

        public Spline()
        {
            controlPoints = new List<Vector3>();
        }

        public void addPoint(Vector3 p)
        {
            controlPoints.Add(p);
        }

        /// <summary>
        /// Needs at least one control point, since the modulo by nPoints throws
        /// DivideByZeroException on an empty list. With 4 points and f = 0.6: ff = 2.4, seg = 2,
        /// intervalF = 0.4, indices 1, 2, 3, 0, so the result lies 0.4 of the way from point 2 to
        /// point 3.
        /// </summary>
        public Vector3 getValue(float f)
        {
            // number of control points
            int nPoints = controlPoints.Count;

            float ff = f * nPoints;
            int seg = (int)ff;
            float intervalF = ff - seg;

            // Note that points in spline are wrapped. If segment number becomes
            // too large or is below zero, we wrap.
            int[] points = new int[4];

            // Adding nPoints - 1 instead of subtracting 1 makes seg 0 pick index 3, the last of 4
            // points, rather than -1.
            points[0] = ((seg + nPoints - 1) % nPoints);
            points[1] = ((seg % nPoints));
            points[2] = ((seg + 1) % nPoints);
            points[3] = ((seg + 2) % nPoints);
            Vector3 v = spline(controlPoints[points[0]], controlPoints[points[1]], controlPoints[points[2]], controlPoints[points[3]], intervalF);

            return v;
        }


        /// <summary>
        /// Catmull-Rom per axis: the result equals p2 at f = 0 and p3 at f = 1, with p1 and p4
        /// shaping only the tangents.
        /// </summary>
        private Vector3 spline(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, float f)
        {
            Vector3 ret = new Vector3();

            ret.X = MathHelper.CatmullRom(p1.X, p2.X, p3.X, p4.X, f);
            ret.Y = MathHelper.CatmullRom(p1.Y, p2.Y, p3.Y, p4.Y, f);
            ret.Z = MathHelper.CatmullRom(p1.Z, p2.Z, p3.Z, p4.Z, f);

            return ret;
        }
    }

}
