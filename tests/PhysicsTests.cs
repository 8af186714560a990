/*
 * Runs a single race as an xUnit class fixture and records measurements that the two tests then
 * only read. After reaching the race with the virtual pad, the script places ships directly
 * between ticks. First it probes the AI's non-public route check with another ship beside the ray
 * and then on it. Later, once the player's shield is down, it sends the player head-on into an AI
 * ship. Overlap computes penetration depth by separating axes over each body's first polygon
 * fixture, so the results show whether the collision separated the ships or let them pass through
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using JaltaFen;
using Microsoft.Xna.Framework;
using Xunit;
using Game = JaltaFen.Game;

namespace Tests
{
    /// <summary>
    /// One race (GameHarness, the player on the virtual pad), past its countdown, in which ships
    /// are put in place between two update ticks: an AI ship looks along a ray with another
    /// ship off and then across it (its route check), and the player's ship is sent into an AI
    /// ship standing ahead of it.
    /// </summary>
    public class PhysicsRace
    {
        /// <summary>
        /// Written only by the script during construction and read by the tests afterwards.
        /// </summary>
        public bool ClearView, BlockedView;
        public float ArmourBefore, ArmourAfter, DepthAtHit, Depth, Ahead;

        public PhysicsRace()
        {
            // The whole race runs inside the constructor, so xUnit runs it once and shares these
            // values with every PhysicsTests test.
            GameHarness.Run(Script);
        }

        IEnumerable<int> Script(GameHarness H)
        {
            VirtualPad Pad = new VirtualPad();
            foreach (int f in LevelEditorTests.ToRace(H, Pad)) yield return f;
            // A is tapped until the race is in progress, so no ship is moved during the countdown.
            foreach (int f in LevelEditorTests.Tap(H, Pad, VirtualPad.Button.A, () => Game.GameMan.GameState == GameManager.eGameState.InProgress, "the start", 10, 60)) yield return f;

            // The middle of the oval course is open water with no bodies.
            Vector2 Middle = new Vector2(512, 256), Along = Vector2.UnitX, Aside = new Vector2(512, 406);
            List<Player> Players = Game.GameMan.Players;
            // Players[2] serves as the obstacle, so the race needs at least three ships.
            Player Me = Players[0], Ai = Players[1], Other = Players[2];
            // Both views are measured in one gap between ticks, so no update moves a ship between
            // its placement and the probe. The target 60 ahead lies past the obstacle's spot at 30
            // ahead, while Aside is 150 below the ray.
            H.BetweenTicks(() =>
            {
                Place(Ai, Middle, Vector2.Zero);
                Place(Other, Aside, Vector2.Zero);
                ClearView = Sees(Ai, Middle + 60 * Along);
                Place(Other, Middle + 30 * Along, Vector2.Zero);
                BlockedView = Sees(Ai, Middle + 60 * Along);
            });

            // Waits for the shield to be down before the hit is staged; the hit's effect is then
            // read from ArmourLevel.
            foreach (int f in H.Until(() => Me.ShieldFactor <= 0, 100, "the player's shield down")) yield return f;
            H.BetweenTicks(() =>
            {
                // The obstacle is moved out of the lane. The two ships start 20 apart on the X
                // axis, each moving at 40 toward the other, so they close at 80.
                Place(Other, Aside, Vector2.Zero);
                Place(Me, Middle, 40 * Along);
                Place(Ai, Middle + 20 * Along, -40 * Along);
                ArmourBefore = Me.ArmourLevel;
            });
            foreach (int f in H.Until(() => Me.ArmourLevel < ArmourBefore, 30, "the player's armour lost")) yield return f;
            H.BetweenTicks(() =>
            {
                ArmourAfter = Me.ArmourLevel;
                // A depth above -1 means the gap between the hulls was under one unit when the
                // armour dropped.
                DepthAtHit = Overlap(Me.PhysBody, Ai.PhysBody);
            });
            // Ten more frames give the physics time to push the bodies apart before the final
            // depth and order are taken.
            for (int i = 0; i < 10; i++) yield return H.Frame;
            H.BetweenTicks(() =>
            {
                Depth = Overlap(Me.PhysBody, Ai.PhysBody);
                // Positive while the AI ship is still ahead along +X, meaning the player did not
                // pass through it.
                Ahead = Vector2.Dot(Ai.PhysBody.Position - Me.PhysBody.Position, Along);
            });
        }

        /// <summary>
        /// Sets the game's Pos and the physics body together, with rotation and spin cleared, so
        /// the next tick starts from exactly this pose.
        /// </summary>
        static void Place(Player P, Vector2 Pos, Vector2 Vel)
        {
            P.Pos = Pos;
            P.PhysBody.Position = Pos;
            P.PhysBody.Rotation = 0;
            P.PhysBody.LinearVelocity = Vel;
            P.PhysBody.AngularVelocity = 0;
        }

        /// <summary>The AI's route check (Player.SafetyCheckAIPath): true when its ray to Target is clear.</summary>
        static bool Sees(Player P, Vector2 Target)
        {
            // Reflection reaches the non-public check; the target goes in as a Vector3 with Z = 0.
            MethodInfo Check = typeof(Player).GetMethod("SafetyCheckAIPath", BindingFlags.NonPublic | BindingFlags.Instance);
            return (bool)Check.Invoke(P, new object[] { new Vector3(Target, 0) });
        }

        /// <summary>How deep two bodies' polygons overlap (separating axes); 0 or less when apart.</summary>
        static float Overlap(Body A, Body B)
        {
            Vector2[] a = Corners(A), b = Corners(B);
            // Starts at MaxValue so the first axis sets the depth.
            float Depth = float.MaxValue;
            foreach (Vector2[] p in new[] { a, b })
            {
                for (int i = 0; i < p.Length; i++)
                {
                    Vector2 e = p[(i + 1) % p.Length] - p[i];
                    // Each edge normal is an axis. (y, -x) turns the edge by a right angle, and
                    // its sign does not matter because both overlap directions are taken.
                    Vector2 n = Vector2.Normalize(new Vector2(e.Y, -e.X));
                    float aMin = a.Min(v => Vector2.Dot(n, v)), aMax = a.Max(v => Vector2.Dot(n, v));
                    float bMin = b.Min(v => Vector2.Dot(n, v)), bMax = b.Max(v => Vector2.Dot(n, v));
                    // On an axis where a spans [0,4] and b spans [3,7], the depth is min(4-3, 7-0)
                    // = 1. If b spans [5,7] instead, it is min(-1, 7) = -1, a gap. The smallest
                    // value over all axes is the result.
                    Depth = Math.Min(Depth, Math.Min(aMax - bMin, bMax - aMin));
                }
            }
            return Depth;
        }

        static Vector2[] Corners(Body B)
        {
            Matrix R = Matrix.CreateRotationZ(B.Rotation);
            // Only the first fixture is used, and it must be a PolygonShape for the cast to
            // succeed. Its local vertices are rotated by the body's angle and then moved to the
            // body's position.
            return ((PolygonShape)B.FixtureList[0].Shape).Vertices.Select(v => B.Position + Vector2.Transform(v, R)).ToArray();
        }
    }

    /// <summary>
    /// Receives the one shared PhysicsRace; both tests only read its results.
    /// </summary>
    public class PhysicsTests : IClassFixture<PhysicsRace>
    {
        readonly PhysicsRace Race;

        public PhysicsTests(PhysicsRace race)
        {
            Race = race;
        }

        [Fact]
        public void ShipsThatMeetStopOverlappingAndTheHitTakesArmourOff()
        {
            Assert.True(Race.ArmourAfter < Race.ArmourBefore);
            Assert.True(Race.DepthAtHit > -1, "the armour was lost away from the other ship");
            // Ten frames after the hit, at most 0.1 of overlap may remain.
            Assert.True(Race.Depth < 0.1f, "overlap " + Race.Depth);
            Assert.True(Race.Ahead > 0, "the ship ahead was passed through");
        }

        [Fact]
        public void TheAIsRayReportsAShipAcrossItAndNotItsOwnHull()
        {
            Assert.True(Race.ClearView);
            Assert.False(Race.BlockedView);
        }
    }
}
