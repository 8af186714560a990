/*
 * Runs a vorton fluid simulation and draws the level scenery around it. A worker thread advances
 * the vorton particles and their physics world by a fixed 1/30 s each time ThreadSafeUpdate
 * releases it. The main thread culls and emits vortons only while VortonThreadRunning is false.
 * RenderVortonsToVelMap then splats the vortons' velocities into two half-float maps,
 * UpdateRenderStructs copies small windows of those maps into LastKnownVel for SampleFluidFlow,
 * and the tracer methods move and draw GPU particles through the same maps. Initialize must run
 * first: its first call sets up the vorton pool, thread, shaders and noise, and every call
 * rebuilds the per-level targets and geometry. That geometry (buildings, trees, lamp posts,
 * bridges and terrain collision) is split into height-map chunks and drawn by the Render methods,
 * which choose shader techniques per pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GameFramework;
using System.IO;
using static JaltaFen.LevelEditor;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Xna = Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;

namespace JaltaFen.RENNERIXFluidSim
{
    public class FluidBodySim
    {
        /// <summary>
        /// Side length of the square of velocity texels copied back per UpdateRenderStructs call.
        /// 16 x 16 = 256 texels, which is the fixed length of the HalfData array there, so the two
        /// must change together.
        /// </summary>
        public const int NUM_VEL_READS = 16;
        /// <summary>
        /// Size of the vorton pool: Initialize allocates this many Particle objects once into the
        /// vorton free list, and later levels reuse the same pool.
        /// </summary>
        public const int MAX_VORTONS = 1024;

        /// <summary>
        /// Number of tracer generations per player. Each generation is one position render target.
        /// One generation is re-seeded each time the integer part of mTracerFrame changes, and
        /// RenderTracers draws all of them every frame.
        /// </summary>
        const int NUM_TRACER_FRAMES = 8;
        /// <summary>
        /// Tracers in one generation, one per texel of a 64 x 64 position target. Each becomes a
        /// quad of 4 vertices and 6 indices, so the shared buffers hold 16384 vertices, which
        /// 16-bit indices can still address.
        /// </summary>
        const int NUM_TRACERS_PER_TRACER_FRAME = 4096;

        /// <summary>
        /// Position target size. Initialize builds one quad per texel into arrays sized from
        /// NUM_TRACERS_PER_TRACER_FRAME, so width times height must equal that count (64 x 64 =
        /// 4096).
        /// </summary>
        const int TRACER_RT_WIDTH = 64;
        const int TRACER_RT_HEIGHT = 64;
        /// <summary>
        /// Side of the square Vector2 noise texture, filled once from LevelRandom and bound as
        /// randomMap when tracer generations are reset.
        /// </summary>
        const int RANDOM_TEX_DIM = 256;

        /// <summary>
        /// First dimension of both tracer target arrays. NumLocalHumanPlayers never returns more
        /// than this, so the per-player loops stay inside the arrays.
        /// </summary>
        const int MAX_HUMAN_RACERS = 2;

        /// <summary>
        /// Written first into .BUI files and checked by both LoadBuildingFile and LoadWorldPhysics.
        /// A file with any other value is ignored and the data is built from textures instead, so a
        /// change to either file layout should come with a new value.
        /// </summary>
        const int BUILDING_FILE_VERSION = 111;

        public const bool VortonSimActive = false;

        /// <summary>
        /// Set only by Init at the end of Initialize's per-level setup. Until then
        /// UpdateRenderStructs returns at once, so no readback runs before the velocity targets
        /// exist.
        /// </summary>
        bool Active = false;
        /// <summary>
        /// Race progress per player, refreshed in the unpaused main pass of RenderBuildings and
        /// sent as the TimeU shader value for texture sets 2 and up. PlayerIndex must be below 5.
        /// </summary>
        public float[] TimeU = new float[5];
        /// <summary>
        /// mTimeNow sums real elapsed game time in ThreadSafeUpdate. mVortonTimeNow sums fixed 1/30
        /// s steps on the vorton thread and is the clock passed to the vorton kill and emit
        /// operations.
        /// </summary>
        public float mTimeNow;
        public float mVortonTimeNow;
        /// <summary>
        /// Counts ThreadSafeUpdate calls. UpdateRenderStructs takes it modulo the number of read
        /// points to choose whose window to read back.
        /// </summary>
        public int mFrame;
        /// <summary>
        /// Wall animation rate in frames per second. WallTexFrame grows by elapsed time times 12
        /// and is masked with &amp; 7, so the eight wall and roof textures cycle every 2/3 s. The
        /// barrier textures use twice the frame masked with &amp; 3, so they switch 24 times a
        /// second.
        /// </summary>
        private float WallTexSpeed = 12.0f;
        private VertexBuffer[] RoofVB = null;
        private IndexBuffer[] RoofIB = null;
        private VertexBuffer[] BuildingVB = null;
        private IndexBuffer[] BuildingIB = null;
        private BBVis[] BuildingBB = null;
        /// <summary>
        /// Tracer clock, advanced at 10 units per second in RenderTracerParticles. Its integer part
        /// modulo NUM_TRACER_FRAMES names the generation to re-seed and offsets the texture bands
        /// in RenderTracers. Its fractional part is the time into the current generation.
        /// </summary>
        public float mTracerFrame;
        /// <summary>
        /// Flips on each unpaused RenderTracerParticles call and selects which of
        /// TracerRenderTarget and TracerRenderTarget_Alt is written and which is read.
        /// RenderTracers reads the same flag to choose its source set.
        /// </summary>
        public bool OddFrame = false;
        private Microsoft.Xna.Framework.Graphics.Texture2D[] BarrierTex = new Texture2D[8];
        public Microsoft.Xna.Framework.Graphics.Texture2D[] ArrowTex = new Texture2D[4];
        public Microsoft.Xna.Framework.Graphics.Texture2D[] WallTex = new Texture2D[8];
        private Microsoft.Xna.Framework.Graphics.Texture2D[] RoofTex = new Texture2D[8];
        public float WallTexFrame = 0.0f;
        private Texture2D VortonInfluence = null;
        public Texture2D DepthColTest = null;
        public Texture2D EnvDepthColTest = null;
        public Texture2D UnderWaterDepthColTest = null;


        private Microsoft.Xna.Framework.Graphics.Effect WriteToVel = null;
        private Microsoft.Xna.Framework.Graphics.Effect TracerRender = null;
        private Microsoft.Xna.Framework.Graphics.Effect TracerEffect = null;

        public Microsoft.Xna.Framework.Vector2[] LastKnownVel = null;
        /// <summary>
        /// Velocity map resolution in texels. World positions are scaled by these over the world
        /// size, and LastKnownVel holds one entry per texel: 512 x 512 = 262144.
        /// </summary>
        float VelRenderTargetWidth = 512;
        float VelRenderTargetHeight = 512;
        VertexBuffer TracerVB = null;
        IndexBuffer TracerIB = null;

        public Texture2D randomTexture = null;

        /// <summary>
        /// Velocity maps written by RenderVortonsToVelMap. VelRenderTarg holds positive X in red,
        /// the magnitude of negative X in blue and positive Y in green. VelRenderTargNegY holds
        /// only the magnitude of negative Y, in green.
        /// </summary>
        public RenderTarget2D VelRenderTarg = null;
        public RenderTarget2D VelRenderTargNegY = null;
        /// <summary>
        /// Ping-pong pairs of tracer position targets per player and generation. Each update reads
        /// one set and writes the other, because a target being drawn into cannot also be bound as
        /// the input texture.
        /// </summary>
        public Microsoft.Xna.Framework.Graphics.RenderTarget2D[,] TracerRenderTarget = new RenderTarget2D[MAX_HUMAN_RACERS, NUM_TRACER_FRAMES];
        Microsoft.Xna.Framework.Graphics.RenderTarget2D[,] TracerRenderTarget_Alt = new RenderTarget2D[MAX_HUMAN_RACERS, NUM_TRACER_FRAMES];

        /// <summary>
        /// Vortons live in this group's ActiveList and FreeList. The main thread changes these
        /// lists only while VortonThreadRunning is false; while it is true, the vorton thread
        /// advects the active list.
        /// </summary>
        public ParticleGroup mParticleGroupVortons = new ParticleGroup();
        public PclOpEmit mPclOpEmitVortons = new PclOpEmit();
        PclOpVortonSim mPclOpVortonSim = new PclOpVortonSim();

        /// <summary>
        /// Tracer particle group. Initialize gives it only the bounding box operation; tracer
        /// motion itself runs on the GPU through the position targets.
        /// </summary>
        ParticleGroup mParticleGroupTracers = new ParticleGroup();
        public PclOpFindBoundingBox mPclOpFindBoundingBox = new PclOpFindBoundingBox();
        PclOpKillAge mPclOpKillAgeTracers = new PclOpKillAge();

        public PclOpKillAge mPclOpKillAgeVortons = new PclOpKillAge();

        /// <summary>
        /// Worker thread signals. VortonThreadExit stays set once set and is polled with a zero
        /// timeout. VortonThreadStart is auto-reset, so each Set releases exactly one VortonUpdate.
        /// </summary>
        public ManualResetEvent VortonThreadExit;
        public AutoResetEvent VortonThreadStart;
        public AutoResetEvent VortonThreadEnd;

        /// <summary>
        /// Tracer advection gain: RenderTracerParticles sends 50 times the elapsed time as VelFac,
        /// for example 0.833 at 60 frames per second.
        /// </summary>
        float g_VelFac = 50.0f;

        public Thread VortonThread;
        private bool Inited;

        /// <summary>
        /// Opaque black drawn over each velocity map before splatting. With alpha 255 the
        /// alpha-blended draw replaces every texel, so each map holds only the current vortons.
        /// </summary>
        Xna.Color VortClearColour = new Xna.Color(0, 0, 0, 255);

        /// <summary>
        /// The velocity that encodes as 1.0 in a velocity map channel: a vorton moving at 64 along
        /// X writes 0.5 into red.
        /// </summary>
        float VelAtMax = 128.0f;
        /// <summary>
        /// Worked scale: a 512-texel map over a 1024 m wide world gives 0.5 texels per metre, so a
        /// vorton of mSize 5 draws its influence sprite at 0.5 * 0.4 * 5 = 1.0, its native size.
        /// </summary>
        float g_VortonSize = 0.4f; // of VelRenderTargetWidth

        /// <summary>
        /// Passed as VortAlphaMod to WriteToVel for every splat in both velocity maps.
        /// </summary>
        float g_VortonAlpha = 0.05f;

        public bool g_RenderVortons = true;

        /// <summary>
        /// Scale of the checkpoint arm models. It is also applied to the Y and Z size (200 units)
        /// of the screens at the next checkpoint: 200 * 0.071 = 14.2.
        /// </summary>
        float g_CheckPointScale = 0.071f;
        float[] g_BridgeScale = { 1.0f, 0.01f, 0.01f }; // Scale applied to BridgeEnd
        float[] g_BridgeTrans = { 6.9f, 14.0f, 14.0f }; // Translation applied to mid section Y axis
        public float g_BarrierTrans = 26.9f;

        /// <summary>
        /// X rotations for the three checkpoint screens, paired by index with the offsets in
        /// ScreenMatTrans. Index 2 is the screen that may show the green check texture.
        /// </summary>
        float[] ScreenRot = { 4.1783185f, 2.0734513f, 0.0f };
        Xna.Vector3[] ScreenMatTrans = { new Xna.Vector3(0.0f, 7.0f, 15.09f), new Xna.Vector3(0.0f, -7.0f, 15.09f), new Xna.Vector3(0.0f, 0.0f, 27.27f) }; // Translations for text RenderTarget2D in use

        bool g_RenderLampPosts = true;
        bool g_RenderTrees = true;
        bool g_RenderBuildings = true;
        /// <summary>
        /// g_FluidPartSpeedScale and g_FluidPartSize go to the tracer shader as the Y and Z of its
        /// Age vector.
        /// </summary>
        float g_FluidPartSize = 1.3f;
        float g_FluidPartSpeedScale = 7.0f;

        bool g_RenderObjects = true;

        /// <summary>
        /// Gain from sampled fluid velocity to the force applied to barrier bodies in
        /// UpdateBarriers.
        /// </summary>
        float ObjectForceFactor = 300.0f;

        /// <summary>
        /// Number of world chunks that buildings, trees and lamp posts are split into. Unless
        /// Use8Chunks is set, Initialize makes it the height map's column count times its row
        /// count. Every per-chunk array, and the chunk index from GetIndexForPoint, depends on this
        /// value agreeing.
        /// </summary>
        private int NumVB = 8;
        bool Use8Chunks = false;

        public Texture2D BuildingTex;
        /// <summary>
        /// Building texture pixels cached for RoofLevelApprox. Initialize sets this to null for
        /// each level so the next query reloads it.
        /// </summary>
        Xna.Color[] BuildingTexColorData;

        /// <summary>
        /// Per-chunk draw sizes: the wall and roof vertex and triangle counts actually filled.
        /// These can be lower than the buffer sizes, because outlines dropped by CullDueToSize are
        /// counted when buffers are sized but never written.
        /// </summary>
        private int[] BuildingNumPrims;
        private int[] BuildingNumVerts;
        private int[] BuildingNumRoofPrims;
        private int[] BuildingNumRoofVerts;

        /// <summary>
        /// Per-chunk instance data; each Vector4 holds X, Y, terrain height and scale.
        /// GenerateInstanceVBs copies the non-empty lists into TreeInstancesVB and
        /// LampPostInstancesVB.
        /// </summary>
        public List<Xna.Vector4>[] TreeList;
        public VertexBuffer[] TreeInstancesVB;
        public VertexBuffer[] LampPostInstancesVB;
        public List<Xna.Vector4>[] LampPostList;
        /// <summary>
        /// Two buffers per bridge, in bridge order: index 2i holds the two end-piece matrices, and
        /// index 2i + 1 holds the mid-section matrices, of which there are BridgeNumSections[i].
        /// </summary>
        public List<VertexBuffer> BridgeInstancesVB;
        public List<int> BridgeNumSections;

        List<FarseerPhysics.Common.Vertices> WorldPhysicsList = new List<FarseerPhysics.Common.Vertices>();

        /// <summary>
        /// Written by both threads; volatile makes each thread read the current value rather than a
        /// cached one.
        /// </summary>
        public volatile bool VortonThreadRunning = false;

        /// <summary>
        /// Chunk bounds together with the visibility found for them in the last RenderBuildings
        /// wall loop. The roof loop draws a chunk only when VisResult is true.
        /// </summary>
        public struct BBVis
        {
            public BoundingBox BB;
            public bool VisResult;
        }

        public void DebugRender()
        {

        }

        /// <summary>
        /// Number of local human views to serve: one in a network game or a single-player race,
        /// otherwise MAX_HUMAN_RACERS.
        /// </summary>
        public int NumLocalHumanPlayers()
        {
            if (Game.GameMan.NetworkGame)
            {
                return 1;
            }
            if (Game.GameMan.SinglePlayerRace()) return 1;
            return MAX_HUMAN_RACERS;
        }

        /// <summary>
        /// In a network game, returns the Players entry at the index of the first local gamer in
        /// the session's AllGamers, so Players must be in AllGamers order. iindex is used only
        /// offline, and Players[0] is returned when no gamer is local.
        /// </summary>
        public Player LocalPlayer(int iindex)
        {
            if (Game.GameMan.NetworkGame)
            {
                for (int i = 0; i < Game.GameMan.GameNet.NetSession.AllGamers.Count; i++)
                {
                    NetworkGamer g = Game.GameMan.GameNet.NetSession.AllGamers[i];
                    if (g.IsLocal)
                    {
                        return Game.GameMan.Players[i];
                    }
                }
            }
            else
            {
                return Game.GameMan.Players[iindex];
            }
            return Game.GameMan.Players[0];
        }

        /// <summary>
        /// Network counterpart of LocalPlayer's search that returns the index instead. Gives 0
        /// offline or when no gamer is local.
        /// </summary>
        public int GetIndexOfLocalPlayer()
        {
            if (Game.GameMan.NetworkGame)
            {
                for (int i = 0; i < Game.GameMan.GameNet.NetSession.AllGamers.Count; i++)
                {
                    NetworkGamer g = Game.GameMan.GameNet.NetSession.AllGamers[i];
                    if (g.IsLocal)
                    {
                        return i;
                    }
                }
            }
            return 0;
        }

        bool g_RenderTracers = true;

        public bool g_UpdateVelData = true;

        /// <summary>
        /// Advances the GPU tracer particles. When the tracer clock crosses an integer, it re-seeds
        /// one generation per player; then it advects every generation through the velocity maps
        /// with one full-target draw each. Both steps are skipped while paused unless the free
        /// camera is active. Device states are restored at the end in every case, because the
        /// sprite batches leave their own states behind.
        /// </summary>
        public void RenderTracerParticles()
        {
            if (!Game.GameMan.Paused || GameFramework.GameFrame.GameCamera.mMode == Camera.CameraMode.Free)
            {
                // Swaps the read and write sets for this call. The reset below writes into the set
                // that the advect pass then reads, so fresh positions are moved in the same call.
                if (OddFrame)
                {
                    OddFrame = false;
                }
                else
                {
                    OddFrame = true;
                }

                float OldVal = mTracerFrame;
                // Ten generations a second. Example: 0.95 plus 0.1 gives 1.05, the integer part
                // changes, and generation 1 is reset. A long frame that jumps from 0.95 to 2.10
                // resets generation 2 only.
                mTracerFrame += Game.GameMan.ElapsedGameTime() * 10.0f;
                if (((int)OldVal) != ((int)mTracerFrame))
                {
                    for (int j = 0; j < NumLocalHumanPlayers(); j++)
                    {
                        // The generation to reset is the new integer part modulo 8, the same for
                        // every player.
                        int i = (int)mTracerFrame;
                        i %= NUM_TRACER_FRAMES;

                        if (OddFrame)
                        {
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(TracerRenderTarget[j, i]);
                        }
                        else
                        {
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(TracerRenderTarget_Alt[j, i]);
                        }

                        Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
                        TracerEffect.Parameters["WorldDims"].SetValue(new Vector4(WorldDims, 0));
                        TracerEffect.Parameters["randomMap"].SetValue(randomTexture);
                        Xna.Vector4 Bounds;
                        // In a network game the only local view is the local gamer's, so its
                        // bounds are used whatever j is.
                        if (Game.GameMan.NetworkGame)
                        {
                            Bounds = GetBoundsForPlayer(GetIndexOfLocalPlayer());
                        }
                        else
                        {
                            Bounds = GetBoundsForPlayer(j);
                        }
                        // Each reset draws four values from LevelRandom, advancing that shared
                        // generator, and sends them as g_RandOffset together with the fixed noise
                        // texture.
                        Xna.Vector4 RandOffset = new Xna.Vector4(
                            (float)Game.GameMan.LevelRandom.NextDouble(),
                            (float)Game.GameMan.LevelRandom.NextDouble(),
                            (float)Game.GameMan.LevelRandom.NextDouble(),
                            (float)Game.GameMan.LevelRandom.NextDouble());

                        TracerEffect.Parameters["g_Bounds"].SetValue(Bounds);
                        TracerEffect.Parameters["g_RandOffset"].SetValue(RandOffset);

                        // Opaque blending makes the reset overwrite every texel instead of mixing
                        // with old positions. The quad covers the whole 64 x 64 target.
                        Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, TracerEffect);
                        TracerEffect.CurrentTechnique = TracerEffect.Techniques["ResetPositionTechnique"];
                        TracerEffect.CurrentTechnique.Passes[0].Apply();

                        Game.MenuMan.FontSpriteBatch.Draw(randomTexture, new Xna.Rectangle(0, 0, TRACER_RT_WIDTH, TRACER_RT_HEIGHT), Xna.Color.White);
                        Game.MenuMan.FontSpriteBatch.End();
                    }
                }

                // Advect pass: for every player and generation, draw the source positions through
                // UpdatePositionTechnique into the other set, with both velocity maps bound.
                TracerEffect.CurrentTechnique = TracerEffect.Techniques["UpdatePositionTechnique"];
                TracerEffect.Parameters["VelFac"].SetValue(g_VelFac * Game.GameMan.ElapsedGameTime());
                for (int player = 0; player < NumLocalHumanPlayers(); player++)
                {

                    for (int k = 0; k < NUM_TRACER_FRAMES; k++)
                    {

                        // On odd frames the main set is the source and the alternate set is
                        // written; even frames swap the two.
                        RenderTarget2D thisFrame = TracerRenderTarget[player, k];

                        if (OddFrame)
                        {
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(TracerRenderTarget_Alt[player, k]);
                            TracerEffect.Parameters["PositionTex"].SetValue(thisFrame);
                        }
                        else
                        {
                            thisFrame = TracerRenderTarget_Alt[player, k];
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(TracerRenderTarget[player, k]);
                            TracerEffect.Parameters["PositionTex"].SetValue(thisFrame);
                        }


                        TracerEffect.Parameters["VelTex"].SetValue(VelRenderTarg);
                        TracerEffect.Parameters["VelTexNegY"].SetValue(VelRenderTargNegY);

                        Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, TracerEffect);
                        TracerEffect.CurrentTechnique.Passes[0].Apply();

                        Game.MenuMan.FontSpriteBatch.Draw(thisFrame, new Xna.Rectangle(0, 0, TRACER_RT_WIDTH, TRACER_RT_HEIGHT), Microsoft.Xna.Framework.Color.White);
                        Game.MenuMan.FontSpriteBatch.End();
                    }
                }
            }

            // Reset after the sprite batch work so the following 3D draws start with depth on,
            // alpha blending and counter-clockwise culling.
            GameFramework.GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GameFramework.GameFrame.graphics.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        bool RenderVortonsThisUpdate = false;

        /// <summary>
        /// Returns a tracer spawn rectangle around the player's camera target as (maxX, maxY, minX,
        /// minY). The half extents are 300 and 200 times the level's TracerSpawnAreaMod, with the X
        /// half extent capped at half the world width. The centre is clamped so the box stays
        /// inside the world.
        /// </summary>
        Xna.Vector4 GetBoundsForPlayer(int PlayerIndex)
        {
            Xna.Vector4 Bounds = Xna.Vector4.Zero;
            Xna.Vector3 boundsXYZ = new Microsoft.Xna.Framework.Vector3(300.0f * Game.GameMan.CurLevelInfo.TracerSpawnAreaMod, 200.0f * Game.GameMan.CurLevelInfo.TracerSpawnAreaMod, 0.0f);
            if (boundsXYZ.X > Game.GameMan.WorldDims.X * 0.5f)
            {
                boundsXYZ.X = Game.GameMan.WorldDims.X * 0.5f;
            }
            Xna.Vector3 tt = Game.GameMan.Players[PlayerIndex].Cam.mTarget;
            // With the free camera, the centre is instead 200 units along the camera's direction
            // from its position.
            if (GameFramework.GameFrame.GameCamera.mMode == Camera.CameraMode.Free)
            {
                // Advance
                tt = GameFramework.GameFrame.GameCamera.mFreePos + 200.0f * GameFramework.GameFrame.GameCamera.mFreeDir;
            }
            // Example: mod 1 in a 1000 x 800 world with target (100, 700) gives half extents (300,
            // 200). X rises to 300 and Y drops to 600, so the bounds are (600, 800, 0, 400).
            tt.Z = 0.0f;
            if (tt.X < boundsXYZ.X) tt.X = boundsXYZ.X;
            if (tt.Y < boundsXYZ.Y) tt.Y = boundsXYZ.Y;
            if ((tt.X + boundsXYZ.X) > Game.GameMan.WorldDims.X) tt.X = Game.GameMan.WorldDims.X - boundsXYZ.X;
            if ((tt.Y + boundsXYZ.Y) > Game.GameMan.WorldDims.Y) tt.Y = Game.GameMan.WorldDims.Y - boundsXYZ.Y;
            Bounds.X = (tt.X + boundsXYZ.X);
            Bounds.Y = (tt.Y + boundsXYZ.Y);
            Bounds.Z = (tt.X - boundsXYZ.X);
            Bounds.W = (tt.Y - boundsXYZ.Y);
            return Bounds;
        }


        /// <summary>
        /// Splats every active vorton's velocity into the two velocity maps. ThreadSafeUpdate sets
        /// RenderVortonsThisUpdate and this method clears it, so the splat runs once per release of
        /// the vorton thread. Each map is cleared, then each vorton draws the VortonInfluence
        /// sprite through WriteToVel with its velocity encoded as colour.
        /// </summary>
        public void RenderVortonsToVelMap()
        {
            if (RenderVortonsThisUpdate && (!Game.GameMan.Paused) && g_RenderVortons)
            {
                Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims(); // World Size m

                // Texels per metre, used to place the sprites. Sprite scale uses only the X rate.
                float VelXPerMet = VelRenderTargetWidth / WorldDims.X;
                float VelYPerMet = VelRenderTargetHeight / WorldDims.Y;

                RenderVortonsThisUpdate = false;
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(VelRenderTarg);

                Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                Xna.Rectangle ScrnRect = new Microsoft.Xna.Framework.Rectangle(0, 0, VelRenderTarg.Width, VelRenderTarg.Height);
                Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.mWhite, ScrnRect, VortClearColour);
                Game.MenuMan.FontSpriteBatch.End();

                Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, WriteToVel);
                WriteToVel.Parameters["UserTexture"].SetValue(VortonInfluence);
                WriteToVel.Parameters["VortAlphaMod"].SetValue(g_VortonAlpha);

                for (int i = 0; i < this.mParticleGroupVortons.ActiveList.Count; i++)
                {
                    Particle rParticle = mParticleGroupVortons.ActiveList[i];
                    if (rParticle != null)
                    {
                        // Map vel to 0 .. 1
                        float fx = rParticle.mVelocity.X / VelAtMax;
                        float fy = rParticle.mVelocity.Y / VelAtMax;
                        // Encoding example with VelAtMax 128: velocity (-32, 64) gives red 0, blue
                        // 0.25 and green 0.5. Negative Y is zeroed here and written to the second
                        // map instead. UpdateRenderStructs reverses this: X is red minus blue, Y
                        // is green minus the second map's green, each times 10.
                        Vector4 vValue = new Vector4(fx, fy, 0f, 1.0f);
                        if (fx < 0)
                        {
                            vValue.X = 0;
                            vValue.Z = -fx;
                        }
                        if (fy < 0)
                        {
                            vValue.Y = 0;
                        }
                        WriteToVel.Parameters["VortonVel"].SetValue(vValue);

                        // Vorton position in texels. The sprite is placed by its corner, so half
                        // the scaled sprite size is subtracted to centre it on the vorton.
                        Microsoft.Xna.Framework.Vector2 ptWorld = new Microsoft.Xna.Framework.Vector2(rParticle.mPosition.X * VelXPerMet, rParticle.mPosition.Y * VelYPerMet);

                        float fScale = VelXPerMet * g_VortonSize * rParticle.mSize;

                        ptWorld.X -= fScale * VortonInfluence.Width * 0.5f;
                        ptWorld.Y -= fScale * VortonInfluence.Height * 0.5f;

                        Game.GameMan.Draw(VortonInfluence, ptWorld, null, Microsoft.Xna.Framework.Color.White, 0.0f, Vector2.Zero, fScale, SpriteEffects.None, 0.0f);
                    }
                }
                Game.MenuMan.FontSpriteBatch.End();

                // Second map: cleared the same way, then only vortons with negative Y velocity are
                // drawn, with the magnitude in green.
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(VelRenderTargNegY);

                Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
                ScrnRect = new Microsoft.Xna.Framework.Rectangle(0, 0, VelRenderTargNegY.Width, VelRenderTargNegY.Height);
                Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.mWhite, ScrnRect, VortClearColour);
                Game.MenuMan.FontSpriteBatch.End();

                Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, WriteToVel);
                WriteToVel.Parameters["UserTexture"].SetValue(VortonInfluence);
                WriteToVel.Parameters["VortAlphaMod"].SetValue(g_VortonAlpha);

                for (int i = 0; i < this.mParticleGroupVortons.ActiveList.Count; i++)
                {
                    Particle rParticle = mParticleGroupVortons.ActiveList[i];
                    if (rParticle != null)
                    {
                        // Map vel to 0 .. 1
                        float fx = rParticle.mVelocity.X / VelAtMax;
                        float fy = rParticle.mVelocity.Y / VelAtMax;
                        if (fy < 0)
                        {
                            // Example: a Y velocity of -64 gives green 0.5, which readback
                            // subtracts as 5.
                            Vector4 vValue = new Vector4(0.0f, -fy, 0, 1.0f);
                            WriteToVel.Parameters["VortonVel"].SetValue(vValue);

                            Microsoft.Xna.Framework.Vector2 ptWorld = new Microsoft.Xna.Framework.Vector2(rParticle.mPosition.X * VelXPerMet, rParticle.mPosition.Y * VelYPerMet);

                            float fScale = VelXPerMet * g_VortonSize * rParticle.mSize;

                            ptWorld.X -= fScale * VortonInfluence.Width * 0.5f;
                            ptWorld.Y -= fScale * VortonInfluence.Height * 0.5f;

                            Game.GameMan.Draw(VortonInfluence, ptWorld, null, Microsoft.Xna.Framework.Color.White, 0.0f, Vector2.Zero, fScale, SpriteEffects.None, 0.0f);
                        }
                    }
                }
                Game.MenuMan.FontSpriteBatch.End();
            }
        }

        /// <summary>
        /// Returns every active vorton to the free list, then drops each free particle's mPhysBody
        /// reference. It changes the lists the vorton thread advects, so it belongs where
        /// VortonThreadRunning is false.
        /// </summary>
        public void Clear()
        {
            // Copy active to free
            for (int i = 0; i < this.mParticleGroupVortons.ActiveList.Count; i++)
            {
                Particle rParticle = mParticleGroupVortons.ActiveList[i];
                mParticleGroupVortons.FreeList.Add(rParticle);
                mParticleGroupVortons.ActiveList.Remove(rParticle);
                // Removing an item shifts the rest down, so stepping i back keeps it at 0 and the
                // loop ends only when ActiveList is empty.
                i--;
            }

            // Clear
            for (int i = 0; i < this.mParticleGroupVortons.FreeList.Count; i++)
            {
                Particle rParticle = mParticleGroupVortons.FreeList[i];
                rParticle.mPhysBody = null;
            }
        }

        /// <summary>
        /// One vorton step on the worker thread. It waits for ThreadSafeUpdate's signal and returns
        /// without stepping if exit was requested. Otherwise it steps VortonWorld and advects all
        /// active vortons by a fixed 1/30 s, whatever the frame time. Clearing VortonThreadRunning
        /// last hands the particle lists back to the main thread.
        /// </summary>
        void VortonUpdate()
        {
            VortonThreadStart.WaitOne();
            if (VortonThreadExit.WaitOne(0)) return;
            float TimeNow = 1.0f / 30.0f;
            mVortonTimeNow += TimeNow;
            Game.GameMan.VortonWorld.Step(TimeNow);
            Particle.AdvectVortonParticlesSlice(mParticleGroupVortons.ActiveList, TimeNow, 0, this.mParticleGroupVortons.ActiveList.Count);
            VortonThreadRunning = false;
        }

        bool ThreadVortons = true;

        /// <summary>
        /// Main-thread update. When the vorton thread is idle, it culls and emits vortons, marks
        /// the thread busy, releases it and asks RenderVortonsToVelMap to splat. When the thread is
        /// still busy, the vortons are left alone and only the frame counter and clock advance.
        /// </summary>
        public void ThreadSafeUpdate()
        {
            float fTimeNow = Game.GameMan.ElapsedGameTime();
            if (ThreadVortons && (!VortonThreadRunning))
            {
                // The same fixed step the worker uses, so ages and emission are measured on the
                // vorton clock, not frame time.
                float fTimeNowVortons = 1.0f / 30.0f;

                // Cull vorton and add vorton procedure
                this.mPclOpKillAgeVortons.Operate(mParticleGroupVortons.ActiveList, mParticleGroupVortons.FreeList, mVortonTimeNow, fTimeNowVortons);
                // Culling runs before emission; both use the vorton clock.
                this.mPclOpEmitVortons.Operate(mParticleGroupVortons.ActiveList, mParticleGroupVortons.FreeList, fTimeNowVortons, mVortonTimeNow);

                // This flag stops the main thread from changing the active and free lists while the
                // step runs. It is set here, before the thread is released, so the next update
                // cannot find it still clear while the step runs.
                VortonThreadRunning = true;
                // Releases exactly one VortonUpdate on the worker.
                VortonThreadStart.Set();

                RenderVortonsThisUpdate = true;
            }

            // Advanced on every call, whether or not the worker is busy; the readback rotation in
            // UpdateRenderStructs follows this count.
            mFrame++;
            mTimeNow += fTimeNow;
        }

        void StartVortonThread()
        {
            // Pins the vorton worker to hardware thread 3, where affinity is supported; the loop
            // runs until VortonThreadExit is set.
            Thread.CurrentThread.SetProcessorAffinity(3);
            // Checked before each wait. VortonUpdate blocks on VortonThreadStart, so ending the
            // thread needs VortonThreadExit set and then VortonThreadStart set to wake it.
            while (!VortonThreadExit.WaitOne(0))
            {
                VortonUpdate();
            }
        }

        /// <summary>
        /// Adjusts a vorton for contact with a solid at vContactPtWorld. The velocity the vorton
        /// itself induces at that point is subtracted from the vorton's velocity. The vorton is
        /// then reassigned from the negated remainder at the contact point, and its vorticity is
        /// moved only a tenth of the way toward the reassigned value.
        /// </summary>
        public static void SolveSphereToVorton(Particle rVorton, Microsoft.Xna.Framework.Vector3 vContactPtWorld)
        {
            Vector3 vPrevVel = Microsoft.Xna.Framework.Vector3.Zero;
            Vector3 vVorticity;
            vVorticity = rVorton.GetVorticity();
            Vector3 vTempVel = rVorton.mVelocity;
            // vSphereVel = vVelFlow - vVelStrength - vVelStrengthDueToRotation
            Vector3 vVelFlowStrength = new Microsoft.Xna.Framework.Vector3(0.0f, 0.0f, 0.0f);
            rVorton.AccumulateVelocity(ref vVelFlowStrength, vContactPtWorld);

            // vPrevVel is zero, so this is the vorton's velocity minus its own induced velocity at
            // the contact point.
            Vector3 vSphereVel = vTempVel - vVelFlowStrength - vPrevVel;
            rVorton.AssignByVelocity(vContactPtWorld, -vSphereVel);

            if (rVorton.GetRadius() >= 1e-07f)
            {
                float fMaxChangeInAngularVel = 64.0f / rVorton.GetRadius();
            }

            bool bNaN = float.IsNaN(rVorton.mAngularVelocity.X);
            // Keeps 90% of the vorticity read on entry; for example, an old Z of 1.0 and a
            // reassigned Z of 0.0 store 0.9.
            Vector3 vVortNow = 0.1f * rVorton.GetVorticity() + (0.9f * vVorticity);
            rVorton.SetVorticity(ref vVortNow);
        }

        /// <summary>
        /// Draws trees and lamp posts with hardware instancing for one view and pass. Each chunk
        /// that the height map's mBBVisResult marks visible to this player is one instanced draw.
        /// Stream 0 is the model's first mesh part, and stream 1 is the chunk's per-instance
        /// Vector4 buffer, stepped once per instance. Techniques switch to the instanced variants
        /// first and back to the plain ones at the end, because WireframeDist is shared with the
        /// other render methods.
        /// </summary>
        public void RenderTrees(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            // Render Trees
            Microsoft.Xna.Framework.Graphics.Model Tree = Game.GameMan.ObjectManager.GetPlaceableModel(105);
            Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
            if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechniqueInstanced"];
                FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;

            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                // The shadow pass uses shadowMapEffect and applies its first pass here; the loops
                // below apply passes again before each draw.
                FX = Game.GameMan.shadowMapEffect;
                FX.CurrentTechnique = FX.Techniques["GenerateShadowMapInstanced"];
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                FX.CurrentTechnique.Passes[0].Apply();
            }
            else if (Pass == GameManager.eRenderPass.eMainLight)
            {
                // In this class, texture sets 2 and up use the Third technique family and lower
                // sets use Transform.
                if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                {
                    FX.CurrentTechnique = FX.Techniques["ThirdTechniqueInstanced"];
                }
                else
                {
                    FX.CurrentTechnique = FX.Techniques["TransformTechniqueInstanced"];
                }
            }


            if (g_RenderTrees)
            {
                if (Tree != null)
                {
                    for (int i = 0; i < NumVB; i++)
                    {
                        // A chunk is drawn only if TreeList[i] is non-empty, which is also the
                        // only case where GenerateInstanceVBs created TreeInstancesVB[i].
                        if (TreeList[i].Count > 0 && Game.GameMan.mHeightMapObj.mBBVisResult[PlayerIndex, i])
                        {
                            Microsoft.Xna.Framework.Graphics.ModelMeshPart parts = Tree.Meshes[0].MeshParts[0];
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffers(new VertexBufferBinding[]{
                                new VertexBufferBinding(parts.VertexBuffer, parts.VertexOffset),
                                new VertexBufferBinding(TreeInstancesVB[i],0,1)
                            });

                            GameFramework.GameFrame.graphics.GraphicsDevice.Indices = Tree.Meshes[0].MeshParts[0].IndexBuffer;
                            foreach (Microsoft.Xna.Framework.Graphics.EffectPass Pass2 in FX.CurrentTechnique.Passes)
                            {
                                Pass2.Apply();
                                GameFramework.GameFrame.graphics.GraphicsDevice.DrawInstancedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, parts.NumVertices, parts.StartIndex, parts.PrimitiveCount, TreeList[i].Count);
                            }
                        }
                    }
                }
            }
            if (g_RenderLampPosts)
            {
                // Lamp posts reuse the tree pass's effect and technique, with another placeable
                // model id and the chunk's LampPostInstancesVB.
                Tree = Game.GameMan.ObjectManager.GetPlaceableModel(107);
                if (Tree != null)
                {
                    for (int i = 0; i < NumVB; i++)
                    {
                        if (LampPostList[i].Count > 0 && Game.GameMan.mHeightMapObj.mBBVisResult[PlayerIndex, i])
                        {
                            Microsoft.Xna.Framework.Graphics.ModelMeshPart parts = Tree.Meshes[0].MeshParts[0];
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffers(new VertexBufferBinding[]{
                                new VertexBufferBinding(parts.VertexBuffer, parts.VertexOffset),
                                new VertexBufferBinding(LampPostInstancesVB[i],0,1)
                            });

                            GameFramework.GameFrame.graphics.GraphicsDevice.Indices = Tree.Meshes[0].MeshParts[0].IndexBuffer;
                            foreach (Microsoft.Xna.Framework.Graphics.EffectPass Pass2 in FX.CurrentTechnique.Passes)
                            {
                                Pass2.Apply();
                                GameFramework.GameFrame.graphics.GraphicsDevice.DrawInstancedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, parts.NumVertices, parts.StartIndex, parts.PrimitiveCount, LampPostList[i].Count);
                            }

                        }
                    }
                }
            }

            // Restores the non-instanced techniques for callers that draw single models next.
            if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                FX.CurrentTechnique = FX.Techniques["GenerateShadowMap"];
            }
            else if (Pass == GameManager.eRenderPass.eMainLight)
            {
                if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                {
                    FX.CurrentTechnique = FX.Techniques["ThirdTechnique"];
                }
                else
                {
                    FX.CurrentTechnique = FX.Techniques["TransformTechnique"];
                }
            }
        }

        /// <summary>
        /// Draws the alpha models of placed objects, in the main pass only and with alpha blending.
        /// Each object is culled by its first mesh's bounding sphere moved by the object's
        /// transform. A definition's own RenderFunc takes over if set; otherwise texture sets 2 and
        /// up draw with DepthColTest in place of the model texture.
        /// </summary>
        public void RenderAlphaObjects(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            if (Pass != GameManager.eRenderPass.eMainLight) return;
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            for (int i = 0; i < Game.GameMan.ObjectManager.PlacedObjects.Count; i++)
            {
                PlacedObject Obj = Game.GameMan.ObjectManager.PlacedObjects[i];
                Microsoft.Xna.Framework.Graphics.Model Mod = Obj.ObjDef.LoadedAlphaAsset;
                if (Mod != null)
                {
                    Microsoft.Xna.Framework.BoundingSphere bs = Mod.Meshes[0].BoundingSphere;
                    bs.Transform(ref Obj.Transform, out bs);

                    if (GameFramework.GameFrame.GameRenderer.SphereIntersects(ref bs))
                    {
                        if (Obj.ObjDef.RenderFunc != null)
                        {
                            Obj.ObjDef.RenderFunc(Obj, Pass);
                        }
                        else if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                        {
                            GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                Obj.Transform, Mod, Game.GameMan.WireframeDist, this.DepthColTest);
                        }
                        else
                        {
                            GameFramework.GameFrame.GameRenderer.RenderModel(ref
                            Obj.Transform, Mod, Game.GameMan.WireframeDist);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Draws the opaque models of placed objects for any pass, culled the same way as
        /// RenderAlphaObjects. RenderFunc and the barrier texture apply in the main pass only. In
        /// depth and shadow passes those objects fall through to the environment-texture or plain
        /// model draw with the pass's effect.
        /// </summary>
        public void RenderObjects(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            // Set before the g_RenderObjects check, so alpha blending is left on even when nothing
            // is drawn.
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
            if (!g_RenderObjects)
            {
                return;
            }
            if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;

            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                Game.GameMan.shadowMapEffect.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                Game.GameMan.shadowMapEffect.CurrentTechnique.Passes[0].Apply();
                FX = Game.GameMan.shadowMapEffect;

            }
            else if (Pass == GameManager.eRenderPass.eMainLight)
            {
                // The main pass keeps WireframeDist's current technique and only resets TexMat to
                // identity.
                FX.Parameters["TexMat"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);

            }

            for (int i = 0; i < Game.GameMan.ObjectManager.PlacedObjects.Count; i++)
            {
                PlacedObject Obj = Game.GameMan.ObjectManager.PlacedObjects[i];
                Microsoft.Xna.Framework.Graphics.Model Mod = Obj.ObjDef.LoadedAsset;
                if (Mod != null)
                {
                    Microsoft.Xna.Framework.BoundingSphere bs = Mod.Meshes[0].BoundingSphere;
                    bs.Transform(ref Obj.Transform, out bs);

                    if (GameFramework.GameFrame.GameRenderer.SphereIntersects(ref bs))
                    {
                        if (Obj.ObjDef.RenderFunc != null && Pass == GameManager.eRenderPass.eMainLight)
                        {
                            Obj.ObjDef.RenderFunc(Obj, Pass);
                        }
                        else
                            if ((Obj.ObjDef.Behaviour & (int)Behaviour.USE_BARRIER_TEXTURE) > 0 && Pass == GameManager.eRenderPass.eMainLight)
                            {
                                // Barrier-textured objects use BasicLit and cycle four barrier
                                // textures: WallTexFrame 5.3 gives (int)10.6 = 10, and 10 & 3 = 2.
                                GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                   Obj.Transform, Mod, GameFramework.GameFrame.GameRenderer.BasicLit, this.BarrierTex[(int)(this.WallTexFrame * 2.0f) & 3]);
                            }
                            else
                                if ((Obj.ObjDef.Behaviour & (int)Behaviour.USE_ENVIRONMENT_TEXTURE) > 0)
                                {
                                    // This only effects Textured versions
                                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                                    {
                                        GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                          Obj.Transform, Mod, FX, this.DepthColTest);
                                    }
                                    else
                                    {
                                        GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                          Obj.Transform, Mod, FX, this.WallTex[(int)this.WallTexFrame & 7]);

                                    }
                                }
                                else
                                {
                                    GameFramework.GameFrame.GameRenderer.RenderModel(ref
                                       Obj.Transform, Mod, FX);
                                }
                    }
                }
            }
        }

        /// <summary>
        /// Draws buildings for one view and pass in two loops over chunks: walls first, then roofs
        /// with their own textures. The wall loop records each chunk's visibility in BuildingBB and
        /// the roof loop draws only chunks marked visible, so the roof loop must follow the wall
        /// loop. In the unpaused main pass it also advances WallTexFrame and the player's TimeU.
        /// </summary>
        public void RenderBuildings(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            GameFramework.GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
            if (Pass == GameManager.eRenderPass.eMainLight)
            {
                if (!Game.GameMan.Paused)
                {
                    // Advanced on every unpaused main-pass call of this method, that is, once per
                    // player view drawn.
                    this.WallTexFrame += (Game.GameMan.ElapsedGameTime() * WallTexSpeed);
                    this.TimeU[PlayerIndex] = Game.GameMan.Players[PlayerIndex].GetProportionOfRaceCompleted();
                }

                FX.Parameters["g_PlayerPos"].SetValue(Game.GameMan.mHeightMapObj.g_PlayerPos);
                FX.Parameters["g_SolidZ"].SetValue(Game.GameMan.mHeightMapObj.g_SolidZ);
                FX.Parameters["g_FarZ"].SetValue(Game.GameMan.mHeightMapObj.g_FarZ);
                FX.Parameters["g_WValue"].SetValue(Game.GameMan.mHeightMapObj.g_WValue);
                // The preset index is TextureSet + 1, so PresetSettings needs an entry one past
                // the highest texture set.
                FX.Parameters["g_ShadowTint"].SetValue(LightingSettings.PresetSettings[Game.GameMan.CurLevelInfo.TextureSet +1].ShadowTint);
                if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                {
                    FX.Parameters["xTexture0"].SetValue(this.DepthColTest);
                    FX.Parameters["TimeU"].SetValue(this.TimeU[PlayerIndex]);
                    FX.CurrentTechnique = FX.Techniques["ThirdTechnique"];
                    // For texture sets 2 and up, g_FarZ is overwritten with g_FarDepthZ after
                    // being set above.
                    FX.Parameters["g_FarZ"].SetValue(Game.GameMan.mHeightMapObj.g_FarDepthZ);
                }
                else
                {
                    FX.Parameters["xTexture0"].SetValue(this.WallTex[(int)this.WallTexFrame & 7]);
                    FX.CurrentTechnique = FX.Techniques["TransformTechnique"];
                }


                FX.Parameters["xTexture4"].SetValue(Game.GameMan.GridTex);
                FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                Microsoft.Xna.Framework.Matrix xViewProjection = GameFramework.GameFrame.GameRenderer.viewproj;
                FX.Parameters["xLightDirection"].SetValue(GameFramework.GameFrame.GameRenderer.LightDir3);
                FX.Parameters["xAmbient"].SetValue(GameFramework.GameFrame.GameRenderer.AmbientColVal);
            }
            else if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
                FX.CurrentTechnique.Passes[0].Apply();
            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                // The shadow pass applies shadowMapEffect's current technique first; the loops
                // apply its passes again per draw.
                Game.GameMan.shadowMapEffect.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                Game.GameMan.shadowMapEffect.CurrentTechnique.Passes[0].Apply();
                FX = Game.GameMan.shadowMapEffect;
            }

            if (g_RenderBuildings)
            {
                // BuildingVB.Count() is the array length, NumVB. Chunks with zero wall triangles
                // are skipped.
                for (int i = 0; i < BuildingVB.Count(); i++)
                {
                    if (BuildingNumPrims[i] > 0)
                    {
                        if (Game.GameMan.mHeightMapObj.mBBVisResult[PlayerIndex, i])
                        {
                            // Recorded here for the roof loop below.
                            BuildingBB[i].VisResult = true;
                            GameFramework.GameFrame.graphics.GraphicsDevice.Indices = BuildingIB[i];
                            GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffer(BuildingVB[i]);
                            foreach (Microsoft.Xna.Framework.Graphics.EffectPass pass in FX.CurrentTechnique.Passes)
                            {
                                pass.Apply();
                                GameFramework.GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, BuildingNumVerts[i], 0, BuildingNumPrims[i]);
                                GameFramework.GameFrame.GameRenderer.DIPCallCount++;
                            }
                        }
                        else
                        {
                            BuildingBB[i].VisResult = false;
                        }
                    }
                }

                // Between the loops, the main pass swaps the wall texture for the roof texture of
                // the same frame; texture sets 2 and up keep DepthColTest.
                if (Pass == GameManager.eRenderPass.eMainLight)
                {
                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                    {
                        FX.Parameters["xTexture0"].SetValue(this.DepthColTest);
                        FX.Parameters["TimeU"].SetValue(this.TimeU[PlayerIndex]);
                        FX.CurrentTechnique = FX.Techniques["ThirdTechnique"];
                    }
                    else
                    {
                        FX.Parameters["xTexture0"].SetValue(this.RoofTex[(int)this.WallTexFrame & 7]);
                        FX.CurrentTechnique = FX.Techniques["TransformTechnique"];
                    }
                }


                for (int i = 0; i < BuildingVB.Count(); i++)
                {
                    // Roofs share their chunk's wall test, so a chunk hidden from this player
                    // draws neither walls nor roof.
                    if (BuildingNumPrims[i] > 0 && this.BuildingBB[i].VisResult)
                    {
                        GameFramework.GameFrame.graphics.GraphicsDevice.Indices = RoofIB[i];
                        GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffer(RoofVB[i]);
                        foreach (Microsoft.Xna.Framework.Graphics.EffectPass pass in FX.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            GameFramework.GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, BuildingNumRoofVerts[i], 0, BuildingNumRoofPrims[i]);
                            GameFramework.GameFrame.GameRenderer.DIPCallCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes every barrier body with the fluid. It samples FluidSim2's flow at the body's XY
        /// at FluidHeight and applies it scaled by ObjectForceFactor. Example: flow (0.5, -0.2)
        /// becomes force (150, -60).
        /// </summary>
        public void UpdateBarriers()
        {
            for (int i = 0; i < Game.GameMan.BarrierBodies.Count; i++)
            {
                int RackCount = Game.GameMan.BarrierBodies[i].Count;

                for (int j = 0; j < RackCount; j++)
                {
                    Body rBody = Game.GameMan.BarrierBodies[i][j];
                    Xna.Vector3 Force = new Xna.Vector3();

                    Vector3 SamplePos = new Vector3(rBody.Position, Game.GameMan.FluidHeight);
                    Force = Game.GameMan.FluidSim2.SampleFluidFlow(ref SamplePos);

                    Xna.Vector2 vForceApply = new Microsoft.Xna.Framework.Vector2(Force.X * ObjectForceFactor, Force.Y * ObjectForceFactor);
                    rBody.ApplyForce(ref vForceApply);
                }
            }
        }

        float g_BarrierScale = 1.5f;

        /// <summary>
        /// Draws each physics body of each barrier in view. A barrier is tested with a sphere at
        /// its segment midpoint whose radius is the segment length plus 10. Its bodies come from
        /// BarrierBodies at the same index, which may have fewer entries than Barrierpoints. Each
        /// body is scaled by g_BarrierScale, turned by its rotation plus 90 degrees and placed at
        /// BarrierHeight.
        /// </summary>
        public void RenderBarriers(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
            if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                Game.GameMan.shadowMapEffect.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                Game.GameMan.shadowMapEffect.CurrentTechnique.Passes[0].Apply();
                FX = Game.GameMan.shadowMapEffect;
            }
            else if (Pass == GameManager.eRenderPass.eMainLight)
            {
                FX = GameFramework.GameFrame.GameRenderer.BasicLit;
            }
            Microsoft.Xna.Framework.Matrix MatScale = Microsoft.Xna.Framework.Matrix.CreateScale(g_BarrierScale);
            for (int i = 0; i < Game.GameMan.CurLevelInfo.Barrierpoints.Count; i++)
            {
                BarrierPoint rBar = Game.GameMan.CurLevelInfo.Barrierpoints[i];
                Vector3 vUp = rBar.End - rBar.Begin;
                float len = vUp.Length();
                BoundingSphere bs = new BoundingSphere(rBar.Begin + vUp * 0.5f, len + 10.0f);

                if (GameFramework.GameFrame.GameRenderer.SphereIntersects(ref bs))
                {
                    Microsoft.Xna.Framework.Graphics.Effect Eff = FX;
                    if (i < Game.GameMan.BarrierBodies.Count)
                    {
                        int BarrierBodyCount = Game.GameMan.BarrierBodies[i].Count;
                        for (int j = 0; j < BarrierBodyCount; j++)
                        {
                            Body rBar2 = Game.GameMan.BarrierBodies[i][j];
                            Microsoft.Xna.Framework.Matrix MatRot = Microsoft.Xna.Framework.Matrix.CreateRotationZ(rBar2.Rotation + MathHelper.PiOver2);
                            MatRot.Translation = new Vector3(rBar2.Position.X, rBar2.Position.Y, Game.GameMan.BarrierHeight);

                            Microsoft.Xna.Framework.Matrix Total;
                            // Scale first, then rotation with the translation already in MatRot,
                            // so scaling does not move the body's position.
                            Microsoft.Xna.Framework.Matrix.Multiply(ref MatScale, ref MatRot, out Total);

                            // Eff is the pass's effect (BasicLit in the main pass), and one of
                            // four barrier textures is chosen as in RenderObjects.
                            GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                Total, Game.GameMan.BarrierMidModel, Eff, this.BarrierTex[(int)(this.WallTexFrame * 2.0f) & 3]);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws bridges for one view and pass, either instanced or one model at a time. TexSet,
        /// TextureSet modulo 3, selects the scale and spacing table entries and the texture choice.
        /// Both paths place an end piece at Begin, a section every g_BridgeTrans[TexSet] *
        /// BridgeScale along the bridge, and a half-turned end piece after the sections.
        /// </summary>
        public void RenderBridges(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            int TexSet = Game.GameMan.CurLevelInfo.TextureSet % g_BridgeScale.Length;
            if (RenderBridgesInstanced)
            {
                Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
                if (Pass == GameManager.eRenderPass.eDepth)
                {
                    FX.CurrentTechnique = FX.Techniques["DepthWriteTechniqueMatrixInstanced"];
                    FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                    FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                    FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                    GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
                }
                else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
                {
                    FX = Game.GameMan.shadowMapEffect;
                    FX.CurrentTechnique = FX.Techniques["GenerateShadowMapMatrixInstanced"];
                }
                else if (Pass == GameManager.eRenderPass.eMainLight)
                {
                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                    {
                        FX.CurrentTechnique = FX.Techniques["ThirdTechniqueMatrixInstanced"];
                    }
                    else
                    {
                        FX.CurrentTechnique = FX.Techniques["TransformTechniqueMatrixInstanced"];
                    }

                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                    {
                        FX.Parameters["xTexture0"].SetValue(this.DepthColTest);
                    }
                    else
                        if (TexSet > 0)
                        {
                            FX.Parameters["xTexture0"].SetValue(this.WallTex[(int)this.WallTexFrame & 7]);
                        }
                }

                for (int i = 0; i < Game.GameMan.CurLevelInfo.Bridgepoints.Count; i++)
                {
                    BridgePoint rBrid = Game.GameMan.CurLevelInfo.Bridgepoints[i];
                    Vector3 vUp = rBrid.End - rBrid.Begin;
                    float len = vUp.Length();
                    BoundingSphere bs = new BoundingSphere(rBrid.Begin + vUp * 0.5f, len + 10.0f);
                    if (GameFramework.GameFrame.GameRenderer.SphereIntersects(ref bs))
                    {
                        // End pieces: two instances from buffer 2i, the start piece and the turned
                        // far piece.
                        Microsoft.Xna.Framework.Graphics.ModelMeshPart parts = Game.GameMan.BridgeEndModel.Meshes[0].MeshParts[0];
                        GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffers(new VertexBufferBinding[]{
                            new VertexBufferBinding(parts.VertexBuffer, parts.VertexOffset),
                            new VertexBufferBinding(BridgeInstancesVB[i * 2],0,1)
                        });
                        GameFramework.GameFrame.graphics.GraphicsDevice.Indices = parts.IndexBuffer;

                        // With TexSet 0 and a texture set below 2, the model's own BasicEffect
                        // texture is used; this cast needs the mesh part's effect to be a
                        // BasicEffect.
                        if (Pass == GameManager.eRenderPass.eMainLight && TexSet == 0 && Game.GameMan.CurLevelInfo.TextureSet < 2)
                        {
                            Xna.Graphics.BasicEffect bEf = (BasicEffect)parts.Effect;
                            FX.Parameters["xTexture0"].SetValue(bEf.Texture);
                        }
                        foreach (Microsoft.Xna.Framework.Graphics.EffectPass pass in FX.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            GameFramework.GameFrame.graphics.GraphicsDevice.DrawInstancedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, parts.NumVertices, parts.StartIndex, parts.PrimitiveCount, 2);
                        }

                        // Mid sections: BridgeNumSections[i] instances from buffer 2i + 1.
                        parts = Game.GameMan.BridgeMidModel.Meshes[0].MeshParts[0];
                        if (Pass == GameManager.eRenderPass.eMainLight && TexSet == 0 && Game.GameMan.CurLevelInfo.TextureSet < 2)
                        {
                            Xna.Graphics.BasicEffect bEf = (BasicEffect)parts.Effect;
                            FX.Parameters["xTexture0"].SetValue(bEf.Texture);
                        }
                        GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffers(new VertexBufferBinding[]{
                            new VertexBufferBinding(parts.VertexBuffer, parts.VertexOffset),
                            new VertexBufferBinding(BridgeInstancesVB[i * 2 + 1],0,1)
                        });
                        GameFramework.GameFrame.graphics.GraphicsDevice.Indices = parts.IndexBuffer;
                        foreach (Microsoft.Xna.Framework.Graphics.EffectPass pass in FX.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            GameFramework.GameFrame.graphics.GraphicsDevice.DrawInstancedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, parts.NumVertices, parts.StartIndex, parts.PrimitiveCount, BridgeNumSections[i]);
                        }
                    }
                }

                // Plain techniques are restored for later single-model draws.
                if (Pass == GameManager.eRenderPass.eDepth)
                {
                    FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                }
                else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
                {
                    FX.CurrentTechnique = FX.Techniques["GenerateShadowMap"];
                }
                else if (Pass == GameManager.eRenderPass.eMainLight)
                {
                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                    {
                        FX.CurrentTechnique = FX.Techniques["ThirdTechnique"];
                    }
                    else
                    {
                        FX.CurrentTechnique = FX.Techniques["TransformTechnique"];
                    }
                }
            }
            else
            {
                Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
                if (Pass == GameManager.eRenderPass.eDepth)
                {
                    FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                    FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                    FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                    FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                    GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
                }
                else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
                {
                    FX = Game.GameMan.shadowMapEffect;
                    FX.CurrentTechnique = FX.Techniques["GenerateShadowMap"];
                }
                else if (Pass == GameManager.eRenderPass.eMainLight)
                {
                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                    {
                        FX.CurrentTechnique = FX.Techniques["ThirdTechnique"];
                    }
                    else
                    {
                        FX.CurrentTechnique = FX.Techniques["TransformTechnique"];
                    }
                }

                // Non-instanced path: the same placement, computed every frame, scaled by
                // g_BridgeScale[TexSet] times the level's BridgeScale.
                Microsoft.Xna.Framework.Matrix MatScale = Microsoft.Xna.Framework.Matrix.CreateScale(g_BridgeScale[TexSet] * Game.GameMan.CurLevelInfo.BridgeScale);
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Bridgepoints.Count; i++)
                {
                    BridgePoint rBrid = Game.GameMan.CurLevelInfo.Bridgepoints[i];
                    Vector3 vUp = rBrid.End - rBrid.Begin;
                    float len = vUp.Length();
                    BoundingSphere bs = new BoundingSphere(rBrid.Begin + vUp * 0.5f, len + 10.0f);

                    if (GameFramework.GameFrame.GameRenderer.SphereIntersects(ref bs))
                    {
                        // Heading of the bridge in the XY plane, taken from its normalised
                        // direction.
                        FrameworkGameManager.SafeNormalize(ref vUp);
                        float FAngle = (float)Math.Atan2(vUp.Y, vUp.X);

                        Microsoft.Xna.Framework.Matrix MatRot = Microsoft.Xna.Framework.Matrix.CreateRotationZ(FAngle);

                        Microsoft.Xna.Framework.Matrix Total;
                        Microsoft.Xna.Framework.Matrix.Multiply(ref MatScale, ref MatRot, out Total);
                        Total.Translation = rBrid.Begin;
                        if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                        {
                            GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                Total, Game.GameMan.BridgeEndModel, FX, this.DepthColTest);
                        }
                        else
                            if (TexSet > 0)
                            {
                                GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                    Total, Game.GameMan.BridgeEndModel, FX, this.WallTex[(int)this.WallTexFrame & 7]);
                            }
                            else
                            {
                                GameFramework.GameFrame.GameRenderer.RenderModel(ref Total,
                                    Game.GameMan.BridgeEndModel, FX);
                            }
                        // Section count: with length 50, TexSet 1 (spacing 14) and BridgeScale 1,
                        // 1 + 50 / 14 = 4.57, which truncates to 4. GenerateInstanceVBs uses the
                        // same formula for BridgeNumSections.
                        int iLoop = (int)(1.0f + len / (g_BridgeTrans[TexSet] * Game.GameMan.CurLevelInfo.BridgeScale));
                        for (int j = 0; j < iLoop; j++)
                        {
                            Total.Translation += (g_BridgeTrans[TexSet] * vUp * Game.GameMan.CurLevelInfo.BridgeScale);
                            if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                            {
                                GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                    Total, Game.GameMan.BridgeMidModel, FX, this.DepthColTest);
                            }
                            else
                                if (TexSet > 0)
                                {
                                    GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                        Total, Game.GameMan.BridgeMidModel, FX, this.WallTex[(int)this.WallTexFrame & 7]);
                                }
                                else
                                {
                                    GameFramework.GameFrame.GameRenderer.RenderModel(ref Total,
                                        Game.GameMan.BridgeMidModel, FX);
                                }
                        }

                        // The last step before the far end uses g_BridgeTrans[TexSet] without
                        // BridgeScale, as GenerateInstanceVBs does.
                        Total.Translation += (g_BridgeTrans[TexSet] * vUp);

                        Microsoft.Xna.Framework.Matrix MatRot2 = Microsoft.Xna.Framework.Matrix.CreateRotationZ(MathHelper.Pi);
                        Microsoft.Xna.Framework.Matrix Total2;
                        // A rotation on the left acts in the piece's own frame, turning the end
                        // piece half a turn about its origin before it is placed.
                        Microsoft.Xna.Framework.Matrix.Multiply(ref MatRot2, ref Total, out Total2);
                        if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                        {
                            GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                Total2, Game.GameMan.BridgeEndModel, FX, this.DepthColTest);
                        }
                        else
                            if (TexSet > 0)
                            {
                                GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                                    Total2, Game.GameMan.BridgeEndModel, FX, this.WallTex[(int)this.WallTexFrame & 7]);
                            }
                            else
                            {
                                GameFramework.GameFrame.GameRenderer.RenderModel(ref Total2,
                                    Game.GameMan.BridgeEndModel, FX);
                            }

                    }
                }
            }
        }

        /// <summary>
        /// Draws checkpoint gates and, for the player's next checkpoint in the main pass, three
        /// screens across it. Both arm models share one matrix, rotated to the gate direction and
        /// moved to Begin for the right arm and End for the left.
        /// </summary>
        public void RenderCheckPoints(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            Microsoft.Xna.Framework.Graphics.Effect FX = Game.GameMan.WireframeDist;
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            if (Pass == GameManager.eRenderPass.eDepth)
            {
                FX.CurrentTechnique = FX.Techniques["DepthWriteTechnique"];
                FX.Parameters["xView"].SetValue(GameFramework.GameFrame.GameRenderer.view);
                FX.Parameters["xProjection"].SetValue(GameFramework.GameFrame.GameRenderer.projection);
                FX.Parameters["World"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
                FX.Parameters["g_FarZ"].SetValue(GameFramework.GameFrame.GameRenderer.FarClip);
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            }
            Microsoft.Xna.Framework.Matrix MatScale = Microsoft.Xna.Framework.Matrix.CreateScale(g_CheckPointScale);
            // Next checkpoint, with wrapping: with 5 checkpoints and CurCheckPoint 4 the next is
            // 5, which wraps to 0.
            int curpt = Game.GameMan.Players[PlayerIndex].CurCheckPoint + 1;
            if (curpt >= Game.GameMan.CurLevelInfo.Checkpoints.Count) curpt = 0;
            for (int i = 0; i < Game.GameMan.CurLevelInfo.Checkpoints.Count; i++)
            {
                CheckPoint rCP = Game.GameMan.CurLevelInfo.Checkpoints[i];
                Vector3 vUp = rCP.End - rCP.Begin;
                float len = vUp.Length();
                BoundingSphere bs = new BoundingSphere(rCP.Begin + vUp * 0.5f, len + 10.0f);

                if (GameFramework.GameFrame.GameRenderer.SphereIntersects(ref bs))
                {
                    FrameworkGameManager.SafeNormalize(ref vUp);
                    float FAngle = (float)Math.Atan2(vUp.Y, vUp.X);

                    Microsoft.Xna.Framework.Matrix MatRot = Microsoft.Xna.Framework.Matrix.CreateRotationZ(FAngle);

                    Microsoft.Xna.Framework.Matrix Total;
                    Microsoft.Xna.Framework.Matrix.Multiply(ref MatScale, ref MatRot, out Total);
                    if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
                    {
                        Total.Translation = rCP.Begin;
                        GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                            Total, Game.MenuMan.MenuArmRightLarge, FX, this.DepthColTest);
                        Total.Translation = rCP.End;
                        GameFramework.GameFrame.GameRenderer.RenderModelOverrideTex(ref
                            Total, Game.MenuMan.MenuArmLeftLarge, FX, this.DepthColTest);
                    }
                    else
                    {
                        Total.Translation = rCP.Begin;
                        GameFramework.GameFrame.GameRenderer.RenderModel(ref Total, Game.MenuMan.MenuArmRightLarge, FX);
                        Total.Translation = rCP.End;
                        GameFramework.GameFrame.GameRenderer.RenderModel(ref Total, Game.MenuMan.MenuArmLeftLarge, FX);
                    }
                    if (i == curpt && Pass == GameManager.eRenderPass.eMainLight)
                    {

                        // The screens test depth without writing it, and the default state is
                        // restored after them.
                        GameFramework.GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
                        // Render list of screens
                        vUp = rCP.End - rCP.Begin;
                        Microsoft.Xna.Framework.Graphics.Texture2D TextureToUse = Game.GameMan.CheckPt;
                        Microsoft.Xna.Framework.Graphics.Texture2D FinalToUse = TextureToUse;
                        bool HasFinalSpecial = false;
                        // The green check replaces screen 2's texture at the first checkpoint on
                        // the final lap of a laps race, or at the last checkpoint of a sprint.
                        if (i == 0)
                        {// First Checkpoint
                            if (Game.GameMan.GameType == GameManager.eGameType.eLaps &&
                                Game.GameMan.Players[PlayerIndex].LapNumber == Game.GameMan.CurLevelInfo.NumLaps)
                            {
                                FinalToUse = Game.GameMan.GreenCheck;
                                HasFinalSpecial = true;
                            }
                        }
                        else if (i == (Game.GameMan.CurLevelInfo.Checkpoints.Count - 1))
                        {// Last Checkpoint
                            if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                            {
                                FinalToUse = Game.GameMan.GreenCheck;
                                HasFinalSpecial = true;
                            }
                        }

                        for (int j = 0; j < ScreenRot.Length; j++)
                        {
                            // Screen size: X is half the gate width, and Y and Z are 200 *
                            // g_CheckPointScale = 14.2.
                            Vector3 v3 = new Vector3(vUp.Length() * 0.5f, 200.0f, 200.0f);
                            Microsoft.Xna.Framework.Matrix MatScreen = Microsoft.Xna.Framework.Matrix.CreateScale(v3.X, v3.Y * g_CheckPointScale, v3.Z * g_CheckPointScale);

                            Microsoft.Xna.Framework.Matrix MatRot2 = Microsoft.Xna.Framework.Matrix.CreateRotationX(ScreenRot[j]);
                            MatRot2.Translation = ScreenMatTrans[j];

                            MatRot.Translation = (rCP.Begin + rCP.End) * 0.5f;
                            // The screen's rotation and offset are applied in the gate's frame,
                            // whose translation is the gate midpoint.
                            Microsoft.Xna.Framework.Matrix.Multiply(ref MatRot2, ref MatRot, out MatRot2);

                            Microsoft.Xna.Framework.Matrix.Multiply(ref MatScreen, ref MatRot2, out MatScreen);

                            Microsoft.Xna.Framework.Matrix K = Microsoft.Xna.Framework.Matrix.Identity;
                            // Plain screens are tinted with ClearScreenColor; the green check is
                            // drawn white.
                            Xna.Color col = Game.GameMan.ClearScreenColor;
                            if (j == 2 && HasFinalSpecial != false)
                            {
                                col = Xna.Color.White;
                                GameFramework.GameFrame.GameRenderer.RenderSprite(ref MatScreen, FinalToUse, GameFramework.GameFrame.GameRenderer.Basic, ref K, ref col);
                            }
                            else
                            {
                                GameFramework.GameFrame.GameRenderer.RenderSprite(ref MatScreen, TextureToUse, GameFramework.GameFrame.GameRenderer.Basic, ref K, ref col);
                            }
                        }
                        GameFramework.GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                    }
                }
            }
        }

        /// <summary>
        /// Draws all tracer generations for one view as additive quads, using the renderer's
        /// ReadOnlyZ depth state. For the current OddFrame value it binds the set that
        /// RenderTracerParticles uses as its source, not the set it writes.
        /// </summary>
        public void RenderTracers(int _PlayerIndex)
        {
            if (!g_RenderTracers) return;
            GameFramework.GameFrame.graphics.GraphicsDevice.DepthStencilState = GameFramework.GameFrame.GameRenderer.ReadOnlyZ;
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Additive;

            Microsoft.Xna.Framework.Graphics.Effect Effect = TracerRender;
            Effect.Parameters["ViewProj"].SetValue(GameFramework.GameFrame.GameRenderer.viewproj);
            Effect.Parameters["UserTexture"].SetValue(Game.GameMan.Flow_Tile);
            Effect.Parameters["VelTexture"].SetValue(VelRenderTarg);
            Effect.Parameters["VelTextureNegY"].SetValue(VelRenderTargNegY);
            Effect.Parameters["g_vRTDimensions"].SetValue(new Microsoft.Xna.Framework.Vector2(Game.MenuMan.GetRenderWidth(), Game.MenuMan.GetRenderHeight()));
            Effect.Parameters["ShadowOcclusion"].SetValue(Game.GameMan.ShadowOcclusion);
            Effect.CurrentTechnique = Effect.Techniques["TransformTechnique"];

            int PlayerIndex = _PlayerIndex;
            if (Game.GameMan.NetworkGame)
            {
                PlayerIndex = 0;        // Note at the moment, only LOCAL players!
            }


            Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
            Effect.Parameters["WorldDims"].SetValue(new Vector4(WorldDims, 0));
            int k = (int)mTracerFrame;
            float fFrameDelta = mTracerFrame - ((float)k);
            // TexMat squeezes texture V to an eighth of its range and shifts it by M42, so each
            // generation samples its own band of the tile texture.
            Microsoft.Xna.Framework.Matrix frameTrans = Microsoft.Xna.Framework.Matrix.CreateScale(1.0f, 1.0f / NUM_TRACER_FRAMES, 1.0f);
            for (int i = 0; i < NUM_TRACER_FRAMES; i++)
            {

                // The band for generation i rotates with the tracer clock: k 3 and i 6 give j 1
                // and an offset of 0.125.
                int j = (k + i) % NUM_TRACER_FRAMES;
                if (OddFrame)
                {
                    Effect.Parameters["PosTexture"].SetValue(TracerRenderTarget[PlayerIndex, i]);
                }
                else
                {
                    Effect.Parameters["PosTexture"].SetValue(TracerRenderTarget_Alt[PlayerIndex, i]);
                }
                frameTrans.M42 = ((float)j) / NUM_TRACER_FRAMES;
                Effect.Parameters["TexMat"].SetValue(frameTrans);
                float fFadeD = (fFrameDelta + ((float)j)) / mPclOpKillAgeTracers.mAgeMax;

                Effect.Parameters["Age"].SetValue(new Microsoft.Xna.Framework.Vector4(0.0f, g_FluidPartSpeedScale, g_FluidPartSize, 0.0f));
                Microsoft.Xna.Framework.Graphics.EffectPass pass = Effect.CurrentTechnique.Passes[0];

                pass.Apply();

                GameFramework.GameFrame.graphics.GraphicsDevice.Indices = TracerIB;
                GameFramework.GameFrame.graphics.GraphicsDevice.SetVertexBuffer(TracerVB);

                // One draw covers every tracer in the generation: 4096 quads, 16384 vertices and
                // 8192 triangles from the shared quad buffers.
                GameFramework.GameFrame.graphics.GraphicsDevice.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, NUM_TRACERS_PER_TRACER_FRAME * 4, 0, NUM_TRACERS_PER_TRACER_FRAME * 2);
            }
        }

        /// <summary>
        /// Per-view, per-pass entry point for the scene. Tracers are drawn in the main pass before
        /// the solid scenery. The shadow pass stops after barriers, so checkpoints never cast
        /// shadows; the other passes end by resetting blend, depth and cull states.
        /// </summary>
        public void Render(int PlayerIndex, GameManager.eRenderPass Pass)
        {
            if (Pass == GameManager.eRenderPass.eMainLight)
            {
                RenderTracers(PlayerIndex);
            }

            RenderBuildings(PlayerIndex, Pass);

            RenderObjects(PlayerIndex, Pass);

            RenderTrees(PlayerIndex, Pass);

            RenderBridges(PlayerIndex, Pass);

            RenderBarriers(PlayerIndex, Pass);

            if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                return;
            }

            RenderCheckPoints(PlayerIndex, Pass);
            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GameFramework.GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GameFramework.GameFrame.graphics.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// CPU lookup of the last read-back velocity at a world position. The position maps
        /// linearly to a texel, and positions outside the map return zero. Example: X 300 in a
        /// 1024-wide world is u 0.293, which is texel 150.
        /// </summary>
        public Vector3 SampleFluidFlow(ref Vector3 Pos)
        {
            Vector3 vRet = Vector3.Zero;

            float u = Pos.X / Game.GameMan.WorldDims.X;
            float v = Pos.Y / Game.GameMan.WorldDims.Y;
            int X = (int)(u * VelRenderTargetWidth);
            int Y = (int)(v * VelRenderTargetHeight);
            if (X >= 0 && Y >= 0 && X < (int)VelRenderTargetWidth && Y < (int)VelRenderTargetHeight)
            {
                // Only texels inside windows read by UpdateRenderStructs hold values; the rest
                // keep what was last read there, or zero after Initialize reallocates the array.
                vRet = new Vector3(LastKnownVel[X + Y * (int)VelRenderTargetWidth], 0.0f);
            }
            return vRet;
        }

        private int VelRenderX
        {
            get
            {
                return (int)Game.GameMan.WorldDims.X;
            }
        }

        private int VelRenderY
        {
            get
            {
                return (int)Game.GameMan.WorldDims.Y;
            }
        }

        /// <summary>
        /// Copies one 16 x 16 window of both velocity maps into LastKnownVel per call, rotating
        /// over the read points: each player's position, plus one object point when movable objects
        /// exist. Example: 2 players with movable objects give 3 points, so frame 7 reads player 1
        /// (7 % 3 = 1), and each point is refreshed every third frame.
        /// </summary>
        public void UpdateRenderStructs()
        {
            if (!Active) return;
            if (!g_UpdateVelData) return;
            float TimeNow = Game.GameMan.ElapsedGameTime();
            int NumToReadAtATime = Game.GameMan.Players.Count;
            if (Game.GameMan.ObjectManager.HasMoveableObjects())
            {
                NumToReadAtATime++;
            }
            for (int i = 0; i < NumToReadAtATime; i++)
            {
                if ((mFrame % NumToReadAtATime) == i)
                {
                    // Read Back
                    Vector2 vPos;
                    // Players come first in the rotation; the last slot goes to the object point.
                    if (i < Game.GameMan.Players.Count)
                    {
                        vPos = Game.GameMan.Players[i].Pos;
                    }
                    else
                    {
                        //No Need to read for player so use an object
                        vPos = Game.GameMan.ObjectManager.GetPointToReadVelAt();
                    }

                    Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
                    new Vector2(WorldDims.X, WorldDims.Y);


                    float u = vPos.X / WorldDims.X;
                    float v = vPos.Y / WorldDims.Y;
                    // Window corner: 8 texels before the point, so the point sits in the middle,
                    // clamped so the window stays inside the map. An X of 502 is at least 496 (512
                    // - 16) and becomes 495.
                    int X = (int)(u * VelRenderTargetWidth);
                    int Y = (int)(v * VelRenderTargetHeight);
                    X -= 8;
                    Y -= 8;
                    if (X < 0)
                    {
                        X = 0;
                    }
                    else if (X >= VelRenderTargetWidth - NUM_VEL_READS)
                    {
                        X = (int)VelRenderTargetWidth - 1 - NUM_VEL_READS;
                    }
                    if (Y < 0)
                    {
                        Y = 0;
                    }
                    else if (Y >= VelRenderTargetHeight - NUM_VEL_READS)
                    {
                        Y = (int)VelRenderTargetHeight - 1 - NUM_VEL_READS;
                    }

                    Xna.Rectangle src = new Xna.Rectangle(X, Y, NUM_VEL_READS, NUM_VEL_READS);
                    Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4[] HalfData = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4[256];

                    // Window rows come back packed 16 to a row, so HalfData[ii * 16 + jj] is row
                    // ii, column jj.
                    VelRenderTarg.GetData<Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4>(0, src, HalfData, 0, HalfData.Length);
                    // Row-major index of the window's first texel in LastKnownVel.
                    int YOff = (int)(Y * VelRenderTargetWidth + X);

                    for (int ii = 0; ii < NUM_VEL_READS; ii++)
                    {
                        for (int jj = 0; jj < NUM_VEL_READS; jj++)
                        {
                            Vector4 vec = HalfData[ii * NUM_VEL_READS + jj].ToVector4();
                            // Decode: red minus blue, times 10, is signed X; green times 10 is
                            // positive Y, reduced below by the negative-Y map. A channel value of
                            // 1.0 returns 10.
                            LastKnownVel[YOff + ii * (int)VelRenderTargetWidth + jj].X = vec.X * 10.0f - vec.Z * 10.0f;
                            LastKnownVel[YOff + ii * (int)VelRenderTargetWidth + jj].Y = vec.Y * 10.0f;
                        }
                    }

                    // The same window of the negative-Y map, subtracted from Y.
                    VelRenderTargNegY.GetData<Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4>(0, src, HalfData, 0, HalfData.Length);
                    for (int ii = 0; ii < NUM_VEL_READS; ii++)
                    {
                        for (int jj = 0; jj < NUM_VEL_READS; jj++)
                        {
                            Vector4 vec = HalfData[ii * NUM_VEL_READS + jj].ToVector4();
                            LastKnownVel[YOff + ii * (int)VelRenderTargetWidth + jj].Y -= vec.Y * 10.0f;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Sets up the fluid simulation and scenery for a level. The first call creates the vorton
        /// pool and emitter settings, the worker thread, shaders and the noise texture. Every call
        /// then rebuilds the per-level data: chunk arrays, textures, bridge and barrier heights,
        /// velocity and tracer targets, building and physics geometry, and the tracer quads.
        /// </summary>
        public void Initialize(float viscosity, float density)
        {
            if (!Inited)
            {
                Inited = true;
                // Age limit for the vorton kill operation, compared against the vorton clock.
                mPclOpKillAgeVortons.mAgeMax = 18.0f;

                Particle Template = new Particle();
                Particle Spread = new Particle();
                // Emitted vortons start at the fluid surface height with size 5; Spread holds the
                // emitter's variation values.
                Template.mPosition = new Vector3(0.0f, 0.0f, Game.GameMan.FluidHeight);
                Spread.mVelocity = new Vector3(10.0f, 10.0f, 0.0f);
                Template.mSize = 5.0f;
                Spread.mPosition = new Vector3(Template.mVelocity.X / 30.0f, 200.0f, 0.0f);
                mPclOpEmitVortons.mTemplate.Copy(Template);
                // A spin of one single-precision epsilon about Z: nonzero but negligible.
                mPclOpEmitVortons.mTemplate.mAngularVelocity = 1.1920929e-07f * new Vector3(0.0f, 0.0f, 1.0f);
                mPclOpEmitVortons.mSpread.Copy(Spread);
                mPclOpEmitVortons.IsVortonList = true;

                // The pool is allocated once here; later levels reuse it.
                mParticleGroupVortons.FreeList = new List<Particle>(MAX_VORTONS);
                mParticleGroupVortons.ActiveList = new List<Particle>(MAX_VORTONS);
                for (int i = 0; i < MAX_VORTONS; i++)
                {
                    mParticleGroupVortons.FreeList.Add(new Particle());
                }

                // Emitter corner: X 10 and Y the world height.
                mPclOpEmitVortons.mTopCorner.X = 10.0f;
                mPclOpEmitVortons.mTopCorner.Y = Game.GameMan.mHeightMapObj.GetWorldDims().Y;
                mParticleGroupVortons.mParticleOps.Add(mPclOpEmitVortons);
                mParticleGroupVortons.mParticleOps.Add(mPclOpVortonSim);

                mPclOpKillAgeTracers.mAgeMax = 10.0f;
                mParticleGroupTracers.mParticleOps.Add(mPclOpFindBoundingBox);

                VortonThreadExit = new ManualResetEvent(false);
                VortonThreadStart = new AutoResetEvent(false);
                VortonThreadEnd = new AutoResetEvent(false);
                // The worker starts here and blocks until the first ThreadSafeUpdate releases it.
                VortonThread = new Thread(new ThreadStart(StartVortonThread));
                VortonThread.Name = "VortonThread";
                VortonThread.Start();

                VortonInfluence = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/Fx/VortonInfluence");
                WriteToVel = GameFramework.GameFrame.content.Load<Effect>("Shaders/WriteToVelTex");
                TracerRender = GameFramework.GameFrame.content.Load<Effect>("Shaders/TracerRender");
                TracerEffect = GameFramework.GameFrame.content.Load<Effect>("Shaders/Tracers");

                // One random Vector2 in [0, 1) per texel, drawn from LevelRandom.
                randomTexture = new Texture2D(GameFramework.GameFrame.graphics.GraphicsDevice, RANDOM_TEX_DIM, RANDOM_TEX_DIM, false, SurfaceFormat.Vector2);
                Xna.Vector2[] RandomData = new Xna.Vector2[RANDOM_TEX_DIM * RANDOM_TEX_DIM];
                for (int i = 0; i < RandomData.Length; i++)
                {
                    RandomData[i] = new Xna.Vector2((float)Game.GameMan.LevelRandom.NextDouble(), (float)Game.GameMan.LevelRandom.NextDouble());
                }
                randomTexture.SetData<Xna.Vector2>(RandomData);
            }

            // Per-level part, run on every call.
            BuildingTexColorData = null;
            if (Use8Chunks)
            {
                NumVB = 8;
            }
            else
            {
                // One chunk per height map cell; GetIndexForPoint uses the same rows and columns.
                NumVB = Game.GameMan.mHeightMapObj.NUMBER_COLS * Game.GameMan.mHeightMapObj.NUMBER_ROWS;
            }

            TreeList = new List<Xna.Vector4>[NumVB];
            LampPostList = new List<Xna.Vector4>[NumVB];
            TreeInstancesVB = new VertexBuffer[NumVB];
            LampPostInstancesVB = new VertexBuffer[NumVB];
            for (int i = 0; i < NumVB; i++)
            {
                TreeList[i] = new List<Xna.Vector4>();
                LampPostList[i] = new List<Xna.Vector4>();
            }

            BuildingNumPrims = new int[NumVB];
            BuildingNumVerts = new int[NumVB];
            BuildingNumRoofPrims = new int[NumVB];
            BuildingNumRoofVerts = new int[NumVB];
            RoofVB = new VertexBuffer[NumVB];
            RoofIB = new IndexBuffer[NumVB];
            BuildingVB = new VertexBuffer[NumVB];
            BuildingIB = new IndexBuffer[NumVB];
            BuildingBB = new BBVis[NumVB];

            string WallPath = "Gfx/World/WallTexFrames/";
            string RoofPath = "Gfx/World/RoofTexFrames/";
            // TexSet 0 selects the WallTexFrames1 and RoofTexFrames1 folders and the Bridge1
            // models; the other sets share the default folders and bridge models.
            int TexSet = Game.GameMan.CurLevelInfo.TextureSet % g_BridgeScale.Length;
            if (TexSet == 0)
            {
                WallPath = "Gfx/World/WallTexFrames1/";
                RoofPath = "Gfx/World/RoofTexFrames1/";
                Game.GameMan.BridgeEndModel = GameFramework.GameFrame.content.Load<Model>("Gfx/World/Bridge1/BridgeAbi_End1");
                Game.GameMan.BridgeMidModel = GameFramework.GameFrame.content.Load<Model>("Gfx/World/Bridge1/BridgeAbi_Middle");
            }
            else
            {
                Game.GameMan.BridgeEndModel = GameFramework.GameFrame.content.Load<Model>("Gfx/World/Bridge/BridgeEndSection");
                Game.GameMan.BridgeMidModel = GameFramework.GameFrame.content.Load<Model>("Gfx/World/Bridge/BridgeMidSection");
            }

            // Texture sets 2 and up load three DepthColTest textures named by the set number.
            if (Game.GameMan.CurLevelInfo.TextureSet >= 2)
            {
                DepthColTest = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/World/DepthColTex/DepthColTest" + Game.GameMan.CurLevelInfo.TextureSet.ToString());
                EnvDepthColTest = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/World/DepthColTex/DepthColTest_Env" + Game.GameMan.CurLevelInfo.TextureSet.ToString());
                UnderWaterDepthColTest = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/World/DepthColTex/DepthColTest_UnderWater" + Game.GameMan.CurLevelInfo.TextureSet.ToString());
            }

            Game.GameMan.BarrierMidModel = GameFramework.GameFrame.content.Load<Model>("Gfx/World/Barrier/Barrier");

            for (int i = 0; i < ArrowTex.Length; i++)
            {
                ArrowTex[i] = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/World/Buoy/Buoytexture_" + (i + 1).ToString());
            }
            for (int i = 0; i < WallTex.Length; i++)
            {
                WallTex[i] = GameFramework.GameFrame.content.Load<Texture2D>(WallPath + "WallTex_" + (i + 1).ToString());
            }
            for (int i = 0; i < RoofTex.Length; i++)
            {
                RoofTex[i] = GameFramework.GameFrame.content.Load<Texture2D>(RoofPath + "RoofTex_" + (i + 1).ToString());
            }
            for (int i = 0; i < BarrierTex.Length; i++)
            {
                BarrierTex[i] = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/World/Barrier/BarrierMap_" + (i + 1).ToString());
            }

            // Marks the simulation active before the rest of the setup.
            Init();

            for (int i = 0; i < Game.GameMan.CurLevelInfo.Bridgepoints.Count; i++)
            {
                BridgePoint rBrid = Game.GameMan.CurLevelInfo.Bridgepoints[i];
                float HtBegin = HtAtPt(ref rBrid.Begin);
                float HtEnd = HtAtPt(ref rBrid.End);
                // The bridge deck height is the lower of the terrain heights at its two ends, but
                // at least 5: ends at 12 and 7 give 7, and ends at 3 and 4 give 5.
                if (HtBegin < HtEnd)
                {
                    HtEnd = HtBegin;
                }
                if (HtEnd < 5.0f)
                {
                    HtEnd = 5.0f;
                }
                rBrid.Begin.Z = rBrid.End.Z = HtEnd;
            }

            for (int i = 0; i < Game.GameMan.CurLevelInfo.Barrierpoints.Count; i++)
            {
                BarrierPoint rBar = Game.GameMan.CurLevelInfo.Barrierpoints[i];
                // Barrier segments are flattened to BarrierHeight, which is where RenderBarriers
                // places their bodies.
                rBar.Begin.Z = rBar.End.Z = Game.GameMan.BarrierHeight;
            }

            Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
            // The tracer bounding box spans the whole world, flat at the fluid height.
            mPclOpFindBoundingBox.mMinCorner = Vector3.Zero;
            mPclOpFindBoundingBox.mMinCorner.Z = Game.GameMan.FluidHeight;
            mPclOpFindBoundingBox.mMaxCorner = WorldDims;
            mPclOpFindBoundingBox.mMaxCorner.Z = Game.GameMan.FluidHeight;

            // HdrBlendable allows signed float blending of overlapping vortons; PreserveContents
            // keeps the data for GetData read-back after the target changes.
            // On the PC HdrBlendable is HalfVector4, the name MonoGame's GetData takes. The previous
            // level's targets and buffers are released before new ones are made.
            if (VelRenderTarg != null) VelRenderTarg.Dispose();
            if (VelRenderTargNegY != null) VelRenderTargNegY.Dispose();
            VelRenderTarg = new RenderTarget2D(GameFramework.GameFrame.graphics.GraphicsDevice, (int)VelRenderTargetWidth, (int)VelRenderTargetHeight, false, SurfaceFormat.HalfVector4, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            VelRenderTargNegY = new RenderTarget2D(GameFramework.GameFrame.graphics.GraphicsDevice, (int)VelRenderTargetWidth, (int)VelRenderTargetHeight, false, SurfaceFormat.HalfVector4, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            // A new, zeroed readback array, so SampleFluidFlow returns zero until windows are
            // read.
            LastKnownVel = new Vector2[(int)(VelRenderTargetWidth * VelRenderTargetHeight)];

            // Builds buildings, instance buffers and terrain physics; needs the per-chunk arrays
            // made above.
            GenerateHtSpheres();

            // Tracer quads
            ushort[] TracerIndices = new ushort[NUM_TRACERS_PER_TRACER_FRAME * 6];
            VertexPositionTexture[] TracerVerts = new VertexPositionTexture[NUM_TRACERS_PER_TRACER_FRAME * 4];
            for (int i = 0; i < NUM_TRACERS_PER_TRACER_FRAME; i++)
            {
                // Each quad is made of triangles (0, 1, 2) and (2, 1, 3) of its four vertices.
                TracerIndices[i * 6] = (ushort)(i * 4);
                TracerIndices[i * 6 + 1] = (ushort)(1 + i * 4);
                TracerIndices[i * 6 + 2] = (ushort)(2 + i * 4);
                TracerIndices[i * 6 + 3] = (ushort)(2 + i * 4);
                TracerIndices[i * 6 + 4] = (ushort)(1 + i * 4);
                TracerIndices[i * 6 + 5] = (ushort)(3 + i * 4);
            }

            for (int y = 0; y < TRACER_RT_HEIGHT; y++)
            {
                for (int x = 0; x < TRACER_RT_WIDTH; x++)
                {
                    int Index = y * TRACER_RT_WIDTH + x;
                    float u = x / (float)TRACER_RT_WIDTH;
                    float v = y / (float)TRACER_RT_HEIGHT;
                    for (int k = 0; k < 4; k++)
                    {
                        // All four corners carry the same texel coordinate (u, v) of the tracer in
                        // the position target. TextureCoordinate marks the corner, (0,0), (0,1),
                        // (1,0) or (1,1), through k / 2 and k % 2.
                        TracerVerts[Index * 4 + k].Position = new Vector3(u, v, 0.0f);
                        TracerVerts[Index * 4 + k].TextureCoordinate = new Vector2(k / 2, k % 2);
                    }
                }
            }

            // Per-level buffers and targets are disposed before they are replaced.
            if (TracerVB != null) TracerVB.Dispose();
            if (TracerIB != null) TracerIB.Dispose();
            TracerVB = new VertexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice, VertexPositionTexture.VertexDeclaration, NUM_TRACERS_PER_TRACER_FRAME * 4, BufferUsage.WriteOnly);
            TracerIB = new IndexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice, IndexElementSize.SixteenBits, NUM_TRACERS_PER_TRACER_FRAME * 6, BufferUsage.WriteOnly);
            TracerIB.SetData<ushort>(TracerIndices);
            TracerVB.SetData<VertexPositionTexture>(TracerVerts);

            for (int player = 0; player < MAX_HUMAN_RACERS; player++)
            {
                for (int frame = 0; frame < NUM_TRACER_FRAMES; frame++)
                {
                    if (TracerRenderTarget[player, frame] != null) TracerRenderTarget[player, frame].Dispose();
                    if (TracerRenderTarget_Alt[player, frame] != null) TracerRenderTarget_Alt[player, frame].Dispose();
                    // Vector2 targets: one position per texel.
                    TracerRenderTarget[player, frame] = new RenderTarget2D(GameFramework.GameFrame.graphics.GraphicsDevice, TRACER_RT_WIDTH, TRACER_RT_HEIGHT, false, SurfaceFormat.Vector2, DepthFormat.None);
                    TracerRenderTarget_Alt[player, frame] = new RenderTarget2D(GameFramework.GameFrame.graphics.GraphicsDevice, TRACER_RT_WIDTH, TRACER_RT_HEIGHT, false, SurfaceFormat.Vector2, DepthFormat.None);
                }
            }
        }

        /// <summary>
        /// Terrain height at a world XY, the nearest sample from layer 0 of the height map, with
        /// rows counted from the top so that world Y increases upward. Points off the map return
        /// 32. Example: a 256-wide map over 1024 m puts X 512 in column 128; a Y of exactly 0 maps
        /// to row Height and falls off the map.
        /// </summary>
        public float HtAtPt(ref Vector3 PtToTest)
        {
            float[] Htdata;
            int Width, Height;
            Vector3 vDims = Game.GameMan.mHeightMapObj.GetWorldDims(); // World Size m
            Game.GameMan.mHeightMapObj.GetHtData(out Htdata, out Height, out Width, 0);
            int x = (int)(PtToTest.X * Width / vDims.X);
            int y = Height - (int)(PtToTest.Y * Height / vDims.Y);

            if (x < 0 || y < 0 || x > Width - 1 || y > Height - 1)
            {
                return 32.0f;
            }
            return Htdata[x + y * Width];
        }

        /// <summary>
        /// Solid-terrain test for the physics trace: red above 120.
        /// </summary>
        private bool TerrColtest(Microsoft.Xna.Framework.Color Col)
        {
            if (Col.R > 120)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Building test for the building outline trace: red above 10.
        /// </summary>
        private bool BuildingColtest(Microsoft.Xna.Framework.Color Col)
        {
            if (Col.R > 10)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// An outline's chunk is the chunk of its first vertex, so a building that spans chunks is
        /// stored whole in one.
        /// </summary>
        private int GetIndexForVertList(FarseerPhysics.Common.Vertices Vlist, ref Microsoft.Xna.Framework.Vector3 WD)
        {
            return GetIndexForPoint(new Vector3(Vlist[0].X, Vlist[0].Y, 0.0f), ref WD);
        }

        /// <summary>
        /// Chunk index of a world point: column from X, row from Y counted from the top, both
        /// clamped. Example: 4 columns, 2 rows, world 1000 x 800, point (600, 100) gives column 2,
        /// row (int)1.75 = 1, index 6. A point at Y 0 gives row 2, clamped to 1.
        /// </summary>
        private int GetIndexForPoint(Vector3 Pos, ref Microsoft.Xna.Framework.Vector3 WD)
        {
            int RowCount = Game.GameMan.mHeightMapObj.NUMBER_ROWS;
            int ColCount = Game.GameMan.mHeightMapObj.NUMBER_COLS;
            if (Use8Chunks)
            {
                RowCount = 2;
                ColCount = 4;
            }
            int XV = (int)(ColCount * Pos.X / WD.X);
            if (XV < 0) XV = 0;
            if (XV > ColCount - 1) XV = ColCount - 1;

            int YV = (int)(RowCount - RowCount * Pos.Y / WD.Y); //Y values go downwards, but the map axis is such that matches the world cords
            if (YV < 0) YV = 0;
            if (YV > RowCount - 1) YV = RowCount - 1;

            return YV * ColCount + XV;
        }

        /// <summary>
        /// Pixel index in the building texture for a world XY, clamped to the image. The row flip
        /// uses BuildingTex.Height, so BuildingTex must be loaded and its height must equal Height.
        /// </summary>
        int GetIndexOfPoint(Microsoft.Xna.Framework.Vector2 Centroid, ref Microsoft.Xna.Framework.Vector2 WD2,
            int Width, int Height)
        {
            int x = (int)(Centroid.X / WD2.X * Width);
            int y = BuildingTex.Height - (int)(Centroid.Y / WD2.Y * Height);


            if (x < 0) x = 0;
            if (y < 0) y = 0;
            if (x >= Width) x = Width - 1;
            if (y >= Height) y = Height - 1;


            return (x + y * Width);
        }

        /// <summary>
        /// Loads cached building, tree and lamp data from the level's .BUI file into the per-chunk
        /// arrays and GPU buffers. Returns false, leaving generation to the caller, when the file
        /// is missing, has another version, or was written for a different chunk count. The read
        /// order must match SaveBuildingFile2 exactly.
        /// </summary>
        private bool LoadBuildingFile()
        {
            string FN = Game.GameMan.CurRaceInfo.LevelName();
            // The level name with its last four characters replaced by .BUI.
            FN = FN.Remove(FN.Length - 4, 4);
            FN += ".BUI";
            if (!File.Exists(FN)) return false;
            System.IO.Stream S = File.OpenRead(FN);

            // The whole file is read into memory and then parsed from a MemoryStream.
            byte[] B = new byte[S.Length];
            S.Read(B, 0, B.Length);
            S.Close();

            MemoryStream Ms = new MemoryStream(B, false);
            BinaryReader BR = new BinaryReader(Ms);

            int version;
            version = BR.ReadInt32();
            if (version != BUILDING_FILE_VERSION)
            {
                BR.Close();
                return false;
            }
            int ChunkCount;
            ChunkCount = BR.ReadInt32();
            int[] TreeValInF = new int[ChunkCount];
            int[] LampVal = new int[ChunkCount];

            if (ChunkCount != NumVB)
            {
                BR.Close();
                S.Close();
                return false;
            }
            for (int i = 0; i < ChunkCount; i++)
            {
                TreeValInF[i] = BR.ReadInt32();
            }
            for (int i = 0; i < ChunkCount; i++)
            {
                LampVal[i] = BR.ReadInt32();
            }
            int[] BuildingVertCount = new int[NumVB];
            int[] BuildingIndexCount = new int[NumVB];
            int[] RoofVertCount = new int[NumVB];
            int[] RoofIndexCount = new int[NumVB];
            // Eight ints per chunk: the wall and roof buffer sizes, then the filled vertex and
            // triangle counts used for drawing.
            for (int i = 0; i < NumVB; i++)
            {
                BuildingVertCount[i] = BR.ReadInt32();
                BuildingIndexCount[i] = BR.ReadInt32();
                RoofVertCount[i] = BR.ReadInt32();
                RoofIndexCount[i] = BR.ReadInt32();
                BuildingNumVerts[i] = BR.ReadInt32();
                BuildingNumPrims[i] = BR.ReadInt32();
                BuildingNumRoofVerts[i] = BR.ReadInt32();
                BuildingNumRoofPrims[i] = BR.ReadInt32();
            }

            VertexPositionNormalTexture[][] VertData = new VertexPositionNormalTexture[NumVB][];
            VertexPositionNormalTexture[][] RoofVertData = new VertexPositionNormalTexture[NumVB][];
            ushort[][] IndexData = new ushort[NumVB][];
            ushort[][] RoofIndexData = new ushort[NumVB][];

            for (int j = 0; j < NumVB; j++)
            {
                // Chunks with no stored wall vertices get null buffers.
                if (BuildingVertCount[j] <= 0)
                {
                    BuildingVB[j] = null;
                    BuildingIB[j] = null;
                    RoofVB[j] = null;
                    RoofIB[j] = null;
                }
                else
                {
                    BuildingVB[j] = new Microsoft.Xna.Framework.Graphics.VertexBuffer(
                        GameFramework.GameFrame.graphics.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration, BuildingVertCount[j],
                        BufferUsage.WriteOnly);
                    BuildingIB[j] = new Microsoft.Xna.Framework.Graphics.IndexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice,
                        IndexElementSize.SixteenBits, BuildingIndexCount[j], BufferUsage.WriteOnly);
                    RoofVB[j] = new Microsoft.Xna.Framework.Graphics.VertexBuffer(
                        GameFramework.GameFrame.graphics.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration, RoofVertCount[j],
                        BufferUsage.WriteOnly);
                    RoofIB[j] = new Microsoft.Xna.Framework.Graphics.IndexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice,
                        IndexElementSize.SixteenBits, RoofIndexCount[j], BufferUsage.WriteOnly);

                    VertData[j] = new VertexPositionNormalTexture[BuildingVertCount[j]];
                    IndexData[j] = new ushort[BuildingIndexCount[j]];
                    RoofVertData[j] = new VertexPositionNormalTexture[RoofVertCount[j]];
                    RoofIndexData[j] = new ushort[RoofIndexCount[j]];

                    BuildingBB[j].BB.Max = new Vector3(float.MinValue, float.MinValue, 60.0f); // May need raising if have towrs
                    BuildingBB[j].BB.Min = new Vector3(float.MaxValue, float.MaxValue, Game.GameMan.FluidHeight);
                }
            }

            VertexPositionNormalTexture VPNT = new VertexPositionNormalTexture();
            for (int j = 0; j < NumVB; j++)
            {
                // Vertex and index data follow only for chunks with filled vertices, the same test
                // the writer uses.
                if (BuildingNumVerts[j] > 0)
                {
                    for (int i = 0; i < BuildingVertCount[j]; i++)
                    {
                        ReadVPNT(BR, ref VertData[j][i]);
                    }
                    for (int i = 0; i < RoofVertCount[j]; i++)
                    {
                        // Roof vertices also widen the chunk's XY bounds; the Z bounds stay from
                        // fluid height to 60.
                        ReadVPNT(BR, ref VPNT);
                        RoofVertData[j][i] = VPNT;
                        if (VPNT.Position.X > BuildingBB[j].BB.Max.X)
                        {
                            BuildingBB[j].BB.Max.X = VPNT.Position.X;
                        }
                        if (VPNT.Position.X < BuildingBB[j].BB.Min.X)
                        {
                            BuildingBB[j].BB.Min.X = VPNT.Position.X;
                        }
                        if (VPNT.Position.Y > BuildingBB[j].BB.Max.Y)
                        {
                            BuildingBB[j].BB.Max.Y = VPNT.Position.Y;
                        }
                        if (VPNT.Position.Y < BuildingBB[j].BB.Min.Y)
                        {
                            BuildingBB[j].BB.Min.Y = VPNT.Position.Y;
                        }
                    }

                    for (int i = 0; i < BuildingIndexCount[j]; i++)
                    {
                        IndexData[j][i] = BR.ReadUInt16();
                    }
                    for (int i = 0; i < RoofIndexCount[j]; i++)
                    {
                        RoofIndexData[j][i] = BR.ReadUInt16();
                    }
                }
            }

            for (int j = 0; j < NumVB; j++)
            {
                if (BuildingNumVerts[j] > 0)
                {
                    BuildingVB[j].SetData<VertexPositionNormalTexture>(VertData[j]);
                    BuildingIB[j].SetData<ushort>(IndexData[j]);
                    RoofVB[j].SetData<VertexPositionNormalTexture>(RoofVertData[j]);
                    RoofIB[j].SetData<ushort>(RoofIndexData[j]);
                }
            }
            // Tree instances, then lamp instances, one packed half-precision Vector4 each, chunk
            // by chunk.
            for (int i = 0; i < NumVB; i++)
            {
                TreeList[i].Clear();
                for (int j = 0; j < TreeValInF[i]; j++)
                {
                    Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 V = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4();
                    V.PackedValue = BR.ReadUInt64();
                    TreeList[i].Add(V.ToVector4());
                }
            }


            for (int i = 0; i < NumVB; i++)
            {
                LampPostList[i].Clear();
                for (int j = 0; j < LampVal[i]; j++)
                {
                    Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 V = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4();
                    V.PackedValue = BR.ReadUInt64();
                    LampPostList[i].Add(V.ToVector4());
                }
            }

            BR.Close();

            return true;
        }

        /// <summary>
        /// Reads one vertex from two 64-bit packed half-float vectors: position XYZ and normal X,
        /// then normal YZ and texture UV. Half precision keeps about three significant digits, and
        /// whole numbers are exact only up to 2048.
        /// </summary>
        void ReadVPNT(BinaryReader Reader, ref VertexPositionNormalTexture V)
        {
            Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 vec = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4();
            vec.PackedValue = Reader.ReadUInt64();
            Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 vec2 = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4();
            vec2.PackedValue = Reader.ReadUInt64();
            Xna.Vector4 v4 = vec.ToVector4();
            Xna.Vector4 v42 = vec2.ToVector4();

            V.Position.X = v4.X;
            V.Position.Y = v4.Y;
            V.Position.Z = v4.Z;
            V.Normal.X = v4.W;
            V.Normal.Y = v42.X;
            V.Normal.Z = v42.Y;
            V.TextureCoordinate.X = v42.Z;
            V.TextureCoordinate.Y = v42.W;
        }
        /// <summary>
        /// Inverse of ReadVPNT, with the same field order.
        /// </summary>
        void WriteVPNT(BinaryWriter BW, ref VertexPositionNormalTexture V)
        {
            Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 vec = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(
                V.Position.X, V.Position.Y, V.Position.Z, V.Normal.X);
            Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 vec2 = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(
                V.Normal.Y, V.Normal.Z, V.TextureCoordinate.X, V.TextureCoordinate.Y);
            BW.Write(vec.PackedValue);
            BW.Write(vec2.PackedValue);
        }

        /// <summary>
        /// .BUI writer with the same path rule and field order as LoadBuildingFile: version, chunk
        /// count, tree and lamp counts, eight ints per chunk, vertex and index data for chunks with
        /// filled vertices, then tree and lamp instances.
        /// </summary>
        void SaveBuildingFile2(int[] BuildingVertCount, int[] BuildingIndexCount, int[] RoofVertCount, int[] RoofIndexCount,
            VertexPositionNormalTexture[][] VertData, ushort[][] IndexData,
            VertexPositionNormalTexture[][] RoofVertData, ushort[][] RoofIndexData)
        {
            string FN = Game.GameMan.CurRaceInfo.LevelName();
            FN = FN.Remove(FN.Length - 4, 4);
            FN += ".BUI";

            System.IO.Stream S;
            BinaryWriter BW;
            S = File.Create(FN);
            BW = new BinaryWriter(S);
            BW.Write(BUILDING_FILE_VERSION);
            BW.Write(NumVB);
            for (int i = 0; i < NumVB; i++)
            {
                BW.Write(TreeList[i].Count);
            }
            for (int i = 0; i < NumVB; i++)
            {
                BW.Write(LampPostList[i].Count);
            }

            for (int i = 0; i < NumVB; i++)
            {
                BW.Write(BuildingVertCount[i]);
                BW.Write(BuildingIndexCount[i]);
                BW.Write(RoofVertCount[i]);
                BW.Write(RoofIndexCount[i]);
                BW.Write(BuildingNumVerts[i]);
                BW.Write(BuildingNumPrims[i]);
                BW.Write(BuildingNumRoofVerts[i]);
                BW.Write(BuildingNumRoofPrims[i]);
            }
            for (int j = 0; j < NumVB; j++)
            {
                if (BuildingNumVerts[j] > 0)
                {
                    for (int i = 0; i < BuildingVertCount[j]; i++)
                    {
                        WriteVPNT(BW, ref VertData[j][i]);
                    }
                    for (int i = 0; i < RoofVertCount[j]; i++)
                    {
                        WriteVPNT(BW, ref RoofVertData[j][i]);
                    }

                    for (int i = 0; i < BuildingIndexCount[j]; i++)
                    {
                        BW.Write(IndexData[j][i]);
                    }
                    for (int i = 0; i < RoofIndexCount[j]; i++)
                    {
                        BW.Write(RoofIndexData[j][i]);
                    }
                }
            }
            for (int i = 0; i < NumVB; i++)
            {
                foreach (Xna.Vector4 v in TreeList[i])
                {
                    Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 V = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(v);
                    BW.Write(V.PackedValue);
                }
            }
            for (int i = 0; i < NumVB; i++)
            {
                foreach (Xna.Vector4 v in LampPostList[i])
                {
                    Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4 V = new Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4(v);
                    BW.Write(V.PackedValue);
                }
            }
            BW.Close();
            S.Close();
        }

        /// <summary>
        /// Loads the level's building texture and its pixels for RoofLevelApprox, if the texture
        /// exists. Example: level name Levels/Dock.abc becomes Gfx/LevelsExtra/DockBuildings.xnb,
        /// which is checked on disk and then loaded through the content manager without the .xnb
        /// extension.
        /// </summary>
        private void LoadBuildingTex()
        {
            string FN = Game.GameMan.CurRaceInfo.LevelName();
            FN = FN.Remove(FN.Length - 4, 4);
            int place = FN.LastIndexOf('/');
            FN = "/" + FN.Remove(0, place + 1);

            string FName = "Gfx" + "/" + "LevelsExtra" + FN + "Buildings" + ".xnb";

            if (File.Exists(FName))
            {
                FName = FName.Remove(FName.Length - 4, 4);

                BuildingTex = GameFramework.GameFrame.content.Load<Texture2D>(FName);

                BuildingTexColorData = new Xna.Color[BuildingTex.Width * BuildingTex.Height];
                BuildingTex.GetData<Xna.Color>(BuildingTexColorData);
            }
        }

        /// <summary>
        /// Rough roof height at a point from the building texture's red channel: 12 +
        /// RoofHeightModifier * R / 3, so R 90 with modifier 1 gives 42. Without a building texture
        /// it falls back to FluidSim2's terrain height.
        /// </summary>
        public float RoofLevelApprox(Vector3 SrcPos)
        {
            if (BuildingTexColorData == null) LoadBuildingTex();
            if (BuildingTexColorData == null)
            {
                return Game.GameMan.FluidSim2.HtAtPt(ref SrcPos);
            }
            Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
            Microsoft.Xna.Framework.Vector2 vD = new Microsoft.Xna.Framework.Vector2(WorldDims.X, WorldDims.Y);

            int t2 = GetIndexOfPoint(new Vector2(SrcPos.X, SrcPos.Y), ref vD, BuildingTex.Width, BuildingTex.Height);
            Xna.Color C = BuildingTexColorData[t2];
            return 12.0f + (Game.GameMan.CurLevelInfo.RoofHeightModifier * C.R) / 3.0f;
        }

        /// <summary>
        /// Roof height for one building outline, using the same formula as RoofLevelApprox, with
        /// the outline's centroid returned in Centr. A pixel with alpha 255 is sought first at the
        /// centroid, then at each vertex, then at the quarter points of the bounding box diagonal.
        /// If only a partly transparent pixel is found, red is divided by alpha: R 60 at A 128
        /// becomes 119.
        /// </summary>
        private float RoofLevel(FarseerPhysics.Common.Vertices B, Microsoft.Xna.Framework.Graphics.Texture2D BuildingTex,
            ref Xna.Color[] colorData, out Vector2 Centr)
        {
            Microsoft.Xna.Framework.Vector2 vCentroid = Microsoft.Xna.Framework.Vector2.Zero;
            Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
            Microsoft.Xna.Framework.Vector2 vD = new Microsoft.Xna.Framework.Vector2(WorldDims.X, WorldDims.Y);

            float MinX = float.MaxValue;
            float MaxX = float.MinValue;
            float MinY = float.MaxValue;
            float MaxY = float.MinValue;
            for (int i = 0; i < B.Count; i++)
            {
                vCentroid += B[i];
                if (B[i].X < MinX) MinX = B[i].X;
                if (B[i].X > MaxX) MaxX = B[i].X;
                if (B[i].Y < MinY) MinY = B[i].Y;
                if (B[i].Y > MaxY) MaxY = B[i].Y;
            }
            vCentroid /= B.Count;

            int t = GetIndexOfPoint(vCentroid, ref vD, BuildingTex.Width, BuildingTex.Height);
            Xna.Color C = colorData[t];
            if (C.A != 255)
            {
                for (int i = 0; i < B.Count; i++)
                {
                    t = GetIndexOfPoint(B[i], ref vD, BuildingTex.Width, BuildingTex.Height);
                    C = colorData[t];
                    if (C.A == 255) break;
                }
                if (C.A != 255)
                {
                    // Ok must have concave
                    for (int i = 1; i < 4; i++)
                    {
                        Vector2 TryPoint = new Vector2((MaxX - MinX) * 0.25f * i + MinX, (MaxY - MinY) * 0.25f * i + MinY);
                        t = GetIndexOfPoint(TryPoint, ref vD, BuildingTex.Width, BuildingTex.Height);
                        C = colorData[t];
                        if (C.A == 255) break;
                    }
                }
                if (C.A != 255 && C.A > 0)
                {
                    C.R = (byte)(C.R * 255.0f / C.A);
                }
            }

            float HtRet = 12.0f + (Game.GameMan.CurLevelInfo.RoofHeightModifier * C.R) / 3.0f;
            Centr = vCentroid;
            return HtRet;
        }

        /// <summary>
        /// Linear tree scale from green: 0 gives 0.5, 85 gives 1.0 and 255 gives 2.0.
        /// </summary>
        float TreeScaleFromCol(int ColG)
        {
            return 0.5f + (((float)ColG) / 255.0f) * (2.0f - 0.5f);
        }

        /// <summary>
        /// Rebuilds the per-chunk tree and lamp post lists from the building texture. Each pixel
        /// with green above 10 becomes a tree scaled by its green, and each pixel with blue above
        /// 250 becomes a lamp post at scale 0.7; one pixel can be both. Pixel rows are flipped so
        /// row 0 is the world's top edge, and each instance stores the terrain height under it.
        /// </summary>
        private void GenerateTreeList(Xna.Color[] colorData, int Width, int Height)
        {
            for (int i = 0; i < NumVB; i++)
            {
                TreeList[i].Clear();
                LampPostList[i].Clear();
            }
            Xna.Vector2 WD = Game.GameMan.WorldDims;
            Microsoft.Xna.Framework.Vector3 WD3 = new Vector3(WD, 0);
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    if (colorData[y * Width + x].G > 10)
                    {
                        Xna.Vector3 TreeLoc = new Microsoft.Xna.Framework.Vector3((float)x / (float)(Width) * WD.X,
                            WD.Y - ((float)y / (float)Height) * WD.Y, 0.0f);
                        int iIndex = GetIndexForPoint(TreeLoc, ref WD3);
                        TreeList[iIndex].Add(new Microsoft.Xna.Framework.Vector4(TreeLoc.X, TreeLoc.Y, HtAtPt(ref TreeLoc), TreeScaleFromCol(colorData[y * Width + x].G)));
                    }
                    if (colorData[y * Width + x].B > 250)
                    {
                        Xna.Vector3 LampPost = new Microsoft.Xna.Framework.Vector3((float)x / (float)(Width) * WD.X,
                            WD.Y - ((float)y / (float)Height) * WD.Y, 0.0f);
                        int iIndex = GetIndexForPoint(LampPost, ref WD3);
                        LampPostList[iIndex].Add(new Microsoft.Xna.Framework.Vector4(LampPost.X, LampPost.Y, HtAtPt(ref LampPost), 0.7f));
                    }
                }
            }
        }

        public float MinBuildingArea = 50.0f;

        /// <summary>
        /// Sums cross products over a triangle fan from vertex 0, which gives twice the outline's
        /// signed area, and culls sums below MinBuildingArea. So outlines under 25 square units are
        /// dropped, as is any outline whose vertex order makes the sum negative. Example: a 10 x 10
        /// square in counter-clockwise order sums to 200 and stays; a 4 x 5 one sums to 40 and is
        /// dropped.
        /// </summary>
        private bool CullDueToSize(FarseerPhysics.Common.Vertices B)
        {
            int iMax = B.Count - 2;
            float Area = 0.0f;
            for (int i = 0; i < iMax; i++)
            {
                float v1x = (B[i + 1].X - B[0].X);
                float v1y = (B[i + 1].Y - B[0].Y);
                float v2x = (B[i + 2].X - B[0].X);
                float v2y = (B[i + 2].Y - B[0].Y);


                float crossPre = (v1x * v2y) - (v2x * v1y);

                Area += crossPre;
            }
            if (Area < MinBuildingArea)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds extruded building meshes per chunk. Counts are reset and the .BUI cache is tried
        /// first. Otherwise the building texture's outlines are traced and turned into walls from Z
        /// -8 up to a roof height per building, plus a flat roof triangulated as a fan. A first
        /// pass over the outlines sizes each chunk's arrays, and a second pass fills them using a
        /// running offset per chunk.
        /// </summary>
        void GenerateBuildings()
        {
            for (int i = 0; i < NumVB; i++)
            {
                BuildingNumPrims[i] = 0;
                BuildingNumRoofPrims[i] = 0;
            }

            // Services the audio engine between slow loading steps.
            GameManager.audioEngine.Update();
            if (LoadBuildingFile()) return;
            GameManager.audioEngine.Update();
            string FN = Game.GameMan.CurRaceInfo.LevelName();
            FN = FN.Remove(FN.Length - 4, 4);
            int place = FN.LastIndexOf('/');
            FN = "/" + FN.Remove(0, place + 1);

            string FName = "Gfx" + "/" + "LevelsExtra" + FN + "Buildings" + ".xnb";

            BuildingTex = null;
            if (File.Exists(FName))
            {
                FName = FName.Remove(FName.Length - 4, 4);

                BuildingTex = GameFramework.GameFrame.content.Load<Texture2D>(FName);
                Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();
                Microsoft.Xna.Framework.Vector2 vTL = Microsoft.Xna.Framework.Vector2.Zero;
                Microsoft.Xna.Framework.Vector2 vBR = new Microsoft.Xna.Framework.Vector2(WorldDims.X, WorldDims.Y);

                FarseerPhysics.Common.TerrainTester tTester = new FarseerPhysics.Common.TerrainTester(BuildingColtest);
                FarseerPhysics.Common.MSTerrain Terr = new FarseerPhysics.Common.MSTerrain(Game.GameMan.GameWorld, new FarseerPhysics.Collision.AABB(vTL, vBR));
                Terr.PointsPerUnit = 0.5f;
                Terr.CellSize = 64;
                Terr.SubCellSize = 4;
                Terr.Initialize();
                // Only outline polygons are taken from this trace; no physics bodies are made for
                // buildings.
                Terr.GeneratePhysBodies = false;

                Terr.ApplyTexture(BuildingTex, vTL, tTester);

                Xna.Color[] colorData = new Xna.Color[BuildingTex.Width * BuildingTex.Height];
                BuildingTex.GetData<Xna.Color>(colorData);

                // The tree and lamp lists are rebuilt from the same texture; this only happens
                // when the cache is not used.
                GenerateTreeList(colorData, BuildingTex.Width, BuildingTex.Height);

                int[] BuildingVertCount = new int[NumVB];
                int[] BuildingIndexCount = new int[NumVB];
                int[] RoofVertCount = new int[NumVB];
                int[] RoofIndexCount = new int[NumVB];
                for (int i = 0; i < NumVB; i++)
                {
                    BuildingVertCount[i] = 0;
                    BuildingIndexCount[i] = 0;
                    RoofVertCount[i] = 0;
                    RoofIndexCount[i] = 0;
                    BuildingBB[i].BB.Max = new Vector3(float.MinValue, float.MinValue, 60.0f); // May need raising if have towrs
                    BuildingBB[i].BB.Min = new Vector3(float.MaxValue, float.MaxValue, Game.GameMan.FluidHeight);
                }

                List<FarseerPhysics.Common.Vertices>[,] testMap = Terr._VertMap;
                List<FarseerPhysics.Common.Vertices> Xlist;
                for (int i = testMap.GetLowerBound(0); i <= testMap.GetUpperBound(0); i++)
                {
                    for (int j = testMap.GetLowerBound(1); j <= testMap.GetUpperBound(1); j++)
                    {
                        Xlist = testMap[i, j];

                        if (Xlist != null)
                        {

                            foreach (FarseerPhysics.Common.Vertices v in Xlist)
                            {
                                int ZIndex = GetIndexForVertList(v, ref WorldDims);
                                // For an outline of n vertices: 4n wall vertices, 6n wall indices,
                                // n roof vertices and 3(n - 1) roof indices. Culled outlines are
                                // counted too, so buffers can be larger than the data filled into
                                // them.
                                BuildingVertCount[ZIndex] += v.Count * 4;
                                BuildingIndexCount[ZIndex] += v.Count * 2 * 3;
                                RoofVertCount[ZIndex] += v.Count;
                                RoofIndexCount[ZIndex] += (v.Count - 1) * 3;
                            }
                        }
                    }
                }

                VertexPositionNormalTexture[][] VertData = new VertexPositionNormalTexture[NumVB][];
                VertexPositionNormalTexture[][] RoofVertData = new VertexPositionNormalTexture[NumVB][];
                ushort[][] IndexData = new ushort[NumVB][];
                ushort[][] RoofIndexData = new ushort[NumVB][];
                int[] curOfV = new int[NumVB], curOfR = new int[NumVB], curOfI = new int[NumVB], curOfRI = new int[NumVB];

                for (int i = 0; i < NumVB; i++)
                {
                    if (BuildingVertCount[i] <= 0)
                    {
                        BuildingVB[i] = null;
                        BuildingIB[i] = null;
                        RoofVB[i] = null;
                        RoofIB[i] = null;
                    }
                    else
                    {
                        BuildingVB[i] = new Microsoft.Xna.Framework.Graphics.VertexBuffer(
                            GameFramework.GameFrame.graphics.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration, BuildingVertCount[i],
                            BufferUsage.WriteOnly);
                        BuildingIB[i] = new Microsoft.Xna.Framework.Graphics.IndexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice,
                            IndexElementSize.SixteenBits, BuildingIndexCount[i], BufferUsage.WriteOnly);
                        RoofVB[i] = new Microsoft.Xna.Framework.Graphics.VertexBuffer(
                            GameFramework.GameFrame.graphics.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration, RoofVertCount[i],
                            BufferUsage.WriteOnly);
                        RoofIB[i] = new Microsoft.Xna.Framework.Graphics.IndexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice,
                            IndexElementSize.SixteenBits, RoofIndexCount[i], BufferUsage.WriteOnly);

                        VertData[i] = new VertexPositionNormalTexture[BuildingVertCount[i]];
                        IndexData[i] = new ushort[BuildingIndexCount[i]];
                        RoofVertData[i] = new VertexPositionNormalTexture[RoofVertCount[i]];
                        RoofIndexData[i] = new ushort[RoofIndexCount[i]];
                        curOfV[i] = 0;
                        curOfR[i] = 0;
                        curOfI[i] = 0;
                        curOfRI[i] = 0;


                    }
                }

                testMap = Terr._VertMap;

                for (int i = testMap.GetLowerBound(0); i <= testMap.GetUpperBound(0); i++)
                {
                    for (int j = testMap.GetLowerBound(1); j <= testMap.GetUpperBound(1); j++)
                    {
                        Xlist = testMap[i, j];

                        if (Xlist != null)
                        {
                            foreach (FarseerPhysics.Common.Vertices V in Xlist)
                            {
                                Vector2 pt;
                                if (CullDueToSize(V))
                                {
                                    continue;
                                }
                                float RoofHt = RoofLevel(V, BuildingTex, ref colorData, out pt);

                                // Walls run from Z -8 up to the roof height.
                                float fBottom = -8.0f;
                                int ZIndex = GetIndexForVertList(V, ref WorldDims);
                                float TCstart = 0.0f;
                                for (int k = 0; k < V.Count; k++)
                                {
                                    Vector3 First = new Microsoft.Xna.Framework.Vector3(V[k], 0.0f);
                                    First.Z = fBottom;
                                    // Four vertices per edge k: bottom and top at vertex k, then
                                    // bottom and top at the next vertex, wrapping to vertex 0 for
                                    // the last edge.
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4].Position = First;
                                    First.Z = RoofHt;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 1].Position = First;

                                    Vector3 Second;
                                    if (k < V.Count - 1)
                                    {
                                        Second = new Microsoft.Xna.Framework.Vector3(V[k + 1], 0.0f);
                                    }
                                    else
                                    {
                                        Second = new Microsoft.Xna.Framework.Vector3(V[0], 0.0f);
                                    }
                                    Second.Z = fBottom;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 2].Position = Second;
                                    Second.Z = RoofHt;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 3].Position = Second;
                                    Vector3 line1 = Second - First;

                                    Vector3 vNorm = new Microsoft.Xna.Framework.Vector3();


                                    // The normal is the edge's horizontal perpendicular that
                                    // points away from the outline's centroid. A negative Z in the
                                    // cross product of edge and centroid direction means the
                                    // centroid lies clockwise of the edge, so the
                                    // counter-clockwise perpendicular is taken.
                                    Vector3 offset = new Microsoft.Xna.Framework.Vector3(pt, 0.0f) - (First + line1 * 0.5f);
                                    offset.Z = 0.0f;

                                    FrameworkGameManager.SafeNormalize(ref line1);
                                    FrameworkGameManager.SafeNormalize(ref offset);
                                    Vector3 normTest;
                                    Vector3.Cross(ref line1, ref offset, out normTest);
                                    if (normTest.Z < 0.0f)
                                    {
                                        vNorm.X = -line1.Y;
                                        vNorm.Y = line1.X;
                                    }
                                    else
                                    {
                                        vNorm.X = line1.Y;
                                        vNorm.Y = -line1.X;
                                    }


                                    VertData[ZIndex][curOfV[ZIndex] + k * 4].Normal = vNorm;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 1].Normal = vNorm;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 2].Normal = vNorm;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 3].Normal = vNorm;


                                    // U is the length of the top vertex's position, which includes
                                    // the roof height, divided by 32; V is 0 at the bottom and 1
                                    // at the top.
                                    TCstart = First.Length() / 32.0f;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4].TextureCoordinate = new Microsoft.Xna.Framework.Vector2(TCstart, 0.0f);
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 1].TextureCoordinate = new Microsoft.Xna.Framework.Vector2(TCstart, 1.0f);

                                    Vector3 EdgeXY = Second - First;
                                    EdgeXY.Z = 0.0f;
                                    float Mag = EdgeXY.Length();
                                    TCstart += (Mag / 16.0f);
                                    TCstart = Second.Length() / 32.0f;
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 2].TextureCoordinate = new Microsoft.Xna.Framework.Vector2(TCstart, 0.0f);
                                    VertData[ZIndex][curOfV[ZIndex] + k * 4 + 3].TextureCoordinate = new Microsoft.Xna.Framework.Vector2(TCstart, 1.0f);
                                }
                                for (int k = 0; k < V.Count - 1; k++)
                                {
                                    // Each edge quad is triangles (0, 1, 2) and (1, 3, 2). The
                                    // closing edge gets the same pattern below, giving 2n
                                    // triangles in all.
                                    IndexData[ZIndex][curOfI[ZIndex] + k * 6] = (ushort)(curOfV[ZIndex] + k * 4);
                                    IndexData[ZIndex][curOfI[ZIndex] + k * 6 + 1] = (ushort)(curOfV[ZIndex] + 1 + k * 4);
                                    IndexData[ZIndex][curOfI[ZIndex] + k * 6 + 2] = (ushort)(curOfV[ZIndex] + 2 + k * 4);

                                    IndexData[ZIndex][curOfI[ZIndex] + k * 6 + 3] = (ushort)(curOfV[ZIndex] + 1 + k * 4);
                                    IndexData[ZIndex][curOfI[ZIndex] + k * 6 + 5] = (ushort)(curOfV[ZIndex] + 2 + k * 4);
                                    IndexData[ZIndex][curOfI[ZIndex] + k * 6 + 4] = (ushort)(curOfV[ZIndex] + 3 + k * 4);
                                }
                                int jj = (V.Count - 1) * 4;
                                int kk2 = curOfI[ZIndex] + (V.Count - 1) * 6;
                                IndexData[ZIndex][kk2 + 0] = (ushort)(curOfV[ZIndex] + jj);
                                IndexData[ZIndex][kk2 + 1] = (ushort)(curOfV[ZIndex] + 1 + jj);
                                IndexData[ZIndex][kk2 + 2] = (ushort)(curOfV[ZIndex] + 2 + jj);

                                IndexData[ZIndex][kk2 + 3] = (ushort)(curOfV[ZIndex] + 1 + jj);
                                IndexData[ZIndex][kk2 + 5] = (ushort)(curOfV[ZIndex] + 2 + jj);
                                IndexData[ZIndex][kk2 + 4] = (ushort)(curOfV[ZIndex] + 3 + jj);

                                // Offsets move past this outline. Indices are stored as ushort, so
                                // a chunk must stay under 65536 wall vertices for them to address
                                // correctly.
                                BuildingNumPrims[ZIndex] += V.Count * 2;
                                curOfV[ZIndex] += V.Count * 4;
                                curOfI[ZIndex] += V.Count * 2 * 3;

                                for (int k = 0; k < V.Count; k++)
                                {
                                    // Roof vertex k copies the top wall vertex at vertex k, then
                                    // gets planar UV of XY / 16 and an upward normal.
                                    RoofVertData[ZIndex][curOfR[ZIndex] + k] = VertData[ZIndex][curOfV[ZIndex] - V.Count * 4 + k * 4 + 1];
                                    RoofVertData[ZIndex][curOfR[ZIndex] + k].TextureCoordinate.X = RoofVertData[ZIndex][curOfR[ZIndex] + k].Position.X / 16.0f;
                                    RoofVertData[ZIndex][curOfR[ZIndex] + k].TextureCoordinate.Y = RoofVertData[ZIndex][curOfR[ZIndex] + k].Position.Y / 16.0f;
                                    RoofVertData[ZIndex][curOfR[ZIndex] + k].Normal = new Microsoft.Xna.Framework.Vector3(0, 0, 1);
                                    if (k < V.Count - 2)
                                    {
                                        // Fan triangles (0, k + 2, k + 1) from the outline's first
                                        // roof vertex.
                                        RoofIndexData[ZIndex][curOfRI[ZIndex] + k * 3] = (ushort)(curOfR[ZIndex]);
                                        RoofIndexData[ZIndex][curOfRI[ZIndex] + k * 3 + 2] = (ushort)(curOfR[ZIndex] + k + 1);
                                        RoofIndexData[ZIndex][curOfRI[ZIndex] + k * 3 + 1] = (ushort)(curOfR[ZIndex] + k + 2);
                                    }
                                    VertexPositionNormalTexture v2 = RoofVertData[ZIndex][curOfR[ZIndex] + k];
                                    // Roof vertices widen the chunk's XY bounds, as in
                                    // LoadBuildingFile.
                                    if (v2.Position.X > BuildingBB[ZIndex].BB.Max.X)
                                    {
                                        BuildingBB[ZIndex].BB.Max.X = v2.Position.X;
                                    }
                                    if (v2.Position.X < BuildingBB[ZIndex].BB.Min.X)
                                    {
                                        BuildingBB[ZIndex].BB.Min.X = v2.Position.X;
                                    }
                                    if (v2.Position.Y > BuildingBB[ZIndex].BB.Max.Y)
                                    {
                                        BuildingBB[ZIndex].BB.Max.Y = v2.Position.Y;
                                    }
                                    if (v2.Position.Y < BuildingBB[ZIndex].BB.Min.Y)
                                    {
                                        BuildingBB[ZIndex].BB.Min.Y = v2.Position.Y;
                                    }
                                }
                                curOfR[ZIndex] += V.Count;
                                curOfRI[ZIndex] += (V.Count - 1) * 3;
                                BuildingNumRoofPrims[ZIndex] += (V.Count - 1);
                            }
                        }
                    }
                }
                // The filled counts become the draw counts, and buffers are uploaded for chunks
                // that received vertices.
                for (int i = 0; i < NumVB; i++)
                {
                    BuildingNumVerts[i] = curOfV[i];
                    if (BuildingNumVerts[i] > 0)
                        BuildingNumRoofVerts[i] = curOfR[i];
                }

                for (int i = 0; i < NumVB; i++)
                {
                    BuildingNumVerts[i] = curOfV[i];
                    if (BuildingNumVerts[i] > 0)
                    {
                        BuildingVB[i].SetData<VertexPositionNormalTexture>(VertData[i]);
                        BuildingIB[i].SetData<ushort>(IndexData[i]);
                        RoofVB[i].SetData<VertexPositionNormalTexture>(RoofVertData[i]);
                        RoofIB[i].SetData<ushort>(RoofIndexData[i]);
                    }
                }
            }
        }

        /// <summary>
        /// True when a terrain cell holds exactly one body whose first fixture is a four-vertex
        /// polygon spanning at least 2 * TerrSize - 0.5 in both X and Y; with cell size 16 that is
        /// 31.5. GenerateHtSpheres uses this to test a cell's neighbours.
        /// </summary>
        bool ListToDelete(List<FarseerPhysics.Dynamics.Body> Bodylist, float TerrSize)
        {
            if (Bodylist == null) return false;
            if (Bodylist.Count != 1) return false;

            FarseerPhysics.Dynamics.Body body = Bodylist[0];

            if (body.FixtureList[0].Shape.ShapeType != FarseerPhysics.Collision.Shapes.ShapeType.Polygon)
            {
                return false;
            }

            FarseerPhysics.Collision.Shapes.PolygonShape poly = (FarseerPhysics.Collision.Shapes.PolygonShape)body.FixtureList[0].Shape;
            if (poly.Vertices.Count != 4)
            {
                return false;
            }
            Microsoft.Xna.Framework.Vector2 min = poly.Vertices[0];
            Microsoft.Xna.Framework.Vector2 max = poly.Vertices[0];

            for (int i = 1; i < 4; i++)
            {
                if (poly.Vertices[i].X < min.X) min.X = poly.Vertices[i].X;
                if (poly.Vertices[i].X > max.X) max.X = poly.Vertices[i].X;
                if (poly.Vertices[i].Y < min.Y) min.Y = poly.Vertices[i].Y;
                if (poly.Vertices[i].Y > max.Y) max.Y = poly.Vertices[i].Y;
            }
            if (max.X - min.X < (2.0f * TerrSize) - 0.5f) return false;
            if (max.Y - min.Y < (2.0f * TerrSize) - 0.5f) return false;

            return true;
        }

        /// <summary>
        /// The same test for bodies in the vorton physics world.
        /// </summary>
        bool ListToDelete(List<FarseerVortonPhysics.Dynamics.Body> Bodylist, float TerrSize)
        {
            if (Bodylist == null) return false;
            if (Bodylist.Count != 1) return false;

            FarseerVortonPhysics.Dynamics.Body body = Bodylist[0];

            if (body.FixtureList[0].Shape.ShapeType != FarseerVortonPhysics.Collision.Shapes.ShapeType.Polygon)
            {
                return false;
            }

            FarseerVortonPhysics.Collision.Shapes.PolygonShape poly = (FarseerVortonPhysics.Collision.Shapes.PolygonShape)body.FixtureList[0].Shape;
            if (poly.Vertices.Count != 4)
            {
                return false;
            }
            Microsoft.Xna.Framework.Vector2 min = poly.Vertices[0];
            Microsoft.Xna.Framework.Vector2 max = poly.Vertices[0];

            for (int i = 1; i < 4; i++)
            {
                if (poly.Vertices[i].X < min.X) min.X = poly.Vertices[i].X;
                if (poly.Vertices[i].X > max.X) max.X = poly.Vertices[i].X;
                if (poly.Vertices[i].Y < min.Y) min.Y = poly.Vertices[i].Y;
                if (poly.Vertices[i].Y > max.Y) max.Y = poly.Vertices[i].Y;
            }
            if (max.X - min.X < (2.0f * TerrSize) - 0.5f) return false;
            if (max.Y - min.Y < (2.0f * TerrSize) - 0.5f) return false;

            return true;
        }

        void SaveWorldPhysics(FarseerPhysics.Common.MSTerrain Terr)
        {
        }

        /// <summary>
        /// Loads terrain collision polygons from the level's .WPF file: version, polygon count,
        /// then each polygon's vertex count and X, Y float pairs. Each polygon becomes a density-1
        /// body in both the game world (collision category Cat5) and the vorton world. Returns
        /// false when the file is missing or its version differs.
        /// </summary>
        bool LoadWorldPhysics()
        {
            string FN = Game.GameMan.CurRaceInfo.LevelName();
            FN = FN.Remove(FN.Length - 4, 4);
            FN += ".WPF";
            if (!File.Exists(FN)) return false;
            System.IO.Stream S = File.OpenRead(FN);

            byte[] B = new byte[S.Length];
            S.Read(B, 0, B.Length);
            S.Close();

            MemoryStream Ms = new MemoryStream(B, false);
            BinaryReader BR = new BinaryReader(Ms);

            int version;
            version = BR.ReadInt32();
            if (version != BUILDING_FILE_VERSION)
            {
                BR.Close();
                return false;
            }

            int IMax = BR.ReadInt32();
            for (int i = 0; i < IMax; i++)
            {
                int JMax = BR.ReadInt32();
                List<Microsoft.Xna.Framework.Vector2> vertList = new List<Xna.Vector2>(JMax);
                for (int j = 0; j < JMax; j++)
                {
                    Microsoft.Xna.Framework.Vector2 v = new Microsoft.Xna.Framework.Vector2();
                    v.X = BR.ReadSingle();
                    v.Y = BR.ReadSingle();
                    vertList.Add(v);
                }
                FarseerVortonPhysics.Common.Vertices V = new FarseerVortonPhysics.Common.Vertices(vertList);
                FarseerPhysics.Common.Vertices V2 = new FarseerPhysics.Common.Vertices(vertList);

                Body B2 = FarseerPhysics.Factories.BodyFactory.CreatePolygon(Game.GameMan.GameWorld, V2, 1.0f);

                B2.CollisionCategories = FarseerPhysics.Dynamics.Category.Cat5; //Rough terrain
                FarseerVortonPhysics.Factories.BodyFactory.CreatePolygon(Game.GameMan.VortonWorld, V, 1.0f);
            }
            BR.Close();
            return true;
        }

        /// <summary>
        /// Creates GPU instance buffers from the tree and lamp lists and from the bridge section
        /// matrices. Chunks with empty lists get no buffer, and RenderTrees skips those chunks. For
        /// each bridge, two buffers are appended in order: the two end-piece matrices, then one
        /// matrix per section, using the same placement as the non-instanced path of RenderBridges.
        /// </summary>
        void GenerateInstanceVBs()
        {
            for (int i = 0; i < TreeList.Length; i++)
            {
                if (TreeList[i].Count > 0)
                {
                    TreeInstancesVB[i] = new VertexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice, instanceVertexDeclaration, TreeList[i].Count, BufferUsage.WriteOnly);
                    TreeInstancesVB[i].SetData<Xna.Vector4>(TreeList[i].ToArray());
                }
            }
            for (int i = 0; i < LampPostList.Length; i++)
            {
                if (LampPostList[i].Count > 0)
                {
                    LampPostInstancesVB[i] = new VertexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice, instanceVertexDeclaration, LampPostList[i].Count, BufferUsage.WriteOnly);
                    LampPostInstancesVB[i].SetData<Xna.Vector4>(LampPostList[i].ToArray());
                }
            }

            int TexSet = Game.GameMan.CurLevelInfo.TextureSet % g_BridgeScale.Length;

            Matrix[] TransformData = new Xna.Matrix[2];
            Microsoft.Xna.Framework.Matrix[] TransformData2;
            Microsoft.Xna.Framework.Matrix MatScale = Microsoft.Xna.Framework.Matrix.CreateScale(g_BridgeScale[TexSet] * Game.GameMan.CurLevelInfo.BridgeScale);

            BridgeInstancesVB = new List<VertexBuffer>();
            BridgeNumSections = new List<int>(Game.GameMan.CurLevelInfo.Bridgepoints.Count);

            for (int Y = 0; Y < Game.GameMan.CurLevelInfo.Bridgepoints.Count; Y++)
            {
                BridgePoint rBrid = Game.GameMan.CurLevelInfo.Bridgepoints[Y];
                Vector3 vUp = rBrid.End - rBrid.Begin;
                float len = vUp.Length();
                int iLoop = (int)(1.0f + len / (g_BridgeTrans[TexSet] * Game.GameMan.CurLevelInfo.BridgeScale));
                BridgeNumSections.Add(iLoop);
                TransformData2 = new Microsoft.Xna.Framework.Matrix[iLoop];
                BridgeInstancesVB.Add(new VertexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice, instanceMatrixVertexDeclaration, 2, BufferUsage.WriteOnly));
                BridgeInstancesVB.Add(new VertexBuffer(GameFramework.GameFrame.graphics.GraphicsDevice, instanceMatrixVertexDeclaration, iLoop, BufferUsage.WriteOnly));

                FrameworkGameManager.SafeNormalize(ref vUp);
                float FAngle = (float)Math.Atan2(vUp.Y, vUp.X);

                Microsoft.Xna.Framework.Matrix MatRot = Microsoft.Xna.Framework.Matrix.CreateRotationZ(FAngle);

                Microsoft.Xna.Framework.Matrix Total;
                Microsoft.Xna.Framework.Matrix.Multiply(ref MatScale, ref MatRot, out Total);
                Total.Translation = rBrid.Begin;
                TransformData[0] = Total;

                for (int i = 0; i < iLoop; i++)
                {
                    Total.Translation += (g_BridgeTrans[TexSet] * vUp * Game.GameMan.CurLevelInfo.BridgeScale);
                    TransformData2[i] = Total;
                }
                Total.Translation += (g_BridgeTrans[TexSet] * vUp);

                Microsoft.Xna.Framework.Matrix MatRot2 = Microsoft.Xna.Framework.Matrix.CreateRotationZ(MathHelper.Pi);
                Microsoft.Xna.Framework.Matrix Total2;
                // Far end piece: a half turn in its own frame, applied after the last section's
                // placement has been advanced once more.
                Microsoft.Xna.Framework.Matrix.Multiply(ref MatRot2, ref Total, out Total2);
                TransformData[1] = Total2;

                BridgeInstancesVB[BridgeInstancesVB.Count - 2].SetData(TransformData);
                BridgeInstancesVB[BridgeInstancesVB.Count - 1].SetData(TransformData2);
            }
        }

        /// <summary>
        /// One Vector4 per instance (X, Y, height, scale), passed as BLENDWEIGHT0.
        /// </summary>
        static VertexDeclaration instanceVertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0)
        );

        /// <summary>
        /// One Matrix per instance, as four consecutive Vector4 rows at 16-byte steps in
        /// BLENDWEIGHT0 to BLENDWEIGHT3, 64 bytes in all.
        /// </summary>
        static VertexDeclaration instanceMatrixVertexDeclaration = new VertexDeclaration
        ( // A constructed matrix
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
            new VertexElement(sizeof(float) * 4, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
            new VertexElement(sizeof(float) * 8, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
            new VertexElement(sizeof(float) * 12, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3)
        );


        /// <summary>
        /// Selects the instanced bridge path, which needs GenerateInstanceVBs to have built
        /// BridgeInstancesVB for the current bridges.
        /// </summary>
        bool RenderBridgesInstanced = true;

        /// <summary>
        /// Builds the level geometry in order: buildings (which also fill the tree and lamp lists),
        /// then instance buffers from those lists, then terrain physics. Physics comes from the
        /// .WPF file when it exists. Otherwise the height map is traced twice, once into the game
        /// world and once into the vorton world, and large flat interior cells are removed from
        /// each.
        /// </summary>
        void GenerateHtSpheres()
        {
            Microsoft.Xna.Framework.Vector3 WorldDims = Game.GameMan.mHeightMapObj.GetWorldDims();

            GenerateBuildings();
            GenerateInstanceVBs();

            GameManager.audioEngine.Update();
            if (LoadWorldPhysics())
            {
                // Bodies added from the file are committed to both worlds before returning.
                Game.GameMan.GameWorld.ProcessChanges();
                Game.GameMan.VortonWorld.ProcessChanges();
                return;
            }

            Microsoft.Xna.Framework.Vector2 vTL = Microsoft.Xna.Framework.Vector2.Zero;
            Microsoft.Xna.Framework.Vector2 vBR = new Microsoft.Xna.Framework.Vector2(WorldDims.X, WorldDims.Y);

            FarseerPhysics.Common.TerrainTester tTester = new FarseerPhysics.Common.TerrainTester(TerrColtest);
            FarseerPhysics.Common.MSTerrain Terr = new FarseerPhysics.Common.MSTerrain(Game.GameMan.GameWorld, new FarseerPhysics.Collision.AABB(vTL, vBR));
            Terr.PointsPerUnit = 0.5f;
            Terr.CellSize = 16;
            Terr.SubCellSize = 4;

            Terr.Initialize();

            Terr.ApplyTexture(Game.GameMan.mHeightMapObj.mHeightMap, vTL, tTester);
            List<Body> ToRemove = new List<Body>();

            for (int i = 0; i <= Terr._bodyMap.GetUpperBound(0); i++)
            {
                for (int j = 0; j <= Terr._bodyMap.GetUpperBound(1); j++)
                {
                    List<Body> Bodylist = Terr._bodyMap[i, j];
                    if (Bodylist != null)
                    {
                        foreach (Body B in Bodylist)
                        {
                            // Every traced body is tagged Cat5 before any removal.
                            B.CollisionCategories = Category.Cat5; //Rough terrain
                        }

                        // A cell is removed only if it holds one body and every neighbour that is
                        // checked passes ListToDelete. The lower neighbours are checked when the
                        // index is above 0. The upper ones are checked only while i or j is below
                        // the last index minus 1, so cells in the last two rows or columns skip
                        // that side.
                        if (Bodylist.Count == 1)
                        {
                            //Need to only delete if all around are flat areas as well....
                            bool OkToDelete = true;
                            if (i > 0)
                            {
                                if (!ListToDelete(Terr._bodyMap[i - 1, j], Terr.CellSize)) OkToDelete = false;
                            }
                            if (i < (Terr._bodyMap.GetUpperBound(0) - 1))
                            {
                                if (!ListToDelete(Terr._bodyMap[i + 1, j], Terr.CellSize)) OkToDelete = false;
                            }
                            if (j > 0)
                            {
                                if (!ListToDelete(Terr._bodyMap[i, j - 1], Terr.CellSize)) OkToDelete = false;
                            }
                            if (j < (Terr._bodyMap.GetUpperBound(1) - 1))
                            {
                                if (!ListToDelete(Terr._bodyMap[i, j + 1], Terr.CellSize)) OkToDelete = false;
                            }
                            if (OkToDelete)
                            {
                                // Removal waits until the scan ends, so later neighbour tests
                                // still see the original bodies. The cell's outline is also
                                // cleared from _VertMap.
                                ToRemove.Add(Bodylist[0]);
                                Terr._VertMap[i, j] = null;
                            }
                        }
                    }
                }
            }

            foreach (Body B in ToRemove)
            {
                Game.GameMan.GameWorld.RemoveBody(B);
            }

            SaveWorldPhysics(Terr);
            {
                Microsoft.Xna.Framework.Vector2 vTL2 = Microsoft.Xna.Framework.Vector2.Zero;
                Microsoft.Xna.Framework.Vector2 vBR2 = new Microsoft.Xna.Framework.Vector2(WorldDims.X, WorldDims.Y);

                // The vorton world gets its own trace with the same settings. Its bodies are not
                // given a category, and its _VertMap is left unchanged.
                FarseerVortonPhysics.Common.MSTerrain Terr2 = new FarseerVortonPhysics.Common.MSTerrain(Game.GameMan.VortonWorld, new FarseerVortonPhysics.Collision.AABB(vTL2, vBR2));
                Terr2.PointsPerUnit = 0.5f;
                Terr2.CellSize = 16;
                Terr2.SubCellSize = 4;

                Terr2.Initialize();

                //color the terrain
                FarseerVortonPhysics.Common.TerrainTester tTester2 = new FarseerVortonPhysics.Common.TerrainTester(TerrColtest);

                Terr2.ApplyTexture(Game.GameMan.mHeightMapObj.mHeightMap, vTL2, tTester2);
                List<FarseerVortonPhysics.Dynamics.Body> ToRemove2 = new List<FarseerVortonPhysics.Dynamics.Body>();

                for (int i = 0; i <= Terr2._bodyMap.GetUpperBound(0); i++)
                {
                    for (int j = 0; j <= Terr2._bodyMap.GetUpperBound(1); j++)
                    {
                        List<FarseerVortonPhysics.Dynamics.Body> Bodylist = Terr2._bodyMap[i, j];
                        if (Bodylist != null)
                        {
                            if (Bodylist.Count == 1)
                            {
                                //Need to only delete if all around are flat areas as well....
                                bool OkToDelete = true;
                                if (i > 0)
                                {
                                    if (!ListToDelete(Terr2._bodyMap[i - 1, j], Terr2.CellSize)) OkToDelete = false;
                                }
                                if (i < (Terr2._bodyMap.GetUpperBound(0) - 1))
                                {
                                    if (!ListToDelete(Terr2._bodyMap[i + 1, j], Terr2.CellSize)) OkToDelete = false;
                                }
                                if (j > 0)
                                {
                                    if (!ListToDelete(Terr2._bodyMap[i, j - 1], Terr2.CellSize)) OkToDelete = false;
                                }
                                if (j < (Terr2._bodyMap.GetUpperBound(1) - 1))
                                {
                                    if (!ListToDelete(Terr2._bodyMap[i, j + 1], Terr2.CellSize)) OkToDelete = false;
                                }
                                if (OkToDelete)
                                {
                                    ToRemove2.Add(Bodylist[0]);
                                }
                            }
                        }
                    }
                }
                foreach (FarseerVortonPhysics.Dynamics.Body B in ToRemove2)
                {
                    Game.GameMan.VortonWorld.RemoveBody(B);
                }
            }
        }

        /// <summary>
        /// Marks the simulation active, which enables UpdateRenderStructs.
        /// </summary>
        private void Init()
        {
            Active = true;
        }
    }
}
