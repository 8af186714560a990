/*
 * Runs the front-end menu flow from the game choice screen into single-player, split-screen or
 * network play. Before a network client or host starts, it checks the controller's profile for
 * guest status, sign-in and online rights, and raises a dialog when a check fails. Dialogs are
 * requested by setting shared fields (mDialogActive, mDialogText, mDialogContinueString,
 * ScreenToProgressTo, PostDialogUpdateFunction) rather than by a call. The per-screen update
 * methods end in commonUpdate, which keeps the title music going, moves both transition fractions
 * and performs any pending screen change. Controller numbers in mLastMenuController and
 * SelectedPadIndex are compared with PlayerIndex after subtracting one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using GameFramework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using FarseerPhysics.Factories;
using System.Threading;

namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        #region useful functions
        /// <summary>
        /// Returns true only when a signed-in gamer sits on padindex and is a guest; no sign-ins,
        /// or no gamer on that pad, gives false.
        /// </summary>
        public bool ThisPadIsGuest(PlayerIndex padindex)
        {
            if (Gamer.SignedInGamers.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[i];
                if (gamer.PlayerIndex == padindex && gamer.IsGuest)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a pad may take part in network play: online play needs the gamer on
        /// padindex to be signed in to Live with online sessions allowed, while system link accepts
        /// any pad.
        /// </summary>
        public bool ThisPadValidProfileSignedIn(bool SystemLink, PlayerIndex padindex)
        {
            // With nobody signed in this returns false even for system link, so system link still
            // needs at least one signed-in profile somewhere.
            if (Gamer.SignedInGamers.Count == 0)
            {
                return false;
            }

            // This if has no braces, so its body is the whole for loop and the else below pairs
            // with it; system link returns true without looking at padindex.
            if (!SystemLink)
            for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[i];
                if (gamer.PlayerIndex == padindex)
                {
                    if (!gamer.IsSignedInToLive)
                    {
                        return false;
                    }
                    if (!gamer.Privileges.AllowOnlineSessions)
                    {
                        return false;
                    }
                    return true;
                }
            }
            else
            {
                return true;
            }
            // Reached only for online play when no signed-in gamer is on padindex.
            return false;
        }

        /// <summary>
        /// Unhides the current screen and ends the local game first, then goes to the lobby when
        /// Abandoned is true and to the game choice screen otherwise; a host then also acts on the
        /// network session.
        /// </summary>
        public void ReturnToLobby(bool Abandoned)
        {
            Game.MenuMan.CurrentScreen.IsHidden = false;
            Game.GameMan.EndGame();
            if (Abandoned)
            {
                Game.MenuMan.ChangeToScreen(Game.MenuMan.LobbyMenu);
            }
            else
            {
                Game.MenuMan.ChangeToScreen(GameChoiceScreen);
            }

            // Only the host touches the session, and any exception from the session calls is
            // swallowed so the screen change above still stands.
            if (Game.GameMan.GameNet.IAmServer)
            {
                try
                {
                    if (Game.GameMan.GameNet != null)
                    {
                        // While playing, the session game is ended for all members; otherwise the
                        // host is sent to the game choice screen, overriding the lobby change
                        // above.
                        if (Game.GameMan.GameNet.NetSession.SessionState == NetworkSessionState.Playing)
                        {
                            Game.GameMan.GameNet.NetSession.EndGame();
                        }
                        else
                        {
                            Game.MenuMan.ChangeToScreen(Game.MenuMan.GameChoiceScreen);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Sets up a four-line dialog with a Continue prompt; ScreenToProgressTo is the screen
        /// commonUpdate switches to when the menu transition fraction next rises past zero.
        /// </summary>
        public void ShowInviteFailedSignIn()
        {
            mDialogActive = Dialog.eActive;
            mHideDialog = false;
            mDialogContinueString = " Continue";
            mDialogText.Clear();
            mDialogText.Add(InviteSignedInFail);
            mDialogText.Add(InviteSignedInFail1);
            mDialogText.Add(InviteSignedInFail2);
            mDialogText.Add(InviteSignedInFail3);
            ScreenToProgressTo = GameChoiceScreen;
        }

        /// <summary>
        /// Marks the network layer as system link before the client checks, so
        /// ThisPadValidProfileSignedIn skips the online rights test and ShowSmallSignInDialog also
        /// accepts local profiles.
        /// </summary>
        private void StartSystemLinkFunc(int PI)
        {
            Game.GameMan.GameNet.IsSystemLink = true;
            StartClientFunc();
        }

        /// <summary>
        /// True for any signed-in gamer on pindex, guests included; guest checks are done
        /// separately by ThisPadIsGuest.
        /// </summary>
        public bool ThisPadSignedIn(PlayerIndex pindex)
        {
            for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[i];
                if (gamer.PlayerIndex == pindex)
                { 
                    return true;
                }
            }
            return false;
        }

        public void ShowSmallSignInDialog(int PI)
        {
            // Passing the inverse of IsSystemLink as the online-only flag lets system link accept
            // local profiles, while online play asks for an online profile; one sign-in pane is
            // shown.
            bool ShowOnlineSigninInterface = !Game.GameMan.GameNet.IsSystemLink;

            Guide.ShowSignIn(1, ShowOnlineSigninInterface);
        }

        /// <summary>
        /// The dialog has no target screen; its follow-up action is ShowBuyDialog, which tries the
        /// marketplace and then returns to the game choice screen.
        /// </summary>
        public void ShowBuyNeeded()
        {
            mDialogActive = Dialog.eActive;
            mHideDialog = false;
            mDialogText.Clear();
            mDialogContinueString = " Visit Marketplace";
            mDialogText.Add(BuyNeeded);
            mDialogText.Add(BuyNeeded1);
            mDialogText.Add(BuyNeeded2);
            ScreenToProgressTo = null;
            PostDialogUpdateFunction = ShowBuyDialog;
        }

        /// <summary>
        /// Runs three gates in order (guest, signed in, online-capable); the first that fails fills
        /// the dialog fields and returns, and only when all pass does the client connect.
        /// </summary>
        private void StartClientFunc()
        {
            // A call made while the system guide is open does nothing at all.
            if (Guide.IsVisible)
            {
                return;
            }
            // Guest profiles are refused with a Continue-only dialog and no sign-in follow-up.
            if (ThisPadIsGuest((PlayerIndex)(Game.MenuMan.mLastMenuController - 1)))
            {
                mDialogActive = Dialog.eActive;
                mHideDialog = false;
                mDialogContinueString = " Continue";
                mDialogText.Clear();
                mDialogText.Add(GuestCantStart);
                mDialogText.Add(GuestCantStart1);
                mDialogText.Add(GuestCantStart2);
                ScreenToProgressTo = null;
                return;
            }
            // A pad without a profile gets a dialog whose continue action opens the sign-in guide
            // through ShowSmallSignInDialog.
            if (!ThisPadSignedIn((PlayerIndex)(mLastMenuController - 1)))
            {
                mDialogActive = Dialog.eActive;
                mHideDialog = false;
                mDialogContinueString = " Sign In Dialog";
                mDialogText.Clear();
                mDialogText.Add(SignedInFail3);
                mDialogText.Add(SignedInFail4);
                mDialogText.Add(SignedInFail5);
                ScreenToProgressTo = null;
                PostDialogUpdateFunction = ShowSmallSignInDialog;
                return;
            }
            // For online play a signed-in but non-Live or session-restricted profile is sent to
            // the same sign-in follow-up.
            if (!ThisPadValidProfileSignedIn(Game.GameMan.GameNet.IsSystemLink, (PlayerIndex)(Game.MenuMan.mLastMenuController - 1)))
            {
                mDialogActive = Dialog.eActive;
                mHideDialog = false;
                mDialogContinueString = " Sign In Dialog";
                mDialogText.Clear();
                mDialogText.Add(ThisPadSignedInFail);
                mDialogText.Add(ThisPadSignedInFail1);
                mDialogText.Add(ThisPadSignedInFail2);
                ScreenToProgressTo = null;
                PostDialogUpdateFunction = ShowSmallSignInDialog;
                return;
            }
            
            #region JoinServer
            // Blocks the calling thread, sleeping 1 ms between attempts, until the client
            // connection initializes; the server list screen and the NetworkGame flag are set only
            // after that.
            while (!Game.GameMan.GameNet.InitializeClientConnection())
            {
                System.Threading.Thread.Sleep(1);
            }
            #endregion

            base.ChangeToScreen(ServerSelectMenu);
            Game.GameMan.NetworkGame = true;
        }

        /// <summary>
        /// Trial mode gets the purchase prompt instead of hosting; otherwise online and private
        /// flags are set before the shared host checks.
        /// </summary>
        private void StartPrivateServerFunc(int PI)
        {
            if (Guide.IsTrialMode)
            {
                ShowBuyNeeded();
                return;
            }

            Game.GameMan.GameNet.IsSystemLink = false;
            Game.GameMan.GameNet.IsPrivateServer = true;

            StartServerFunc();
        }

        /// <summary>
        /// IsSystemLink is left as it was, so the mode chosen earlier carries into the host checks.
        /// </summary>
        private void StartPublicServerFunc()
        {
            Game.GameMan.GameNet.IsPrivateServer = false;

            StartServerFunc();
        }

        /// <summary>
        /// Uses the same gate order as StartClientFunc, but on success hosts through
        /// SafeStartServerFunc(true), which moves to the lobby.
        /// </summary>
        private void StartServerFunc()
        {
            if (Guide.IsVisible)
            {
                return;
            }

            if (ThisPadIsGuest((PlayerIndex)(Game.MenuMan.mLastMenuController - 1)))
            {
                mDialogActive = Dialog.eActive;
                mHideDialog = false;
                mDialogContinueString = " Continue";
                mDialogText.Clear();
                mDialogText.Add(GuestCantStart);
                mDialogText.Add(GuestCantStart1);
                mDialogText.Add(GuestCantStart2);
                ScreenToProgressTo = null;
                // Clearing the follow-up makes Continue only close the dialog, so no action left
                // by an earlier dialog runs.
                PostDialogUpdateFunction = null;
                return;
            }
            if (!ThisPadSignedIn((PlayerIndex)(mLastMenuController - 1)))
            {
                mDialogActive = Dialog.eActive;
                mHideDialog = false;
                mDialogContinueString = " Sign In Dialog";
                mDialogText.Clear();
                mDialogText.Add(SignedInFail3);
                mDialogText.Add(SignedInFail4);
                mDialogText.Add(SignedInFail5);
                ScreenToProgressTo = null;
                PostDialogUpdateFunction = ShowSmallSignInDialog;
                return;
            }
            if (!ThisPadValidProfileSignedIn(Game.GameMan.GameNet.IsSystemLink, (PlayerIndex)(Game.MenuMan.mLastMenuController - 1)))
            {
                mDialogActive = Dialog.eActive;
                mHideDialog = false;
                mDialogContinueString = " Sign In Dialog";
                mDialogText.Clear();
                mDialogText.Add(ThisPadSignedInFail);
                mDialogText.Add(ThisPadSignedInFail1);
                mDialogText.Add(ThisPadSignedInFail2);
                ScreenToProgressTo = null;
                PostDialogUpdateFunction = ShowSmallSignInDialog;
                return;
            }

            SafeStartServerFunc(true);
        }
        #endregion

        /// <summary>
        /// ShowMarket picks its pad from SelectedPadIndex, not PI, and may itself set up another
        /// dialog before the screen change here.
        /// </summary>
        public void ShowBuyDialog(int PI)
        {
            ShowMarket(PI);
            base.ChangeToScreen(GameChoiceScreen);
        }

        /// <summary>
        /// Trial mode gets the purchase prompt; otherwise IsSystemLink is cleared so the client
        /// checks demand an online-capable profile.
        /// </summary>
        private void StartLiveFunc(int PI)
        {
            if (Guide.IsTrialMode)
            {
                ShowBuyNeeded();
                return;
            }

            Game.GameMan.GameNet.IsSystemLink = false;

            StartClientFunc();
        }

        /// <summary>
        /// Opens an online-only sign-in and raises ShowBuyDialogIfPadValid, which
        /// GameChoiceScreenUpdate handles once the guide has closed.
        /// </summary>
        public void ShowBuyDialog2(int PI)
        {
            Guide.ShowSignIn(1, true);
            Game.MenuMan.ShowBuyDialogIfPadValid = true;
        }
        
        /// <summary>
        /// With nobody signed in, opens a sign-in that also accepts local profiles. Otherwise the
        /// selected pad's gamer goes straight to the marketplace when allowed to purchase; failing
        /// that, no purchase-capable gamer anywhere means an online sign-in, and some other capable
        /// gamer means a dialog whose follow-up is ShowBuyDialog2.
        /// </summary>
        public void ShowMarket(int PI)
        {
            // Stays true when the selected pad has no signed-in gamer and turns false when it has
            // one without purchase rights; this picks the dialog text. Example: SelectedPadIndex 2
            // with a gamer on PlayerIndex.Two who cannot purchase gives false and the three-line
            // text.
            bool ContainsValidSignedInPad = true;
            if (Gamer.SignedInGamers.Count > 0)
            {
                foreach (SignedInGamer signedInGamer in Gamer.SignedInGamers)
                {
                    // SelectedPadIndex is one higher than PlayerIndex, so pad 1 matches
                    // PlayerIndex.One, whose value is 0.
                    if ((int)signedInGamer.PlayerIndex == (SelectedPadIndex - 1))
                    {
                        if (signedInGamer.Privileges.AllowPurchaseContent)
                        {
                            Guide.ShowMarketplace(signedInGamer.PlayerIndex);
                            return;
                        }
                        else
                        {
                            ContainsValidSignedInPad = false;
                        }
                    }
                }

                // -1 marks that no gamer can purchase; the loop stops at the first capable gamer,
                // and its index only decides between sign-in and the dialog.
                int AnyValidPlayerIndex = -1;
                foreach (SignedInGamer signedInGamer in Gamer.SignedInGamers)
                {
                    if (signedInGamer.Privileges.AllowPurchaseContent)
                    {
                        AnyValidPlayerIndex = (int)signedInGamer.PlayerIndex;
                        break;
                    }
                }

                if (AnyValidPlayerIndex == -1)
                {
                    Guide.ShowSignIn(1, true);
                    return;
                }
                else
                {
                    mDialogActive = Dialog.eActive;
                    mHideDialog = false;
                    mDialogText.Clear();
                    mDialogContinueString = " Show Sign In Dialog ";
                    if (ContainsValidSignedInPad)
                    {
                        mDialogText.Add(NotThisPad);
                        mDialogText.Add(NotThisPad1);
                    }
                    else
                    {
                        mDialogText.Add(NotThisPad2);
                        mDialogText.Add(NotThisPad22);
                        mDialogText.Add(NotThisPad3);
                    }
                    ScreenToProgressTo = null;
                    PostDialogUpdateFunction = ShowBuyDialog2;
                }
            }
            else
            {
                Guide.ShowSignIn(1, false);
            }
        }

        /// <summary>
        /// Blocks with 1 ms sleeps until the server connection initializes, so the lobby change,
        /// NetworkGame flag and SendShipInfo all happen only after the session exists.
        /// </summary>
        public void SafeStartServerFunc(bool ChangeToLobby)
        {
            #region HostServer
            while (!Game.GameMan.GameNet.InitializeServerConnection())
            {
                System.Threading.Thread.Sleep(1);
            }
            #endregion

            if (ChangeToLobby)
            {
                base.ChangeToScreen(LobbyMenu);
            }
            Game.GameMan.NetworkGame = true;
            Game.GameMan.GameNet.SendShipInfo();
        }

        /// <summary>
        /// Plays the select cue and moves from the press-start screen to the game choice screen.
        /// </summary>
        private void ProceedFromPressStartToGameChoice()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
            MenuSoundCue.Play();
            base.ChangeToScreen(GameChoiceScreen);
        }

        private void ProceedFromOptionsToControls(int PI)
        {
            ShowControls();
        }

        private void ProceedFromGameChoiceToOptions(int PI)
        {
            ShowOptions();
        }

        /// <summary>
        /// Maps a one-based pad index to its signed-in gamer, or null when none; for example 3
        /// matches PlayerIndex.Three, value 2.
        /// </summary>
        private SignedInGamer GetSignedInGamerForPadIndex(int PadIndex)
        {
            for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
            {
                if ((int)Gamer.SignedInGamers[i].PlayerIndex == (PadIndex - 1))
                {
                    return Gamer.SignedInGamers[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Needs a signed-in gamer on pad PI whose communication is not blocked; each refusal
        /// appends a second line to mDialogText after PopInfoDialog sets the first.
        /// </summary>
        private void SendMessageToAllFriends(int PI)
        {
            SignedInGamer SelectedGamer = GetSignedInGamerForPadIndex(PI);
            if (SelectedGamer == null)
            {
                PopInfoDialog("You must use a signed in gamer profile for");
                mDialogText.Add("this action");
                return;
            }
            if (SelectedGamer.Privileges.AllowCommunication == GamerPrivilegeSetting.Blocked)
            {
                PopInfoDialog("The currently signed in profile does");
                mDialogText.Add("not have sufficient privileges");
                return;
            }
            else
            {
                // PI - 1 converts the one-based pad to its PlayerIndex for the compose-message
                // guide.
                Guide.ShowComposeMessage((PlayerIndex)(PI - 1), "I'm playing this great game called Flowrider. It's a top down racer with awesome graphics, banging music, split screen and online play. And it's only 80¤ - Download it from Game Marketplace->Indie Games", null);
            }
        }

        private void ProceedFromGameChoiceToRateThisGame(int PI)
        {
            ShowRateThisGame();
        }

        /// <summary>
        /// Starts a local classic game in the tier render state, then rebuilds the player list so
        /// only mLastMenuController is joined and marks the game as non-network.
        /// </summary>
        private void ProceedFromTypeofGameToSingle(int PI)
        {
            ActualSPRenderState = SPRenderStates.TIER;
            StartClassicGame();

            // Removing slots 0 to 4 first means no player joined earlier stays in alongside the
            // controller joined next.
            for (int i = 0; i < 5; i++)
            {
                Game.GameMan.LeaveGame((i));
            }
            Game.GameMan.JoinGame(mLastMenuController);

            Game.GameMan.NetworkGame = false;
        }

        private void ProceedFromTypeofGameToMulti(int PI)
        {
            ShowMulti();
        }

        private void ProceedFromTypeofGameToNetworkGame(int PI)
        {
            ShowNetwork();
        }

        private void ProceedFromGameChoiceToCredits(int PI)
        {
            ShowCredits();
        }

        private void ProceedFromGameChoiceToQuit(int PI)
        {
            QuitGame();
        }

        /// <summary>
        /// Restarts title music when there is no cue or it is neither playing nor preparing. Moves
        /// the dialog fraction up toward 1 while a dialog is active and down toward 0 otherwise,
        /// and moves the menu fraction up to 1, firing the pending screen change once.
        /// </summary>
        private void commonUpdate()
        {
            if (Game.GameMan.MusicCue == null || (!Game.GameMan.MusicCue.IsPlaying && !Game.GameMan.MusicCue.IsPreparing))
            {
                Game.GameMan.MusicCue = GameManager.MusicSoundBank.GetCue("title");
                Game.GameMan.MusicCue.Play();
            }

            if (mDialogActive == Dialog.eActive)
            {
                if (SmallMenuScreenTransitionFrac < 1.0f)
                {
                    float oldVal = SmallMenuScreenTransitionFrac;
                    SmallMenuScreenTransitionFrac += Game.GameMan.ElapsedGameTime();
                    if (SmallMenuScreenTransitionFrac >= 1.0f)
                        SmallMenuScreenTransitionFrac = 1.0f;
                    // Comparing old and new values plays the arm sound only on the frame the
                    // fraction passes SecondSoundOffset; with an offset of 0.5, a step from 0.45
                    // to 0.52 plays it and the next step does not.
                    if (SmallMenuScreenTransitionFrac > SecondSoundOffset && oldVal <= SecondSoundOffset)
                    {
                        ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans1");
                        ArmSoundCue.Play();
                    }
                }
            }
            else
            {
                if (SmallMenuScreenTransitionFrac > 0.0f)
                {
                    SmallMenuScreenTransitionFrac -= Game.GameMan.ElapsedGameTime();
                }
                // The subtraction can overshoot below zero, so the value is clamped back to 0.
                if (SmallMenuScreenTransitionFrac < 0.0f)
                    SmallMenuScreenTransitionFrac = 0.0f;
            }

            if (MenuScreenTransitionFrac < 1.0f)
            {
                float oldVal = MenuScreenTransitionFrac;
                MenuScreenTransitionFrac += Game.GameMan.ElapsedGameTime();
                // The pending change fires only on the frame the fraction goes from at most 0 to
                // above 0; a fraction starting at -0.3 with 0.016 s frames waits about 19 frames
                // before switching.
                if (MenuScreenTransitionFrac > 0.0f && oldVal <= 0.0f)
                {
                    if (ScreenToProgressTo != null)
                    {
                        base.ChangeToScreen(ScreenToProgressTo);
                    }
                }
                // The arm transition sound is skipped on the loading screen.
                if (CurrentScreen != LoadingScreen)
                {
                    if (MenuScreenTransitionFrac > SecondSoundOffset && oldVal <= SecondSoundOffset)
                    {
                        ArmSoundCue = GameManager.GameSoundBank.GetCue("FEArmTrans1");
                        ArmSoundCue.Play();
                    }
                }
                if (MenuScreenTransitionFrac >= 1.0f)
                {
                    MenuScreenTransitionFrac = 1.0f;
                }
            }
        }

        /// <summary>
        /// Plays the change cue whenever the menu selection moves.
        /// </summary>
        public override void OnSelectionChange()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
            MenuSoundCue.Play();
        }

        /// <summary>
        /// Scrolls the rate screen over time, lets any pad's thumbstick push the scroll, wraps it
        /// to the start past RateScreenScrollLength, and returns to the game choice screen on
        /// select or back.
        /// </summary>
        private void RateThisGameUpdate(int PI)
        {
            commonUpdate();

            // Scrolling speed is elapsed seconds times RateThisGameSpeedMod, so it stays the same
            // at any frame rate.
            CreditScreenScrollPos += Game.GameMan.ElapsedGameTime() * RateThisGameSpeedMod;
            if (ShouldAcceptInput())
            {
                if (Input.SelectPressed(SelectedPadIndex) || Input.BackPressed(SelectedPadIndex))
                {
                    MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                    MenuSoundCue.Play();
                    FadeToScreen(GameChoiceScreen);
                }
                else
                {

                    for (int j = 0; j < GameFrame.CurrentPadState.Length; j++)
                    {
                        if (Math.Abs(GameFramework.GameFrame.CurrentPadState[j].ThumbSticks.Left.Y) > 0.3f)
                        {
                            // Outside the 0.3 dead zone, a stick at Y = 1.0 over a 0.016 s frame
                            // subtracts 0.048, so pushing up scrolls backward.
                            Game.MenuMan.CreditScreenScrollPos -= Game.GameMan.ElapsedGameTime() * 3.0f * GameFramework.GameFrame.CurrentPadState[j].ThumbSticks.Left.Y;
                        }
                        if (Math.Abs(GameFramework.GameFrame.CurrentPadState[j].ThumbSticks.Right.Y) > 0.3f)
                        {
                            Game.MenuMan.CreditScreenScrollPos -= Game.GameMan.ElapsedGameTime() * 3.0f * GameFramework.GameFrame.CurrentPadState[j].ThumbSticks.Right.Y;
                        }
                    }

                    // Past the scroll length the text wraps back to the top.
                    if (CreditScreenScrollPos > RateScreenScrollLength)
                    {
                        CreditScreenScrollPos = 0.0f;
                    }


                    if (Input.SelectPressed(SelectedPadIndex) || Input.BackPressed(SelectedPadIndex))
                    {
                                            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                    MenuSoundCue.Play();
                        FadeToScreen(GameChoiceScreen);
                    }
                }
            }
        }

        /// <summary>
        /// Feeds navigation input from both the main pad and the split-screen second pad, so either
        /// can change options. Back saves settings and leaves: from in-game options straight to
        /// InGameMenu, otherwise by fading to the game choice screen. Both back paths return before
        /// commonUpdate.
        /// </summary>
        private void GameOptionsUpdate(int PI)
        {
            CurrentScreen.DefaultUpdate(SelectedPadIndex);
            CurrentScreen.DefaultUpdate(SplitScreen_SecondControllerIndex);

            if (CurrentScreen == InGameOptionsScreen)
            {
                if (ShouldAcceptInput() && (Input.BackPressed(SelectedPadIndex)
                    || Input.BackPressed(SplitScreen_SecondControllerIndex)))
                {
                    MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                    MenuSoundCue.Play();
                    // Saving before the screen change keeps changes made on this screen across
                    // sessions.
                    GameFramework.GameFrame.GameSettings.Save();
                    base.ChangeToScreen(InGameMenu);
                    return;
                }
            }
            else
            {
                if (ShouldAcceptInput())
                {
                    if (Input.BackPressed(SelectedPadIndex)
                    || Input.BackPressed(SplitScreen_SecondControllerIndex))
                    {
                        MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                        MenuSoundCue.Play();
                        GameFramework.GameFrame.GameSettings.Save();
                        FadeToScreen(GameChoiceScreen);
                        return;
                    }
                }
            }

            commonUpdate();
        }

        /// <summary>
        /// Once the game is no longer in trial mode, drops the menu item bound to ShowMarket and
        /// clears the flag so the search runs only once. It also handles a pending marketplace
        /// request and then runs menu input and commonUpdate.
        /// </summary>
        private void GameChoiceScreenUpdate(int PI)
        {
            if (Game.MenuMan.UpgradeOfferOnMainMenu)
            {
                if (!Guide.IsTrialMode)
                {
                    foreach (MenuItem mi in Game.MenuMan.GameChoiceScreen.Items)
                    {
                        if (mi.SelectedFunction == Game.MenuMan.ShowMarket)
                        {
                            Game.MenuMan.UpgradeOfferOnMainMenu = false;
                            Game.MenuMan.GameChoiceScreen.Items.Remove(mi);
                            // The break is required because removing from Items while its foreach
                            // continues would throw.
                            break;
                        }
                    }
                }
            }

            // After ShowBuyDialog2's sign-in guide has closed, opens the marketplace for
            // mLastMenuController's gamer if that gamer may purchase; the flag is cleared either
            // way, so this runs once.
            if (Game.MenuMan.ShowBuyDialogIfPadValid && !Guide.IsVisible && Guide.IsTrialMode)
            {
                foreach (SignedInGamer signedInGamer in Gamer.SignedInGamers)
                {
                    if ((int)signedInGamer.PlayerIndex == (Game.MenuMan.mLastMenuController - 1))
                    {
                        if (signedInGamer.Privileges.AllowPurchaseContent)
                        {
                            Guide.ShowMarketplace(signedInGamer.PlayerIndex);
                        }
                    }
                }
                Game.MenuMan.ShowBuyDialogIfPadValid = false;
            }
            // Menu input is handled only while ShouldAcceptInput allows it, but commonUpdate runs
            // every frame.
            if (ShouldAcceptInput())
            {
                CurrentScreen.DefaultUpdate(SelectedPadIndex);
            }
            commonUpdate();
        }

        private void GameChoiceScreenRender()
        {
            // Nothing is drawn until the menu transition has finished.
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                CurrentScreen.DefaultRender();
            }
        }

        /// <summary>
        /// Draws the SFX, music and rumble rows for items 0 to 2 inside one sprite batch, each row
        /// 0.75 of the font's line spacing below the one before, so the screen needs at least three
        /// items.
        /// </summary>
        private void OptionsRender(float ox, float oy)
        {
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                float currOffset = GameFramework.GameFrame.BaseGame().FrameworkMenuMan.MenuText.LineSpacing * 0.75f;

                GameFramework.GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.Begin();

                float y_off = oy;
                float x_off = ox;

                SFXRender(x_off, y_off, CurrentScreen.Items[0].IsSelected);

                y_off += currOffset;

                MusicRender(x_off, y_off, CurrentScreen.Items[1].IsSelected);

                y_off += currOffset;

                RumbleRender(x_off, y_off, CurrentScreen.Items[2].IsSelected);

                y_off += currOffset;


                GameFramework.GameFrame.BaseGame().FrameworkMenuMan.FontSpriteBatch.End();
            }
        }

        private void GameOptionsScreenRender()
        {
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                // Draws the menu items, then the option values at a fixed offset of 500, 20.
                GameChoiceScreenRender();
                OptionsRender(500.0f, 20.0f);
            }
        }

        /// <summary>
        /// Indexes at or above RaceInfos.Count fall back to the first race; with four races, index
        /// 5 selects index 0.
        /// </summary>
        public void SetMap(int MapIndex)
        {
            mapSelection = MapIndex;
            if (mapSelection >= RaceInfos.Count)
            {
                mapSelection = 0;
            }
            CurRaceSelection = RaceInfos[mapSelection];
        }

        public void nextMap()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
            MenuSoundCue.Play();
            // Wraps from the last race to the first; with four races, 3 steps to 4 and becomes 0.
            mapSelection++;
            if (mapSelection >= RaceInfos.Count)
            {
                mapSelection = 0;
            }
            CurRaceSelection = RaceInfos[mapSelection];
        }

        public void prevMap()
        {
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
            MenuSoundCue.Play();
            // Wraps from the first race to the last; with four races, 0 steps to -1 and becomes 3.
            mapSelection--;
            if (mapSelection < 0)
            {
                mapSelection = RaceInfos.Count - 1;
            }
            CurRaceSelection = RaceInfos[mapSelection];
        }

        /// <summary>
        /// Returns true when the main pad has left; once it is in, the loop returns false at the
        /// first joined slot and reaches the final true only when slots 0 to 4 are all out.
        /// </summary>
        public bool All_OrMainPlayerOUT()
        {
            if (!Game.GameMan.IsInGame(SelectedPadIndex))
            {
                return true;
            }
            for (int i = 0; i < 5; i++)
            {
                if (Game.GameMan.IsInGame(i))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only when at least one pad is joined and every joined pad is READY; with pads 1 and
        /// 2 joined and only pad 1 ready, pad 2 makes it return false.
        /// </summary>
        public bool AllPlayersIn()
        {
            bool foundone = false;
            for (int i = 0; i < MenuPlayers.Length; i++)
            {
                if (Game.GameMan.IsInGame(i))
                {
                    if (MenuPlayers[i].getStep() == PlayerStruct.step.READY)
                    {
                        foundone = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return foundone;
        }

        /// <summary>
        /// Runs the split-screen setup: select joins a pad, steps it forward, or starts the race;
        /// back cancels a step; left and right change the map through mapSelection. If the main pad
        /// leaves, everyone else is removed as well.
        /// </summary>
        private void MPUpdate(int PI)
        {
            if (ShouldAcceptInput())
            {
                // cnt also rises on joins within this frame, so after a second pad joins, a third
                // pressing select in the same frame is refused.
                int cnt = 0;
                for (int i = 0; i < 5; i++)
                {
                    if (Game.GameMan.IsInGame(i))
                    {
                        cnt++;
                    }
                }
                for (int i = 0; i < MenuPlayers.Length; i++)
                {
                    if (Input.SelectPressed(i))
                    {
                        if (MenuPlayers[i].getStep() != PlayerStruct.step.READY)
                        {
                            // The select cue is skipped for pads that are already ready.
                            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
                            MenuSoundCue.Play();
                        }

                        if (!Game.GameMan.IsInGame(i))
                        {
                            // At most two pads may join; the pad's saved record is loaded by name
                            // for i - 1 before joining, and that pad becomes the second
                            // split-screen controller.
                            if (cnt < 2)
                            {
                                string PlayerName = GetNameForPadIndexNull(i - 1);
                                Game.GameMan.PRecord2.Clear();
                                Game.GameMan.PRecord2.LoadPR(false, PlayerName);
                                Game.GameMan.JoinGame(i);
                                MenuPlayers[i].MoveForward();
                                cnt++;

                                SplitScreen_SecondControllerIndex = i;
                            }
                        }
                        else
                        {
                            // Any joined pad pressing select starts the race once two or more are
                            // joined and all are ready; otherwise it only advances its own step.
                            if (cnt > 1 && AllPlayersIn())
                            {
                                // The chosen race is copied to the game manager before StartGame
                                // reads the race settings.
                                Game.GameMan.CurRaceInfo = CurRaceSelection;
                                MenuSoundCue = GameManager.GameSoundBank.GetCue("Final_Selection");
                                MenuSoundCue.Play();
                                StartGame();
                            }
                            else
                            {
                                MenuPlayers[i].OKStep();
                            }
                        }
                    }
                    else if (Input.BackPressed(i))
                    {
                        MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                        MenuSoundCue.Play();
                        MenuPlayers[i].CancelStep(i);
                    }
                    if (Input.RightDeBounce(i))
                    {
                        MenuPlayers[i].SelectForward(ref mapSelection);
                    }
                    else if (Input.LeftDeBounce(i))
                    {
                        MenuPlayers[i].SelectBackward(ref mapSelection);
                    }
                }
                // When the main pad is out, the other joined pads are marked OUT and removed
                // before returning to the game choice screen.
                if (All_OrMainPlayerOUT())
                {
                    for (int i = 0; i < MenuPlayers.Length; i++)
                    {
                        if (i != SelectedPadIndex && Game.GameMan.IsInGame(i))
                        {
                            // main player left the game..
                            MenuPlayers[i].actualStep = PlayerStruct.step.OUT;
                            Game.GameMan.LeaveGame(i);
                        }
                    }
                    FadeToScreen(GameChoiceScreen);
                }
            }

            commonUpdate();
        }
    }
}
