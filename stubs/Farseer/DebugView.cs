// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: the debug view, which the level editor shows. It draws body outlines (and
// joint anchors) as lines in the world's XY plane.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics
{
    /// <summary>
    /// Draws the polygon outlines of active bodies, and one red line per joint, as a single line
    /// list. It uses a BasicEffect, which LoadContent must create first.
    /// </summary>
    [Flags]
    public enum DebugViewFlags { Shape = 1, Joint = 2 }
}

namespace FarseerPhysics.DebugViews
{
    public class DebugViewXNA
    {
        readonly World world;
        BasicEffect effect;

        public DebugViewXNA(World world) { this.world = world; }

        public DebugViewFlags Flags = DebugViewFlags.Shape | DebugViewFlags.Joint;
        /// <summary>Colour of moving bodies' outlines.</summary>
        public Color DefaultShapeColor = Color.White;
        /// <summary>Colour of static bodies' outlines (nothing sleeps in this engine).</summary>
        public Color SleepingShapeColor = Color.LightGray;

        public void RemoveFlags(DebugViewFlags flags) { Flags &= ~flags; }

        public void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // The content manager goes unused here, whereas Farseer's DebugViewXNA loads its debug
            // panel font from it.
            effect = new BasicEffect(device) { VertexColorEnabled = true, LightingEnabled = false, TextureEnabled = false };
        }

        public void RenderDebugData(ref Matrix projection, ref Matrix view)
        {
            if (effect == null) return;
            List<Body> bodies = new List<Body>();
            List<Joint> joints = new List<Joint>();
            world.Snapshot(bodies, joints);
            List<VertexPositionColor> lines = new List<VertexPositionColor>();
            if ((Flags & DebugViewFlags.Shape) != 0)
                foreach (Body b in bodies)
                {
                    Color col = b.IsStatic ? SleepingShapeColor : DefaultShapeColor;
                    float angle = b.Rotation;
                    Vector2 pos = b.Position;
                    foreach (Fixture f in b.FixtureList)
                    {
                        // Only polygon outlines are drawn, whereas Farseer's DebugViewXNA also
                        // draws circles and edges.
                        Vector2[] v = ((Collision.Shapes.PolygonShape)f.Shape).V;
                        for (int i = 0; i < v.Length; i++)
                        {
                            lines.Add(new VertexPositionColor(new Vector3(pos + Common.MathUtils.Rotate(angle, v[i]), 0), col));
                            lines.Add(new VertexPositionColor(new Vector3(pos + Common.MathUtils.Rotate(angle, v[(i + 1) % v.Length]), 0), col));
                        }
                    }
                }
            if ((Flags & DebugViewFlags.Joint) != 0)
                foreach (Joint j in joints)
                {
                    Vector2 a = j.A.Position + Common.MathUtils.Rotate(j.A.Rotation, j.LocalA);
                    Vector2 b = j.B == null ? j.AnchorB : j.B.Position + Common.MathUtils.Rotate(j.B.Rotation, j.AnchorB);
                    lines.Add(new VertexPositionColor(new Vector3(a, 0), Color.Red));
                    lines.Add(new VertexPositionColor(new Vector3(b, 0), Color.Red));
                }
            if (lines.Count == 0) return;
            effect.World = Matrix.Identity;
            effect.View = view;
            effect.Projection = projection;
            effect.CurrentTechnique.Passes[0].Apply();
            effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, lines.ToArray(), 0, lines.Count / 2);
        }
    }
}
