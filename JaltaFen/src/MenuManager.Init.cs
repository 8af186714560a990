/*
 * Init builds the whole front end for the partial MenuManager class. It first resets the five menu
 * player slots and the game manager's pad list. It then loads every texture, model and font the
 * menus draw, and creates three render targets. Next it builds each MenuScreen by attaching
 * update, render and common-render delegates and adding MenuItems that carry their own delegates.
 * Order matters throughout: assets are loaded before the screens that take them, and any screen
 * passed as a third constructor argument must already exist. ChangeToScreen(TitleScreen) runs only
 * once every screen is built.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using GameFramework;
using Microsoft.Xna.Framework.Storage;



namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        /// <summary>
        /// Every call replaces Input, the player slots, the loaded asset fields and all screen
        /// objects, so running Init again gives a fresh menu tree rather than adding to the old
        /// one.
        /// </summary>
        public override void Init()
        {
            // The base class's Init runs before anything here, so the framework's own setup comes
            // first and the assignments below overwrite anything it leaves in these fields.
            base.Init();

            // A new MenuInput object is created on each Init, so input state held by an earlier
            // instance is not reused.
            Input = new MenuInput();

            // MenuPlayers is not allocated here, so it must already have at least five elements;
            // otherwise the assignment to index 4 throws.
            MenuPlayers[0] = new PlayerStruct();
            MenuPlayers[1] = new PlayerStruct();
            MenuPlayers[2] = new PlayerStruct();
            MenuPlayers[3] = new PlayerStruct();
            MenuPlayers[4] = new PlayerStruct();

            // Each slot records its own array position, e.g. MenuPlayers[3].OurIndex is 3, so a
            // slot passed around on its own can still report which entry it is.
            MenuPlayers[0].OurIndex = 0;
            MenuPlayers[1].OurIndex = 1;
            MenuPlayers[2].OurIndex = 2;
            MenuPlayers[3].OurIndex = 3;
            MenuPlayers[4].OurIndex = 4;

            // reset the game manager pad indices because MenuManager might be being recreated mid game from the
            // pause menu
            Game.GameMan.PlayerPadIndices.Clear();
 



            // we are loading light grid images first, then render targets then will draw texture that uses them.
            
            MenuRoomTex[0] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim1");
            // MenuRoomTex is filled with eight frames, indices 0 to 7, and is not allocated here,
            // so it needs at least eight elements.
            MenuRoomTex[1] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim2");
            MenuRoomTex[2] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim3");
            MenuRoomTex[3] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim4");
            MenuRoomTex[4] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim5");
            MenuRoomTex[5] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim6");
            MenuRoomTex[6] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim7");
            MenuRoomTex[7] = GameFrame.content.Load<Texture2D>("Gfx/FE/RoomTex/FE_Anim8");
            // The four medal textures are loaded once here and held in fields, not loaded per
            // draw.
            MedalNone = GameFrame.content.Load<Texture2D>("Gfx/FE/Medals/medalnone");
            MedalBronze = GameFrame.content.Load<Texture2D>("Gfx/FE/Medals/medalbronze");
            MedalSilver = GameFrame.content.Load<Texture2D>("Gfx/FE/Medals/medalsilver");
            MedalGold = GameFrame.content.Load<Texture2D>("Gfx/FE/Medals/medalgold");

            // The room model and the four arm models, large and small for each side, are loaded
            // after the textures and before the render targets.
            MenuRoom = GameFrame.content.Load<Model>("Gfx/FE/MenuRoom");

            // Each arm model has its own field, so swapping one asset means changing only its
            // matching load.
            MenuArmLeftLarge = GameFrame.content.Load<Model>("Gfx/FE/MenuArmLeftLarge");
            MenuArmRightLarge = GameFrame.content.Load<Model>("Gfx/FE/MenuArmRightLarge");
            MenuArmLeftSmall = GameFrame.content.Load<Model>("Gfx/FE/MenuArmLeftSmall");
            MenuArmRightSmall = GameFrame.content.Load<Model>("Gfx/FE/MenuArmRightSmall");

            // now create any render targets we need

            ScreenRenderTarget = new RenderTarget2D(GameFrame.graphics.GraphicsDevice, 768, 512,
                false, SurfaceFormat.Color, DepthFormat.None);


                // create any render targets we need
            BloomedScreenRenderTarget = new RenderTarget2D(GameFrame.graphics.GraphicsDevice, 768, 512,
                false, SurfaceFormat.Color, DepthFormat.None);

            // create the small screen render target
            SmallScreenRenderTarget = new RenderTarget2D(GameFrame.graphics.GraphicsDevice, 500, 100,
                false, SurfaceFormat.Color, DepthFormat.None);

            // The limit comes from the render target's actual height, so resizing
            // ScreenRenderTarget moves it too: with the 512-pixel target it is 512 - 45 = 467.
            MaxScreenHeight = ScreenRenderTarget.Height - 45;

            // general textures
            TitleScreenTex = GameFrame.content.Load<Texture2D>("Gfx/Fe/TitleScreen/TitleScreenbg");

            // Unlike MenuRoomTex and BackgroundPictures, this array is allocated here, sized to
            // exactly the five frames loaded below.
            TitleScreenAnim = new Texture2D[5];

            // Frames 0 to 4 follow the asset names TitleScreen_1 to TitleScreen_5, so frame index
            // plus one gives the file suffix.
            TitleScreenAnim[0] = GameFrame.content.Load<Texture2D>("Gfx/Fe/TitleScreen/TitleScreen_1");
            TitleScreenAnim[1] = GameFrame.content.Load<Texture2D>("Gfx/Fe/TitleScreen/TitleScreen_2");
            TitleScreenAnim[2] = GameFrame.content.Load<Texture2D>("Gfx/Fe/TitleScreen/TitleScreen_3");
            TitleScreenAnim[3] = GameFrame.content.Load<Texture2D>("Gfx/Fe/TitleScreen/TitleScreen_4");
            TitleScreenAnim[4] = GameFrame.content.Load<Texture2D>("Gfx/Fe/TitleScreen/TitleScreen_5");

            // These are loaded before the screens are built because LogoScreen and ControlTex are
            // passed straight into the TitleScreen and ControlsScreen constructors further down.
            SmallGreenScreenTex = GameFrame.content.Load<Texture2D>("Gfx/FE/SmallMenuScreenBack");
            TransitionTex = GameFrame.content.Load<Texture2D>("Gfx/FX/FETrans");
            GreenScreenTex = GameFrame.content.Load<Texture2D>("Gfx/FE/MenuScreenBack");
            Pointer = GameFrame.content.Load<Texture2D>("Gfx/FE/pointer");
            LogoScreen = GameFrame.content.Load<Texture2D>("Gfx/FE/Logo");
            ControlTex = GameFrame.content.Load<Texture2D>("Gfx/FE/Controls");


            // pictures in background of GameChoiceScreen
            BackgroundPictures[0] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            // All nine slots load the same asset name. XNA's ContentManager caches assets by name,
            // so every entry refers to one shared texture instance; slots 0 to 8 require the array
            // to hold at least nine elements.
            BackgroundPictures[1] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[2] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[3] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[4] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[5] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[6] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[7] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");
            BackgroundPictures[8] = GameFrame.content.Load<Texture2D>("Gfx/FE/FEMenuWindow");

            // fonts
            MenuText = GameFrame.content.Load<SpriteFont>("Fonts/Menu");


            // load small picture displayed on player listing screen of the ship they pressed start with
            PictureShip = new Texture2D[4];

            // the following are in the background of the GameChoiceScreen
            LeftArrow = GameFrame.content.Load<Texture2D>("Gfx/FE/Icons/arrow_left");
            // The arrow and star icons sit beside LeftArrow in the Icons folder; changing one path
            // does not affect the others.
            RightArrow = GameFrame.content.Load<Texture2D>("Gfx/FE/Icons/arrow_right");
            StarIcon = GameFrame.content.Load<Texture2D>("Gfx/FE/Icons/Star");

            // The green and red light textures are kept as separate fields.
            GreenLight = GameFrame.content.Load<Texture2D>("Gfx/FE/greenlight");
            RedLight = GameFrame.content.Load<Texture2D>("Gfx/FE/redlight");

            // PictureShip was allocated with four entries just above, and slots 0 to 3 fill it.
            PictureShip[0] = GameFrame.content.Load<Texture2D>("Gfx/HUD/ship1iconMenu");
            PictureShip[1] = GameFrame.content.Load<Texture2D>("Gfx/HUD/ship2iconMenu");
            PictureShip[2] = GameFrame.content.Load<Texture2D>("Gfx/HUD/ship3iconMenu");
            // Slot 3 loads ship4icon, without the Menu suffix used by the other three.
            PictureShip[3] = GameFrame.content.Load<Texture2D>("Gfx/HUD/ship4icon");

            // ReadInfo runs after every asset load and before any screen is constructed.
            ReadInfo();

            // menu screens go here

            PressStartScreen = new MenuScreen("",TitleScreenTex,null);
            // Screens get their behaviour only through these delegates; the MenuScreen constructor
            // is given just a title, a texture and another screen.
            PressStartScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(PressStartUpdate);
            PressStartScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(PressStartRender);
            // The press-start screen sets its own camera position, (1, 880, 270), instead of using
            // fields like the later screens.
            PressStartScreen.mCamPos = new Vector3(1, 880.0f, 270);

            // GeneralRender is the common render delegate shared by most front-end screens, while
            // in-game screens supply their own.
            PressStartScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);
            


            // The third constructor argument links this screen to PressStartScreen, which must
            // already exist at this point or null would be passed.
            GameChoiceScreen = new MenuScreen("",null,PressStartScreen);
            GameChoiceScreen.mTextOffset = new Vector2(-250, -100.0f);
            GameChoiceScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(GameChoiceScreenRender);
            GameChoiceScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(GameChoiceScreenUpdate);
            GameChoiceScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);

            // Items appear in the order added. In a full version, index 0 is Single Player and
            // Exit lands at index 7; in trial mode Buy Full Game takes index 7 and pushes Exit to
            // 8.
            GameChoiceScreen.Items.Add(new MenuItem("Single Player", new UpdateMenuFunc(ProceedFromTypeofGameToSingle), null));
            
            GameChoiceScreen.Items.Add(new MenuItem("Split Screen", new UpdateMenuFunc(ProceedFromTypeofGameToMulti), null));
            GameChoiceScreen.Items.Add(new MenuItem("Online Game", new UpdateMenuFunc(ProceedFromTypeofGameToNetworkGame), null));
            GameChoiceScreen.Items.Add(new MenuItem("Options", new UpdateMenuFunc(ProceedFromGameChoiceToOptions), null));
            GameChoiceScreen.Items.Add(new MenuItem("Rate This Game", new UpdateMenuFunc(ProceedFromGameChoiceToRateThisGame), null));
            
            GameChoiceScreen.Items.Add(new MenuItem("Tell your friends", new UpdateMenuFunc(SendMessageToAllFriends), null));
            GameChoiceScreen.Items.Add(new MenuItem("Credits", new UpdateMenuFunc(ProceedFromGameChoiceToCredits), null));

            // Trial status is read only when Init runs, so the Buy Full Game entry stays until
            // Init runs again. This method only ever sets UpgradeOfferOnMainMenu to true;
            // otherwise it keeps its prior value.
            if (Guide.IsTrialMode==true)
            {
                UpgradeOfferOnMainMenu = true;

                GameChoiceScreen.Items.Add(new MenuItem("Buy Full Game", new UpdateMenuFunc(ShowMarket), null));
            }

            GameChoiceScreen.Items.Add(new MenuItem("Exit", new UpdateMenuFunc(ProceedFromGameChoiceToQuit), null));
            

            // GameOptionsScreen gets no texture and no linked screen, unlike GameChoiceScreen.
            GameOptionsScreen = new MenuScreen("", null,null);
            GameOptionsScreen.mTextOffset = new Vector2(-250, -100.0f);
            GameOptionsScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(GameOptionsUpdate);
            GameOptionsScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(GameOptionsScreenRender);
            GameOptionsScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);


            // The slider and Rumble items pass their delegate in the third argument with the
            // second left null. The Controls item below uses the second argument like the
            // navigation entries.
            GameOptionsScreen.Items.Add(new MenuItem("SFX Slider", null, new UpdateMenuFunc(ChangeSFXVolume)));
            GameOptionsScreen.Items.Add(new MenuItem("Music Slider", null, new UpdateMenuFunc(ChangeMusicVolume)));
            GameOptionsScreen.Items.Add(new MenuItem("Rumble", null, new UpdateMenuFunc(ChangeRumble)));

            GameOptionsScreen.Items.Add(new MenuItem("Controls", new UpdateMenuFunc(ProceedFromOptionsToControls), null));

            RateThisGameScreen = new MenuScreen("", null, null);
            RateThisGameScreen.mTextOffset = new Vector2(-250, -100.0f);
            RateThisGameScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(RateThisGameUpdate);
            RateThisGameScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(RateThisGameRender);
            RateThisGameScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);
            // This screen's camera position and target come from fields, as ControlsScreen and
            // CreditScreen do below.
            RateThisGameScreen.mCamPos = RateThisGameScreenCamPos;
            RateThisGameScreen.mCamTarget = RateThisGameScreenCamTarget;

            // The in-game options list reuses GameOptionsUpdate and the same four item delegates,
            // in the same order as GameOptionsScreen. mRenderFunc is set explicitly to null, and
            // drawing is given only through InGameOptionsRender in the common slot.
            InGameOptionsScreen = new MenuScreen("", null, null);
            InGameOptionsScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(GameOptionsUpdate);
            InGameOptionsScreen.mRenderFunc = null;
            InGameOptionsScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(InGameOptionsRender);

            InGameOptionsScreen.Items.Add(new MenuItem("SFX Slider", null, new UpdateMenuFunc(ChangeSFXVolume)));
            InGameOptionsScreen.Items.Add(new MenuItem("Music Slider", null, new UpdateMenuFunc(ChangeMusicVolume)));
            InGameOptionsScreen.Items.Add(new MenuItem("Rumble", null, new UpdateMenuFunc(ChangeRumble)));

            InGameOptionsScreen.Items.Add(new MenuItem("Controls", new UpdateMenuFunc(ProceedFromOptionsToControls), null));

            // LoadingScreenRender is used for both render slots, the same pattern PostGameInGame,
            // InGameMenu and TitleScreen follow with their own functions.
            LoadingScreen = new MenuScreen("", null, null);
            LoadingScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(LoadingScreenUpdate);
            LoadingScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(LoadingScreenRender);
            LoadingScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(LoadingScreenRender);


            PostGameInGame = new MenuScreen("", null, null);
            PostGameInGame.mRenderFunc = new MenuScreen.RenderScreenFunc(PostGameRender);
            PostGameInGame.mUpdateFunc = new MenuScreen.UpdateScreenFunc(PostGameUpdate);
            PostGameInGame.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(PostGameRender);

            // Like JoiningServerScreen, this screen passes a non-empty title to the constructor,
            // whereas the others pass "".
            ServerSelectMenu = new MenuScreen("Finding Opponent", null, null);
            ServerSelectMenu.mTextOffset = new Vector2(-250, -100.0f);
            ServerSelectMenu.mUpdateFunc = new MenuScreen.UpdateScreenFunc(ServerSelectUpdate);
            ServerSelectMenu.mRenderFunc = new MenuScreen.RenderScreenFunc(ServerSelectRender);
            ServerSelectMenu.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);




            JoiningServerScreen = new MenuScreen("Joining Server", null, null);
            JoiningServerScreen.mTextOffset = new Vector2(-250, -100.0f);
            JoiningServerScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(JoiningServerUpdate);
            JoiningServerScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(JoiningServerRender);
            JoiningServerScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);


            // Assigning only .Y compiles because mTextOffset is a field of struct type Vector2. X
            // keeps whatever value the MenuScreen constructor gave it.
            InGameMenu = new MenuScreen("", null, null);
            InGameMenu.mTextOffset.Y = 104;

            // just add as many menu items as you want
            InGameMenu.Items.Add(new MenuItem("Resume", new UpdateMenuFunc(ResumeGame), null));
            // The pause menu lists Resume, Options, Restart Race and Quit, in that order.
            InGameMenu.Items.Add(new MenuItem("Options", new UpdateMenuFunc(InGameShowOptions), null));

            InGameMenu.Items.Add(new MenuItem("Restart Race", new UpdateMenuFunc(RestartRace), null));
            InGameMenu.Items.Add(new MenuItem("Quit", new UpdateMenuFunc(QuitSelected), null));
            // set the render function
            InGameMenu.mUpdateFunc = new MenuScreen.UpdateScreenFunc(InGameMenuUpdate);
            InGameMenu.mRenderFunc = new MenuScreen.RenderScreenFunc(InGameMenuRender);
            InGameMenu.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(InGameMenuRender);


            // TitleScreen shows LogoScreen, which must be loaded before this line, and uses
            // SafeZoneRender in both render slots.
            TitleScreen = new MenuScreen("", LogoScreen, null);
            TitleScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(TitleUpdate);
            TitleScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(SafeZoneRender);
            TitleScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(SafeZoneRender);

            // ControlsScreen and InGameControlsScreen share ControlsUpdate and ControlsRender.
            // Only this one gets ControlTex and GeneralRender; the in-game copy uses
            // InGameOptionsRender as its common render.
            ControlsScreen = new MenuScreen("", ControlTex, null);
            ControlsScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(ControlsUpdate);
            ControlsScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(ControlsRender);
            ControlsScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);
            ControlsScreen.mCamPos = ControlsScreenCamPos;
            ControlsScreen.mCamTarget = ControlsScreenCamTarget;

            InGameControlsScreen = new MenuScreen("", null, null);
            InGameControlsScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(ControlsUpdate);
            InGameControlsScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(ControlsRender);
            InGameControlsScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(InGameOptionsRender);



            MPSelectionScreen = new MenuScreen("", null, null);

            MPSelectionScreen.mTextOffset = new Vector2(-250, -100.0f);

            MPSelectionScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(MPRender);
            MPSelectionScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(MPUpdate);
            MPSelectionScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);

            // This camera position, (-100, 780, 270), differs from PressStartScreen's only in X
            // and Y.
            MPSelectionScreen.mCamPos = new Vector3(-100.0f, 780, 270);

            // MPMenu is linked to GameChoiceScreen and reuses GameChoiceScreenRender, but has its
            // own update, MPMenuUpdate.
            MPMenu = new MenuScreen("", null, GameChoiceScreen);

            // The three network entries are indices 0 to 2, each with its delegate in the second
            // argument.
            MPMenu.Items.Add(new MenuItem("Xbox Live Quick Match", new UpdateMenuFunc(StartLiveFunc), null));        
            MPMenu.Items.Add(new MenuItem("Start Private Server", new UpdateMenuFunc(StartPrivateServerFunc), null));
            MPMenu.Items.Add(new MenuItem("System Link Game", new UpdateMenuFunc(StartSystemLinkFunc), null));

            MPMenu.mTextOffset = new Vector2(-250, -100.0f);

            MPMenu.mRenderFunc = new MenuScreen.RenderScreenFunc(GameChoiceScreenRender);
            MPMenu.mUpdateFunc = new MenuScreen.UpdateScreenFunc(MPMenuUpdate);
            MPMenu.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);


            // LobbyMenu links to MPMenu, giving the chain LobbyMenu, MPMenu, GameChoiceScreen,
            // PressStartScreen. Each screen in that chain must be built before the screen that
            // names it.
            LobbyMenu = new MenuScreen("", null, MPMenu);
            LobbyMenu.mUpdateFunc = new MenuScreen.UpdateScreenFunc(LobbyUpdate);
            LobbyMenu.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);
            LobbyMenu.mRenderFunc = new MenuScreen.RenderScreenFunc(LobbyRender);


            // SPSelectionScreen sets no camera position or target, unlike MPSelectionScreen.
            SPSelectionScreen = new MenuScreen("", null, null);

            SPSelectionScreen.mTextOffset = new Vector2(-250, -100.0f);

            SPSelectionScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(SPRender);
            SPSelectionScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(SPUpdate);
            SPSelectionScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);






            // The credits screen takes its camera position and target from fields.
            CreditScreen = new MenuScreen("", null, null);
            CreditScreen.mUpdateFunc = new MenuScreen.UpdateScreenFunc(CreditsUpdate);
            CreditScreen.mRenderFunc = new MenuScreen.RenderScreenFunc(CreditsRender);
            CreditScreen.mCommonRenderFunc = new MenuScreen.CommonRenderScreenFunc(GeneralRender);
            CreditScreen.mCamPos = CreditScreenCamPos;
            CreditScreen.mCamTarget = CreditScreenCamTarget;


            // this changes to that screen. The stack/list/array of screens is cleared 
            // so the game really starts here. 
            ChangeToScreen(TitleScreen);
            
            // The camera is placed after the screen switch: its position is FE_CamPos shifted 50
            // units along X, and its target is FE_CamTarget lowered 30 units on Y.
            GameFrame.GameCamera.mPos = FE_CamPos + new Vector3(50,0,0);
            GameFrame.GameCamera.mTarget = FE_CamTarget - new Vector3(0,30,0);
        }
    }
}
