/*
 * Partial of the menu manager that holds the front end's assets, screens and transition state, and
 * handles invite joins, gamer names, screen fades, debug render target tiles, the small-screen
 * dialog and the network lobby. FadeToScreen sets the destination screen and resets
 * MenuScreenTransitionFrac to -1. LobbyRender draws nothing until that fraction reaches 1.
 * GeneralRender fixes the per-frame order: bloom, 3D scene, the small render target with any
 * dialog, then the main render target, where the current screen's render function draws last. The
 * dialog takes input once SmallMenuScreenTransitionFrac passes 0.9 and shows its text only at 1 or
 * above.
 */
namespace JaltaFen
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.GamerServices;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Net;

	using GameFramework;

	public partial class MenuManager : FrameworkMenuManager
	{
		float EngineTexFrame=0;
		private float TitleScreenFrame = 0;

		/// <summary>
		/// Lobby countdown progress: while above zero, LobbyRender shows "Game Starting in N" and
		/// CanIInvite refuses invites.
		/// </summary>
		float GameStartCountUpCounter = 0;
		/// <summary>
		/// Total countdown length; LobbyRender subtracts GameStartCountUpCounter from it to get the
		/// time left.
		/// </summary>
		public const float GameStartCountLength = 5000;

		public Model MenuRoom;
		public bool UpgradeOfferOnMainMenu = false;
		public float MenuRoomTexFrame = 0;

		public Texture2D MedalNone;
		public Texture2D MedalBronze;
		public Texture2D MedalSilver;
		public Texture2D MedalGold;

		public float NoScreenChangeForTime = 0;

		public Model MenuArmLeftLarge;
		public Model MenuArmRightLarge;
		public Model MenuArmLeftSmall;
		public Model MenuArmRightSmall;

		public Texture2D TitleScreenTex;
		public Texture2D[] TitleScreenAnim;
		public Texture2D GreenScreenTex;
		public Texture2D SmallGreenScreenTex;
		public Texture2D TransitionTex;

		public RenderTarget2D BloomedScreenRenderTarget;
		public RenderTarget2D ScreenRenderTarget;
		public RenderTarget2D SmallScreenRenderTarget;

		/// <summary>
		/// Height of the lobby panels: both boxes are MaxScreenHeight minus twice the top margin
		/// tall.
		/// </summary>
		int MaxScreenHeight;

		public int TierSelected = 0;

		public SPRenderStates ActualSPRenderState = SPRenderStates.Normal;

		public int RaceSelection = 0;
		/// <summary>
		/// Dereferenced with no null check when LobbyRender draws the map, so it must be set before
		/// the lobby is shown.
		/// </summary>
		RaceInfo CurRaceSelection = null;

		public Cue MenuSoundCue;
		public Cue ArmSoundCue;

		public int mapSelection;
		
		public Texture2D Pointer;
		Texture2D LogoScreen;
		Texture2D ControlTex;
		
		public float CreditScreenScrollPos=0;

		Texture2D GreenLight;
		Texture2D RedLight;
		Texture2D LeftArrow;
		Texture2D RightArrow;
		Texture2D StarIcon;
		Texture2D[] PictureShip;

		//screens
		LoadingMenu CurrentLoadingMenu;
		public MenuScreen InGameMenu;
		public MenuScreen PostGameInGame;
		public MenuScreen LoadingScreen;
		MenuScreen TitleScreen;
		public MenuScreen GameChoiceScreen;
		public MenuScreen InGameOptionsScreen;
		public MenuScreen LobbyMenu;
		MenuScreen GameOptionsScreen;	
		MenuScreen RateThisGameScreen;
		MenuScreen ControlsScreen;
		MenuScreen PressStartScreen;
		MenuScreen InGameControlsScreen;
		MenuScreen CreditScreen;

		public MenuScreen ServerSelectMenu;
		public MenuScreen JoiningServerScreen;
		
		public MenuScreen MPSelectionScreen;
		public MenuScreen SPSelectionScreen;
		
		public MenuScreen MPMenu;

		/// <summary>
		/// Set to -1 by FadeToScreen; LobbyRender returns early until it is at least 1.
		/// </summary>
		public float MenuScreenTransitionFrac = 0;
		/// <summary>
		/// RenderSmallScreenDialog draws only at 1 or above, and UpdateDialog reads input once this
		/// passes 0.9.
		/// </summary>
		public float SmallMenuScreenTransitionFrac = 0;

		/// <summary>
		/// Extra leftward shift of the lobby's left ship arrow; MPArrowOffX2 shifts the right arrow
		/// further right.
		/// </summary>
		public int MPArrowOffX = 0;
		public int MPArrowOffX2 = 0;
		bool ShowBuyDialogIfPadValid = false;
		bool WaitingForGuide = false;
		
		/// <summary>
		/// Chooses which wins column the lobby shows; RaceLapSwitchTimer flips it once the timer
		/// exceeds 2.5.
		/// </summary>
		bool ShowRace = false;
		float RaceLapSwitchTimer = 0;

		public float LoadFrame = 0;

		/// <summary>
		/// Completion callback for an invite join. It ends the join only when no session exists
		/// yet, so an existing session is kept. It then hooks up the network callbacks, moves to
		/// the lobby and marks the game as networked. On any exception it shows an error dialog,
		/// logs the exception to the console and returns to GameChoiceScreen.
		/// </summary>
		public void JoinInvitedCallback(IAsyncResult ar)
		{
			try
			{
				if (Game.GameMan.GameNet.NetSession == null)
				{
					Game.GameMan.GameNet.NetSession = NetworkSession.EndJoinInvited(ar);
				}
				Game.GameMan.GameNet.SetCallbacks();
				// The progress target is set to the lobby before ChangeToScreen runs, so both
				// agree on the destination.
				ScreenToProgressTo = LobbyMenu;
				ChangeToScreen(LobbyMenu);
				Game.GameMan.NetworkGame = true;
			}
			catch (Exception e)
			{
				Game.MenuMan.PopInfoDialog("Error joining game");
				Console.WriteLine(e.ToString());
				PopInfoDialog("Error joining session");
				ChangeToScreen(GameChoiceScreen);
			}
		}

		// -1 (no device) until a second split-screen player joins: 0 is the keyboard, and the
		// menus that read both players would read it twice.
		public int SplitScreen_SecondControllerIndex = -1;
		public int ResultsStartIndex = 0;

		#region GeneralMenuStuff

		/// <summary>
		/// Returns the gamertag of the signed-in gamer whose PlayerIndex equals padi, or null when
		/// none matches. Unlike GetNameForPadIndex, it has no session lookup and no "Player N"
		/// fallback.
		/// </summary>
		public String GetNameForPadIndexNull(int padi)
		{
			// this is a debug name
			foreach (SignedInGamer player in Gamer.SignedInGamers)
			{
				if ((int)player.PlayerIndex == padi)
				{
					return player.Gamertag;
				}
			}
			return null;
		}

		public String GetNameForPadIndex(int padi)
		{
			// In a network game the index is shifted by one, so padi -1 reads AllGamers[0] and
			// padi 0 reads AllGamers[1]. The bounds test keeps padi+1 inside the gamer list.
			if (Game.GameMan.NetworkGame && padi >= -1 && Game.GameMan.GameNet.NetSession != null && padi + 1 < Game.GameMan.GameNet.NetSession.AllGamers.Count)
			{
				return Game.GameMan.GameNet.NetSession.AllGamers[padi + 1].Gamertag;
			}
			// this is a debug name
			foreach (SignedInGamer player in Gamer.SignedInGamers)
			{
				if ((int)player.PlayerIndex == padi)
				{
					return player.Gamertag;
				}
			}
			// Fallback when nothing matches, e.g. padi 2 gives "Player 3".
			return "Player " + (padi + 1).ToString();
		}
		/// <summary>
		/// Starts a transition: records the destination, restarts the transition fraction from -1
		/// and plays a freshly fetched arm sound cue.
		/// </summary>
		public void FadeToScreen(MenuScreen DestScreen)
		{
			ScreenToProgressTo = DestScreen;
			MenuScreenTransitionFrac = -1;
			ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans2");
			ArmSoundCue.Play();
		}

		/// <summary>
		/// Resets every menu player, so each start behaves like the first one, then hides the
		/// in-game menu and fades to the loading screen.
		/// </summary>
		private void StartGame()
		{
			// Every time we click that start button, we want it to be like its the first time we're starting, so reset the players.
			for (int i = 0; i < MenuPlayers.Length; i++)
			{
				MenuPlayers[i].Reset();
			}
			InGameMenu.IsHidden = true;
			FadeToScreen(LoadingScreen);
		}

		private void GoToMainMenu()
		{
			FadeToScreen(GameChoiceScreen);
		}

		/// <summary>
		/// Debug overlay that tiles render targets as DEBUG_width squares across the top of the
		/// screen. With DEBUG_width 128: depth at 0, the full-screen occlusion at 128, occlusion
		/// halves 21 and 22 at 256 and 320 (64 wide each), and the shadow map at 384.
		/// </summary>
		public void DrawRenderTargets(GraphicsDevice GraphicsDevice, SpriteBatch spriteBatch)
		{
			spriteBatch.Begin(SpriteSortMode.Immediate,
				BlendState.Opaque,
				SamplerState.PointClamp,
				null,
				null);
			Rectangle rect = new Rectangle(0, 0, DEBUG_width, DEBUG_width);
			if (Game.GameMan.DepthTexture != null)
			{
				spriteBatch.Draw(Game.GameMan.DepthTexture, rect, Color.White);
			}
			// The offset advances even when the texture is null, so the first two slots keep fixed
			// positions.
			rect.X = rect.X + DEBUG_width;
			if (Game.GameMan.ShadowOcclusionFS != null)
			{
				spriteBatch.Draw(Game.GameMan.ShadowOcclusionFS, rect, Color.White);
			}
			rect.X = rect.X + DEBUG_width;
			// The second occlusion target is drawn whenever the first one exists, so both must be
			// created together. If the first is null, the shadow map moves left into this slot at
			// 256.
			if (Game.GameMan.ShadowOcclusion21 != null)
			{
				rect.Width = rect.Width / 2;
				spriteBatch.Draw(Game.GameMan.ShadowOcclusion21, rect, Color.White);
				rect.X = rect.X + DEBUG_width / 2;
				spriteBatch.Draw(Game.GameMan.ShadowOcclusion22, rect, Color.White);
				rect.X = rect.X + DEBUG_width / 2;
				rect.Width = rect.Width * 2;
			}
			if (Game.GameMan.ShadowMap != null)
			{
				spriteBatch.Draw(Game.GameMan.ShadowMap, rect, Color.White);
			}
			spriteBatch.End();
			spriteBatch.Begin(SpriteSortMode.Immediate,
				BlendState.AlphaBlend,
				SamplerState.LinearWrap,
				null,
				null);
			spriteBatch.End();
		}


		/// <summary>
		/// Draws the dialog lines at half scale, starting 20 pixels down. With more than two lines
		/// it starts at 5 so the extra lines fit, and each line advances by half the font's line
		/// spacing.
		/// </summary>
		private void RenderSmallScreenDialog()
		{
			if (SmallMenuScreenTransitionFrac >= 1f)
			{
				FontSpriteBatch.Begin();
				Vector2 Pos = new Vector2(40, 20);
				if (mDialogText.Count > 2)
				{
					Pos.Y = 5;
				}
				foreach (string Line in mDialogText)
				{
					float Scale = 0.5f;
					Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, Line, Pos, HeadColour, 0.0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
					Pos.Y += Game.MenuMan.MenuText.LineSpacing*Scale;
				}
				FontSpriteBatch.End();
			}
		}

		/// <summary>
		/// Dialog input handler run after commonUpdate. Each button or key counts only on the frame
		/// it goes down (down now, up last frame), so a held button does not fire every frame. A or
		/// Enter confirms through ProgressFromDialog. B or Escape cancels by dropping
		/// PostDialogUpdateFunction. Each path plays the arm sound.
		/// </summary>
		public override void UpdateDialog()
		{
			commonUpdate();
			if (SmallMenuScreenTransitionFrac > 0.9f)
			{
				// Every pad index is checked, so any controller can answer the dialog.
				for (int i = 0; i < GameFrame.CurrentPadState.Length; i++)
				{
					if (GameFrame.CurrentPadState[i].Buttons.A == ButtonState.Pressed &&
						GameFrame.LastPadState[i].Buttons.A != ButtonState.Pressed)
					{
						mDialogActive = Dialog.eInActive;
						ProgressFromDialog();
						ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans2");
						ArmSoundCue.Play();
					}
					if (GameFrame.CurrentPadState[i].Buttons.B == ButtonState.Pressed &&
						GameFrame.LastPadState[i].Buttons.B != ButtonState.Pressed)
					{
						mDialogActive = Dialog.eInActive;
						PostDialogUpdateFunction = null;
						ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans2");
						ArmSoundCue.Play();
					}
				}

				if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Enter) && !GameFrame.LastKeyboardState.IsKeyDown(Keys.Enter))
				{
					mDialogActive = Dialog.eInActive;
					ProgressFromDialog();
					ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans2");
					ArmSoundCue.Play();
				}
				// Backspace edits rather than cancels while the dialog takes string input. It
				// removes the last character and does nothing on an empty string. In any other
				// dialog state it cancels like B.
				if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Back) && !GameFrame.LastKeyboardState.IsKeyDown(Keys.Back))
				{
					if (mDialogActive == Dialog.eActiveWithStringInput)
					{
						if (mDialogString.Length > 0)
						{
							mDialogString = mDialogString.Remove(mDialogString.Length - 1, 1);
						}
					}
					else
					{
						mDialogActive = Dialog.eInActive;
						PostDialogUpdateFunction = null;
						ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans2");
						ArmSoundCue.Play();
					}
				}
				if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Escape) && !GameFrame.LastKeyboardState.IsKeyDown(Keys.Escape))
				{
					mDialogActive = Dialog.eInActive;
					PostDialogUpdateFunction = null;
					ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans2");
					ArmSoundCue.Play();
				}
			}
		}

		/// <summary>
		/// Per-frame menu render. Bloom and the 3D scene come first. Each render target is then
		/// cleared to transparent black before its 2D layer is drawn. The screen's own render
		/// function runs last, on top of the green screen in ScreenRenderTarget.
		/// </summary>
		void GeneralRender()
		{
			//I want post process bloom to be the first step after the general 3d render
			Game.GameMan.PostProcessManager.RenderScreenBloom();
			Draw3DScene();

			//here i would do the 2d render to small render target
			GameFrame.graphics.GraphicsDevice.SetRenderTarget(SmallScreenRenderTarget);
			GameFrame.graphics.GraphicsDevice.Clear(new Color(0f, 0f, 0f, 0f));
			DrawSmallGreenScreen();
			// Only the plain active state draws the dialog text; other states such as string input
			// are not drawn here.
			if (mDialogActive == Dialog.eActive)
			{
				RenderSmallScreenDialog();
			}

			GameFrame.graphics.GraphicsDevice.SetRenderTarget(ScreenRenderTarget);
			GameFrame.graphics.GraphicsDevice.Clear(new Color(0f, 0f, 0f, 0f));
			DrawGreenScreen();

			//do menu render.
			CurrentScreen.mRenderFunc();
		}

		/// <summary>
		/// Lobby view: a countdown line, a map panel on the left and a player column on the right.
		/// The column lists each gamer's wins, name, ready light and ship picture. Only local
		/// gamers get selection arrows and colour swatches.
		/// </summary>
		public void LobbyRender()
		{
			if (MenuScreenTransitionFrac < 1f)
			{
				return;
			}
			Color ColourToUse = Color.White;
			Color SelectColourToUse = Game.MenuMan.HeadColour;
			Vector2 Pos = new Vector2(GetRenderWidth() / 2f - 200, 100);
			Vector2 Origin = new Vector2(0, 0);

			Game.MenuMan.FontSpriteBatch.Begin();
			if (Game.MenuMan.GameStartCountUpCounter > 0 && mDialogActive != Dialog.eActive)
			{
				////////each player draw
				float TimeLeft = GameStartCountLength - Game.MenuMan.GameStartCountUpCounter;
				// TimeLeft counts down from 5000 ms; ceiling turns it into whole seconds, e.g. 5000
				// shows 5, 4001 shows 5, 4000 shows 4, 1 shows 1.
				int WhatToDraw = (int)System.Math.Ceiling(TimeLeft * (1.0f / 1000.0f));
				Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Game Starting in " + (WhatToDraw).ToString(), StartingInPos, ColourToUse, 0.0f, Origin, 1.0f, SpriteEffects.None, 0f);
			}
			Game.MenuMan.FontSpriteBatch.End();

			Game.MenuMan.FontSpriteBatch.Begin();
			int X = 0;
			int Y = 0;

			int ToTrackWidth = 400;

			X += 35;
			Y += 5;

			Color PlayerBoxBackground = new Color(0.3f, 0.7f, 0.4f, 0.5f);
			Color TextColor = Game.MenuMan.HeadColour;// new Color(0.9f, 0.1f, 0.2f, 0.8f);

			// The map box is 500 wide from X 35, and the player boxes start at 540 and stop 45
			// short of the right edge. For a 1280-wide target that gives a width of 1280 - 585 =
			// 695.
			Rectangle PlayerBoxes = new Rectangle(X + 500 + 5, Y, ScreenRenderTarget.Width - (X + 500 + 5 + 45), MaxScreenHeight - Y * 2);
			Rectangle MapBoxes = new Rectangle(X, Y, 500, MaxScreenHeight - Y * 2);
			Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[1], PlayerBoxes, backgroundColor);

			// The value is copied before the timer may flip ShowRace, so the header and every row
			// use the same column this frame.
			bool ShowRaceInfo = ShowRace;
			RaceLapSwitchTimer += Game.GameMan.ElapsedGameTime();
			if (RaceLapSwitchTimer > 2.5f)
			{
				ShowRace = !ShowRace;
				RaceLapSwitchTimer = 0;
			}

			if (CanIInvite() == true)
			{
				Rectangle InviteRec = new Rectangle((int)InviteButtonLoc.X, (int)InviteButtonLoc.Y, ButtonSize, ButtonSize);
				Game.MenuMan.FontSpriteBatch.Draw(mXButtonTex, InviteRec, Color.White);
				Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Invite", InvitePos, HeadColour);
			}
			Vector2 RecordPlace = LobbyRecordPlace;
			RecordPlace.Y -= (Game.MenuMan.MenuText.LineSpacing * 0.5f);
			if (ShowRaceInfo)
			{
				FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Session Wins", RecordPlace, DeSelColour, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
			}
			else
			{
				FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Online Wins", RecordPlace, DeSelColour, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
			}
			RecordPlace.Y += (Game.MenuMan.MenuText.LineSpacing * 0.5f);
			// Read without a null check, so the lobby needs a live session.
			int NumTotalGamers = Game.GameMan.GameNet.NetSession.AllGamers.Count;

			for (int GamerIndex = 0; GamerIndex < NumTotalGamers; GamerIndex++)
			{
				int ActualPlayerIndex = GamerIndex;
				Pos = new Vector2(PlayerBoxes.X + SSNameOffset.X, PlayerBoxes.Y + SSNameOffset.Y);
				//gamer name
				string PlayerName = Game.GameMan.GameNet.NetSession.AllGamers[ActualPlayerIndex].Gamertag;
				if (ShowRaceInfo)
				{
					Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, PlayerName + ": " + Game.GameMan.GameNet.NetworkGamePlayerSessionWins[GamerIndex].ToString(), RecordPlace, DeSelColour, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
				}
				else
				{
					Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, PlayerName + ": " + Game.GameMan.GameNet.NetworkGamePlayerOnlineWins[GamerIndex].ToString(), RecordPlace, DeSelColour, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);
				}
				RecordPlace.Y += (Game.MenuMan.MenuText.LineSpacing * 0.5f);
				Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, PlayerName, Pos, HeadColour, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 0f);

				// Rows stack downward: half a line after the name, 20 more for a local gamer, then
				// 78 per gamer.
				PlayerBoxes.Y += (int)(Game.MenuMan.MenuText.LineSpacing * 0.5f);

				Rectangle ReadyIndRec = PlayerBoxes;
				ReadyIndRec.Width = 32;
				ReadyIndRec.Height = 32;
				ReadyIndRec.X = ReadyIndRec.X + MPLightOffset;
				ReadyIndRec.Y = ReadyIndRec.Y + MPLightOffset;
				if (Game.GameMan.GameNet.NetSession.AllGamers[ActualPlayerIndex].IsReady)
				{
					Game.MenuMan.FontSpriteBatch.Draw(GreenLight, ReadyIndRec, Color.White);
				}
				else
				{
					Game.MenuMan.FontSpriteBatch.Draw(RedLight, ReadyIndRec, Color.White);
				}

				int ExtraWidth = 112;

				int index = Game.GameMan.GameNet.NetworkGamePlayerShipSelection[ActualPlayerIndex];
				// Scales the ship picture to the box width minus 112 while keeping its aspect. A
				// 512x256 picture in a 695-wide box becomes 583 wide and 256*583/512 = 291 high
				// (truncated).
				int ToPlayHeight = (int)(PictureShip[index].Height * ((float)PlayerBoxes.Width - (float)ExtraWidth) / (float)PictureShip[index].Width);
				// The Y offset centres the picture on a 100-pixel band, e.g. a 291-high picture
				// moves up (291-100)/2 = 95.
				Rectangle ShipPictureRec = new Rectangle(PlayerBoxes.X + (ExtraWidth / 2), PlayerBoxes.Y + 5 - (ToPlayHeight - 100)/2, PlayerBoxes.Width - ExtraWidth, ToPlayHeight);
				Game.MenuMan.FontSpriteBatch.Draw(PictureShip[index], ShipPictureRec, Color.White);
				Rectangle ArrowRect = new Rectangle(ShipPictureRec.X - 34 - MPArrowOffX, PlayerBoxes.Y + MPArrowOffset - 10, 32, 32);

				// The step of MenuPlayers[SelectedPadIndex] decides the arrows and swatches for
				// every local gamer row.
				if (Game.GameMan.GameNet.NetSession.AllGamers[ActualPlayerIndex].IsLocal)
				{
					if (MenuPlayers[SelectedPadIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR)
					{
						ArrowRect.Y += MPArrowOff2;
						ArrowRect.X -= 10;
					}
					if ((MenuPlayers[SelectedPadIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR) || (MenuPlayers[SelectedPadIndex].getStep() == PlayerStruct.step.CHOOSE_SHIP))
					{
						//left
						Game.MenuMan.FontSpriteBatch.Draw(LeftArrow, ArrowRect, PlayerBoxBackground);
						ArrowRect.X = ArrowRect.X + ShipPictureRec.Width + 34 + MPArrowOffX2;
						if (MenuPlayers[SelectedPadIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR)
						{
							ArrowRect.X += 20;
						}
						//right
						Game.MenuMan.FontSpriteBatch.Draw(RightArrow, ArrowRect, PlayerBoxBackground);
					}
					// The step enum's default value is the map-choice step, so the arrows move to
					// the map panel.
					if (MenuPlayers[SelectedPadIndex].getStep() == default(PlayerStruct.step))
					{
						ArrowRect = MapBoxes;
						ArrowRect.X = ArrowRect.X + X + 45;
						ArrowRect.Y = ArrowRect.Y + 10;
						ArrowRect.Width = ArrowRect.Width - 500;
						ArrowRect.Height = ArrowRect.Height - 180;
						ArrowRect.X = ArrowRect.X - (X + 45);
						ArrowRect.Y = ArrowRect.Y - 10;
						ArrowRect.Width = ArrowRect.Width + 500;
						ArrowRect.Height = ArrowRect.Height + 180;
						// Puts the left arrow 40 pixels left of the centred 400-wide map. With
						// MapBoxes X 35 and width 500, it lands at 35 + 250 - 200 - 40 = 45. The
						// right arrow moves 440 further to 485, where the map (85 to 485) ends.
						ArrowRect.X = ArrowRect.X + (ArrowRect.Width / 2) - (ToTrackWidth / 2) - 40;
						ArrowRect.Y = ArrowRect.Y + (ArrowRect.Height / 2) - (40 / 2);
						ArrowRect.Width = 40;
						ArrowRect.Height = 40;

						//left
						Game.MenuMan.FontSpriteBatch.Draw(LeftArrow, ArrowRect, PlayerBoxBackground);
						ArrowRect.X = ArrowRect.X + (ToTrackWidth + 40);
						//right
						Game.MenuMan.FontSpriteBatch.Draw(RightArrow, ArrowRect, PlayerBoxBackground);
					}
					// The number of colour swatches comes from the selected ship's entry in
					// MaxColours.
					int NumJetColors = MaxColours[index];
					Rectangle JetRec = new Rectangle(PlayerBoxes.X + PlayerBoxes.Width / 2, PlayerBoxes.Y + 100 - 10, 20, 20);

					PlayerBoxes.Y += 20;

					if (MenuPlayers[SelectedPadIndex].getStep() == PlayerStruct.step.CHOOSE_COLOUR)
					{
						// Swatches sit on a 26-pixel pitch (20 wide plus a 6 gap), so the row
						// starts half its total pitch left of centre plus 4. Four colours start at
						// centre - 48 and end at centre + 50.
						JetRec.X = JetRec.X - ((NumJetColors * 26) / 2);
						JetRec.X = JetRec.X + 4;
						for (int ci = 0; ci < NumJetColors; ++ci)
						{
							// A 3-pixel inset leaves a frame that shows the selection colour
							// around the ship colour inside.
							Rectangle InnerJetRec = JetRec;
							InnerJetRec.X = InnerJetRec.X + 3;
							InnerJetRec.Y = InnerJetRec.Y + 3;
							InnerJetRec.Width = InnerJetRec.Width - 6;
							InnerJetRec.Height = InnerJetRec.Height - 6;

							if (ci == MenuPlayers[SelectedPadIndex].ColourChoice)
							{
								Game.MenuMan.FontSpriteBatch.Draw(mWhite, JetRec, SelectColourToUse);
							}
							else
							{
								Game.MenuMan.FontSpriteBatch.Draw(mWhite, JetRec, DeSelColour);
							}
							Game.MenuMan.FontSpriteBatch.Draw(mWhite, InnerJetRec, Game.GameMan.PlayerShips[index].Colours[ci]);
							JetRec.X = JetRec.X + 26;
						}
					}
				}


				PlayerBoxes.Y += 78;
			}


			Game.MenuMan.FontSpriteBatch.Draw(BackgroundPictures[2], MapBoxes, backgroundColor);

			Microsoft.Xna.Framework.Graphics.Texture2D toTexture = CurRaceSelection.GetMapTexture();

			// The map height follows the texture's aspect at a fixed 400 width, e.g. 1024x512
			// gives 200. It is then centred in the map box and shifted by LobbyMapOffsetY.
			float AspectRatio = ((float)toTexture.Width / (float)toTexture.Height);
			int ToShowWidth = ToTrackWidth;
			int ToShowHeight = (int)((float)ToShowWidth / AspectRatio);
			drawMap(MapBoxes.X + ((MapBoxes.Width - ToTrackWidth) / 2), (int)LobbyMapOffsetY + MapBoxes.Y + ((MapBoxes.Height - ToShowHeight) / 2), ToTrackWidth, ToShowHeight, PlayerBoxBackground, toTexture);
			Game.MenuMan.FontSpriteBatch.End();
		}

		/// <summary>
		/// Invites are offered only in a networked session that is not system link, has no
		/// countdown running, has a session and is below MaxGamers. At least one signed-in gamer
		/// must also have communication not set to Blocked, so it returns false when nobody is
		/// signed in.
		/// </summary>
		private bool CanIInvite()
		{
			if (Game.GameMan.NetworkGame == false)
			{
				return false;
			}
			if (Game.GameMan.GameNet.IsSystemLink == true)
			{
				return false;
			}
			if (Game.MenuMan.GameStartCountUpCounter > 0)
			{
				return false;
			}
			if (Game.GameMan.GameNet.NetSession == null)
			{
				return false;
			}
			// The session object is locked while the gamer count and privileges are read.
			lock (Game.GameMan.GameNet.NetSession)
			{
				if (Game.GameMan.GameNet.NetSession.AllGamers.Count >= Game.GameMan.GameNet.NetSession.MaxGamers)
				{
					return false;
				}
				foreach (SignedInGamer player in Gamer.SignedInGamers)
				{
					if (player.Privileges.AllowCommunication != GamerPrivilegeSetting.Blocked)
					{
						return true;
					}
				}
			}
			return false;
		}

		#endregion

	}
}
