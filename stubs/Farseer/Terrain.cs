// Small working replacement for Farseer Physics (not served by any registry), written from the
// game's calls: MSTerrain turns the texels a TerrainTester accepts into per-cell convex outlines
// (_VertMap) and static polygon bodies (_bodyMap), by marching squares.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;

namespace FarseerPhysics.Common
{
    /// <summary>True for a texel colour that is solid terrain.</summary>
    public delegate bool TerrainTester(Color color);

    /// <summary>
    /// Terrain over an area. One texel spans 1/PointsPerUnit world units; a cell spans CellSize
    /// texels and is sampled every SubCellSize texels. Texture column x runs along world X from
    /// the ApplyTexture position; texture rows run against world Y (row 0 is the top edge).
    /// A fully solid cell gives one axis-aligned 4-vertex polygon; a partly solid cell gives
    /// merged rectangles of solid sub-squares plus one convex piece per edge sub-square. Outlines
    /// are counter-clockwise in world space; bodies are static, at the origin.
    /// </summary>
    public class MSTerrain
    {
        public float PointsPerUnit = 1;
        public int CellSize = 16;
        public int SubCellSize = 4;
        public bool GeneratePhysBodies = true;
        public List<Body>[,] _bodyMap;
        public List<Vertices>[,] _VertMap;

        readonly World world;
        readonly AABB area;

        public MSTerrain(World world, AABB area) { this.world = world; this.area = area; }

        public void Initialize()
        {
            Vector2 size = (area.UpperBound - area.LowerBound) * PointsPerUnit / Math.Max(1, CellSize);
            int nx = Math.Max(1, (int)Math.Ceiling(size.X)), ny = Math.Max(1, (int)Math.Ceiling(size.Y));
            _bodyMap = new List<Body>[nx, ny];
            _VertMap = new List<Vertices>[nx, ny];
        }

        public void ApplyTexture(Texture2D texture, Vector2 position, TerrainTester tester)
        {
            Color[] data = new Color[texture.Width * texture.Height];
            texture.GetData(data);
            ApplyData(data, texture.Width, texture.Height, position, tester);
        }

        internal void ApplyData(Color[] data, int width, int height, Vector2 position, TerrainTester tester)
        {
            if (_bodyMap == null) Initialize();
            int cell = Math.Max(1, CellSize), sub = Math.Max(1, Math.Min(SubCellSize, cell)), n = (cell + sub - 1) / sub;
            Vector2 texel0 = (position - area.LowerBound) * PointsPerUnit; // texture corner, in texels from the area corner
            // A point of the texel grid (counted from the area corner) is solid when the texel
            // whose lower-left corner it is passes the tester.
            Func<int, int, bool> solidAt = (gx, gy) =>
            {
                int col = (int)Math.Floor(gx - texel0.X), row = height - 1 - (int)Math.Floor(gy - texel0.Y);
                return col >= 0 && col < width && row >= 0 && row < height && tester(data[row * width + col]);
            };
            bool[,] solid = new bool[n + 1, n + 1];
            int[] at = new int[n + 1];
            for (int k = 0; k <= n; k++) at[k] = Math.Min(k * sub, cell);

            for (int cx = 0; cx < _bodyMap.GetLength(0); cx++)
                for (int cy = 0; cy < _bodyMap.GetLength(1); cy++)
                {
                    int x0 = cx * cell, y0 = cy * cell, count = 0;
                    for (int i = 0; i <= n; i++)
                        for (int j = 0; j <= n; j++)
                            if (solid[i, j] = solidAt(x0 + at[i], y0 + at[j])) count++;
                    if (count == 0) continue;

                    List<Vertices> polys = Outline(solid, solidAt, n, at, x0, y0);
                    _VertMap[cx, cy] = polys;
                    if (!GeneratePhysBodies) continue;
                    _bodyMap[cx, cy] = new List<Body>();
                    foreach (Vertices v in polys) _bodyMap[cx, cy].Add(BodyFactory.CreatePolygon(world, v, 1));
                }
        }

        Vector2 ToWorld(Point p) { return area.LowerBound + new Vector2(p.X, p.Y) / PointsPerUnit; }

        List<Vertices> Outline(bool[,] solid, Func<int, int, bool> solidAt, int n, int[] at, int x0, int y0)
        {
            List<Vertices> polys = new List<Vertices>();
            bool[,] used = new bool[n, n];
            bool Full(int a, int b) { return !used[a, b] && solid[a, b] && solid[a + 1, b] && solid[a, b + 1] && solid[a + 1, b + 1]; }
            bool RowFull(int from, int to, int b) { for (int a = from; a < to; a++) if (!Full(a, b)) return false; return true; }
            Point P(int i, int j) { return new Point(x0 + at[i], y0 + at[j]); }

            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    if (used[i, j]) continue;
                    if (Full(i, j))
                    {
                        // Grow a rectangle of whole sub-squares: right along the row, then up.
                        int i2 = i + 1, j2 = j + 1;
                        while (i2 < n && Full(i2, j)) i2++;
                        while (j2 < n && RowFull(i, i2, j2)) j2++;
                        for (int a = i; a < i2; a++) for (int b = j; b < j2; b++) used[a, b] = true;
                        polys.Add(new Vertices(4) { ToWorld(P(i, j)), ToWorld(P(i2, j)), ToWorld(P(i2, j2)), ToWorld(P(i, j2)) });
                        continue;
                    }
                    // Marching squares: walk the sub-square's corners counter-clockwise, keeping the
                    // solid corners and, on each edge whose ends differ, the texel where it changes.
                    // Cutting corners off a square by straight lines keeps every case convex.
                    Point[] c = { P(i, j), P(i + 1, j), P(i + 1, j + 1), P(i, j + 1) };
                    bool[] s = { solid[i, j], solid[i + 1, j], solid[i + 1, j + 1], solid[i, j + 1] };
                    if (!(s[0] || s[1] || s[2] || s[3])) continue;
                    Vertices v = new Vertices(6);
                    for (int k = 0; k < 4; k++)
                    {
                        Point p = c[k], q = c[(k + 1) % 4];
                        if (s[k]) Add(v, ToWorld(p));
                        if (s[k] == s[(k + 1) % 4]) continue;
                        Point d = new Point(Math.Sign(q.X - p.X), Math.Sign(q.Y - p.Y)), x = p;
                        do x += d; while (x != q && solidAt(x.X, x.Y) == s[k]);
                        // Point x stands for the texel right/above it, so going left/down the
                        // change lies one step back.
                        if (d.X < 0 || d.Y < 0) x -= d;
                        Add(v, ToWorld(x));
                    }
                    if (v.Count >= 3) polys.Add(v);
                }
            return polys;
        }

        static void Add(Vertices v, Vector2 p)
        {
            if (v.Count == 0 || (v[v.Count - 1] != p && v[0] != p)) v.Add(p);
        }
    }
}
