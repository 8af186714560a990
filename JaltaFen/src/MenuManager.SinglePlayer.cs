/*
 * Builds the single-player race catalogue and its four tiers, and runs the single-player race
 * picker as a four-step state machine (tier, map, ship, colour). It also drives the credits,
 * press-start and controls screens, and formats race times as text. ReadInfo fills RaceInfos and
 * ListofTiers, and sets the starting CurRaceSelection. PressStartUpdate resolves which pad and
 * profile is playing, loads that player's record, then calls UpdateTiers to recompute which tiers
 * are open. SPUpdatePhase1 walks ListofTiers with TierSelected and RaceSelection, keeps
 * CurRaceSelection in step, and copies it into Game.GameMan.CurRaceInfo just before StartGame.
 * SPRender draws whichever step ActualSPRenderState names, so ReadInfo must have filled
 * ListofTiers before these paths index it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Collision;
using Microsoft.Xna.Framework.Content;
using GameFramework;
using Microsoft.Xna.Framework.Audio;
using System.Xml.Serialization;



namespace JaltaFen
{
    public partial class MenuManager : FrameworkMenuManager
    {
        /// <summary>
        /// Creates nineteen RaceInfo objects, each with an id, a map name, three content paths (the
        /// base path, then the base with "MiniMap" and "Normals" appended) and a trailing integer.
        /// It appends them to RaceInfos, then shares the same objects out across four tiers.
        /// Variable names do not follow the ids: for example TestRaceRaceInfoSprint8 holds
        /// RACE_TURBULENCE.
        /// </summary>
        private void ReadInfo()
        {
            // RaceInfos is appended in the order of the Add calls below, so this RACE_DELUGE entry
            // becomes RaceInfos[0]. That matters because backing out of the map screen restores
            // RaceInfos[0] as the current selection.
            RaceInfo TestRaceRaceInfo = new RaceInfo(RACEIDS.RACE_DELUGE, "Race_Map1", "Gfx/LevelsExtra/Race_Map1", 
                "Gfx/LevelsExtra/Race_Map1MiniMap", "Gfx/LevelsExtra/Race_Map1Normals", 16);
                        RaceInfo TestRaceRaceInfo2 = new RaceInfo(RACEIDS.RACE_LAGUNA, "Race_Map2", "Gfx/LevelsExtra/Race_Map2",
                "Gfx/LevelsExtra/Race_Map2MiniMap", "Gfx/LevelsExtra/Race_Map2Normals", 16);
            RaceInfo TestRaceRaceInfoRace3 = new RaceInfo(RACEIDS.RACE_PIPELINE, "Race_Map3", "Gfx/LevelsExtra/Race_Map3", 
                "Gfx/LevelsExtra/Race_Map3MiniMap", "Gfx/LevelsExtra/Race_Map3Normals", 16);
            RaceInfo TestRaceRaceInfoRace4 = new RaceInfo(RACEIDS.RACE_FORMULA, "Race_Map4", "Gfx/LevelsExtra/Race_Map4",
                "Gfx/LevelsExtra/Race_Map4MiniMap", "Gfx/LevelsExtra/Race_Map4Normals", 16);
            RaceInfo TestRaceRaceInfoSprint8 = new RaceInfo(RACEIDS.RACE_TURBULENCE, "Sprint_Map8", "Gfx/LevelsExtra/Sprint_Map8",
                "Gfx/LevelsExtra/Sprint_Map8MiniMap", "Gfx/LevelsExtra/Sprint_Map8Normals", 16);
            RaceInfo TestRaceRaceInfoRace6 = new RaceInfo(RACEIDS.RACE_LOST, "Race_Map6", "Gfx/LevelsExtra/Race_Map6",
                "Gfx/LevelsExtra/Race_Map6MiniMap", "Gfx/LevelsExtra/Race_Map6Normals", 16);
            RaceInfo TestRaceRaceInfoRace7 = new RaceInfo(RACEIDS.RACE_MANHATTAN, "Race_Map7", "Gfx/LevelsExtra/Race_Map7",
                "Gfx/LevelsExtra/Race_Map7MiniMap", "Gfx/LevelsExtra/Race_Map7Normals", 16);
            RaceInfo TestRaceRaceInfoRace8 = new RaceInfo(RACEIDS.RACE_DUST, "Race_Map8", "Gfx/LevelsExtra/Race_Map8",
                "Gfx/LevelsExtra/Race_Map8MiniMap", "Gfx/LevelsExtra/Race_Map8Normals", 16);

                        RaceInfo TestRaceRaceInfoSprint1 = new RaceInfo(RACEIDS.RACE_DUNE, "Sprint_Map1", "Gfx/LevelsExtra/Sprint_Map1",
                "Gfx/LevelsExtra/Sprint_Map1MiniMap", "Gfx/LevelsExtra/Sprint_Map1Normals", 16);
            RaceInfo TestRaceRaceInfoSprint2 = new RaceInfo(RACEIDS.RACE_VELOCITY, "Sprint_Map2", "Gfx/LevelsExtra/Sprint_Map2",
                "Gfx/LevelsExtra/Sprint_Map2MiniMap", "Gfx/LevelsExtra/Sprint_Map2Normals", 16);

                        // Unlike the other eighteen entries, this one passes 3 rather than 16 as
                        // the last constructor argument.
                        RaceInfo TestRaceRaceInfoSprint4 = new RaceInfo(RACEIDS.RACE_WHIPLASH, "Sprint_Map4", "Gfx/LevelsExtra/Sprint_Map4",
                "Gfx/LevelsExtra/Sprint_Map4MiniMap", "Gfx/LevelsExtra/Sprint_Map4Normals", 3);
            RaceInfo TestRaceRaceInfoSprint9 = new RaceInfo(RACEIDS.RACE_MIRAGE, "Sprint_Map9", "Gfx/LevelsExtra/Sprint_Map9",
                "Gfx/LevelsExtra/Sprint_Map9MiniMap", "Gfx/LevelsExtra/Sprint_Map9Normals", 16);

            RaceInfo TestRaceRaceInfoRace10 = new RaceInfo(RACEIDS.RACE_LOTSOFTREES, "Race_Map10", "Gfx/LevelsExtra/Race_Map10",
                "Gfx/LevelsExtra/Race_Map10MiniMap", "Gfx/LevelsExtra/Race_Map10Normals", 16);
            RaceInfo TestRaceRaceInfoSprint7 = new RaceInfo(RACEIDS.RACE_RAPIDS, "Sprint_Map7", "Gfx/LevelsExtra/Sprint_Map7",
                "Gfx/LevelsExtra/Sprint_Map7MiniMap", "Gfx/LevelsExtra/Sprint_Map7Normals", 16);
            RaceInfo TestRaceRaceInfoRace5 = new RaceInfo(RACEIDS.RACE_CALYPSO, "Race_Map5", "Gfx/LevelsExtra/Race_Map5",
               "Gfx/LevelsExtra/Race_Map5MiniMap", "Gfx/LevelsExtra/Race_Map5Normals", 16);
            RaceInfo TestRaceRaceInfoRace12 = new RaceInfo(RACEIDS.RACE_ROOKIE, "Race_Map12", "Gfx/LevelsExtra/Race_Map12",
                "Gfx/LevelsExtra/Race_Map12MiniMap", "Gfx/LevelsExtra/Race_Map12Normals", 16);
            RaceInfo TestRaceRaceInfoRace13 = new RaceInfo(RACEIDS.RACE_TEST, "Race_Map13", "Gfx/LevelsExtra/Race_Map13",
                "Gfx/LevelsExtra/Race_Map13MiniMap", "Gfx/LevelsExtra/Race_Map13Normals", 16);
            RaceInfo TestRaceRaceInfoRace11 = new RaceInfo(RACEIDS.RACE_TRIFORCE, "Race_Map11", "Gfx/LevelsExtra/Race_Map11",
                "Gfx/LevelsExtra/Race_Map11MiniMap", "Gfx/LevelsExtra/Race_Map11Normals", 16);
            RaceInfo TestRaceRaceInfoRace14 = new RaceInfo(RACEIDS.RACE_BOX, "Race_Map14", "Gfx/LevelsExtra/Race_Map14",
                "Gfx/LevelsExtra/Race_Map14MiniMap", "Gfx/LevelsExtra/Race_Map14Normals", 16);

            // Add all of the race infos to array
            RaceInfos.Add(TestRaceRaceInfo);
            RaceInfos.Add(TestRaceRaceInfo2);
            RaceInfos.Add(TestRaceRaceInfoRace3);
            RaceInfos.Add(TestRaceRaceInfoRace4);
            RaceInfos.Add(TestRaceRaceInfoSprint8);
            RaceInfos.Add(TestRaceRaceInfoRace6);
            RaceInfos.Add(TestRaceRaceInfoRace7);
            RaceInfos.Add(TestRaceRaceInfoRace8);
            RaceInfos.Add(TestRaceRaceInfoSprint1);
            RaceInfos.Add(TestRaceRaceInfoSprint2);
            RaceInfos.Add(TestRaceRaceInfoSprint4);
            RaceInfos.Add(TestRaceRaceInfoSprint9);
            RaceInfos.Add(TestRaceRaceInfoRace10);
            RaceInfos.Add(TestRaceRaceInfoSprint7);
            RaceInfos.Add(TestRaceRaceInfoRace5);
            RaceInfos.Add(TestRaceRaceInfoRace12);
            RaceInfos.Add(TestRaceRaceInfoRace13);
            RaceInfos.Add(TestRaceRaceInfoRace11);
            RaceInfos.Add(TestRaceRaceInfoRace14);
            
            // create tiers
            ListofTiers[0] = new Tier(null, null);
            ListofTiers[1] = new Tier(null, null);
            ListofTiers[2] = new Tier(null, null);
            ListofTiers[3] = new Tier(null, null);
            
            // add races
            ListofTiers[0].addRace(TestRaceRaceInfoRace13);
            ListofTiers[0].addRace(TestRaceRaceInfoSprint9);
            ListofTiers[0].addRace(TestRaceRaceInfo);
            ListofTiers[0].addRace(TestRaceRaceInfoRace5);
            ListofTiers[0].addRace(TestRaceRaceInfoRace8);

            ListofTiers[1].addRace(TestRaceRaceInfoRace3);
            ListofTiers[1].addRace(TestRaceRaceInfoSprint4);
            ListofTiers[1].addRace(TestRaceRaceInfoRace4);
            ListofTiers[1].addRace(TestRaceRaceInfoRace10);
            ListofTiers[1].addRace(TestRaceRaceInfoSprint2);

            ListofTiers[2].addRace(TestRaceRaceInfoRace6);
            ListofTiers[2].addRace(TestRaceRaceInfoSprint8);
            ListofTiers[2].addRace(TestRaceRaceInfoRace14);
            ListofTiers[2].addRace(TestRaceRaceInfo2);

            ListofTiers[3].addRace(TestRaceRaceInfoSprint1);
            ListofTiers[3].addRace(TestRaceRaceInfoSprint7);
            ListofTiers[3].addRace(TestRaceRaceInfoRace7);
            ListofTiers[3].addRace(TestRaceRaceInfoRace12);
            ListofTiers[3].addRace(TestRaceRaceInfoRace11);

            // The default selection is the same object as RaceInfos[0], which is also the value
            // the map screen restores when backing out to the tier list.
            CurRaceSelection = TestRaceRaceInfo;

        }


        ////////////////////////////////////////////////////////////////////////////////
        private void SPUpdate(int PI)
        {

            // Menu navigation runs only while input is accepted, for example not during a screen
            // transition. commonUpdate still runs every frame either way.
            if (ShouldAcceptInput())
            {
                SPUpdatePhase1();
            }
            commonUpdate();
        }

        ////////////////////////////////////////////////////////////////////////////////
        public void UpdateTiers()
        {
            // The first pass refreshes each tier's completeness and locks every tier. Starting
            // from all-locked means a previously loaded profile's unlocks never carry over when
            // PressStartUpdate loads a new record.
            foreach(Tier t in ListofTiers)
            {
                t.updateCompleteness();
                t.mIsLocked = true;
            }

            ListofTiers[0].mIsLocked = false;

            // The loop runs upward and checks the lock state just written for tier i - 1, so
            // unlocks cascade. With completeness 60, 55, 10 and 80, tiers 0 to 2 open, and tier 3
            // stays locked because tier 2 is at 10. If tier 1 were at 40, tiers 2 and 3 would stay
            // locked whatever their own scores.
            for(int i = 1; i < ListofTiers.Length; ++i)
            {
                // The comparison is strict, so 49.5 exactly does not unlock the next tier but 49.6
                // does. The locked-tier dialog in SPUpdatePhase1 describes this as 50%.
                if (!ListofTiers[i - 1].mIsLocked && ListofTiers[i - 1].getCompleteness() > 49.5f)
                {
                    ListofTiers[i].mIsLocked = false;
                }
            }
            
        }

        ////////////////////////////////////////////////////////////////////////////////
        private void CreditsUpdate(int PI)
        {
            commonUpdate();

            // The credits advance on their own every frame by elapsed time times
            // RateThisGameSpeedMod, before any stick input is applied.
            CreditScreenScrollPos += Game.GameMan.ElapsedGameTime() * RateThisGameSpeedMod;

            if (ShouldAcceptInput())
            {
                // Every connected pad state is scanned, and both sticks on each pad add their own
                // offset. A stick counts only when its Y exceeds 0.3 in magnitude. Pushing up
                // (positive Y) moves the position back and pushing down moves it forward, at three
                // times the elapsed time per unit of deflection.
                for (int i = 0; i < GameFrame.CurrentPadState.Length; i++)
                {
                    if (Math.Abs(GameFrame.CurrentPadState[i].ThumbSticks.Left.Y) > 0.3f)
                    {
                        Game.MenuMan.CreditScreenScrollPos -=
                            Game.GameMan.ElapsedGameTime() * 3.0f * GameFrame.CurrentPadState[i].ThumbSticks.Left.Y;
                    }

                    if (Math.Abs(GameFrame.CurrentPadState[i].ThumbSticks.Right.Y) > 0.3f)
                    {
                        Game.MenuMan.CreditScreenScrollPos -=
                            Game.GameMan.ElapsedGameTime() * 3.0f * GameFrame.CurrentPadState[i].ThumbSticks.Right.Y;
                    }
                }

                // Only the upper end wraps: past CreditScreenScrollLength the position returns to
                // 0. Both this wrap and the exit check run only while input is accepted.
                if (CreditScreenScrollPos > CreditScreenScrollLength)
                {
                    CreditScreenScrollPos = 0.0f;
                }

                // Only the pad that selected the profile, SelectedPadIndex, can leave the credits;
                // either select or back returns to GameChoiceScreen.
                if (Input.SelectPressed(SelectedPadIndex) ||
                     Input.BackPressed(SelectedPadIndex))
                {
                    MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                    MenuSoundCue.Play();

                    FadeToScreen(GameChoiceScreen);
                    
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        private void PressStartUpdate(int PI)
        {
            // The press-start flow spans several frames once a sign-in has been requested. While
            // the Guide is showing, each update returns early. After the Guide closes, this branch
            // finishes the same steps as the direct-profile path below and then clears
            // WaitingForGuide.
            if (WaitingForGuide)
            {
                if (Guide.IsVisible)
                {
                    return;
                }

                // get the name 
                string PlayerName;


                // Pad indices are shifted by one when looking up names: pad index i reads name
                // slot i - 1, as in the selection loop below.
                PlayerName = GetNameForPadIndex(SelectedPadIndex - 1);

                // The record is cleared and loaded before UpdateTiers, because UpdateTiers
                // recalculates each tier's completeness and locks right after.
                Game.GameMan.PRecord.Clear();
                Game.GameMan.PRecord.LoadPR(false, PlayerName);

                // set the tiers open etc
                UpdateTiers();


                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                MenuSoundCue.Play();

                FadeToScreen(GameChoiceScreen);

                WaitingForGuide = false;
                return;
            }

            // The screen's default update and commonUpdate run every frame, before any selection
            // is processed.
            CurrentScreen.DefaultUpdate(SelectedPadIndex);
            commonUpdate();

            // you can always select yourself to go into the main menu
            if (ShouldAcceptInput())
            {
                // Indices 0 to 4 are all polled, so any of them can claim the menu. The first
                // index found with select pressed becomes SelectedPadIndex, which every later
                // single-player, credits and controls update reads.
                for (int i = 0; i < 5; i++)
                {
                    if (Input.SelectPressed(i))
                    {
                        // update which PadIndex we have for later updates
                        // this is going to be player ONE, but needs to be set 
                        // incase of modi players
                        SelectedPadIndex = i;

                        // initialize the hall of shame
                        Game.GameMan.HST().InitHST();

                        string PlayerName;

                        // get user name from pad index
                        if (i == 0)
                        {
                            PlayerName = null;
                        }
                        else
                        {
                            PlayerName = GetNameForPadIndexNull(i - 1);
                        }

                        // if we never found it
                        if (PlayerName == null)
                        {
                            // pop up signin stuff
                            Guide.ShowSignIn(1, false);
                            PlayerName = "Player " + i.ToString();
                            WaitingForGuide = true;
                        }
                        else
                        {
                            // we have a profile
                            Game.GameMan.PRecord.Clear();
                            // A profile was found immediately, so the menu skips the Guide and
                            // does the load, tier update and fade in this same frame.
                            Game.GameMan.PRecord.LoadPR(false, PlayerName);
                            // set the tiers open etc
                            UpdateTiers();

                            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                            MenuSoundCue.Play();

                            FadeToScreen(GameChoiceScreen);

                            // Returning here stops the scan, so a later index pressing select in
                            // the same frame cannot replace SelectedPadIndex.
                            return;
                        }
                    }
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        private void ControlsUpdate(int PI)
        {
            commonUpdate();

            // Both the selected pad and the second split-screen controller can dismiss the
            // controls screen. This check is not gated by ShouldAcceptInput.
            if (Input.SelectPressed(SelectedPadIndex) ||
                Input.BackPressed(SelectedPadIndex) ||
                Input.SelectPressed(SplitScreen_SecondControllerIndex) ||
                Input.BackPressed(SplitScreen_SecondControllerIndex))
            {
                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                MenuSoundCue.Play();

                // Opened from inside a game, the controls screen switches straight back to the
                // in-game options. Opened from the front end, it fades back to the game options
                // screen.
                if (CurrentScreen == InGameControlsScreen)
                {
                    ChangeToScreen(InGameOptionsScreen);
                }
                else
                {
                    FadeToScreen(GameOptionsScreen);
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        private void SPUpdatePhase1()
        {

            if (ShouldAcceptInput())
            {
                // Every input check and the MenuPlayers index in this method use the pad that
                // claimed the menu on the press-start screen.
                int PI = SelectedPadIndex;

                // Select moves the state one step forward: TIER to MAP to SHIPCHOICE to
                // COLOURCHOICE, and from COLOURCHOICE it starts the race. The MenuSelect sound
                // plays even when the chosen tier turns out to be locked.
                if (Input.SelectPressed(PI))
                {
                    //move to next state

                    MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuSelect");
                    MenuSoundCue.Play();

                    if (ActualSPRenderState == SPRenderStates.TIER)
                    {
                        // A locked tier shows a two-line dialog and leaves the state on TIER, so
                        // the player can pick another tier.
                        if (ListofTiers[TierSelected].mIsLocked)
                        {
                            PopInfoDialog("Tier Locked - you need 50% completion");
                            mDialogText.Add("in previous tier to unlock");
                        }
                        else
                        {
                            // Entering a tier always starts at its first race, and
                            // CurRaceSelection is set at once so the map screen has something to
                            // show on its first frame.
                            RaceSelection = 0;
                            CurRaceSelection = ListofTiers[TierSelected].getRace(RaceSelection);

                            ActualSPRenderState = SPRenderStates.MAP;
                        }

                    }
                        // map screen
                    else
                        if (ActualSPRenderState == SPRenderStates.MAP)
                        {
                            ActualSPRenderState = SPRenderStates.SHIPCHOICE;
                        }
                        else
                            if (ActualSPRenderState == SPRenderStates.SHIPCHOICE)
                            {
                                ActualSPRenderState = SPRenderStates.COLOURCHOICE;
                            }
                            else
                                if (ActualSPRenderState == SPRenderStates.COLOURCHOICE)
                                {
                                    // The chosen race is handed to the game manager before
                                    // StartGame, so the race that starts is whatever
                                    // CurRaceSelection held at this moment. MenuSoundCue is
                                    // reassigned here, replacing the MenuSelect cue played above.
                                    Game.GameMan.CurRaceInfo = CurRaceSelection;
                                    MenuSoundCue = GameManager.GameSoundBank.GetCue("Final_Selection");
                                    MenuSoundCue.Play();
                                    StartGame();
                                }
                }
                else if (Input.BackPressed(PI))
                {
                    // go back to main screen
                    MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuBack");
                    MenuSoundCue.Play();
                    // Back reverses the forward chain one step at a time; from the tier list it
                    // leaves single-player for GameChoiceScreen.
                    if (ActualSPRenderState == SPRenderStates.TIER)
                    {
                        FadeToScreen(GameChoiceScreen);
                    }
                    else
                        if (ActualSPRenderState == SPRenderStates.MAP)
                        {
                            // back to tier
                            ActualSPRenderState = SPRenderStates.TIER;
                            // Backing out to the tier list resets the race index and restores
                            // RaceInfos[0], the same default ReadInfo sets.
                            RaceSelection = 0;
                            CurRaceSelection = RaceInfos[0];
                        }
                        else
                            if (ActualSPRenderState == SPRenderStates.SHIPCHOICE)
                            {
                                ActualSPRenderState = SPRenderStates.MAP;
                            }
                            else
                                if (ActualSPRenderState == SPRenderStates.COLOURCHOICE)
                                {
                                    ActualSPRenderState = SPRenderStates.SHIPCHOICE;
                                }

                }

                // Left and right handling runs after the select and back checks in the same frame,
                // so it applies to whatever state those checks just produced. On the ship screen,
                // left calls nextShip and right calls prevShip; the colour screen maps left to
                // prevColour and right to nextColour.
                if (ActualSPRenderState == SPRenderStates.SHIPCHOICE)
                {
                    // right change ship
                    if (Input.LeftDeBounce(PI))
                    {
                        MenuPlayers[PI].nextShip();
                    }
                    else
                        if (Input.RightDeBounce(PI))
                        {
                            MenuPlayers[PI].prevShip();
                        }
                }
                else
                    if (ActualSPRenderState == SPRenderStates.COLOURCHOICE)
                    {
                        // change colour
                        if (Input.LeftDeBounce(PI))
                        {
                            MenuPlayers[PI].prevColour();
                        }
                        else
                            if (Input.RightDeBounce(PI))
                            {
                                MenuPlayers[PI].nextColour();
                            }
                    }


                if (Input.UpDeBounce(PI))
                {
                    // move up the list
                    if (ActualSPRenderState == SPRenderStates.TIER)
                    {
                        MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
                        MenuSoundCue.Play();
                        // Pre-decrement with wrap-around: with four tiers, moving up from 0 gives
                        // -1, which wraps to 3. Locked tiers can still be highlighted, because the
                        // lock is only checked when select is pressed.
                        TierSelected = --TierSelected < 0 ? (ListofTiers.Length - 1) : TierSelected;
                    }
                        // map screen
                    else
                        if (ActualSPRenderState == SPRenderStates.MAP)
                        {
                            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
                            MenuSoundCue.Play();
                            // The wrap uses the current tier's own race count. In tier 2, which
                            // has four races, moving up from 0 lands on 3. CurRaceSelection
                            // follows so the preview changes immediately.
                            RaceSelection = --RaceSelection < 0 ? (ListofTiers[TierSelected].getNumRaces() - 1) : RaceSelection;
                            CurRaceSelection = ListofTiers[TierSelected].getRace(RaceSelection);

                        }

                }
                else
                    if (Input.DownDeBounce(PI))
                    {
                        if (ActualSPRenderState == SPRenderStates.TIER)
                        {
                            MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
                            MenuSoundCue.Play();
                            // Pre-increment with wrap-around: from tier 3, the index becomes 4,
                            // which is at least the array length of 4, so it wraps to 0.
                            TierSelected = ++TierSelected >= ListofTiers.Length ? 0 : TierSelected;
                        }
                            // map screen
                        else
                            if (ActualSPRenderState == SPRenderStates.MAP)
                            {
                                MenuSoundCue = GameManager.GameSoundBank.GetCue("MenuChange");
                                MenuSoundCue.Play();
                                // In a five-race tier, moving down from 4 gives 5, which reaches
                                // getNumRaces and wraps to 0. Up and down are exclusive in one
                                // frame because of the else.
                                RaceSelection = ++RaceSelection >= ListofTiers[TierSelected].getNumRaces() ? 0 : RaceSelection;
                                CurRaceSelection = ListofTiers[TierSelected].getRace(RaceSelection);
                            }
                    }
            }
            // commonUpdate runs at the end whether or not input was accepted.
            commonUpdate();
        }


        ////////////////////////////////////////////////////////////////////////////////
        private void SPRender()
        {
            // Nothing is drawn until the screen transition has fully finished. The Begin/End pair
            // brackets every phase's drawing in one sprite batch, so the phase methods must not
            // begin their own batch on FontSpriteBatch.
            if (MenuScreenTransitionFrac >= 1.0f)
            {
                Game.MenuMan.FontSpriteBatch.Begin();

                // Only TIER has its own renderer; MAP, SHIPCHOICE and COLOURCHOICE all share
                // SPRenderPhase3.
                switch (ActualSPRenderState)
                {
                    case SPRenderStates.TIER:
                        SPRenderPhase1();
                        break;
                   
                    case SPRenderStates.MAP:
                        SPRenderPhase3();
                        break;
                    case SPRenderStates.SHIPCHOICE:
                        SPRenderPhase3();
                        break;

                    case SPRenderStates.COLOURCHOICE:
                        SPRenderPhase3();
                        break;

                }


                Game.MenuMan.FontSpriteBatch.End();
            }
            

        }


        ////////////////////////////////////////////////////////////////////////////////
        public string GetTimeStringFromFloat(float Time)
        {
            // The input is in milliseconds and the fraction is shown as hundredths, truncated
            // rather than rounded. For example, 75432 gives m = 1, s = 75 - 60 = 15, and a
            // remainder of 432 / 10 = 43, so the result is "1:15.43".
            int m = (int)((Time) / 60000.0f);
            int s = (int)((Time) / 1000.0f) - m*60;
            int ms = (int)((Time - (((m * 60) * 1000) + (s * 1000))) / 10);

            string TimeText;

            // Minutes appear only when there is at least one. Then the seconds are padded to two
            // digits; otherwise they are not. For example, 9050 gives "9.05".
            if (m > 0)
            {
                TimeText = m.ToString() + ":";
                TimeText += s.ToString().PadLeft(2, '0') + ".";
                TimeText += ms.ToString().PadLeft(2, '0');
            }
            else
            {
                TimeText = s.ToString() + ".";
                TimeText += ms.ToString().PadLeft(2, '0');
            }

            return TimeText;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public string GetTimeStringFromFloatSecondsSigned(float _Time)
        {
            // The input is in seconds. The digits are computed from the magnitude, and the sign is
            // taken from the original value afterwards. For example, -83.456 gives m = 1, s = 23
            // and a fraction of 0.456 * 100, truncated to 45, so the result is "-1:23.45".
            float Time = Math.Abs(_Time);

            int m = (int)(Time / 60.0f);
            int s = (int)Time - m * 60;
            int ms = (int)((Time - m * 60 - s) * 100.0f);

            string TimeText;

            // Zero takes the plus sign, so an input of exactly 0 comes out as "+0.00".
            if (_Time >= 0.0f)
            {
                if (m > 0)
                {
                    TimeText = "+" + m.ToString() + ":";
                    TimeText += s.ToString().PadLeft(2, '0') + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
                else
                {
                    TimeText = "+" + s.ToString() + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
            }
            else
            {
                if (m > 0)
                {
                    TimeText = "-" + m.ToString() + ":";
                    TimeText += s.ToString().PadLeft(2, '0') + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
                else
                {
                    TimeText = "-" + s.ToString() + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
            }

            return TimeText;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public string GetTimeStringFromFloatSeconds(float _Time)
        {
            // The same split as the signed version, except that non-negative values get no leading
            // sign. For example, 5.5 gives "5.50" and -5.5 gives "-5.50".
            float Time = Math.Abs(_Time);

            int m = (int)(Time / 60.0f);
            int s = (int)Time - m * 60;
            int ms = (int)((Time - m * 60 - s) * 100.0f);

            string TimeText;

            if (_Time >= 0.0f)
            {
                if (m > 0)
                {
                    TimeText = m.ToString() + ":";
                    TimeText += s.ToString().PadLeft(2, '0') + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
                else
                {
                    TimeText = s.ToString() + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
            }
            else
            {
                if (m > 0)
                {
                    TimeText = "-" + m.ToString() + ":";
                    TimeText += s.ToString().PadLeft(2, '0') + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
                else
                {
                    TimeText = "-" + s.ToString() + ".";
                    TimeText += ms.ToString().PadLeft(2, '0');
                }
            }

            return TimeText;
        }
    }
}
