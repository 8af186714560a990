/*
 * Drives several menu screens of a networked racing game: the multiplayer lobby, joining a found
 * session, scrolling credit text, the title screen, and the rumble and volume options. In the
 * lobby each local gamer's pad moves their own menu player through selection steps. Their ready
 * flag is tied to reaching the READY step, and each choice is sent to the session. When every
 * gamer in the session is ready and the count fits the race, a timer counts up and then starts the
 * network game. Joining works in two steps: the menu item the player picked selects a session,
 * BeginJoin is started, and the completion either installs the new session or returns to the game
 * choice screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using GameFramework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        /// <summary>
        /// Runs once per frame while the lobby screen is active. Each local gamer in the session is
        /// handled in turn, and then the whole session's ready state is checked. With no session,
        /// only the shared update runs. The PI argument is not read; pads come from each gamer's
        /// PlayerIndex.
        /// </summary>
        public void LobbyUpdate(int PI)
        {
            commonUpdate();
            // Not while fading out to the loading screen: a countdown still running there would
            // start the game again and restart the fade.
            if (Game.GameMan.GameNet.NetSession != null && ScreenToProgressTo != LoadingScreen)
            {
                // The session is locked for the whole frame, so the gamer list, ready flags and
                // disposal below are not changed by other code that locks on the same object while
                // this frame runs.
                lock (Game.GameMan.GameNet.NetSession)
                {
                    Game.GameMan.GameNet.UpdateNetworkGame();
                    foreach (LocalNetworkGamer g in Game.GameMan.GameNet.NetSession.LocalGamers)
                    {
                        // PlayerIndex counts from 0, but Input and MenuPlayers use pad numbers
                        // from 1. For example, a gamer on PlayerIndex.Two gives i = 1 and is
                        // served by pad 2 and MenuPlayers[2].
                        int i = (int)g.SignedInGamer.PlayerIndex;
                        if (Input.SelectPressed(i + 1))
                        {
                            // OKStep advances this player's menu step. The gamer is marked ready
                            // only when that advance lands on READY, so reaching the last step and
                            // being ready in the session stay in step.
                            MenuPlayers[i + 1].OKStep();

                            if (MenuPlayers[i + 1].actualStep == JaltaFen.MenuManager.PlayerStruct.step.READY)
                            {
                                if (!g.IsReady)
                                {
                                    // The flag is written only when it changes, so pressing select
                                    // again while already READY leaves it untouched.
                                    g.IsReady = true;
                                }
                            }
                        }

                        // Back has three outcomes. An unready player on the NATION step leaves the
                        // lobby. An unready player on a later step goes back one step. A ready
                        // player goes back one step and is also unreadied.
                        if (Input.BackPressed(i + 1) == true)
                        {
                            if (g.IsReady == false)
                            {
                                if (MenuPlayers[i + 1].actualStep == JaltaFen.MenuManager.PlayerStruct.step.NATION)
                                {
                                    if (Game.GameMan.GameNet.NetSession != null)
                                    {
                                        // Leaving the lobby disposes the session and clears both
                                        // the session reference and NetworkGame before the screen
                                        // changes. Later frames then see no session and skip the
                                        // lobby logic.
                                        Game.GameMan.GameNet.NetSession.Dispose();
                                        Game.GameMan.GameNet.NetSession = null;
                                        Game.GameMan.NetworkGame = false;
                                    }
                                    ChangeToScreen(CurrentScreen.mScreenToReturnTo);
                                }
                                else
                                {
                                    MenuPlayers[i + 1].CancelStep(i);
                                }
                                // Returning here ends the whole frame's lobby work. Any remaining
                                // local gamers and the all-ready check wait for the next frame.
                                return;
                            }
                            else
                            {
                                MenuPlayers[i + 1].CancelStep(i);
                                // Unreadying goes together with CancelStep, so the gamer's session
                                // flag never claims ready while the menu step has moved back from
                                // READY.
                                g.IsReady = false;
                                return;
                            }
                        }

                        GamePadButtons PadButtons = GameFrame.CurrentPadState[i].Buttons;
                        // Comparing the current and last pad state makes X act once per press: an
                        // invite opens only on the frame the button goes down, not on every frame
                        // it is held.
                        if (PadButtons.X == ButtonState.Pressed)
                        {
                            if (GameFrame.LastPadState[i].Buttons.X != ButtonState.Pressed)
                            {
                                if (CanIInvite())
                                {
                                    // The null recipient list is passed straight to the Guide, and
                                    // the call uses this gamer's own PlayerIndex.
                                    Guide.ShowGameInvite((PlayerIndex)i, null);
                                }
                            }
                        }
                        // Left and right are read only while the start count-up has not begun.
                        // Once it is running, map and ship choices are frozen until the count-up
                        // resets or the game starts.
                        if (Game.MenuMan.GameStartCountUpCounter <= 0)
                        {
                            // Race stuff
                            int PadIndex = i + 1;
                            
                            if (Input.RightDeBounce(PadIndex))
                            {
                                // mapSelection is passed by reference, so the shared map choice
                                // can move along with this player's own selection.
                                MenuPlayers[PadIndex].SelectForward(ref mapSelection);

                                // The step after the move decides what is sent. On NATION the race
                                // info goes out, and on any other step the ship info does, as the
                                // existing notes explain.
                                if (MenuPlayers[PadIndex].actualStep == JaltaFen.MenuManager.PlayerStruct.step.NATION)
                                {
                                    // HOST ONLY  - So unready everyone and
                                    // send the new map to all players

                                    Game.GameMan.GameNet.SendRaceInfo();
                                }
                                else
                                {
                                    // Both ship and look ready state is flushed in
                                    // ship info
                                    // Yuo might unready in the ship menu - so just
                                    // send the new ship info
                                    Game.GameMan.GameNet.SendShipInfo();
                                }
                            }
                            else if (Input.LeftDeBounce(PadIndex))
                            {
                                MenuPlayers[PadIndex].SelectBackward(ref mapSelection);
                                if (MenuPlayers[PadIndex].actualStep == JaltaFen.MenuManager.PlayerStruct.step.NATION)
                                {
                                    // HOST ONLY  - So unready everyone and
                                    // send the new map to all players
                                    Game.GameMan.GameNet.SendRaceInfo();
                                }
                                else
                                {
                                    // Both ship and look ready state is flushed in
                                    // ship info
                                    // Yuo might unready in the ship menu - so just
                                    // send the new ship info
                                    Game.GameMan.GameNet.SendShipInfo();
                                }
                            }
                        }
                    }

                    // Read once after all local input has been handled, so ready changes made this
                    // frame count at once.
                    bool AllGamersReady = Game.GameMan.GameNet.NetSession.IsEveryoneReady;
                    // First, it checks to see if everyone is ready, and that there are not too many players.
                    // If there are too many, the local players are unreadied and told "too many players".
                    if (AllGamersReady == true && Game.GameMan.GameNet.NetSession.AllGamers.Count > CurRaceSelection.MaxRacers)
                    {
                        foreach (LocalNetworkGamer g in Game.GameMan.GameNet.NetSession.LocalGamers)
                        {
                            // Every local gamer is stepped back and unreadied, not just the one
                            // who readied last. The session is then no longer all ready, and the
                            // count-up cannot begin.
                            int i = (int)g.SignedInGamer.PlayerIndex;
                            MenuPlayers[i + 1].CancelStep(i);
                            g.IsReady = false;
                        }
                        PopInfoDialog("Too many players for this race");
                    }

                    // If everyone else is ready, start the count up once. When it hits a certain count then start the game
                    else if ((AllGamersReady == true) && (Game.GameMan.GameNet.NetSession.AllGamers.Count > 1))
                    {
                        // The counter is exactly 0 only on the first frame the count-up begins, so
                        // PreStartNetworkGame runs once before any time is added.
                        if (Game.MenuMan.GameStartCountUpCounter == 0)
                        {
                            Game.GameMan.GameNet.PreStartNetworkGame();
                        }
                        // Time is added in milliseconds of game time. For example, at about 16.7
                        // ms a frame a GameStartCountLength of 3000 is passed after about 180
                        // frames.
                        Game.MenuMan.GameStartCountUpCounter += (float) GameFrame.CurrentGameTime.ElapsedGameTime.TotalMilliseconds; 
                        // Until this threshold is passed, any gamer can unready. The else branch
                        // below then resets the counter, and the count-up starts over from
                        // PreStartNetworkGame.
                        if (Game.MenuMan.GameStartCountUpCounter > GameStartCountLength)
                        {
                            // If the host then send the start game message 
                            // Start the game  - it will restore/start the global network game object 
                            // using whatever we passed over earlier
                            Game.GameMan.GameNet.StartNetworkGame();

                            // At this point everyone is ready, so pass the current race info to the game manager
                            Game.GameMan.CurRaceInfo = CurRaceSelection;

                            // While we're here let's start the match
                            MenuSoundCue = GameManager.GameSoundBank.GetCue("Final_Selection");
                            MenuSoundCue.Play();
                            this.StartGame();
                            // Resetting after StartGame means a later return to the lobby begins a
                            // fresh count-up.
                            Game.MenuMan.GameStartCountUpCounter = 0;
                        }
                    }

                    // If not everyone is ready, or there are not enough players, don't start the counter (or reset it/
                    else
                    {
                        // Reached when anyone is unready or the session holds a single gamer. A
                        // count-up already in progress is dropped back to zero.
                        if (Game.MenuMan.GameStartCountUpCounter > 0)
                        {
                            Game.MenuMan.GameStartCountUpCounter = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the pending operation from NetworkSession.BeginJoin. BeginJoin is given no
        /// callback or state, so this field is the only handle on the join in progress.
        /// </summary>
        IAsyncResult JoinResult;

        /// <summary>
        /// Completion of BeginJoin, run by JoiningServerUpdate on the update thread. Any failure,
        /// including in EndJoin, returns the player to the game choice screen with a message.
        /// </summary>
        void JoinSessionRequestCallback(IAsyncResult ar)
        {
            try
            {

                // Join the network session.
                Game.GameMan.GameNet.NetSession = NetworkSession.EndJoin(ar);
                // The simulated latency and packet loss kept in GameNet are copied onto each newly
                // joined session, so testing settings carry over to every join.
                Game.GameMan.GameNet.NetSession.SimulatedLatency = Game.GameMan.GameNet.SimulatedLatency;
                Game.GameMan.GameNet.NetSession.SimulatedPacketLoss = Game.GameMan.GameNet.SimulatedPacketLoss;
                // Callbacks are set before moving to the lobby, so the session's events are hooked
                // before the lobby's first update runs against it.
                Game.GameMan.GameNet.SetCallbacks();
                ChangeToScreen(LobbyMenu);
            }
            catch (Exception e)
            {
                // The full exception goes to the console with a short tag, while the player sees
                // only a general message.
                System.Console.WriteLine("JSRC " + e);
                PopInfoDialog("Error joining session");
                ChangeToScreen(GameChoiceScreen);
                return;
            }
        }

        /// <summary>
        /// Joins a chosen session asynchronously. The joining screen is shown first, and if
        /// BeginJoin throws right away, the failure path replaces it with the game choice screen.
        /// Failures that happen later surface through EndJoin in JoinSessionRequestCallback.
        /// </summary>
        public void JoinThisServer(AvailableNetworkSession SeshToJoin)
        {
            
            ChangeToScreen(Game.MenuMan.JoiningServerScreen);

            try
            {
                JoinResult = NetworkSession.BeginJoin(SeshToJoin, null, null);
                // The search results are disposed once the join has begun. The overload without
                // arguments checks IsDisposed before indexing into them again.
                Game.GameMan.GameNet.AvailableSessions.Dispose();
            }
            catch (Exception)
            {
                PopInfoDialog("Error joining session");
                ChangeToScreen(GameChoiceScreen);
                return;
            }
        }
        public void JoinThisServer()
        {
            // A join is started only when there is no live session, so selecting a session while
            // already in one does nothing.
            if (Game.GameMan.GameNet.NetSession == null || Game.GameMan.GameNet.NetSession.IsDisposed == true)
            {
                int i = 0;

                // Counts the items before the first selected one, giving the selected row's
                // position. For example, with items A, B (selected), C, i ends at 1 and session 1
                // is joined. If nothing is selected, i ends at the item count.
                foreach (MenuItem Item in Game.MenuMan.CurrentScreen.Items)
                {
                    if (Item.IsSelected == true)
                    {
                        break;
                    }
                    else
                    {
                        i++;
                    }
                }
                {
                    AvailableNetworkSession SeshToJoin;

                    // The i-th menu row is taken to be the i-th found session. An index past the
                    // end of the results, or results that were already disposed, leaves the player
                    // on this screen.
                    if (!Game.GameMan.GameNet.AvailableSessions.IsDisposed && i < Game.GameMan.GameNet.AvailableSessions.Count)
                    {
                        SeshToJoin = Game.GameMan.GameNet.AvailableSessions[i];
                        JoinThisServer(SeshToJoin);
                    }
                }
            }
        }

        /// <summary>
        /// Gives credit text a colour by its vertical screen position. Lines in the top band fade
        /// in, lines in the bottom band fade out, lines far enough below fade to fully transparent,
        /// and lines between the bands are plain white.
        /// </summary>
        Color GetColFromY(float RenderY)
        {
            if (RenderY < CreditFadeTop)
            {
                // In the top band, fade rises from 0 at the screen edge to 1 at CreditFadeTop.
                // Lines above the screen are held at 0, so they are fully transparent.
                float fade = RenderY / CreditFadeTop;
                if (fade < 0.0f)
                {
                    fade = 0;
                }
                // The square root makes alpha rise faster than red. For example, with
                // CreditFadeTop 100 and RenderY 25: fade 0.25, fadeRoot 0.5, colour (0.25, 0.5,
                // 0.375, 0.5).
                float fadeRoot = (float)Math.Sqrt((double)fade);
                return new Color(fade, fadeRoot, (fadeRoot + fade) / 2, fadeRoot);
            }
            if (RenderY > CreditFadeBottom)
            {
                // Lines more than one band height below CreditFadeBottom are fully transparent and
                // skip the fade maths.
                if (RenderY > CreditFadeBottom + CreditFadeTop)
                {
                    return new Color(0, 0, 0, 0);
                }
                // The bottom band mirrors the top one. For example, with CreditFadeTop 100,
                // CreditFadeBottom 600 and RenderY 650: fade 0.5, fadeRoot about 0.71.
                float fade = (CreditFadeTop - (RenderY - CreditFadeBottom)) / CreditFadeTop;
                // The clamps keep fade within 0 to 1. Within this branch, RenderY already lies
                // between CreditFadeBottom and CreditFadeBottom + CreditFadeTop.
                if (fade > 1.0f)
                {
                    fade = 1.0f;
                }
                if (fade < 0.0f)
                {
                    fade = 0.0f;
                }
                float fadeRoot = (float)Math.Sqrt((double)fade);
                return new Color(fade, fadeRoot, (fadeRoot + fade) / 2, fadeRoot);
            }
            // Between CreditFadeTop and CreditFadeBottom the text is fully opaque white.
            return Microsoft.Xna.Framework.Color.White;
        }

        /// <summary>
        /// Draws the rate-this-game message as scrolling text. It uses the same placement and
        /// fading scheme as CreditsRender.
        /// </summary>
        void RateThisGameRender()
        {
            // Nothing is drawn until the screen transition has fully finished, so the text never
            // appears while the screens are still blending.
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                Game.MenuMan.FontSpriteBatch.Begin();
                // Text starts at the bottom edge of the render target and rises as
                // CreditScreenScrollPos grows. For example, with a height of 720, a scroll
                // position of 100 and a speed of 2, the first line sits at y 520.
                Vector2 RenderPos = new Vector2(80.0f, ScreenRenderTarget.Height - Game.MenuMan.CreditScreenScrollPos * Game.MenuMan.CreditScreenScrollSpeed);
                Rectangle CreditScissorBox = new Rectangle();
                CreditScissorBox.X = (int)RenderPos.X;
                CreditScissorBox.Y = (int)RenderPos.Y;
                float CreditScale = 0.7f;

                // Each line's colour comes from its own y, so lines fade one by one as they cross
                // the top and bottom bands.
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "We'd love to pop up a dialog that", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                // Lines advance by the font's full LineSpacing, even though the text is drawn at
                // 0.7 scale. Steps of 1.5 times LineSpacing mark paragraph breaks.
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "allowed you to rate Flowrider right", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "here.", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing * 1.5f;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Unfortunately, we can't do that.", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing * 1.5f;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "But please take the time to go", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "back to Game Marketplace in the", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "dashboard and rate it there.", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing * 1.5f;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Alternatively you can rate Flowrider", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "on Xbox.com. ", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing * 1.5f;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "A good rating helps us to survive", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "and means we'll be able to bring", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "you more great games in the future.", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing * 1.5f;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Thanks for your support.", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Bluepeak Studio", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.End();
            }

        }

        /// <summary>
        /// Draws the scrolling credits once the screen transition is complete. Each line is placed
        /// below the one before and coloured by its own y through GetColFromY.
        /// </summary>
        void CreditsRender()
        {
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                Game.MenuMan.FontSpriteBatch.Begin();
                // This is the same start position as RateThisGameRender, so both texts scroll in
                // from the bottom edge at the same rate.
                Vector2 RenderPos = new Vector2(80.0f, ScreenRenderTarget.Height - Game.MenuMan.CreditScreenScrollPos * Game.MenuMan.CreditScreenScrollSpeed);
                Rectangle CreditScissorBox = new Rectangle();
                CreditScissorBox.X = (int)RenderPos.X;
                CreditScissorBox.Y = (int)RenderPos.Y;
                float CreditScale = 0.7f;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Flowrider is a Bluepeak Studio Game", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "made with assistance from the Abertay", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "prototype development fund.", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;

                // A second LineSpacing step with no text between leaves a blank line between
                // credit groups.
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Bluepeak Studio:", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Alex \"Ace\" Morgan", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Sam Carter", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Jamie Reid", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Robin Hale", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Chris Lowe", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Pat Dunn", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;

                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Stay in touch...", RenderPos, GetColFromY(RenderPos.Y), 0,
                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Twitter: #bluepeakstudio", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Facebook: facebook.com/bluepeakstudio", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Website: http://www.bluepeak.example", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Email: info@bluepeak.example", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;

                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "If you like Flowrider, check out our", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "other XBLIG:", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing * 1.5f;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Zombiez 8 My Cookiez", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "College Lacrosse 2011", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "NLL Lacrosse 2011", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Inside Lacrosse's CL2010", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Fitba", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;

                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Thanks for playing!", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);
                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;

                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, "Copyright Bluepeak Studio Ltd 2011", RenderPos, GetColFromY(RenderPos.Y), 0,
                                                                                Vector2.Zero, CreditScale, SpriteEffects.None, 0);

                RenderPos.Y += Game.MenuMan.MenuText.LineSpacing;
                Game.MenuMan.FontSpriteBatch.End();
            }
        }

        /// <summary>
        /// Runs the multiplayer menu screen. The screen's default item handling uses
        /// SelectedPadIndex, not the PI argument.
        /// </summary>
        void MPMenuUpdate(int PI)
        {
            if (ShouldAcceptInput())
            {
                // Default item handling runs only while input is accepted and before commonUpdate,
                // so item choices are made before the shared per-frame work.
                CurrentScreen.DefaultUpdate(SelectedPadIndex);
            }
            commonUpdate();
            

            // Back from this screen plays the back sound and returns to the game choice screen.
            if (ShouldAcceptInput() && Input.BackPressed(SelectedPadIndex))
            {
                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                MenuSoundCue.Play();
                ChangeToScreen(GameChoiceScreen);
            }
        }

        public override void Update()
        {
            // The whole menu update, and so all input and screen changes, is skipped while
            // WipeLevel is above 0.
            if (Game.GameMan.WipeLevel <= 0)
            {
                base.Update();
            }
        }

        /// <summary>
        /// Leaves the title screen for the press-start screen on select, or by itself once more
        /// than 4 seconds of total game time have passed. Both ways hook the invite-accepted
        /// handler as they move on.
        /// </summary>
        void TitleUpdate(int PI)
        {
            if (Input.SelectPressed())
            {
                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
                MenuSoundCue.Play();
                ChangeToScreen(PressStartScreen);

                NetworkSession.InviteAccepted += new EventHandler<InviteAcceptedEventArgs>(Game.GameMan.GameNet.InviteAccepted);
            }
            if (GameFrame.CurrentGameTime != null)
            {
                // Skip the intro screen automatically after a few seconds
                if (GameFrame.CurrentGameTime.TotalGameTime.TotalSeconds > (4))
                {
                    ChangeToScreen(PressStartScreen);

                    NetworkSession.InviteAccepted += new EventHandler<InviteAcceptedEventArgs>(Game.GameMan.GameNet.InviteAccepted);
                }
            }
        }
        /// <summary>
        /// Every path returns true, including game types the switch does not list.
        /// </summary>
        bool CanStartGame()
        {
            switch (Game.GameMan.GameType)
            {
                case GameManager.eGameType.eLaps:
                    {
                        return true;
                    }
                case GameManager.eGameType.eSprint:
                    {
                        return true;
                    }
            }
            return true;
        }

        void MainMenuUpdate(int PI)
        {
        }

        /// <summary>
        /// Flips the rumble setting and plays the change sound.
        /// </summary>
        void ToggleRumbleFunc()
        {
            if (GameFrame.GameSettings.RumbleOn == true)
            {
                GameFrame.GameSettings.RumbleOn = false;
            }
            else
            {
                GameFrame.GameSettings.RumbleOn = true;
            }
            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
            MenuSoundCue.Play();
        }

        /// <summary>
        /// Rumble has only two states, so left and right both toggle it. Left is checked first, so
        /// only one toggle happens per frame.
        /// </summary>
        void ChangeRumble(int PI)
        {
            if (Input.LeftDeBounce(PI))
            {
                ToggleRumbleFunc();
            }
            else
            {
                if (Input.RightDeBounce(PI))
                {
                    ToggleRumbleFunc();
                }
            }
        }

        /* Sets the audio category volumes based on the settings that are contained in GameFrame
         * which may be reloaded at runtime or by the user in game.
         */
        public override void SetAudioLevels()
        {
            // The categories are fetched again on each call, so the stored category objects always
            // match the current audio engine.
            Game.GameMan.MusicCategory = GameManager.audioEngine.GetCategory("Music");
            Game.GameMan.DefaultCategory = GameManager.audioEngine.GetCategory("Default");

            // Settings are squared before use, which gives finer control at low volumes. For
            // example, a setting of 0.5 plays at 0.25, and 0.1 plays at 0.01.
            Game.GameMan.MusicCategory.SetVolume(GameFrame.GameSettings.MusicVolume * GameFrame.GameSettings.MusicVolume);
            Game.GameMan.DefaultCategory.SetVolume(GameFrame.GameSettings.DefaultVolume * GameFrame.GameSettings.DefaultVolume);
        }

        /// <summary>
        /// Moves the effects volume by 0.02 per left or right press, clamped to 0 to 1, so there
        /// are 50 steps from silent to full. The new level is applied at once.
        /// </summary>
        void ChangeSFXVolume(int PI)
        {
            if (Input.LeftPressed(PI))
            {
                // A step can go past the limit, for example 0.01 - 0.02 = -0.01. The clamp brings
                // it back to 0.
                GameFrame.GameSettings.DefaultVolume -= 0.02f;
                if (GameFrame.GameSettings.DefaultVolume < 0.0f)
                {
                    GameFrame.GameSettings.DefaultVolume = 0.0f;
                }
                SetAudioLevels();
                // A sample cue plays only when the last menu cue has finished or none exists yet,
                // so repeated steps do not stack the sound. The sample plays in the Default
                // category, so the player hears the new level.
                if (MenuSoundCue == null ||
                    (MenuSoundCue.IsPlaying == false && MenuSoundCue.IsPreparing == false))
                {
                    MenuSoundCue = GameManager.GameSoundBank.GetCue("Swish");
                    MenuSoundCue.Play();
                }
            }
            else if (Input.RightPressed(PI))
            {
                GameFrame.GameSettings.DefaultVolume += 0.02f;
                if (GameFrame.GameSettings.DefaultVolume > 1.0f)
                {
                    GameFrame.GameSettings.DefaultVolume = 1.0f;
                }
                SetAudioLevels();
                if (MenuSoundCue == null ||
                    (MenuSoundCue.IsPlaying == false && MenuSoundCue.IsPreparing == false))
                {
                    MenuSoundCue = GameManager.GameSoundBank.GetCue("Swish");
                    MenuSoundCue.Play();
                }
            }
        }

        /// <summary>
        /// Moves the music volume by 0.04 per press, clamped to 0 to 1, which gives 25 steps.
        /// Unlike the effects volume, it plays no sample cue.
        /// </summary>
        void ChangeMusicVolume(int PI)
        {
            if (Input.LeftPressed(PI))
            {
                // Repeated float steps may not land exactly on 0 or 1. For example, 0.02 - 0.04
                // gives -0.02, which the clamp turns into 0.
                GameFrame.GameSettings.MusicVolume -= 0.04f;
                if (GameFrame.GameSettings.MusicVolume < 0.0f)
                {
                    GameFrame.GameSettings.MusicVolume = 0.0f;
                }
                SetAudioLevels();
            }
            else if (Input.RightPressed(PI))
            {
                GameFrame.GameSettings.MusicVolume += 0.04f;
                if (GameFrame.GameSettings.MusicVolume > 1.0f)
                {
                    GameFrame.GameSettings.MusicVolume = 1.0f;
                }
                SetAudioLevels();
            }
        }

        /// <summary>
        /// Returns false when nobody is signed in. For system link, any signed-in profile is
        /// enough.
        /// </summary>
        public bool ValidProfileSignedIn(bool SystemLink)
        {
            if (SignedInGamer.SignedInGamers.Count == 0)
            {
                return false;
            }
            if (SystemLink == false)
            {
                // For Live play, every signed-in profile must be signed in to Live and allowed
                // online sessions. One profile that fails either check makes the whole result
                // false.
                for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                {
                    SignedInGamer SG = SignedInGamer.SignedInGamers[i];

                    if (SG.IsSignedInToLive == false)
                    {
                        return false;
                    }
                    if (SG.Privileges.AllowOnlineSessions == false)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
