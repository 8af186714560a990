/*
 * Runs the menu layer each frame and draws it to the screen. Update first ends the intro by
 * starting level loading, then handles the storage-device selector and the settings load, and
 * finally sends input either to the open dialog or to the current screen's update delegate.
 * Selection lives only in the IsSelected flags of the current screen's items, which MoveSelection,
 * ChangeToScreen and GetCurrentSelection read and reset. Dialogs share ScreenToProgressTo and
 * PostDialogUpdateFunction, which ProgressFromDialog uses and then clears. LoadGraphicsContent
 * must run before RenderToFrameBuffer, which scales FinalRenderTarget onto the back buffer while
 * keeping its aspect ratio.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Storage;


namespace GameFramework
{
	public class FrameworkMenuManager
	{
		/// <summary>
		/// While true, Update does nothing but call UpdateIntro, and the first Render call also
		/// clears it.
		/// </summary>
		public Boolean mDisplayingIntro = true;
		public SpriteBatch FontSpriteBatch;

		/// <summary>
		/// mWhite is drawn tinted black across the whole back buffer in RenderToFrameBuffer, which
		/// blacks out the bars around the menu image.
		/// </summary>
		public Texture2D mWhite, mAButtonTex, mXButtonTex, mYButtonTex;
		public RenderTarget2D MenuRenderTarget2;
		/// <summary>
		/// Texture that RenderToFrameBuffer copies to the screen; it starts as MenuRenderTarget2
		/// and SetFinalRenderTarget can replace it.
		/// </summary>
		RenderTarget2D FinalRenderTarget;
		public int mLastMenuController = 0;
		public int SelectedPadIndex = 0;
		public Color HeadColour = new Color(0xc9, 0xfa, 0xbe);
		public Color DeSelColour = new Color(0x83, 0xa0, 0x83);
		public Color TitleColour = new Color(0x00, 0x00, 0x00);

		public float ScrollPos = 0.0f;


		public SpriteFont MenuText;
		public SpriteFont MenuTitleText;

		public MenuScreen ScreenToProgressTo;
		public UpdateMenuFunc PostDialogUpdateFunction;

		public MenuScreen CurrentScreen;

		public enum Dialog
		{
			eInActive,
			eActive,
			/// <summary>
			/// In this state Backspace deletes the last character of mDialogString instead of
			/// closing the dialog.
			/// </summary>
			eActiveWithStringInput,
		}

		public Dialog mDialogActive = Dialog.eInActive;
		public bool mHideDialog = false;

		public string mDialogContinueString = " Continue";
		public List<string> mDialogText = new List<string>();

		private bool mIntroStartedPlaying = false;

		public String mDialogString = "";

		/// <summary>
		/// Returns a copy of OrigString in which every character missing from the font becomes an
		/// underscore, so the font is never asked for a glyph it lacks; for example "Zoë" drawn
		/// with a font without "ë" gives "Zo_". A null OrigString throws in the foreach.
		/// </summary>
		public string GetSafeString(SpriteFont FontToCheck, string OrigString)
		{
			String FixedString = "";
			foreach (Char c in OrigString)
			{
				if (FontToCheck.Characters.Contains(c))
				{
					FixedString += c;
				}
				else
				{
					FixedString += '_';
				}
			}
			return FixedString;
		}

		public virtual void Init()
		{
		}

		public void CreateRenderTargets()
		{
			PresentationParameters pp = GameFrame.graphics.GraphicsDevice.PresentationParameters;
			
			int MenuWidth = (int)GetScaledRenderWidth();
			int MenuHeight = (int)GetScaledRenderHeight();
			
			// Uses the scaled size, which is 1280x720 here, without multisampling: a multisampled
			// target with a depth buffer is never resolved under Mesa's software OpenGL.
			MenuRenderTarget2 = new RenderTarget2D(GameFrame.graphics.GraphicsDevice, MenuWidth, MenuHeight, false, GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferFormat, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.DiscardContents);
			FinalRenderTarget = MenuRenderTarget2;
		}

		public virtual void LoadGraphicsContent()
		{
			CreateRenderTargets();
			
			FontSpriteBatch = new SpriteBatch(GameFrame.graphics.GraphicsDevice);
			
			mWhite = GameFrame.content.Load<Texture2D>("White");
			mAButtonTex = GameFrame.content.Load<Texture2D>("Gfx/Pads/button_a");
			mXButtonTex = GameFrame.content.Load<Texture2D>("Gfx/Pads/button_x");
			mYButtonTex = GameFrame.content.Load<Texture2D>("Gfx/Pads/button_y");
			
			// Both the title and the body text use this one loaded font.
			MenuTitleText = MenuText = GameFrame.content.Load<SpriteFont>("Fonts/Furore");
		}

		public virtual void OnSelectionChange() { }
		
		/// <summary>
		/// Finds and clears the first selected item, steps its index by Dirn, and moves to the
		/// opposite end when the result leaves the list. With 4 items and index 3 selected, Dirn 1
		/// gives 4, which becomes 0. When nothing is selected the scan stops at Count, so Dirn 1
		/// selects the first item and Dirn -1 selects the last.
		/// </summary>
		public void MoveSelection(int Dirn)
		{
			MenuScreen ms = CurrentScreen;
			int Sel = 0;
			foreach (MenuItem mi in ms.Items)
			{
				if (mi.IsSelected == true)
				{
					mi.IsSelected = false;
					break;
				}
				Sel++;
			}
			Sel += Dirn;
			
			if (Sel < 0)
			{
				Sel = ms.Items.Count - 1;
			}
			else if (Sel >= ms.Items.Count)
			{
				Sel = 0;
			}

			// An empty screen leaves Sel out of range, so no item is indexed, but
			// OnSelectionChange still runs.
			if (ms.Items.Count > 0)
			{
				MenuItem mi = ms.Items[Sel];
				mi.IsSelected = true;
			}
			OnSelectionChange();
		}

		public void UpdateIntro()
		{
			// mIntroStartedPlaying never goes back to false, so the load thread is started and
			// LoadThreadUpdate runs only on the first call.
			if (!mIntroStartedPlaying)
			{
				mIntroStartedPlaying = true;

				//start the loading for this level.
				GameFrame.BaseGame().FrameworkGameMan.LoadRenderThread.Start();
				GameFrame.BaseGame().FrameworkGameMan.LoadThreadUpdate();
				mDisplayingIntro = false;
			}
		}

		/// <summary>
		/// Clears every flag on the old screen so it shows no stale selection when it is shown
		/// again, then selects the first item of DestScreen. A null DestScreen throws when its
		/// Items are read.
		/// </summary>
		public void ChangeToScreen(MenuScreen DestScreen)
		{
			MenuScreen ms = CurrentScreen;
			if (ms != null)
			{
				foreach (MenuItem mi in ms.Items)
				{
					mi.IsSelected = false;
				}
			}
			
			if (DestScreen.Items.Count > 0)
			{
				MenuItem mi = DestScreen.Items[0];
				mi.IsSelected = true;
			}
			CurrentScreen = DestScreen;
		}

		/// <summary>
		/// The screen change happens before the delegate runs, so the delegate already sees the new
		/// CurrentScreen. Both fields are cleared at the end so a later dialog cannot reuse them.
		/// </summary>
		public void ProgressFromDialog()
		{
			if (ScreenToProgressTo != null)
			{
				if (ScreenToProgressTo != GameFrame.BaseGame().FrameworkMenuMan.CurrentScreen)
				{
					ChangeToScreen(ScreenToProgressTo);
				}
			}

			if (PostDialogUpdateFunction != null)
			{
				PostDialogUpdateFunction(SelectedPadIndex);
			}

			ScreenToProgressTo = null;
			PostDialogUpdateFunction = null;
		}

		/// <summary>
		/// Returns the index of the first selected item, or 0 when no item is selected or the list
		/// is empty.
		/// </summary>
		public int GetCurrentSelection()
		{
			int CurrSel = 0;
			MenuScreen ms = CurrentScreen;
			foreach (MenuItem mi in ms.Items)
			{
				if (mi.IsSelected == true)
				{
					return CurrSel;

				}
				CurrSel++;
			}
			return 0;
		}

		/// <summary>
		/// Sets up a one-line dialog. Clearing ScreenToProgressTo means confirming it does not
		/// change screen, but any PostDialogUpdateFunction already set is kept.
		/// </summary>
		public void PopInfoDialog(string Message)
		{
			ScreenToProgressTo = null;
			mHideDialog = false;
			mDialogActive = Dialog.eActive;
			mDialogContinueString = " Continue";
			mDialogText.Clear();
			mDialogText.Add(Message);
		}

		void UpdateString()
		{
		}


		/// <summary>
		/// Each key or button acts only on the frame it goes down, when it is pressed now and was
		/// not pressed last frame, so holding it does not repeat. A or Enter confirms. B, Escape
		/// and, outside string input, Backspace cancel and drop the post-dialog delegate.
		/// </summary>
		public virtual void UpdateDialog()
		{
			// Every connected pad is polled, so any controller can answer, yet ProgressFromDialog
			// is still passed SelectedPadIndex rather than Ind.
			for (Int32 Ind = 0; Ind < GameFrame.CurrentPadState.Length; Ind++)
			{
				if (GameFrame.CurrentPadState[Ind].Buttons.A == ButtonState.Pressed)
				{
					if (GameFrame.LastPadState[Ind].Buttons.A != ButtonState.Pressed)
					{
						// The state is cleared before ProgressFromDialog, so a dialog that the
						// delegate opens stays open.
						mDialogActive = Dialog.eInActive;
						ProgressFromDialog();
					}
				}

				if (GameFrame.CurrentPadState[Ind].Buttons.B == ButtonState.Pressed)
				{
					if (GameFrame.LastPadState[Ind].Buttons.B != ButtonState.Pressed)
					{
						mDialogActive = Dialog.eInActive;
						PostDialogUpdateFunction = null;
					}
				}
			}
			if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Enter) && !GameFrame.LastKeyboardState.IsKeyDown(Keys.Enter))
			{
				mDialogActive = Dialog.eInActive;
				ProgressFromDialog();
			}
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
				}
			}
			
			if (GameFrame.CurrentKeyboardState.IsKeyDown(Keys.Escape) && !GameFrame.LastKeyboardState.IsKeyDown(Keys.Escape))
			{
				mDialogActive = Dialog.eInActive;
				PostDialogUpdateFunction = null;
			}

			if (mDialogActive == Dialog.eActiveWithStringInput)
			{
				UpdateString();
			}
		}

		public virtual void SetAudioLevels() { }

		/// <summary>
		/// When a dialog is open it takes all input, and the screen's update delegate does not run
		/// that frame.
		/// </summary>
		public virtual void Update()
		{
			if (mDisplayingIntro)
			{
				UpdateIntro();
				return;
			}

			
			// The state is set to chosen before the selector opens, so it is not opened again on
			// the next frame. If BeginShowSelector throws, the state goes back to not chosen and
			// the selector is tried again on a later frame.
			if (GameFrame.SaveDeviceChosen == GameFrame.SaveDeviceStates.eSaveDeviceNotChosen && !Guide.IsVisible)
			{
				GameFrame.SaveDeviceChosen = GameFrame.SaveDeviceStates.eSaveDeviceChosen;
				GameFrame.SaveDevice = null;
				try
				{
					GameFrame.SaveResult = StorageDevice.BeginShowSelector(null, null);
				}
				catch (Exception)
				{
					GameFrame.SaveDeviceChosen = GameFrame.SaveDeviceStates.eSaveDeviceNotChosen;
				}

			}
			else if ((GameFrame.SaveDeviceChosen == GameFrame.SaveDeviceStates.eSaveDeviceChosen) && (GameFrame.SaveResult.IsCompleted) && (GameFrame.SaveDevice == null))
			{
				// Get the result of the call, which is the chosen storage device
				// or null if the dialog was cancelled.
				GameFrame.SaveDevice = StorageDevice.EndShowSelector(GameFrame.SaveResult);
				// After a cancel the state becomes eSaveDeviceChosenNull, which neither branch
				// handles, so the selector is not shown again and no settings are loaded.
				if (GameFrame.SaveDevice != null)
				{
					if (GameFrame.SaveDevice.IsConnected)
					{
						Settings.Load("UserSettings.xml",ref GameFrame.GameSettings);
					}
				}
				else
				{
					GameFrame.SaveDeviceChosen = GameFrame.SaveDeviceStates.eSaveDeviceChosenNull;
				}
				
				// Runs whether or not settings were loaded, so audio uses either the loaded values
				// or the defaults.
				SetAudioLevels();
			}
			
			if (mDialogActive != Dialog.eInActive)
			{
				UpdateDialog();
			}
			else
			{
				if (CurrentScreen != null)
				{
					CurrentScreen.mUpdateFunc(SelectedPadIndex);
				}
			}
		}

		/// <summary>
		/// Both sizes are 1280x720, so both scale factors are 1.
		/// </summary>
		public float GetRenderScaleFactorX()
		{
			return GetScaledRenderWidth() / GetRenderWidth();
		}

		public float GetRenderScaleFactorY()
		{
			return GetScaledRenderHeight() / GetRenderHeight();
		}

		public float GetScaledRenderWidth()
		{
			return 1280f;
		}

		public float GetScaledRenderHeight()
		{
			return 720f;
		}

		public float GetRenderWidth()
		{
			return 1280f;
		}

		public float GetRenderHeight()
		{
			return 720f;
		}


		public void RenderIntro(GameTime gameTime)
		{
			if (!mIntroStartedPlaying) return;

			mDisplayingIntro = false;
		}

		public virtual void RenderDialog()
		{
			if (mHideDialog) return;
			return;
		}

		public void Render(GameTime gameTime)
		{
			if (mDisplayingIntro)
			{
				mDisplayingIntro = false;
			}

			if (CurrentScreen == null) return;
			if (CurrentScreen.IsHidden) return;

			CurrentScreen.mCommonRenderFunc();

			if (mDialogActive != Dialog.eInActive)
			{
				RenderDialog();
			}
		}

		/// <summary>
		/// For a back buffer narrower than the render area, returns how many render pixels are
		/// cropped from each side. For 1024x768: 1.333 &lt; 1.778, scale 720/768 = 0.9375, 1024 ×
		/// 0.9375 = 960, and (1280 − 960) / 2 = 160. Otherwise it returns 0.
		/// </summary>
		public int XMarginLost()
		{
			float BackBufferRatio;
			BackBufferRatio = (float)GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth / (float)GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
			float RenderBufferRatio = GameFrame.BaseGame().FrameworkMenuMan.GetRenderWidth() / GameFrame.BaseGame().FrameworkMenuMan.GetRenderHeight();

			if (BackBufferRatio < RenderBufferRatio)
			{
				float ScaleFactor = GetRenderHeight() / GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
				return (int)(GetRenderWidth() - (GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth * ScaleFactor)) / 2;
			}
			return 0;
			
		}
		public virtual void PostFrameBufferRender()
		{
		}

		public void SetFinalRenderTarget(RenderTarget2D FRT)
		{
			FinalRenderTarget = FRT;
		}

		/// <summary>
		/// For a wider back buffer, the image fills the full height and is centred between black
		/// bars. For 1920x800: scale 800/720 ≈ 1.111, width ≈ 1422, so X = 248. For a narrower one,
		/// the whole buffer is filled from a cropped source; for 1024x768 the source is X 160,
		/// 960x720. When the ratios are equal, the image is stretched to fit.
		/// </summary>
		public void RenderToFrameBuffer()
		{
			Boolean DoingSourceRect = false;
			Rectangle SourceRect = new Rectangle();
			Rectangle DestRect = new Rectangle();

			DestRect.X = 0;
			DestRect.Y = 0;
			DestRect.Width = GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth;
			DestRect.Height = GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;

			float BackBufferRatio;
			BackBufferRatio = (float)GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth / (float)GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
			float RenderBufferRatio = GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() / GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight();

			if (BackBufferRatio > RenderBufferRatio)
			{
				float ScaleFactor = GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight / GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderHeight();
				float ScaledWidth = GameFrame.BaseGame().FrameworkMenuMan.GetScaledRenderWidth() * ScaleFactor;
				float XRemains = GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth - ScaledWidth;
				
				DestRect.X = (int)(XRemains * 0.5f);
				DestRect.Width = (int)ScaledWidth;
			}
			else if (BackBufferRatio < RenderBufferRatio)
			{
				float ScaleFactor = GetScaledRenderHeight() / GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
				DoingSourceRect = true;
				SourceRect.X = (int)(GetScaledRenderWidth() - (GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth * ScaleFactor))/2;
				SourceRect.Y = 0;
				SourceRect.Width = (int)(GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth * ScaleFactor);
				SourceRect.Height = (int)(GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight * ScaleFactor);
			}
		
			// No screen means nothing is drawn, and the back buffer keeps its contents.
			if (CurrentScreen != null)
			{
				// SpriteBatch draws nothing until End by default, so switching to the back buffer
				// after Begin still applies to these draws.
				FontSpriteBatch.Begin();
				GameFrame.graphics.GraphicsDevice.SetRenderTarget(null);
				Rectangle BlackRect = new Rectangle();
				BlackRect.X = 0;
				BlackRect.Y = 0;
				BlackRect.Width = GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferWidth;
				BlackRect.Height = GameFrame.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
				FontSpriteBatch.Draw(mWhite, BlackRect, Color.Black);

				if (DoingSourceRect)
				{
					FontSpriteBatch.Draw(FinalRenderTarget, DestRect, SourceRect, Color.White);
				}
				else
				{
					FontSpriteBatch.Draw(FinalRenderTarget, DestRect, Color.White);
				}

				FontSpriteBatch.End();
			}

		}
	}
}
