/*
 * Declares two plain value types: one holding a 2D position in p and velocity in v, and one
 * describing a shape by a start point, an end point and a radius.
 */
using Microsoft.Xna.Framework;

namespace Demo
{
    public struct Boid2d
    {
        public Vector2 p;
        public Vector2 v;

        public Boid2d(Vector2 position, Vector2 velocity)
        {
            p = position;
            v = velocity;
        }
    }

    public struct Cylinder2d
    {
        public Vector2 StartPoint;
        public Vector2 EndPoint;
        public float Radius;

        public Cylinder2d(Vector2 start, Vector2 end, float r)
        {
            StartPoint = start;
            EndPoint = end;
            Radius = r;
        }
    }
}
