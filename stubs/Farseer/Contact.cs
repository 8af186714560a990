// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: the contact between two touching fixtures and its impulse solver.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;

namespace FarseerPhysics.Dynamics.Contacts
{
    /// <summary>A pair of fixtures whose boxes overlap; touching when the manifold has points.</summary>
    public class Contact
    {
        internal const float Slop = 0.01f, Hysteresis = 0.05f, Baumgarte = 0.2f, MaxCorrection = 0.5f, BounceSpeed = 1f;

        internal long Key;
        internal int Stamp;
        internal bool Touching;
        public Manifold Manifold;

        // Solver state per point.
        readonly Vector2[] rA = new Vector2[2], rB = new Vector2[2];
        readonly float[] normalMass = new float[2], tangentMass = new float[2], bias = new float[2];
        readonly float[] normalImpulse = new float[2], tangentImpulse = new float[2];
        float friction;

        internal Contact(Fixture a, Fixture b) { FixtureA = a; FixtureB = b; Enabled = true; }

        public Fixture FixtureA { get; private set; }
        public Fixture FixtureB { get; private set; }
        /// <summary>False while a begin-touch handler has asked to ignore this pair.</summary>
        public bool Enabled { get; set; }
        public bool IsTouching() { return Touching; }

        /// <summary>Normal from fixture A to fixture B, and the contact points, in world space.</summary>
        public void GetWorldManifold(out Vector2 normal, out FixedArray2<Vector2> points)
        {
            normal = Manifold.Normal;
            points = Manifold.Points;
        }

        internal void Prepare(float dt)
        {
            Body a = FixtureA.Body, b = FixtureB.Body;
            friction = (float)Math.Sqrt(a.Friction * b.Friction);
            float restitution = Math.Max(a.Restitution, b.Restitution);
            Vector2 n = Manifold.Normal, t = new Vector2(n.Y, -n.X);
            for (int k = 0; k < Manifold.PointCount; k++)
            {
                Vector2 p = Manifold.Points[k];
                rA[k] = p - a.C; rB[k] = p - b.C;
                normalMass[k] = InvMass(a, b, rA[k], rB[k], n);
                tangentMass[k] = InvMass(a, b, rA[k], rB[k], t);
                float vn = Vector2.Dot(n, RelVel(a, b, k));
                float sep = Manifold.Separations[k];
                // A gap still open may close this step; a real hit may bounce.
                bias[k] = sep > 0 ? -sep / dt : (vn < -BounceSpeed ? -restitution * vn : 0);
                normalImpulse[k] = tangentImpulse[k] = 0;
            }
        }

        static float InvMass(Body a, Body b, Vector2 ra, Vector2 rb, Vector2 dir)
        {
            float ca = MathUtils.Cross(ra, dir), cb = MathUtils.Cross(rb, dir);
            float k = a.InvMass + b.InvMass + a.InvI * ca * ca + b.InvI * cb * cb;
            return k > 0 ? 1 / k : 0;
        }

        Vector2 RelVel(Body a, Body b, int k)
        {
            return b.V + MathUtils.Cross(b.W, rB[k]) - a.V - MathUtils.Cross(a.W, rA[k]);
        }

        void Apply(Body a, Body b, int k, Vector2 impulse)
        {
            a.V -= a.InvMass * impulse; a.W -= a.InvI * MathUtils.Cross(rA[k], impulse);
            b.V += b.InvMass * impulse; b.W += b.InvI * MathUtils.Cross(rB[k], impulse);
        }

        /// <summary>One pass of sequential impulses: friction, then no approach along the normal.</summary>
        internal void SolveVelocity()
        {
            Body a = FixtureA.Body, b = FixtureB.Body;
            Vector2 n = Manifold.Normal, t = new Vector2(n.Y, -n.X);
            for (int k = 0; k < Manifold.PointCount; k++)
            {
                float max = friction * normalImpulse[k];
                float old = tangentImpulse[k];
                tangentImpulse[k] = MathHelper.Clamp(old - tangentMass[k] * Vector2.Dot(t, RelVel(a, b, k)), -max, max);
                Apply(a, b, k, (tangentImpulse[k] - old) * t);

                old = normalImpulse[k];
                normalImpulse[k] = Math.Max(old - normalMass[k] * (Vector2.Dot(n, RelVel(a, b, k)) - bias[k]), 0);
                Apply(a, b, k, (normalImpulse[k] - old) * n);
            }
        }

        /// <summary>Pushes overlapping bodies apart, measured again at their present place.</summary>
        internal void SolvePosition()
        {
            Body a = FixtureA.Body, b = FixtureB.Body;
            if (a.Dynamic) FixtureA.UpdateWorld();
            if (b.Dynamic) FixtureB.UpdateWorld();
            Manifold m = new Manifold();
            Narrowphase.Collide(FixtureA, FixtureB, ref m, 0);
            for (int k = 0; k < m.PointCount; k++)
            {
                float c = MathHelper.Clamp(Baumgarte * (m.Separations[k] + Slop), -MaxCorrection, 0);
                if (c == 0) continue;
                Vector2 ra = m.Points[k] - a.C, rb = m.Points[k] - b.C;
                Vector2 p = -c * InvMass(a, b, ra, rb, m.Normal) * m.Normal;
                a.C -= a.InvMass * p; a.Ang -= a.InvI * MathUtils.Cross(ra, p);
                b.C += b.InvMass * p; b.Ang += b.InvI * MathUtils.Cross(rb, p);
                a.SyncOrigin(); b.SyncOrigin();
            }
        }
    }
}
