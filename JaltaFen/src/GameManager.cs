/*
 * Runs a racing session on top of the framework's game manager base: it loads ship and level
 * content, builds a level from XML and a height map, spawns human and AI racers, steps the physics
 * world, ranks racers, and renders the scene with cascaded shadows and an edge-detect pass. Init
 * and LoadContent run once. StartNewGame runs on SecondLoadingThread, builds a race and raises
 * SecondLoadingCompletedFlag, which UpdateRenderStructs turns into Active. While Active, Update
 * drives the countdown, input, physics, positions and audio, and Render sends the depth, shadow
 * and main-light passes through CallRenders for either a full-screen view or two split views.
 * EndGame tears the world down and builds a fresh loading thread for the next race.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using GameFramework;
using FarseerPhysics.Common;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FarseerPhysics.DebugViews;
using JaltaFen.RENNERIXFluidSim;

namespace JaltaFen
{
    public class GameManager : FrameworkGameManager
    {
        /// <summary>
        /// A collectible item with its own position, velocity, animation frame and lifetime.
        /// UpdatePickups moves and ages spawned pickups, switches one to ePickedUp when a player
        /// takes it, and removes a pickup once its picked-up animation runs out or it has timed
        /// out.
        /// </summary>
        public class Pickup
        {
            public enum PickupState
            {
                eSpawned,
                ePickedUp,
                eTimedOut,
            }

            /// <summary>
            /// eNumPickupTypes is a count rather than a real pickup kind; it sizes the PickupTex
            /// array, so any new type has to be added above it.
            /// </summary>
            public enum Pickuptype
            {
                eMegaFire,
                eSpeedUp,
                eFlameThrower,
                eScoreBonus,
                eMegaScoreBonus,
                eNumPickupTypes,
            }

            public PickupState State;

            public Pickuptype Type;
            public Texture2D Tex;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Frame;
            public Color Col = Color.White;

            /// <summary>
            /// Seconds a spawned pickup lives. UpdatePickups subtracts ElapsedGameTime each frame,
            /// and once the value goes below zero the state becomes eTimedOut and the pickup is
            /// removed on the next pass.
            /// </summary>
            public float PickupTime = 30.0f;

            /// <summary>
            /// Animation frames per second, shared by all pickups. At 30 and a 0.033 s frame, Frame
            /// advances about one step per update.
            /// </summary>
            public static float AnimSpeed = 30.0f;
            /// <summary>
            /// Length of the frame loop. A spawned pickup's Frame wraps by subtracting 12 once it
            /// passes 12. A picked-up pickup is removed as soon as its Frame reaches 12.
            /// </summary>
            public static float NumPickedUpFrames = 12;
        }

        /// <summary>
        /// Input state for one slot. UpdateControllers copies PadState into LastPadState before
        /// refreshing PadState, so a button that is set in PadState but clear in LastPadState is a
        /// fresh press. Update relies on this for the menu and select buttons. Slot 0 is the
        /// keyboard and slots 1 to 4 are pads.
        /// </summary>
        public class ControllerInfo
        {
            public Input PadState = new Input();
            public Input LastPadState = new Input();

            public float RumbleValue = 0.0f;
            public float RumbleLo = 0.0f;

            public String PlayerTag;
            public String SignedInName;
            public Texture2D GamerPicTex;
        }

        /// <summary>
        /// A text pop-up drawn by RenderScoreFloaters. Timer starts at MaxTimer, is reduced by
        /// UpdateScoreFloaters, and the floater is culled once Timer goes below zero. Index -1
        /// gives a grey-white colour; any other value indexes PadColour. A non-null Message is
        /// drawn in place of Score.
        /// </summary>
        public class ScoreFloater
        {
            public Vector2 Pos;
            public int Score;
            public float Timer;
            public int Index;
            public String Message;
            public Color Col = Color.White;
            public float Scale = 1.0f;

            public static float MaxTimer = 1.0f;
        }

        // Sorts players by race state, finish time, lap, checkpoint and distance to the lap end.
        public class PlayerPositionComparer_NoFinPos : IComparer<Player>
        {
            /// <summary>
            /// Returns -1 when Team1 ranks ahead of Team2. The checks run in this order: burnt-out
            /// players go behind everyone else, finished (PostGame) players go ahead, two finished
            /// players are compared by final time, and all others by higher LapNumber, then higher
            /// CurCheckPoint, then smaller DistToLapEnd. AssessPlayerPositions uses this comparer
            /// online, where FinalRacePosition is still being worked out.
            /// </summary>
            public int Compare(Player Team1, Player Team2)
            {
                // When exactly one argument is null the result is 0; when both are null none of
                // the branches match and the result stays 1.
                int RetVal = 1;
                if (Team1 != null && Team2 == null)
                {
                    RetVal = 0;
                }
                else if (Team1 == null && Team2 != null)
                {
                    RetVal = 0;
                }
                else if (Team1 != null && Team2 != null)
                {
                    // Burnt out players go to the back.
                    if (Team1.PlayerRaceState == eGameState.BurntOut && Team2.PlayerRaceState != eGameState.BurntOut)
                    {
                        return 1;
                    }
                    if (Team1.PlayerRaceState != eGameState.BurntOut && Team2.PlayerRaceState == eGameState.BurntOut)
                    {
                        return -1;
                    }

                    // Finished players go to the front.
                    if (Team1.PlayerRaceState == eGameState.PostGame && Team2.PlayerRaceState != eGameState.PostGame)
                    {
                        return -1;
                    }
                    if (Team1.PlayerRaceState != eGameState.PostGame && Team2.PlayerRaceState == eGameState.PostGame)
                    {
                        return 1;
                    }

                    // Both finished, compare the final times.
                    if (Team1.PlayerRaceState == eGameState.PostGame && Team2.PlayerRaceState == eGameState.PostGame)
                    {
                        // The final time is read per race type. For a lap race with NumLaps 3 it
                        // is LapTimes[2]; a sprint uses LapTimes[0] instead. The lower time ranks
                        // first, and equal times return 1.
                        TimeSpan Time1 = Team1.LapTimes[Game.GameMan.CurLevelInfo.NumLaps - 1];
                        if (Game.GameMan.GameType == eGameType.eSprint)
                        {
                            Time1 = Team1.LapTimes[0];
                        }

                        TimeSpan Time2 = Team2.LapTimes[Game.GameMan.CurLevelInfo.NumLaps - 1];
                        if (Game.GameMan.GameType == eGameType.eSprint)
                        {
                            Time2 = Team2.LapTimes[0];
                        }

                        if (Time1 < Time2)
                        {
                            return -1;
                        }
                        return 1;
                    }

                    // Racers still going are ranked by lap, then checkpoint, then distance.
                    // Example: both on lap 2 at checkpoint 4, with DistToLapEnd of 30 and 80, so
                    // the player at 30 ranks ahead.
                    if (Team1.LapNumber > Team2.LapNumber)
                    {
                        return -1;
                    }
                    if (Team1.LapNumber < Team2.LapNumber)
                    {
                        return 1;
                    }
                    if (Team1.CurCheckPoint > Team2.CurCheckPoint)
                    {
                        return -1;
                    }
                    if (Team1.CurCheckPoint < Team2.CurCheckPoint)
                    {
                        return 1;
                    }
                    if (Team1.DistToLapEnd < Team2.DistToLapEnd)
                    {
                        return -1;
                    }
                    return 1;
                }
                return RetVal;
            }
        }

        // Sorts players by final race position, lap, checkpoint and distance to the lap end.
        public class PlayerPositionComparer : IComparer<Player>
        {
            /// <summary>
            /// Offline ordering. A lower FinalRacePosition ranks first; when those are equal, lap,
            /// checkpoint and DistToLapEnd decide, as in the comparer above. Race state is never
            /// consulted here, so finish order has to be stored in FinalRacePosition beforehand.
            /// </summary>
            public int Compare(Player Team1, Player Team2)
            {
                int RetVal = 1;
                if (Team1 != null && Team2 == null)
                {
                    RetVal = 0;
                }
                else if (Team1 == null && Team2 != null)
                {
                    RetVal = 0;
                }
                else if (Team1 != null && Team2 != null)
                {
                    if (Team1.FinalRacePosition < Team2.FinalRacePosition)
                    {
                        return -1;
                    }
                    if (Team1.FinalRacePosition > Team2.FinalRacePosition)
                    {
                        return 1;
                    }
                    if (Team1.LapNumber > Team2.LapNumber)
                    {
                        return -1;
                    }
                    if (Team1.LapNumber < Team2.LapNumber)
                    {
                        return 1;
                    }
                    if (Team1.CurCheckPoint > Team2.CurCheckPoint)
                    {
                        return -1;
                    }
                    if (Team1.CurCheckPoint < Team2.CurCheckPoint)
                    {
                        return 1;
                    }
                    if (Team1.DistToLapEnd < Team2.DistToLapEnd)
                    {
                        return -1;
                    }
                    return 1;
                }
                return RetVal;
            }
        }

        /// <summary>
        /// The value indexes shadowOcclusionTechniques. RenderShadowOcclusion adds 4 when NumSplits
        /// is 1, so PCF3x3 (1) picks entry 5, the one-split variant.
        /// </summary>
        public enum ShadowFilteringType
        {
            PCF2x2 = 0,
            PCF3x3 = 1,
            PCF5x5 = 2,
            PCF7x7 = 3,
            PCF2x2_ONESPLIT = 4,
            PCF3x3_ONESPLIT = 5,
            PCF5x5_ONESPLIT = 6,
            PCF7x7_ONESPLIT = 7,
        }

        public enum eAITex
        {
            eWalkTex = 0,
            eHitTex = 1,
            eFallBackTex = 2,
            eFallDownTex = 3,
            eSpawnTex = 4,
            eFryTex = 5,
            eNumAITex = 6,
        }

        /// <summary>
        /// Used for the whole race (GameState) and for each player (PlayerRaceState). PostGame
        /// marks a finished racer, and BurntOut is sorted behind everyone by the network comparer.
        /// </summary>
        public enum eGameState
        {
            WaitingForStart,
            InProgress,
            PostGame,
            BurntOut,
        }

        /// <summary>
        /// The pass id handed to CallRenders and each player's Render. eDepth fills DepthTexture,
        /// eGenerateShadowMap fills the shadow map tiles, eMainLight draws the lit scene, and
        /// eDistort draws into DistortionMap.
        /// </summary>
        public enum eRenderPass
        {
            eDepth,
            eShadowRender,
            eMainLight,
            eGenerateShadowMap,
            eDistort,
            eNumRenderPasses,
        }

        public enum eViewType
        {
            eSplitScreenVertical,
            eSplitScreenHorizontal,
            eFullScreen,
        }

        /// <summary>
        /// StartNewGame sets this to vertical split when more than one local human races offline,
        /// and to full screen otherwise. IsSplitScreen also needs RenderWaitTime below 2 before the
        /// split takes effect.
        /// </summary>
        public eViewType ViewType = eViewType.eFullScreen;

        public const float PhysicsFactor = 1;
        /// <summary>
        /// Cap on racers per race. StartNewGame fills AI slots up to the smaller of the level's
        /// NumPlayersInRace and this value.
        /// </summary>
        public const int  MAX_PLAYERS = 16;
        /// <summary>
        /// Width and height of ShadowMap in texels. With three cascades, or in split screen, the
        /// map is divided into 512 by 512 tiles.
        /// </summary>
        public const int ShadowMapSize = 1024;
        /// <summary>
        /// Three light cameras are always computed, even when fewer are drawn. The split depth
        /// arrays are read at indices i + 1 and up to 4, so they need five entries.
        /// </summary>
        public const int MaxNumSplits = 3;

        /// <summary>
        /// A value of 1 means no fade is running. Any value below 1 makes DoTestMusicFade keep
        /// lowering it; when it goes below 0, the cues swap and the value resets to 1.
        /// </summary>
        public float MusicFadeLevel = 1.0f;

        /// <summary>
        /// Five slots: index 0 is the keyboard and 1 to 4 are pads in the order of
        /// GameFrame.CurrentPadState. Init fills every slot, and UpdateControllers writes pad i - 1
        /// into slot i, so at most four pad states fit.
        /// </summary>
        public ControllerInfo[] Controllers = new ControllerInfo[5];

        public PostProcess PostProcessManager = new PostProcess();
        public PlaceableObjectManager ObjectManager = new PlaceableObjectManager();
        public Sky Sky = new Sky();

        public enum eGameType
        {
            eLaps,
            eSprint,
            eNumGameTypes,
        }
        public eGameType GameType = eGameType.eSprint;

        // Run the physics step on a thread pool thread.
        bool RunPhysicsThreaded = true;
        /// <summary>
        /// Update sets this false before a step; PhysicsUpdateProc, or the inline path, sets it
        /// true once GameWorld.Step returns. It is volatile because a thread-pool thread writes it
        /// while the main thread spins on it.
        /// </summary>
        public static volatile bool PhysicsUpdateCompleted = true;

        public Texture2D[] ShieldTex = new Texture2D[3];

        public GameManager.eGameState GameState = GameManager.eGameState.WaitingForStart;
        /// <summary>
        /// Started when the countdown reaches zero, stopped while the game is paused, and reset in
        /// RestartRace. It measures race time rather than frame time.
        /// </summary>
        public Stopwatch RaceTimer = new Stopwatch();
        /// <summary>
        /// Restarted at the top of every Update, so its elapsed milliseconds give the length of the
        /// frame just finished.
        /// </summary>
        public Stopwatch GameTimer = new Stopwatch();

        /// <summary>
        /// Seconds the previous frame took. Update clamps it to 0.066, so a stall never advances
        /// the simulation by more than about two 30 fps frames. The default of 0.033 matches one
        /// frame at roughly 30 fps.
        /// </summary>
        float LastFrameTime = 0.033f;
        public float WorldScale = 2.0f;

        /// <summary>
        /// Multiplier applied through ElapsedGameTime, so it scales every timer, physics step and
        /// particle update that uses that method.
        /// </summary>
        float GameSpeedMod = 1.0f;

        public float BarrierHeight = -4.0f;
        public RENNERIXFluidSim.FluidBodySim FluidSim2 = new FluidBodySim();
        public bool MGFFluidSim = true;
        /// <summary>
        /// The countdown voice cue. The second cue at 1.49 s only plays once this one has stopped
        /// or is stopping, which keeps the two from overlapping.
        /// </summary>
        public Cue GameEventCue = null;
        public Network GameNet = new Network();
        public LevelEditor LevelEd = new LevelEditor();
        public Effect WireframeDist;

        public Hud Hud = new Hud();
        public PersonalRecord PRecord = new PersonalRecord();
        public PersonalRecord PRecord2 = new PersonalRecord();
        /// <summary>
        /// The chosen race. StartNewGame takes its LevelName() and drops the last four characters
        /// to get the base name used for the DAT file and height map.
        /// </summary>
        public MenuManager.RaceInfo CurRaceInfo;

        SFullScreenQuad fullScreenQuad;
        /// <summary>
        /// Seed for picking AI drivers in network games. Each machine builds its own Random from it
        /// so all of them choose the same drivers in the same order. Offline races use LevelRandom
        /// instead.
        /// </summary>
        public int AIRandomSeed = 0;
        public bool NeedPlayerNameRender = false;

        public bool IsClear = true;
        public float LoadScreenFadeLevel = 0;

        public List<Pickup> Pickups = new List<Pickup>(8);

        /// <summary>
        /// Racers in creation order: local humans (or network gamers in session order) first, then
        /// AI. The split-screen code reads Players[0] and Players[1] as the left and right views.
        /// </summary>
        public List<Player> Players = new List<Player>(4);
        // Its vital that the list used by player positions
        // contains all players, even ones that have finished.
        // So it cannot be the same list as the Players list is.
        public List<Player> PlayerListForPositions = new List<Player>(4);

        /// <summary>
        /// Ship templates filled by LoadContent in the order Cyclone, Behemoth, Splitter, Scarab;
        /// that order fixes each ship's index in this list.
        /// </summary>
        public List<Ship> PlayerShips = new List<Ship>();
        /// <summary>
        /// One colour per pad slot. ScoreFloater.Index indexes this directly, so any index other
        /// than -1 has to be between 0 and 3.
        /// </summary>
        public Color[] PadColour = { new Color(140, 189, 230), new Color(151, 255, 85), new Color(231, 144, 144), new Color(251, 211, 162) };

        /// <summary>
        /// When false, Render runs the EdgeDetect pass from MenuRenderTarget2 into PostToonLines
        /// and makes that the final target. When true that pass is skipped.
        /// </summary>
        public bool UseJSROutline = false;
        public bool NetworkGame = false;
        public Effect JSROutline;
        public Vector4 JSROutlineCol = new Vector4(0.1f, 0.5f, 0.45f, 1.0f);
        /// <summary>
        /// Sent to the JSROutline effect's ExtrudeFactor at the start of every in-game CallRenders.
        /// </summary>
        public float g_ExtrudeFactor = 0.15f;
        public Effect EdgeDetect;

        public Effect shadowMapEffect;
        /// <summary>
        /// Scratch corner arrays shared by DoShadowMapRender, CalculateFrustum and
        /// RenderShadowOcclusion. CalculateFrustum reads frustumCornersVS, so the current camera's
        /// corners must be written into it first.
        /// </summary>
        private Vector3[] frustumCornersVS = new Vector3[8];
        private Vector3[] frustumCornersWS = new Vector3[8];
        private Vector3[] frustumCornersLS = new Vector3[8];
        private Vector3[] farFrustumCornersVS = new Vector3[4];
        private Vector3[] splitFrustumCornersVS = new Vector3[8];
        /// <summary>
        /// One orthographic light camera per cascade, rebuilt on each shadow render.
        /// RenderShadowOcclusion reads them again in full-screen mode, so DoShadowMapRender has to
        /// run earlier in the same frame.
        /// </summary>
        private OrthographicCamera[] lightCameras = new OrthographicCamera[3];
        private Matrix[] lightViewProjectionMatrices = new Matrix[3];
        /// <summary>
        /// Fixed at PCF3x3, so three splits use technique 1 (CreateShadowTerm3x3PCF) and one split
        /// uses technique 5 (CreateShadowTerm3x3PCF_ONESPLIT).
        /// </summary>
        private ShadowFilteringType filteringType = ShadowFilteringType.PCF3x3;
        private EffectTechnique[] shadowOcclusionTechniques = new EffectTechnique[8];
        /// <summary>
        /// Rewritten to 3 or 1 at each DoShadowMapRender call. RenderShadowOcclusion then uses
        /// whatever the last call left here.
        /// </summary>
        public int NumSplits = 2;
        /// <summary>
        /// Scale and offset per cascade. The offsets of 0 and 0.5 line up with the RenderShadowMap
        /// tiles at (0,0), (512,0) and (0,512) in the 1024 map. In g_TexSplitMods1, the first entry
        /// with scale 1 matches the single full-map viewport. The first entries of the 21 and 22
        /// sets match the left and right player tiles in split screen.
        /// </summary>
        Vector4[] g_TexSplitMods3 = { new Vector4(2, 2, 0, 0), new Vector4(2, 2, 0.5f, 0), new Vector4(2, 2, 0, 0.5f) };
        Vector4[] g_TexSplitMods1 = { new Vector4(1, 1, 0, 0), new Vector4(2, 2, 0.5f, 0), new Vector4(2, 2, 0, 0.5f) };
        Vector4[] g_TexSplitMods21 = { new Vector4(2, 2, 0, 0), new Vector4(2, 2, 0.5f, 0), new Vector4(2, 2, 0, 0.5f) };
        Vector4[] g_TexSplitMods22 = { new Vector4(2, 2, 0.5f, 0), new Vector4(2, 2, 0.5f, 0), new Vector4(2, 2, 0, 0.5f) };

        /// <summary>
        /// For each cascade, X and Y are the negated near and far view-space depths of that split,
        /// because the XNA view space looks down negative Z. Example: split 1 of splitDepths gives
        /// (-80, -200).
        /// </summary>
        Vector2[] lightClipPlanes = new Vector2[3];

        /// <summary>
        /// Cascade bounds when one split is used: split 0 covers view depths 1 to 250. The later
        /// entries pad the array so reads at i + 1 and at index 4 stay in range; splits 1 and 2
        /// come out empty at 2400.
        /// </summary>
        private float[] splitDepthsOneSplit = new float[] { 1, 250, 2400, 2400, 2400 };
        /// <summary>
        /// Bounds for three cascades: 1 to 80, 80 to 200 and 200 to 2400. Index 4 repeats 2400 for
        /// the fourth clip-plane slot.
        /// </summary>
        private float[] splitDepths = new float[] { 1, 80, 200, 2400, 2400 };

        /// <summary>
        /// Extra distance in world units that CalculateFrustum pulls the light camera back along
        /// the light direction, beyond the split's own size.
        /// </summary>
        float g_ViewBodge = 50.0f;
        /// <summary>
        /// Moves the orthographic near plane 200 units toward the light, so casters in front of the
        /// split box can still write into the map.
        /// </summary>
        float nearClipOffset = 200.0f;

        public static float MaxWipeTime = 1.2f;

        public WakeParticleSystem WakeParticles;
        public SideWakeParticleSystem SideWakeParticles;
        public SmokeParticleSystem SmokeParticles;
        public FireParticleSystem FireParticles;
        public BoostParticleSystem BoostParticles;
        public WakeDistortionParticleSystem DistortionParticles;

        public float RaceWaitTimer = 0.0f;

        public List<ScoreFloater> ActiveScoreFloaters = new List<ScoreFloater>(10);
        public List<Entity> ActivePlayerBullets = new List<Entity>(10);
        public List<Entity> LevelEntities = new List<Entity>(100);
        public Random LevelRandom = new Random();
        /// <summary>
        /// Pad indices of local humans who have joined, kept in join order and without duplicates
        /// by JoinGame. Offline, StartNewGame creates one Player per entry in this order.
        /// </summary>
        public List<int> PlayerPadIndices = new List<int>(4);

        public float FluidHeight = 0.0f;
        public List<AIDriver> AIDrivers = new List<AIDriver>();

        /// <summary>
        /// Holds players still at the start of a level while it is 0 or more. Update counts it down
        /// instead of calling Player.Update. StartNewLevel sets it to 2 seconds.
        /// </summary>
        public float LevelPauseTimer = -1.0f;
        /// <summary>
        /// -1 means idle. Any value of 0 or more makes the next UpdateRenderStructs call (while
        /// active, unpaused and with no dialog) end the race and return to the menus. While it is
        /// pending, Update also stops updating players and counting down the level pause.
        /// </summary>
        public float DeathPauseTimer = -1.0f;
        /// <summary>
        /// Countdown in seconds, starting at 12. Update fires sound cues, number floaters and the
        /// race start as the value crosses 3.5, 3.3, 2.3, 1.49, 1.3 and 0.
        /// </summary>
        public float WaitTime;
        /// <summary>
        /// A copy of WaitTime taken at the start of Render. IsSplitScreen and DoShadowMapRender
        /// compare this copy with 2, so every pass in one frame sees the same value even if
        /// WaitTime changes.
        /// </summary>
        public float RenderWaitTime = 0;

        public Microsoft.Xna.Framework.Graphics.RenderTarget2D DistortionMap = null;
        /// <summary>
        /// Single-channel render-size depth target written in the eDepth pass. The shadow occlusion
        /// shader and the EdgeDetect pass sample it.
        /// </summary>
        public Microsoft.Xna.Framework.Graphics.RenderTarget2D DepthTexture;

        public RenderTarget2D ShadowMap;
        /// <summary>
        /// Points at the occlusion target the current view should sample: ShadowOcclusionFS in full
        /// screen, or ShadowOcclusion21 and 22 for the left and right split views. Render reassigns
        /// it before each main-light pass.
        /// </summary>
        public RenderTarget2D ShadowOcclusion;
        public RenderTarget2D ShadowOcclusionFS;
        public RenderTarget2D ShadowOcclusion21;
        public RenderTarget2D ShadowOcclusion22;
        public RenderTarget2D PostToonLines;

        public Texture2D GreenCheck;
        public Texture2D CheckPt;

        /// <summary>
        /// Runs StartNewGame once. A .NET Thread cannot be started a second time, so EndGame
        /// creates a new one for the next race.
        /// </summary>
        public Thread SecondLoadingThread = null;
        public bool DisplayedInitialMessage = false;

        /// <summary>
        /// StartNewGame sets SecondLoadingCompletedFlag from the loading thread.
        /// UpdateRenderStructs, on the main thread, consumes it to set Active and
        /// SecondLoadingCompleted, so the race only goes live from one place.
        /// </summary>
        public volatile bool SecondLoadingCompleted = false;
        public volatile bool SecondLoadingCompletedFlag = false;
        public bool SecondLoadingStarted = false;
        public World GameWorld;
        public FarseerVortonPhysics.Dynamics.World VortonWorld;

        public HighScoreTable HSTable;

        public HighScoreTable HST()
        {
            return HSTable;
        }

        /// <summary>
        /// Set when a race is built so the button press that started it is not read as a fire
        /// command. Update clears it at the end of each frame, so it lasts one update.
        /// </summary>
        public bool DontFireOnNextAPress = false;
        /// <summary>
        /// Negative in normal play. A value of 0 or more makes each offline human slot an AI-driven
        /// Player using that AIDrivers entry, and sets the target racer count to 1, so no further
        /// AI are added.
        /// </summary>
        int AITestDriverIndex = -3;

        public SpriteFont InGameText;

        public bool _spewoutput = true;
        /// <summary>
        /// True only while a race is loaded and running. UpdateRenderStructs sets it from
        /// SecondLoadingCompletedFlag and EndGame clears it. Render, Update and CallRenders take
        /// their menu paths while it is false.
        /// </summary>
        public bool Active = false;
        public bool SSAOEnabled = false;

        public Color ClearScreenColor = new Color(7, 84, 64, 128);

        public bool Paused = false;

        Color TimeColor = new Color(230, 255, 230, 255);
        public Texture2D Flow_Tile;
        public float WipeLevel = 0.0f;
        public float FadeLevel = 0.0f;
        public Texture2D PickupPickedupTex;
        public Texture2D DragTex;
        bool RenderSafeZone = false;

        public DebugViewXNA DebugView;
        public FarseerVortonPhysics.DebugViews.DebugViewXNA DebugVortonView;

        /// <summary>
        /// Created fresh in every StartNewGame. Its world dimensions overwrite WorldDims, and its
        /// Update and Draw run only while a race is active.
        /// </summary>
        public HeightMapBasic mHeightMapObj;
        public bool DebugViewEnabled = false;

        /// <summary>
        /// A fluid source stored in LevelInfo.SpawnPoints and so saved with the level XML.
        /// SpawnRadius feeds LevelInfo.SetSpawnArea; LoadLevelInfo gives default spawners a
        /// velocity of 70 along X.
        /// </summary>
        public class VortonSpawner
        {
            public Vector3 SpawnPos;
            public Vector3 SpawnVel = new Vector3(50, 0, 0);
            public float SpawnRadius = 50;
            public float mRemainder;

            public float SpawnLife = 18;
        }

        public static Microsoft.Xna.Framework.Audio.AudioListener mAudioListener = new AudioListener();

        /// <summary>
        /// Level description read and written with XmlSerializer, so its public fields and lists
        /// make up the DAT.xml layout. RaceMode 1 selects sprint and any other value selects laps.
        /// Checkpoints, spline points and paths drive AssessPlayerPositions, and Barrierpoints
        /// become chains of physics bodies.
        /// </summary>
        public class LevelInfo
        {
            public int TextureSet = 0;
            public int NumPlayersInRace = 4;
            public int NumShipsPerGridRow = 4;
            public int NumLaps = 3;
            public int RaceMode = 0;

            public float RoofHeightModifier = 1.0f;
            public float BridgeScale = 1.0f;
            public float WorldRot = 0.0f;
            public float TracerSpawnAreaMod = 1.0f;

            /// <summary>
            /// The summed area written by SetSpawnArea; it starts at 1 so it is never zero.
            /// </summary>
            public float TotalSpawnArea = 1;
            public float MapHeightScale = 41;

            public int StartSplineIndex = 0;
            public int EndSplineIndex = 0;

            public String LevelName = "";
            public List<VortonSpawner> SpawnPoints = new List<VortonSpawner>();
            public List<LevelEditor.CheckPoint> Checkpoints = new List<LevelEditor.CheckPoint>();
            public List<LevelEditor.BridgePoint> Bridgepoints = new List<LevelEditor.BridgePoint>();
            public List<LevelEditor.BarrierPoint> Barrierpoints = new List<LevelEditor.BarrierPoint>();
            public List<LevelEditor.SplinePoint> Splinepoints = new List<LevelEditor.SplinePoint>();
            public List<LevelEditor.ObjectPoint> Objectpoints = new List<LevelEditor.ObjectPoint>();
            public List<LevelEditor.Path> PathPoints = new List<LevelEditor.Path>();
            /// <summary>
            /// Adds pi r squared for each spawner to a base of 1. Example: one spawner of radius 50
            /// gives 1 + 7853.98, about 7854.98. With no spawners the result is 1.
            /// </summary>
            public void SetSpawnArea()
            {
                TotalSpawnArea = 1.0f; // avoid divide by zero.
                for (int i = 0; i < SpawnPoints.Count; i++)
                {
                    TotalSpawnArea += (MathHelper.Pi * SpawnPoints[i].SpawnRadius * SpawnPoints[i].SpawnRadius);
                }
            }

            /// <summary>
            /// Builds barrier i as a chain of dynamic rectangles between its Begin and End points,
            /// using only their X and Y. Both end segments are pinned to the world, and
            /// neighbouring segments are joined, so the chain can bend. BarrierBodies must already
            /// have an entry at index i, because this method assigns to it; LoadLevelInfo adds one
            /// list per barrier before calling.
            /// </summary>
            public void CreateBarrierPhysics(int i)
            {
                LevelEditor.BarrierPoint Bar = Barrierpoints[i];

                Vector3 Dir = Bar.End - Bar.Begin;
                float Length = Dir.Length();

                // Body seg length.
                float BLen = Game.GameMan.FluidSim2.g_BarrierTrans;

                // Round up - it can only help.
                int NumBodSegs = (int)
                    (1 + Length / BLen);

                // The segment count rounds up and the direction becomes one step. Example: Length
                // 100 and BLen 30 give (int)(1 + 3.33) = 4 segments, so the step is 25 units and
                // the centres sit at 12.5, 37.5, 62.5 and 87.5 along the barrier. A zero-length
                // barrier still gets one segment.
                Dir /= NumBodSegs;

                // One shape with density 1 is shared by all segments. Its long side lies along
                // local Y, which matches the plus or minus BLen/2 anchors used for the joints
                // below.
                Vertices vertices = PolygonTools.CreateRectangle(BLen * 0.2f, BLen * 0.5f);
                PolygonShape shap = new PolygonShape(vertices, 1.0f);

                Game.GameMan.BarrierBodies[i] = new List<Body>();

                for (int j = 0; j < NumBodSegs; j++)
                {
                    Body bod = new Body(Game.GameMan.GameWorld);
                    bod.BodyType = BodyType.Dynamic;
                    bod.Position = new Vector2(Bar.Begin.X, Bar.Begin.Y) +
                        new Vector2(Dir.X, Dir.Y) * (j + 0.5f);
                    bod.Rotation = 0;

                    bod.CreateFixture(shap);

                    // Barrier segments are category 5 and collide only with categories 1 to 3, so
                    // they do not collide with each other.
                    bod.CollisionCategories = Category.Cat5;
                    bod.CollidesWith = Category.Cat1 | Category.Cat2 | Category.Cat3;

                    Game.GameMan.BarrierBodies[i].Add(bod);
                }

                // Joint front and end of barrier.
                JointFactory.CreateFixedRevoluteJoint(Game.GameMan.GameWorld,
                    Game.GameMan.BarrierBodies[i][0],
                    new Vector2(0, -BLen * 0.5f), 
                    new Vector2(Bar.Begin.X, Bar.Begin.Y));

                // The last segment's +Y end is pinned to the barrier's End point, mirroring the
                // first segment's -Y end pinned at Begin above.
                JointFactory.CreateFixedRevoluteJoint(Game.GameMan.GameWorld,
                    Game.GameMan.BarrierBodies[i][Game.GameMan.BarrierBodies[i].Count - 1],
                    new Vector2(0, BLen * 0.5f),
                    new Vector2(Bar.End.X, Bar.End.Y));


                // Joins each neighbouring pair of segments at the two half-length anchors. The
                // false flag leaves the first and last segments unjoined to each other, and true
                // keeps collision enabled between joined bodies.
                PathManager.AttachBodiesWithRevoluteJoint(Game.GameMan.GameWorld,
                    Game.GameMan.BarrierBodies[i], 
                    new Vector2(0, -BLen * 0.5f), 
                    new Vector2(0, BLen * 0.5f), false, true);
            }

            /// <summary>
            /// Builds every barrier in list order, so BarrierBodies[i] lines up with
            /// Barrierpoints[i].
            /// </summary>
            public void CreateBarrierPhysics()
            {
                for (int i = 0; i < Barrierpoints.Count; i++)
                {
                    CreateBarrierPhysics(i);
                }
            }
        }

        /// <summary>
        /// Replaced entirely when LoadLevelInfo deserialises a DAT file; without a file, the
        /// existing object's lists are cleared and refilled instead.
        /// </summary>
        public LevelInfo CurLevelInfo = new LevelInfo();
        /// <summary>
        /// One list of segment bodies per barrier, indexed the same way as
        /// CurLevelInfo.Barrierpoints. LoadLevelInfo clears and refills it for each level.
        /// </summary>
        public List<List<Body>> BarrierBodies = new List<List<Body>>();

        public Texture2D[] PickupTex = new Texture2D[(int)Pickup.Pickuptype.eNumPickupTypes];

        /// <summary>
        /// Default play area. StartNewGame replaces X and Y from the height map, but only after
        /// LoadLevelInfo has used the old Y to centre default spawners.
        /// </summary>
        public Vector2 WorldDims = new Vector2(3000, 1500);

        // Sound stuff.
        public static AudioEngine audioEngine;
        WaveBank GameWaveBank;
        WaveBank MusicWaveBank;
        public static SoundBank MusicSoundBank;
        public static SoundBank GameSoundBank;

        public AudioCategory MusicCategory;
        public AudioCategory DefaultCategory;

        public Texture2D SplashTex;

        public Model CargoShip;
        public Model BridgeEndModel;
        public Model BridgeMidModel;
        public Model BarrierMidModel;
        public Model BarrierArrowModel;

        /// <summary>
        /// MusicCue is the track that is playing. NextMusicCue waits here until DoTestMusicFade
        /// finishes a fade, then it is played and becomes MusicCue.
        /// </summary>
        public Cue MusicCue = null;
        public Cue NextMusicCue = null;

        bool showCascadeSplits;

        public Texture2D GridTex;

        public GameManager()
        {
        }

        /// <summary>
        /// Stops the fluid sim worker thread when it exists: signals its exit and start events,
        /// then blocks in Join until the thread has ended.
        /// </summary>
        public override void AbortAllThreads()
        {
            if (FluidSim2 != null && FluidSim2.VortonThread != null)
            {
                FluidSim2.VortonThreadExit.Set(); FluidSim2.VortonThreadStart.Set(); FluidSim2.VortonThread.Join();
            }
        }

        /// <summary>
        /// Scaled step used by every timer, physics step and particle update here. Since Update
        /// clamps LastFrameTime, the value is at most 0.066 times GameSpeedMod.
        /// </summary>
        public float ElapsedGameTime()
        {
            return LastFrameTime * GameSpeedMod;
        }

        /// <summary>
        /// The copy into LastPadState has to come first. Without it, LastPadState would keep an
        /// older state, and the press-edge tests in Update would fire again or never fire.
        /// </summary>
        private void UpdateControllers()
        {
            foreach (ControllerInfo Cont in Controllers)
            {
                Cont.LastPadState.CopyFrom(Cont.PadState);
            }

            // Online games get their controller states from the network.
            if (NetworkGame)
            {
                // Online, local controller states come from GameNet, and the method returns before
                // reading the keyboard or pads directly.
                GameNet.UpdateLocalControllers();
                return;
            }

            // Controller 0 is the keyboard, the rest are the pads.
            Controllers[0].PadState.UpdateStateFromKeyboard();
            // Pad i - 1 goes into slot i. With four connected pads, slots 1 to 4 are filled, which
            // is why Controllers has five entries.
            for (int i = 1; i < GameFrame.CurrentPadState.Length + 1; i++)
            {
                Controllers[i].PadState.UpdateStateFromPad(GameFrame.CurrentPadState[i - 1]);
            }
        }

        /// <summary>
        /// One-time setup. It creates the loading thread without starting it, loads effects and
        /// textures, builds particle systems, both physics worlds, their debug views and the high
        /// score table, and opens the audio engine with its wave and sound banks. Controllers are
        /// allocated before base.Init, and SetAudioLevels runs last, once the audio objects exist.
        /// </summary>
        public override void Init()
        {
            SecondLoadingThread = new Thread(this.StartNewGame);
            SecondLoadingThread.Name = "SecondLoadingThread";

            WireframeDist = GameFrame.content.Load<Effect>("Shaders/WireframeDist");
            GridTex = GameFrame.content.Load<Texture2D>("Gfx/World/Grid1");

            GameTimer.Reset();
            GameTimer.Start();
            DeathPauseTimer = -1.0f;

            for (int i = 0; i < Controllers.Length; i++)
            {
                Controllers[i] = new ControllerInfo();
            }

            AIDriver.InitialiseDrivers();

            base.Init();

            ObjectManager.InitPlaceableObjects();

            // Particle systems.
            WakeParticles = new WakeParticleSystem(GameFrame.content);
            WakeParticles.Initialize();
            WakeParticles.LoadContent();
            // Wake, boost and distortion particles are switched to the FlatParticles technique;
            // the other three systems keep the technique their LoadContent chose.
            WakeParticles.particleEffect.CurrentTechnique = WakeParticles.particleEffect.Techniques["FlatParticles"];

            BoostParticles = new BoostParticleSystem(GameFrame.content);
            BoostParticles.Initialize();
            BoostParticles.LoadContent();
            BoostParticles.particleEffect.CurrentTechnique = BoostParticles.particleEffect.Techniques["FlatParticles"];

            DistortionParticles = new WakeDistortionParticleSystem(GameFrame.content);
            DistortionParticles.Initialize();
            DistortionParticles.LoadContent();
            DistortionParticles.particleEffect.CurrentTechnique = DistortionParticles.particleEffect.Techniques["FlatParticles"];

            SideWakeParticles = new SideWakeParticleSystem(GameFrame.content);
            SideWakeParticles.Initialize();
            SideWakeParticles.LoadContent();

            SmokeParticles = new SmokeParticleSystem(GameFrame.content);
            SmokeParticles.Initialize();
            SmokeParticles.LoadContent();

            FireParticles = new FireParticleSystem(GameFrame.content);
            FireParticles.Initialize();
            FireParticles.LoadContent();

            ShieldTex[0] = GameFrame.content.Load<Texture2D>("Gfx/Fx/ShieldTex");
            ShieldTex[1] = GameFrame.content.Load<Texture2D>("Gfx/Fx/ShieldTex1");
            ShieldTex[2] = GameFrame.content.Load<Texture2D>("Gfx/Fx/ShieldTex2");

            // Shaders.
            JSROutline = GameFrame.content.Load<Effect>("Shaders/JSROutline");
            EdgeDetect = GameFrame.content.Load<Effect>("Shaders/EdgeDetect");
            shadowMapEffect = GameFrame.content.Load<Effect>("Shaders/ShadowMap");

            fullScreenQuad = new SFullScreenQuad(GameFrame.graphics.GraphicsDevice);

            // Entry i matches ShadowFilteringType value i. Among the upper four entries, only
            // index 5 names a _ONESPLIT technique; entries 4, 6 and 7 use the multi-split ones.
            shadowOcclusionTechniques[0] = shadowMapEffect.Techniques["CreateShadowTerm2x2PCF"];
            shadowOcclusionTechniques[1] = shadowMapEffect.Techniques["CreateShadowTerm3x3PCF"];
            shadowOcclusionTechniques[2] = shadowMapEffect.Techniques["CreateShadowTerm5x5PCF"];
            shadowOcclusionTechniques[3] = shadowMapEffect.Techniques["CreateShadowTerm7x7PCF"];
            shadowOcclusionTechniques[4] = shadowMapEffect.Techniques["CreateShadowTerm2x2PCF"];
            shadowOcclusionTechniques[5] = shadowMapEffect.Techniques["CreateShadowTerm3x3PCF_ONESPLIT"];
            shadowOcclusionTechniques[6] = shadowMapEffect.Techniques["CreateShadowTerm5x5PCF"];
            shadowOcclusionTechniques[7] = shadowMapEffect.Techniques["CreateShadowTerm7x7PCF"];

            // Physics settings.
            FarseerPhysics.Settings.UseFPECollisionCategories = true;
            FarseerVortonPhysics.Settings.UseFPECollisionCategories = true;
            // The fluid-body world uses one position iteration and three velocity iterations per
            // step.
            FarseerVortonPhysics.Settings.PositionIterations = 1;
            FarseerVortonPhysics.Settings.VelocityIterations = 3;

            PostProcessManager.Init();

            // Both worlds have zero gravity, so bodies move only under forces the game applies.
            GameWorld = new World(new Vector2(0, 0));
            VortonWorld = new FarseerVortonPhysics.Dynamics.World(new Vector2(0, 0));

            // The debug views are created only once, even if Init runs again, and joints are left
            // out of their drawing.
            if (DebugView == null)
            {
                DebugView = new DebugViewXNA(GameWorld);
                DebugView.RemoveFlags(FarseerPhysics.DebugViewFlags.Joint);
                DebugView.DefaultShapeColor = Color.White;
                DebugView.SleepingShapeColor = Color.LightGray;
                DebugView.LoadContent(GameFrame.graphics.GraphicsDevice, GameFrame.content);
            }

            if (DebugVortonView == null)
            {
                DebugVortonView = new FarseerVortonPhysics.DebugViews.DebugViewXNA(VortonWorld);
                DebugVortonView.RemoveFlags(FarseerVortonPhysics.DebugViewFlags.Joint);
                DebugVortonView.DefaultShapeColor = Color.White;
                DebugVortonView.SleepingShapeColor = Color.LightGray;
                DebugVortonView.LoadContent(GameFrame.graphics.GraphicsDevice, GameFrame.content);
            }

            Sky.Init();

            HSTable = new HighScoreTable("All");
            HSTable.InitHST();

            // Audio.
            audioEngine = new AudioEngine("AudioProj.xgs");
            GameWaveBank = new WaveBank(audioEngine, "Wave Bank.xwb");
            // The music bank is loaded into memory: MonoGame DesktopGL cannot stream wave banks.
            MusicWaveBank = new WaveBank(audioEngine, "MusicBank.xwb");
            GameSoundBank = new SoundBank(audioEngine, "Sound Bank.xsb");
            MusicSoundBank = new SoundBank(audioEngine, "MusicBank.xsb");

            Game.MenuMan.SetAudioLevels();
        }

        /// <summary>
        /// Reads lap and race record details for finished humans into each Player's NewLapRecord,
        /// NewRaceRecord and time-difference fields. Online, every finished local human with a pad
        /// uses PRecord. Offline, player 0 uses PRecord and player 1, if human, uses PRecord2.
        /// </summary>
        public void CheckAchievements()
        {
            if (NetworkGame)
            {
                foreach (Player play in Players)
                {
                    if (play.PlayerRaceState == eGameState.PostGame && play.PadIndex >= 0 && play.IsLocal)
                    {
                        PRecord.GetAchievementDetails(play, out play.NewLapRecord, out play.NewLapRecordTimeDiff,
                            out play.NewRaceRecord, out play.NewRaceRecordTimeDiff);
                    }
                }
            }
            else
            {
                // Offline, Players[0] is taken to be the first human, which holds because
                // StartNewGame adds humans before AI.
                if (Players[0].PlayerRaceState == eGameState.PostGame)
                {
                    PRecord.GetAchievementDetails(Players[0], out Players[0].NewLapRecord, out Players[0].NewLapRecordTimeDiff,
                        out Players[0].NewRaceRecord, out Players[0].NewRaceRecordTimeDiff);
                }

                if (Players.Count > 1 && Players[1].PadIndex >= 0 && Players[1].PlayerRaceState == eGameState.PostGame)
                {
                    PRecord2.GetAchievementDetails(Players[1], out Players[1].NewLapRecord, out Players[1].NewLapRecordTimeDiff,
                        out Players[1].NewRaceRecord, out Players[1].NewRaceRecordTimeDiff);
                }
            }
        }

        /// <summary>
        /// Commits finished runs to the personal records, with the same player selection as
        /// CheckAchievements: PRecord for player 0 and PRecord2 for a human player 1 offline, and
        /// PRecord for each finished local human online.
        /// </summary>
        public void UpdatePersonalRecords()
        {
            if (!Game.GameMan.NetworkGame)
            {
                if (Players[0].PlayerRaceState == eGameState.PostGame)
                {
                    PRecord.UpdatePersonalRecord(Players[0]);
                }

                if (Players.Count > 1 && Players[1].PadIndex >= 0 && Players[1].PlayerRaceState == eGameState.PostGame)
                {
                    PRecord2.UpdatePersonalRecord(Players[1]);
                }
            }
            else
            {
                foreach (Player play in Players)
                {
                    if (play.PlayerRaceState == eGameState.PostGame && play.IsLocal && play.PadIndex >= 0)
                    {
                        PRecord.UpdatePersonalRecord(play);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the four ship templates with their models, icons, per-variant textures and
        /// colours, handling ratings and physics outlines, then loads HUD, editor and world
        /// textures, and allocates the render targets. The full-size targets use the menu manager's
        /// render size, so that size must be set first, and the split occlusion targets use half of
        /// it.
        /// </summary>
        public void LoadContent()
        {
            // Behemoth.
            Ship Behemoth = new Ship();
            Behemoth.BaseModel = GameFrame.content.Load<Model>("Gfx/Ship/Ship2/Ship02");
            Behemoth.EngineModel = null;
            Behemoth.LightModel = null;
            Behemoth.WingOffset = new Vector3(-6, 0.5f, 0);
            Behemoth.ShipLength = 7;
            Behemoth.Dims = new Vector2(10, 5);
            Behemoth.AngularDamping = 8;
            Behemoth.ForcePt = new Vector2(1.8f, 0);
            Behemoth.ZRenderOffset = 1;
            Behemoth.IconTex[0] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship2IconMenu");
            Behemoth.IconTex[1] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship2Icon_damage2");
            Behemoth.IconTex[2] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship2Icon_damage3");
            Behemoth.CuePrefix = "Ship2";
            // Each ship has four colour variants, indexed 0 to 3. Behemoth leaves variant 3
            // without a base texture, while Cyclone, Splitter and Scarab leave variant 0 empty.
            Behemoth.BaseTexs[3] = null;
            Behemoth.BaseTexs[1] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship2/blue/ship2_texturevariants");
            Behemoth.BaseTexs[2] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship2/green/ship2_texturevariants");
            Behemoth.BaseTexs[0] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship2/purple/ship2_texturevariants");
            Behemoth.Colours[3] = new Color(5, 22, 25);
            Behemoth.Colours[1] = new Color(42, 99, 114);
            Behemoth.Colours[2] = new Color(21, 81, 21);
            Behemoth.Colours[0] = new Color(88, 65, 96);
            Behemoth.Name = "Behemoth";
            Behemoth.SpeedRating = 3;
            Behemoth.ArmorRating = 3;
            Behemoth.BoostRating = 2;
            Behemoth.HandlingRating = 1;
            Behemoth.BoostRechargeRate = 0.7f;
            Behemoth.ForceFactor = 1.28f;
            Behemoth.ArmorFactor = 1.3f;
            Behemoth.WeightFactor = 1.21f;
            Behemoth.SecondTexs[0] = null;
            Behemoth.SecondTexs[1] = null;
            Behemoth.SecondTexs[2] = null;
            Behemoth.SecondTexs[3] = null;
            Behemoth.Area = 64;
            // Hull outline for the physics body, in ship-local units, listed in order around the
            // hull. Area is set separately and is not derived from these points here.
            Behemoth.PhysVerts = new Vertices(4);
            Behemoth.PhysVerts.Add(new Vector2(5, 0));
            Behemoth.PhysVerts.Add(new Vector2(-8, 4));
            Behemoth.PhysVerts.Add(new Vector2(-11.5f, 0));
            Behemoth.PhysVerts.Add(new Vector2(-8, -4));

            // Cyclone.
            Ship Cyclone = new Ship();
            Cyclone.BaseModel = GameFrame.content.Load<Model>("Gfx/Ship/Ship1");
            Cyclone.EngineModel = GameFrame.content.Load<Model>("Gfx/Ship/Engine1");
            Cyclone.LightModel = GameFrame.content.Load<Model>("Gfx/Ship/ShipLitBit");
            Cyclone.WingOffset = new Vector3(-3, 2.5f, 0);
            Cyclone.ShipLength = 4;
            Cyclone.Dims = new Vector2(7.5f, 3);
            Cyclone.AngularDamping = 6;
            Cyclone.ForcePt = new Vector2(2, 0);
            Cyclone.BoostRechargeDelay = 1.5f;
            Cyclone.RenderScale = 0.025f;
            Cyclone.CrashArmourLossFactor = 1.5f;
            Cyclone.IconTex[0] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship1Icon_damage1");
            Cyclone.IconTex[1] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship1Icon_damage2");
            Cyclone.IconTex[2] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship1Icon_damage3");
            Cyclone.BaseTexs[0] = null;
            Cyclone.BaseTexs[1] = GameFrame.content.Load<Texture2D>("Gfx/Ship/blue/ship1AO_texturemap");
            Cyclone.BaseTexs[2] = GameFrame.content.Load<Texture2D>("Gfx/Ship/orange/ship1AO_texturemap");
            Cyclone.BaseTexs[3] = GameFrame.content.Load<Texture2D>("Gfx/Ship/red/ship1AO_texturemap");
            Cyclone.SecondTexs[0] = null;
            Cyclone.SecondTexs[1] = GameFrame.content.Load<Texture2D>("Gfx/Ship/blue/EBAnimated_texture1");
            Cyclone.SecondTexs[2] = GameFrame.content.Load<Texture2D>("Gfx/Ship/orange/EBAnimated_texture1");
            Cyclone.SecondTexs[3] = GameFrame.content.Load<Texture2D>("Gfx/Ship/red/EBAnimated_texture1");
            Cyclone.Colours[0] = new Color(142, 169, 151);
            Cyclone.Colours[1] = new Color(44, 56, 72);
            Cyclone.Colours[2] = new Color(162, 95, 0);
            Cyclone.Colours[3] = new Color(134, 14, 13);
            Cyclone.Name = "Cyclone";
            Cyclone.SpeedRating = 2;
            Cyclone.ArmorRating = 2;
            Cyclone.BoostRating = 2;
            Cyclone.HandlingRating = 3;
            Cyclone.ForceFactor = 1.0f;
            Cyclone.Area = 40;
            Cyclone.PhysVerts = new Vertices(4);
            Cyclone.PhysVerts.Add(new Vector2(5, 0));
            Cyclone.PhysVerts.Add(new Vector2(-3, 4));
            Cyclone.PhysVerts.Add(new Vector2(-5, 0));
            Cyclone.PhysVerts.Add(new Vector2(-3, -4));

            // Splitter.
            Ship Splitter = new Ship();
            Splitter.BaseModel = GameFrame.content.Load<Model>("Gfx/Ship/Ship3/Ship3Body");
            Splitter.EngineModel = GameFrame.content.Load<Model>("Gfx/Ship/Ship3/Ship3DrillLeft");
            Splitter.LightModel = GameFrame.content.Load<Model>("Gfx/Ship/Ship3/Ship3DrillLeft");
            Splitter.WingOffset = new Vector3(-4, 4, 0);
            Splitter.ShipLength = 4;
            Splitter.Dims = new Vector2(7.5f, 3);
            Splitter.AngularDamping = 6;
            Splitter.ForcePt = new Vector2(4, 0);
            Splitter.BoostRechargeDelay = 1.5f;
            Splitter.RenderScale = 5;
            Splitter.CrashArmourLossFactor = 1.5f;
            Splitter.ZRenderOffset = 1;
            Splitter.HasDrills = true;
            Splitter.IconTex[0] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship3IconMenu");
            Splitter.IconTex[1] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship3Icon_damage2");
            Splitter.IconTex[2] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship3Icon_damage3");
            Splitter.BaseTexs[0] = null;
            Splitter.BaseTexs[1] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship3/Ship3BodyUV2");
            Splitter.BaseTexs[2] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship3/Ship3BodyUV3");
            Splitter.BaseTexs[3] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship3/Ship3BodyUV4");
            Splitter.MainParticleRate = 28;
            Splitter.SideParticleRate = 300;
            Splitter.ShipLiftedFactor = 0.65f;
            Splitter.CuePrefix = "Ship3";
            Splitter.StartOffset = 6;
            Splitter.PhysVerts = new Vertices(6);
            Splitter.PhysVerts.Add(new Vector2(6, 0));
            Splitter.PhysVerts.Add(new Vector2(5.5f, 4));
            Splitter.PhysVerts.Add(new Vector2(-0.0f, 4));
            Splitter.PhysVerts.Add(new Vector2(-4.5f, 0));
            Splitter.PhysVerts.Add(new Vector2(-0.0f, -4));
            Splitter.PhysVerts.Add(new Vector2(5.5f, -4));
            Splitter.Area = 64;
            Splitter.Colours[0] = new Color(17, 31, 44);
            Splitter.Colours[1] = new Color(106, 7, 13);
            Splitter.Colours[2] = new Color(105, 40, 0);
            Splitter.Colours[3] = new Color(6, 63, 0);
            Splitter.SecondTexs[0] = null;
            Splitter.SecondTexs[1] = null;
            Splitter.SecondTexs[2] = null;
            Splitter.SecondTexs[3] = null;
            Splitter.Name = "Splitter";
            Splitter.SpeedRating = 3;
            Splitter.ArmorRating = 1;
            Splitter.BoostRating = 3;
            Splitter.HandlingRating = 2;
            Splitter.BoostEffectiveness = 0.95f;
            Splitter.ArmorFactor = 0.7f;
            Splitter.WeightFactor = 0.82f;
            Splitter.ForceFactor = 0.79f;

            // Scarab.
            Ship Scarab = new Ship();
            Scarab.BaseModel = GameFrame.content.Load<Model>("Gfx/Ship/Ship4/Ship4");
            Scarab.EngineModel = null;
            Scarab.LightModel = null;
            Scarab.WingOffset = new Vector3(-3, 2.5f, 0);
            Scarab.ShipLength = 4;
            Scarab.Dims = new Vector2(7.5f, 3);
            Scarab.AngularDamping = 6;
            Scarab.ForcePt = new Vector2(2, 0);
            Scarab.BoostRechargeDelay = 1.5f;
            Scarab.RenderScale = 3.025f;
            Scarab.CrashArmourLossFactor = 1.5f;
            Scarab.ZRenderOffset = 1;
            Scarab.AngVelFac = 0.4f;
            Scarab.IconTex[0] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship4Icon");
            Scarab.IconTex[1] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship4Icon_damage2");
            Scarab.IconTex[2] = GameFrame.content.Load<Texture2D>("Gfx/Hud/Ship4Icon_damage3");
            Scarab.MainParticleRate = 156;
            Scarab.SideParticleRate = 156;
            Scarab.CuePrefix = "Ship4";
            Scarab.PhysVerts = new Vertices(6);
            Scarab.PhysVerts.Add(new Vector2(5.5f, 0));
            Scarab.PhysVerts.Add(new Vector2(4, 3));
            Scarab.PhysVerts.Add(new Vector2(-3, 4));
            Scarab.PhysVerts.Add(new Vector2(-4.5f, 0));
            Scarab.PhysVerts.Add(new Vector2(-3, -4));
            Scarab.PhysVerts.Add(new Vector2(4, -3));
            Scarab.Area = 59.5f;
            Scarab.BaseTexs[0] = null;
            Scarab.BaseTexs[1] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship4/Ship4Map2");
            Scarab.BaseTexs[2] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship4/Ship4Map3");
            Scarab.BaseTexs[3] = GameFrame.content.Load<Texture2D>("Gfx/Ship/Ship4/Ship4Map4");
            Scarab.SecondTexs[0] = null;
            Scarab.SecondTexs[1] = null;
            Scarab.SecondTexs[2] = null;
            Scarab.SecondTexs[3] = null;
            Scarab.Colours[0] = new Color(107, 114, 125);
            Scarab.Colours[1] = new Color(229, 173, 0);
            Scarab.Colours[2] = new Color(86, 178, 0);
            Scarab.Colours[3] = new Color(201, 26, 19);
            Scarab.Name = "Scarab";
            Scarab.SpeedRating = 3;
            Scarab.ArmorRating = 3;
            Scarab.BoostRating = 1;
            Scarab.HandlingRating = 2;
            Scarab.BoostEffectiveness = 0.85f;
            Scarab.ForceFactor = 1.05f;
            Scarab.ArmorFactor = 1.2f;
            Scarab.WeightFactor = 1.02f;

            // This insertion order fixes each ship's index in PlayerShips: 0 Cyclone, 1 Behemoth,
            // 2 Splitter, 3 Scarab.
            PlayerShips.Add(Cyclone);
            PlayerShips.Add(Behemoth);
            PlayerShips.Add(Splitter);
            PlayerShips.Add(Scarab);

            CargoShip = GameFrame.content.Load<Model>("Gfx/World/Cargo/CargoShip");

            Hud.LoadContent();
            LevelEd.LoadContent();

            SplashTex = GameFrame.content.Load<Texture2D>("Gfx/Fx/SplashTex");
            Flow_Tile = GameFrame.content.Load<Texture2D>("Gfx/Fx/Flow_Tile");
            InGameText = GameFrame.content.Load<SpriteFont>("Fonts/InGame");
            GreenCheck = GameFrame.content.Load<Texture2D>("Gfx/World/GreenCheck");
            CheckPt = GameFrame.content.Load<Texture2D>("Gfx/World/CheckPt");

            // Render targets.
            DepthTexture = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                (int)Game.MenuMan.GetRenderWidth(), (int)Game.MenuMan.GetRenderHeight(),
                false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
            DistortionMap = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                (int)Game.MenuMan.GetRenderWidth(), (int)Game.MenuMan.GetRenderHeight(),
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            // A 1024-square single-float target shared by all cascades and by both split views,
            // each drawing into its own viewport tile.
            ShadowMap = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                ShadowMapSize, ShadowMapSize,
                false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
            ShadowOcclusionFS = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                (int)Game.MenuMan.GetRenderWidth(), (int)Game.MenuMan.GetRenderHeight(),
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            // Half-resolution occlusion targets, one for each split-screen view, selected by J in
            // RenderShadowOcclusion.
            ShadowOcclusion21 = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                (int)Game.MenuMan.GetRenderWidth() / 2, (int)Game.MenuMan.GetRenderHeight() / 2,
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            ShadowOcclusion22 = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                (int)Game.MenuMan.GetRenderWidth() / 2, (int)Game.MenuMan.GetRenderHeight() / 2,
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            PostToonLines = new RenderTarget2D(GameFrame.graphics.GraphicsDevice,
                (int)Game.MenuMan.GetRenderWidth(), (int)Game.MenuMan.GetRenderHeight(),
                false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
        }

        /// <summary>
        /// Acts only when the current menu screen is hidden, for example not while the pause menu
        /// is showing. It stops rumble for humans, commits personal records and the high score
        /// table, and switches to the in-game results screen, blocking further screen changes for 1
        /// second. Online it also sends session stats and ship info.
        /// </summary>
        public void ProgressToPostGameInGame()
        {
            if (Game.MenuMan.CurrentScreen.IsHidden)
            {
                Game.MenuMan.NoScreenChangeForTime = 1.0f;

                // Stop all the human players rumbling.
                foreach (Player play in Players)
                {
                    if (play.PadIndex >= 0)
                    {
                        Game.GameMan.StopRumble();
                        play.Controller.RumbleLo = 0.0f;
                        play.Controller.RumbleValue = 0.0f;
                    }
                }

                Game.GameMan.UpdatePersonalRecords();
                Game.GameMan.HST().UpdateHighScoreTable();

                Game.MenuMan.ResultsStartIndex = 0;
                Game.MenuMan.ChangeToScreen(Game.MenuMan.PostGameInGame);
                Game.MenuMan.UpdateTiers();

                if (NetworkGame)
                {
                    Game.GameMan.GameNet.UpdateSessionStats();
                    Game.GameMan.GameNet.SendShipInfo();
                }
            }
        }

        /// <summary>
        /// These overloads forward to the menu manager's font SpriteBatch, so callers must be
        /// between its Begin and End.
        /// </summary>
        public void Draw(Texture2D Tex, Vector2 Pos, Rectangle? SrcRect, Color Col,
            float Rot, Vector2 Orig, float Scale, SpriteEffects Se, float LayerDepth)
        {
            Game.MenuMan.FontSpriteBatch.Draw(Tex, Pos, SrcRect, 
                Col, Rot, Orig, Scale, Se, LayerDepth);
        }

        public void Draw(Texture2D Tex, Rectangle DestRect, Rectangle? SrcRect, Color Col)
        {
            Game.MenuMan.FontSpriteBatch.Draw(Tex, DestRect, SrcRect, Col);
        }

        public void Draw(Texture2D Tex, Rectangle DestRect, Color Col)
        {
            Game.MenuMan.FontSpriteBatch.Draw(Tex, DestRect, Col);
        }



        /// <summary>
        /// Draws a dark grey full-screen overlay whose alpha is FadeLevel. Example: FadeLevel 0.5
        /// gives RGB 0.125 at alpha 0.5. At 0, nothing is drawn.
        /// </summary>
        private void RenderFade()
        {
            if (FadeLevel > 0)
            {
                Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

                Rectangle DestRect = new Rectangle(0, 0, 
                    (int)Game.MenuMan.GetRenderWidth(),
                    (int)Game.MenuMan.GetRenderHeight());
                
                Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.mWhite, DestRect,
                    (Rectangle?)null, new Color(
                        0.25f * FadeLevel,
                        0.25f * FadeLevel,
                        0.25f * FadeLevel,
                        FadeLevel),
                        0.0f, new Vector2(0, 0),
                        SpriteEffects.FlipVertically, 0.0f);

                Game.MenuMan.FontSpriteBatch.End();
            }
        }

        public void RenderSafeZ()
        {
            RenderFade();
        }

        /// <summary>
        /// The target is always cleared to black before the split-screen early return. In split
        /// screen the edge-detect pass therefore reads an empty distortion map rather than one left
        /// from a previous frame.
        /// </summary>
        private void RenderDistortion()
        {
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(DistortionMap);
            GameFrame.graphics.GraphicsDevice.Clear(Color.Black);

            if (IsSplitScreen())
            {
                return;
            }

            // Render distortion effects.
            DistortionParticles.Draw(GameFrame.CurrentGameTime,
        ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view, DepthStencilState.Default);

            foreach (Player _player in Players)
            {
                _player.Render(eRenderPass.eDistort);
            }
        }

        /// <summary>
        /// Each step switches render targets, so Render calls this before it binds DepthTexture for
        /// the depth pass.
        /// </summary>
        public void DoNonFullScreenRenderTargetRenders()
        {
            // Run the vorton vel map renderer.
            FluidSim2.RenderVortonsToVelMap();


            // Render the tracer particles to the tracer map.
            FluidSim2.RenderTracerParticles();

            // Render distortion effects.
            RenderDistortion();
        }

        /// <summary>
        /// Draws everything for one pass and one view. In a race it draws the sky (main light
        /// only), the height map and the players, then either the fluid and particles or the
        /// physics debug views. With no active race it draws the menu scene instead. Particles use
        /// DepthRead, so they are depth-tested against the scene but do not write depth.
        /// </summary>
        public void CallRenders(int PlayerIndex, eRenderPass Pass)
        {
            if (Active)
            {
                if (Pass == eRenderPass.eMainLight)
                {
                    Sky.Render();
                }

                if (!DebugViewEnabled)
                {
                    mHeightMapObj.Draw(PlayerIndex, Pass);
                }
                else if (Pass == eRenderPass.eDepth)
                {
                    // Render the depth without the height map itself.
                    bool OldRenderHeightMap = mHeightMapObj.g_RenderHeightMap;
                    mHeightMapObj.g_RenderHeightMap = false;
                    mHeightMapObj.Draw(PlayerIndex, Pass);
                    mHeightMapObj.g_RenderHeightMap = OldRenderHeightMap;
                }

                // The outline parameters are set once per call, before any player draws, so every
                // outline uses the view-projection for the current view and pass.
                JSROutline.Parameters["ViewProj"].SetValue(GameFrame.GameRenderer.viewproj);
                JSROutline.Parameters["TintColor"].SetValue(Color.White.ToVector4());
                JSROutline.Parameters["TexMat"].SetValue(Matrix.Identity);
                JSROutline.Parameters["ExtrudeFactor"].SetValue(g_ExtrudeFactor);

                foreach (Player _player in Players)
                {
                    _player.Render(Pass);
                }

                if (DebugViewEnabled)
                {
                    if (Pass == eRenderPass.eMainLight)
                    {
                        // The debug views draw with point sampling and with texture slots 0 and 1
                        // cleared, so no scene texture is bound while they draw.
                        GameFrame.graphics.GraphicsDevice.SamplerStates[1] = SamplerState.PointClamp;
                        GameFrame.graphics.GraphicsDevice.Textures[0] = null;
                        GameFrame.graphics.GraphicsDevice.Textures[1] = null;
                        DebugView.RenderDebugData(ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view);
                        DebugVortonView.RenderDebugData(ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view);
                    }
                }
                else
                {
                    FluidSim2.Render(PlayerIndex, Pass);

                    if (Pass == eRenderPass.eMainLight)
                    {
                        BoostParticles.Draw(GameFrame.CurrentGameTime,
                            ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view, DepthStencilState.DepthRead);
                        WakeParticles.Draw(GameFrame.CurrentGameTime,
                            ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view, DepthStencilState.DepthRead);
                        SideWakeParticles.Draw(GameFrame.CurrentGameTime,
                            ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view, DepthStencilState.DepthRead);
                        SmokeParticles.Draw(GameFrame.CurrentGameTime,
                            ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view, DepthStencilState.DepthRead);
                        FireParticles.Draw(GameFrame.CurrentGameTime,
                            ref GameFrame.GameRenderer.projection, ref GameFrame.GameRenderer.view, DepthStencilState.DepthRead);
                    }
                }
            }
            else
            {
                // Not in game, render the menu scene.
                Game.MenuMan.RenderScene(Pass);
            }
        }

        /// <summary>
        /// Clears colour to white (1.0 in the Single format) and depth to 1, so texels that no
        /// caster touches keep the largest depth value.
        /// </summary>
        public void PrepareShadowMapRender()
        {
            // Set up render target.
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(ShadowMap);
            GameFrame.graphics.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);
        }

        /// <summary>
        /// Chooses the cascade count, writes the current camera's view-space frustum corners, then
        /// computes all three light cameras and renders only the first NumSplits. Three cascades
        /// are kept only when the camera is not in normal mode, or during the countdown while
        /// RenderWaitTime is at least 2. Otherwise, and always in split screen, one split using
        /// splitDepthsOneSplit is used.
        /// </summary>
        public void DoShadowMapRender(Vector3 LightDirection, int PlayerIndex)
        {
            Matrix cameraView = GameFrame.GameRenderer.view;

            float[] SplitDepths = splitDepths;
            NumSplits = 3;
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.Normal)
            {
                // Single split outside the countdown, or during the intro.
                if ((Game.GameMan.GameState != GameManager.eGameState.WaitingForStart) 
                    || (Game.GameMan.RenderWaitTime < 2.0f))
                {
                    NumSplits = 1;
                    SplitDepths = splitDepthsOneSplit;
                }
            }

            if (IsSplitScreen())
            {
                SplitDepths = splitDepthsOneSplit;
                NumSplits = 1;
            }


            // GetCorners returns the four near corners first, then the four far corners. The far
            // four, moved into view space, are kept for the occlusion shader.
            GameFrame.GameRenderer.ViewFrustum.GetCorners(frustumCornersWS);
            Vector3.Transform(frustumCornersWS, ref cameraView, frustumCornersVS);

            for (int i = 0; i < 4; i++)
                farFrustumCornersVS[i] = frustumCornersVS[i + 4];

            // Light cameras for cascades that are not drawn are still computed, so every
            // lightCameras entry is valid when RenderShadowOcclusion builds its three matrices.
            for (int i = 0; i < MaxNumSplits; i++)
            {
                // Generate shadow projection matrix.
                float minZ = SplitDepths[i];
                float maxZ = SplitDepths[i + 1];
                lightCameras[i] = CalculateFrustum(LightDirection, minZ, maxZ);

                // Render shadow map of light camera.
                if (i < NumSplits)
                {
                    RenderShadowMap(i, PlayerIndex);
                }
            }
        }

        public void EndShadowRender()
        {
            RenderShadowOcclusion(DepthTexture);
        }

        // Render shadow maps.
        private void RenderShadowMap(int i, int PlayerIndex)
        {
            // Setup viewport.
            Viewport v;
            // Full screen with three splits uses 512 tiles at (0,0), (512,0) and (0,512); one
            // split uses the whole map. In split screen only split 0 is drawn (NumSplits is 1), so
            // player 0 writes the tile at (0,0) and player 1 the tile at (512,0), matching the
            // first entries of g_TexSplitMods21 and g_TexSplitMods22. Player indices above 1 draw
            // nothing.
            v = new Viewport();
            v.MinDepth = 0.0f;
            v.MaxDepth = 1.0f;

            if (IsSplitScreen())
            {
                if (PlayerIndex == 0)
                {
                    v.Width = ShadowMapSize / 2;
                    v.Height = ShadowMapSize / 2;
                    v.X = i * ShadowMapSize / 2;
                    v.Y = 0;
                }
                else if (PlayerIndex == 1)
                {
                    v.Width = ShadowMapSize / 2;
                    v.Height = ShadowMapSize / 2;

                    v.X = i * ShadowMapSize + ShadowMapSize / 2;
                    v.Y = 0;
                }
                else
                    return;
            }
            else
            {
                if (NumSplits == 1)
                {
                    v.Width = ShadowMapSize;
                    v.Height = ShadowMapSize;
                    v.X = 0;
                    v.Y = 0;
                }
                else if (NumSplits == 3)
                {
                    v.Width = ShadowMapSize / 2;
                    v.Height = ShadowMapSize / 2;
                    if (i < 2)
                    {
                        v.X = i * ShadowMapSize / 2;
                        v.Y = 0;
                    }
                    else if (i == 2)
                    {
                        v.X = 0;
                        v.Y = ShadowMapSize / 2;
                    }
                }
            }

            // A tile starting at or past the right edge of the map is skipped. Example: player 1
            // with i = 1 gives X = 1536.
            if (v.X >= ShadowMapSize)
                return;

            // Render shadow map.
            GameFrame.graphics.GraphicsDevice.Viewport = v;

            shadowMapEffect.CurrentTechnique = shadowMapEffect.Techniques["GenerateShadowMap"];
            shadowMapEffect.Parameters["g_matViewProj"].SetValue(lightCameras[i].ViewProjectionMatrix);

            // Keep the renderer's frustum in step with the light camera.
            GameFrame.GameRenderer.SetViewFrustum(ref lightCameras[i].viewMatrix, ref lightCameras[i].projectionMatrix);

            // Render the objects (players etc) using the shadow map effect.
            shadowMapEffect.CurrentTechnique.Passes[0].Apply();

            // Draws every caster with eGenerateShadowMap into the viewport tile set above, using
            // the light camera's view-projection.
            CallRenders(PlayerIndex, eRenderPass.eGenerateShadowMap);
        }

        // Renders shadows onto screen.
        protected void RenderShadowOcclusion(RenderTarget2D depthTexture)
        {
            // Set the variables for rendering shadow occlusion.
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(ShadowOcclusionFS);
            // The target is cleared to white first, so it holds a defined value even when the
            // level-editing branch below returns before the shader runs.
            GameFrame.graphics.GraphicsDevice.Clear(Microsoft.Xna.Framework.Color.White);

            // In level editing, no occlusion is computed. The first player's camera and the
            // full-screen transform are restored and the target stays white.
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.LevelEditing)
            {
                Players[0].UpdateGameCamera();
                GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, false);

                return;
            }

            Matrix cameraInverseView = GameFrame.GameRenderer.InvView;

            float[] SplitDepths = splitDepths;

            // One full-screen occlusion pass, or two in split screen, each writing its own
            // half-size target.
            int SplitCount = 1;

            if (IsSplitScreen())
            {
                SplitCount = 2;
                SplitDepths = splitDepthsOneSplit;
            }


            if (NumSplits == 1)
            {
                SplitDepths = splitDepthsOneSplit;
            }

            for (int J = 0; J < SplitCount; J++)
            {
                // Generate shadow projection matrix.
                if (IsSplitScreen())
                {
                    // Each split view rebuilds the light cameras from its own player's camera,
                    // because the ones in lightCameras were last set for whichever view drew its
                    // shadow map last.
                    Players[J].UpdateGameCamera();

                    // Render to the left region of the backbuffer.
                    if (J == 0)
                    {
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Left, false);
                    }
                    // Render to the right region of the backbuffer.
                    else
                    {
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Right, false);
                    }

                    for (int i = 0; i < MaxNumSplits; i++)
                    {
                        // Generate shadow projection matrix.
                        float minZ = SplitDepths[i];
                        float maxZ = SplitDepths[i + 1];
                        lightCameras[i] = CalculateFrustum(GameFrame.GameRenderer.LightDir3, minZ, maxZ);
                    }

                    // Convert clip plane depths from view space to clip space.
                    for (int i = 0; i < MaxNumSplits; i++)
                    {
                        lightClipPlanes[i].X = -SplitDepths[i];
                        lightClipPlanes[i].Y = -SplitDepths[i + 1];
                        lightCameras[i].GetViewProjMatrix(out lightViewProjectionMatrices[i]);
                    }

                    // Set the extra clip plane depths to infinity.
                    if (NumSplits < MaxNumSplits)
                    {
                        // With one split, split 0's far plane becomes -2400 (SplitDepths[3]) and
                        // splits 1 and 2 shrink to -2400 to -2400. Every pixel out to 2400
                        // therefore falls into split 0.
                        lightClipPlanes[NumSplits - 1].Y = -SplitDepths[3];
                        for (int i = NumSplits; i < MaxNumSplits; i++)
                        {
                            lightClipPlanes[i].X = -SplitDepths[3];
                            lightClipPlanes[i].Y = -SplitDepths[3];
                        }
                    }

                    cameraInverseView = GameFrame.GameRenderer.InvView;
                    Matrix cameraView = GameFrame.GameRenderer.view;

                    GameFrame.GameRenderer.ViewFrustum.GetCorners(frustumCornersWS);
                    Vector3.Transform(frustumCornersWS, ref cameraView, frustumCornersVS);

                    for (int i = 0; i < 4; i++)
                        farFrustumCornersVS[i] = frustumCornersVS[i + 4];

                    // Set left split or right split variables.
                    if (J == 0)
                    {
                        // The left view writes ShadowOcclusion21 with a depth UV offset of 0. The
                        // right view uses an X offset of 0.5, the right half of DepthTexture,
                        // where its split viewport drew depth.
                        shadowMapEffect.Parameters["g_TexSplitMods"].SetValue(g_TexSplitMods21);
                        GameFrame.graphics.GraphicsDevice.SetRenderTarget(ShadowOcclusion21);
                        shadowMapEffect.Parameters["g_DepthTexUVMod"].SetValue(new Vector4(
                            0.0f, 0.0f, 2.0f, 1.0f));
                    }
                    else
                    {
                        shadowMapEffect.Parameters["g_TexSplitMods"].SetValue(g_TexSplitMods22);
                        GameFrame.graphics.GraphicsDevice.SetRenderTarget(ShadowOcclusion22);
                        shadowMapEffect.Parameters["g_DepthTexUVMod"].SetValue(new Vector4(0.50f, 0.0f, 2.0f, 1.0f));
                    }

                    // Split-screen shadow tiles are half the map size, and each occlusion target
                    // is half the full-screen size.
                    shadowMapEffect.Parameters["g_vShadowMapSize"].SetValue(new Vector2(ShadowMap.Width / 2, ShadowMap.Height / 2));
                    shadowMapEffect.Parameters["g_vOcclusionTextureSize"].SetValue(new Vector2(
                        ShadowOcclusionFS.Width / 2.0f, ShadowOcclusionFS.Height / 2.0f));
                }
                else
                {
                    // Full screen takes the camera of the player the fluid sim reports as local.
                    Players[FluidSim2.GetIndexOfLocalPlayer()].UpdateGameCamera();
                    GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, false);

                    for (int i = 0; i < MaxNumSplits; i++)
                    {
                        // Convert clip plane depths from view space to clip space.
                        lightClipPlanes[i].X = -SplitDepths[i];
                        lightClipPlanes[i].Y = -SplitDepths[i + 1];
                        lightCameras[i].GetViewProjMatrix(out lightViewProjectionMatrices[i]);
                    }

                    if (NumSplits == 1)
                    {
                        shadowMapEffect.Parameters["g_TexSplitMods"].SetValue(g_TexSplitMods1);
                    }
                    else if (NumSplits == 3)
                    {
                        shadowMapEffect.Parameters["g_TexSplitMods"].SetValue(g_TexSplitMods3);
                    }

                    // Set the shadow map size params.
                    if (NumSplits == 1)
                    {
                        shadowMapEffect.Parameters["g_vShadowMapSize"].SetValue(new Vector2(ShadowMap.Width, ShadowMap.Height));
                    }
                    else
                    {
                        shadowMapEffect.Parameters["g_vShadowMapSize"].SetValue(new Vector2(ShadowMap.Width / 2, ShadowMap.Height / 2));
                    }

                    // Set the shadow occlusion texture size params.
                    shadowMapEffect.Parameters["g_vOcclusionTextureSize"].SetValue(new Vector2(
                        ShadowOcclusionFS.Width, ShadowOcclusionFS.Height));
                    shadowMapEffect.Parameters["g_DepthTexUVMod"].SetValue(new Vector4(0.0f, 0.0f, 1.0f, 1.0f));
                }

                // Example: PCF3x3 is value 1, so one split uses technique 1 + 4 = 5 and three
                // splits use technique 1.
                if (NumSplits == 1)
                {
                    shadowMapEffect.CurrentTechnique = shadowOcclusionTechniques[(int)filteringType + 4];
                }
                else
                {

                    shadowMapEffect.CurrentTechnique = shadowOcclusionTechniques[(int)filteringType];
                }

                shadowMapEffect.Parameters["g_matInvView"].SetValue(cameraInverseView);

                shadowMapEffect.Parameters["g_matLightViewProj"].SetValue(lightViewProjectionMatrices);

                shadowMapEffect.Parameters["g_vFrustumCornersVS"].SetValue(farFrustumCornersVS);

                // The far depths of the four split slots, negated. Example with splitDepths: (-80,
                // -200, -2400, -2400).
                Vector4 clipPlaneDepth = new Vector4(
                    -SplitDepths[1], -SplitDepths[2], -SplitDepths[3], -SplitDepths[4]);
                shadowMapEffect.Parameters["g_vClipPlanesDepth"].SetValue(clipPlaneDepth);

                shadowMapEffect.Parameters["CASCADE_COUNT_FLAG"].SetValue(NumSplits);
                shadowMapEffect.Parameters["g_vClipPlanes"].SetValue(lightClipPlanes);

                shadowMapEffect.Parameters["ShadowMap"].SetValue(ShadowMap);
                shadowMapEffect.Parameters["DepthTexture"].SetValue(DepthTexture);



                // Lighting presets are offset by one, so a level with TextureSet 0 reads
                // PresetSettings[1]. Render uses the same offset for the light direction and
                // ambient value.
                shadowMapEffect.Parameters["g_ShadowDarkness"].SetValue(
                    LightingSettings.PresetSettings[CurLevelInfo.TextureSet + 1].ShadowDarkness);
                shadowMapEffect.Parameters["g_ShadowTint"].SetValue(new Vector4(1.0f, 1.0f, 1.0f, 1.0f));

                shadowMapEffect.Parameters["g_vTrueShadowMapSize"].SetValue(
                    new Vector2(ShadowMap.Width, ShadowMap.Height));
                shadowMapEffect.Parameters["g_bShowSplitColors"].SetValue(showCascadeSplits);

                shadowMapEffect.CurrentTechnique.Passes[0].Apply();
                fullScreenQuad.Draw(GameFrame.graphics.GraphicsDevice);
            }
        }

        // Calculate the dimensions of the light's orthographic frustum.
        protected OrthographicCamera CalculateFrustum(Vector3 LightDir, float minZ, float maxZ)
        {
            // Needs frustumCornersVS to hold the current camera's view-space corners;
            // DoShadowMapRender and the split-screen loop write them.
            Matrix cameraInverseView = GameFrame.GameRenderer.InvView;

            // Find the light's frustum for the current split.
            for (int i = 0; i < 4; i++)
                splitFrustumCornersVS[i] = frustumCornersVS[i + 4] * (minZ / GameFrame.GameRenderer.FarClip);

            // Far corners sit at depth FarClip, so scaling them by depth / FarClip moves them to
            // the split's near plane (corners 0 to 3) or far plane (corners 4 to 7). Example: with
            // FarClip 2400, minZ 80 scales the far corners by 1/30.
            for (int i = 4; i < 8; i++)
                splitFrustumCornersVS[i] = frustumCornersVS[i] * (maxZ / GameFrame.GameRenderer.FarClip);

            // Calculate the frustum's corners in world space.
            Vector3.Transform(splitFrustumCornersVS, ref cameraInverseView, frustumCornersWS);

            // Calculate the frustum center.
            Vector3 frustumCenter = new Vector3(0, 0, 0);
            for (int i = 0; i < 8; i++)
                frustumCenter += frustumCornersWS[i];
            frustumCenter /= 8.0f;

            // The light is pulled back by the larger of the split's depth range and its far-edge
            // width, plus g_ViewBodge. Example: a split from 80 to 200 with a 150-wide far edge
            // gives max(120, 150) + 50 = 200 units.
            float xdiff = maxZ - minZ;
            float zdiff = Vector3.Distance(splitFrustumCornersVS[4], splitFrustumCornersVS[5]);
            // Need to increase precision by using range between splits not furthest point in between splits
            //    (bubbles and highedge wing cut shadows).
            float MaxSceneDim = MathHelper.Max(xdiff, zdiff);
            // Need to use further back pos in all cases or may miss shadow casters behind?
            Vector3 shadowCameraPos = frustumCenter - LightDir * (MaxSceneDim + g_ViewBodge);

            // Uses the game camera's up vector as the light's up. A light direction parallel to it
            // would leave the look-at matrix without a defined orientation.
            Matrix lightMatrix = Matrix.CreateLookAt(shadowCameraPos, frustumCenter, GameFrame.GameCamera.mUp);

            // Maximise precision.
            // Because we're using an orthographic projection, we can transform the world space corner points
            // of the view frustum into light space and compute our bounding box from there (rather than light view space).
            Vector3.Transform(frustumCornersWS, ref lightMatrix, frustumCornersLS);

            // Axis-aligned bounds of the eight corners in light space, starting from corner 0. A
            // value cannot be above max and below min at the same time, so the else-if does not
            // skip any bound.
            Vector3 min = frustumCornersLS[0];
            Vector3 max = frustumCornersLS[0];
            for (int i = 0; i < 8; i++)
            {
                if (frustumCornersLS[i].X > max.X)
                    max.X = frustumCornersLS[i].X;
                else if (frustumCornersLS[i].X < min.X)
                    min.X = frustumCornersLS[i].X;

                if (frustumCornersLS[i].Y > max.Y)
                    max.Y = frustumCornersLS[i].Y;
                else if (frustumCornersLS[i].Y < min.Y)
                    min.Y = frustumCornersLS[i].Y;

                if (frustumCornersLS[i].Z > max.Z)
                    max.Z = frustumCornersLS[i].Z;
                else if (frustumCornersLS[i].Z < min.Z)
                    min.Z = frustumCornersLS[i].Z;
            }

            // Create and return orthographic camera:
            OrthographicCamera lightCamera = new OrthographicCamera(min.X, max.X, min.Y, max.Y, -max.Z - nearClipOffset, -min.Z);
            // The orthographic camera looks down negative Z in light space, so its near plane is
            // -max.Z - nearClipOffset and its far plane is -min.Z. Example: corner Z values from
            // -300 to -20 give a near plane of -180 and a far plane of 300.
            lightCamera.SetViewMatrix(ref lightMatrix);
            return lightCamera;
        }

        /// <summary>
        /// Edge-detect settings. edgewidth is in pixels and is divided by the render size to get UV
        /// units. IntroDepthThreshold replaces DepthThreshold while WaitTime is above
        /// Player.WaitTimeFinalCutTime.
        /// </summary>
        float edgewidth = 0.5f;
        float EdgeIntensity = 300;
        float DepthThreshold = 0.01f;
        float IntroDepthThreshold = 0.02f;

        static float blurAmount = 3.0f;
        static float distblurAmount = 1.0f;

        /// <summary>
        /// Uploads a 3x3 tent filter with weights 1-2-1 across and down that sum to 16/16 = 1. The
        /// offsets are 1.5 texels apart, with dx and dy being one texel in UV units.
        /// </summary>
        void SetBlurEffectParameters(float dx, float dy)
        {
            EffectParameter weightsParameter, offsetsParameter;

            weightsParameter = EdgeDetect.Parameters["SampleWeights"];
            offsetsParameter = EdgeDetect.Parameters["SampleOffsets"];

            // 3x3 tent filter.
            float[] sampleW = { 1.0f / 16.0f, 2.0f / 16.0f, 1.0f / 16.0f,
                                2.0f / 16.0f, 4.0f / 16.0f, 2.0f / 16.0f,
                                1.0f / 16.0f, 2.0f / 16.0f, 1.0f / 16.0f };

            Vector2[] sampleO = { new Vector2(-1.5f * dx, -1.5f * dy), new Vector2(0.0f * dx, -1.5f * dy), new Vector2(1.5f * dx, -1.5f * dy),
                                new Vector2(-1.5f * dx, 0.0f * dy), new Vector2(0 * dx, 0 * dy), new Vector2(1.5f * dx, 0.0f * dy),
                                new Vector2(-1.5f * dx, 1.5f * dy), new Vector2(0.0f * dx, 1.5f * dy), new Vector2(1.5f * dx, 1.5f * dy)};

            // Tell the effect about our new filter settings.
            weightsParameter.SetValue(sampleW);
            offsetsParameter.SetValue(sampleO);
        }


        /// <summary>
        /// Evaluates a single point on the gaussian falloff curve.
        /// Used for setting up the blur filter weightings.
        /// </summary>
        static float ComputeGaussian(float n)
        {
            // Computes exp(-n^2 / (2 b^2)) / sqrt(2 pi b), with b = blurAmount. At n = 0 and b = 3
            // that is 1 / sqrt(6 pi), about 0.230.
            return (float)(1.0 / Math.Sqrt(2 * Math.PI * blurAmount) *
                           Math.Exp(-(n * n) / (2 * blurAmount * blurAmount)));
        }

        /// <summary>
        /// Offline, always 0. Online, the position of the first local gamer in AllGamers, which
        /// matches the Players index because StartNewGame adds one Player per gamer in that order.
        /// If no gamer is local it returns 0.
        /// </summary>
        public int LocalPlayerIndex()
        {
            int RetVal = 0;

            // For online, we need to find the local player
            if (NetworkGame)
            {
                int Index = 0;
                foreach (NetworkGamer gamer in GameNet.NetSession.AllGamers)
                {
                    if (gamer.IsLocal)
                    {
                        RetVal = Index;
                        break;
                    }
                    Index++;
                }
            }

            return RetVal;
        }

        /// <summary>
        /// Per frame: copies WaitTime, draws the base, and, when a race is active, sets lighting
        /// from the level preset. It then renders the off-screen targets, fills DepthTexture,
        /// builds the shadow map and occlusion, and draws the lit scene into MenuRenderTarget2.
        /// After that it can edge-detect into PostToonLines, then draws the HUD and the fade. In
        /// split screen the depth, shadow and main passes repeat for Players[0] and Players[1] in
        /// the left and right viewports.
        /// </summary>
        public override void Render()
        {
            RenderWaitTime = WaitTime;
            base.Render();

            Game.MenuMan.SetFinalRenderTarget(Game.MenuMan.MenuRenderTarget2);

            if (!Active)
                return;

            if (CurLevelInfo != null)
            {
                // The level's preset sets the light direction, which is normalised in place, and
                // the ambient value before SetPerFrameDefaults runs.
                GameFrame.GameRenderer.LightDir = LightingSettings.PresetSettings[1 + CurLevelInfo.TextureSet].LightDir;
                SafeNormalize(ref GameFrame.GameRenderer.LightDir);
                GameFrame.GameRenderer.AmbientColVal = LightingSettings.PresetSettings[1 + CurLevelInfo.TextureSet].AmbientVal;
            }

            GameFrame.GameRenderer.SetPerFrameDefaults();

            // Update default transform etc.
            if (Players.Count > 0)
            {
                Players[FluidSim2.GetIndexOfLocalPlayer()].UpdateGameCamera();
            }

            GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, true);

            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            // Render everything that we need in target render targets:
            DoNonFullScreenRenderTargetRenders();

            GameFrame.graphics.GraphicsDevice.SetRenderTarget(DepthTexture);
            GameFrame.graphics.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Vector4(1), 1, 0);
            GameFrame.graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            if (IsSplitScreen())
            {
                // Render depth map opaques
                for (int i = 0; i < 2; i++)
                {
                    Players[i].UpdateGameCamera();
                    if (i == 0)
                    {
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Left, true);
                    }
                    else
                    {
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Right, true);
                    }

                    // Update the projected screen positions:
                    Players[i].ProjScreenPos = GameFrame.graphics.GraphicsDevice.Viewport.Project(
                        new Vector3(Players[i].RenderPos, 0),
                        GameFrame.GameRenderer.projection,
                        GameFrame.GameRenderer.view,
                        Matrix.Identity);
                    CallRenders(i, eRenderPass.eDepth);
                }

                // Both views share one ShadowMap, which is cleared once here; RenderShadowMap
                // gives each player its own tile.
                PrepareShadowMapRender();
                for (int i = 0; i < 2; i++)
                {
                    Players[i].UpdateGameCamera();
                    if (i == 0)
                    {
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Left, false);
                    }
                    else
                    {
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Right, false);
                    }
                    DoShadowMapRender(GameFrame.GameRenderer.LightDir3, i);
                }
                EndShadowRender();

                GameFrame.graphics.GraphicsDevice.SetRenderTarget(Game.MenuMan.MenuRenderTarget2);
                GameFrame.graphics.GraphicsDevice.Clear(GameFrame.mClearColour);
                

                for (int i = 0; i < 2; i++)
                {
                    Players[i].UpdateGameCamera();
                    if (i == 0)
                    {
                        // Each view's main pass samples its own occlusion target, so
                        // ShadowOcclusion is switched before CallRenders.
                        ShadowOcclusion = ShadowOcclusion21;
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Left, true);
                    }
                    else
                    {
                        ShadowOcclusion = ShadowOcclusion22;
                        GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eVerticalSplit_Right, true);
                    }

                    // Update the projected screen positions:
                    Players[i].ProjScreenPos = GameFrame.graphics.GraphicsDevice.Viewport.Project(
                        new Vector3(Players[i].RenderPos, 0),
                        GameFrame.GameRenderer.projection,
                        GameFrame.GameRenderer.view,
                        Matrix.Identity);

                    CallRenders(i, eRenderPass.eMainLight);
                }
            }
            else
            {
                int IndexOfLocalPlayer = LocalPlayerIndex();
                if (Players.Count > IndexOfLocalPlayer)
                {
                    Players[IndexOfLocalPlayer].UpdateGameCamera();
                    GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, true);
                    Players[IndexOfLocalPlayer].ProjScreenPos = GameFrame.graphics.GraphicsDevice.Viewport.Project(
                                new Vector3(Players[IndexOfLocalPlayer].RenderPos, 0),
                                GameFrame.GameRenderer.projection,
                                GameFrame.GameRenderer.view,
                                Matrix.Identity);

                    ShadowOcclusion = ShadowOcclusionFS;
                    CallRenders(IndexOfLocalPlayer, eRenderPass.eDepth);

                    // Level editing skips shadow map generation. EndShadowRender still runs and
                    // leaves the occlusion target white, so the scene draws unshadowed.
                    if (GameFrame.GameCamera.mMode != Camera.CameraMode.LevelEditing)
                    {
                        // Cast the shadows onto the screen.
                        PrepareShadowMapRender();

                        // Render shadows into the shadow occlusion buffer.
                        DoShadowMapRender(GameFrame.GameRenderer.LightDir3, IndexOfLocalPlayer);

                        EndShadowRender();
                    }
                    else
                    {
                        EndShadowRender();
                    }
                }

                GameFrame.graphics.GraphicsDevice.SetRenderTarget(Game.MenuMan.MenuRenderTarget2);
                GameFrame.graphics.GraphicsDevice.Clear(GameFrame.mClearColour);

                // Render opaques.
                CallRenders(IndexOfLocalPlayer, eRenderPass.eMainLight);
            }

            GameFrame.GameRenderer.UpdateTransform(Renderer.eViewPortWindow.eFullScreen, true);

            if (!UseJSROutline)
            {
                {
                    // Set the GPU to render to the toon line post render target.
                    GameFrame.graphics.GraphicsDevice.SetRenderTarget(PostToonLines);

                    Vector2 RFSize = new Vector2(PostToonLines.Width, PostToonLines.Height);

                    // Edge width per axis in UV units. Example: 0.5 pixels over a 1280-wide target
                    // is about 0.00039.
                    Vector2 EdgeW = new Vector2(edgewidth / RFSize.X, edgewidth / RFSize.Y);

                    SetBlurEffectParameters(1.0f / RFSize.X, 1.0f / RFSize.Y);
                    EdgeDetect.Parameters["BlurAmount"].SetValue(blurAmount);
                    EdgeDetect.Parameters["DistBlurAmount"].SetValue(distblurAmount);
                    EdgeDetect.Parameters["DistortionTexture"].SetValue(DistortionMap);
                    EdgeDetect.Parameters["RandomMap"].SetValue(FluidSim2.randomTexture);
                    EdgeDetect.Parameters["EdgeWidthByRes"].SetValue(EdgeW);
                    EdgeDetect.Parameters["DepthTexture"].SetValue(DepthTexture);

                    EdgeDetect.Parameters["EdgeIntensity"].SetValue(EdgeIntensity);

                    // Make the screen a bit more fizzy when it comes in.
                    if (Game.GameMan.WaitTime > Player.WaitTimeFinalCutTime)
                    {
                        // A looser depth threshold applies while the intro camera is still
                        // running.
                        EdgeDetect.Parameters["DepthThreshold"].SetValue(IntroDepthThreshold);
                    }
                    else
                    {
                        EdgeDetect.Parameters["DepthThreshold"].SetValue(DepthThreshold);
                    }

                    EdgeDetect.Parameters["TintColor"].SetValue(Game.GameMan.JSROutlineCol);


                    GameFrame.graphics.GraphicsDevice.SamplerStates[1] = SamplerState.PointClamp;

                    // Draws MenuRenderTarget2 through EdgeDetect into PostToonLines with opaque
                    // blending and point sampling; PostToonLines then becomes the final target.
                    Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, 
                        SamplerState.PointClamp, null, null, EdgeDetect);
                    Rectangle RenderRect = new Rectangle(
                        0, 0, PostToonLines.Width, PostToonLines.Height);
                    Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.MenuRenderTarget2, RenderRect, Color.White);
                    Game.MenuMan.FontSpriteBatch.End();

                    // Set the new differing render target.
                    Game.MenuMan.SetFinalRenderTarget(PostToonLines);
                }
            }

            RenderFullScreenItems();

            // Render safe zone if enabled.
            RenderSafeZ();
        }

        // Render full screen items (HUD, transition icons etc):
        public void RenderFullScreenItems()
        {
            // Level editor (cam mode and cam mode only).
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.LevelEditing)
            {
                LevelEd.Render();
            }
            // Hud (non-level editor).
            else
            {
                Hud.Render();
            }

            // Render final score floaters stuff. Font:
            Game.MenuMan.FontSpriteBatch.Begin();
            RenderScoreFloaters();
	        
            // Render initial GreenScreen effect stuff. Needs to be here as it's a font render.
            if (LoadScreenFadeLevel > 0.005f)
            {
                // The last entry of the HUD's transition messages is drawn at the current
                // load-screen fade level; this must stay inside the font batch's Begin and End.
                Game.GameMan.Hud.DrawGreenScreen2(
                    Game.GameMan.Hud.TransMessage.Length - 1, LoadScreenFadeLevel);
            }
            Game.MenuMan.FontSpriteBatch.End();	
        }

        // Are we using the split screen views:
        public bool IsSplitScreen()
        {
            // Split views start only once RenderWaitTime falls below 2 seconds, so a split race
            // draws full screen during its intro. Using RenderWaitTime keeps the answer fixed for
            // the whole frame.
            if ((ViewType == eViewType.eSplitScreenVertical) 
                && (RenderWaitTime < 2.0f))
            {
                return true;
            }

            return false;
        }

        public override void PostProcessRender()
        {
            PostProcessManager.RenderBloom();
        }

        /// <summary>
        /// Runs on the main thread between update and render. It syncs fluid sim data, culls
        /// expired floaters, handles a pending death cut, and refreshes player render state and
        /// cameras. When no race is active, this is where a finished background load becomes live.
        /// </summary>
        public override void UpdateRenderStructs()
        {
            if (Active)
            {
                // Update vorton system structs.
                FluidSim2.ThreadSafeUpdate();
                // Update temporary render structs.
                FluidSim2.UpdateRenderStructs();

                // Cull finished score floaters.
                CullScoreFloaters();

                // Death cut.
                if (Active && !Paused && !Hud.DialogActive && DeathPauseTimer >= 0)
                {
                    // The timer is reset first so the cut runs only once. The loop then waits
                    // until VortonThreadRunning is false before EndGame clears the worlds. The
                    // next menu depends on whether the race was online, single-player or local
                    // multiplayer.
                    DeathPauseTimer = -1;
                    while (FluidSim2.VortonThreadRunning)
                    {
                        Thread.Sleep(3);
                    }
                    EndGame();
                    if (Game.GameMan.NetworkGame)
                    {
                        Game.MenuMan.ScreenToProgressTo = Game.MenuMan.LobbyMenu;
                    }
                    else if (SinglePlayerRace())
                    {
                        Game.MenuMan.ScreenToProgressTo = Game.MenuMan.SPSelectionScreen;
                    }
                    else
                    {
                        Game.MenuMan.ScreenToProgressTo = Game.MenuMan.MPSelectionScreen;
                    }
                    Game.MenuMan.ChangeToScreen(Game.MenuMan.GameChoiceScreen);
                }

                // Update player scenes:
                for (int i = 0; i < Players.Count; i++)
                {
                    Player _player = Players[i];

                    _player.UpdateRenderStructs();
                    _player.UpdateCamera();
                }
                if (GameFrame.GameCamera.mMode == Camera.CameraMode.LevelEditing && Active)
                {
                    LevelEd.UpdateCamera();
                }
            }
            else if (SecondLoadingCompletedFlag)
            {
                // Consuming the flag here turns the race on from the main thread, after
                // StartNewGame has completely finished on the loading thread.
                Active = true;
                Paused = false;
                SecondLoadingCompleted = true;
                SecondLoadingCompletedFlag = false;
            }
        }

        // Returns true if we should be disabling aspects of the rendering due to a transition:
        public bool WipeOrFadeActive()
        {
            if (WipeLevel > 0 || FadeLevel > 0)
            {
                return true;
            }
            return false;
        }

        private void SetTrackVolumeTo(Cue Track, float Volume)
        {
            if (Track != null)
            {
                Track.SetVariable("CueVolume", Volume);
            }
        }

        /// <summary>
        /// Starts a fade by lowering MusicFadeLevel below 1 by one frame's time. DoTestMusicFade
        /// keeps lowering it, and after about one second of game time stops the current cue and
        /// plays the given one. Calling this again during a fade lowers the level one more step and
        /// replaces the waiting cue.
        /// </summary>
        public void FadeOutMusic(Cue _NextMusicCue)
        {
            MusicFadeLevel -= Game.GameMan.ElapsedGameTime();
            NextMusicCue = _NextMusicCue;
        }

        /// <summary>
        /// The music category volume is MusicVolume squared times the fade level. Example: volume
        /// 0.8 at fade 0.5 gives 0.64 times 0.5 = 0.32.
        /// </summary>
        void DoTestMusicFade()
        {
            if (MusicFadeLevel < 1)
            {
                MusicFadeLevel -= Game.GameMan.ElapsedGameTime();
                if (MusicFadeLevel < 0)
                {
                    if (MusicCue != null)
                    {
                        MusicCue.Stop(AudioStopOptions.Immediate);
                    }

                    MusicFadeLevel = 1.0f;
                    if (NextMusicCue != null)
                    {
                        MusicCue = NextMusicCue;
                        MusicCue.Play();
                    }
                }
                MusicCategory = audioEngine.GetCategory("Music");
                MusicCategory.SetVolume(GameFrame.GameSettings.MusicVolume * GameFrame.GameSettings.MusicVolume * MusicFadeLevel);
            }
        }

        public bool DisplayTutorials()
        {
            return false;
        }

        private bool LevelClear()
        {
            return true;
        }

        /// <summary>
        /// For each player: find the nearest spline point, on the main course or on any path, among
        /// those leading to the next checkpoint. Then decide whether the player has passed it, flag
        /// local humans facing backwards while racing, and set DistToLapEnd as the estimated
        /// distance to that checkpoint. Finally it sorts PlayerListForPositions and writes
        /// RacePosition as 1, 2, 3 and so on.
        /// </summary>
        void AssessPlayerPositions()
        {
            // For each player:
            foreach (Player play in Players)
            {
                // What's the shortest distance to the next checkpoint?
                // Storing closest in here, as well as the associated distance.
                play.IsGoingWrongWay = false;

                float ShortestDist = System.Single.MaxValue;

                // The target checkpoint wraps around. Example: with 5 checkpoints and
                // CurCheckPoint 4, the target is checkpoint 0.
                int TargetChkPt = play.CurCheckPoint + 1;
                if (TargetChkPt >= CurLevelInfo.Checkpoints.Count)
                {
                    TargetChkPt = 0;
                }
                int SpInd = 0;
                LevelEditor.Path BestPath = null;

                // Main course spline pts.
                for (int i = 0; i < CurLevelInfo.Splinepoints.Count; i++)
                {
                    // Only spline points whose NextCheckpoint is the target checkpoint are
                    // candidates, so points from other sections of the course are ignored.
                    if (CurLevelInfo.Splinepoints[i].NextCheckpoint == TargetChkPt)
                    {
                        Vector3 Diff = CurLevelInfo.Splinepoints[i].Point -
                            new Vector3(play.Pos, 0);

                        float Dist = Diff.Length();
                        if (Dist < ShortestDist)
                        {
                            ShortestDist = Dist;
                            SpInd = i;
                        }
                    }
                }

                // Path spline pts.
                for (int i = 0; i < CurLevelInfo.PathPoints.Count; i++)
                {
                    // A path point wins only if it is closer than every candidate found so far.
                    // BestPath then records which path, and SpInd becomes an index into that
                    // path's own list rather than the main spline.
                    for (int j = 0; j < CurLevelInfo.PathPoints[i].Splinepoints.Count; j++)
                    {
                        if (CurLevelInfo.PathPoints[i].Splinepoints[j].NextCheckpoint == TargetChkPt)
                        {
                            Vector3 Diff = CurLevelInfo.PathPoints[i].Splinepoints[j].Point -
                                new Vector3(play.Pos, 0);

                            float Dist = Diff.Length();
                            if (Dist < ShortestDist)
                            {
                                ShortestDist = Dist;
                                SpInd = j;
                                BestPath = CurLevelInfo.PathPoints[i];
                            }
                        }
                    }
                }

                // Handle levels without spline pts by using the
                // centre of the target checkpoint:
                if (Game.GameMan.CurLevelInfo.Splinepoints.Count == 0)
                {
                    // With no main spline, the distance is the straight line from the player to
                    // the midpoint of the target checkpoint's Begin-End segment.
                    Vector3 TargCPosCentre = CurLevelInfo.Checkpoints[TargetChkPt].Begin +
                        0.5f * (CurLevelInfo.Checkpoints[TargetChkPt].End - CurLevelInfo.Checkpoints[TargetChkPt].Begin);

                    Vector3 Diff = TargCPosCentre - new Vector3(play.Pos, 0);
                    float Dist = Diff.Length();

                    play.DistToLapEnd = Dist;
                }
                else
                {
                    // If we didn't hit a path.
                    if (BestPath == null)
                    {
                        // Determine position along path with dot product
                        // search for which spline pt "viewing" player so we can
                        // also resolve distance to the last checkpoint:
                        int PrevSpIndex = SpInd - 1;
                        // Index 0 wraps to the last main spline point, so the course is treated as
                        // a loop.
                        if (PrevSpIndex < 0)
                        {
                            PrevSpIndex = Game.GameMan.CurLevelInfo.Splinepoints.Count - 1;
                        }

                        // Hypot points from the previous spline point to the player, and Opposite
                        // from the nearest point to the player. A negative dot after normalising
                        // means the nearest point is still ahead, so the previous one is current.
                        // Example: previous at x 0, nearest at x 100, player at x 60 gives (1,0)
                        // and (-1,0), dot -1, so CurSpIndex = PrevSpIndex.
                        Vector3 Hypot = new Vector3(play.Pos, 0) - Game.GameMan.CurLevelInfo.Splinepoints[PrevSpIndex].Point;
                        Vector3 Opposite = new Vector3(play.Pos, 0) - Game.GameMan.CurLevelInfo.Splinepoints[SpInd].Point;

                        SafeNormalize(ref Hypot);
                        SafeNormalize(ref Opposite);

                        float DotDef = Vector3.Dot(Opposite, Hypot);

                        int CurSpIndex = 0;
                        if (DotDef < 0.0f)
                        {
                            CurSpIndex = PrevSpIndex;
                        }
                        else
                        {
                            CurSpIndex = SpInd;
                        }

                        // Player's pointing wrong way, may want better check than this.
                        if (play.PadIndex >= 0 && play.IsLocal && play.PlayerRaceState == eGameState.InProgress)
                        {
                            // The track direction is the segment from the previous spline point to
                            // the nearest one; the ship's facing is local +X rotated by the body
                            // angle and flattened to the plane.
                            Vector3 Forward = Game.GameMan.CurLevelInfo.Splinepoints[SpInd].Point -
                                Game.GameMan.CurLevelInfo.Splinepoints[PrevSpIndex].Point;

                            SafeNormalize(ref Forward);

                            Vector3 PlayFacing = new Vector3(1, 0, 0);

                            Matrix RotMat = Matrix.CreateRotationZ(play.PhysBody.Rotation);

                            Vector3.Transform(ref PlayFacing, ref RotMat, out PlayFacing);
                            PlayFacing.Z = 0;
                            SafeNormalize(ref PlayFacing);

                            float Dot = Vector3.Dot(PlayFacing, Forward);

                            // A dot product below -0.4 means the ship faces more than about 114
                            // degrees away from the track direction. GoingWrongWayTimer then
                            // accumulates below.
                            if (Dot < -0.4f)
                            {
                                play.IsGoingWrongWay = true;
                            }
                        }

                        int NextSpIndex = CurSpIndex + 1;
                        if (NextSpIndex >= Game.GameMan.CurLevelInfo.Splinepoints.Count)
                        {
                            NextSpIndex = 0;
                        }

                        // If the next spline point still leads to the target checkpoint, the
                        // distance is the straight line to that point plus its stored
                        // DistToCheckpoint. Otherwise it is the straight line to the checkpoint
                        // centre.
                        if (Game.GameMan.CurLevelInfo.Splinepoints[NextSpIndex].NextCheckpoint == TargetChkPt)
                        {
                            // Distance to the next spline pt plus its distance to the checkpoint.
                            Vector3 Diff = CurLevelInfo.Splinepoints[NextSpIndex].Point - new Vector3(play.Pos, 0);
                            float Dist = Diff.Length();

                            play.DistToLapEnd = CurLevelInfo.Splinepoints[NextSpIndex].DistToCheckpoint
                                + Dist;
                        }
                        else
                        {
                            // Calc distance to the target checkpoint centre.
                            Vector3 TargCPosCentre = CurLevelInfo.Checkpoints[TargetChkPt].Begin +
                                0.5f * (CurLevelInfo.Checkpoints[TargetChkPt].End - CurLevelInfo.Checkpoints[TargetChkPt].Begin);

                            Vector3 Diff = TargCPosCentre - new Vector3(play.Pos, 0);
                            float Dist = Diff.Length();

                            play.DistToLapEnd = Dist;
                        }
                    }
                    else
                    {
                        // Determine position along path with dot product
                        // search for which spline pt "viewing" player so we can
                        // also resolve distance to the last checkpoint:
                        int PrevSpIndex = SpInd - 1;
                        Vector3 PrevPos;
                        // At the start of a path, the previous point is the main spline point the
                        // path leaves from (FirstPt). Past its end, the next point is the main
                        // spline point it rejoins (LastPt).
                        if (PrevSpIndex < 0)
                        {
                            PrevPos = Game.GameMan.CurLevelInfo.Splinepoints[BestPath.FirstPt].Point;
                        }
                        else
                        {
                            PrevPos = BestPath.Splinepoints[PrevSpIndex].Point;
                        }

                        Vector3 Hypot = new Vector3(play.Pos, 0) - PrevPos;
                        Vector3 Opposite = new Vector3(play.Pos, 0) - BestPath.Splinepoints[SpInd].Point;

                        SafeNormalize(ref Hypot);
                        SafeNormalize(ref Opposite);

                        float DotDef = Vector3.Dot(Opposite, Hypot);

                        int CurSpIndex = 0;
                        // When PrevSpIndex is -1 and is chosen, NextSpIndex becomes 0, the path's
                        // first point.
                        if (DotDef < 0.0f)
                        {
                            CurSpIndex = PrevSpIndex;
                        }
                        else
                        {
                            CurSpIndex = SpInd;
                        }

                        LevelEditor.SplinePoint NextSp;
                        int NextSpIndex = CurSpIndex + 1;
                        if (NextSpIndex >= BestPath.Splinepoints.Count)
                        {
                            NextSp = Game.GameMan.CurLevelInfo.Splinepoints[BestPath.LastPt];
                        }
                        else
                        {
                            NextSp = BestPath.Splinepoints[NextSpIndex];
                        }

                        // Player's pointing wrong way, may want better check than this.
                        if (play.PadIndex >= 0 && play.IsLocal && play.PlayerRaceState == eGameState.InProgress)
                        {
                            Vector3 Forward = NextSp.Point - PrevPos;

                            SafeNormalize(ref Forward);

                            Vector3 PlayFacing = new Vector3(1, 0, 0);

                            Matrix RotMat = Matrix.CreateRotationZ(play.PhysBody.Rotation);

                            Vector3.Transform(ref PlayFacing, ref RotMat, out PlayFacing);
                            PlayFacing.Z = 0;
                            SafeNormalize(ref PlayFacing);

                            float Dot = Vector3.Dot(PlayFacing, Forward);

                            if (Dot < -0.4f)
                            {
                                play.IsGoingWrongWay = true;
                            }
                        }

                        if (NextSp.NextCheckpoint == TargetChkPt)
                        {
                            // Distance to the next spline pt plus its distance to the checkpoint.
                            Vector3 Diff = NextSp.Point - new Vector3(play.Pos, 0);
                            float Dist = Diff.Length();

                            play.DistToLapEnd = NextSp.DistToCheckpoint
                                + Dist;
                        }
                        else
                        {
                            // Calc distance to the target checkpoint centre.
                            Vector3 TargCPosCentre = CurLevelInfo.Checkpoints[TargetChkPt].Begin +
                                0.5f * (CurLevelInfo.Checkpoints[TargetChkPt].End - CurLevelInfo.Checkpoints[TargetChkPt].Begin);

                            Vector3 Diff = TargCPosCentre - new Vector3(play.Pos, 0);
                            float Dist = Diff.Length();

                            play.DistToLapEnd = Dist;
                        }
                    }
                }

                // Handling going the wrong way.
                if (play.IsGoingWrongWay)
                {
                    // The timer grows while the player faces the wrong way and resets to zero on
                    // the first frame they do not.
                    play.GoingWrongWayTimer += ElapsedGameTime();
                }
                else
                {
                    play.GoingWrongWayTimer = 0.0f;
                }
            }

            if (Game.GameMan.NetworkGame)
            {
                // Online, finished players' FinalRacePosition is set from their sorted rank, so
                // the first finisher in sort order gets 1. Offline, the stored FinalRacePosition
                // is compared as it stands.
                PlayerListForPositions.Sort(new PlayerPositionComparer_NoFinPos());

                for (int i = 0; i < PlayerListForPositions.Count; i++)
                {
                    if (PlayerListForPositions[i].PlayerRaceState == eGameState.PostGame)
                    {
                        PlayerListForPositions[i].FinalRacePosition = i + 1;
                    }
                }
            }
            else
            {
                PlayerListForPositions.Sort(new PlayerPositionComparer());
            }

            // Ranks are written from the sorted order, so RacePosition is 1-based and unique
            // across the list.
            for (int i = 0; i < PlayerListForPositions.Count; i++)
            {
                PlayerListForPositions[i].RacePosition = (i + 1);
            }
        }

        /// <summary>
        /// Thread-pool entry point. It steps the world Update passed in, using the current scaled
        /// time, and only then sets PhysicsUpdateCompleted. Because the flag is set last, the main
        /// thread cannot continue until Step has returned.
        /// </summary>
        static void PhysicsUpdateProc(object PhysWorld)
        {
            World PhysW = (World)PhysWorld;
            PhysW.Step(Game.GameMan.ElapsedGameTime());

            PhysicsUpdateCompleted = true;
        }

        /// <summary>
        /// Advances any music fade before the audio engine's per-frame update, so new volume
        /// settings apply in the same frame.
        /// </summary>
        void AudioUpdateProc()
        {
            // Test music fade.
            DoTestMusicFade();

            audioEngine.Update();
        }

        /// <summary>
        /// Per frame: measure and clamp the frame time, update the base and the network, then,
        /// while a race is active, poll input, run the countdown, update objects and the editor,
        /// and start physics. Positions and particles are assessed while physics runs, then audio
        /// updates, the code waits for physics, and pause and editor buttons are handled. Players
        /// and the height map update last. Audio is updated exactly once per frame on either path.
        /// </summary>
        public override void Update()
        {
            // The below code needs to happen, even outside of the if active 
            // to ensure smooth transition from pre game to in game.
            LastFrameTime = GameTimer.ElapsedMilliseconds * 0.001f;
            // Fixed time stepper for framerate slow down:
            if (LastFrameTime > 0.066f)
                LastFrameTime = 0.066f;

            // The timer restarts right after being read, so the next frame measures only its own
            // time.
            GameTimer.Stop();
            GameTimer.Reset();
            GameTimer.Start();
            base.Update();

            bool AudioUpdated = false;

            if (NetworkGame)
            {
                GameNet.UpdateNetworkGame();
            }

            if (Active)
            {
                // Update controllers
                UpdateControllers();

                if (GameState == GameManager.eGameState.WaitingForStart && !Paused)
                {
                    float OldWaitTime = WaitTime;
                    WaitTime -= Game.GameMan.ElapsedGameTime();
                    Vector2 TextPos = new Vector2(Game.MenuMan.GetRenderWidth() * 0.5f, 200);
                    // Wait for all human (non-AI) players to hit ready.
                    if (NetworkGame && OldWaitTime > 5.0f && WaitTime <= 5.0f)
                    {
                        // Online, when the countdown crosses 5 seconds and not every human is
                        // ready, it jumps back to 12 seconds and waits again.
                        if (!GameNet.EverybodyReady())
                        {
                            WaitTime = 12.0f;
                        }
                    }

                    // Each event fires on the one frame where WaitTime crosses its threshold,
                    // found by comparing with OldWaitTime, so even a long frame fires it exactly
                    // once. Example: going from 3.52 to 3.46 crosses 3.5 and plays the 321Go cue.
                    if (OldWaitTime > 3.5f && WaitTime <= 3.5f)
                    {
                        GameEventCue = GameSoundBank.GetCue("321Go");
                        GameEventCue.Play();
                    }

                    // Number floaters 3, 2 and 1 appear at 3.3, 2.3 and 1.3 seconds. The else-if
                    // chain lets only one be added per frame.
                    if (OldWaitTime > 3.3f && WaitTime <= 3.3f)
                    {
                        ScoreFloater ScoreFloat = new ScoreFloater();
                        ScoreFloat.Score = 3;
                        ScoreFloat.Pos = TextPos;
                        ScoreFloat.Timer = ScoreFloater.MaxTimer;
                        ScoreFloat.Index = -1;
                        Game.GameMan.ActiveScoreFloaters.Add(ScoreFloat);
                    }
                    else if (OldWaitTime > 2.3f && WaitTime <= 2.3f)
                    {
                        ScoreFloater ScoreFloat = new ScoreFloater();
                        ScoreFloat.Score = 2;
                        ScoreFloat.Pos = TextPos;
                        ScoreFloat.Timer = ScoreFloater.MaxTimer;
                        ScoreFloat.Index = -1;
                        Game.GameMan.ActiveScoreFloaters.Add(ScoreFloat);
                    }
                    else if (OldWaitTime > 1.3f && WaitTime <= 1.3f)
                    {
                        ScoreFloater ScoreFloat = new ScoreFloater();
                        ScoreFloat.Score = 1;
                        ScoreFloat.Pos = TextPos;
                        ScoreFloat.Timer = ScoreFloater.MaxTimer;
                        ScoreFloat.Index = -1;
                        Game.GameMan.ActiveScoreFloaters.Add(ScoreFloat);
                    }

                    // At 1.49 seconds the second cue plays only if no countdown cue exists or the
                    // first one has stopped or is stopping.
                    if (OldWaitTime > 1.49f && WaitTime <= 1.49f)
                    {
                        if (GameEventCue == null ||
                            (GameEventCue.IsStopped) ||
                            (GameEventCue.IsStopping))
                        {
                            GameEventCue = GameSoundBank.GetCue("1,Go!");
                            GameEventCue.Play();
                        }
                    }

                    // Reaching zero starts the race: the race state and every player switch to
                    // InProgress, the race timer starts and a GO! floater appears. The wait block
                    // is not entered again once the state has changed.
                    if (WaitTime <= 0.0f)
                    {
                        GameState = eGameState.InProgress;
                        RaceTimer.Start();
                        foreach (Player play in Players)
                        {
                            play.PlayerRaceState = eGameState.InProgress;
                        }

                        ScoreFloater ScoreFloat = new ScoreFloater();
                        ScoreFloat.Message = "GO!";
                        ScoreFloat.Score = 0;
                        ScoreFloat.Pos = TextPos;
                        ScoreFloat.Timer = ScoreFloater.MaxTimer;
                        ScoreFloat.Index = -1;
                        Game.GameMan.ActiveScoreFloaters.Add(ScoreFloat);
                    }
                }

                // Counts down on every unpaused frame while the value is 0 or above; the value can
                // end slightly negative.
                if (LoadScreenFadeLevel >= 0 && !Paused)
                {
                    LoadScreenFadeLevel -= Game.GameMan.ElapsedGameTime();
                }

                if (!DisplayedInitialMessage && DisplayTutorials())
                {
                    DisplayedInitialMessage = true;
                    DontFireOnNextAPress = true;
                }

                if (!Paused)
                {
                    // New scenegraph style update allscene.
                    ObjectManager.Update();

                    // Update the barrier velocities.
                    FluidSim2.UpdateBarriers();
                }

                // Update the level editor (which is disabled when not in its "camera mode"):
                LevelEd.Update();

                if (Paused || Hud.DialogActive)
                {
                    foreach (Player _play in Players)
                    {
                        _play.PauseAudioLoops();
                    }
                }

                if (!Paused && !Hud.DialogActive)
                {
                    // Handle the score floater thing.
                    UpdateScoreFloaters();

                    // Cleared before the step is queued, so the wait loop below cannot pass until
                    // this frame's step has finished.
                    PhysicsUpdateCompleted = false;

                    if (RunPhysicsThreaded)
                    {
                        // The step runs on a pool thread while AssessPlayerPositions and the
                        // particle updates run on the main thread.
                        System.Threading.ThreadPool.QueueUserWorkItem(PhysicsUpdateProc, GameWorld);
                    }
                    else
                    {
                        GameWorld.Step(Game.GameMan.ElapsedGameTime());
                        PhysicsUpdateCompleted = true;
                    }

                    // Assess the player positions:
                    AssessPlayerPositions();

                    WakeParticles.Update(GameFrame.CurrentGameTime);
                    BoostParticles.Update(GameFrame.CurrentGameTime);
                    DistortionParticles.Update(GameFrame.CurrentGameTime);
                    SideWakeParticles.Update(GameFrame.CurrentGameTime);
                    SmokeParticles.Update(GameFrame.CurrentGameTime);
                    FireParticles.Update(GameFrame.CurrentGameTime);
                }

                AudioUpdateProc();
                AudioUpdated = true;

                // Join the thread.
                while (PhysicsUpdateCompleted == false)
                {
                    // Waits in 1 ms sleeps. When paused, no step was queued and the flag is still
                    // true from the last frame, so the loop ends at once.
                    Thread.Sleep(1);
                }

                if (Hud.DialogActive == false)
                {
                    if (Game.MenuMan.CurrentScreen == Game.MenuMan.InGameMenu)
                    {
                        // Guide is visible - kill input.
                        if (Game.GameMan.Paused == false && Guide.IsVisible == true && Game.GameMan.NetworkGame == false)
                        {
                            StopRumble();
                            // Trigger the pause menu.
                            Game.MenuMan.CurrentScreen.IsHidden = false;
                            Game.GameMan.Paused = true;
                            RaceTimer.Stop();
                        }

                        foreach (Player _player in Players)
                        {
                            // A new menu press from a human still racing does one of three things.
                            // From a non-normal camera it returns to normal and opens the pause
                            // menu. If the pause menu is showing, it closes the menu and unpauses.
                            // Otherwise it opens the pause menu. Online, the menu is shown but the
                            // game and race timer are never paused.
                            if (_player.PadIndex >= 0 && _player.PlayerRaceState != eGameState.PostGame &&
                                    (_player.Controller.PadState.ButState & (int)Input.GameButs.ButMenu) > 0 &&
                                    (_player.Controller.LastPadState.ButState & (int)Input.GameButs.ButMenu) == 0)
                            {
                                if (GameFrame.GameCamera.mMode != Camera.CameraMode.Normal)
                                {
                                    GameFrame.GameCamera.mMode = Camera.CameraMode.Normal;
                                    StopRumble();

                                    Game.MenuMan.CurrentScreen.IsHidden = false;
                                    if (!NetworkGame)
                                    {
                                        Game.GameMan.Paused = true;
                                        RaceTimer.Stop();
                                    }
                                }
                                else if (Game.MenuMan.CurrentScreen.IsHidden == false)
                                {
                                    // Hide the pause menu.
                                    Game.MenuMan.CurrentScreen.IsHidden = true;

                                    // Unpause.
                                    Game.GameMan.Paused = false;

                                    // Only start if we haven't got to this point from a pause into an auto level cut.
                                    if (RaceTimer.IsRunning == false)
                                    {
                                        RaceTimer.Start();
                                    }
                                }
                                else
                                {
                                    StopRumble();
                                    // Trigger the pause menu.
                                    Game.MenuMan.CurrentScreen.IsHidden = false;
                                    if (!NetworkGame)
                                    {
                                        Game.GameMan.Paused = true;
                                        RaceTimer.Stop();
                                    }
                                }
                            }
                            // Back on a pad opens the level editor on this race (offline); Start
                            // returns to the normal camera above.
                            else if (_player.PadIndex > 0 && !NetworkGame && GameFrame.GameCamera.mMode == Camera.CameraMode.Normal &&
                                    (_player.Controller.PadState.ButState & (int)Input.GameButs.ButSel) > 0 &&
                                    (_player.Controller.LastPadState.ButState & (int)Input.GameButs.ButSel) == 0)
                            {
                                // A new select press moves the camera into level-editing mode.
                                // Only offline players with PadIndex above 0 in normal camera mode
                                // can do this.
                                GameFrame.GameCamera.mMode = Camera.CameraMode.LevelEditing;
                            }
                        }
                    }
                }
            }

            if (Active && !Paused && !Hud.DialogActive)
            {
                // Player and level-pause updates stop while a death cut is pending, and players
                // stand still while LevelPauseTimer runs or a wipe or fade is active.
                if (DeathPauseTimer < 0)
                {
                    if (LevelPauseTimer >= 0.0f)
                    {
                        LevelPauseTimer -= Game.GameMan.ElapsedGameTime();
                    }
                    else
                    {
                        // Player update.
                        if (!WipeOrFadeActive())
                        {
                            foreach (Player _player in Players)
                            {
                                _player.Update();
                            }
                        }
                    }
                }

                mHeightMapObj.Update();
            }

            // Cleared at the end of every frame, so the flag set at race start suppresses fire for
            // a single update only.
            DontFireOnNextAPress = false;

            if (Active && NetworkGame && GameNet.IAmServer)
            {
                GameNet.UpdateNetworkServer();
            }

            if (!AudioUpdated)
            {
                AudioUpdateProc();
            }
        }

        void RenderPickups()
        {
        }

        /// <summary>
        /// Spawned pickups drift, animate and age. The first player in list order within 30 units
        /// is offered the pickup: if Player.Pickup returns true the pickup switches to its
        /// picked-up animation, and if it returns false the search stops for this frame. Picked-up
        /// pickups animate until removal; timed-out ones are removed on their next pass.
        /// </summary>
        void UpdatePickups()
        {
            for (int i = 0; i < Pickups.Count; i++)
            {
                Pickup CurPickup = Pickups[i];
                if (CurPickup.State == Pickup.PickupState.eSpawned)
                {
                    CurPickup.Pos += Game.GameMan.ElapsedGameTime() * CurPickup.Vel;
                    CurPickup.Frame += Game.GameMan.ElapsedGameTime() * Pickup.AnimSpeed;
                    CurPickup.PickupTime -= Game.GameMan.ElapsedGameTime();
                    if (CurPickup.PickupTime < 0)
                    {
                        CurPickup.State = Pickup.PickupState.eTimedOut;
                    }

                    if (CurPickup.Frame > Pickup.NumPickedUpFrames)
                    {
                        CurPickup.Frame -= Pickup.NumPickedUpFrames;
                    }

                    foreach (Player _p in Players)
                    {
                        Vector2 Diff = _p.Pos - CurPickup.Pos;
                        // Compares squared distances, so 30 units becomes 900 and no square root
                        // is needed.
                        if (Diff.LengthSquared() < (30 * 30))
                        {
                            if (_p.Pickup(CurPickup.Type) == false)
                            {
                                break;
                            }
                            CurPickup.State = Pickup.PickupState.ePickedUp;
                            CurPickup.Tex = PickupPickedupTex;
                            CurPickup.Frame = 0;
                            break;
                        }
                    }
                }
                else
                {
                    CurPickup.Frame += Game.GameMan.ElapsedGameTime() * Pickup.AnimSpeed;
                    if (CurPickup.Frame >= Pickup.NumPickedUpFrames || CurPickup.State == Pickup.PickupState.eTimedOut)
                    {
                        // Stepping i back after Remove makes the next iteration read the element
                        // that moved into this index.
                        Pickups.Remove(CurPickup);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Position of PadIndex in join order. A pad that is not found also returns 0, the same as
        /// the first joiner.
        /// </summary>
        public int IndexInPadArray(int PadIndex)
        {
            int Counter = 0;
            foreach (int i in PlayerPadIndices)
            {
                if (i == PadIndex)
                {
                    return Counter;
                }
                Counter++;
            }
            return 0;
        }

        /// <summary>
        /// Negative indices are AI and never count as joined. Otherwise it checks the list of
        /// joined pads.
        /// </summary>
        public bool IsInGame(int PadIndex)
        {
            // Negative value indicated AI.
            if (PadIndex < 0)
            {
                return false;
            }

            foreach (int i in PlayerPadIndices)
            {
                if (i == PadIndex)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adding only after the IsInGame check keeps each pad in PlayerPadIndices once; a negative
        /// index is added each time.
        /// </summary>
        public void JoinGame(int PadIndex)
        {
            if (IsInGame(PadIndex) == false)
            {
                PlayerPadIndices.Add(PadIndex);
            }
        }

        public void LeaveGame(int PadIndex)
        {
            if (IsInGame(PadIndex) == true)
            {
                PlayerPadIndices.Remove(PadIndex);
            }
        }


        /// <summary>
        /// Reads &lt;LevelName&gt;DAT.xml into CurLevelInfo. If no file exists, it clears the
        /// current info down to one default spawner and one checkpoint and returns early, building
        /// no barriers. A loaded level gets a default spawner and checkpoint if it lacks them, then
        /// its spawn area is recomputed, barrier physics is built, and editor paths are culled and
        /// measured.
        /// </summary>
        private void LoadLevelInfo(string LevelName)
        {
            String DatName = LevelName + "DAT.xml";

            Stream Str;
            if (File.Exists(DatName))
            {
                Str = File.OpenRead(DatName);
            }
            else
            {
                // Levelname DAT not found - first time level play - create a starting point
                // and spawn one.
                CurLevelInfo.SpawnPoints.Clear();
                CurLevelInfo.Checkpoints.Clear();
                CurLevelInfo.Splinepoints.Clear();
                CurLevelInfo.Objectpoints.Clear();
                CurLevelInfo.Bridgepoints.Clear();
                CurLevelInfo.Barrierpoints.Clear();
                CurLevelInfo.PathPoints.Clear();

                // Create new vorton spawner:
                VortonSpawner VS = new VortonSpawner();
                // The default spawner sits at X 0, halfway up WorldDims.Y and at fluid height,
                // moving at 70 along X. WorldDims still holds its value from before this level's
                // height map is read.
                VS.SpawnPos = new Vector3(0, 0.5f * WorldDims.Y, FluidHeight);
                VS.SpawnVel = new Vector3(70, 0, 0);
                CurLevelInfo.SpawnPoints.Add(VS);

                LevelEditor.CheckPoint CP = new LevelEditor.CheckPoint();
                CP.Begin = VS.SpawnPos;
                // The default checkpoint runs from the spawner 10 units along X and 50 along Y.
                CP.End = VS.SpawnPos + new Vector3(10, 50, 0);
                CurLevelInfo.Checkpoints.Add(CP);
                CurLevelInfo.SetSpawnArea();
                return;
            }

            // CurLevelInfo is replaced by a new object, so any lists held from the previous level
            // are dropped.
            XmlSerializer xs = new XmlSerializer(typeof(LevelInfo));

            CurLevelInfo = (LevelInfo)xs.Deserialize(Str);

            // RaceMode 1 is the only value that selects sprint; every other value gives laps.
            if (CurLevelInfo.RaceMode == 1)
            {
                GameType = eGameType.eSprint;
            }
            else
            {
                GameType = eGameType.eLaps;
            }

            // If we don't have any vorton spawners, create a default one.
            if (CurLevelInfo.SpawnPoints.Count == 0)
            {
                VortonSpawner NS = new VortonSpawner();
                NS.SpawnPos = new Vector3(0, 0.5f * WorldDims.Y, FluidHeight);
                NS.SpawnVel = new Vector3(70, 0, 0);
                CurLevelInfo.SpawnPoints.Add(NS);
            }

            if (CurLevelInfo.Checkpoints.Count == 0)
            {
                LevelEditor.CheckPoint CP = new LevelEditor.CheckPoint();
                CP.Begin = CurLevelInfo.SpawnPoints[0].SpawnPos;
                CP.End = CurLevelInfo.SpawnPoints[0].SpawnPos + new Vector3(10, 50, 0);
                CurLevelInfo.Checkpoints.Add(CP);
            }

            Str.Close();
            CurLevelInfo.SetSpawnArea();

            // One list per barrier is added before CreateBarrierPhysics, which indexes
            // BarrierBodies by barrier number. An earlier level's lists are cleared first.
            BarrierBodies.Clear();
            // BarrierBodies gets one empty list per barrier, in the same order as Barrierpoints.
            for (int i = 0; i < CurLevelInfo.Barrierpoints.Count; i++)
            {
                BarrierBodies.Add(new List<Body>());
            }

            CurLevelInfo.CreateBarrierPhysics();
            LevelEd.CullUselessPaths();

            // Update path distances (needed so that we have it if we save!).
            LevelEd.SetPathDistances();
        }

        /// <summary>
        /// Expects a name ending in a four-character extension, which is stripped. Example:
        /// Track1.ext saves to Track1DAT.xml. FileMode.Create truncates an existing file, so both
        /// branches write a fresh file.
        /// </summary>
        public void SaveLevelInfo(string LevelName)
        {
            LevelName = LevelName.Remove(LevelName.Length - 4, 4);

            String DatName = LevelName + "DAT.xml";

            Stream str;

            if (File.Exists(DatName))
            {
                str = File.Open(DatName, FileMode.Create);
            }
            else
            {
                str = File.Create(DatName);
            }
            
            XmlSerializer xs = new XmlSerializer(typeof(LevelInfo));
            xs.Serialize(str, CurLevelInfo);

            str.Close();
        }

        /// <summary>
        /// Jumps the countdown ahead. Online it goes to 3.5 seconds, after the readiness check at 5
        /// and where the 321Go cue starts; offline it goes to Player.WaitTimeFinalCutTime. Any
        /// countdown cue is stopped as authored.
        /// </summary>
        public void SkipCountDown()
        {
            // Skip to section involving start being ready.
            if (NetworkGame)
            {
                Game.GameMan.WaitTime = 3.5f;
            }
            else
            {
                Game.GameMan.WaitTime = Player.WaitTimeFinalCutTime;
            }

            if (Game.GameMan.GameEventCue != null)
            {
                Game.GameMan.GameEventCue.Stop(AudioStopOptions.AsAuthored);
            }
        }

        /// <summary>
        /// Resets a race to the start of its countdown without reloading the level. It fades to the
        /// in-game music, clears all particle systems, resets placed objects, race state, countdown
        /// and timers, and restarts every player. When this machine is the server in a network
        /// game, it also sends a skip-countdown message.
        /// </summary>
        public void RestartRace()
        {
            FadeOutMusic(MusicSoundBank.GetCue("InGame"));

            WakeParticles.Clear();
            BoostParticles.Clear();
            SideWakeParticles.Clear();
            SmokeParticles.Clear();
            FireParticles.Clear();
            DistortionParticles.Clear();

            // Pull our object state back to beginning.
            ObjectManager.ResetPositions();

            GameState = eGameState.WaitingForStart;
            WaitTime = 12.0f;
            RaceWaitTimer = 0.0f;

            LevelEd.LE_ResetPos();

            RaceTimer.Reset();
            GameTimer.Reset();


            foreach (Player play in Players)
            {
                play.RestartGame();
            }

            if (NetworkGame && GameNet.IAmServer)
            {
                Game.GameMan.GameNet.SendSkipCountDown();
            }
        }

        /// <summary>
        /// Runs on SecondLoadingThread. It loads the level and height map, sizes the world,
        /// initialises the fluid sim, and builds the player list: humans first, then AI up to
        /// NumPlayersInRace. Then it sets the view type, restarts the level and race, and raises
        /// SecondLoadingCompletedFlag as the last step, so the main thread only activates a race
        /// that is fully built.
        /// </summary>
        public void StartNewGame()
        {
            // Timer for race starting.
            WaitTime = 12.0f;

            // Remove all existing players from the list:
            Players.Clear();
            Pickups.Clear();

            String LevelNoDir = CurRaceInfo.LevelName();
            LevelNoDir = LevelNoDir.Remove(LevelNoDir.Length - 4, 4);

            // The audio engine is updated between the long loading steps, so audio keeps being
            // serviced while this thread loads.
            audioEngine.Update();
            LoadLevelInfo(LevelNoDir);
            ObjectManager.CreatePlacedObjectList();
            mHeightMapObj = new HeightMapBasic();
            mHeightMapObj.Init(LevelNoDir);

            // Set world dimensions according to heightmap.
            Vector3 DimsTemp = mHeightMapObj.GetWorldDims();
            WorldDims.X = DimsTemp.X;
            WorldDims.Y = DimsTemp.Y;

            audioEngine.Update();

            // Create the fluid sim here.
            audioEngine.Update();
            FluidSim2.Initialize(0.10f, 1.0f);

            audioEngine.Update();
            audioEngine.Update();
            PlayerListForPositions.Clear();
            DontFireOnNextAPress = true;
            IsClear = true;

            // Add AI drivers.
            List<AIDriver> SelectedAI = new List<AIDriver>();
            // Offline with one human, only AI drivers of the selected tier are candidates;
            // otherwise every driver is.
            if (NetworkGame == false && PlayerPadIndices.Count == 1)
            {
                foreach (AIDriver _ai in AIDrivers)
                {
                    if (_ai.AI_Tier == Game.MenuMan.TierSelected)
                    {
                        SelectedAI.Add(_ai);
                    }
                }
            }
            else
            {
                foreach (AIDriver _ai in AIDrivers)
                {
                    SelectedAI.Add(_ai);
                }
            }

            int PlayerCounter = 0;
            // First, put humans in place.
            if (NetworkGame)
            {
                foreach (NetworkGamer NetGamer in GameNet.NetSession.AllGamers)
                {
                    // Online, one Player is made per gamer in session order, using the ship and
                    // colour choices stored at the same counter index.
                    Player play = new Player(PlayerCounter,
                        GameNet.NetworkGamePlayerShipSelection[PlayerCounter],
                        GameNet.NetworkGamePlayerShipColourSelection[PlayerCounter], null);

                    play.IsLocal = NetGamer.IsLocal;

                    Players.Add(play);
                    PlayerCounter++;
                }
            }
            else
            {
                foreach (int Pind in PlayerPadIndices)
                {
                    MenuManager.PlayerStruct ps = Game.MenuMan.MenuPlayers[Pind];
                    Player play;
                    // With AITestDriverIndex set, each offline human slot becomes a Player with
                    // pad index -1 driven by that test driver.
                    if (AITestDriverIndex < 0)
                    {
                        play = new Player(Pind,
                            ps.getShipModel(),
                            ps.ColourChoice, null);
                    }
                    else
                    {
                        play = new Player(-1,
                            AIDrivers[AITestDriverIndex].AI_ShipIndex,
                            AIDrivers[AITestDriverIndex].AI_ShipColor,
                            AIDrivers[AITestDriverIndex]);
                        play.AI_Driver = AIDrivers[AITestDriverIndex];
                    }

                    Players.Add(play);
                    PlayerCounter++;
                }
            }

            // Lastly, set up the AI player:
            int PlayerCount = CurLevelInfo.NumPlayersInRace;

            if (AITestDriverIndex >= 0)
            {
                PlayerCount = 1;
            }

            Random RandomInst = LevelRandom;
            if (NetworkGame)
            {
                RandomInst = new Random(AIRandomSeed);
            }
            // Fills the remaining slots up to min(NumPlayersInRace, 16) with randomly picked AI,
            // removing each pick so no driver repeats. Example: one human and 4 racers adds three
            // AI. SelectedAI needs at least as many drivers as there are slots to fill.
            for (int i = Players.Count; i < Math.Min(PlayerCount, MAX_PLAYERS); i++)
            {
                int AI_Ind = RandomInst.Next(SelectedAI.Count);

                Player AI_Player =
                    new Player(-1, SelectedAI[AI_Ind].AI_ShipIndex, SelectedAI[AI_Ind].AI_ShipColor,
                    SelectedAI[AI_Ind]);

                Players.Add(AI_Player);

                // 3rd place AI player is going to get a boost up after the countdown.
                if (i == 2)
                {
                    // i counts all Players, so this is the third racer overall. With two humans it
                    // is the first AI added.
                    AI_Player.AIBoostTime = 2.0f;
                }

                // Assign AI to right place to render it if its a net game.
                if (NetworkGame)
                {
                    // Online, AI players count as local only on the server.
                    AI_Player.IsLocal = GameNet.IAmServer;
                }

                AI_Player.AI_Driver = SelectedAI[AI_Ind];
                SelectedAI.Remove(SelectedAI[AI_Ind]);
            }

            NeedPlayerNameRender = true;
            Game.MenuMan.ActualSPRenderState =
                MenuManager.SPRenderStates.MAP;

            // Ensure end screen render starts from scratch again.
            foreach (MenuManager.PlayerStruct player in Game.MenuMan.MenuPlayers)
                player.actualStep = MenuManager.PlayerStruct.step.CHOOSE_LEVEL;

            // Fill out the position sort list.
            foreach (Player _p in Players)
            {
                PlayerListForPositions.Add(_p);
            }

            // Split screen for local multiplayer only.
            if (PlayerCounter > 1 && !NetworkGame)
            {
                ViewType = eViewType.eSplitScreenVertical;
            }
            else
            {
                ViewType = eViewType.eFullScreen;
            }

            GameFrame.mClearColour = new Color(160, 144, 174);

            // StartNewLevel runs before RestartRace, which resets the countdown to 12 seconds
            // again and restarts each player for the race.
            StartNewLevel();
            RestartRace();

            SecondLoadingCompletedFlag = true;
        }

        /// <summary>
        /// Restarts each player for the level and holds them still for 2 seconds. Bullets and level
        /// entities are deactivated before their lists are cleared, and all score floaters are
        /// dropped.
        /// </summary>
        void StartNewLevel()
        {
            foreach (Player _player in Players)
            {
                _player.RestartLevel();
            }
            LevelPauseTimer = 2.0f;

            foreach (Entity _e in ActivePlayerBullets)
            {
                _e.Active = false;
            }
            
            foreach (Entity _e in LevelEntities)
            {
                _e.Active = false;
            }

            ActivePlayerBullets.Clear();
            LevelEntities.Clear();
            ActiveScoreFloaters.Clear();
        }

        /// <summary>
        /// Floaters are removed once their timer drops below zero; stepping i back keeps the next
        /// element from being skipped.
        /// </summary>
        void CullScoreFloaters()
        {
            for (int i = 0; i < ActiveScoreFloaters.Count; i++)
            {
                ScoreFloater ElSc = ActiveScoreFloaters[i];
                if (ElSc.Timer < 0.0f)
                {
                    ActiveScoreFloaters.Remove(ElSc);
                    i--;
                }
            }
        }

        /// <summary>
        /// Scale grows with the square of the floater's age, as LocScale = ((MaxTimer - Timer) /
        /// MaxTimer)^2, clamped to 0 to 1. Example: Timer 0.5 of 1 gives 0.25, so a message draws
        /// at (1.4 + 0.25) times Scale and a number at 1.65. Alpha is fixed at 240. Must run
        /// between the font batch's Begin and End.
        /// </summary>
        void RenderScoreFloaters()
        {
            for (int i = 0; i < ActiveScoreFloaters.Count; i++)
            {
                ScoreFloater ElSc = ActiveScoreFloaters[i];
                if (ElSc != null)
                {
                    float LocScale = (ScoreFloater.MaxTimer - ElSc.Timer) / ScoreFloater.MaxTimer;
                    LocScale *= LocScale;

                    // Clamp to 0..1.
                    if (LocScale < 0.0f) LocScale = 0.0f;
                    if (LocScale > 1.0f) LocScale = 1.0f;
                    byte AlphaVal = 240;

                    Color FlyCol;
                    if (ElSc.Index != -1)
                    {
                        // The colour channels are scaled by 240/255 with integer division.
                        // Example: PadColour[0] red 140 becomes 33600 / 255 = 131.
                        FlyCol = new Color(PadColour[ElSc.Index].R * AlphaVal / 255,
                            PadColour[ElSc.Index].G * AlphaVal / 255,
                            PadColour[ElSc.Index].B * AlphaVal / 255,
                            (int)AlphaVal);
                    }
                    else
                    {
                        FlyCol = new Color(AlphaVal, AlphaVal, AlphaVal, AlphaVal);
                    }

                    Vector2 FlyPos = new Vector2(ElSc.Pos.X,
                        ElSc.Pos.Y);

                    if (ElSc.Message != null)
                    {
                        FlyCol = new Color(ElSc.Col.R * AlphaVal / 255,
                            ElSc.Col.G * AlphaVal / 255,
                            ElSc.Col.B * AlphaVal / 255,
                            (int)AlphaVal);
                        float LocCentreScale = (1.4f + LocScale) * ElSc.Scale;
                        Vector2 Size = Hud.Font321.MeasureString(ElSc.Message);
                        // Messages are centred on Pos by subtracting half the text size at the
                        // draw scale.
                        FlyPos.X -= (Size.X * 0.5f * LocCentreScale);
                        FlyPos.Y -= (Size.Y * 0.5f * LocCentreScale);

                        Game.MenuMan.FontSpriteBatch.DrawString(
                            Hud.Font321,
                            ElSc.Message,
                            FlyPos, FlyCol,
                            0.0f, Vector2.Zero, LocCentreScale,
                            SpriteEffects.None, 0.0f);
                    }
                    else
                    {

                        Vector2 Size = Hud.Font321.MeasureString(ElSc.Score.ToString());
                        FlyPos.X -= (Size.X * 0.5f * (0.7f + LocScale));
                        FlyPos.Y -= (Size.Y * 0.5f * (0.7f + LocScale));

                        Game.MenuMan.FontSpriteBatch.DrawString(
                            Hud.Font321,
                            ElSc.Score.ToString(),
                            FlyPos, FlyCol,
                            0.0f, Vector2.Zero, 1.4f + LocScale,
                            SpriteEffects.None, 0.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Only counts timers down; removal is left to CullScoreFloaters in UpdateRenderStructs.
        /// </summary>
        void UpdateScoreFloaters()
        {
            for (int i = 0; i < ActiveScoreFloaters.Count; i++)
            {
                ScoreFloater ElSc = ActiveScoreFloaters[i];

                ElSc.Timer -= Game.GameMan.ElapsedGameTime();
            }
        }

        /// <summary>
        /// Empties the fluid sim and both physics worlds, which drops all barrier and player bodies
        /// with them.
        /// </summary>
        void ClearWorldGeoms()
        {
            // clear fluidsim geom
            FluidSim2.Clear();

            // clear farseer
            GameWorld.Clear();

            VortonWorld.Clear();
        }

        void CreateWorldGeom()
        {

        }

        /// <summary>
        /// Tears down a running race and does nothing when no race is active. It clears the worlds,
        /// kills entities and players, stops pad vibration, builds a new loading thread, resets
        /// menu loading state and places the camera near the front-end view. Online, the server
        /// ends a playing session and a client sends its quit; exceptions from either are caught so
        /// the teardown still finishes.
        /// </summary>
        public void EndGame()
        {
            if (Active == false)
            {
                return;
            }

            GameFrame.mClearColour = Color.Black;
            ViewType = eViewType.eFullScreen;
            FadeOutMusic(MusicSoundBank.GetCue("title"));
            ClearWorldGeoms();
            Active = false;
            FadeLevel = 0;

            // Clear particles from the particle engine.
            foreach (Entity _entity in LevelEntities)
            {
                _entity.Die();
            }

            // Clear particles from the player bullet engine.
            foreach (Entity _bul in ActivePlayerBullets)
            {
                _bul.Die();
            }


            // Clear all player particles.
            foreach (Player play in Players)
            {
                // Turn off rumble.
                if (GameFrame.GameSettings.RumbleOn && play.PadIndex > 0)
                {
                    // PadIndex 1 to 4 maps to XNA PlayerIndex 0 to 3; index 0 has no pad vibration
                    // to stop.
                    GamePad.SetVibration((PlayerIndex)(play.PadIndex - 1), 0.0f, 0.0f);
                }

                // Clear the particles.
                play.Die();
            }

            SecondLoadingCompleted = false;
            SecondLoadingStarted = false;
            // A fresh thread is needed because the previous one has already run StartNewGame and
            // cannot be started again.
            SecondLoadingThread = new Thread(this.StartNewGame);
            SecondLoadingThread.Name = "SecondLoadingThread";
            Game.MenuMan.LoadFrame = 0;
            Game.MenuMan.MenuScreenTransitionFrac = -0.01f;
            GameFrame.GameCamera.mMode = Camera.CameraMode.Normal;
            // The camera goes back to the front-end position shifted 50 units along -X, aimed 30
            // units below the front-end target on Y.
            GameFrame.GameCamera.mPos = Game.MenuMan.FE_CamPos;
            GameFrame.GameCamera.mPos.X -= 50;
            GameFrame.GameCamera.mTarget = Game.MenuMan.FE_CamTarget;
            GameFrame.GameCamera.mTarget.Y -= 30;

            if (NetworkGame)
            {
                if (Game.GameMan.GameNet.IAmServer)
                {
                    try
                    {
                        if (Game.GameMan.GameNet != null && Game.GameMan.GameNet.NetSession.SessionState == NetworkSessionState.Playing)
                        {
                            Game.GameMan.GameNet.NetSession.EndGame();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    try
                    {
                        GameNet.SendClientQuitRace();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Counts players with a non-negative PadIndex and returns true only when exactly one
        /// exists.
        /// </summary>
        public bool SinglePlayerRace()
        {
            int Counter = 0;
            foreach (Player _play in Players)
            {
                if (_play.PadIndex >= 0)
                {
                    Counter++;
                }
            }
            if (Counter == 1)
            {
                return true;
            }
            return false;
        }

        bool GameFinished()
        {
            return false;
        }

        /// <summary>
        /// True when no human is still waiting or racing. BurntOut and PostGame both count as done,
        /// and a race with no human players returns true.
        /// </summary>
        public bool AllHumanPlayersFinished()
        {
            foreach (Player play in Players)
            {
                if (play.PadIndex >= 0)
                {
                    // Player isn't in post race state yet.
                    if (play.PlayerRaceState == eGameState.InProgress ||
                        play.PlayerRaceState == eGameState.WaitingForStart)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
