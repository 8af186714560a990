/*
 * Per-screen update, render and action handlers for the front-end and in-game menus. They
 * interpolate and draw the menu arms, open and close the green-screen backdrops, wait on a
 * background loading thread, and run the pause menu. They also draw and scroll the post-race
 * results, show custom option values and poll an asynchronous server join.
 * MenuScreenTransitionFrac and SmallMenuScreenTransitionFrac are shared state: the render methods
 * draw full content only once a fraction reaches 1, and ShouldAcceptInput gates input on both.
 * Most action handlers play a sound cue from GameManager.GameSoundBank first, then either fade or
 * change screen, or change game state through Game.GameMan.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.DebugViews;
using Microsoft.Xna.Framework.Input;
using GameFramework;
using System.Threading;
using Microsoft.Xna.Framework.Audio;

namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        /// <summary>
        /// Moves the small arms in two halves of TransitionFrac. Below 0.5, X stays at the
        /// withdrawn X while Y and Z slide toward the deployed values. From 0.5 up to 1, the arms
        /// take the deployed Y and Z and X slides from withdrawn to deployed. At 1 or above neither
        /// branch runs, so the vectors keep whatever the caller passed in.
        /// </summary>
        private void UpdateSmallArms(   ref float TransitionFrac, 
                                        ref Vector3 LeftArmPos, ref Vector3 RightArmPos)
        {
            // Phase one stretches the first half of the transition to a 0..1 fraction for the Y/Z
            // slide.
            if (TransitionFrac < 0.5f)
            {
                //move withdrawn arms over to left
                LeftArmPos.X = FE_LeftSmallArmWithdrawnPos.X;
                RightArmPos.X = FE_RightSmallArmWithdrawnPos.X;

                //slide up towards deployed positions
                float TempFrac = TransitionFrac / 0.5f;
                // Example: TransitionFrac 0.25 gives TempFrac 0.5, so each arm's Y and Z sit
                // halfway between withdrawn and deployed.
                LeftArmPos.Y = FE_LeftSmallArmWithdrawnPos.Y +
                                (TempFrac) * (FE_LeftSmallArmDeployedPos.Y - FE_LeftSmallArmWithdrawnPos.Y);
                RightArmPos.Y = FE_RightSmallArmWithdrawnPos.Y +
                                (TempFrac) * (FE_RightSmallArmDeployedPos.Y - FE_RightSmallArmWithdrawnPos.Y);
                LeftArmPos.Z = FE_LeftSmallArmWithdrawnPos.Z +
                                (TempFrac) * (FE_LeftSmallArmDeployedPos.Z - FE_LeftSmallArmWithdrawnPos.Z);
                RightArmPos.Z = FE_RightSmallArmWithdrawnPos.Z +
                                (TempFrac) * (FE_RightSmallArmDeployedPos.Z - FE_RightSmallArmWithdrawnPos.Z);
            }
            else if (TransitionFrac < 1.0f)
            {
                //in transition phase 2.
                //snap arms to deployed positions.
                LeftArmPos = FE_LeftSmallArmDeployedPos;
                // The whole deployed vector is copied first so that Y and Z are final, then only X
                // is overwritten below.
                RightArmPos = FE_RightSmallArmDeployedPos;

                //slide left
                float TempFrac = (TransitionFrac - 0.5f) / 0.5f;
                // Example: TransitionFrac 0.75 gives TempFrac (0.75 - 0.5) / 0.5 = 0.5, putting X
                // halfway from withdrawn to deployed.
                LeftArmPos.X = FE_LeftSmallArmWithdrawnPos.X +
                                (TempFrac) * (FE_LeftSmallArmDeployedPos.X - FE_LeftSmallArmWithdrawnPos.X);
                RightArmPos.X = FE_RightSmallArmWithdrawnPos.X +
                                (TempFrac) * (FE_RightSmallArmDeployedPos.X - FE_RightSmallArmWithdrawnPos.X);
            }
        }

        /// <summary>
        /// Places each large arm model with a translation-only matrix, so the models draw with no
        /// rotation or scale. The same matrix variable is reused for the right arm after the left
        /// is rendered.
        /// </summary>
        private void DrawArms(  Vector3 LeftArmPos, Vector3 RightArmPos,
                                Effect Eff)
        {
            Matrix ArmMat = Matrix.CreateTranslation(LeftArmPos);
            GameFrame.GameRenderer.RenderModel(ref ArmMat, MenuArmLeftLarge, Eff);
            ArmMat = Matrix.CreateTranslation(RightArmPos);
            GameFrame.GameRenderer.RenderModel(ref ArmMat, MenuArmRightLarge, Eff);
        }

        /// <summary>
        /// Same as DrawArms but with the small arm models; positions normally come from
        /// UpdateSmallArms.
        /// </summary>
        private void DrawSmallArms( Vector3 LeftArmPos, Vector3 RightArmPos,
                                    Effect Eff)
        {
            Matrix ArmMat = Matrix.CreateTranslation(LeftArmPos);
            GameFrame.GameRenderer.RenderModel(ref ArmMat, MenuArmLeftSmall, Eff);
            ArmMat = Matrix.CreateTranslation(RightArmPos);
            GameFrame.GameRenderer.RenderModel(ref ArmMat, MenuArmRightSmall, Eff);
        }

        /// <summary>
        /// Draws the small green-screen texture over the whole small render target once
        /// SmallMenuScreenTransitionFrac is at least 1. Below that it draws a full-width horizontal
        /// band centred vertically, whose height shrinks with the fraction.
        /// </summary>
        private void DrawSmallGreenScreen()
        {
            Rectangle ScreenRect;
            if (SmallMenuScreenTransitionFrac >= 1.0f)
            {
                FontSpriteBatch.Begin();
                ScreenRect = new Rectangle(0, 0, SmallScreenRenderTarget.Width, SmallScreenRenderTarget.Height);
                FontSpriteBatch.Draw(SmallGreenScreenTex, ScreenRect, Color.White);
                FontSpriteBatch.End();
            }
            else
            {
                //closing down at the moment
                float Frac = SmallMenuScreenTransitionFrac;
                // Abs makes a negative fraction give the same band as its positive magnitude.
                Frac = Math.Abs(Frac);
                // Raising to the 10th power makes the band collapse quickly as the fraction leaves
                // 1. Example: 0.9 gives about 0.349, so on a 720-high target the band is 251
                // pixels tall starting at Y 234 (360 - 125.5, truncated).
                Frac = (float)Math.Pow(Frac, 10);

                FontSpriteBatch.Begin();
                // Y is half the height minus half the band height, which keeps the band centred
                // while it shrinks.
                ScreenRect = new Rectangle(0, (int)(SmallScreenRenderTarget.Height * 0.5f - Frac * SmallScreenRenderTarget.Height * 0.5f),
                    SmallScreenRenderTarget.Width, (int)(Frac * SmallScreenRenderTarget.Height));

                FontSpriteBatch.Draw(SmallGreenScreenTex, ScreenRect, Color.White);
                FontSpriteBatch.End();
            }

        }

        /// <summary>
        /// Main-screen counterpart of DrawSmallGreenScreen, driven by MenuScreenTransitionFrac,
        /// GreenScreenTex and ScreenRenderTarget, with the same centred shrinking band below 1.
        /// </summary>
        private void DrawGreenScreen()
        {
            Rectangle ScreenRect;
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                FontSpriteBatch.Begin();
                ScreenRect = new Rectangle(0, 0, ScreenRenderTarget.Width, ScreenRenderTarget.Height);
                FontSpriteBatch.Draw(GreenScreenTex, ScreenRect, Color.White);
                FontSpriteBatch.End();
            }
            else
            {
                //closing down at the moment
                float Frac = MenuScreenTransitionFrac;
                // LoadingScreenUpdate sets this fraction to -0.01, and Abs maps that to 0.01,
                // giving a band of almost zero height.
                Frac = Math.Abs(Frac);
                Frac = (float)Math.Pow(Frac, 10);

                FontSpriteBatch.Begin();
                ScreenRect = new Rectangle(0, (int)(ScreenRenderTarget.Height * 0.5f - Frac * ScreenRenderTarget.Height * 0.5f),
                    ScreenRenderTarget.Width, (int)(Frac * ScreenRenderTarget.Height));

                FontSpriteBatch.Draw(GreenScreenTex, ScreenRect, Color.White);

                FontSpriteBatch.End();
            }

        }

        private void MainMenuRender()
        {
        }

        /// <summary>
        /// Returns the index of the first item on the current screen with IsSelected set, or -1
        /// when none is selected or the list is empty.
        /// </summary>
        private int CurMenuSel()
        {
            for (int i = 0; i < CurrentScreen.Items.Count; i++)
                if (CurrentScreen.Items[i].IsSelected)
                    return i;

            return -1;
        }

        #region private loading scren stuff
        /// <summary>
        /// Runs each frame on the loading screen. It holds the load fade fully on, starts the
        /// second loading thread on the first frame, and sleeps briefly while that thread works.
        /// Once SecondLoadingCompleted is reported, it queues the in-game menu as the next screen.
        /// </summary>
        private void LoadingScreenUpdate(int PI)
        {
            Game.GameMan.LoadScreenFadeLevel = 1.0f;
            
            if (!Game.GameMan.SecondLoadingCompleted)
            {
                if (!Game.GameMan.SecondLoadingStarted)
                {
                    // The started flag is set before Start so later frames skip this block;
                    // starting the same Thread object a second time throws.
                    Game.GameMan.SecondLoadingStarted = true;
                    Game.GameMan.SecondLoadingThread.Start();
                }
                // A 10 ms sleep per frame while waiting yields time to the loading thread.
                Thread.Sleep(10);
            }
            else
            {
                ScreenToProgressTo = InGameMenu;
                // A fraction just below zero is under the 1.0 threshold the render methods check,
                // so full menu content stops drawing as the change to InGameMenu begins.
                MenuScreenTransitionFrac = -0.01f;
            }

            // commonUpdate runs in both branches, including the frame that queues the next screen.
            commonUpdate();
        }

        /// <summary>
        /// Draws the animated green-screen loading frame and, once per request, creates each
        /// player's render target.
        /// </summary>
        private void LoadingScreenRender()
        {
            // The render pass also sleeps 10 ms, in addition to the sleep in LoadingScreenUpdate.
            Thread.Sleep(10);

            FontSpriteBatch.Begin();

            // LoadFrame advances two units per second of elapsed game time and is truncated to an
            // int frame number. Example: 1.5 seconds of loading gives frame 3.
            LoadFrame += Game.GameMan.ElapsedGameTime() * 2;
            Game.GameMan.Hud.DrawGreenScreen2((int)LoadFrame, 1.0f);

            FontSpriteBatch.End();

            if (Game.GameMan.NeedPlayerNameRender)
            {
                foreach (Player p in Game.GameMan.Players)
                {
                    p.CreateRenderTarget();
                }

                // The flag is cleared after every player has created its render target, so the
                // targets are built only once per request.
                Game.GameMan.NeedPlayerNameRender = false;
            }
        }
        #endregion

        #region private in game menu stuff
        /// <summary>
        /// Does nothing while the in-game menu is hidden. Otherwise both the selected pad and the
        /// second split-screen controller drive navigation, and Back from either pad resumes play.
        /// </summary>
        private void InGameMenuUpdate(int PI)
        {
            if (InGameMenu.IsHidden)
                return;

            CurrentScreen.DefaultUpdate(SelectedPadIndex);
            // The second update lets the split-screen partner move the selection on the same menu.
            CurrentScreen.DefaultUpdate(SplitScreen_SecondControllerIndex);

            if (Input.BackPressed(SelectedPadIndex))
            {
                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                MenuSoundCue.Play();

                ResumeGame(SelectedPadIndex);
                return;
            }
            else if (Input.BackPressed(SplitScreen_SecondControllerIndex))
            {
                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                MenuSoundCue.Play();

                // Both Back branches pass SelectedPadIndex, so which pad pressed Back does not
                // change the call.
                ResumeGame(SelectedPadIndex);
                // Returning here skips commonUpdate on the frame the menu is dismissed.
                return;
            }
            
            commonUpdate();
        }

        /// <summary>
        /// Draws the green backdrop and default menu items. On the options screen it adds the
        /// option values at a fixed 800,120; otherwise it centres the controls picture.
        /// </summary>
        private void InGameOptionsRender()
        {
            FontSpriteBatch.Begin();
            Game.GameMan.Hud.DrawGreenScreen();
            FontSpriteBatch.End();

            CurrentScreen.DefaultRender();

            if (CurrentScreen == InGameOptionsScreen)
            {
                OptionsRender(800f, 120f);
            }
            else
            {
                FontSpriteBatch.Begin();

                Rectangle Rect = new Rectangle();

                // Centring: half the render width minus half the texture width. Example: width
                // 1280 with an 800-wide texture gives X 240.
                Rect.X = (int)(GetRenderWidth() * 0.5f - ControlTex.Width * 0.5f);
                Rect.Y = (int)(GetRenderHeight() * 0.5f - ControlTex.Height * 0.5f);
                Rect.Width = ControlTex.Width;
                Rect.Height = ControlTex.Height;

                // ControlsRender draws only when MenuScreenTransitionFrac is at least 1, so the
                // picture is absent during transitions.
                ControlsRender(ref Rect);
                FontSpriteBatch.End();
            }


        }

        /// <summary>
        /// Draws the pause menu as a centred column starting from g_InGameMenuPos's Y. Selected
        /// items use full scale and GreenScreenTextCol; the rest use 0.8 scale and the dark colour.
        /// Each row advances by the font line spacing times its own scale, and items with Render
        /// off are skipped without taking space.
        /// </summary>
        private void InGameMenuRender()
        {
            FontSpriteBatch.Begin();

            Game.GameMan.Hud.DrawGreenScreen();

            Vector2 Anch = g_InGameMenuPos;
            // Only X is replaced with the horizontal centre of the render area; Y keeps the
            // configured menu position.
            Anch.X = GameFrame.BaseGame().FrameworkMenuMan.GetRenderWidth() / 2;
            for (int i = 0; i < CurrentScreen.Items.Count; i++)
            {
                MenuItem It = CurrentScreen.Items[i];

                if (!It.Render)
                    continue;

                Vector2 ItemDim = GameFrame.BaseGame().FrameworkMenuMan.MenuText.MeasureString(It.Description);
                Vector2 ItemLoc = Anch;

                if (It.IsSelected)
                {
                    // The item is shifted left by half its measured width at its drawn scale, so
                    // its centre lands on the anchor.
                    ItemLoc.X -= ItemDim.X * 0.5f;
                    GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.DrawString(GameFrame.BaseGame().FrameworkMenuMan.MenuText, It.Description.ToLower(), ItemLoc,
                        Game.GameMan.Hud.GreenScreenTextCol, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);

                    Anch.Y += GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing * 1.0f;
                }
                else
                {
                    // Example: an unselected item measuring 200 pixels is drawn 160 wide, so it
                    // shifts left by 80.
                    ItemLoc.X -= ItemDim.X * 0.5f * 0.8f;
                    GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.DrawString(GameFrame.BaseGame().FrameworkMenuMan.MenuText, It.Description.ToLower(), ItemLoc,
                        Game.GameMan.Hud.GreenScreenDarkTextCol, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);

                    Anch.Y += GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing * 0.8f;
                }

            }

            FontSpriteBatch.End();
        }
        #endregion

        #region private safe zone stuff
        /// <summary>
        /// Draws the safe-zone screen's items, then the safe-zone overlay from the game manager.
        /// </summary>
        private void SafeZoneRender()
        {
            CurrentScreen.DefaultRender();
            Game.GameMan.RenderSafeZ();
        }
        #endregion

        #region Private dialog stuff
        public override void RenderDialog()
        {
            
        }
        #endregion


        #region private post game stuff
        /// <summary>
        /// Handles the results screen. Up/Down scroll a 10-row window at any time. Select and Y are
        /// ignored until NoScreenChangeForTime has counted down to zero.
        /// </summary>
        private void PostGameUpdate(int PI)
        {
            if (Input.UpDeBounce(SelectedPadIndex))
            {
                if (ResultsStartIndex > 0)
                    ResultsStartIndex--;
            }
            else if (Input.DownDeBounce(SelectedPadIndex))
            {
                // The start index may rise only while it is below Count - 10. Example: 14 players
                // allow starts 0 to 4, the last showing rows 4 to 13. With 10 or fewer players it
                // never moves.
                if (ResultsStartIndex < (Game.GameMan.PlayerListForPositions.Count - 10))
                    ResultsStartIndex++;
            }
            
            //handle no inputs for a little bit at the end
            if (NoScreenChangeForTime <= 0.0f)
            {
                if (Input.SelectPressed(SelectedPadIndex))
                {
                    // A networked server, or an offline game, arms DeathPauseTimer itself. A
                    // networked client instead sends a return-to-lobby request to the server.
                    if (Game.GameMan.NetworkGame)
                    {
                        if (Game.GameMan.GameNet.IAmServer)
                        {
                            //only server can return to lobby
                            if (Game.GameMan.DeathPauseTimer < 0.0f)
                                Game.GameMan.DeathPauseTimer = 0.01f;                                        
                        }
                        else
                        {
                            //client, tell server we want to return to lobby
                            Game.GameMan.GameNet.SendClientReturnToLobbyRequest();
                        }
                    }
                    else
                    {
                        // The timer is armed only while negative, so repeated Select presses do
                        // not restart a countdown already running.
                        if (Game.GameMan.DeathPauseTimer < 0.0f)
                            Game.GameMan.DeathPauseTimer = 0.01f;
                    }
                }

                if (Input.YPressed(SelectedPadIndex))
                {
                    // The screen is switched to InGameMenu before RestartRace, which then hides
                    // that menu and unpauses.
                    base.ChangeToScreen(InGameMenu);
                    RestartRace(SelectedPadIndex);
                }
            }
            else
            {
                // Countdown of the input lockout. Presses are first checked on the frame after it
                // reaches zero or below.
                NoScreenChangeForTime -= Game.GameMan.ElapsedGameTime();
            }
        }

        public override void PostFrameBufferRender()
        {
            
        }

        /// <summary>
        /// Draws the results table: column headers, one row per player in finishing order, and the
        /// Continue/Restart button hints. With more than 10 players only the ten rows from
        /// ResultsStartIndex are drawn. Rows for players with a pad index use HeadColour and all
        /// others DeSelColour.
        /// </summary>
        private void PostGameRender()
        {
            CurrentScreen.DefaultRender();

            FontSpriteBatch.Begin();
            Game.GameMan.Hud.DrawGreenScreen();

            //draw headers
            Vector2 Anch = PostRaceAnchor;
            // Column offsets are cumulative: each header is placed relative to the previous one,
            // and the rows below use the same offsets.
            Anch.X += PR_NameOffsetX;
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "NAME", Anch,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
            Anch.X += PR_TimeOffsetX;
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "TIME", Anch,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
            Anch.X += PR_DiffOffsetX;
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "DIFF", Anch,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
            Anch.X += PR_CraftOffsetX;
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "SHIP", Anch,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);

            Anch = PostRaceAnchor;
            Anch.Y += Game.MenuMan.MenuText.LineSpacing ;

            // The leader's time is read before the loop, so difference columns stay correct when
            // the window is scrolled and row 0 is not drawn.
            Player P = Game.GameMan.PlayerListForPositions[0];

            // A race uses the LapTimes entry at NumLaps - 1, while a sprint uses entry 0; the same
            // choice is made again for each row.
            float MinTime = (float)P.LapTimes[Game.GameMan.CurLevelInfo.NumLaps - 1].TotalMilliseconds;
            if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                MinTime = (float)P.LapTimes[0].TotalMilliseconds;

            int startindex = 0;
            int endcount = Game.GameMan.PlayerListForPositions.Count;
            if (endcount > 10)
            {
                startindex = ResultsStartIndex;
                endcount = ResultsStartIndex + 10;
            }

            for (int i = startindex; i < endcount; i++)
            {
                P = Game.GameMan.PlayerListForPositions[i];

                Color c = Game.MenuMan.DeSelColour;
                if (P.PadIndex >= 0)
                    c = Game.MenuMan.HeadColour;
                                
                Anch.X = PostRaceAnchor.X;
                // The position label is indexed by absolute position i, not by the row's place in
                // the visible window.
                FontSpriteBatch.DrawString(Game.MenuMan.MenuText, Game.MenuMan.PosString[i], Anch,
                        c, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
                
                Anch.X += PR_NameOffsetX;
                FontSpriteBatch.DrawString(Game.MenuMan.MenuText, P.Name, Anch,
                        c, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
                
                // Burnt-out players show DNF. Players in neither BurntOut nor PostGame get a
                // position and name only, with no time, difference or ship.
                if (P.PlayerRaceState == GameManager.eGameState.BurntOut)
                {
                    Anch.X += PR_TimeOffsetX;
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "DNF", Anch,
                        c, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
                }
                else if (P.PlayerRaceState == GameManager.eGameState.PostGame)
                {
                    Anch.X += PR_TimeOffsetX;


                    float LapTime = (float)P.LapTimes[Game.GameMan.CurLevelInfo.NumLaps - 1].TotalMilliseconds;
                    if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                        LapTime  = (float)P.LapTimes[0].TotalMilliseconds;
                    
                    // Formats milliseconds as m:ss.cc, truncating at each step. Example: 83456 ms
                    // gives 1 minute, 83 - 60 = 23 seconds and (83456 - 83000) / 10 = 45
                    // hundredths, so "1:23.45".
                    int Minutes = (int)((LapTime) / (60 * 1000));
                    int Seconds = (int)((LapTime) / (1000)) - Minutes * 60;
                    int MS = (int)((LapTime) - (Minutes * 60 * 1000) - (Seconds * 1000)) / 10;

                    string TimeText = Minutes.ToString() + ":" + Seconds.ToString().PadLeft(2, '0') + ".";
                    TimeText += MS.ToString().PadLeft(2, '0');

                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, TimeText, Anch,
                        c, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);

                    //difference in time
                    Anch.X += PR_DiffOffsetX;
                    if (i > 0)
                    {
                        // Example: 85210 ms against a leader's 83456 ms leaves 1754 ms, which has
                        // no minutes and so prints "+1.75".
                        LapTime = (LapTime - MinTime);
                        Minutes = (int)((LapTime) / (60 * 1000));
                        Seconds = (int)((LapTime) / (1000)) - Minutes * 60;
                        MS = (int)((LapTime) - (Minutes * 60 * 1000) - (Seconds * 1000)) / 10;
                        if (Minutes > 0)
                            TimeText = "+" + Minutes.ToString() + ":" + Seconds.ToString().PadLeft(2, '0') + ".";
                        else
                        {
                            TimeText = "+" + Seconds.ToString() + ".";
                        }
                        TimeText += MS.ToString().PadLeft(2, '0');

                        FontSpriteBatch.DrawString(Game.MenuMan.MenuText, TimeText, Anch,
                            c, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
                    }
                    else
                    {
                        // For the leader row the minimum is refreshed from its own time, and no
                        // difference is drawn.
                        MinTime = LapTime;
                    }

                    Anch.X += PR_CraftOffsetX;
                    // The thumbnail is scaled to PR_CraftHeight keeping its aspect. Example: a
                    // 256x128 picture at height 40 is drawn 80 wide.
                    int Width = (int)(Game.MenuMan.PictureShip[P.ShipIndex].Width * PR_CraftHeight /
                        Game.MenuMan.PictureShip[P.ShipIndex].Height);
                    Rectangle ThumbRect = new Rectangle((int)(Anch.X), (int)(Anch.Y), Width, (int)PR_CraftHeight);
                    Game.MenuMan.FontSpriteBatch.Draw(Game.MenuMan.PictureShip[P.ShipIndex], ThumbRect, Color.White);
                }


                Anch.Y += Game.MenuMan.MenuText.LineSpacing;
            }

            //draw info at bottom
            Anch = ButtonDialogLoc;
            // The A button hint labelled Continue matches the Select handling in PostGameUpdate,
            // and the Y button hint labelled Restart matches the Y handling there.
            Rectangle R = new Rectangle((int)(Anch.X), (int)(Anch.Y), ButtonSize, ButtonSize);
            Game.MenuMan.FontSpriteBatch.Draw(mAButtonTex, R, Color.White);
            Anch.X += ButtonOffsetX;
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Continue", Anch,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);

            Anch.X = ButtonDialogX2;
            R = new Rectangle((int)(Anch.X), (int)(Anch.Y), ButtonSize, ButtonSize);
            Game.MenuMan.FontSpriteBatch.Draw(mYButtonTex, R, Color.White);
            Anch.X += ButtonOffsetX;
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Restart", Anch,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);

            FontSpriteBatch.End();

            Game.GameMan.RenderSafeZ();

        }
        #endregion



        #region private menu handlers
        //in game menu
        private void ResumeGame(int PI)
        {
            // Plays the select cue, saves settings, hides the in-game menu, unpauses and restarts
            // the race timer. It also raises DontFireOnNextAPress, which RestartRace sets as well.
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            GameFrame.GameSettings.Save();

            Game.MenuMan.InGameMenu.IsHidden = true;
            Game.GameMan.Paused = false;
            Game.GameMan.DontFireOnNextAPress = true;
            Game.GameMan.RaceTimer.Start();
        }

        private void RestartRace(int PI)
        {
            // A network server broadcasts the restart and restarts locally. A client only asks the
            // server and does not restart itself here. Offline games restart directly. In every
            // case the menu is hidden and play unpaused.
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            if (Game.GameMan.NetworkGame)
            {
                if (Game.GameMan.GameNet.IAmServer)
                {
                    //tell everyone to restart
                    Game.GameMan.GameNet.SendRestartGame();
                    Game.GameMan.RestartRace();
                }
                else
                {
                    //restarting as client here, request restart from server
                    Game.GameMan.GameNet.SendClientRestartGame();
                }
            }
            else
                Game.GameMan.RestartRace();

            Game.MenuMan.InGameMenu.IsHidden = true;
            Game.GameMan.Paused = false;
            Game.GameMan.DontFireOnNextAPress = true;
        }

        

        private void QuitSelected(int PI)
        {
            // Saves settings and sets DeathPauseTimer to 0.1 unconditionally, unlike the post-game
            // path, which arms it only when negative; the game is unpaused as well.
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            GameFrame.GameSettings.Save();

            Game.GameMan.DeathPauseTimer = 0.1f;
            Game.GameMan.Paused = false;
        }

        private void ShowCredits()
        {
            // The credit scroll position is reset so the credits start from the top on every
            // visit.
            Game.MenuMan.CreditScreenScrollPos = 0f;
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            FadeToScreen(CreditScreen);
        }

        //main menu
        private void ShowMulti()
        {
            // Fades to the multiplayer selection screen and removes players from slots 0 to 4.
            // Then only the controller that last used the menu is joined, starting at the
            // level-choice step.
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            FadeToScreen(MPSelectionScreen);
            // The loop clears five slots by index, whether or not each slot was joined.
            for (int i = 0; i < 5; i++)
                Game.GameMan.LeaveGame(i);

            MenuPlayers[mLastMenuController].actualStep = PlayerStruct.step.CHOOSE_LEVEL;
            Game.GameMan.JoinGame(mLastMenuController);
        }

        private void ShowNetwork()
        {
            // Same reset-and-join sequence as ShowMulti, but leading to MPMenu.
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            FadeToScreen(MPMenu);
            for (int i = 0; i < 5; i++)
                Game.GameMan.LeaveGame(i);

            MenuPlayers[mLastMenuController].actualStep = PlayerStruct.step.CHOOSE_LEVEL;
            Game.GameMan.JoinGame(mLastMenuController);
        }

        

        private void InGameShowOptions(int PI)
        {
            // Inside the game the options screen is switched to directly with ChangeToScreen
            // rather than faded to.
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            ChangeToScreen(InGameOptionsScreen);
        }

        private void ShowOptions()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            FadeToScreen(GameOptionsScreen);
        }

        private void ShowRateThisGame()
        {
            // Shares CreditScreenScrollPos with the credits screen and resets it to the top before
            // fading in.
            Game.MenuMan.CreditScreenScrollPos = 0f;
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            FadeToScreen(RateThisGameScreen);
        }

        private void ShowControls()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            // From the in-game options the in-game controls screen is switched to directly; from
            // anywhere else the front-end controls screen is faded to.
            if (CurrentScreen == InGameOptionsScreen)
                ChangeToScreen(InGameControlsScreen);
            else
                FadeToScreen(ControlsScreen);

        }



        private bool ShouldAcceptInput()
        {
            // Input is accepted only when the main screen is fully open (1 or more) and the small
            // screen is fully closed (0 or less). Example: main 1.0 with small 0.3 returns false.
            if ((MenuScreenTransitionFrac >= 1.0f) && (SmallMenuScreenTransitionFrac <= 0f))
                return true;

            return false;
        }
        

        /// <summary>
        /// Draws the controls texture into the caller's rectangle only when the main transition is
        /// complete. The caller must already have begun FontSpriteBatch.
        /// </summary>
        private void ControlsRender(ref Rectangle Rect)
        {

            if (MenuScreenTransitionFrac >= 1.0f)
                Game.MenuMan.FontSpriteBatch.Draw(ControlTex, Rect, Color.White);
        }

        /// <summary>
        /// Draws the title screen only when the main transition is complete: the background
        /// stretched to the render target, an animated frame placed on it, and the Press Start
        /// text.
        /// </summary>
        private void PressStartRender()
        {
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                Rectangle Rect = new Rectangle();
                Rect.X = 0;
                Rect.Y = 0;
                Rect.Width = Game.MenuMan.ScreenRenderTarget.Width;
                Rect.Height = Game.MenuMan.ScreenRenderTarget.Height;

                Game.MenuMan.FontSpriteBatch.Begin();
                Game.MenuMan.FontSpriteBatch.Draw(TitleScreenTex, Rect, Color.White);

                // Scale is the render target width divided by the texture width, the stretch of
                // the background. The offsets of 197 and 184 are multiplied by it when placing the
                // animation frame.
                float Scale = (float)Game.MenuMan.ScreenRenderTarget.Width / (float)TitleScreenTex.Width;
                // The frame is chosen before the counter advances, at 15 frames per second of
                // elapsed time. Example: a counter of 37.4 with 8 frames selects index 37 % 8 = 5.
                Texture2D Frame = TitleScreenAnim[(int)TitleScreenFrame % TitleScreenAnim.Length];
                TitleScreenFrame += Game.GameMan.ElapsedGameTime() * 15f;
                Rect.X = (int)(Scale * 197);
                Rect.Y = (int)(Scale * 184);
                Rect.Width = (int)(Frame.Width * Scale);
                Rect.Height = (int)(Frame.Height * Scale);
                FontSpriteBatch.Draw(Frame, Rect, Color.White);

                FontSpriteBatch.DrawString(MenuText, "Press Start", g_PressStartOffset,
                Game.MenuMan.HeadColour, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
                Game.MenuMan.FontSpriteBatch.End();
            }

        }

        /// <summary>
        /// Full-screen variant that wraps the rectangle version in its own Begin/End pair.
        /// </summary>
        private void ControlsRender()
        {
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                Game.MenuMan.FontSpriteBatch.Begin();
                Rectangle Rect = new Rectangle();
                Rect.X = 0;
                Rect.Y = 0;
                Rect.Width = Game.MenuMan.ScreenRenderTarget.Width;
                Rect.Height = Game.MenuMan.ScreenRenderTarget.Height;
                ControlsRender(ref Rect);
                Game.MenuMan.FontSpriteBatch.End();
            }
        }
  
        private void StartClassicGame()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            // Fades to the single-player selection screen after the select cue.
            FadeToScreen(SPSelectionScreen);
        }

        private void QuitGame()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();

            // Only raises QuitRequested on the game manager; the quit itself happens where that
            // flag is read.
            Game.GameMan.QuitRequested = true;
        }
        #endregion

        #region custom menu item renders

        /// <summary>
        /// Shows the default volume as a truncated percentage, for example 0.755 as "75%". A
        /// selected row is drawn 5 pixels higher in HeadColour at full scale; otherwise it is drawn
        /// at 0.8 scale in DeSelColour.
        /// </summary>
        private void SFXRender(float PosX, float PosY, bool selected)
        {
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, ((int)(GameFrame.GameSettings.DefaultVolume * 100f)) + "%",
                new Vector2(PosX, PosY + (selected ? -5f : 0)), selected ? Game.MenuMan.HeadColour : Game.MenuMan.DeSelColour,
                0, Vector2.Zero, selected ? 1.0f : 0.8f, SpriteEffects.None, 0);
        }

        private void MusicRender(float PosX, float PosY, bool selected)
        {
            // Same layout as SFXRender, reading MusicVolume instead.
            FontSpriteBatch.DrawString(Game.MenuMan.MenuText, ((int)(GameFrame.GameSettings.MusicVolume * 100f)) + "%",
                new Vector2(PosX, PosY + (selected ? -5f : 0)), selected ? Game.MenuMan.HeadColour : Game.MenuMan.DeSelColour,
                0, Vector2.Zero, selected ? 1.0f : 0.8f, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Shows ON or OFF for the rumble setting, with the same raised, full-scale style when
        /// selected and the 0.8-scale deselected style otherwise.
        /// </summary>
        private void RumbleRender(float PosX, float PosY, bool selected)
        {
            if (selected)
            {
                if (GameFrame.GameSettings.RumbleOn)
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "ON", new Vector2(PosX, PosY - 5f), Game.MenuMan.HeadColour,
                        0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
                else
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "OFF", new Vector2(PosX, PosY - 5f), Game.MenuMan.HeadColour,
                        0, Vector2.Zero, 1.0f, SpriteEffects.None, 0);
            }
            else
            {
                if (GameFrame.GameSettings.RumbleOn)
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "ON", new Vector2(PosX, PosY),
                        Game.MenuMan.DeSelColour, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
                else
                    FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "OFF", new Vector2(PosX, PosY),
                        Game.MenuMan.DeSelColour, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            }
        }


        #endregion

        #region Server select methods

        public void ServerSelectUpdate(int PI)
        {
            
            // The server list items are refreshed before the default update so navigation works on
            // the current entries.
            Game.GameMan.GameNet.UpdateServerSelectMenuItems();
            this.CurrentScreen.DefaultUpdate(SelectedPadIndex);
        }

        public void JoiningServerUpdate(int PI)
        {
            // A null JoinResult means no join is pending. The field is cleared before the callback
            // runs so a completed join is handled on one frame only.
            if (JoinResult != null && JoinResult.IsCompleted)
            {
                IAsyncResult ar = JoinResult;
                JoinResult = null;
                JoinSessionRequestCallback(ar);
            }
        }

        public void JoiningServerRender()
        {
            FontSpriteBatch.Begin();
            Vector2 Anchor = new Vector2(100f, 100f);
            string PeriodString = ".";

            double t = GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds;
            // The fractional part of total game seconds times 4 gives 0 to 3 extra dots, so the
            // text cycles from one to four dots each second. Example: t = 12.6 gives 2 extras, so
            // "...".
            int ExtraDots = (int)(4 * (t - (int)t));
            for (int i = 0; i < ExtraDots; i++)
                PeriodString += ".";

            FontSpriteBatch.DrawString(MenuText, "Joining Server" + PeriodString, Anchor,
                DeSelColour, 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0);
            FontSpriteBatch.End();
        }

        public void ServerSelectRender()
        {

            // The server list is drawn entirely by the screen's default renderer from the items
            // ServerSelectUpdate refreshes.
            this.CurrentScreen.DefaultRender();

        }
        #endregion
    }
}
