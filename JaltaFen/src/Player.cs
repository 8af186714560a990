/*
 * Simulates, steers and draws one racing ship in the game, human or AI. The ship owns a Farseer
 * physics body, its own camera, 3D audio cues and particle emitters. RestartGame resets the race
 * bookkeeping and calls RestartLevel, which puts the ship on its start-grid slot and creates the
 * physics body the first time; Update returns at once until that body exists. Each Update reads
 * the pad, or works out an AI target point on Catmull-Rom curves through the level spline and its
 * branch paths. It then applies thrust, boost and fluid-flow forces and tests the segment from the
 * old to the new position against checkpoint and bridge lines. UpdateRenderStructs turns the
 * physics state into a smoothed RenderPos and emits particles, and UpdateCamera, UpdateGameCamera
 * and Render all read that render state. Race progress (CurCheckPoint, LapNumber, LapTimes,
 * PlayerRaceState, FinalRacePosition) sits in public fields that other game code reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using GameFramework;

using FarseerPhysics.Dynamics;
using FarseerPhysics.Common;
using FarseerPhysics.Factories;

using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace JaltaFen
{
    /// <summary>
    /// Pos, Vel, PhysBody, Dims, Active and _Type are inherited from Entity. A PadIndex of zero or
    /// more marks a human-controlled ship, and a negative one an AI driver; much of the code below
    /// branches on that sign.
    /// </summary>
    public class Player : Entity
    {
        /// <summary>
        /// Pre-rendered name of player
        /// </summary>
        public RenderTarget2D mNameRend;
        /// <summary>
        /// Is this player going the wrong way round the track?
        /// </summary>
        public bool IsGoingWrongWay = false;
        /// <summary>
        /// Counter till we need to warn the player that they are going the wrong way.
        /// </summary>
        public float GoingWrongWayTimer = 0.0f;
        /// <summary>
        /// Flag for updating hud this frame
        /// </summary>
        public bool NewLapRecord = false;
        /// <summary>
        /// For passing difference in timing over to HUD
        /// </summary>
        public float NewLapRecordTimeDiff = 0.0f;
        /// <summary>
        /// For passing difference in timing over to HUD
        /// </summary>
        public float NewRaceRecordTimeDiff = 0.0f;
        /// <summary>
        /// Flag for updating hud this frame
        /// </summary>
        public bool NewRaceRecord = false;
        /// <summary>
        /// Checkpoint times of the personal record for this race
        /// </summary>
        public CheckPointTimesRecord RecordTimes;
        /// <summary>
        /// The usual XNA Controller information structure
        /// </summary>
        public GameManager.ControllerInfo Controller = null;
        /// <summary>
        /// Which pad is this player using to control their ship?
        /// </summary>
        public int PadIndex = 0;
        /// <summary>
        /// We can't use the pad index on network games, or we will go out of range when we try and update this parameter on the host machine.
        /// This index tells us what row this player is on in the game.
        /// </summary>
        public int PlayerIndexOnStartRow;
        /// <summary>
        /// If this player is on the network but not a local player, then 
        /// </summary>
        public bool IsLocal = true;
        /// <summary>
        /// Which ship is this player using to race?
        /// </summary>
        public int ShipIndex = 0;
        /// <summary>
        /// Which colour set should we draw the ship in?
        /// </summary>
        public int ShipColourSet = 0;
        /// <summary>
        /// If we are in split screen, we need all our own cameras
        /// </summary>
        public Camera Cam = new Camera();
        /// <summary>
        /// Which camera type is this player using? We can offer two currently first person and third person.
        /// </summary>
        public eCameraType CameraType = 0;
        /// <summary>
        /// Data structure for what type of ship this player had
        /// </summary>
        public Ship Ship;
        /// <summary>
        /// Audio listener, only created for human players
        /// </summary>
        public AudioListener mAudioListener = null;
        /// <summary>
        /// Velocity of ship, this determines the volume of the engine sound
        /// </summary>
        private float EnginePower = 0.0f;
        /// <summary>
        /// Flashing the colour when the ship has been damaged.
        /// </summary>
        public float ShieldFactor = 0.0f;
        /// <summary>
        /// How much are we boosting this frame?
        /// </summary>
        public float BoostUsed = 0.0f;
        /// <summary>
        /// Boost Game Time in seconds for AI (simulates 100% first boost)
        /// </summary>
        public float AIBoostTime = 0.0f;
        /// <summary>
        /// Position for rendering
        /// </summary>
        public Vector2 RenderPos = new Vector2();
        /// <summary>
        /// RenderPos Last Frame - used for camera cuts and clamping
        /// </summary>
        public Vector2 OldRenderPos = new Vector2();
        /// <summary>
        /// Used to Render Names Sized by Distance
        /// </summary>
        public Vector3 ProjScreenPos = new Vector3();
        /// <summary>
        /// Particle rendering afterthings
        /// </summary>
        ParticleEmitter SmokeEmitter, FireEmitter, SideWakeEmitter, WakeDistortionEmitter;
        /// <summary>
        /// For texture shifting
        /// </summary>
        private float EngineTexFrame = 0.0f;
        /// <summary>
        /// What is the state of this players race so far?
        /// </summary>
        public GameManager.eGameState PlayerRaceState = GameManager.eGameState.WaitingForStart;
        /// <summary>
        /// Time stamps for this players lap timing
        /// </summary>
        public TimeSpan[] LapTimes = null;
        /// <summary>
        /// Countdown till we can recharge our boosts again
        /// </summary>
        public float BoostRechargeDelay = 0.0f;
        /// <summary>
        /// Countdown till we can recharge our armour again after a crash
        /// </summary>
        public float ArmourRechargeDelay = 0.0f;
        /// <summary>
        /// Cues for game sounds, we need a seperate cue for each player to get seperate 3D sounds.
        /// </summary>
        /// <summary>
        /// Crash sound
        /// </summary>
        private Cue ImpactCue = null;
        /// <summary>
        /// Looping sounds now need to be stopped
        /// </summary>
        private Cue LoopingSplashCue = null;
        /// <summary>
        /// Looping engine sounds
        /// </summary>
        private Cue LoopingEngineCue = null;
        /// <summary>
        /// Looping boost sound
        /// </summary>
        private Cue BoostLoopCue = null;
        /// <summary>
        /// Non looping boost sound
        /// </summary>
        private Cue BoostCue = null;

        /// <summary>
        /// Path the AI is currently following, null when on the main route
        /// </summary>
        private LevelEditor.Path AI_CurPath;
        /// <summary>
        /// Spline point the AI is currently heading from
        /// </summary>
        public int CurSplinePoint;
        public float DistToLapEnd;
        /// <summary>
        /// Measured size of the name in the in game font
        /// </summary>
        public Vector2 NameMeasure;
        /// <summary>
        /// Measured size of the name in the menu font
        /// </summary>
        public Vector2 NameMeasureMenuText;
        /// <summary>
        /// Last checkpoint crossed
        /// </summary>
        public int CurCheckPoint;
        /// <summary>
        /// Times at which this race's checkpoints were crossed
        /// </summary>
        public List<float> CurRaceCheckPointTimes = new List<float>();
        /// <summary>
        /// Countdown in seconds until the AI next recomputes its stick direction. Update resets it
        /// to AI_Driver.AI_TimeBetweenLooks after each look, and a wall crash (AIPathTestNeeded)
        /// forces a look before it runs out.
        /// </summary>
        private float AI_TimeTilNextLook;
        /// <summary>
        /// Vertical velocity handed to FireEmitter. With its default of zero, fire particles only
        /// carry FirePFactor times the ship's horizontal velocity.
        /// </summary>
        private float FireZVel;

        /// <summary>
        /// Particle emitters for all seperate parts of the ship
        /// </summary>
        private ParticleEmitter[] PartEmitters = new ParticleEmitter[5];
        /// <summary>
        /// Controlling how much range the player can jump between engine sounds. 
        /// Can't just go from an idle to boost, must go through the range of notes 
        /// </summary>
        private int PlayingEngineLevel = -1;
        /// <summary>
        /// Values where we select different rumble levels
        /// </summary>
        private float[] EnginePowerLevel = { 0.0f, 50.0f, 120.0f, 170.0f, 220.0f };
        /// <summary>
        /// Slightly different when we're going down the steps instead of up (creates some hysteresis, so engine tone won't rapidly switch)
        /// </summary>
        private float[] EngineDownPowerLevel = { 0.0f, 35.0f, 100.0f, 150.0f, 200.0f };
        /// <summary>
        /// Used to calculate where we are on the track.
        /// </summary>
        public int RacePosition = 1;
        /// <summary>
        /// Used for GameOver screen to show how the race position panned out.
        /// </summary>
        public int FinalRacePosition = 1000;
        /// <summary>
        /// Shields colour, goes from blue to red as damage increases
        /// </summary>
        private Color ShieldCol = ShieldCols[2];
        /// <summary>
        /// The velocity of the cameras offset urrently in effect
        /// </summary>
        private Vector3 RenderCamOffset = Vector3.Zero;
        /// <summary>
        /// Offset on the constructed camera for velocity and speed shifts
        /// </summary>
        private Vector3 CamOffset = new Vector3(0, 0, 0);
        /// <summary>
        /// How quickly dows the camera offset damp back to zero 
        /// </summary>
        private float CamDamping = 0.95f;
        /// <summary>
        /// How much does camera velocity effect its position offset? (velocity multiplier)
        /// </summary>
        private float CamVelFactor = 0.03f;
        /// <summary>
        /// What level of the race we are on.
        /// </summary>
        public int LapNumber = 1;
        /// <summary>
        /// Where we are on this players ship's armour. 3 is complete, 0 is no armour, thus dead.
        /// </summary>
        public float ArmourLevel = 3;
        /// <summary>
        /// What is the level of boost 3 is full, 0 is none.
        /// </summary>
        public float BoostLevel = 3;
        /// <summary>
        /// How quickly can this ship get up to the maximum speed?
        /// Basically a multiplier on the power applied to the rigidbody.
        /// </summary>
        public float PlayerForceFactor = 3614;
        /// <summary>
        /// Rotational factor for turning
        /// </summary>
        public float AngVelFac = -25;
        /// <summary>
        /// Percentage increment of stick to angular velocity
        /// </summary>
        public float PlayerTurnFac = 0.030f;
        /// <summary>
        /// PlayerTurnFac multiplier for right trigger being pressed
        /// </summary>
        public float AngVelTurnFacCM1 = 0.020f;
        /// <summary>
        /// How much the stick turns the ship in third person
        /// </summary>
        private float SteeringFac = 0.33f;
        /// <summary>
        /// Name of player used for net games.
        /// </summary>
        public string Name
        {
            get
            {
                return _Name;
            }
            // Setting the name also caches its measured size in both the in-game and menu fonts,
            // so layout code can use it without measuring every frame. Those fonts must therefore
            // be loaded before any name is assigned.
            set
            {
                _Name = value;
                // A null name skips the measuring, so NameMeasure and NameMeasureMenuText keep the
                // sizes of the previous name.
                if (_Name != null)
                {
                    NameMeasure = Game.GameMan.InGameText.MeasureString(_Name);
                    NameMeasureMenuText = Game.MenuMan.MenuText.MeasureString(_Name);
                }
            }
        }
        private string _Name = "";
        /// <summary>
        /// What things should we collide with, for ship to ship collisions
        /// </summary>
        public Category CollisionCat = Category.Cat1;
        /// <summary>
        /// Ship bodies sit in Cat1 and collide with Cat1, Cat2, Cat3 and Cat5 fixtures.
        /// OnPlayerCollision picks the ship-to-ship sound when the other fixture is in Cat1.
        /// </summary>
        public Category WeCollideWith = Category.Cat1 | Category.Cat2 | Category.Cat3 | Category.Cat5;

        /// <summary>
        /// Offset between physics position and rendered position, smoothed out over time
        /// </summary>
        private Vector2 mRenderOffset = Vector2.Zero;
        /// <summary>
        /// Third person camera offset from the ship
        /// </summary>
        private Vector3 ThirdPersonOffset = new Vector3(0, 25, 10);
        /// <summary>
        /// Third person camera target offset from the ship
        /// </summary>
        private Vector3 ThirdPersonTargOffset = new Vector3(0, -5, 8);
        /// <summary>
        /// How much the ship rolls with angular velocity
        /// </summary>
        private float RollFactor = -0.1f;
        /// <summary>
        /// Flow of the fluid at the ship's position this frame
        /// </summary>
        public Vector3 FluidForceApplied = new Vector3();
        /// <summary>
        /// How quickly the fluid flow turns the ship
        /// </summary>
        private float FluidAngVelFactor = 0.15f;
        /// <summary>
        /// Maximum camera offset, full screen first then split screen
        /// </summary>
        private float[] MaxCamOffset = { 100.0f, 60.0f, 40.0f, 40.0f };

        #region Constructor & Restart
        /// <summary>
        /// Initialise player class
        /// </summary>
        /// <param name="_PadIndex">Is this a human or AI player?</param>
        /// <param name="_ShipIndex">Artwork used, handling characteristics</param>
        /// <param name="_ShipColourSet">Palette index</param>
        /// <param name="Driver">Only for AI</param>
        public Player(int _PadIndex, int _ShipIndex, int _ShipColourSet, AIDriver Driver)
        {
            PadIndex = _PadIndex;
            _Type = Type.ePlayer;
            // A null Driver keeps the AIDriver created by the field initializer, so AI_Driver is
            // not null when the AI name is read below.
            if (Driver != null)
                AI_Driver = Driver;
            // The grid slot is the number of players already in Game.GameMan.Players, so ships
            // must be built in grid order. For example, a ship constructed while three players
            // exist takes slot 3, and StartPos turns that slot into a row and column.
            PlayerIndexOnStartRow = Game.GameMan.Players.Count;
            // Only human players get their own AudioListener and controller. AI players borrow one
            // through GetAudioListener, and code that touches Controller checks PadIndex first.
            if (PadIndex >= 0)
            {
                mAudioListener = new AudioListener();
                // Controllers is indexed by the pad index itself, while the name lookup below
                // passes PadIndex - 1.
                Controller = Game.GameMan.Controllers[_PadIndex];
            }

            if (PadIndex < 0)
                this.Name = AI_Driver.AI_Name;
            else
                this.Name = Game.MenuMan.GetNameForPadIndex(PadIndex - 1);

            // The modulo wraps a ship choice past the end of the list, e.g. ship index 7 with 5
            // ships selects ship 2.
            ShipIndex = _ShipIndex % Game.GameMan.PlayerShips.Count;
            Ship = Game.GameMan.PlayerShips[ShipIndex];

            // EmitParticles uses these five emitters by index: 0 for the centre wake at the stern,
            // 1 and 2 for the two wing wakes, and 3 and 4 for the boost trails. Spawn spreads come
            // from the Ship, so each hull leaves its own wake width.
            PartEmitters[0] = new ParticleEmitter(Game.GameMan.WakeParticles, 400, Vector3.Zero);
            PartEmitters[0].SpawnVariation.X = Ship.WakeSpread;
            PartEmitters[0].SpawnVariation.Y = Ship.WakeSpread;
            PartEmitters[1] = new ParticleEmitter(Game.GameMan.WakeParticles, 128, Vector3.Zero);
            PartEmitters[1].SpawnVariation.X = Ship.SideWakeSpread;
            PartEmitters[1].SpawnVariation.Y = Ship.SideWakeSpread;
            PartEmitters[2] = new ParticleEmitter(Game.GameMan.WakeParticles, 128, Vector3.Zero);
            PartEmitters[2].SpawnVariation.X = Ship.SideWakeSpread;
            PartEmitters[2].SpawnVariation.Y = Ship.SideWakeSpread;
            PartEmitters[3] = new ParticleEmitter(Game.GameMan.BoostParticles, 400, Vector3.Zero);
            PartEmitters[3].SpawnVariation.X = Ship.SideWakeSpread;
            PartEmitters[3].SpawnVariation.Y = Ship.SideWakeSpread;
            PartEmitters[4] = new ParticleEmitter(Game.GameMan.BoostParticles, 400, Vector3.Zero);
            PartEmitters[4].SpawnVariation.X = Ship.SideWakeSpread;
            PartEmitters[4].SpawnVariation.Y = Ship.SideWakeSpread;
            // Spray thrown out when the ship slides sideways. Its spawn rate and direction are set
            // each frame from the side-slip amount in EmitParticles.
            SideWakeEmitter = new ParticleEmitter(Game.GameMan.SideWakeParticles, 128, Vector3.Zero);
            SideWakeEmitter.SpawnVariation.X = 3.0f;
            SideWakeEmitter.SpawnVariation.Y = 3.0f;

            // Smoke and fire only spawn once armour drops below 2 and 1 respectively. The
            // distortion emitter follows the stern together with the wake.
            SmokeEmitter = new ParticleEmitter(Game.GameMan.SmokeParticles, 128, Vector3.Zero);
            FireEmitter = new ParticleEmitter(Game.GameMan.FireParticles, 128, Vector3.Zero);
            WakeDistortionEmitter = new ParticleEmitter(Game.GameMan.DistortionParticles, 60, Vector3.Zero);
            WakeDistortionEmitter.SpawnVariation.X = 5.0f;
            WakeDistortionEmitter.SpawnVariation.Y = 5.0f;

            ShipColourSet = _ShipColourSet;
        }

        /// <summary>
        /// Draws the player's name once into a 256 by 64 render target, which Render then draws as
        /// a sprite over the ship. Call it after Name is set. It ends by binding the back buffer
        /// (SetRenderTarget(null)), so any target bound before the call is not restored.
        /// </summary>
        public void CreateRenderTarget()
        {
            int Width = 256;
            int Height = 64;

            Vector2 Measure = Game.MenuMan.MenuText.MeasureString(Name);
            mNameRend = new RenderTarget2D(GameFrame.graphics.GraphicsDevice, Width, Height);//create render target
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(mNameRend);
            // Local humans get a lighter translucent background than AI and remote players, so the
            // local player's own tag stands out.
            if (PadIndex >= 0 && IsLocal)
                GameFrame.graphics.GraphicsDevice.Clear(new Color(80, 80, 80, 80));
            else
                GameFrame.graphics.GraphicsDevice.Clear(new Color(30, 30, 30, 30));

            SpriteBatch Batch = Game.MenuMan.FontSpriteBatch;
            float Sc = 1.0f;
            Batch.Begin();

            // Names wider than the target are scaled down to fit. A 512-pixel-wide name gives Sc =
            // 0.5, and clamping Measure.X to the width makes the centring below place it at x = 0.
            if (Measure.X > Width)
            {
                Sc = ((float)Width) / Measure.X;
                Measure.X = Width;
            }

            Vector2 RenderPos = new Vector2(0, 0);
            RenderPos.X = (Width - Measure.X) * 0.5f;
            RenderPos.Y = (Height - Measure.Y) * 0.5f;
            // Humans are drawn in white and AI names in the menu's HeadColour.
            if (PadIndex >= 0)
                Batch.DrawString(Game.MenuMan.MenuText, Game.MenuMan.GetSafeString(Game.MenuMan.MenuText, Name), RenderPos, Color.White, 0, Vector2.Zero, Sc, SpriteEffects.None, 0);
            else
                Batch.DrawString(Game.MenuMan.MenuText, Game.MenuMan.GetSafeString(Game.MenuMan.MenuText, Name), RenderPos, Game.MenuMan.HeadColour, 0, Vector2.Zero, Sc, SpriteEffects.None, 0);

            Batch.End();

            // Puts rendering back on the back buffer so the frame's normal drawing continues
            // there.
            GameFrame.graphics.GraphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// Distance between grid rows, measured backward along the start-line facing; StartPos
        /// multiplies it by the slot's column number.
        /// </summary>
        static float ColSpacing = 23.0f;
        /// <summary>
        /// Scales ImpactStrength into the controller's RumbleValue on a crash.
        /// </summary>
        static float RumbleImpactFactor = 10.0f;


        /// <summary>
        /// Reinitialise all players on the starting row
        /// </summary>
        public void RestartGame()
        {
            // 1000 marks a racer that has not finished. GetMedalTex maps it to no medal, and a
            // finish overwrites it with the real position.
            FinalRacePosition = 1000;
            // The AI starts again from the level's start spline index on the main route, with no
            // branch path selected.
            CurSplinePoint = Game.GameMan.CurLevelInfo.StartSplineIndex;
            AI_CurPath = null;


            PlayerRaceState = GameManager.eGameState.WaitingForStart;
            LapNumber = 1;
            CamOffset = RenderCamOffset = Vector3.Zero;
            // One entry per lap, all zero. When a lap ends, CheckForCrossingCheckPoint writes the
            // race timer into index LapNumber - 2, so lap 1 fills slot 0. Each entry holds the
            // race time at that lap's end, not the lap's own duration.
            LapTimes = new TimeSpan[Game.GameMan.CurLevelInfo.NumLaps];
            for (int i = 0; i < Game.GameMan.CurLevelInfo.NumLaps; i++)
            {
                LapTimes[i] = TimeSpan.FromTicks(0);
            }

            IsGoingWrongWay = false;
            CurRaceCheckPointTimes.Clear();
            // Only humans load personal-record checkpoint times. In a network game only the pad
            // matching the local player index reads PRecord. Otherwise the first two entries of
            // Players read PRecord and PRecord2, and any other player keeps whatever RecordTimes
            // it already had.
            if (PadIndex >= 0)
            {
                if (Game.GameMan.NetworkGame)
                {
                    if (PadIndex == Game.GameMan.FluidSim2.GetIndexOfLocalPlayer())
                    {
                        RecordTimes = Game.GameMan.PRecord.GetCheckPointTimesFor(Game.GameMan.CurRaceInfo.RaceID);
                    }
                }
                else
                {
                    if (this == Game.GameMan.Players[0])
                    {
                        RecordTimes = Game.GameMan.PRecord.GetCheckPointTimesFor(Game.GameMan.CurRaceInfo.RaceID);
                    }
                    else if (this == Game.GameMan.Players[1])
                    {
                        RecordTimes = Game.GameMan.PRecord2.GetCheckPointTimesFor(Game.GameMan.CurRaceInfo.RaceID);
                    }
                }
            }
            CurCheckPoint = 0;

            // RestartLevel places the body on the grid and refills armour and boost; lap and
            // checkpoint state has already been reset above.
            RestartLevel();

            // Every emitter's previousPosition is moved to the grid spot, so emitters start from
            // where the ship now is rather than where it was before the restart.
            Vector3 V = new Vector3(Pos, 0);
            SmokeEmitter.previousPosition = V;
            FireEmitter.previousPosition = V;
            SideWakeEmitter.previousPosition = V;
            WakeDistortionEmitter.previousPosition = V;
            for (int i = 0; i < PartEmitters.Length; i++)
            {
                PartEmitters[i].previousPosition = V;
            }
        }

        /// <summary>
        /// Puts the ship back on its grid slot with full armour and boost, but leaves laps,
        /// checkpoints and timing as they are.
        /// </summary>
        private void ReSpawn()
        {
            RestartLevel();
        }
        #endregion

        /// <summary>
        /// WorldSpace position of player for reset
        /// </summary>
        /// <returns></returns>
        public Vector3 StartPos(out Vector3 Orientation)
        {
            // A level without checkpoints puts the ship at the origin with a zero orientation.
            Vector3 V = new Vector3(0, 0, 0);
            Orientation = new Vector3();
            if (Game.GameMan.CurLevelInfo.Checkpoints != null && Game.GameMan.CurLevelInfo.Checkpoints.Count > 0)
            {
                //Find starting point on trace row
                Vector3 O = Game.GameMan.CurLevelInfo.Checkpoints[0].End - Game.GameMan.CurLevelInfo.Checkpoints[0].Begin;
                // The slot index is split by NumShipsPerGridRow. With 4 ships per row, slot 6
                // gives Row 2, the place across the line, and Col 1, the number of grid rows back.
                int Row = PlayerIndexOnStartRow % Game.GameMan.CurLevelInfo.NumShipsPerGridRow;
                int Col = PlayerIndexOnStartRow / Game.GameMan.CurLevelInfo.NumShipsPerGridRow;

                // Ships are spaced evenly along checkpoint 0, leaving a gap at each end. With 4
                // per row and at least 4 racers, rows 0 to 3 sit at 0.2, 0.4, 0.6 and 0.8 of the
                // way from Begin to End. Taking the smaller of row size and racer count keeps a
                // small field centred, e.g. 2 racers sit at 1/3 and 2/3.
                float Prop = (float)(Row + 1) / (((float)Math.Min(Game.GameMan.CurLevelInfo.NumShipsPerGridRow, Game.GameMan.CurLevelInfo.NumPlayersInRace)) + 1);
                V.X = O.X * Prop + Game.GameMan.CurLevelInfo.Checkpoints[0].Begin.X;
                V.Y = O.Y * Prop + Game.GameMan.CurLevelInfo.Checkpoints[0].Begin.Y;
                V.Z = O.Z * Prop + Game.GameMan.CurLevelInfo.Checkpoints[0].Begin.Z;

                // Orientation is the start line's direction turned 90 degrees in the XY plane,
                // (-O.Y, O.X), i.e. the way the grid faces across the line. Its Z stays zero.
                Orientation.X = -O.Y;
                Orientation.Y = O.X;
                FrameworkGameManager.SafeNormalize(ref Orientation);

                // Each ship is moved back against its facing by the hull's StartOffset, then by
                // ColSpacing for every grid row behind the first. With ColSpacing 23, column 2
                // sits 46 units further back.
                V.X -= Orientation.X * Ship.StartOffset;
                V.Y -= Orientation.Y * Ship.StartOffset;

                V.X -= Col * Orientation.X * ColSpacing;
                V.Y -= Col * Orientation.Y * ColSpacing;

            }

            return V;
        }

        /// <summary>
        /// Collision handler attached to every ship body. A is this ship's fixture, and its body's
        /// UserData is the Player; B is the other fixture. Returning true lets Farseer keep the
        /// contact, so the bounce still happens.
        /// </summary>
        public static bool OnPlayerCollision(Fixture A,Fixture B,FarseerPhysics.Dynamics.Contacts.Contact C)
        {
            Player Shp= (Player)A.Body.UserData;
            FixedArray2<Vector2> Manifold;
            Vector2 Normal;
            // The world-manifold normal is used to judge how head-on the impact is.
            C.GetWorldManifold(out Normal,out Manifold);

            Vector2 Vel = A.Body.LinearVelocity;
            float Speed=Vel.Length();
            FrameworkGameManager.SafeNormalize(ref Vel);
            float Dot;
            Vector2.Dot(ref Vel, ref Normal,out Dot);
            // ImpactStrength grows with speed and with how directly the ship hits, divided by the
            // hull's ArmorRating. At speed 40 and armour rating 2, a glancing hit (Dot 0) gives
            // 0.5*40/2 = 10 and a head-on hit (|Dot| 1) gives 20.
            float ImpactStrength = (0.5f + Math.Abs(Dot) * 0.5f)*Speed/Shp.Ship.ArmorRating;
            // The sound depends on what was hit: a Cat1 fixture is another ship, a non-static body
            // is a crate, and anything static counts as a wall crash. A wall crash also sets
            // AIPathTestNeeded, so the AI ray-tests its route on its next update.
            if (B.CollisionCategories == Category.Cat1)
            {
                Shp.ImpactCue = GameManager.GameSoundBank.GetCue("ShipToShipColl");
            }
            else if (!B.Body.IsStatic)
            {
                Shp.ImpactCue = GameManager.GameSoundBank.GetCue("ShipToCrateCollision");
            }
            else
            {
                Shp.ImpactCue= GameManager.GameSoundBank.GetCue("Crash");
                Shp.AIPathTestNeeded = true;
                
            }

            // Contacts slower than 0.1 play nothing and cost nothing, so a ship resting against
            // something is not drained.
            if (Speed > 0.1f)
            {
                Shp.ImpactCue.Apply3D(Shp.GetAudioListener(), Shp.mAudioEmitter);
                Shp.ImpactCue.SetVariable("ImpactStrength", ImpactStrength);
                Shp.ImpactCue.Play();
                // Any real impact restarts the armour recharge delay, whether or not it costs
                // armour.
                Shp.ArmourRechargeDelay = Shp.Ship.ArmourRechargeDelay;
                // The loss is computed from CrashBoostLossFactor but only reduces ArmourLevel,
                // after a further scale by CrashArmourLossFactor. With both factors at 0.1 and 1
                // and strength 20, the loss is 0.1*20*0.7*1 = 1.4 armour.
                float AddedBoostLoss = Shp.Ship.CrashBoostLossFactor * ImpactStrength;
                AddedBoostLoss *= 0.7f;
                // Humans get rumble in proportion to impact strength, except after they have
                // finished.
                if (Shp.PadIndex != -1 && Shp.PlayerRaceState != GameManager.eGameState.PostGame)
                    Shp.Controller.RumbleValue += ImpactStrength * RumbleImpactFactor;
                // ShieldFactor works as a damage cooldown. A hit only costs armour when
                // ShieldFactor has run down to zero or below; it is then set to 1, and Update
                // subtracts elapsed seconds from it. So a burst of contacts within about a second
                // costs armour only once.
                if (Shp.ShieldFactor <= 0)
                {
                    Shp.ShieldFactor = 1;
                    // Only the local simulation takes armour off; a ship that is not local skips
                    // the loss.
                    if (Shp.IsLocal)
                        Shp.ArmourLevel -= AddedBoostLoss * Shp.Ship.CrashArmourLossFactor;
                    // The shield colour follows the armour band: below 1 uses ShieldCols[0], below
                    // 2 uses ShieldCols[1], otherwise ShieldCols[2].
                    if (Shp.ArmourLevel < 1)
                        Shp.ShieldCol = ShieldCols[0];
                    else if (Shp.ArmourLevel < 2)
                        Shp.ShieldCol = ShieldCols[1];
                    else
                        Shp.ShieldCol = ShieldCols[2];
                }
            }


            return true;
        }

        /// <summary>
        /// Accessor for player to prevent updating the physics body incorrectly.
        /// </summary>
        /// <param name="NewPos"></param>
        public void SetPos(ref Vector2 NewPos)
        {
            // Before a body exists only Pos changes. Once it does, mRenderOffset keeps the drawn
            // ship near where it was: it starts at 85% of the jump, and UpdateRenderStructs
            // shrinks it by 0.8 each call. A 10-unit snap is therefore drawn 8.5 behind, then 6.8,
            // then 5.44, closing in on the new spot.
            Vector2 OldPos = Pos;
            Pos = NewPos;
            if (PhysBody != null)
            {
                mRenderOffset = NewPos - RenderPos;
                mRenderOffset *= 0.85f;

                // The crossing tests run on the old-to-new segment before the body is moved, so a
                // position set straight across a checkpoint or bridge line still counts.
                CheckForCrossingCheckPoint(ref OldPos);
                CheckForGoingUnderBridge(ref OldPos);
                PhysBody.Position = NewPos;
            }
        }
        /// <summary>
        /// Seconds of countdown left when the intro fly-by ends and the player's own camera takes
        /// over. CamZ eases the camera height over this final stretch, and Update only lets a human
        /// skip the countdown while more than this remains.
        /// </summary>
        public static float WaitTimeFinalCutTime = 2.0f;

        /// <summary>
        /// Transform from start line to local level position.
        /// </summary>
        public void RestartLevel()
        {
            //set render pos and pos to the start row
            Vector3 Orientation = new Vector3(0, 0, 0);
            // StartPos works from the grid slot fixed in the constructor.
            Vector3 V = StartPos(out Orientation);

            // RenderPos, OldRenderPos and Pos are set together and the render offset is cleared,
            // so no smoothing or camera lag carries over from before the reset.
            OldRenderPos = RenderPos = Pos = new Vector2(V.X, V.Y);
            mRenderOffset = Vector2.Zero;
            ArmourLevel = 3;
            BoostLevel = 3;
            Dims = Ship.Dims;
            Game.GameMan.mHeightMapObj.CutCamera();
            // The body is created on the first reset only; later resets reuse it and just set its
            // angle, position and velocities below.
            if (PhysBody == null)
            {
                // Density is WeightFactor * 22.5 divided by Ship.Area, e.g. a weight factor of 2
                // and an area of 45 give a density of 1.
                float Den = (Ship.WeightFactor * 22.5f) / Ship.Area;
                PhysBody = BodyFactory.CreatePolygon(Game.GameMan.GameWorld, Ship.PhysVerts, Den);
                PhysBody.BodyType = BodyType.Dynamic;
                PhysBody.Position = Pos;
                PhysBody.LinearDamping = 1.0f;
                PhysBody.AngularDamping = Ship.AngularDamping;
                PhysBody.CollisionCategories = CollisionCat;
                PhysBody.CollidesWith = WeCollideWith;
                // UserData holds this Player, which OnPlayerCollision casts back to find the ship
                // that was hit.
                PhysBody.UserData = this;
                PhysBody.OnCollision += OnPlayerCollision;
            }

            // The body faces along the grid orientation from StartPos.
            PhysBody.Rotation = (float)Math.Atan2(Orientation.Y, Orientation.X);
            PhysBody.Position = Pos;
            // Zeroing both velocities stops a reset ship from keeping its old momentum. Update
            // calls this every frame during the countdown, which pins ships to the grid.
            PhysBody.LinearVelocity = Vector2.Zero;
            PhysBody.AngularVelocity = 0;

        }

        /// <summary>
        /// Not currently used
        /// </summary>
        /// <param name="Type"></param>
        /// <returns></returns>
        public bool Pickup(GameManager.Pickup.Pickuptype Type)
        {
            return false;
        }

        /// <summary>
        /// The methods to follow the player with the camera
        /// </summary>
        /// <returns></returns>
        public float CamZ()
        {
            // In the last WaitTimeFinalCutTime seconds of the countdown, the height eases from
            // half MinCamLevel up to MinCamLevel along a sine curve. With the defaults of 2 s and
            // 100: 2 s left gives progress 0 and height 50, 1 s left gives 0.5 and 75, and just
            // before 0 it reaches 100. The speed-driven RenderCamOffset.Z lift is added on top.
            if (Game.GameMan.WaitTime > 0 && Game.GameMan.WaitTime <= WaitTimeFinalCutTime)
            {
                float CutProgress = (WaitTimeFinalCutTime - Game.GameMan.WaitTime) / WaitTimeFinalCutTime;
                if (CutProgress < 0)
                    CutProgress = 0;
                if (CutProgress > 1)
                    CutProgress = 1;
                CutProgress = (float)(Math.Sin(((CutProgress-0.5f) * Math.PI))+1.0)*0.5f;
                return (MinCamLevel*0.5f) + (MinCamLevel*0.5f) * CutProgress + RenderCamOffset.Z * CamSpeedHeightFactor;
            }

            // Outside that window the height is fixed, raised only by the speed-driven offset
            // (RenderCamOffset.Z times 2).
            return MinCamLevel + RenderCamOffset.Z * CamSpeedHeightFactor;
        }


        private float CamSpeedHeightFactor = 2.0f;

        /// <summary>
        /// Copy current data to render structs
        /// </summary>
        public void UpdateRenderStructs()
        {
            // RenderPos trails the physics position by the decaying offset that SetPos creates.
            // EmitParticles runs last because it spawns from the new RenderPos.
            OldRenderPos = RenderPos;
            RenderPos = Pos - mRenderOffset;

            mRenderOffset *= 0.8f;

            RenderCamOffset = CamOffset;
            EmitParticles();
        }
        /// <summary>
        /// Static switch for all ships: while false, Render draws no ship and no name.
        /// </summary>
        private static bool g_RenderPlayers = true;

        /// <summary>
        /// Update the camera and render states for this player for rendering.
        /// </summary>
        public void UpdateGameCamera()
        {
            // Only the normal camera mode is driven here; in free mode the shared camera is left
            // alone.
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.Normal)
            {
                if (Game.GameMan.GameState == GameManager.eGameState.WaitingForStart)
                {
                    float TimeToGo = Game.GameMan.WaitTime;
                    // While more than WaitTimeFinalCutTime seconds of countdown remain, the shared
                    // camera plays an intro fly-by in three shots keyed on time left. At 8.7 s and
                    // above it uses intro entries 4 and 5, from 5 to 8.7 s entries 2 and 3, and
                    // from 2 to 5 s entries 0 and 1. Each shot moves from the later entry toward
                    // the earlier one as time runs down.
                    if (TimeToGo > WaitTimeFinalCutTime)
                    {
                        // O is the start line's unit direction and BaseEye its midpoint. Intro
                        // offsets live in a frame tied to the line: an offset's X moves along
                        // (O.Y, -O.X), across the line, and its Y along O, while Z is an absolute
                        // height. The shots therefore look the same whichever way the start line
                        // is drawn.
                        Vector3 O = Game.GameMan.CurLevelInfo.Checkpoints[0].End - Game.GameMan.CurLevelInfo.Checkpoints[0].Begin;
                        FrameworkGameManager.SafeNormalize(ref O);
                        Vector3 BaseEye = (Game.GameMan.CurLevelInfo.Checkpoints[0].End + Game.GameMan.CurLevelInfo.Checkpoints[0].Begin) * 0.5f;

                        float ScaleV = 1.0f;
                        Vector3 At;
                        Vector3 Looking;
                        Vector3 P;
                        if (TimeToGo < 5.0f)
                        {
                            // ScaleV runs from 1 at 5 s left down to 0 at 2 s left, e.g. 3.5 s
                            // left gives 0.5, halfway between entries 1 and 0.
                            ScaleV = (TimeToGo - 2f) / 3.0f;
                            P = (g_IntroCamTarget[0] + ScaleV * (g_IntroCamTarget[1] - g_IntroCamTarget[0]));
                            GameFrame.GameCamera.mTarget.X = BaseEye.X+P.X*O.Y+P.Y*O.X;
                            GameFrame.GameCamera.mTarget.Y = BaseEye.Y-P.X*O.X+P.Y*O.Y;
                            GameFrame.GameCamera.mTarget.Z = P.Z;
                            Looking = g_IntroCamPos[0] + ScaleV * (g_IntroCamPos[1] - g_IntroCamPos[0]);
                            GameFrame.GameCamera.mPos.X = BaseEye.X + Looking.X * O.Y + Looking.Y * O.X;
                            GameFrame.GameCamera.mPos.Y = BaseEye.Y - Looking.X * O.X + Looking.Y * O.Y;
                            GameFrame.GameCamera.mPos.Z = Looking.Z;
                            GameFrame.GameCamera.mUp = new Vector3(0, 0, 1);
                        }
                        else if (TimeToGo < 8.7f)
                        {
                            // ScaleV is 0 at 5 s left and 1 at 8.7 s, so this shot runs from entry
                            // 3 toward entry 2.
                            ScaleV = (TimeToGo - 5.0f) / 3.7f;
                            At = (g_IntroCamTarget[2] + ScaleV * (g_IntroCamTarget[3] - g_IntroCamTarget[2]));
                            GameFrame.GameCamera.mTarget.X = BaseEye.X + At.X * O.Y + At.Y * O.X;
                            GameFrame.GameCamera.mTarget.Y = BaseEye.Y - At.X * O.X + At.Y * O.Y;
                            GameFrame.GameCamera.mTarget.Z = At.Z;
                            Looking = g_IntroCamPos[2] + ScaleV * (g_IntroCamPos[3] - g_IntroCamPos[2]);
                            GameFrame.GameCamera.mPos.X = BaseEye.X + Looking.X * O.Y + Looking.Y * O.X;
                            GameFrame.GameCamera.mPos.Y = BaseEye.Y - Looking.X * O.X + Looking.Y * O.Y;
                            GameFrame.GameCamera.mPos.Z = Looking.Z;
                            GameFrame.GameCamera.mUp = new Vector3(0, 0, 1);
                        }
                        else
                        {
                            // ScaleV reaches 1 at 12.4 s left. Longer countdowns push it above 1,
                            // placing the camera beyond entry 5 on the same line.
                            ScaleV = (TimeToGo - 8.7f) / 3.7f;
                            Vector3 LookAt = (g_IntroCamTarget[4] + ScaleV * (g_IntroCamTarget[5] - g_IntroCamTarget[4]));
                            GameFrame.GameCamera.mTarget.X = BaseEye.X + LookAt.X * O.Y + LookAt.Y * O.X;
                            GameFrame.GameCamera.mTarget.Y = BaseEye.Y - LookAt.X * O.X + LookAt.Y * O.Y;
                            GameFrame.GameCamera.mTarget.Z = LookAt.Z;
                            Vector3 LookPos = g_IntroCamPos[4] + ScaleV * (g_IntroCamPos[5] - g_IntroCamPos[4]);
                            GameFrame.GameCamera.mPos.X = BaseEye.X + LookPos.X * O.Y + LookPos.Y * O.X;
                            GameFrame.GameCamera.mPos.Y = BaseEye.Y - LookPos.X * O.X + LookPos.Y * O.Y;
                            GameFrame.GameCamera.mPos.Z = LookPos.Z;
                            GameFrame.GameCamera.mUp = new Vector3(0, 0, 1);
                        }
                        // Returning here keeps the player's camera from overwriting the fly-by.
                        return;
                    }
                }
                // Otherwise the shared camera takes this player's camera, so UpdateCamera has to
                // run first to fill it for this frame.
                GameFrame.GameCamera.mTarget = this.Cam.mTarget;
                GameFrame.GameCamera.mPos = this.Cam.mPos;
                GameFrame.GameCamera.mUp = this.Cam.mUp;
            }
        }
        /// <summary>
        /// Process data to set camera for this player.
        /// </summary>
        public void UpdateCamera()
        {
            // Top-down view: the camera sits straight above the offset render position at CamZ
            // height. Its up vector is +Y rotated by the level's WorldRot, so the screen keeps the
            // level's chosen orientation.
            if (CameraType == eCameraType.TopDown)
            {
                Matrix BackTrack = Matrix.CreateRotationZ(Game.GameMan.CurLevelInfo.WorldRot);
                Cam.mTarget = new Vector3(RenderPos.X + RenderCamOffset.X, RenderPos.Y + RenderCamOffset.Y, 0);
                Cam.mPos = new Vector3(RenderPos.X + RenderCamOffset.X, RenderPos.Y + RenderCamOffset.Y, CamZ());
                Vector3 DownVect = new Vector3(0, 1, 0);
                Vector3.Transform(ref DownVect, ref BackTrack, out DownVect);
                Cam.mUp = DownVect;
            }
            else if (PhysBody != null)
            {//third person
                // ShipDirP is the body's +X axis in world space, the ship's forward, which is also
                // the trigger-thrust direction in GetDirectionToApplyForceIn. With the default
                // offsets the camera sits 25 units behind at height 10 and looks at a point 5
                // ahead at height 8, because ThirdPersonTargOffset.Y is negative.
                Vector3 ShipDir = new Vector3(0, 1, 0);
                Vector3 ShipDirP = new Vector3(1, 0, 0);
                Matrix BackTrack = Matrix.CreateRotationZ(PhysBody.Rotation);
                Vector3.Transform(ref ShipDir, ref BackTrack, out ShipDir);
                Vector3.Transform(ref ShipDirP, ref BackTrack, out ShipDirP);

                Cam.mTarget = new Vector3(RenderPos.X - ShipDirP.X * ThirdPersonTargOffset.Y, RenderPos.Y - ShipDirP.Y * ThirdPersonTargOffset.Y, ThirdPersonTargOffset.Z);
                Cam.mPos = new Vector3(RenderPos.X - ShipDirP.X * ThirdPersonOffset.Y, RenderPos.Y - ShipDirP.Y * ThirdPersonOffset.Y, ThirdPersonOffset.Z);
                Cam.mUp = new Vector3(0, 0, 1);
            }
        }

        /// <summary>
        /// During the countdown every ship shows its name. After the start only humans, local or
        /// remote, keep their tag and AI names are hidden.
        /// </summary>
        public bool ShouldIRenderName()
        {
            if (PlayerRaceState == GameManager.eGameState.WaitingForStart)
                return true;
            if (PadIndex >= 0)
                return true;
            return false;
        }

        private static Vector3 NameOffset = new Vector3(0, 3, 0);

        /// <summary>
        /// Render player object
        /// </summary>
        public void Render(GameManager.eRenderPass Pass)
        {
            // Ships whose 30-unit sphere at water height lies outside the renderer's view test are
            // skipped.
            const float CullRadius = 30.0f;

            BoundingSphere Bounds = new BoundingSphere(new Vector3(RenderPos, Game.GameMan.FluidHeight), CullRadius);
            if (PhysBody != null && g_RenderPlayers)
            {
                if (GameFrame.GameRenderer.SphereIntersects(ref Bounds))
                {
                    // The model matrix applies scale, then a roll about X proportional to angular
                    // velocity, then the yaw, then the move to the water surface plus the hull's
                    // ZRenderOffset. With RollFactor -0.1, spinning at 2 rad/s rolls the hull by
                    // -0.2 rad.
                    Matrix ModelMat = Matrix.CreateScale(Ship.RenderScale);
                    Matrix Rotate = Matrix.CreateRotationZ(PhysBody.Rotation);
                    Matrix RotateX = Matrix.CreateRotationX(PhysBody.AngularVelocity * RollFactor);
                    Matrix.Multiply(ref RotateX, ref Rotate, out RotateX);

                    Matrix.Multiply(ref ModelMat, ref RotateX, out ModelMat);
                    ModelMat.Translation = new Vector3(RenderPos.X, RenderPos.Y, Game.GameMan.FluidHeight + Ship.ZRenderOffset);

                    // The engine texture holds 10 frames stacked vertically. The V scale of 1/10
                    // shows one frame, and the translation picks frame (int)EngineTexFrame mod 10,
                    // e.g. EngineTexFrame 23.7 shows frame 3 at V offset 0.3.
                    Matrix TexMat = Matrix.CreateScale(1.0f, 1f / 10.0f, 1.0f);//scale up for multiple texture frames
                    TexMat.Translation = new Vector3(0, (int)EngineTexFrame % 10 * (1.0f / 10.0f), 0);
                    // TexOffset is the fractional part of EngineTexFrame / 10 and scrolls the
                    // shield texture diagonally; at 23.7 it is 0.37.
                    float TexOffset = EngineTexFrame * 0.1f - (int)(EngineTexFrame * 0.1f);
                    Matrix ShieldMat = Matrix.CreateTranslation(TexOffset, TexOffset, 0.0f);
                    // The shield image index is 2 minus the whole part of the armour, clamped to
                    // 0..2. Full armour 3 gives -1, clamped to 0; armour 1.5 gives 1; armour 0.4
                    // gives 2.
                    int ShieldImage = 2 - (int)ArmourLevel;
                    if (ShieldImage > 2)
                        ShieldImage = 2;
                    if (ShieldImage < 0)
                        ShieldImage = 0;
                    Texture2D ShieldTex = Game.GameMan.ShieldTex[ShieldImage];
                    Ship.Render(ref ModelMat, ref TexMat, ShieldFactor, ref ShieldMat, ShieldTex, ShipColourSet, EngineTexFrame, Pass);

                    // Name tags are drawn only in the main-light and distortion passes.
                    if (Pass == GameManager.eRenderPass.eMainLight || Pass == GameManager.eRenderPass.eDistort)
                    {
                        if (ShouldIRenderName())
                        {
                            // The tag grows with the camera offset, which rises with speed, e.g.
                            // an offset of length 50 gives NameScale 1.5.
                            float NameScale = 1.0f + CamOffset.Length()/100.0f;
                            Vector3 Offset = NameOffset;
                            Offset.Y += Ship.StartOffset;
                            float Rot;
                            // Ups is the camera's horizontal view direction reversed. When the
                            // camera views the ship at an angle, as in third person or the intro,
                            // the tag turns to face it and moves to the other side of the ship.
                            // With a straight-down camera Ups is near zero and the tag follows
                            // WorldRot instead.
                            Vector3 Ups = GameFrame.GameCamera.mPos - GameFrame.GameCamera.mTarget;
                            Ups.Z = 0;
                            if (Ups.LengthSquared() > 0.01f)
                            {
                                Rot = (float)Math.Atan2(Ups.Y, Ups.X) + (float)Math.PI * 0.5f;
                                Offset = -NameOffset;
                                Offset.Y -= Ship.StartOffset + 3.5f;
                            }
                            else
                                Rot = Game.GameMan.CurLevelInfo.WorldRot;
                            Rotate = Matrix.CreateRotationZ(Rot);
                            // The quad is 256 by 32 times NameScale times NameScaleFactor, which
                            // at NameScale 1 gives 10.24 by 1.28 world units.
                            Matrix Scale = Matrix.CreateScale(NameScale * 256.0f * NameScaleFactor, NameScale * 32.0f * NameScaleFactor, 1.0f);
                            Matrix.Multiply(ref Scale, ref Rotate, out ModelMat);
                            ModelMat.Translation = new Vector3(RenderPos.X, RenderPos.Y, Game.GameMan.FluidHeight + 0.5f);
                            // The tag's distance from the ship grows only with the square root of
                            // NameScale, so a tag at 1.5 times its size is pushed out by about
                            // 1.22 times.
                            NameScale = (float)Math.Sqrt(NameScale);

                            ModelMat.Translation += Vector3.Transform(Offset * NameScale, Rotate);
                            // mNameRend must already exist, so CreateRenderTarget has to run
                            // before the first render that shows names.
                            GameFrame.GameRenderer.RenderSprite(ref ModelMat, mNameRend, GameFrame.GameRenderer.Basic);
                        }
                    }
                }
            }
        }

        private static float NameScaleFactor = 0.04f;


        /// <summary>
        /// Update refreshes its position, velocity and facing each frame; every 3D cue this ship
        /// plays is placed with it.
        /// </summary>
        private AudioEmitter mAudioEmitter = new AudioEmitter();

        /// <summary>
        /// Stops the engine and splash loops at once and sets PlayingEngineLevel back to -1, so the
        /// next EngineAudio call starts again from the lowest engine cue.
        /// </summary>
        private void KillAudioLoops()
        {
            if (LoopingEngineCue != null)
            {

                if (LoopingEngineCue.IsPlaying || LoopingEngineCue.IsPreparing)
                    LoopingEngineCue.Stop(AudioStopOptions.Immediate);
            }
            if (LoopingSplashCue != null)
            {
                if (LoopingSplashCue.IsPlaying || LoopingSplashCue.IsPreparing)
                    LoopingSplashCue.Stop(AudioStopOptions.Immediate);
            }
            PlayingEngineLevel = -1;
            if (BoostLoopCue != null)
                BoostLoopCue.Stop(AudioStopOptions.Immediate);
        }

        /// <summary>
        /// Pauses whatever loops are playing. ResumeAudioLoops runs at every Update, so the pause
        /// only holds while Update is not being called.
        /// </summary>
        public void PauseAudioLoops()
        {
            if (LoopingEngineCue != null && LoopingEngineCue.IsPlaying)
                LoopingEngineCue.Pause();
            if (LoopingSplashCue != null && LoopingSplashCue.IsPlaying)
                LoopingSplashCue.Pause();
            if (BoostLoopCue != null && BoostLoopCue.IsPlaying)
                BoostLoopCue.Pause();
        }

        private void ResumeAudioLoops()
        {

            if (LoopingEngineCue != null && LoopingEngineCue.IsPaused)
                LoopingEngineCue.Resume();
            if (LoopingSplashCue != null && LoopingSplashCue.IsPaused)
                LoopingSplashCue.Resume();
            if (BoostLoopCue != null && BoostLoopCue.IsPaused)
                BoostLoopCue.Resume();
        }
        /// <summary>
        /// Test to see if the car's lap line intersects this checkpoints begin and end lines, if it does then this will return the position also of the intersect
        /// </summary>
        /// <param name="a1">Car old position</param>
        /// <param name="a2">Car new position</param>
        /// <param name="b1">Check point begin</param>
        /// <param name="b2">Check point end</param>
        /// <param name="intersection">Intersection for calculating full proportion lap efficiently</param> 
        /// <returns></returns>
        public static bool Intersects(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 intersection)//either non parallel or collinear
        {
            // Segment intersection with 2D cross products. With b = a2 - a1 and d = b2 - b1, t is
            // the fraction along the move and u the fraction along the line, and both must lie in
            // [0, 1], ends included. Example: moving from (0,0) to (10,0) across a line from
            // (5,-1) to (5,1) gives a cross of 20, t = 10/20 = 0.5, u = 10/20 = 0.5 and
            // intersection (5,0).
            intersection=Vector2.Zero;
            Vector2 b = a2 - a1;
            Vector2 d = b2 - b1;
            float bDotDPerp = b.X * d.Y - b.Y * d.X;
            
            // Parallel or collinear segments, a zero-length move (a ship standing still) and a
            // zero-length line all give false.
            if (bDotDPerp == 0)//not quite this simple, for collinear lines we need to do other checks
                return false;

            Vector2 c = b1 - a1;
            float t = (c.X * d.Y - c.Y * d.X) / bDotDPerp;
            if (t < 0 || t > 1)
                return false;
            float u = (c.X * b.Y - c.Y * b.X) / bDotDPerp;
            if (u < 0 || u > 1)
                return false;
            intersection=a1+t*b;
            return true;
        }
        /// <summary>
        /// Play a cue if we hit a bridge
        /// </summary>
        /// <param name="OldPos"></param>
        private void CheckForGoingUnderBridge(ref Vector2 OldPos)
        {
            // Bridges only sound while the race is in progress.
            if (PlayerRaceState != GameManager.eGameState.InProgress)
                return;

            if (Game.GameMan.CurLevelInfo.Bridgepoints != null)
            {
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Bridgepoints.Count; i++)
                {
                    LevelEditor.BridgePoint Bridge = Game.GameMan.CurLevelInfo.Bridgepoints[i];
                    Vector2 intersection=new Vector2();
                    if (Intersects(OldPos, Pos, new Vector2(Bridge.Begin.X, Bridge.Begin.Y), new Vector2(Bridge.End.X, Bridge.End.Y), out intersection))
                    {
                        // This shares ImpactCue with the crash sounds. The bridge sound only
                        // starts when no impact cue is playing or preparing, so it never cuts off
                        // a crash, and crossing several bridge lines in one step plays it once.
                        if (ImpactCue == null || (!ImpactCue.IsPlaying && !ImpactCue.IsPreparing))
                        {
                            ImpactCue = GameManager.GameSoundBank.GetCue("UnderBridge");
                            ImpactCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                            ImpactCue.Play();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Used to calculate a players position against the ones behind them in the results
        /// </summary>
        /// <returns></returns>
        private int GetNumberOfFinishedRacers()
        {
            // Returns one more than the number of players already in PostGame. The caller uses it
            // before moving this player to PostGame, so the first finisher gets 1 and the third
            // gets 3.
            int Count = 0;
            for (int i = 0; i < Game.GameMan.Players.Count; i++)
            {
                if (Game.GameMan.Players[i].PlayerRaceState == GameManager.eGameState.PostGame)
                {
                    Count ++;
                }
            }
            return Count+1;
        }
        /// <summary>
        /// Crossing the checkpoint line testing
        /// </summary>
        /// <param name="OldPos"></param>
        private void CheckForCrossingCheckPoint(ref Vector2 OldPos)
        {
            // Checkpoints only count while this player's race is in progress, so finished or
            // burnt-out ships stop scoring.
            if (PlayerRaceState != GameManager.eGameState.InProgress)
                return;

            if (Game.GameMan.CurLevelInfo.Checkpoints != null && Game.GameMan.CurLevelInfo.Checkpoints.Count > 0)
            {
                // Only the checkpoint after CurCheckPoint is tested, wrapping to 0 after the last.
                // Checkpoints must be crossed in order, and a missed one blocks all later ones
                // until it is crossed.
                int CheckIndex = CurCheckPoint + 1;
                if (CheckIndex >= Game.GameMan.CurLevelInfo.Checkpoints.Count)
                    CheckIndex = 0;

                LevelEditor.CheckPoint CheckPoint = Game.GameMan.CurLevelInfo.Checkpoints[CheckIndex];
                Vector2 intersection=new Vector2();
                if (Intersects(OldPos, Pos, new Vector2(CheckPoint.Begin.X, CheckPoint.Begin.Y), new Vector2(CheckPoint.End.X, CheckPoint.End.Y), out intersection))
                {
                    // Split times against the personal record are kept for humans only.
                    if (PadIndex >= 0)
                    {
                        CurRaceCheckPointTimes.Add((float)Game.GameMan.RaceTimer.Elapsed.TotalSeconds);

                        // The n-th crossing this race is compared with the record's n-th time, and
                        // only while the record has that many entries.
                        if (RecordTimes != null && RecordTimes.CheckPointTimes.Count >= CurRaceCheckPointTimes.Count)
                        {
                            float ExpectedTime = RecordTimes.CheckPointTimes[CurRaceCheckPointTimes.Count-1];
                            float Diff = (float)Game.GameMan.RaceTimer.Elapsed.TotalSeconds - ExpectedTime;
                            // A negative difference means ahead of the record and floats in green;
                            // zero or positive means behind and floats in red. Crossing at 41.2 s
                            // against a record of 42.0 s floats -0.8 in green.
                            if(Diff<0)
                            {
                                GameManager.ScoreFloater Score=new GameManager.ScoreFloater();
                                Score.Message=Game.MenuMan.GetTimeStringFromFloatSecondsSigned(Diff);
                                // The floater appears at the ship's projected screen position, as
                                // last stored in ProjScreenPos.
                                Score.Pos=new Vector2(ProjScreenPos.X,ProjScreenPos.Y);
                                Score.Timer=1.0f;
                                Score.Col=new Color(3,193,39);
                                Score.Scale=0.33f;
                                Game.GameMan.ActiveScoreFloaters.Add(Score);
                            }
                            else
                            {
                                GameManager.ScoreFloater Score=new GameManager.ScoreFloater();
                                Score.Message=Game.MenuMan.GetTimeStringFromFloatSecondsSigned(Diff);
                                Score.Pos=new Vector2(ProjScreenPos.X,ProjScreenPos.Y);
                                Score.Timer=1.0f;
                                Score.Col=new Color(218,58,29);
                                Score.Scale=0.33f;
                                Game.GameMan.ActiveScoreFloaters.Add(Score);
                            }
                        }
                    }
                    CurCheckPoint++;
                    // In lap races CurCheckPoint wraps to 0 at the count, and arriving back at
                    // checkpoint 0, the grid line, completes a lap.
                    if (Game.GameMan.GameType == GameManager.eGameType.eLaps)
                    {
                        if (CurCheckPoint >= Game.GameMan.CurLevelInfo.Checkpoints.Count)
                        {
                            CurCheckPoint = 0;
                        }

                        if (CurCheckPoint == 0)
                        {
                            //Lap Done!
                            LapNumber++;
                            // The race ends for this player when LapNumber passes NumLaps. With 3
                            // laps, the third return to checkpoint 0 makes LapNumber 4 and writes
                            // the final race time into LapTimes[2].
                            if (LapNumber > Game.GameMan.CurLevelInfo.NumLaps)
                            {//end of race for this player
                                if (PlayerRaceState == GameManager.eGameState.InProgress)
                                {
                                    LapTimes[LapNumber - 2] = TimeSpan.FromMilliseconds(Game.GameMan.RaceTimer.ElapsedMilliseconds);
                                }
                                FinalRacePosition = GetNumberOfFinishedRacers();

                                // Only the local simulation moves this player to PostGame and, in
                                // a network game, sends the state change. A copy that is not local
                                // still records its finishing position and plays the completion
                                // sound.
                                if (IsLocal)
                                {
                                    PlayerRaceState = GameManager.eGameState.PostGame;
                                    if (Game.GameMan.NetworkGame)
                                    {
                                        Game.GameMan.GameNet.SendClientRaceStateUpdate(this);
                                    }
                                }
                                // The completion sound is played without 3D placement, unlike the
                                // checkpoint sounds below.
                                Game.GameMan.GameEventCue = GameManager.GameSoundBank.GetCue("Race_Completion");
                                Game.GameMan.GameEventCue.Play();
                                if (PadIndex >= 0)//only check for achievements with human players
                                    Game.GameMan.CheckAchievements();
                            }
                            else
                            {
                                // An intermediate lap stores the running race time, e.g. finishing
                                // lap 1 makes LapNumber 2 and fills LapTimes[0].
                                LapTimes[LapNumber - 2] = TimeSpan.FromMilliseconds(Game.GameMan.RaceTimer.ElapsedMilliseconds);
                                Game.GameMan.GameEventCue = GameManager.GameSoundBank.GetCue("CheckPointPassed");

                                Game.GameMan.GameEventCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                                Game.GameMan.GameEventCue.Play();
                            }
                        }
                        else
                        {
                            Game.GameMan.GameEventCue = GameManager.GameSoundBank.GetCue("CheckPointPassed");

                            Game.GameMan.GameEventCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                            Game.GameMan.GameEventCue.Play();
                        }
                    }
                    else if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                    {
                        // Sprint races don't wrap: reaching the last checkpoint index ends the
                        // race, e.g. index 4 of 5 checkpoints. LapTimes[0] then holds the total
                        // time.
                        if (CurCheckPoint >= Game.GameMan.CurLevelInfo.Checkpoints.Count - 1)
                        {//end!
                            if (PlayerRaceState == GameManager.eGameState.InProgress)
                            {
                                LapTimes[0] = TimeSpan.FromMilliseconds(Game.GameMan.RaceTimer.ElapsedMilliseconds);
                            }

                            FinalRacePosition = GetNumberOfFinishedRacers();
                            if (IsLocal)
                            {
                                PlayerRaceState = GameManager.eGameState.PostGame;
                                if (Game.GameMan.NetworkGame)
                                {
                                    Game.GameMan.GameNet.SendClientRaceStateUpdate(this);
                                }
                            }

                            if (PadIndex >= 0)//only check for achievements with human players
                                Game.GameMan.CheckAchievements();
                            Game.GameMan.GameEventCue = GameManager.GameSoundBank.GetCue("Race_Completion");

                            Game.GameMan.GameEventCue.Play();
                        }
                        else
                        {
                            Game.GameMan.GameEventCue = GameManager.GameSoundBank.GetCue("CheckPointPassed");

                            Game.GameMan.GameEventCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                            Game.GameMan.GameEventCue.Play();
                        }
                    }
                }
            }
        }


        #region AI Code!
        /// <summary>
        /// Tuning values that every AI method reads; human ships carry the default instance without
        /// using it.
        /// </summary>
        public AIDriver AI_Driver=new AIDriver();
        /// <summary>
        /// Raw offset from the ship to the last target, refreshed only on looks;
        /// GetStickDirFromAI_StickDir reshapes it every update.
        /// </summary>
        private Vector2 AI_StickDir = Vector2.Zero;
        private Vector3 CurAITargetPoint = Vector3.Zero;
        /// <summary>
        /// In this class it scales the sampled fluid flow in the velocity given to wake particles
        /// in EmitParticles.
        /// </summary>
        private float FluVelFactor = 5.0f;  //continuously modifies velocity towards match the fluid sim velocity

        /// <summary>
        /// Speed at which wake emission reaches its full rate in EmitParticles. It does not cap the
        /// body's speed; Update limits that to 500.
        /// </summary>
        private float MaxSpeed = 50.0f;

        /// <summary>
        /// Smoke rises at SmokeZVel and carries 10% of the ship's horizontal velocity; fire carries
        /// 90%. Both spawn SmokeZOff above the water.
        /// </summary>
        private float SmokeZVel = 20;
        private float SmokePFactor = 0.1f;
        private float FirePFactor = 0.9f;
        private float SmokeZOff = 1;

        /// <summary>
        /// Side spray leaves at SideVelFac times speed times slip and rises at SideVelZFac times
        /// speed; RumbleSideFactor scales the low rumble from sliding.
        /// </summary>
        private float SideVelFac = 1.6f;
        private float SideVelZFac = 0.5f;
        private float RumbleSideFactor = 0.15f;

        /// <summary>
        /// Catmull-Rom point on a branch path at the fractional index DistRound. The whole part
        /// picks the segment start S, and the fraction moves toward C.
        /// </summary>
        private Vector3 GetPointAlongPath(float DistRound, LevelEditor.Path CurPath)
        {
            int LocalPathIndex = (int)DistRound;
            Vector3 S, C,N,P;
            int AIndex;
            // Indexes past the branch's own points continue onto the main spline from LastPt. With
            // 4 branch points and LastPt 20, index 5 reads main point 21, wrapped by the main
            // point count.
            if (LocalPathIndex >= CurPath.Splinepoints.Count)
            {
                AIndex = LocalPathIndex;
                AIndex -= CurPath.Splinepoints.Count;
                AIndex += CurPath.LastPt;
                S = Game.GameMan.CurLevelInfo.Splinepoints[AIndex%Game.GameMan.CurLevelInfo.Splinepoints.Count].Point;
            }
            else
                S = CurPath.Splinepoints[LocalPathIndex].Point;

            int Next = LocalPathIndex + 1;
            if (Next >= CurPath.Splinepoints.Count)
            {
                AIndex = Next;
                AIndex -= CurPath.Splinepoints.Count;
                AIndex += CurPath.LastPt;
                C = Game.GameMan.CurLevelInfo.Splinepoints[AIndex % Game.GameMan.CurLevelInfo.Splinepoints.Count].Point;
            }
            else
                C = CurPath.Splinepoints[Next].Point;
            int Next2 = Next + 1;
            if (Next2 >= CurPath.Splinepoints.Count)
            {
                AIndex = Next2;
                AIndex -= CurPath.Splinepoints.Count;
                AIndex += CurPath.LastPt;
                N = Game.GameMan.CurLevelInfo.Splinepoints[AIndex % Game.GameMan.CurLevelInfo.Splinepoints.Count].Point;
            }
            else
                N = CurPath.Splinepoints[Next2].Point;
            int Prev = LocalPathIndex - 1;
            if (Prev < 0)
            {
                // The point before the branch's first point is the main spline point at FirstPt,
                // where the branch leaves the main route.
                P = Game.GameMan.CurLevelInfo.Splinepoints[CurPath.FirstPt].Point;
            }
            else if (Prev >= CurPath.Splinepoints.Count)
            {
                AIndex = Prev;
                AIndex -= CurPath.Splinepoints.Count;
                AIndex += CurPath.LastPt;
                P = Game.GameMan.CurLevelInfo.Splinepoints[AIndex % Game.GameMan.CurLevelInfo.Splinepoints.Count].Point;
            }
            else
                P = CurPath.Splinepoints[Prev].Point;
            // A Catmull-Rom curve passes through S at fraction 0 and through C at 1, using P and N
            // only to shape the bend.
            return Vector3.CatmullRom(P, S, C, N, DistRound-LocalPathIndex);
        }

        /// <summary>
        /// The same lookup on the closed main spline. One loop's worth of overflow is subtracted,
        /// so DistRound 52.3 on 50 points evaluates 2.3. Neighbours wrap around the loop, and the
        /// point before index 0 is the last point.
        /// </summary>
        private Vector3 GetPointAlongSpline(float DistRound)
        {
            int LocalSplineIndex = (int)DistRound;
            if (LocalSplineIndex >= Game.GameMan.CurLevelInfo.Splinepoints.Count)
            {
                DistRound -= Game.GameMan.CurLevelInfo.Splinepoints.Count;
                LocalSplineIndex = (int)DistRound;
            }

            int Next = LocalSplineIndex + 1;
            if (Next >= Game.GameMan.CurLevelInfo.Splinepoints.Count)
                Next = 0;

            int AfterNext = Next + 1;
            // AfterNext wraps to 0 when Next is the last point.
            if (Next >= Game.GameMan.CurLevelInfo.Splinepoints.Count - 1)
                AfterNext = 0;

            Vector3 PtC = Game.GameMan.CurLevelInfo.Splinepoints[AfterNext].Point;
            Vector3 PtP;
            if (LocalSplineIndex > 0)
                PtP = Game.GameMan.CurLevelInfo.Splinepoints[LocalSplineIndex - 1].Point;
            else
                PtP = Game.GameMan.CurLevelInfo.Splinepoints[Game.GameMan.CurLevelInfo.Splinepoints.Count - 1].Point;
            Vector3 PtS = Game.GameMan.CurLevelInfo.Splinepoints[LocalSplineIndex].Point;
            Vector3 PtN = Game.GameMan.CurLevelInfo.Splinepoints[Next].Point;

            return Vector3.CatmullRom(PtP, PtS, PtN, PtC, DistRound - LocalSplineIndex);
        }

        /// <summary>
        /// Dont care about the results, just worry about whether it hit anything.
        /// </summary>
        /// <param name="fixture"></param>
        /// <param name="point"></param>
        /// <param name="normal"></param>
        /// <param name="fraction"></param>
        /// <returns></returns>
        float AIRayCastCallBack(Fixture fixture, Vector2 point, Vector2 normal, float fraction)
        {
            // Returning 0 ends a Farseer ray cast at the first fixture reported.
            return 0;
        }

        /// <summary>
        /// Try and boost at appropriate times
        /// </summary>
        /// <param name="RetValue">Point the AI is heading for</param>
        /// <param name="prop">Distance along the spline</param>
        private void CheckForAIBoost(ref Vector3 RetValue, float prop)
        {
            // The AI only starts a boost when it is local, not already boosting, past the recharge
            // delay, above the driver's minimum armour and boost levels, and faster than the
            // driver's minimum speed (compared squared).
            if (IsLocal && AIBoostTime <= 0 && BoostRechargeDelay <= 0 && ArmourLevel > AI_Driver.AI_MinArmourToBoostLevel && BoostLevel > AI_Driver.AI_MinBoostToBoostLevel && Vel.LengthSquared() > AI_Driver.AI_MinBoostVelSq)
            {
                Vector3 DirToPointAfter = RetValue - new Vector3(Pos, 0);
                FrameworkGameManager.SafeNormalize(ref DirToPointAfter);
                Vector3 Direction = new Vector3(Vel, 0);
                FrameworkGameManager.SafeNormalize(ref Direction);
                float Dotty;
                Vector3.Dot(ref Direction, ref DirToPointAfter, out Dotty);
                // Dotty is the cosine of the angle between the current velocity and the direction
                // to the target. A driver threshold of 0.9, for example, allows about 26 degrees.
                if (Dotty > AI_Driver.AI_MinDPForBoost)
                {
                    // A ray is then cast to a point further along the main spline. If any fixture
                    // lies in the way the boost is skipped; otherwise AIBoostTime is set, and
                    // Update spends boost while it counts down.
                    Vector3 BoostTarget = GetPointAlongSpline(prop + AI_Driver.AI_BoostLookAheadDistance);
                    bool hitAny = false;

                    Game.GameMan.GameWorld.RayCast(delegate(Fixture f, Vector2 p, Vector2 n, float fr) { hitAny = true; return 0; }, Pos
                        , new Vector2(BoostTarget.X, BoostTarget.Y));
                    if (!hitAny)
                        AIBoostTime = AI_Driver.AI_BoostTimeToBoost;
                }
            }
        }


        /// <summary>
        /// Scans every main spline point for the one nearest the ship. It then steps back one if
        /// the ship lies between the previous point and the nearest one, so the index returned
        /// starts the segment the ship is on. A negative Dotty means the directions from the two
        /// points to the ship point opposite ways, i.e. the ship is between them.
        /// </summary>
        private int FindClosestPointOnMainRoute()
        {
            float MinDist=Single.MaxValue;
            int MinInd=-1;
            for(int i=0;i<Game.GameMan.CurLevelInfo.Splinepoints.Count;i++)
            {
                Vector3 V=new Vector3(Pos,0)-Game.GameMan.CurLevelInfo.Splinepoints[i].Point;
                float Dist=V.Length();
                if (Dist < MinDist)
                {
                    MinDist = Dist;
                    MinInd = i;
                }
            }
            int Before = MinInd-1;
            if (Before < 0)
                Before = Game.GameMan.CurLevelInfo.Splinepoints.Count - 1;

            Vector3 Dir0 = new Vector3(Pos, 0) - Game.GameMan.CurLevelInfo.Splinepoints[Before].Point; 
            Vector3 Dir1= new Vector3(Pos, 0) - Game.GameMan.CurLevelInfo.Splinepoints[MinInd].Point;
            FrameworkGameManager.SafeNormalize(ref Dir0);
            FrameworkGameManager.SafeNormalize(ref Dir1);
            float Dotty = Vector3.Dot(Dir1, Dir0);
            //We must be ahead of the closest point by a small amount to let the AI to loop right
            if (Dotty < 0)
                return Before;
            return MinInd;
        }

        /// <summary>
        /// The same search on a branch path, except that a nearest point at either end of the
        /// branch is returned as it is, with no step back.
        /// </summary>
        private int FindClosestPointOnPath(LevelEditor.Path P)
        {
            float MinDist = Single.MaxValue;
            int MinInd = -1;
            for (int i = 0; i < P.Splinepoints.Count; i++)
            {
                Vector3 V = new Vector3(Pos, 0) - P.Splinepoints[i].Point;
                float Dist = V.Length();
                if (Dist < MinDist)
                {
                    MinDist = Dist;
                    MinInd = i;
                }
            }
            if (MinInd <= 0)
                return 0;
            if (MinInd == P.Splinepoints.Count - 1)
                return P.Splinepoints.Count-1;

            Vector3 Dir0 = new Vector3(Pos, 0) - P.Splinepoints[MinInd-1].Point;
            Vector3 Dir1 = new Vector3(Pos, 0) - P.Splinepoints[MinInd].Point;
            FrameworkGameManager.SafeNormalize(ref Dir0);
            FrameworkGameManager.SafeNormalize(ref Dir1);
            float Dotty = Vector3.Dot(Dir1, Dir0);
            //We must be ahead of the closest point by a small amount to let the AI to loop right
            if (Dotty < 0)
                return MinInd-1;
            return MinInd;
        }

        /// <summary>
        /// How far the player is along the segment from the current spline point to the next one.
        /// Values over 1 mean the player has already passed the next point.
        /// </summary>
        public float GetProportionAlongSpline(ref Vector3 CurSplinePointPos, ref Vector3 NextSplinePointPos, ref Vector3 NextNextSplinePointPos)
        {
            // Measures progress against the segment from the current to the next point, 0 at the
            // current point and 1 at the next. It first checks whether the ship has already passed
            // the next point. That applies when the ship is closer to NextNext than the following
            // segment is long, and the directions to Next and to NextNext diverge.
            Vector3 ToNextNext = NextNextSplinePointPos - new Vector3(Pos, 0);
            Vector3 NextSegment = NextSplinePointPos - NextNextSplinePointPos;
            if (NextSegment.LengthSquared() > ToNextNext.LengthSquared())
            {
                FrameworkGameManager.SafeNormalize(ref ToNextNext);
                Vector3 ToNext = NextSplinePointPos - new Vector3(Pos, 0);
                FrameworkGameManager.SafeNormalize(ref ToNext);
                float Dotty = Vector3.Dot(ToNext, ToNextNext);
                if (Dotty < 0)
                {//past the next point, measure along the following segment
                    float DX = Pos.X - NextSplinePointPos.X;
                    float DY = Pos.Y - NextSplinePointPos.Y;
                    float SX = NextNextSplinePointPos.X - NextSplinePointPos.X;
                    float SY = NextNextSplinePointPos.Y - NextSplinePointPos.Y;
                    // PerpDist is the ship's distance from the line through Next and NextNext, and
                    // Along follows by Pythagoras. Next (0,0), NextNext (10,0) and ship (4,3) give
                    // PerpDist 3, Hyp 5, Along 4 and a result of 1.4. Rounding can push the root's
                    // argument slightly negative, and the NaN that results is taken as 0.
                    float PerpDist = (float)(Math.Abs(DX * SY - SX * DY) / Math.Sqrt(SX * SX + SY * SY));
                    Vector3 FromNext = new Vector3(Pos, 0) - NextSplinePointPos;
                    float Hyp = FromNext.Length();
                    float Along = (float)Math.Sqrt(Hyp * Hyp - PerpDist * PerpDist);
                    if (float.IsNaN(Along))
                        Along = 0;
                    return 1 + Along / NextSegment.Length();
                }
            }

            Vector3 FromCur = new Vector3(Pos, 0) - CurSplinePointPos;
            Vector3 Segment = NextSplinePointPos - CurSplinePointPos;
            // Otherwise it projects onto the segment's larger axis, avoiding division by the
            // smaller, possibly zero, component. A segment (10,2) from (0,0) with the ship at
            // (5,7) gives 0.5. Results below 0 mean behind the current point and above 1 past the
            // next.
            if (Math.Abs(Segment.X) > Math.Abs(Segment.Y))
                return FromCur.X / Segment.X;
            return FromCur.Y / Segment.Y;
        }

        /// <summary>
        /// Returns the point the AI steers toward and moves CurSplinePoint and AI_CurPath along the
        /// route as the ship passes points. Update calls it every frame so progress keeps up, with
        /// ForReal true only on frames that refresh steering, the only ones allowed to start a
        /// boost.
        /// </summary>
        private Vector3 GetAITargetPoint(bool ForReal)
        {
            //Find point from current spline point
            Vector3 RetValue = Vector3.Zero;
            if (AI_CurPath == null)
            {
                // Levels with fewer than two spline points fall back to steering at the midpoint
                // of the next checkpoint line.
                if (Game.GameMan.CurLevelInfo.Splinepoints == null || Game.GameMan.CurLevelInfo.Splinepoints.Count < 2)
                {
                    int CurCP = CurCheckPoint + 1;
                    if (CurCP >= Game.GameMan.CurLevelInfo.Checkpoints.Count)
                        CurCP = 0;
                    LevelEditor.CheckPoint CurCheckPointObj = Game.GameMan.CurLevelInfo.Checkpoints[CurCP];
                    return (CurCheckPointObj.Begin) + (CurCheckPointObj.End - CurCheckPointObj.Begin) * 0.5f;
                    
                }


                int Next = CurSplinePoint + 1;
                if (Next >= Game.GameMan.CurLevelInfo.Splinepoints.Count)
                    Next = 0;

                int Next2 = Next + 1;
                if (Next2 >= Game.GameMan.CurLevelInfo.Splinepoints.Count)
                    Next2 = 0;
                Vector3 S=Game.GameMan.CurLevelInfo.Splinepoints[CurSplinePoint].Point;
                Vector3 C=Game.GameMan.CurLevelInfo.Splinepoints[Next].Point;
                Vector3 N=Game.GameMan.CurLevelInfo.Splinepoints[Next2].Point;
                float prop = GetProportionAlongSpline(ref S,ref C,ref N);
                int ORCurSP = CurSplinePoint;
                if (prop < 0)
                    prop = 0;
                else if (prop > 1)
                {

                    // Passing the next point moves the AI onto it and clears any branch choice
                    // before the branches below are rolled.
                    CurSplinePoint = Next;
                    prop = 1;
                    AI_CurPath = null;
                    // Each branch starting at the new point is rolled in turn, taken with
                    // probability half of BranchWeight, and a later success replaces an earlier
                    // one. BranchWeight is the squared ratio of the main stretch's length to the
                    // branch's, times AI_TurnMod. A branch of length 100 replacing a main stretch
                    // of 80, with AI_TurnMod 1, gives 0.64 and a 0.32 chance.
                    foreach (LevelEditor.Path P in Game.GameMan.CurLevelInfo.PathPoints)
                    {
                        if (P.FirstPt == Next)
                        {
                            if (P.LastPt != -1 && P.Splinepoints.Count > 0)
                            {
                                float BranchWeight = P.MainPathLength / P.PathLength;

                                BranchWeight *= BranchWeight;
                                BranchWeight *= AI_Driver.AI_TurnMod;
                                if (Game.GameMan.LevelRandom.NextDouble() < 0.5 * BranchWeight)
                                {
                                    AI_CurPath = P;
                                    CurSplinePoint = 0;
                                }
                            }
                        }
                    }
                }

                float BaseProp = prop;

                // The look-ahead is normally AI_PropToLookAhead. While ShieldFactor is between 0
                // and 1, just after a hit, each call has a 10% chance of looking (1 -
                // ShieldFactor) times as far, but at least 0.1. ShieldFactor 0.75 with a
                // look-ahead of 0.8 gives 0.2.
                if (ShieldFactor < 0)
                    prop += AI_Driver.AI_PropToLookAhead;
                else
                {
                    if (Game.GameMan.LevelRandom.NextDouble() < 0.1)
                        prop += Math.Max(0.1f,(1 - ShieldFactor) * AI_Driver.AI_PropToLookAhead);
                    else
                        prop += AI_Driver.AI_PropToLookAhead;
                }

                // ORCurSP, the index before any advance in this call, is added back so the target
                // is measured from the segment that prop was computed on.
                RetValue=GetPointAlongSpline(prop+ORCurSP);
                // After a wall crash the target is ray-tested. If it is blocked and
                // SafetyCheckAIPath finds no clear alternative, the AI aims only 0.2 of a segment
                // past its own position instead.
                if (AIPathTestNeeded && !SafetyCheckAIPath(ref RetValue))
                    RetValue = GetPointAlongSpline(BaseProp + 0.2f + ORCurSP);
                if (ForReal)
                {
                    CheckForAIBoost(ref RetValue,prop+ORCurSP);
                }
            }
            else
            {
                int Next = CurSplinePoint + 1;
                Vector3 S = AI_CurPath.Splinepoints[CurSplinePoint].Point;
                Vector3 C, N;
                // Past the branch's own points, the segment continues onto the main spline at
                // LastPt and the point after it, so the curve joins the main route smoothly.
                if (Next >= AI_CurPath.Splinepoints.Count)
                {
                    C = Game.GameMan.CurLevelInfo.Splinepoints[AI_CurPath.LastPt].Point;
                    if (AI_CurPath.LastPt+1 >= Game.GameMan.CurLevelInfo.Splinepoints.Count)
                        N = Game.GameMan.CurLevelInfo.Splinepoints[0].Point;
                    else
                        N = Game.GameMan.CurLevelInfo.Splinepoints[AI_CurPath.LastPt+1].Point;
                }
                else
                {
                    C = AI_CurPath.Splinepoints[Next].Point;
                    if (Next + 1 >= AI_CurPath.Splinepoints.Count)
                        N = Game.GameMan.CurLevelInfo.Splinepoints[AI_CurPath.LastPt].Point;
                    else
                        N = AI_CurPath.Splinepoints[Next+1].Point;
                }
                float prop = GetProportionAlongSpline(ref S, ref C, ref N);
                int ORCurSP = CurSplinePoint;
                if (prop < 0)
                    prop = 0;
                else if (prop > 1)
                {
                    prop = 1;
                    // Passing a branch point only advances along the branch; no new branches are
                    // rolled from inside one.
                    CurSplinePoint = Next;
                }

                float BaseProp = prop;

                // On a branch the look-ahead is always the driver's full value.
                prop += AI_Driver.AI_PropToLookAhead;



                RetValue = GetPointAlongPath(prop + ORCurSP, AI_CurPath);
                if (AIPathTestNeeded && !SafetyCheckAIPath(ref RetValue))
                    RetValue = GetPointAlongPath(BaseProp + 0.2f + ORCurSP, AI_CurPath);

                if (ForReal)
                {

                    CheckForAIBoost(ref RetValue, prop + ORCurSP);
                }

                // SafetyCheckAIPath may already have cleared AI_CurPath, hence the null check.
                // Having passed the branch's last point, the AI returns to the main route at
                // LastPt.
                if (AI_CurPath != null && CurSplinePoint >= AI_CurPath.Splinepoints.Count)
                {
                    CurSplinePoint = AI_CurPath.LastPt;
                    AI_CurPath = null;
                }

            }
            return RetValue;
        }

        /// <summary>
        /// Positions 1 to 3 get gold, silver and bronze. Anything else, including the unfinished
        /// value 1000, gets no medal.
        /// </summary>
        public Texture2D GetMedalTex()
        {
            Texture2D Medal=Game.MenuMan.MedalNone;
            switch (FinalRacePosition)
            {
                case 1:Medal=Game.MenuMan.MedalGold;;
                    break;
                case 2:Medal = Game.MenuMan.MedalSilver; ;
                    break;
                case 3:Medal = Game.MenuMan.MedalBronze; ;
                    break;
                default:
                    Medal = Game.MenuMan.MedalNone;
                    break;
            }
            return Medal;
        }
        #endregion
        /// <summary>
        /// Change out the looping engine sounds as the velocity ecalates
        /// </summary>
        private void EngineAudio()
        {
            // The engine loop moves through four cues, Accel1 to Accel4 with the hull's CuePrefix,
            // one level per call at most. Going up uses the EnginePowerLevel thresholds and going
            // down the lower EngineDownPowerLevel ones. At level 1, for instance, speed must pass
            // 120 to reach level 2 and fall below 35 to drop to level 0.
            EnginePower = Vel.Length();
            // Level -1, set after KillAudioLoops or at creation, always starts the lowest cue;
            // level 3 has no higher step.
            if (PlayingEngineLevel == -1 || (PlayingEngineLevel < 3 && EnginePower > EnginePowerLevel[PlayingEngineLevel + 1]))
            {
                if (LoopingEngineCue != null)
                    LoopingEngineCue.Stop(AudioStopOptions.Immediate);
                switch (PlayingEngineLevel)
                {
                    case -1:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel1");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 0;
                        break;
                    case 0:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel2");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 1;
                        break;
                    case 1:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel3");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 2;
                        break;
                    case 2:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel4");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 3;
                        break;
                }
            }
            else if (EnginePower < EngineDownPowerLevel[PlayingEngineLevel])
            {//load next level down
                // Level 0's down threshold is 0, which speed cannot fall below, so the lowest cue
                // never drops further.
                if (LoopingEngineCue != null)
                    LoopingEngineCue.Stop(AudioStopOptions.Immediate);
                switch (PlayingEngineLevel)
                {
                    case 3:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel3");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 2;
                        break;
                    case 2:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel2");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 1;
                        break;
                    case 1:
                        LoopingEngineCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Accel1");
                        LoopingEngineCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                        LoopingEngineCue.Play();
                        PlayingEngineLevel = 0;
                        break;
                }
            }
            if (LoopingEngineCue != null)
            {
                LoopingEngineCue.Apply3D(this.GetAudioListener(), mAudioEmitter);
                // The ShipVel value sent to the cue is clamped to the last up threshold, 220.
                if (EnginePower > EnginePowerLevel[(EnginePowerLevel.GetLength(0) - 1)])
                    EnginePower = EnginePowerLevel[(EnginePowerLevel.GetLength(0) - 1)];//check top engine bound
                LoopingEngineCue.SetVariable("ShipVel", EnginePower);
            }
        }

        /// <summary>
        /// Single method: calculate the direction to apply force in during update
        /// </summary>
        /// <param name="ShipDirP">Orientation from physics</param>
        /// <param name="ShipDir">Orientation from physics</param>
        /// <returns>directions to apply forces in</returns>
        private Vector2 GetDirectionToApplyForceIn(ref Vector3 ShipDirP, ref Vector3 ShipDir)
        {

            // The left stick's MoveVec is rotated by WorldRot, the same rotation the top-down
            // camera applies to its up vector, so pushing up moves the ship up the screen.
            Vector2 Dir = Controller.PadState.MoveVec;

            Matrix BackTrack = Matrix.CreateRotationZ(Game.GameMan.CurLevelInfo.WorldRot);


            Vector3 V = new Vector3(Dir, 0);
            Vector3.Transform(ref V, ref BackTrack, out V);

            Dir.X = V.X;
            Dir.Y = V.Y;
            // Third person ignores the stick's forward and back. The right trigger thrusts along
            // ShipDirP and stick X pushes along -ShipDir scaled by SteeringFac, with the total
            // capped at length 1. A full trigger and full right stick give (1, -0.33) in ship
            // space, length 1.05, which is normalised. Update also turns the ship toward this
            // direction.
            if (CameraType == eCameraType.ThirdPerson)
            {
                //right trigger and left stick
                Vector3 SpeedUpDir = ShipDirP * Controller.PadState.RightTrigger;
                Vector3 TurnDir = -ShipDir * Dir.X * SteeringFac;
                Vector3 Final = SpeedUpDir + TurnDir;
                float Len = Final.Length();
                if (Len > 1)
                {
                    FrameworkGameManager.SafeNormalize(ref Final);
                }
                Dir.X = Final.X;
                Dir.Y = Final.Y;
            }

            return Dir;
        }

        /// <summary>
        /// Find the listener to play this player's sounds through: our own, or the nearest human player's.
        /// </summary>
        /// <returns></returns>
        public AudioListener GetAudioListener()
        {
            // Humans use their own listener. AI ships use the first local player's listener in a
            // network game; otherwise the nearest human's, by squared distance; and with no
            // humans, the game camera's listener.
            if (mAudioListener != null)
                return mAudioListener;

            AudioListener Retval = null;
            float MinDist = float.MaxValue;

            if (Game.GameMan.NetworkGame)//only one local listener
            {
                Player Local = Game.GameMan.FluidSim2.LocalPlayer(0);
                return Local.mAudioListener;
            }
            for (int i = 0; i < Game.GameMan.Players.Count; i++)
            {
                Player Combatants = Game.GameMan.Players[i];
                if (Combatants.PadIndex >= 0)
                {
                    Vector2 V = Pos - Combatants.Pos;
                    float G = V.LengthSquared();

                    if (G < MinDist)
                    {
                        MinDist = G;
                        Retval = Combatants.mAudioListener;
                    }
                }
            }

            if (Retval != null)
                return Retval;

            return GameFrame.GameCamera.mAudioListener;
        }
        /// <summary>
        /// Add to ANgular velocity based on the stick position
        /// </summary>
        /// <param name="StickDir"></param>
        public void ApplyPlayerAngVel(ref Vector2 StickDir)//I want to point in the direction of StickDir
        {
            // The stick must be pushed past about 0.55 of full travel (length squared over 0.3),
            // and the hull's own AngVelFac must be positive; the Player field AngVelFac is not
            // read here.
            if (Ship.AngVelFac > 0 && StickDir.LengthSquared() > 0.3f)
            {
                Vector2 Desired = StickDir;
                FrameworkGameManager.SafeNormalize(ref Desired);
                TurnToFace(Desired, Ship.AngVelFac);
            }
        }

        /// <summary>
        /// For AI... Work out where to apply their "steering force" from where their noting be heading towards
        /// </summary>
        /// <returns></returns>
        public Vector2 GetStickDirFromAI_StickDir()
        {
            //player sticks put through a half reflection to increase turn 
            Vector2 StickDir = AI_StickDir;

            // When the target direction V lies ahead of the current velocity W (positive dot), W
            // is mirrored across V's line. Perp is V's normal, and W - 2 Perp (Perp·W) is that
            // mirror image. It is blended in by OverSteer = AI_OverSteerFactor × dot, so the AI
            // aims past the target by its drift and counter-steers.
            Vector3 V = new Vector3(StickDir, 0);
            FrameworkGameManager.SafeNormalize(ref V);
            Vector3 W = new Vector3(Vel, 0);
            FrameworkGameManager.SafeNormalize(ref W);

            float Dotty = Vector3.Dot(V, W);
            // Example: V (0,1), W (0.6,0.8) and factor 0.5 give Reflected (-0.6,0.8), OverSteer
            // 0.4 and Final (-0.24,0.92). With a dot of 0 or less, the raw, unnormalised
            // AI_StickDir is returned, and Update normalises anything longer than 1.
            if (Dotty > 0)
            {
                Vector3 Perp = new Vector3(-V.Y, V.X, 0);
                Vector3 Reflected = W - (2 * Perp) * (Vector3.Dot(Perp, W));
                float OverSteer = AI_Driver.AI_OverSteerFactor * Dotty;//50%
                Vector3 Final = (1 - OverSteer) * V + OverSteer * Reflected;
                StickDir.X = Final.X;
                StickDir.Y = Final.Y;
            }

            return StickDir;
        }

        /// <summary>
        /// Set by a wall crash in OnPlayerCollision; it forces an immediate AI look and route
        /// check, and Update clears it after that look.
        /// </summary>
        private bool AIPathTestNeeded = false;

        /// <summary>
        /// Ray-casts from the ship to the target, and an unblocked ray accepts the target as it is.
        /// The same delegate is reused for every cast; resetting hitAny works because the delegate
        /// captures the local variable itself. Returns false, leaving TargPt unchanged, when no
        /// clear route is found.
        /// </summary>
        private bool SafetyCheckAIPath(ref Vector3 TargPt)
        {
            Vector3 V = TargPt;
            bool hitAny = false;
            FarseerPhysics.Dynamics.RayCastCallback AssessPoint=delegate(Fixture f, Vector2 p, Vector2 n, float fr) { hitAny = true; return 0; };
            Game.GameMan.GameWorld.RayCast(AssessPoint, Pos, new Vector2(V.X, V.Y));
            if (!hitAny)//not blocked by an object
                return true;
            else if (AI_CurPath == null)
            {
                // On the main route, branches whose FirstPt..LastPt range covers CurSplinePoint
                // are tried in list order, each aimed one point past its nearest point. The first
                // clear one is adopted, with AI_CurPath and CurSplinePoint moved onto it.
                for (int i = 0; i < Game.GameMan.CurLevelInfo.PathPoints.Count; i++)
                {
                    LevelEditor.Path P = Game.GameMan.CurLevelInfo.PathPoints[i];
                    if (P.FirstPt <= CurSplinePoint && P.LastPt >= CurSplinePoint)
                    {//found one...
                        int ClosestPathPoint = FindClosestPointOnPath(P);
                        V = GetPointAlongPath(ClosestPathPoint + 1, P);
                        hitAny = false;
                        Game.GameMan.GameWorld.RayCast(AssessPoint, Pos, new Vector2(V.X, V.Y));
                        if (!hitAny)
                        {//This one will do
                            AI_CurPath = P;
                            TargPt = V;
                            CurSplinePoint = ClosestPathPoint;
                            return true;
                        }
                    }
                }
            }
            else
            {//switch back silly player to main line
                // On a branch, the nearest main spline point is tried instead; if it is clear the
                // AI drops the branch and resumes the main route there.
                int ClosestSplinePoint = FindClosestPointOnMainRoute();
                V = Game.GameMan.CurLevelInfo.Splinepoints[ClosestSplinePoint].Point;
                hitAny = false;
                Game.GameMan.GameWorld.RayCast(AssessPoint, Pos, new Vector2(V.X, V.Y));
                if (!hitAny)
                {
                    AI_CurPath = null;
                    TargPt = V;
                    CurSplinePoint = ClosestSplinePoint;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Main engine method: update physics of player
        /// </summary>
        public void Update()
        {
            // Nothing is simulated until RestartLevel has created the body, and not after Die
            // clears it.
            if(PhysBody==null)
                return;

            // In free camera mode only the listener and engine animation run. Physics input,
            // checkpoints and AI are all skipped, and with the debug view on, RenderPos follows
            // the body.
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.Free)
            {
                if (Game.GameMan.DebugViewEnabled)
                    RenderPos = PhysBody.Position;
                if (mAudioListener != null)
                {
                    mAudioListener.Position = GameFrame.GameCamera.mPos;
                    mAudioListener.Velocity = new Vector3(Vel, 0);
                }
                EngineTexFrame += 0.05f;
                return;
            }
            
            if (Active)
            {
                if (mAudioListener != null)
                {

                    // In split screen the listener sits at this player's own top-down camera
                    // position, since the shared camera only matches one view; full screen uses
                    // the shared camera.
                    if (Game.GameMan.IsSplitScreen())
                    {
                        mAudioListener.Position = new Vector3(RenderPos.X + RenderCamOffset.X, RenderPos.Y + RenderCamOffset.Y, CamZ());
                        mAudioListener.Up = new Vector3(0, 0, 1);
                        mAudioListener.Velocity = new Vector3(Vel, 0);
                    }
                    else
                    {
                        mAudioListener.Position = GameFrame.GameCamera.mPos;
                        mAudioListener.Up = new Vector3(0, 0, 1);
                        mAudioListener.Velocity = new Vector3(Vel, 0);
                        mAudioListener.Forward = new Vector3(0, 1, 0);
                    }
                }
                if (PadIndex >= 0)
                {
                    //Skip count down on start
                    if (Game.GameMan.WaitTime > WaitTimeFinalCutTime)
                     if ((Controller.PadState.ButState & (int)Input.GameButs.ButA) > 0 && (Controller.LastPadState.ButState & (int)Input.GameButs.ButA) == 0)
                       {
                            // A fresh A press (down now, up last frame) while the intro is still
                            // running skips the countdown, in local games only.
                            if (!Game.GameMan.NetworkGame)
                                Game.GameMan.SkipCountDown();
                       }

                    // Once every human has finished, a fresh A or B press while the current menu
                    // screen is hidden leaves for the results. Network peers are told, rumble
                    // stops, personal records and high scores update, and the screen changes.
                    if (Game.GameMan.AllHumanPlayersFinished())//go back to menu
                    {
              if (Game.MenuMan.CurrentScreen.IsHidden && (((Controller.PadState.ButState & (int)Input.GameButs.ButA) > 0 && (Controller.LastPadState.ButState & (int)Input.GameButs.ButA) == 0) 
                  || ( (Controller.PadState.ButState & (int)Input.GameButs.ButB) > 0 && (Controller.LastPadState.ButState & (int)Input.GameButs.ButB) == 0)))
              {//B or A, Xbox or PS3
                  if (Game.GameMan.NetworkGame)
                  {
                      Game.GameMan.GameNet.SendProgresstoPostGameInGame();
                  }
                  Game.MenuMan.NoScreenChangeForTime = 1.0f;
                  if (PadIndex >= 0)//only humans
                  {
                      Game.GameMan.StopRumble();
                      Controller.RumbleLo = 0;
                      Controller.RumbleValue = 0;
                  }

                  Game.GameMan.UpdatePersonalRecords();
                  Game.GameMan.HST().UpdateHighScoreTable();
                  Game.MenuMan.ResultsStartIndex = 0;
                  Game.MenuMan.ChangeToScreen(Game.MenuMan.PostGameInGame);
                  Game.MenuMan.UpdateTiers();


                  if (Game.GameMan.NetworkGame)
                  {
                      Game.GameMan.GameNet.UpdateSessionStats();
                      Game.GameMan.GameNet.SendShipInfo();
                  }
              }
                   }
                    else if (IsLocal && PlayerRaceState == GameManager.eGameState.PostGame)
                    {
                        //check for wait timer
                        float PrevWaitTimer = Game.GameMan.RaceWaitTimer;
                        // A local finisher still waiting for others counts RaceWaitTimer up. A
                        // time-out is sent once, on the frame the timer crosses 15 s in a sprint
                        // or 30 s otherwise; PrevWaitTimer detects that crossing.
                        Game.GameMan.RaceWaitTimer += Game.GameMan.ElapsedGameTime();
                        if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                        {
                            if (PrevWaitTimer < 15 && Game.GameMan.RaceWaitTimer >= 15)
                            {
                                Game.GameMan.GameNet.SendClientRaceTimeOut();
                            }
                        }
                        else
                        {
                            if (PrevWaitTimer < 30 && Game.GameMan.RaceWaitTimer >= 30)
                            {
                                Game.GameMan.GameNet.SendClientRaceTimeOut();
                            }
                        }

                    }
                }
                if (ShieldFactor > 0)
                    ShieldFactor -= Game.GameMan.ElapsedGameTime();
                // Armour below zero burns the ship out once, since the InProgress check stops it
                // repeating. BurntOut also stops armour and boost recharge below, and negative
                // armour zeroes the steering input further down.
                if (ArmourLevel < 0 && IsLocal && PlayerRaceState == GameManager.eGameState.InProgress)//one instance is enough!
                {
                    PlayerRaceState = GameManager.eGameState.BurntOut;
                    if (PadIndex >= 0)//only humans
                    {
                        Game.GameMan.StopRumble();
                        Controller.RumbleLo = 0;
                        Controller.RumbleValue = 0;

                    }
                    if (Game.GameMan.NetworkGame)
                    {
                        Game.GameMan.GameNet.SendClientRaceStateUpdate(this);
                    }
                }

                if (PlayerRaceState != GameManager.eGameState.BurntOut)
                {
                    // Armour regains 0.07 per second once ArmourRechargeDelay has run out, so
                    // going from 1 to the full 3 takes about 29 s, and each crash restarts the
                    // delay.
                    if (ArmourRechargeDelay <= 0)
                        ArmourLevel += Game.GameMan.ElapsedGameTime() * 0.07f;
                    else
                        ArmourRechargeDelay -= Game.GameMan.ElapsedGameTime();

                    if (ArmourLevel > 3)
                        ArmourLevel = 3;
                    // Boost regains BoostRechargeRate × 0.15 per second; a rate of 2 gives 0.3 per
                    // second, 10 s from empty to full. Holding the trigger past 0.2 keeps
                    // restarting its delay.
                    if (BoostRechargeDelay <= 0)
                        BoostLevel += Ship.BoostRechargeRate * Game.GameMan.ElapsedGameTime() * 0.15f;
                    else
                        BoostRechargeDelay -= Game.GameMan.ElapsedGameTime();
                    if (BoostLevel > 3)
                        BoostLevel = 3;
                }
                
                // Speed is capped at 500. When it is clipped, the body is placed at the previous
                // update's Pos plus 1/30 s of the capped velocity, since Pos is only refreshed
                // from the body further down.
                if (PhysBody.LinearVelocity.LengthSquared() > 500.0f * 500.0f)
                {
                    Vector2 Norms = PhysBody.LinearVelocity;
                    FrameworkGameManager.SafeNormalize(ref Norms);
                    PhysBody.LinearVelocity = 500.0f * Norms;
                    PhysBody.Position = Pos + PhysBody.LinearVelocity / 30.0f;
                }

            }
            mAudioEmitter.Position = new Vector3(Pos, 0);

            mAudioEmitter.Velocity = new Vector3(Vel, 0);
            mAudioEmitter.Up = new Vector3(0, 0, 1);
            // Loops paused by PauseAudioLoops resume here on every update.
            ResumeAudioLoops();
            if (GameFramework.GameFrame.GameSettings.RumbleOn)
            {
                 
                // Vibration is driven for pads above 0, or for pad 0 in a network game, where the
                // menu's selected pad is used; the XNA PlayerIndex is the pad index minus one.
                if (PadIndex > 0 || (Game.GameMan.NetworkGame && PadIndex==0))
                {
                    if (PlayerRaceState != GameManager.eGameState.BurntOut && IsLocal)
                    {
                        if (Game.GameMan.NetworkGame)
                        {
                            Microsoft.Xna.Framework.Input.GamePad.SetVibration((PlayerIndex)(Game.MenuMan.SelectedPadIndex-1), Math.Min(1.0f,Controller.RumbleLo), Math.Min(1.0f,Controller.RumbleValue));
                        }
                        else
                        {
                            Microsoft.Xna.Framework.Input.GamePad.SetVibration((PlayerIndex)PadIndex - 1, Math.Min(1.0f,Controller.RumbleLo), Math.Min(1.0f,Controller.RumbleValue));
                        }
                        // The values sent are capped at 1, and stored values are clamped to 0..1
                        // after decaying 3 per second (RumbleValue) or 10 per second (RumbleLo). A
                        // crash adding 4 rumble is therefore cut to 1 on its first update and then
                        // fades over about a third of a second.
                        if (Controller.RumbleValue > 0)
                        {
                            Controller.RumbleValue -= Game.GameMan.ElapsedGameTime() * 3f;
                            if (Controller.RumbleValue < 0)
                                Controller.RumbleValue = 0;
                            if (Controller.RumbleValue > 1.0f)
                                Controller.RumbleValue = 1.0f;
                        }
                        if (Controller.RumbleLo > 0)
                        {
                            Controller.RumbleLo -= Game.GameMan.ElapsedGameTime() * 10f;
                            if (Controller.RumbleLo < 0)
                                Controller.RumbleLo = 0;
                            if (Controller.RumbleLo > 1.0f)
                                Controller.RumbleLo = 1.0f;
                        }
                    }
                }

            }

            // ShipDir and ShipDirP are the body's +Y and +X axes in world space; +X is the ship's
            // forward.
            Vector3 ShipDir = new Vector3(0, 1, 0);
            Vector3 ShipDirP = new Vector3(1, 0, 0);
            Matrix BackTrack = Matrix.CreateRotationZ(PhysBody.Rotation);
            Vector3.Transform(ref ShipDir, ref BackTrack, out ShipDir);
            Vector3.Transform(ref ShipDirP, ref BackTrack, out ShipDirP);

            mAudioEmitter.Forward = ShipDirP;

            Vector2 PreCollisionPos = Pos;
            // Before the start the ship is reset to its grid slot every update, so physics cannot
            // move it. After the start, Pos follows the body and the step from the old position is
            // tested for checkpoint and bridge crossings.
            if (Game.GameMan.GameState == GameManager.eGameState.WaitingForStart)
            {
                RestartLevel();
            }
            else
            {
                Pos = PhysBody.Position;

                CheckForCrossingCheckPoint(ref PreCollisionPos);
                CheckForGoingUnderBridge(ref PreCollisionPos);
            }
            // The camera offset accumulates velocity and decays by CamDamping each update. At a
            // steady speed of 40 along X it settles at 40 × 0.03 × 0.95 / 0.05 = 22.8 units of
            // lead and 15.2 of height.
            CamOffset.X += PhysBody.LinearVelocity.X * CamVelFactor;
            CamOffset.Y += PhysBody.LinearVelocity.Y * CamVelFactor;
            CamOffset.Z += PhysBody.LinearVelocity.Length() * 0.02f;
            CamOffset *= CamDamping;

            //constrain camera offset
            float CamMag= CamOffset.Length();
            // The offset's length is capped at 100 in full screen. Every other view type uses the
            // second MaxCamOffset entry, 60.
            float MaxCam = 0;
            if (Game.GameMan.ViewType == GameManager.eViewType.eFullScreen)
                MaxCam = MaxCamOffset[0];
            else
                MaxCam = MaxCamOffset[1];
            if (CamMag > MaxCam)
            {
                CamOffset *= (MaxCam / CamMag);
            }

            Vector2 Dir=Vector2.Zero;
            if (PadIndex >= 0)
                Dir = GetDirectionToApplyForceIn(ref ShipDirP, ref ShipDir);
            else
            {
                AI_TimeTilNextLook -= Game.GameMan.ElapsedGameTime();
                // The AI re-aims when its look timer expires or after a wall crash, storing the
                // raw offset to the new target.
                if (AI_TimeTilNextLook < 0 || AIPathTestNeeded)
                {
                    Vector3 AI_TargetCon = CurAITargetPoint= GetAITargetPoint(true);
                    Dir.X = AI_TargetCon.X - Pos.X;
                    Dir.Y = AI_TargetCon.Y - Pos.Y;
                    AI_StickDir = Dir;
                    AI_TimeTilNextLook = AI_Driver.AI_TimeBetweenLooks;
                    AIPathTestNeeded = false;
                }
                else
                {
                    // Between looks the target is still recomputed without boosting, so spline
                    // progress and branch choices keep pace with the ship while steering holds the
                    // last AI_StickDir.
                    GetAITargetPoint(false);
                }
                Dir = GetStickDirFromAI_StickDir();

            }
            // A burnt-out ship gets no thrust and no steering.
            if (ArmourLevel < 0)
                Dir = Vector2.Zero;

            float InputVelocity = Dir.LengthSquared();

            // Input longer than 1 is normalised to unit length, and AI input is then scaled by
            // AI_VelMod; shorter input keeps its length and skips that scale.
            if (InputVelocity > 1)
            {
                FrameworkGameManager.SafeNormalize(ref Dir);
                InputVelocity = 1;
                if (PadIndex == -1)
                {
                    InputVelocity *= AI_Driver.AI_VelMod;
                    Dir *= AI_Driver.AI_VelMod;
                }

            }
            Vel = PhysBody.LinearVelocity;

            // During the countdown the engine still animates, revving with the stick for humans,
            // but Dir is zeroed so no force or turning applies.
            if (Game.GameMan.GameState == GameManager.eGameState.WaitingForStart)
            {
                if (PadIndex == -1)
                    EngineTexFrame += 0.5f;
                else
                    EngineTexFrame += 0.5f + InputVelocity * 1.0f;
                Dir = Vector2.Zero;
            }
            else
                EngineTexFrame += 0.5f + InputVelocity * 1.0f;
            EngineAudio();
            // The thrust force is PlayerForceFactor × the hull's ForceFactor × the input
            // direction, before boost.
            Vector2 Forceness = PlayerForceFactor * Dir * Ship.ForceFactor;
            Vector3 FlowForceApplied = new Vector3();
            Vector3 SampPos = new Vector3(Pos, Game.GameMan.FluidHeight);

            // Flow is sampled at the ship's position on the water surface and kept in
            // FluidForceApplied, which EmitParticles also reads for the wake.
            FlowForceApplied = FluidForceApplied = Game.GameMan.FluidSim2.SampleFluidFlow(ref SampPos);

            Vector2 ThrustPoint = Ship.ForcePt;

            float BoostVel = 0;
            if (Game.GameMan.GameState == GameManager.eGameState.InProgress)
            {
                if (PadIndex >= 0)
                {
                    // Boost drain per update is trigger/72 for humans, i.e. 1/72 at full trigger.
                    // For AI it is a full 1/72 while AIBoostTime lasts, and either way it is
                    // limited to the boost left. Boost only applies while the game is in progress.
                    BoostVel = Controller.PadState.RightTrigger / 72.0f;
                    if (Controller.PadState.RightTrigger > 0.2f)
                        BoostRechargeDelay = Ship.BoostRechargeDelay;
                }
                else
                {
                    if (AIBoostTime > 0)
                    {
                        BoostVel = 1.0f / 72.0f;
                        BoostRechargeDelay = Ship.BoostRechargeDelay;
                        AIBoostTime -= Game.GameMan.ElapsedGameTime();
                    }
                }
            }
            if (BoostLevel < BoostVel)
                BoostVel = BoostLevel;

            // The force is multiplied by 1 + BoostEffectiveness × 48 × drain. Full boost with
            // effectiveness 1 gives 1 + 48/72 ≈ 1.67 times the thrust, and a full bar of 3 lasts
            // 216 updates.
            Forceness *= (1 + Ship.BoostEffectiveness * 48 * BoostVel);
            BoostLevel -= BoostVel;

            // Boosting starts the ignition and loop cues when the loop isn't already running.
            // Ending a boost plays the release cue and stops the loop.
            if (BoostVel > 0.0001f)
            {
                // Boost rumble applies to pads above 0 before the player finishes.
                if (PadIndex > 0 && PlayerRaceState != GameManager.eGameState.PostGame)
                    Controller.RumbleValue += BoostVel * 10.0f;
                if (BoostLoopCue == null || (!BoostLoopCue.IsPlaying && !BoostLoopCue.IsPreparing))
                {
                    BoostCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Boost_ignition");
                    BoostCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                    BoostCue.Play();
                    BoostLoopCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Boostloop"); //Loop
                    BoostLoopCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                    BoostLoopCue.Play();
                }
            }
            else if (BoostLoopCue != null)
            {
                if (BoostLoopCue.IsPlaying)
                {
                    BoostCue = GameManager.GameSoundBank.GetCue(Ship.CuePrefix + "Boostrelease");
                    BoostCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                    BoostCue.Play();
                    BoostLoopCue.Stop(AudioStopOptions.Immediate);
                }
            }
            BoostUsed = BoostVel;
            // The hull's thrust point is rotated into world space and offset by Pos. Pushing away
            // from the centre of mass also turns the body.
            Vector2.Transform(ref ThrustPoint, ref BackTrack, out ThrustPoint);
            ThrustPoint += Pos;

            PhysBody.ApplyForce(ref Forceness, ref ThrustPoint);

            ApplyPlayerAngVel(ref Dir);
            // The flow push is scaled by 1 + |cos| of the angle between the flow and the ship's +Y
            // axis, so flow across the hull pushes up to twice as hard as flow along it. With
            // FluidForceFactor 300, a flow of (0.1, 0) gives a force of 30 to 60.
            Vector3 FlowForceAppliedShip = FlowForceApplied;
            FrameworkGameManager.SafeNormalize(ref FlowForceAppliedShip);
            float FSAl=Math.Abs(Vector3.Dot(ShipDir,FlowForceAppliedShip));
            Forceness.X = (1 + FSAl*1) * FlowForceApplied.X * FluidForceFactor;
            Forceness.Y = (1 + FSAl*1) * FlowForceApplied.Y * FluidForceFactor;
            PhysBody.ApplyForce(ref Forceness);

            // The body is then nudged by FluidAngVelFactor toward the flow's direction, or toward
            // its reverse when the flow opposes the ship's forward (dot < 0).
            FrameworkGameManager.SafeNormalize(ref FlowForceApplied);

            float AfForce = (float)Math.Atan2(FlowForceApplied.Y, FlowForceApplied.X);
            float Bod = PhysBody.Rotation;
            float dot = Vector3.Dot(ShipDirP, FlowForceAppliedShip);
            if (dot < 0)
                AfForce += (float)(Math.PI);
            // Whichever ±2π form of the flow angle lies closer to the body angle is used, so the
            // nudge goes the short way round.
            float Dist = Math.Abs(Bod - AfForce);
            if (AfForce < Bod)
            {
                if (Math.Abs(AfForce + (float)Math.PI * 2 - Bod) < Dist)
                    AfForce += (float)(Math.PI * 2);
            }
            else if (Math.Abs(AfForce - (float)(Math.PI) * 2 - Bod) < Dist)
            {
                AfForce -= (float)(Math.PI * 2);
            }
            if (Bod > AfForce)
            {
                PhysBody.AngularVelocity -= FluidAngVelFactor;
            }

            else
            {
                PhysBody.AngularVelocity += FluidAngVelFactor;
            }
        }
        /// <summary>
        /// For turning ship to a spot on the screen
        /// </summary>
        /// <param name="Dir">direction we want to face</param>
        /// <param name="TurnRate">what angular velocity to move by</param>
        public void TurnToFace(Vector2 Dir, float TurnRate)
        {
            float Bod = PhysBody.Rotation;
            // Brings the body angle back into [-π, π) by whole turns, so it can be compared with
            // Atan2.
            int WholePart = (int)Math.Floor((PhysBody.Rotation + Math.PI) / (2 * Math.PI));
            // Example: a rotation of 7.0 rad has whole part 1, giving Bod = 7.0 - 6.283 = 0.717.
            Bod -= WholePart * (float)(Math.PI * 2);
            // Atan2 returns an angle in [-π, π]. When it is more than π/4 from the body angle, the
            // ±2π form is used if that is closer. Body 3.0 and target -3.0 become 3.28, so the
            // ship turns 0.28 rad positive instead of 6 rad negative.
            float AfForce = (float)Math.Atan2(Dir.Y, Dir.X);
            float Dist = Math.Abs(AfForce - Bod);
            if (Dist > (Math.PI / 4))
            {
                if (AfForce < Bod)
                {
                    if (Math.Abs(AfForce + (float)(Math.PI) * 2 - Bod) < Dist)
                    {
                        AfForce += (float)(Math.PI * 2);
                        Dist = Math.Abs(AfForce - Bod);
                    }
                }
                else if (Math.Abs(AfForce - (float)(Math.PI) * 2 - Bod) < Dist)
                {
                    AfForce -= (float)(Math.PI * 2);
                    Dist = Math.Abs(AfForce - Bod);
                }
            }
            // Only the sign of the remaining angle matters; the same TurnRate is added however far
            // off the ship points.
            if (AfForce - Bod < 0)
            {
                PhysBody.AngularVelocity -= TurnRate;
            }
            else
            {
                PhysBody.AngularVelocity += TurnRate;
            }

        }


        /// <summary>
        /// What proportion of the lap is complete?
        /// </summary>
        /// <returns></returns>
        public float GetProportionOfRaceCompleted()
        {
            // Sprint completion is CurCheckPoint/(count - 1) plus the share of the next leg
            // covered, judged by straight-line distance to the next checkpoint's Begin point. With
            // 5 checkpoints, 1 passed, a leg of 100 and the ship 25 away, this gives 0.25 + 0.25 ×
            // 0.75 = 0.4375.
            if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
            {
                if (CurCheckPoint >= Game.GameMan.CurLevelInfo.Checkpoints.Count-1)
                {
                    return 1;
                }
                else
                {

                    float Base = (float)(CurCheckPoint) / (Game.GameMan.CurLevelInfo.Checkpoints.Count-1);
                    float Fraction = 1.0f / (Game.GameMan.CurLevelInfo.Checkpoints.Count - 1);

                    int NextPoint = CurCheckPoint + 1;
                    LevelEditor.CheckPoint Next = Game.GameMan.CurLevelInfo.Checkpoints[NextPoint];
                    LevelEditor.CheckPoint Previous = Game.GameMan.CurLevelInfo.Checkpoints[CurCheckPoint];
                    Vector3 V = Previous.Begin - Next.Begin;
                    float Dist = V.Length();
                    V = Next.Begin - new Vector3(Pos, Next.Begin.Z);
                    float Here = V.Length();
                    // Being farther from the next Begin than the leg is long counts as no progress
                    // into the leg rather than negative progress.
                    if (Here > Dist)
                    {

                        return Base;
                    }

                    return Base + Fraction * (1 - Here / Dist);
                }
            }
            else
            {
                // For laps, the result is completed laps / NumLaps plus checkpoints this lap /
                // (count × laps). With 3 laps of 4 checkpoints, on lap 2 past checkpoint 2, that
                // is 1/3 + 2/12 = 0.5, and each leg is worth 1/12.
                float Base = (LapNumber - 1.0f) / Game.GameMan.CurLevelInfo.NumLaps + (float)(CurCheckPoint) / (float)Game.GameMan.CurLevelInfo.Checkpoints.Count / (float)Game.GameMan.CurLevelInfo.NumLaps;
                float Fraction = 1.0f / (float)Game.GameMan.CurLevelInfo.Checkpoints.Count / (float)Game.GameMan.CurLevelInfo.NumLaps;

                int NextPoint = CurCheckPoint + 1;
                if(NextPoint>=Game.GameMan.CurLevelInfo.Checkpoints.Count)NextPoint=0;
                LevelEditor.CheckPoint Next =Game.GameMan.CurLevelInfo.Checkpoints[NextPoint];
                LevelEditor.CheckPoint Previous =Game.GameMan.CurLevelInfo.Checkpoints[CurCheckPoint];
                Vector3 V=Previous.Begin - Next.Begin;
                float Dist = V.Length();
                V=Next.Begin-new Vector3(Pos,Next.Begin.Z);
                float Here = V.Length();
                if (Here > Dist)
                {
                    
                    return Base;
                }
                
                return Base + Fraction*(1-Here/Dist);
            }
        }


        #region Emit Particles
        /// <summary>
        /// For setting the particle repulsion from engines and the state of affairs of the engines
        /// </summary>
        private void EmitParticles()
        {
            if (PhysBody == null)
                return;

            // A paused game spawns no particles and changes no splash audio.
            if (Game.GameMan.Paused)
                return;
            // RightWards is the body's +X axis, the same forward as ShipDirP in Update, and Ups
            // its +Y axis. NoSpin and BackTrack are the same rotation.
            Vector3 Ups = new Vector3(0, 1, 0);
            Vector3 RightWards=new Vector3(1,0,0);
            Matrix NoSpin=Matrix.CreateRotationZ(PhysBody.Rotation);
            Vector3.Transform(ref Ups, ref NoSpin, out Ups);
            Vector3.Transform(ref RightWards, ref NoSpin, out RightWards);
            Matrix BackTrack = Matrix.CreateRotationZ(PhysBody.Rotation);
            Matrix RotateX = Matrix.CreateRotationX(PhysBody.AngularVelocity * RollFactor);
            Matrix.Multiply(ref RotateX, ref BackTrack, out RotateX);


            // The wing offset is rolled with the hull, so during a turn one wing's Z rises and the
            // other's falls; the wing wakes below test that Z.
            Vector3 PP = Ship.WingOffset;
            Vector3.Transform(ref PP, ref RotateX, out PP);

            Vector3 Pos = new Vector3(RenderPos, Game.GameMan.FluidHeight);

            // Smoke appears below 2 armour at (2 - armour)² × 64 particles per second, i.e. 64 at
            // armour 1 and 256 at 0. Fire adds (1 - armour) × 256 below 1, e.g. 128 at armour 0.5.
            if (ArmourLevel < 2)
            {
                float SmokeDiff=(2-ArmourLevel);
                SmokeDiff *= SmokeDiff;
                float SmokeRate=SmokeDiff * 64;
                SmokeEmitter.timeBetweenParticles = 1.0f / (SmokeRate);
                SmokeEmitter.Update(GameFrame.CurrentGameTime, new Vector3(Pos.X, Pos.Y, Pos.Z + SmokeZOff), new Vector3(SmokePFactor * Vel.X, SmokePFactor * Vel.Y, SmokeZVel));
                if (ArmourLevel < 1)
                {
                    float FireRate = (1-ArmourLevel)*256;
                    FireEmitter.timeBetweenParticles = 1.0f / (FireRate);
                    FireEmitter.Update(GameFrame.CurrentGameTime, new Vector3(Pos.X, Pos.Y, Pos.Z + SmokeZOff), new Vector3(FirePFactor * Vel.X, FirePFactor * Vel.Y, FireZVel));
                }
            }
             // Ratt scales wake emission from 0.3 at rest to 1 at MaxSpeed, e.g. 0.65 at speed 25.
             float VelRat = Vel.Length();
            float Ratt = 0.3f+0.7f * (VelRat / MaxSpeed);
            if (Ratt > 1)
                Ratt = 1;

            // Side is 1 - |cos| of the angle between forward and velocity: 0 moving straight and 1
            // sliding fully sideways. The splash loop restarts whenever it has stopped, and its
            // SideVel is Side × speed.
            if (VelRat > 0.01f)
            {
                Vector3 Norm = new Vector3(Vel.X / VelRat, Vel.Y / VelRat, 0);
                float Side = 1.0f - Math.Abs(Vector3.Dot(RightWards, Norm));
                Vector3 Cross=new Vector3();
                Vector3.Cross(ref Norm,ref RightWards,out Cross);
                if (LoopingSplashCue == null || LoopingSplashCue.IsStopped)
                {
                    LoopingSplashCue = GameManager.GameSoundBank.GetCue("SplashLoop");
                    LoopingSplashCue.Apply3D(this.GetAudioListener(), this.mAudioEmitter);
                    LoopingSplashCue.Play();
                }
                if (LoopingSplashCue != null)
                {
                    LoopingSplashCue.SetVariable("SideVel", Side*VelRat);
                    LoopingSplashCue.Apply3D(this.GetAudioListener(), mAudioEmitter);

                }
                // Above a slip of 0.1, humans get low rumble and the side spray emits 2048 × Side²
                // particles per second, e.g. 512 at Side 0.5.
                if (Side > 0.1f)
                {
                    if (PadIndex > 0 && PlayerRaceState != GameManager.eGameState.PostGame)
                        Controller.RumbleLo += Side * RumbleSideFactor * Ratt;
                    SideWakeEmitter.timeBetweenParticles = 1.0f / (2048.0f * Side * Side);
                    // The sign of Cross.Z shows which way the ship is sliding. The spray starts 5
                    // units to that side along Ups and flies outward, rising with speed.
                    if (Cross.Z > 0)
                    {
                        Vector3 PDir = new Vector3(RightWards.Y*SideVelFac*VelRat*Side, -RightWards.X*SideVelFac*VelRat*Side, VelRat*SideVelZFac);
                        SideWakeEmitter.Update(GameFrame.CurrentGameTime, (Pos-5*Ups), PDir);
                    }
                    else
                    {
                        Vector3 PDir = new Vector3(-RightWards.Y * SideVelFac * VelRat*Side, RightWards.X * SideVelFac * VelRat*Side, VelRat * SideVelZFac);
                        SideWakeEmitter.Update(GameFrame.CurrentGameTime, (Pos+5*Ups), PDir);
                    }
                }
                else
                    SideWakeEmitter.previousVelocity = Vector3.Zero;
            }
            else
            {
                // Standing nearly still silences the splash loop's side component.
                SideWakeEmitter.previousVelocity = Vector3.Zero;
                if (LoopingSplashCue != null)
                    LoopingSplashCue.SetVariable("SideVel", 0);  
            }
            SideWakeEmitter.previousPosition = Pos;



            // Wake and boost emitters work from the stern, ShipLength behind the centre along the
            // forward axis.
            Pos.X -= RightWards.X * Ship.ShipLength;
            Pos.Y -= RightWards.Y * Ship.ShipLength;

            float TrailFactor = -0.1f;
            // While boosting, the boost emitters spawn every 0.5/(300 × BoostEffectiveness)
            // seconds and the wake emitters keep their last rates. Otherwise the boost emitters
            // are switched off with a MaxValue interval.
            if (BoostUsed > 0)
            {
                PartEmitters[3].timeBetweenParticles = 0.5f / (300 * Ship.BoostEffectiveness);
                PartEmitters[4].timeBetweenParticles = 0.5f / (300 * Ship.BoostEffectiveness);
            }
            else
            {
                PartEmitters[3].timeBetweenParticles = float.MaxValue;
                PartEmitters[4].timeBetweenParticles = float.MaxValue;

                // Wake rates scale with Ratt, e.g. a MainParticleRate of 200 at half MaxSpeed
                // (Ratt 0.65) gives 130 per second.
                PartEmitters[0].timeBetweenParticles = 1.0f / (Ship.MainParticleRate * Ratt);
                PartEmitters[1].timeBetweenParticles = 1.0f / (Ship.SideParticleRate * Ratt);//time between particle creation
                PartEmitters[2].timeBetweenParticles = 1.0f / (Ship.SideParticleRate * Ratt);

            }

            // Wake particles move with the sampled flow times FluVelFactor, plus 10% of the ship's
            // velocity backward.
            Vector3 Dir = new Vector3(FluidForceApplied.X * FluVelFactor + Vel.X * TrailFactor, FluidForceApplied.Y * FluVelFactor + Vel.Y * TrailFactor, 0);
            
            PartEmitters[0].Update(GameFrame.CurrentGameTime, Pos, Dir);//middle, for event big splooshes
            // The boost trails start one unit either side of the stern along ±Ups. Each is aimed
            // backward and 0.6 outward, times BoostEffectiveness and BoostPartSpeed.
            Vector3 BoostDir = new Vector3(-RightWards.X+Ups.X*0.6f, -RightWards.Y + Ups.Y * 0.6f, 0) * Ship.BoostEffectiveness;
            PartEmitters[3].BoostUpdate(GameFrame.CurrentGameTime, Pos+Ups, BoostDir * BoostPartSpeed  );
            BoostDir = new Vector3(-RightWards.X - Ups.X * 0.6f, -RightWards.Y - Ups.Y * 0.6f, 0) * Ship.BoostEffectiveness;
            PartEmitters[4].BoostUpdate(GameFrame.CurrentGameTime, Pos - Ups, BoostDir * BoostPartSpeed);

            Vector3 PosD = Pos;
            PosD.Z -= 1.0f;
            PosD -= RightWards;
            WakeDistortionEmitter.Update(GameFrame.CurrentGameTime, PosD, Dir);
            // Each wing wake spawns at the stern minus the rolled wing offset, but only while that
            // wing's rolled Z is above -ShipLiftedFactor. Otherwise the emitter's previous
            // position and velocity are kept current without spawning.
            Pos.X -= PP.X;
            Pos.Y -= PP.Y;
            Pos.Z -= PP.Z;
            if (PP.Z > -Ship.ShipLiftedFactor)
                PartEmitters[1].Update(GameFrame.CurrentGameTime, Pos, Dir);
            else
            {
                PartEmitters[1].previousPosition = Pos;
                PartEmitters[1].previousVelocity = Dir;
            }
            Pos.X += PP.X;
            Pos.Y += PP.Y;
            Pos.Z += PP.Z;

            // The second wing mirrors the offset's Y, putting it on the other side of the hull;
            // Pos was restored above, so both wings start from the stern.
            Vector3 PPP = Ship.WingOffset;
            PPP.Y = -PPP.Y;
            Vector3.Transform(ref PPP, ref RotateX, out PP);
            Pos.X -= PP.X;
            Pos.Y -= PP.Y;
            Pos.Z -= PP.Z;
            if (PP.Z > -Ship.ShipLiftedFactor)
                PartEmitters[2].Update(GameFrame.CurrentGameTime, Pos, Dir);
            else
            {
                PartEmitters[2].previousPosition = Pos;
                PartEmitters[2].previousVelocity = Dir;
            }
        }
        #endregion

        #region Clean Up
        /// <summary>
        /// Kill all sounds
        /// </summary>
        public override void Die()
        {
            // Stops the engine, splash and boost loops first, then clears PhysBody, which makes
            // Update and EmitParticles return early and makes the next RestartLevel create a new
            // body.
            KillAudioLoops();
            PhysBody = null;
            base.Die();
        }

        /// <summary>
        /// Index 0 is used below 1 armour, 1 below 2, and 2 otherwise; 2 is also the starting
        /// colour.
        /// </summary>
        public static Color[] ShieldCols = new Color[] { new Color(242, 0, 0), new Color(172, 63, 63), new Color(251, 200, 200) };
        #endregion

        /// <summary>
        /// Camera height above the track
        /// </summary>
        public static float MinCamLevel = 100.0f;
        /// <summary>
        /// Intro fly-by camera positions, relative to the start line
        /// </summary>
        private static Vector3[] g_IntroCamPos = new Vector3[]
        {
            new Vector3(-70,20,11),
            new Vector3(-70,-20,11),
            new Vector3(70,25,11),
            new Vector3(70,-25,11),
            new Vector3(-50,-10,11),
            new Vector3(-100,-20,31),
        };
        /// <summary>
        /// Intro fly-by camera targets, relative to the start line
        /// </summary>
        private static Vector3[] g_IntroCamTarget = new Vector3[]
        {
            new Vector3(0,10,10),
            new Vector3(0,-10,10),
            new Vector3(0,0,5),
            new Vector3(0,0,5),
            new Vector3(0,0,5),
            new Vector3(0,0,8),
        };
        /// <summary>
        /// How strongly the fluid flow pushes the ship
        /// </summary>
        public static float FluidForceFactor = 300.0f;
        /// <summary>
        /// Speed of the boost particles
        /// </summary>
        private static float BoostPartSpeed = 50.0f;
    }
}
