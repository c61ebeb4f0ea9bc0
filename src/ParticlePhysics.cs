using System;
using Microsoft.Xna.Framework;

namespace Demo
{
    /// <summary>
    /// Particle simulation: SPH fluid forces, and collisions of the particles with each other and
    /// with a tree of solids (wall planes, spheres and capsules). Gravity is left to the callers.
    /// </summary>
    public class ParticlePhysics
    {
        /// <summary>
        /// A solid segment from StartPoint to EndPoint with thickness Radius (a capsule).
        /// </summary>
        public struct Cylinder
        {
            public Vector3 StartPoint;
            public Vector3 EndPoint;
            public float Radius;

            public Cylinder(Vector3 start, Vector3 end, float radius)
            {
                StartPoint = start;
                EndPoint = end;
                Radius = radius;
            }
        }

        /// <summary>
        /// A group of solids and nested groups. Once ExpandBBox has run, collision tests skip a
        /// group whose extent the particle does not reach.
        /// </summary>
        public class BBox
        {
            /// <summary>
            /// Each array is a convex solid: the region behind all its planes, n.p + d &lt; 0,
            /// with unit normals n. A single plane is a wall.
            /// </summary>
            public Vector<Vector4[]> Planes = new Vector<Vector4[]>(0);
            /// <summary>
            /// Centre and radius. A negative radius is a container that keeps particles inside.
            /// </summary>
            public Vector<Vector4> Spheres = new Vector<Vector4>(0);
            public Vector<Cylinder> Cylinders = new Vector<Cylinder>(0);
            public Vector<BBox> BBoxes = new Vector<BBox>(0);

            // unbounded (always tested) until ExpandBBox works out the extent
            bool isBounded = false;
            Vector3 min, max;

            /// <summary>
            /// Works out the extent of this box and, first, of every nested box. Plane solids (a
            /// wall is endless), container spheres and unbounded nested boxes make it unbounded.
            /// </summary>
            public void ExpandBBox()
            {
                isBounded = Planes.Size == 0;
                min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                for (int i = 0; i < Spheres.Size; i++)
                {
                    if (Spheres[i].W < 0)
                        isBounded = false;
                    grow(new Vector3(Spheres[i].X, Spheres[i].Y, Spheres[i].Z), Spheres[i].W);
                }
                for (int i = 0; i < Cylinders.Size; i++)
                {
                    grow(Cylinders[i].StartPoint, Cylinders[i].Radius);
                    grow(Cylinders[i].EndPoint, Cylinders[i].Radius);
                }
                for (int i = 0; i < BBoxes.Size; i++)
                {
                    BBox box = BBoxes[i];
                    box.ExpandBBox();
                    isBounded &= box.isBounded;
                    grow(box.min, box.max);
                }
            }

            void grow(Vector3 centre, float radius)
            {
                Vector3 r = new Vector3(radius, radius, radius);
                grow(centre - r, centre + r);
            }

            void grow(Vector3 low, Vector3 high)
            {
                min = new Vector3(Math.Min(min.X, low.X), Math.Min(min.Y, low.Y), Math.Min(min.Z, low.Z));
                max = new Vector3(Math.Max(max.X, high.X), Math.Max(max.Y, high.Y), Math.Max(max.Z, high.Z));
            }

            /// <summary>
            /// Pushes the particle out of every solid of this box and of its nested boxes.
            /// </summary>
            internal void collide(ref Particle p, float elasticity)
            {
                float r = p.Radius;
                Vector3 pos = p.Position;
                if (isBounded && (pos.X + r < min.X || pos.Y + r < min.Y || pos.Z + r < min.Z ||
                                  pos.X - r > max.X || pos.Y - r > max.Y || pos.Z - r > max.Z))
                    return;

                // nested boxes first, so the walls and containers of the outer box have the
                // last word (a bar ending at a wall must not push a particle through it)
                for (int i = 0; i < BBoxes.Size; i++)
                    BBoxes[i].collide(ref p, elasticity);
                for (int i = 0; i < Planes.Size; i++)
                {
                    // The particle touches the solid when it is less than r in front of every
                    // plane; it leaves through the plane it is least deep behind.
                    Vector4[] solid = Planes[i];
                    float least = float.MinValue;
                    Vector3 normal = Vector3.Zero;
                    for (int k = 0; k < solid.Length; k++)
                    {
                        Vector3 n = new Vector3(solid[k].X, solid[k].Y, solid[k].Z);
                        float s = Vector3.Dot(n, p.Position) + solid[k].W;
                        if (s > least)
                        {
                            least = s;
                            normal = n;
                        }
                    }
                    if (least < r)
                        resolve(ref p, normal, r - least, elasticity);
                }
                for (int i = 0; i < Spheres.Size; i++)
                {
                    Vector4 s = Spheres[i];
                    collideSphere(ref p, new Vector3(s.X, s.Y, s.Z), s.W, elasticity);
                }
                for (int i = 0; i < Cylinders.Size; i++)
                {
                    // the capsule acts as a sphere at the closest point of its segment
                    Vector3 start = Cylinders[i].StartPoint;
                    Vector3 axis = Cylinders[i].EndPoint - start;
                    float length2 = axis.LengthSquared();
                    float t = length2 > 0 ? Vector3.Dot(p.Position - start, axis) / length2 : 0;
                    t = Math.Max(0, Math.Min(1, t));
                    collideSphere(ref p, start + axis * t, Cylinders[i].Radius, elasticity);
                }
            }
        }

        // SPH constants, in the units of the callers (masses ~0.01, kernels reaching 0.2-0.4).
        // Pressure is zero below the rest density, so it only pushes (no clumping); stiffness
        // and viscosity keep each step's change small.
        const float STIFFNESS = 5.0f;
        const float REST_DENSITY = 1.0f;
        const float VISCOSITY = 0.5f;
        // viscosity removes at most this part of a pair's velocity difference in one step
        const float MAX_VISCOUS_BLEND = 0.5f;
        // Collisions are relaxed a few times per call, so a resting pile does not sink into
        // itself; solids take a little of the sliding speed at each contact, without which a
        // liquid in a round glass slowly builds up a spin that nothing stops.
        const int COLLISION_PASSES = 3;
        const float FRICTION = 0.05f;

        Particle[] particles;
        float radius;
        float elasticity = 0.5f;
        BBox boundingBox = new BBox();
        float[] density;
        float[] pressure;

        // Neighbour grid: cell key -> last entry put in the cell, entries chain through
        // entryNext. pairSet keeps a pair sharing several cells from being listed twice.
        HashMap<int> grid = new HashMap<int>();
        Vector<int> entryParticle = new Vector<int>(0);
        Vector<int> entryNext = new Vector<int>(0);
        HashSet pairSet = new HashSet();
        Vector<int> pairs = new Vector<int>(0);

        /// <summary>
        /// Holds count particles of the given radius. The SPH kernels reach twice that, a
        /// particle's diameter: the callers space their particles about a diameter apart.
        /// </summary>
        public ParticlePhysics(float radius, int count)
        {
            this.radius = radius;
            particles = new Particle[count];
            for (int i = 0; i < count; i++)
                particles[i].Radius = radius;
            density = new float[count];
            pressure = new float[count];
        }

        /// <summary>
        /// Part of the normal speed a particle keeps when it bounces.
        /// </summary>
        public float Elasticity
        {
            set { elasticity = value; }
            get { return elasticity; }
        }

        public BBox BoundingBox
        {
            get { return boundingBox; }
        }

        /// <summary>
        /// The particle array itself: changes made to it are seen by the simulation.
        /// </summary>
        public Particle[] getParticles()
        {
            return particles;
        }

        /// <summary>
        /// Every sphere of the BoundingBox tree.
        /// </summary>
        public Vector<Vector4> Spheres
        {
            get
            {
                Vector<Vector4> result = new Vector<Vector4>(0);
                gather(boundingBox, delegate(BBox box) { return box.Spheres; }, result);
                return result;
            }
        }

        /// <summary>
        /// Every cylinder of the BoundingBox tree.
        /// </summary>
        public Vector<Cylinder> Cylinders
        {
            get
            {
                Vector<Cylinder> result = new Vector<Cylinder>(0);
                gather(boundingBox, delegate(BBox box) { return box.Cylinders; }, result);
                return result;
            }
        }

        static void gather<T>(BBox box, Func<BBox, Vector<T>> pick, Vector<T> result)
        {
            Vector<T> own = pick(box);
            for (int i = 0; i < own.Size; i++)
                result.Push(own[i]);
            for (int i = 0; i < box.BBoxes.Size; i++)
                gather(box.BBoxes[i], pick, result);
        }

        /// <summary>
        /// Moves every particle by its velocity, without collisions.
        /// </summary>
        public void ApplyVelocity(float dt)
        {
            for (int i = 0; i < particles.Length; i++)
                particles[i].Position += particles[i].Velocity * dt;
        }

        /// <summary>
        /// Smoothed-particle hydrodynamics over the neighbours within the kernels' reach:
        /// density (poly6), pressure (spiky gradient) and viscosity (its laplacian) change the
        /// velocities, then the particles advance by dt.
        /// </summary>
        public void ApplySPH(float dt)
        {
            float h = 2 * radius, h2 = h * h;
            float poly6 = 315.0f / (64.0f * (float)Math.PI * (float)Math.Pow(h, 9));
            // 45 / (pi h^6) scales both the spiky gradient and the viscosity laplacian
            float spiky = 45.0f / ((float)Math.PI * (float)Math.Pow(h, 6));

            findPairs(false);

            for (int i = 0; i < particles.Length; i++)
                density[i] = particles[i].Mass * poly6 * h2 * h2 * h2;
            for (int k = 0; k < pairs.Size; k += 2)
            {
                int i = pairs[k], j = pairs[k + 1];
                float q = h2 - (particles[i].Position - particles[j].Position).LengthSquared();
                if (q <= 0)
                    continue;
                float w = poly6 * q * q * q;
                density[i] += particles[j].Mass * w;
                density[j] += particles[i].Mass * w;
            }
            for (int i = 0; i < particles.Length; i++)
                pressure[i] = STIFFNESS * Math.Max(0, density[i] - REST_DENSITY);

            // forces act on both particles of a pair, equal and opposite
            for (int k = 0; k < pairs.Size; k += 2)
            {
                int i = pairs[k], j = pairs[k + 1];
                Vector3 d = particles[i].Position - particles[j].Position;
                float r2 = d.LengthSquared();
                if (r2 >= h2 || density[i] <= 0 || density[j] <= 0)
                    continue;
                float r = (float)Math.Sqrt(r2);
                Vector3 n = r > 1e-6f ? d * (1.0f / r) : Vector3.UnitY;
                float q = h - r;
                float rho = density[i] * density[j];
                float mi = particles[i].Mass, mj = particles[j].Mass;
                float push = spiky * q * q * (pressure[i] + pressure[j]) * 0.5f / rho;
                // viscosity takes at most MAX_VISCOUS_BLEND of the velocity difference per step
                float blend = Math.Min(VISCOSITY * spiky * q / rho, MAX_VISCOUS_BLEND / (dt * (mi + mj)));
                Vector3 dv = particles[j].Velocity - particles[i].Velocity;
                particles[i].Velocity += (n * push + dv * blend) * (dt * mj);
                particles[j].Velocity -= (n * push + dv * blend) * (dt * mi);
            }

            ApplyVelocity(dt);
        }

        /// <summary>
        /// Pushes overlapping particles apart, then out of every solid of the BoundingBox tree
        /// (and back inside container spheres); normal speeds are reflected and scaled by
        /// Elasticity.
        /// </summary>
        public Particle[] ApplyCollisions()
        {
            findPairs(true);

            for (int pass = 0; pass < COLLISION_PASSES; pass++)
            {
                collidePairs();
                for (int i = 0; i < particles.Length; i++)
                    boundingBox.collide(ref particles[i], elasticity);
            }

            return particles;
        }

        // Each particle of an overlapping pair moves half the overlap, and the approach speed
        // between them is reflected.
        void collidePairs()
        {
            for (int k = 0; k < pairs.Size; k += 2)
            {
                int i = pairs[k], j = pairs[k + 1];
                Vector3 d = particles[j].Position - particles[i].Position;
                float reach = particles[i].Radius + particles[j].Radius;
                float r2 = d.LengthSquared();
                if (r2 >= reach * reach)
                    continue;
                float r = (float)Math.Sqrt(r2);
                Vector3 n = r > 1e-6f ? d * (1.0f / r) : Vector3.UnitY;
                Vector3 half = n * (0.5f * (reach - r));
                particles[i].Position -= half;
                particles[j].Position += half;
                float vn = Vector3.Dot(particles[j].Velocity - particles[i].Velocity, n);
                if (vn < 0)
                {
                    Vector3 dv = n * (0.5f * (1 + elasticity) * vn);
                    particles[i].Velocity += dv;
                    particles[j].Velocity -= dv;
                }
            }
        }

        /// <summary>
        /// Lists in pairs every two particles whose boxes, position plus or minus an extent,
        /// overlap: the particle radius for collisions, half the kernels' reach for SPH. Each
        /// particle goes into every grid cell its box touches and meets those already there.
        /// </summary>
        void findPairs(bool byRadius)
        {
            float cell = 2 * radius;
            if (byRadius)
                for (int i = 0; i < particles.Length; i++)
                    cell = Math.Max(cell, 2 * particles[i].Radius);

            grid.Clear();
            pairSet.Clear();
            entryParticle.Size = 0;
            entryNext.Size = 0;
            pairs.Size = 0;

            for (int i = 0; i < particles.Length; i++)
            {
                float e = byRadius ? particles[i].Radius : radius;
                Vector3 p = particles[i].Position;
                int x1 = cellOf(p.X + e, cell), y1 = cellOf(p.Y + e, cell), z1 = cellOf(p.Z + e, cell);
                for (int x = cellOf(p.X - e, cell); x <= x1; x++)
                    for (int y = cellOf(p.Y - e, cell); y <= y1; y++)
                        for (int z = cellOf(p.Z - e, cell); z <= z1; z++)
                        {
                            ulong key = (ulong)((uint)x & 0x1FFFFF) | (ulong)((uint)y & 0x1FFFFF) << 21 |
                                        (ulong)((uint)z & 0x1FFFFF) << 42;
                            int head;
                            if (!grid.TryGetValue(key, out head))
                                head = -1;
                            for (int k = head; k >= 0; k = entryNext[k])
                            {
                                int j = entryParticle[k];
                                ulong pair = (ulong)j * (ulong)particles.Length + (ulong)i;
                                if (pairSet.HasKey(pair))
                                    continue;
                                pairSet.Insert(pair);
                                pairs.Push(j);
                                pairs.Push(i);
                            }
                            entryParticle.Push(i);
                            entryNext.Push(head);
                            grid[key] = entryParticle.Size - 1;
                        }
            }
        }

        // Cell index along one axis, kept within 21 bits so keys stay unique and loops short.
        static int cellOf(float v, float cell)
        {
            return (int)Math.Max(-1048576.0f, Math.Min(1048575.0f, (float)Math.Floor(v / cell)));
        }

        static void collideSphere(ref Particle p, Vector3 centre, float radius, float elasticity)
        {
            Vector3 d = p.Position - centre;
            float r = d.Length();
            Vector3 n = r > 1e-6f ? d * (1.0f / r) : Vector3.UnitY;
            if (radius >= 0 && r < radius + p.Radius)
                resolve(ref p, n, radius + p.Radius - r, elasticity);
            else if (radius < 0 && r > -radius - p.Radius)
                resolve(ref p, -n, r + p.Radius + radius, elasticity);
        }

        // moves the particle depth along the unit normal n and bounces its speed against n
        static void resolve(ref Particle p, Vector3 n, float depth, float elasticity)
        {
            p.Position += n * depth;
            float vn = Vector3.Dot(p.Velocity, n);
            if (vn < 0)
            {
                Vector3 vt = p.Velocity - n * vn;
                p.Velocity = vt * (1 - FRICTION) - n * (elasticity * vn);
            }
        }
    }
}
