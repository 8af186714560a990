using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameFramework;

namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        #region Types
        /// <summary>
        /// Stored as Int16 in the record and high score files, so existing ids keep their values.
        /// </summary>
        public enum RACEIDS
        {
            RACE_INVALID,
            RACE_DELUGE,
            RACE_LAGUNA,
            RACE_PIPELINE,
            RACE_FORMULA,
            RACE_TURBULENCE,
            RACE_LOST,
            RACE_MANHATTAN,
            RACE_DUST,
            RACE_DUNE,
            RACE_VELOCITY,
            RACE_WHIPLASH,
            RACE_MIRAGE,
            RACE_LOTSOFTREES,
            RACE_RAPIDS,
            RACE_CALYPSO,
            RACE_ROOKIE,
            RACE_TEST,
            RACE_TRIFORCE,
            RACE_BOX,
        }

        public enum SPRenderStates
        {
            Normal,
            TIER,
            MAP,
            SHIPCHOICE,
            COLOURCHOICE,
        }

        public class LoadingMenu
        {
        }

        public class RaceInfo
        {
            public RACEIDS RaceID;
            public String Name;
            public String Asset;
            public String MiniMapAsset;
            public String NormalsAsset;
            public int MaxRacers;
            Texture2D MapTexture;

            public RaceInfo(RACEIDS _RaceID, String _Name, String _Asset, String _MiniMapAsset, String _NormalsAsset, int _MaxRacers)
            {
                RaceID = _RaceID;
                Name = _Name;
                Asset = _Asset;
                MiniMapAsset = _MiniMapAsset;
                NormalsAsset = _NormalsAsset;
                MaxRacers = _MaxRacers;
            }

            /// <summary>
            /// 3, 2 and 1 for gold, silver and bronze: the best medal kept in the loaded personal
            /// record for this race, 0 when there is none.
            /// </summary>
            public int MedalAwarded
            {
                get
                {
                    HighScoreTableEntry Entry = Game.GameMan.PRecord.GetEntryFor(RaceID);
                    if (Entry == null)
                    {
                        return 0;
                    }
                    return Entry.MedalAwarded;
                }
            }

            public Texture2D GetMapTexture()
            {
                if (MapTexture == null)
                {
                    MapTexture = GameFrame.content.Load<Texture2D>(MiniMapAsset);
                }
                return MapTexture;
            }

            /// <summary>
            /// The level file name, e.g. "Race_Map1.lvl"; callers drop the extension to name the
            /// level's DAT.xml, .BUI and .WPF files in the working directory.
            /// </summary>
            public String LevelName()
            {
                return Name + ".lvl";
            }
        }

        public class Tier
        {
            public bool mIsLocked = true;
            public String mName;
            List<RaceInfo> mRaces = new List<RaceInfo>();
            int mCompleteness = 0;

            public Tier(List<RaceInfo> Races, String Name)
            {
                if (Races != null)
                {
                    mRaces.AddRange(Races);
                }
                mName = Name;
            }

            public void addRace(RaceInfo Race)
            {
                mRaces.Add(Race);
            }

            public RaceInfo getRace(int Index)
            {
                return mRaces[Index];
            }

            public int getNumRaces()
            {
                return mRaces.Count;
            }

            /// <summary>
            /// Percent of the medal points the tier can give (gold in every race is 100).
            /// </summary>
            public int getCompleteness()
            {
                return mCompleteness;
            }

            public void updateCompleteness()
            {
                int Points = 0;
                foreach (RaceInfo Race in mRaces)
                {
                    Points += Race.MedalAwarded;
                }
                mCompleteness = 0;
                if (mRaces.Count > 0)
                {
                    mCompleteness = (int)Math.Round(100.0f * Points / (3 * mRaces.Count));
                }
            }
        }

        /// <summary>
        /// One menu slot: 0 is the keyboard, 1 to 4 the pads.
        /// </summary>
        public class PlayerStruct
        {
            /// <summary>
            /// The track comes first: online only the host may change it (NATION), in split screen
            /// it is CHOOSE_TRACK, and entering a menu or finishing a race puts a player back at
            /// CHOOSE_LEVEL. The three names are the one step.
            /// </summary>
            public enum step
            {
                NATION,
                CHOOSE_LEVEL = NATION,
                CHOOSE_TRACK = NATION,
                CHOOSE_SHIP,
                CHOOSE_COLOUR,
                READY,
                OUT,
            }

            public int OurIndex;
            public int shipModel = 0;
            public int ColourChoice = 0;
            public step actualStep = step.CHOOSE_LEVEL;

            public step getStep()
            {
                return actualStep;
            }

            public int getShipModel()
            {
                return shipModel;
            }

            /// <summary>
            /// Back to the first step; the ship and colour stay chosen for the race.
            /// </summary>
            public void Reset()
            {
                actualStep = step.CHOOSE_LEVEL;
            }

            public void OKStep()
            {
                if (actualStep < step.READY)
                {
                    actualStep++;
                }
            }

            /// <summary>
            /// A player joining split screen comes in past the track, which the first player picks.
            /// </summary>
            public void MoveForward()
            {
                if (actualStep == step.OUT)
                {
                    actualStep = step.CHOOSE_LEVEL;
                }
                OKStep();
            }

            /// <summary>
            /// Steps back one; from the first step the player on PadIndex leaves the game.
            /// </summary>
            public void CancelStep(int PadIndex)
            {
                if (actualStep == step.OUT)
                {
                    return;
                }
                if (actualStep == step.CHOOSE_LEVEL)
                {
                    actualStep = step.OUT;
                    Game.GameMan.LeaveGame(PadIndex);
                }
                else
                {
                    actualStep--;
                }
            }

            public void SelectForward(ref int map)
            {
                switch (actualStep)
                {
                    case step.CHOOSE_LEVEL:
                        if (Game.GameMan.NetworkGame && !Game.GameMan.GameNet.IAmServer)
                        {
                            break;
                        }
                        map++;
                        if (map >= Game.MenuMan.RaceInfos.Count)
                        {
                            map = 0;
                        }
                        Game.MenuMan.CurRaceSelection = Game.MenuMan.RaceInfos[map];
                        Game.MenuMan.OnSelectionChange();
                        break;
                    case step.CHOOSE_SHIP:
                        nextShip();
                        break;
                    case step.CHOOSE_COLOUR:
                        nextColour();
                        break;
                }
            }

            public void SelectBackward(ref int map)
            {
                switch (actualStep)
                {
                    case step.CHOOSE_LEVEL:
                        if (Game.GameMan.NetworkGame && !Game.GameMan.GameNet.IAmServer)
                        {
                            break;
                        }
                        map--;
                        if (map < 0)
                        {
                            map = Game.MenuMan.RaceInfos.Count - 1;
                        }
                        Game.MenuMan.CurRaceSelection = Game.MenuMan.RaceInfos[map];
                        Game.MenuMan.OnSelectionChange();
                        break;
                    case step.CHOOSE_SHIP:
                        prevShip();
                        break;
                    case step.CHOOSE_COLOUR:
                        prevColour();
                        break;
                }
            }

            public void nextShip()
            {
                shipModel++;
                if (shipModel >= Game.GameMan.PlayerShips.Count)
                {
                    shipModel = 0;
                }
            }

            public void prevShip()
            {
                shipModel--;
                if (shipModel < 0)
                {
                    shipModel = Game.GameMan.PlayerShips.Count - 1;
                }
            }

            public void nextColour()
            {
                ColourChoice++;
                if (ColourChoice >= Game.MenuMan.MaxColours[shipModel])
                {
                    ColourChoice = 0;
                }
                Game.MenuMan.OnSelectionChange();
            }

            public void prevColour()
            {
                ColourChoice--;
                if (ColourChoice < 0)
                {
                    ColourChoice = Game.MenuMan.MaxColours[shipModel] - 1;
                }
                Game.MenuMan.OnSelectionChange();
            }
        }
        #endregion

        public MenuInput Input;

        public PlayerStruct[] MenuPlayers = new PlayerStruct[5];
        public Tier[] ListofTiers = new Tier[4];
        public List<RaceInfo> RaceInfos = new List<RaceInfo>();

        public Texture2D[] MenuRoomTex = new Texture2D[8];
        public Texture2D[] BackgroundPictures = new Texture2D[9];
        Color backgroundColor = new Color(0.1f, 0.3f, 0.2f, 0.6f);

        public string[] PosString = { "1st", "2nd", "3rd", "4th", "5th", "6th", "7th", "8th",
                                      "9th", "10th", "11th", "12th", "13th", "14th", "15th", "16th" };
        // Colours offered per ship, indexed like GameManager.PlayerShips.
        public int[] MaxColours = { 4, 4, 4, 4 };

        #region front end room
        // The camera looks from +Y towards the room, Z up; screen left is +X.
        public Vector3 FE_CamPos = new Vector3(0, 800, 270);
        public Vector3 FE_CamTarget = new Vector3(0, 0, 250);
        Vector3 RateThisGameScreenCamPos = new Vector3(0, 650, 380);
        Vector3 RateThisGameScreenCamTarget = new Vector3(0, 0, 230);
        Vector3 ControlsScreenCamPos = new Vector3(-200, 720, 300);
        Vector3 ControlsScreenCamTarget = new Vector3(0, 0, 250);
        Vector3 CreditScreenCamPos = new Vector3(200, 720, 300);
        Vector3 CreditScreenCamTarget = new Vector3(0, 0, 250);

        // The large arms hold the menu screen's edges; withdrawn they sit below the view.
        public Vector3 FE_LeftArmDeployedPos = new Vector3(460, 0, 250);
        public Vector3 FE_RightArmDeployedPos = new Vector3(-460, 0, 250);
        public Vector3 FE_LeftArmWithdrawnPos = new Vector3(40, 0, -450);
        public Vector3 FE_RightArmWithdrawnPos = new Vector3(-40, 0, -450);
        // The small arms hold the dialog screen, low and in front of the menu screen.
        public Vector3 FE_LeftSmallArmDeployedPos = new Vector3(310, 150, 60);
        public Vector3 FE_RightSmallArmDeployedPos = new Vector3(-310, 150, 60);
        public Vector3 FE_LeftSmallArmWithdrawnPos = new Vector3(40, 150, -350);
        public Vector3 FE_RightSmallArmWithdrawnPos = new Vector3(-40, 150, -350);

        // Full width and half height of the screen quads, matching their render targets
        // (768x512 and 500x100). The quads stand up facing the camera.
        Vector3 ScreenScale = new Vector3(900, 300, 1);
        Vector3 Screen2ndScale = new Vector3(600, 60, 1);
        float ScreenRot = -MathHelper.PiOver2;
        Vector3 ScreenMatTrans = new Vector3(0, 10, 0);
        Vector3 SmallScreenMatTrans = new Vector3(0, 10, 0);
        // Transition fraction at which the arms' second sound plays.
        float SecondSoundOffset = 0.5f;

        // Ships shown in the room, one slot per joined player (g_ShipToRender -1 is empty).
        public int[] g_ShipToRender = { -1, -1, -1, -1, -1 };
        float[] g_ShipTransition = new float[5];
        int[] g_ShipColChoice = new int[5];
        float ShipFadeSpeed = 2.0f;
        float ShipFadeOutSpeed = 4.0f;
        float TransAlphaValue = 0.8f;
        float ShipScaleFactor = 15.0f;
        Vector3[] ShipOffset = { new Vector3(150, 300, 90), new Vector3(-150, 300, 90), new Vector3(0, 250, 40),
                                 new Vector3(300, 250, 40), new Vector3(-300, 250, 40) };
        float[] ShipYRot = { 2.0f, 1.14f, 1.57f, 2.0f, 1.14f };
        float[] ShipZRot = { 0.25f, 0.25f, 0.25f, 0.25f, 0.25f };
        float[] ShipZRotOffsets = new float[5];
        #endregion

        #region menu screen layout (768x512 menu screen unless noted)
        Vector2 g_PressStartOffset = new Vector2(290, 420);
        Vector2 g_InGameMenuPos = new Vector2(640, 250);   // 1280x720
        int DEBUG_width = 200;                             // 1280x720

        float CreditFadeTop = 100;
        float CreditFadeBottom = 400;
        // Scroll positions are in seconds at RateThisGameSpeedMod 1; the text moves
        // CreditScreenScrollSpeed pixels a second.
        float CreditScreenScrollSpeed = 40;
        float RateThisGameSpeedMod = 1.0f;
        float CreditScreenScrollLength = 55;
        float RateScreenScrollLength = 38;

        // Single player record lines.
        float MapScale = 1.5f;
        float Res_TimeOffset = 60;
        float Res_NameOffset = 110;
        int Res_CraftOffset = 150;
        int Res_CraftHeight = 20;
        int StarOffsetX = 80;

        // Split screen player panel.
        Vector2 SSNameOffset = new Vector2(16, 8);
        Vector2 P1TimePlace = new Vector2(50, 415);
        Vector2 P2TimePlace = new Vector2(50, 435);
        int LightOffset = 4;
        int ArrowOffset = 40;
        int ArrowOff2 = 55;

        // Lobby.
        Vector2 StartingInPos = new Vector2(100, 410);
        Vector2 InviteButtonLoc = new Vector2(50, 15);
        Vector2 InvitePos = new Vector2(95, 20);
        Vector2 LobbyRecordPlace = new Vector2(50, 90);
        float LobbyMapOffsetY = 40;
        int MPLightOffset = 4;
        int MPArrowOffset = 45;
        int MPArrowOff2 = 50;

        // Results screen (1280x720).
        Vector2 PostRaceAnchor = new Vector2(150, 90);
        float PR_NameOffsetX = 120;
        float PR_TimeOffsetX = 350;
        float PR_DiffOffsetX = 200;
        float PR_CraftOffsetX = 200;
        float PR_CraftHeight = 40;
        Vector2 ButtonDialogLoc = new Vector2(250, 640);
        float ButtonDialogX2 = 750;
        float ButtonOffsetX = 50;
        int ButtonSize = 40;
        #endregion

        #region dialog text
        string InviteSignedInFail = "To accept this invite, use a";
        string InviteSignedInFail1 = "profile that is signed in to";
        string InviteSignedInFail2 = "Xbox LIVE and is allowed to";
        string InviteSignedInFail3 = "play online.";
        string BuyNeeded = "Online play needs the full game.";
        string BuyNeeded1 = "You can buy it now from";
        string BuyNeeded2 = "Game Marketplace.";
        string GuestCantStart = "Guest profiles cannot host or";
        string GuestCantStart1 = "join online games. Please use";
        string GuestCantStart2 = "a full profile.";
        string SignedInFail3 = "Please sign in a profile on";
        string SignedInFail4 = "this controller to play";
        string SignedInFail5 = "online.";
        string ThisPadSignedInFail = "The profile on this controller";
        string ThisPadSignedInFail1 = "is not signed in to Xbox LIVE";
        string ThisPadSignedInFail2 = "or may not play online.";
        string NotThisPad = "Please sign in a profile on this";
        string NotThisPad1 = "controller to buy the full game.";
        string NotThisPad2 = "The profile on this controller";
        string NotThisPad22 = "may not buy content. Please";
        string NotThisPad3 = "sign in a profile that can.";
        #endregion
    }
}
