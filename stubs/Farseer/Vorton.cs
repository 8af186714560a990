// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls. FarseerVortonPhysics is the game's renamed second copy of Farseer (the fluid
// particles' world). The engine is FarseerPhysics'; this file only gives the names the game uses
// in this namespace: thin subclasses whose members take and return this namespace's types, the
// few plain types that cannot be subclassed (enums, structs, delegates), and its own Settings.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FP = FarseerPhysics;
using FPD = FarseerPhysics.Dynamics;

namespace FarseerVortonPhysics
{
    /// <summary>Settings of the FarseerVortonPhysics worlds, apart from FarseerPhysics.Settings.</summary>
    public static class Settings
    {
        /// <summary>
        /// Gives the game's FarseerVortonPhysics names over the FarseerPhysics engine. World
        /// overrides the base factory hooks, so bodies, fixtures, contacts and polygons are created
        /// as this namespace's subclasses, and the iteration counts come from this Settings. The
        /// wrappers cast values between the parallel enums and types. Body.OnCollision runs after
        /// the base handlers, and both answers must be true for the contact to stay enabled.
        /// MSTerrain's typed _bodyMap is a copy, refreshed after Initialize and ApplyTexture.
        /// </summary>
        public static bool UseFPECollisionCategories;
        public static int VelocityIterations = 8;
        public static int PositionIterations = 3;
    }

    [System.Flags]
    public enum DebugViewFlags { Shape = 1, Joint = 2 }
}

namespace FarseerVortonPhysics.Dynamics
{
    using FarseerVortonPhysics.Collision.Shapes;
    using FarseerVortonPhysics.Dynamics.Contacts;

    /// <summary>
    /// Only Cat1 to Cat5 are named here, whereas Farseer's Category names Cat1 to Cat31.
    /// </summary>
    [System.Flags]
    public enum Category { None = 0, Cat1 = 1, Cat2 = 2, Cat3 = 4, Cat4 = 8, Cat5 = 16, All = int.MaxValue }

    /// <summary>
    /// There is no Kinematic member here, unlike Farseer's BodyType, where Kinematic sits between
    /// Static and Dynamic.
    /// </summary>
    public enum BodyType { Static, Dynamic }

    public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);

    public class World : FPD.World
    {
        public World(Vector2 gravity) : base(gravity) { }

        internal override FPD.Body NewBody() { return new Body(this); }
        internal override FPD.Fixture NewFixture(FPD.Body body, FP.Collision.Shapes.Shape shape)
        {
            PolygonShape own = shape as PolygonShape;
            FP.Collision.Shapes.PolygonShape poly = (FP.Collision.Shapes.PolygonShape)shape;
            return new Fixture(body, own ?? new PolygonShape(poly.Vertices, poly.Density));
        }
        internal override FPD.Contacts.Contact NewContact(FPD.Fixture a, FPD.Fixture b) { return new Contact(a, b); }
        internal override FP.Collision.Shapes.PolygonShape NewPolygon(FP.Common.Vertices vertices, float density) { return new PolygonShape(vertices, density); }
        internal override bool UseFPECollisionCategories { get { return Settings.UseFPECollisionCategories; } }
        internal override int VelocityIterations { get { return Settings.VelocityIterations; } }
        internal override int PositionIterations { get { return Settings.PositionIterations; } }
    }

    public class Body : FPD.Body
    {
        public Body(World world) : base(world) { }

        public new Category CollisionCategories { get { return (Category)base.CollisionCategories; } set { base.CollisionCategories = (FPD.Category)value; } }
        public new Category CollidesWith { get { return (Category)base.CollidesWith; } set { base.CollidesWith = (FPD.Category)value; } }
        public new BodyType BodyType { get { return (BodyType)base.BodyType; } set { base.BodyType = (FPD.BodyType)value; } }
        /// <summary>A fresh list each call (the engine keeps FarseerPhysics-typed fixtures).</summary>
        public new List<Fixture> FixtureList { get { return base.FixtureList.ConvertAll(f => (Fixture)f); } }

        public new event OnCollisionEventHandler OnCollision;

        internal override bool RaiseCollision(FPD.Fixture own, FPD.Fixture other, FPD.Contacts.Contact contact)
        {
            return base.RaiseCollision(own, other, contact) &
                   Raise(OnCollision, h => ((OnCollisionEventHandler)h)((Fixture)own, (Fixture)other, (Contact)contact));
        }
    }

    public class Fixture : FPD.Fixture
    {
        internal Fixture(FPD.Body body, PolygonShape shape) : base(body, shape) { }

        public new Body Body { get { return (Body)base.Body; } }
        public new PolygonShape Shape { get { return (PolygonShape)base.Shape; } }
    }
}

namespace FarseerVortonPhysics.Dynamics.Contacts
{
    using FarseerVortonPhysics.Common;

    public class Contact : FPD.Contacts.Contact
    {
        internal Contact(FPD.Fixture a, FPD.Fixture b) : base(a, b) { }

        public void GetWorldManifold(out Vector2 normal, out FixedArray2<Vector2> points)
        {
            FP.Common.FixedArray2<Vector2> p;
            base.GetWorldManifold(out normal, out p);
            points = new FixedArray2<Vector2> { Value0 = p.Value0, Value1 = p.Value1 };
        }
    }
}

namespace FarseerVortonPhysics.Collision
{
    public struct AABB
    {
        public Vector2 LowerBound, UpperBound;
        public AABB(Vector2 min, Vector2 max) { LowerBound = min; UpperBound = max; }
    }
}

namespace FarseerVortonPhysics.Collision.Shapes
{
    public enum ShapeType { Polygon = 2 }

    public class PolygonShape : FP.Collision.Shapes.PolygonShape
    {
        public PolygonShape(FP.Common.Vertices vertices, float density) : base(vertices, density) { }
        public new ShapeType ShapeType { get { return ShapeType.Polygon; } }
    }
}

namespace FarseerVortonPhysics.Common
{
    using FarseerVortonPhysics.Collision;
    using FarseerVortonPhysics.Dynamics;

    public class Vertices : FP.Common.Vertices
    {
        public Vertices() { }
        public Vertices(int capacity) : base(capacity) { }
        public Vertices(IEnumerable<Vector2> vertices) : base(vertices) { }
    }

    public struct FixedArray2<T>
    {
        public T Value0, Value1;
        public T this[int index]
        {
            get { return index == 0 ? Value0 : Value1; }
            set { if (index == 0) Value0 = value; else Value1 = value; }
        }
    }

    public delegate bool TerrainTester(Color color);

    public class MSTerrain : FP.Common.MSTerrain
    {
        /// <summary>The bodies of FarseerPhysics' _bodyMap, typed for this namespace.</summary>
        public new List<Body>[,] _bodyMap;

        public MSTerrain(World world, AABB area) : base(world, new FP.Collision.AABB(area.LowerBound, area.UpperBound)) { }

        public new void Initialize() { base.Initialize(); Sync(); }

        public void ApplyTexture(Texture2D texture, Vector2 position, TerrainTester tester)
        {
            base.ApplyTexture(texture, position, c => tester(c));
            Sync();
        }

        void Sync()
        {
            List<FPD.Body>[,] map = base._bodyMap;
            _bodyMap = new List<Body>[map.GetLength(0), map.GetLength(1)];
            for (int i = 0; i < map.GetLength(0); i++)
                for (int j = 0; j < map.GetLength(1); j++)
                    if (map[i, j] != null) _bodyMap[i, j] = map[i, j].ConvertAll(b => (Body)b);
        }
    }
}

namespace FarseerVortonPhysics.Factories
{
    using FarseerVortonPhysics.Dynamics;

    public static class BodyFactory
    {
        public static Body CreateRectangle(World world, float width, float height, float density)
        {
            return (Body)FP.Factories.BodyFactory.CreateRectangle(world, width, height, density);
        }

        public static Body CreatePolygon(World world, FP.Common.Vertices vertices, float density)
        {
            return (Body)FP.Factories.BodyFactory.CreatePolygon(world, vertices, density);
        }
    }
}

namespace FarseerVortonPhysics.DebugViews
{
    public class DebugViewXNA : FP.DebugViews.DebugViewXNA
    {
        public DebugViewXNA(Dynamics.World world) : base(world) { }

        public void RemoveFlags(DebugViewFlags flags) { base.RemoveFlags((FP.DebugViewFlags)flags); }
    }
}
