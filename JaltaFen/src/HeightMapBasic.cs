using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using GameFramework;

namespace JaltaFen
{
    /// <summary>
    /// The level's terrain, built from its heightmap (Gfx/LevelsExtra/&lt;Level&gt;). The red
    /// channel is the height: texels up to SeaLevelTexel lie under the water, the same line
    /// FluidBodySim's terrain test draws (R &gt; 120 is solid), so a black map is open water.
    /// Each texel covers MetresPerTexel, the 0.5 points per unit the physics terrain reads the
    /// same map with, and map row 0 is the top (largest world Y). The mesh is cut into
    /// NUMBER_ROWS x NUMBER_COLS chunks, numbered row * NUMBER_COLS + column from the top left as
    /// FluidBodySim numbers its buildings, trees and lamp posts, which are culled by the same
    /// per-chunk view test (mBBVisResult).
    /// </summary>
    public class HeightMapBasic
    {
        /// <summary>
        /// Position only (world space, W = 1): the shaders work texture coordinates out from it.
        /// </summary>
        public struct VertexMultitextured
        {
            public HalfVector4 Position;

            public static VertexDeclaration VertexElements = new VertexDeclaration
            (
                new VertexElement(0, VertexElementFormat.HalfVector4, VertexElementUsage.Position, 0)
            );
        }

        public int NUMBER_ROWS = 4;
        public int NUMBER_COLS = 8;

        public Texture2D mHeightMap;
        Texture2D mNormalMap;
        Effect mTerrainEffect;

        /// <summary>
        /// [player, chunk]: the chunk's box meets the frustum the renderer held at that player's
        /// last Draw (the light camera's in the shadow map pass).
        /// </summary>
        public bool[,] mBBVisResult;
        BoundingBox[] mChunkBB;
        VertexBuffer[] mChunkVB;
        IndexBuffer[] mChunkIB;
        int[] mChunkNumVerts;
        int[] mChunkNumPrims;

        /// <summary>
        /// Heights per level of detail: lod 0 is the map itself, each lod after it halves both
        /// sides (2x2 averages). Rows run down the map.
        /// </summary>
        float[][] mHtData;
        int[] mHtWidth;
        int[] mHtHeight;

        const float MetresPerTexel = 2.0f;
        const float SeaLevelTexel = 120.0f;
        /// <summary>
        /// The lod the mesh is built from: with 2, one vertex every 4 texels (8 m).
        /// </summary>
        int g_MeshLOD = 2;
        /// <summary>
        /// Chunk boxes reach at least this high, so the buildings (roofs up to about 100), trees
        /// and lamp posts culled with them stay inside.
        /// </summary>
        float g_ChunkTopZ = 100.0f;

        public bool g_RenderHeightMap = true;

        /// <summary>
        /// Effect values, shared with the ships and buildings drawn through WireframeDist in the
        /// main light pass. g_PlayerPos is the focus of the view being drawn; surfaces within
        /// g_SolidZ of it are solid, and fade out to the grid texture by g_FarZ, where g_WValue is
        /// the weight of the grid lines. With the depth colour textures (texture set 2 and up)
        /// g_FarDepthZ is the view depth the colour ramp spans.
        /// </summary>
        public Vector3 g_PlayerPos = Vector3.Zero;
        public float g_SolidZ = 250.0f;
        public float g_FarZ = 900.0f;
        public float g_WValue = 0.6f;
        public float g_FarDepthZ = 1200.0f;

        /// <summary>
        /// Each racer's focus eases towards its ship at this rate (per second), so g_PlayerPos
        /// follows smoothly; after CutCamera it jumps there instead.
        /// </summary>
        float g_PlayerPosFollow = 8.0f;
        Vector3[] mPlayerPos = new Vector3[GameManager.MAX_PLAYERS];
        bool mCutCamera = true;

        /// <summary>
        /// World position to map coordinates: u = x * X + Z, v = y * Y + W.
        /// </summary>
        Vector4 mPosToUV;

        /// <summary>
        /// Runs on the loading thread, after the level's info is read (its MapHeightScale sets
        /// the height range). LevelName may carry a folder; the map is found by its file name.
        /// </summary>
        public void Init(string LevelName)
        {
            string MapName = "Gfx/LevelsExtra/" + Path.GetFileName(LevelName);
            mHeightMap = GameFrame.content.Load<Texture2D>(MapName);
            mNormalMap = GameFrame.content.Load<Texture2D>(MapName + "Normals");
            mTerrainEffect = GameFrame.content.Load<Effect>("Shaders/Terrain");

            mHtData = new float[g_MeshLOD + 1][];
            mHtWidth = new int[g_MeshLOD + 1];
            mHtHeight = new int[g_MeshLOD + 1];

            Color[] Cols = new Color[mHeightMap.Width * mHeightMap.Height];
            mHeightMap.GetData<Color>(Cols);
            mHtWidth[0] = mHeightMap.Width;
            mHtHeight[0] = mHeightMap.Height;
            mHtData[0] = new float[Cols.Length];
            for (int i = 0; i < Cols.Length; i++)
            {
                // Example with the default scale of 41: R 0 gives -19.3, R 120 the water line, R
                // 255 +21.7.
                mHtData[0][i] = (Cols[i].R - SeaLevelTexel) / 255.0f * Game.GameMan.CurLevelInfo.MapHeightScale;
            }

            for (int l = 1; l <= g_MeshLOD; l++)
            {
                int SrcW = mHtWidth[l - 1];
                float[] Src = mHtData[l - 1];
                mHtWidth[l] = SrcW / 2;
                mHtHeight[l] = mHtHeight[l - 1] / 2;
                mHtData[l] = new float[mHtWidth[l] * mHtHeight[l]];
                for (int y = 0; y < mHtHeight[l]; y++)
                {
                    for (int x = 0; x < mHtWidth[l]; x++)
                    {
                        int S = x * 2 + y * 2 * SrcW;
                        mHtData[l][x + y * mHtWidth[l]] = 0.25f * (Src[S] + Src[S + 1] + Src[S + SrcW] + Src[S + SrcW + 1]);
                    }
                }
            }

            Vector3 Dims = GetWorldDims();
            mPosToUV = new Vector4(1.0f / Dims.X, -1.0f / Dims.Y, 0.0f, 1.0f);

            BuildChunks();
            mBBVisResult = new bool[GameManager.MAX_PLAYERS, NUMBER_ROWS * NUMBER_COLS];
            mCutCamera = true;
        }

        /// <summary>
        /// One vertex buffer and index buffer per chunk. Neighbouring chunks share their edge
        /// vertices, and the last row and column of vertices sit on the far edges of the world.
        /// </summary>
        private void BuildChunks()
        {
            int W = mHtWidth[g_MeshLOD];
            int H = mHtHeight[g_MeshLOD];
            float[] Ht = mHtData[g_MeshLOD];
            float Step = (1 << g_MeshLOD) * MetresPerTexel;
            float Top = GetWorldDims().Y;

            int NumChunks = NUMBER_ROWS * NUMBER_COLS;
            mChunkBB = new BoundingBox[NumChunks];
            mChunkVB = new VertexBuffer[NumChunks];
            mChunkIB = new IndexBuffer[NumChunks];
            mChunkNumVerts = new int[NumChunks];
            mChunkNumPrims = new int[NumChunks];

            for (int Row = 0; Row < NUMBER_ROWS; Row++)
            {
                for (int Col = 0; Col < NUMBER_COLS; Col++)
                {
                    int Chunk = Row * NUMBER_COLS + Col;
                    int X0 = Col * W / NUMBER_COLS;
                    int Y0 = Row * H / NUMBER_ROWS;
                    int VertsX = (Col + 1) * W / NUMBER_COLS - X0 + 1;
                    int VertsY = (Row + 1) * H / NUMBER_ROWS - Y0 + 1;

                    VertexMultitextured[] Verts = new VertexMultitextured[VertsX * VertsY];
                    Vector3 Min = new Vector3(float.MaxValue);
                    Vector3 Max = new Vector3(float.MinValue);
                    for (int y = 0; y < VertsY; y++)
                    {
                        for (int x = 0; x < VertsX; x++)
                        {
                            // The far row and column reuse the last heights.
                            int HX = Math.Min(X0 + x, W - 1);
                            int HY = Math.Min(Y0 + y, H - 1);
                            Vector3 P = new Vector3((X0 + x) * Step, Top - (Y0 + y) * Step, Ht[HX + HY * W]);
                            Verts[x + y * VertsX].Position = new HalfVector4(P.X, P.Y, P.Z, 1.0f);
                            Min = Vector3.Min(Min, P);
                            Max = Vector3.Max(Max, P);
                        }
                    }
                    Max.Z = Math.Max(Max.Z, g_ChunkTopZ);
                    mChunkBB[Chunk] = new BoundingBox(Min, Max);

                    ushort[] Indices = new ushort[(VertsX - 1) * (VertsY - 1) * 6];
                    int iinds = 0;
                    for (int y = 0; y < VertsY - 1; y++)
                    {
                        for (int x = 0; x < VertsX - 1; x++)
                        {
                            ushort O = (ushort)(x + y * VertsX);
                            ushort OxP1 = (ushort)(O + 1);
                            ushort IyP1 = (ushort)(O + VertsX);
                            ushort P1P1 = (ushort)(IyP1 + 1);
                            // Rows run towards -Y, so this order is clockwise seen from above:
                            // the front face under the default cull state.
                            Indices[iinds++] = O;
                            Indices[iinds++] = OxP1;
                            Indices[iinds++] = IyP1;
                            Indices[iinds++] = OxP1;
                            Indices[iinds++] = P1P1;
                            Indices[iinds++] = IyP1;
                        }
                    }

                    mChunkNumVerts[Chunk] = Verts.Length;
                    mChunkNumPrims[Chunk] = Indices.Length / 3;
                    if (mChunkNumPrims[Chunk] > 0)
                    {
                        mChunkVB[Chunk] = new VertexBuffer(GameFrame.graphics.GraphicsDevice, VertexMultitextured.VertexElements, Verts.Length, BufferUsage.WriteOnly);
                        mChunkVB[Chunk].SetData(Verts);
                        mChunkIB[Chunk] = new IndexBuffer(GameFrame.graphics.GraphicsDevice, IndexElementSize.SixteenBits, Indices.Length, BufferUsage.WriteOnly);
                        mChunkIB[Chunk].SetData(Indices);
                    }
                }
            }
        }

        /// <summary>
        /// Update thread: moves each racer's focus towards its ship.
        /// </summary>
        public void Update()
        {
            float Follow = Math.Min(1.0f, Game.GameMan.ElapsedGameTime() * g_PlayerPosFollow);
            for (int i = 0; i < Game.GameMan.Players.Count; i++)
            {
                Vector3 Target = new Vector3(Game.GameMan.Players[i].Pos, Game.GameMan.FluidHeight);
                if (mCutCamera)
                {
                    mPlayerPos[i] = Target;
                }
                else
                {
                    mPlayerPos[i] += (Target - mPlayerPos[i]) * Follow;
                }
            }
            mCutCamera = false;
        }

        /// <summary>
        /// The next Update puts every focus straight onto its ship.
        /// </summary>
        public void CutCamera()
        {
            mCutCamera = true;
        }

        /// <summary>
        /// Width and length of the world in metres, and the map's height scale.
        /// </summary>
        public Vector3 GetWorldDims()
        {
            return new Vector3(mHeightMap.Width * MetresPerTexel, mHeightMap.Height * MetresPerTexel,
                Game.GameMan.CurLevelInfo.MapHeightScale);
        }

        /// <summary>
        /// Heights in world units at the given lod (0 is the full map), row-major with row 0 at the
        /// top of the map.
        /// </summary>
        public void GetHtData(out float[] Data, out int Height, out int Width, int LOD)
        {
            Data = mHtData[LOD];
            Height = mHtHeight[LOD];
            Width = mHtWidth[LOD];
        }

        /// <summary>
        /// Works out the chunks' visibility for this player in every pass, even when the terrain
        /// itself is not drawn, because FluidBodySim culls with it straight after. The terrain
        /// writes depth, casts into the shadow map (through the caller's shadow effect) and is lit
        /// in the main light pass.
        /// </summary>
        public void Draw(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            for (int i = 0; i < mChunkBB.Length; i++)
            {
                mBBVisResult[PlayerIndex, i] = GameFrame.GameRenderer.BoxIntersects(ref mChunkBB[i]);
            }

            if (!g_RenderHeightMap)
            {
                return;
            }

            Effect FX = mTerrainEffect;
            if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                FX.Parameters["g_FarZ"].SetValue(GameFrame.GameRenderer.FarClip);
            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                FX = Game.GameMan.shadowMapEffect;
            }
            else if (Pass == GameManager.eRenderPass.eMainLight)
            {
                g_PlayerPos = mPlayerPos[PlayerIndex];
                FX.Parameters["g_PlayerPos"].SetValue(g_PlayerPos);
                FX.Parameters["g_SolidZ"].SetValue(g_SolidZ);
                FX.Parameters["g_WValue"].SetValue(g_WValue);
                FX.Parameters["POSTOUV"].SetValue(mPosToUV);
                FX.Parameters["xTexture0"].SetValue(mNormalMap);
                FX.Parameters["xTexture4"].SetValue(Game.GameMan.GridTex);
                FX.Parameters["xLightDirection"].SetValue(GameFrame.GameRenderer.LightDir3);
                FX.Parameters["xAmbient"].SetValue(GameFrame.GameRenderer.AmbientColVal);
                if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                {
                    // Colour by depth: the land ramp above the water line, the underwater one
                    // below it.
                    FX.CurrentTechnique = FX.Techniques["ThirdTechnique"];
                    FX.Parameters["xTexture1"].SetValue(Game.GameMan.FluidSim2.EnvDepthColTest);
                    FX.Parameters["xTexture2"].SetValue(Game.GameMan.FluidSim2.UnderWaterDepthColTest);
                    FX.Parameters["g_FarZ"].SetValue(g_FarDepthZ);
                }
                else
                {
                    FX.CurrentTechnique = FX.Techniques["TransformTechnique"];
                    FX.Parameters["g_FarZ"].SetValue(g_FarZ);
                }
            }
            else
            {
                return;
            }

            FX.Parameters["World"].SetValue(Matrix.Identity);
            if (FX == mTerrainEffect)
            {
                FX.Parameters["xView"].SetValue(GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFrame.GameRenderer.projection);
            }

            GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            for (int i = 0; i < mChunkVB.Length; i++)
            {
                if (mChunkNumPrims[i] > 0 && mBBVisResult[PlayerIndex, i])
                {
                    GameFrame.graphics.GraphicsDevice.Indices = mChunkIB[i];
                    GameFrame.graphics.GraphicsDevice.SetVertexBuffer(mChunkVB[i]);
                    foreach (EffectPass pass in FX.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mChunkNumVerts[i], 0, mChunkNumPrims[i]);
                        GameFrame.GameRenderer.DIPCallCount++;
                    }
                }
            }
            GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
        }
    }
}
