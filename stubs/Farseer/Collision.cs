// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: AABB, Manifold, convex polygon shapes, polygon-polygon contact and ray tests.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;

namespace FarseerPhysics.Collision
{
    /// <summary>An axis-aligned box.</summary>
    public struct AABB
    {
        public Vector2 LowerBound, UpperBound;
        public AABB(Vector2 min, Vector2 max) { LowerBound = min; UpperBound = max; }

        internal bool Overlaps(ref AABB b)
        {
            return LowerBound.X <= b.UpperBound.X && b.LowerBound.X <= UpperBound.X &&
                   LowerBound.Y <= b.UpperBound.Y && b.LowerBound.Y <= UpperBound.Y;
        }
    }

    /// <summary>Up to two contact points of a touching pair (world space here).</summary>
    public struct Manifold
    {
        public int PointCount;
        internal Vector2 Normal;                 // from fixture A to fixture B
        internal FixedArray2<Vector2> Points;    // halfway between the two surfaces
        internal FixedArray2<float> Separations; // negative when overlapping
    }

    /// <summary>Contact and ray tests between convex polygons. Uses each fixture's world
    /// vertices (Fixture.UpdateWorld), which only the stepping thread writes.</summary>
    internal static class Narrowphase
    {
        /// <summary>Largest separation of q's vertices along p's edge normals (SAT).</summary>
        static float MaxSeparation(Fixture p, Fixture q, out int edge)
        {
            float best = float.MinValue; edge = 0;
            for (int i = 0; i < p.WV.Length; i++)
            {
                Vector2 n = p.WN[i], v = p.WV[i];
                float s = float.MaxValue;
                for (int j = 0; j < q.WV.Length; j++) s = Math.Min(s, Vector2.Dot(n, q.WV[j] - v));
                if (s > best) { best = s; edge = i; }
            }
            return best;
        }

        /// <summary>Keeps the part of segment p-q with Dot(n, x) &lt;= offset.</summary>
        static bool Clip(ref Vector2 p, ref Vector2 q, Vector2 n, float offset)
        {
            float dp = Vector2.Dot(n, p) - offset, dq = Vector2.Dot(n, q) - offset;
            if (dp > 0 && dq > 0) return false;
            if (dp > 0) p += (q - p) * (dp / (dp - dq));
            else if (dq > 0) q += (p - q) * (dq / (dq - dp));
            return true;
        }

        /// <summary>Contact points of two convex polygons whose separation is at most margin.</summary>
        public static void Collide(Fixture a, Fixture b, ref Manifold m, float margin)
        {
            m.PointCount = 0;
            float sa = MaxSeparation(a, b, out int ea);
            if (sa > margin) return;
            float sb = MaxSeparation(b, a, out int eb);
            if (sb > margin) return;

            // The reference face is the one of least penetration; the incident edge is the other
            // polygon's edge that faces it most directly, clipped to the reference face's span.
            bool flip = sb > sa + 0.001f;
            Fixture r = flip ? b : a, inc = flip ? a : b;
            int e = flip ? eb : ea;
            Vector2 n = r.WN[e], v1 = r.WV[e], v2 = r.WV[(e + 1) % r.WV.Length];
            int i1 = 0; float min = float.MaxValue;
            for (int i = 0; i < inc.WN.Length; i++)
            {
                float d = Vector2.Dot(n, inc.WN[i]);
                if (d < min) { min = d; i1 = i; }
            }
            Vector2 w1 = inc.WV[i1], w2 = inc.WV[(i1 + 1) % inc.WV.Length];
            Vector2 t = v2 - v1;
            if (t.LengthSquared() < 1e-12f) return;
            t.Normalize();
            if (!Clip(ref w1, ref w2, -t, -Vector2.Dot(t, v1)) || !Clip(ref w1, ref w2, t, Vector2.Dot(t, v2))) return;

            m.Normal = flip ? -n : n;
            for (int k = 0; k < 2; k++)
            {
                Vector2 w = k == 0 ? w1 : w2;
                float s = Vector2.Dot(n, w - v1);
                if (s > margin || m.PointCount == 2) continue;
                if (m.PointCount == 1 && Vector2.DistanceSquared(m.Points[0], w - 0.5f * s * n) < 1e-10f) continue;
                m.Points[m.PointCount] = w - 0.5f * s * n;
                m.Separations[m.PointCount] = s;
                m.PointCount++;
            }
        }

        /// <summary>Where segment p1-p2 enters the fixture's polygon, tested in body space (no
        /// shared buffers, so safe beside a step). False if missed or if p1 is inside.</summary>
        public static bool RayCast(Fixture f, Vector2 p1, Vector2 p2, out float fraction, out Vector2 normal)
        {
            Body body = f.Body;
            PolygonShape poly = (PolygonShape)f.Shape;
            float angle = body.Rotation;
            Vector2 a = MathUtils.Rotate(-angle, p1 - body.Position), d = MathUtils.Rotate(-angle, p2 - p1);
            float lower = 0, upper = 1; int index = -1;
            fraction = 0; normal = Vector2.Zero;
            for (int i = 0; i < poly.V.Length; i++)
            {
                float num = Vector2.Dot(poly.N[i], poly.V[i] - a), den = Vector2.Dot(poly.N[i], d);
                if (den == 0) { if (num < 0) return false; }
                else if (den < 0 && num < lower * den) { lower = num / den; index = i; }
                else if (den > 0 && num < upper * den) upper = num / den;
                if (upper < lower) return false;
            }
            if (index < 0) return false;
            fraction = lower;
            normal = MathUtils.Rotate(angle, poly.N[index]);
            return true;
        }
    }
}

namespace FarseerPhysics.Collision.Shapes
{
    public enum ShapeType { Polygon = 2 }

    public abstract class Shape
    {
        public abstract ShapeType ShapeType { get; }
        public float Density { get; protected set; }
    }

    /// <summary>A convex polygon in body space. Immutable once made, so bodies may share one.</summary>
    public class PolygonShape : Shape
    {
        internal readonly Vector2[] V, N;    // vertices (counter-clockwise) and outward edge normals
        internal readonly float Area, Inertia; // inertia about the centroid, per unit density
        internal readonly Vector2 Centroid;

        public PolygonShape(Vertices vertices, float density)
        {
            Density = density;
            Vertices v = new Vertices(vertices.Count);
            foreach (Vector2 p in vertices)
                if (v.Count == 0 || Vector2.DistanceSquared(v[v.Count - 1], p) > 1e-10f) v.Add(p);
            if (v.Count > 1 && Vector2.DistanceSquared(v[0], v[v.Count - 1]) <= 1e-10f) v.RemoveAt(v.Count - 1);
            if (v.SignedArea2() < 0) v.Reverse();
            Vertices = v;
            V = v.ToArray();
            N = new Vector2[V.Length];
            for (int i = 0; i < V.Length; i++)
            {
                Vector2 e = V[(i + 1) % V.Length] - V[i];
                N[i] = e.LengthSquared() > 0 ? Vector2.Normalize(new Vector2(e.Y, -e.X)) : Vector2.Zero;
            }

            // Triangle fan from the first vertex: area, centroid and second moment.
            Vector2 s = V.Length > 0 ? V[0] : Vector2.Zero, c = Vector2.Zero;
            float area = 0, inertia = 0;
            for (int i = 1; i + 1 < V.Length; i++)
            {
                Vector2 e1 = V[i] - s, e2 = V[i + 1] - s;
                float d = MathUtils.Cross(e1, e2);
                area += 0.5f * d;
                c += 0.5f * d * (e1 + e2) / 3f;
                inertia += d / 12f * (e1.X * e1.X + e1.X * e2.X + e2.X * e2.X + e1.Y * e1.Y + e1.Y * e2.Y + e2.Y * e2.Y);
            }
            if (area > 1e-9f)
            {
                c /= area;
                Area = area;
                Inertia = inertia - area * c.LengthSquared();
                Centroid = s + c;
            }
            else
            {
                foreach (Vector2 p in V) Centroid += p / V.Length;
            }
        }

        public Vertices Vertices { get; private set; }
        public override ShapeType ShapeType { get { return ShapeType.Polygon; } }
    }
}
