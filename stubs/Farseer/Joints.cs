// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: revolute joints (a body point pinned to the world or to another body's point)
// and the factories that make bodies and joints.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics.Dynamics.Joints
{
    /// <summary>Keeps a point of body A on a point of body B (or on a fixed world point when B is
    /// null); the bodies may turn freely about it.</summary>
    public abstract class Joint
    {
        internal readonly Body A, B;
        internal readonly Vector2 LocalA, AnchorB; // AnchorB is in B's space, or world when B is null
        Vector2 rA, rB, impulse;

        internal Joint(Body a, Body b, Vector2 localA, Vector2 anchorB)
        {
            A = a; B = b; LocalA = localA; AnchorB = anchorB;
            a.Joints.Add(this);
            if (b != null) b.Joints.Add(this);
        }

        public bool CollideConnected { get; set; }
        internal bool Active { get { return A.Active && (B == null || B.Active); } }
        internal Body Other(Body body) { return body == A ? B : A; }

        void Arms()
        {
            rA = MathUtils.Rotate(A.Ang, LocalA - A.LC);
            rB = B == null ? Vector2.Zero : MathUtils.Rotate(B.Ang, AnchorB - B.LC);
        }

        /// <summary>Solves K x = v for the point constraint's 2x2 effective mass.</summary>
        Vector2 SolveK(Vector2 v)
        {
            float mA = A.InvMass, iA = A.InvI, mB = B == null ? 0 : B.InvMass, iB = B == null ? 0 : B.InvI;
            float k11 = mA + mB + iA * rA.Y * rA.Y + iB * rB.Y * rB.Y;
            float k12 = -iA * rA.X * rA.Y - iB * rB.X * rB.Y;
            float k22 = mA + mB + iA * rA.X * rA.X + iB * rB.X * rB.X;
            float det = k11 * k22 - k12 * k12;
            if (det == 0) return Vector2.Zero;
            return new Vector2(k22 * v.X - k12 * v.Y, k11 * v.Y - k12 * v.X) / det;
        }

        void Apply(Vector2 p)
        {
            A.V -= A.InvMass * p; A.W -= A.InvI * MathUtils.Cross(rA, p);
            if (B != null) { B.V += B.InvMass * p; B.W += B.InvI * MathUtils.Cross(rB, p); }
        }

        /// <summary>Starts the step with last step's impulse (warm start).</summary>
        internal void Prepare() { Arms(); Apply(impulse); }

        internal void SolveVelocity()
        {
            Vector2 vB = B == null ? Vector2.Zero : B.V + MathUtils.Cross(B.W, rB);
            Vector2 p = SolveK(-(vB - A.V - MathUtils.Cross(A.W, rA)));
            impulse += p;
            Apply(p);
        }

        internal void SolvePosition()
        {
            Arms();
            Vector2 pB = B == null ? AnchorB : B.C + rB;
            Vector2 p = SolveK(-(pB - A.C - rA));
            A.C -= A.InvMass * p; A.Ang -= A.InvI * MathUtils.Cross(rA, p); A.SyncOrigin();
            if (B != null) { B.C += B.InvMass * p; B.Ang += B.InvI * MathUtils.Cross(rB, p); B.SyncOrigin(); }
        }
    }

    public class RevoluteJoint : Joint
    {
        internal RevoluteJoint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
            : base(bodyA, bodyB, localAnchorA, localAnchorB) { }
    }

    public class FixedRevoluteJoint : Joint
    {
        internal FixedRevoluteJoint(Body body, Vector2 localAnchor, Vector2 worldAnchor)
            : base(body, null, localAnchor, worldAnchor) { }
    }
}

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        /// <summary>A static body with one box fixture (full width and height) centred on its origin.</summary>
        public static Body CreateRectangle(World world, float width, float height, float density)
        {
            return CreatePolygon(world, PolygonTools.CreateRectangle(width / 2, height / 2), density);
        }

        /// <summary>A static body with one convex polygon fixture (vertices in body space).</summary>
        public static Body CreatePolygon(World world, Vertices vertices, float density)
        {
            Body body = world.NewBody();
            body.CreateFixture(world.NewPolygon(vertices, density));
            return body;
        }
    }

    public static class JointFactory
    {
        /// <summary>Pins the body's local point to a world point.</summary>
        public static FixedRevoluteJoint CreateFixedRevoluteJoint(World world, Body body, Vector2 bodyAnchor, Vector2 worldAnchor)
        {
            FixedRevoluteJoint j = new FixedRevoluteJoint(body, bodyAnchor, worldAnchor);
            world.AddJoint(j);
            return j;
        }
    }

    public static class PathManager
    {
        /// <summary>Joins each body's localAnchorA to the previous body's localAnchorB (and the
        /// first to the last when connectFirstAndLast), making a chain.</summary>
        public static List<RevoluteJoint> AttachBodiesWithRevoluteJoint(World world, List<Body> bodies, Vector2 localAnchorA,
            Vector2 localAnchorB, bool connectFirstAndLast, bool collideConnected)
        {
            List<RevoluteJoint> joints = new List<RevoluteJoint>();
            for (int i = 1; i < bodies.Count; i++)
                joints.Add(new RevoluteJoint(bodies[i], bodies[i - 1], localAnchorA, localAnchorB));
            if (connectFirstAndLast && bodies.Count > 2)
                joints.Add(new RevoluteJoint(bodies[0], bodies[bodies.Count - 1], localAnchorA, localAnchorB));
            foreach (RevoluteJoint j in joints)
            {
                j.CollideConnected = collideConnected;
                world.AddJoint(j);
            }
            return joints;
        }
    }
}
