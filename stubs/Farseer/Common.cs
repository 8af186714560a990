// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: Settings, Vertices, FixedArray2, PolygonTools and the namespaces the game imports.
// FarseerVortonPhysics.* (Vorton.cs) reuses these types through thin subclasses.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FarseerPhysics
{
    /// <summary>Settings of the FarseerPhysics worlds (FarseerVortonPhysics has its own).</summary>
    public static class Settings
    {
        /// <summary>True: a pair collides unless both (catA &amp; maskB) and (catB &amp; maskA) are 0.
        /// False: both must be non-zero.</summary>
        public static bool UseFPECollisionCategories;
        public static int VelocityIterations = 8;
        public static int PositionIterations = 3;
    }
}

namespace FarseerPhysics.Common
{
    /// <summary>A polygon outline.</summary>
    public class Vertices : List<Vector2>
    {
        public Vertices() { }
        public Vertices(int capacity) : base(capacity) { }
        public Vertices(IEnumerable<Vector2> vertices) : base(vertices) { }

        /// <summary>Twice the signed area: positive when counter-clockwise.</summary>
        internal float SignedArea2()
        {
            float a = 0;
            for (int i = 0; i < Count; i++)
            {
                Vector2 p = this[i], q = this[(i + 1) % Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a;
        }
    }

    /// <summary>Two values, indexed 0 and 1 (contact points).</summary>
    public struct FixedArray2<T>
    {
        public T Value0, Value1;
        public T this[int index]
        {
            get { return index == 0 ? Value0 : Value1; }
            set { if (index == 0) Value0 = value; else Value1 = value; }
        }
    }

    public static class PolygonTools
    {
        /// <summary>An axis-aligned box centred on the origin, counter-clockwise.</summary>
        public static Vertices CreateRectangle(float hx, float hy)
        {
            return new Vertices(4) { new Vector2(-hx, -hy), new Vector2(hx, -hy), new Vector2(hx, hy), new Vector2(-hx, hy) };
        }
    }

    /// <summary>2D helpers (pure functions, no state).</summary>
    internal static class MathUtils
    {
        public static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }
        /// <summary>w x r for an angular velocity w.</summary>
        public static Vector2 Cross(float w, Vector2 r) { return new Vector2(-w * r.Y, w * r.X); }
        public static Vector2 Rotate(float angle, Vector2 v)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y);
        }
    }
}

// Namespaces the game imports but takes nothing from: a namespace exists once it holds a type.
namespace FarseerPhysics.Controllers { internal static class NamespaceMarker { } }
namespace FarseerPhysics.Common.PhysicsLogic { internal static class NamespaceMarker { } }
namespace FarseerPhysics.Common.Decomposition { internal static class NamespaceMarker { } }
