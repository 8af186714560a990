// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: the world that steps bodies, finds contacts, solves joints and casts rays.
// All scratch state is per world, so two worlds can step at once on different threads.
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
    public class World
    {
        public Vector2 Gravity;

        // Body and joint lists change only under sync and never while a step runs: bodies made
        // during a step wait in pending, removed ones are flagged and dropped afterwards.
        readonly object sync = new object();
        readonly List<Body> bodies = new List<Body>(), pending = new List<Body>();
        readonly List<Joint> joints = new List<Joint>();
        bool stepping, purge;
        int nextId, stamp;

        readonly Dictionary<long, Contact> contactMap = new Dictionary<long, Contact>();
        readonly List<Contact> contacts = new List<Contact>(), solving = new List<Contact>();
        readonly List<Fixture> moving = new List<Fixture>();
        readonly List<Joint> activeJoints = new List<Joint>();
        Fixture[] statics = new Fixture[0]; // non-dynamic fixtures sorted by box left edge
        float staticWidth;
        internal volatile bool StaticsDirty;

        public World(Vector2 gravity) { Gravity = gravity; }

        // Hooks through which FarseerVortonPhysics makes its own types and reads its own Settings.
        internal virtual Body NewBody() { return new Body(this); }
        internal virtual Fixture NewFixture(Body body, Shape shape) { return new Fixture(body, shape); }
        internal virtual Contact NewContact(Fixture a, Fixture b) { return new Contact(a, b); }
        internal virtual PolygonShape NewPolygon(Vertices vertices, float density) { return new PolygonShape(vertices, density); }
        internal virtual bool UseFPECollisionCategories { get { return Settings.UseFPECollisionCategories; } }
        internal virtual int VelocityIterations { get { return Settings.VelocityIterations; } }
        internal virtual int PositionIterations { get { return Settings.PositionIterations; } }

        internal int NextId() { lock (sync) return ++nextId; }

        internal void AddBody(Body body)
        {
            lock (sync) { (stepping ? pending : bodies).Add(body); StaticsDirty = true; }
        }

        internal void AddJoint(Joint joint)
        {
            lock (sync) joints.Add(joint); // joints are only made between steps by the game
        }

        /// <summary>Takes the body out of the simulation at once. Safe to repeat.</summary>
        public void RemoveBody(Body body)
        {
            lock (sync)
            {
                if (body == null || body.Removed) return;
                body.Removed = purge = true;
                if (!body.Dynamic) StaticsDirty = true; // dropped from the list by the next Step or ProcessChanges
            }
        }

        /// <summary>Removes every body and joint. The bodies still take calls afterwards.</summary>
        public void Clear()
        {
            lock (sync)
            {
                foreach (Body b in bodies) b.Removed = true;
                foreach (Body b in pending) b.Removed = true;
                purge = StaticsDirty = true;
                if (!stepping) { Apply(); contactMap.Clear(); contacts.Clear(); }
            }
        }

        /// <summary>Brings in bodies made, and drops bodies removed, during a step.</summary>
        public void ProcessChanges()
        {
            lock (sync) if (!stepping) Apply();
        }

        void Apply()
        {
            foreach (Body b in pending) if (!b.Removed) bodies.Add(b);
            pending.Clear();
            if (!purge) return;
            bodies.RemoveAll(b => b.Removed);
            joints.RemoveAll(j => j.A.Removed || (j.B != null && j.B.Removed));
            purge = false;
        }

        public void Step(float dt)
        {
            lock (sync) { Apply(); stepping = true; }
            try
            {
                UpdateContacts();
                Solve(dt);
            }
            finally
            {
                lock (sync) { stepping = false; Apply(); }
            }
        }

        void RebuildStatics()
        {
            StaticsDirty = false;
            List<Fixture> list = new List<Fixture>();
            float width = 0;
            foreach (Body b in bodies)
                if (b.Active && !b.Dynamic)
                    foreach (Fixture f in b.Fixtures)
                    {
                        f.UpdateWorld();
                        width = Math.Max(width, f.Box.UpperBound.X - f.Box.LowerBound.X);
                        list.Add(f);
                    }
            list.Sort((p, q) => p.Box.LowerBound.X.CompareTo(q.Box.LowerBound.X));
            staticWidth = width;
            statics = list.ToArray();
        }

        /// <summary>Finds overlapping pairs (dynamic against dynamic by a sweep along X, dynamic
        /// against static by binary search), updates their manifolds and fires OnCollision on
        /// the two bodies when a pair begins touching. Pairs whose boxes part are dropped.</summary>
        void UpdateContacts()
        {
            stamp++;
            if (StaticsDirty) RebuildStatics();
            moving.Clear();
            foreach (Body b in bodies)
                if (b.Active && b.Dynamic)
                    foreach (Fixture f in b.Fixtures) { f.UpdateWorld(); moving.Add(f); }
            moving.Sort((p, q) => p.Box.LowerBound.X.CompareTo(q.Box.LowerBound.X));

            Fixture[] st = statics;
            for (int i = 0; i < moving.Count; i++)
            {
                Fixture a = moving[i];
                for (int j = i + 1; j < moving.Count && moving[j].Box.LowerBound.X <= a.Box.UpperBound.X; j++)
                    Consider(a, moving[j]);
                float from = a.Box.LowerBound.X - staticWidth;
                int lo = 0, hi = st.Length;
                while (lo < hi) { int mid = (lo + hi) / 2; if (st[mid].Box.LowerBound.X < from) lo = mid + 1; else hi = mid; }
                for (int k = lo; k < st.Length && st[k].Box.LowerBound.X <= a.Box.UpperBound.X; k++)
                    Consider(a, st[k]);
            }

            int n = 0;
            for (int i = 0; i < contacts.Count; i++)
                if (contacts[i].Stamp == stamp) contacts[n++] = contacts[i];
                else contactMap.Remove(contacts[i].Key);
            contacts.RemoveRange(n, contacts.Count - n);
        }

        bool ShouldCollide(Body a, Body b)
        {
            bool ab = (a.CollisionCategories & b.CollidesWith) != 0, ba = (b.CollisionCategories & a.CollidesWith) != 0;
            if (UseFPECollisionCategories ? !(ab || ba) : !(ab && ba)) return false;
            foreach (Joint j in a.Joints)
                if (!j.CollideConnected && j.Other(a) == b) return false;
            return true;
        }

        void Consider(Fixture a, Fixture b)
        {
            if (a.Body == b.Body || !a.Box.Overlaps(ref b.Box) || !ShouldCollide(a.Body, b.Body)) return;
            long key = a.Id < b.Id ? ((long)a.Id << 32) | (uint)b.Id : ((long)b.Id << 32) | (uint)a.Id;
            Contact c;
            if (!contactMap.TryGetValue(key, out c))
            {
                c = NewContact(a, b);
                c.Key = key;
                contactMap.Add(key, c);
                contacts.Add(c);
            }
            c.Stamp = stamp;
            bool was = c.Touching;
            Narrowphase.Collide(c.FixtureA, c.FixtureB, ref c.Manifold, was ? Contact.Hysteresis : 0);
            c.Touching = c.Manifold.PointCount > 0;
            if (c.Touching && !was)
                c.Enabled = c.FixtureA.Body.RaiseCollision(c.FixtureA, c.FixtureB, c) & c.FixtureB.Body.RaiseCollision(c.FixtureB, c.FixtureA, c);
            else if (!c.Touching)
                c.Enabled = true;
        }

        void Solve(float dt)
        {
            foreach (Body b in bodies)
            {
                if (b.Active && b.Dynamic && dt > 0)
                {
                    b.V += dt * (Gravity + b.InvMass * b.Force);
                    b.W += dt * b.InvI * b.Torque;
                    b.V *= 1 / (1 + dt * b.LinearDamping);
                    b.W *= 1 / (1 + dt * b.AngularDamping);
                }
                b.Force = Vector2.Zero;
                b.Torque = 0;
            }
            if (dt <= 0) return;

            solving.Clear();
            foreach (Contact c in contacts)
                if (c.Touching && c.Enabled && c.FixtureA.Body.Active && c.FixtureB.Body.Active) { c.Prepare(dt); solving.Add(c); }
            activeJoints.Clear();
            foreach (Joint j in joints)
                if (j.Active) { j.Prepare(); activeJoints.Add(j); }

            for (int it = 0; it < VelocityIterations; it++)
            {
                foreach (Joint j in activeJoints) j.SolveVelocity();
                foreach (Contact c in solving) c.SolveVelocity();
            }

            foreach (Body b in bodies)
                if (b.Active && b.Dynamic)
                {
                    b.C += dt * b.V;
                    b.Ang += dt * b.W;
                    b.SyncOrigin();
                }

            for (int it = 0; it < PositionIterations; it++)
            {
                foreach (Contact c in solving) c.SolvePosition();
                foreach (Joint j in activeJoints) j.SolvePosition();
            }
        }

        /// <summary>Reports each fixture the segment point1-point2 crosses, nearest first, with the
        /// entry point, surface normal and fraction along the segment. A polygon holding point1
        /// is skipped. See RayCastCallback for what the callback's answer does.</summary>
        public void RayCast(RayCastCallback callback, Vector2 point1, Vector2 point2)
        {
            List<KeyValuePair<float, Fixture>> hits = new List<KeyValuePair<float, Fixture>>();
            List<Vector2> normals = new List<Vector2>();
            AABB ray = new AABB(Vector2.Min(point1, point2), Vector2.Max(point1, point2));
            lock (sync)
            {
                bool boxes = !StaticsDirty; // static boxes are current
                foreach (Body b in bodies)
                {
                    if (!b.Active) continue;
                    foreach (Fixture f in b.Fixtures)
                    {
                        float fraction; Vector2 normal;
                        if (boxes && !b.Dynamic && f.WV != null && !ray.Overlaps(ref f.Box)) continue;
                        if (!Narrowphase.RayCast(f, point1, point2, out fraction, out normal)) continue;
                        hits.Add(new KeyValuePair<float, Fixture>(fraction, f));
                        normals.Add(normal);
                    }
                }
            }
            int[] order = new int[hits.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, (p, q) => hits[p].Key.CompareTo(hits[q].Key));
            float max = 1;
            foreach (int i in order)
            {
                float fraction = hits[i].Key;
                if (fraction > max) break;
                float r = callback(hits[i].Value, point1 + fraction * (point2 - point1), normals[i], fraction);
                if (r == 0) return;
                if (r > 0) max = Math.Min(max, r);
            }
        }

        /// <summary>Snapshot for drawing: bodies and joints as they are between steps.</summary>
        internal void Snapshot(List<Body> bodyOut, List<Joint> jointOut)
        {
            lock (sync)
            {
                foreach (Body b in bodies) if (b.Active) bodyOut.Add(b);
                foreach (Joint j in joints) if (j.Active) jointOut.Add(j);
            }
        }
    }
}
