// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: Body, Fixture, collision categories and the handler delegates.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics.Dynamics
{
    [Flags]
    public enum Category { None = 0, Cat1 = 1, Cat2 = 2, Cat3 = 4, Cat4 = 8, Cat5 = 16, All = int.MaxValue }

    public enum BodyType { Static, Dynamic }

    /// <summary>Called when two fixtures begin touching, with (own fixture, other fixture,
    /// contact). Returning false lets the pair pass through while it stays touching.</summary>
    public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);

    /// <summary>Called for each fixture a ray crosses, nearest first. Return 0 to stop, -1 to
    /// ignore this fixture, a fraction to shorten the ray, 1 to go on.</summary>
    public delegate float RayCastCallback(Fixture fixture, Vector2 point, Vector2 normal, float fraction);

    /// <summary>A shape attached to a body. Collision filtering is kept on the body.</summary>
    public class Fixture
    {
        internal int Id;
        internal Vector2[] WV, WN; // world vertices and normals, written by the stepping thread
        internal AABB Box;

        internal Fixture(Body body, Shape shape) { Body = body; Shape = shape; }

        public Body Body { get; private set; }
        public Shape Shape { get; private set; }
        public Category CollisionCategories
        {
            get { return Body.CollisionCategories; }
            set { Body.CollisionCategories = value; }
        }

        internal void UpdateWorld()
        {
            PolygonShape p = (PolygonShape)Shape;
            if (WV == null || WV.Length != p.V.Length) { WV = new Vector2[p.V.Length]; WN = new Vector2[p.V.Length]; }
            float c = (float)Math.Cos(Body.Ang), s = (float)Math.Sin(Body.Ang);
            Vector2 lo = new Vector2(float.MaxValue), hi = new Vector2(float.MinValue);
            for (int i = 0; i < WV.Length; i++)
            {
                Vector2 v = p.V[i], n = p.N[i];
                WV[i] = Body.Pos + new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y);
                WN[i] = new Vector2(c * n.X - s * n.Y, s * n.X + c * n.Y);
                lo = Vector2.Min(lo, WV[i]); hi = Vector2.Max(hi, WV[i]);
            }
            Box = new AABB(lo, hi);
        }
    }

    /// <summary>A rigid body. Position is the body origin; it turns about its centre of mass.</summary>
    public class Body
    {
        internal readonly World World;
        internal readonly List<Fixture> Fixtures = new List<Fixture>();
        internal readonly List<Joint> Joints = new List<Joint>();
        internal Vector2 Pos, C, LC, V, Force;   // origin, world centre, local centre, velocity
        internal float Ang, W, Torque, InvMass, InvI;
        internal bool Removed;
        BodyType type = BodyType.Static;
        bool enabled = true;

        public Body(World world)
        {
            World = world;
            world.AddBody(this);
        }

        internal bool Active { get { return !Removed && enabled; } }
        internal bool Dynamic { get { return type == BodyType.Dynamic; } }

        public BodyType BodyType
        {
            get { return type; }
            set { type = value; ResetMass(); if (!Dynamic) { V = Vector2.Zero; W = 0; } World.StaticsDirty = true; }
        }
        public bool IsStatic { get { return type == BodyType.Static; } }
        public bool Enabled { get { return enabled; } set { enabled = value; if (!Dynamic) World.StaticsDirty = true; } }

        public Vector2 Position { get { return Pos; } set { Pos = value; Moved(); } }
        public float Rotation { get { return Ang; } set { Ang = value; Moved(); } }
        public void SetTransformIgnoreContacts(ref Vector2 position, float angle) { Pos = position; Ang = angle; Moved(); }

        /// <summary>Static bodies ignore velocity writes.</summary>
        public Vector2 LinearVelocity { get { return V; } set { if (Dynamic) V = value; } }
        public float AngularVelocity { get { return W; } set { if (Dynamic) W = value; } }
        public float LinearDamping { get; set; }
        public float AngularDamping { get; set; }
        public float Friction { get; set; } = 0.2f;
        public float Restitution { get; set; }
        /// <summary>Kept for the callers; this engine does no continuous collision.</summary>
        public bool IgnoreCCD { get; set; }
        public Category CollisionCategories { get; set; } = Category.Cat1;
        public Category CollidesWith { get; set; } = Category.All;
        public object UserData { get; set; }
        public List<Fixture> FixtureList { get { return Fixtures; } }

        public event OnCollisionEventHandler OnCollision;

        /// <summary>Runs the begin-touch handlers; false if any asks to ignore the contact.</summary>
        internal virtual bool RaiseCollision(Fixture own, Fixture other, Contact contact)
        {
            return Raise(OnCollision, h => ((OnCollisionEventHandler)h)(own, other, contact));
        }

        internal static bool Raise(Delegate handlers, Func<Delegate, bool> call)
        {
            bool ok = true;
            if (handlers != null)
                foreach (Delegate h in handlers.GetInvocationList()) ok &= call(h);
            return ok;
        }

        /// <summary>Acts through the centre of mass in the next Step.</summary>
        public void ApplyForce(ref Vector2 force)
        {
            if (Dynamic) Force += force;
        }

        /// <summary>Acts at a world point in the next Step (so it also turns the body).</summary>
        public void ApplyForce(ref Vector2 force, ref Vector2 point)
        {
            if (!Dynamic) return;
            Force += force;
            Torque += MathUtils.Cross(point - C, force);
        }

        public Fixture CreateFixture(Shape shape)
        {
            Fixture f = World.NewFixture(this, shape);
            f.Id = World.NextId();
            Fixtures.Add(f);
            ResetMass();
            World.StaticsDirty = true;
            return f;
        }

        /// <summary>Mass = density x area; the centre is the mass-weighted centroid.</summary>
        void ResetMass()
        {
            float mass = 0, inertia = 0;
            Vector2 lc = Vector2.Zero;
            foreach (Fixture f in Fixtures)
            {
                PolygonShape p = (PolygonShape)f.Shape;
                float m = p.Density * p.Area;
                mass += m;
                lc += m * p.Centroid;
                inertia += p.Density * p.Inertia + m * p.Centroid.LengthSquared();
            }
            InvMass = InvI = 0;
            LC = Vector2.Zero;
            if (Dynamic)
            {
                if (mass > 0)
                {
                    LC = lc / mass;
                    inertia -= mass * LC.LengthSquared();
                    InvMass = 1 / mass;
                }
                else InvMass = 1;
                InvI = inertia > 0 ? 1 / inertia : 0;
            }
            C = Pos + MathUtils.Rotate(Ang, LC);
        }

        void Moved()
        {
            C = Pos + MathUtils.Rotate(Ang, LC);
            if (!Dynamic) World.StaticsDirty = true;
        }

        /// <summary>After the solver moved the centre or angle.</summary>
        internal void SyncOrigin() { Pos = C - MathUtils.Rotate(Ang, LC); }
    }
}
