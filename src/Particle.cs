using Microsoft.Xna.Framework;

namespace Demo
{
    /// <summary>
    /// A point of the particle simulation. Radius is its collision size; Mass weighs it in SPH.
    /// </summary>
    public struct Particle
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Mass;
        public float Radius;
    }
}
