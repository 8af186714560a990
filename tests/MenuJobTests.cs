/*
 * Drives the running game through menu flows as frame-by-frame scripts, each an iterator handed to
 * GameHarness.Run that yields frames while keys are pressed and conditions are awaited. The Menu
 * property and Select read Game.MenuMan's current screen, so each step waits on the menu's own
 * state rather than on a fixed frame count. Options and Start form a two-run pair: the first run
 * changes and saves settings under a storage root, and the second run starts on that same root and
 * reads back what was loaded. The other scripts cover pausing and restarting a race, the
 * trial-mode online block, a two-player split-screen start, and Exit.
 */
using System;
using System.Collections.Generic;
using GameFramework;
using JaltaFen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Game = JaltaFen.Game;

namespace Tests
{
    /// <summary>
    /// The menu jobs beside a single race, as a new user takes them (GameHarness): the keyboard,
    /// and a VirtualPad for the second split-screen player.
    /// </summary>
    public class MenuJobTests
    {
        /// <summary>
        /// Evaluated on every access rather than cached, so a script sees Game.MenuMan as it is on
        /// the frame it checks.
        /// </summary>
        static MenuManager Menu { get { return Game.MenuMan; } }

        /// <summary>
        /// Presses Key on the current screen until its item Index is selected.
        /// </summary>
        static IEnumerable<int> Select(GameHarness H, int Index, Keys Key = Keys.Down)
        {
            // The condition looks up Items[Index] on Menu.CurrentScreen each time it is checked,
            // so Index must be in range for whichever screen is shown then.
            return H.PressUntil(Key, () => Menu.CurrentScreen.Items[Index].IsSelected, "item " + Index, 10);
        }

        [Fact]
        public void OptionsMovedInTheMenuAreSavedOnBackAndRestoredAtTheNextStart()
        {
            // Each callback runs only as the last step of its script, so these are set only when
            // that whole script finished.
            Settings Saved = null, Restored = null;
            GameHarness H = GameHarness.Run(h => Options(h, s => Saved = s));
            // The second run gets the first run's H.StorageRoot, so it starts on whatever the
            // first run's Back wrote there.
            GameHarness.Run(h => Start(h, s => Restored = s), H.StorageRoot);

            // These are the same thresholds the Options steps pressed past: effects below 1.0,
            // music below 0.8 and rumble off.
            Assert.True(Saved.DefaultVolume < 1.0f && Saved.MusicVolume < 0.8f && !Saved.RumbleOn);
            // Comparing tuples checks all three fields at once and reports every value side by
            // side when one differs.
            Assert.Equal((Saved.DefaultVolume, Saved.MusicVolume, Saved.RumbleOn), (Restored.DefaultVolume, Restored.MusicVolume, Restored.RumbleOn));
        }

        /// <summary>
        /// Main menu, Options: SFX and music down, rumble off, Back.
        /// </summary>
        static IEnumerable<int> Options(GameHarness H, Action<Settings> Saved)
        {
            foreach (int f in GamePlayTests.ToMainMenu(H)) yield return f;
            // Index 3 of the main menu is the entry that Enter then opens as the options screen.
            foreach (int f in Select(H, 3)) yield return f;
            // Waits for the transition fraction to reach 1 as well as for the SFX slider, so the
            // Left presses go to a fully shown options screen.
            foreach (int f in H.PressUntil(Keys.Enter, () => Menu.CurrentScreen.Items[0].Description == "SFX Slider" && Menu.MenuScreenTransitionFrac >= 1.0f, "the options")) yield return f;
            // S is the live settings object: the conditions below see each change as the sliders
            // move it, and the same object is handed to Saved.
            Settings S = GameFrame.GameSettings;
            foreach (int f in H.PressUntil(Keys.Left, () => S.DefaultVolume < 1.0f, "quieter effects")) yield return f;
            foreach (int f in Select(H, 1)) yield return f;
            foreach (int f in H.PressUntil(Keys.Left, () => S.MusicVolume < 0.8f, "quieter music")) yield return f;
            foreach (int f in Select(H, 2)) yield return f;
            foreach (int f in H.PressUntil(Keys.Right, () => !S.RumbleOn, "rumble off")) yield return f;
            // Back, not a save item, leaves the options; only the second run shows whether leaving
            // this way wrote the settings.
            foreach (int f in H.Press(Keys.Back)) yield return f;
            foreach (int f in H.Until(() => GamePlayTests.MenuShown(Menu.GameChoiceScreen), 200, "the main menu")) yield return f;
            Saved(S);
        }

        /// <summary>
        /// A start up to the tick that takes the storage device and loads the settings.
        /// </summary>
        static IEnumerable<int> Start(GameHarness H, Action<Settings> Loaded)
        {
            foreach (int f in H.Until(() => GameFrame.SaveDevice != null, 300, "the storage device")) yield return f;
            // One more frame lets the tick that took the device finish loading the settings before
            // they are read.
            yield return H.Frame;
            Loaded(GameFrame.GameSettings);
        }

        [Fact]
        public void PauseThenRestartRaceTakesTheRaceBackToItsCountdown()
        {
            GameHarness.Run(Pause);
        }

        static IEnumerable<int> Pause(GameHarness H)
        {
            foreach (int f in GamePlayTests.StartRace(H)) yield return f;
            GameManager G = Game.GameMan;
            Player P = G.Players[0];
            // The starting position is kept so the restart can be checked against it.
            Vector2 Grid = P.Pos;
            H.Hold(Keys.Up, true);
            // Both conditions must hold: the ship is more than 5 units from the grid and the race
            // clock is past 1000 ms, so the zero-timer and on-grid checks below can only pass
            // after a real reset.
            foreach (int f in H.Until(() => Vector2.Distance(P.Pos, Grid) > 5 && G.RaceTimer.ElapsedMilliseconds > 1000, 300, "the ship under way")) yield return f;
            H.Hold(Keys.Up, false);

            // Escape is repeated until the game is paused and the in-game menu is shown.
            foreach (int f in H.PressUntil(Keys.Escape, () => G.Paused && !Menu.InGameMenu.IsHidden, "the pause menu")) yield return f;
            // Index 2 of the pause menu is the entry whose Enter is expected to set
            // WaitingForStart.
            foreach (int f in Select(H, 2)) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => G.GameState == GameManager.eGameState.WaitingForStart, "the restart")) yield return f;
            // One more frame, so the asserts see the state after the restart and not only the tick
            // that set WaitingForStart.
            yield return H.Frame;
            Assert.False(G.Paused);
            Assert.True(Menu.InGameMenu.IsHidden);
            Assert.Equal(0, G.RaceTimer.ElapsedMilliseconds);
            Assert.Equal(GameManager.eGameState.WaitingForStart, P.PlayerRaceState);
            // Within 1 unit, where the ship had moved more than 5 before.
            Assert.True(Vector2.Distance(P.Pos, Grid) < 1, "back on the grid");
        }

        [Fact]
        public void InTheTrialQuickMatchShowsTheBuyNeededDialog()
        {
            // Set before the harness starts the game, so trial mode is in effect from its first
            // frame.
            Guide.SimulateTrialMode = true;
            GameHarness.Run(Trial);
        }

        static IEnumerable<int> Trial(GameHarness H)
        {
            foreach (int f in GamePlayTests.ToMainMenu(H)) yield return f;
            // Confirms that trial mode reached the game before the online path is tried.
            Assert.Contains(Menu.GameChoiceScreen.Items, Item => Item.Description == "Buy Full Game");
            foreach (int f in Select(H, 2)) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => GamePlayTests.MenuShown(Menu.MPMenu), "the online menu")) yield return f;
            // Enter on the online menu is pressed until any dialog is active; its first text line
            // is then checked.
            foreach (int f in H.PressUntil(Keys.Enter, () => Menu.mDialogActive != FrameworkMenuManager.Dialog.eInActive, "a dialog")) yield return f;
            Assert.Equal("Online play needs the full game.", Menu.mDialogText[0]);
            // The blocked path must not have turned the game into a network game.
            Assert.False(Game.GameMan.NetworkGame);
        }

        [Fact]
        public void ASplitScreenRaceHasTheKeyboardAndThePadAsItsTwoHumanPlayers()
        {
            GameHarness.Run(Split);
        }

        /// <summary>
        /// The pad joins with A; then both step through ship, colour and ready (the keyboard
        /// player also through the track), and one more A starts the race.
        /// </summary>
        static IEnumerable<int> Split(GameHarness H)
        {
            // The pad plays the second split-screen player, and the keyboard plays the first.
            VirtualPad Pad = new VirtualPad();
            foreach (int f in GamePlayTests.ToMainMenu(H)) yield return f;
            foreach (int f in Select(H, 1)) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => GamePlayTests.MenuShown(Menu.MPSelectionScreen), "the split screen menu")) yield return f;
            // Each pass holds A on the pad for two frames and then presses Enter on the keyboard,
            // so both players advance one step per pass; the loop makes at most 8 passes and stops
            // once the second loading has begun.
            for (int i = 0; i < 8 && !Game.GameMan.SecondLoadingStarted; i++)
            {
                Pad.Set(VirtualPad.Button.A, true);
                yield return H.Frame;
                yield return H.Frame;
                Pad.Set(VirtualPad.Button.A, false);
                foreach (int f in H.Press(Keys.Enter)) yield return f;
            }
            foreach (int f in H.Until(() => Game.GameMan.Active, 2000, "the race")) yield return f;

            // Slot 0 belongs to the keyboard player, so the pad must hold a later slot. The human
            // players (PadIndex of 0 or more) must be exactly those two, in player order: for
            // example { 0, 1 } when the pad took slot 1.
            int PadSlot = Menu.SplitScreen_SecondControllerIndex;
            Assert.True(PadSlot > 0);
            Assert.Equal(new[] { 0, PadSlot }, Game.GameMan.Players.FindAll(P => P.PadIndex >= 0).ConvertAll(P => P.PadIndex));
            Assert.Equal(GameManager.eViewType.eSplitScreenVertical, Game.GameMan.ViewType);
        }

        [Fact]
        public void ExitEndsTheGameLoopAndItsUpdateThread()
        {
            GameManager G = null;
            // G is captured just before Enter is pressed on Exit, so the test can check the game
            // manager after Run has returned.
            GameHarness H = GameHarness.Run(h => Exit(h, () => G = Game.GameMan));

            Assert.True(G.QuitRequested);
            Assert.False(((GameFrame)H.Game).UpdateThread.IsAlive);
        }

        /// <summary>
        /// Main menu, Exit; the game must then end its loop (Run returns) before the script ends.
        /// </summary>
        static IEnumerable<int> Exit(GameHarness H, Action Exiting)
        {
            foreach (int f in GamePlayTests.ToMainMenu(H)) yield return f;
            // Exit is taken to be the last main-menu item, reached with Up.
            foreach (int f in Select(H, Menu.GameChoiceScreen.Items.Count - 1, Keys.Up)) yield return f;
            Exiting();
            // Reaching the throw means these presses ran to their end with the game still running.
            foreach (int f in H.Press(Keys.Enter, 100)) yield return f;
            throw new TimeoutException("the game still runs after Exit");
        }
    }
}
