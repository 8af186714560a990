using System;
using System.Collections.Generic;
using System.IO;
using JaltaFen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Game = JaltaFen.Game;

namespace Tests
{
    /// <summary>
    /// The game run as Program runs it (GameHarness), driven with the keyboard.
    /// </summary>
    public class GamePlayTests
    {
        static MenuManager Menu { get { return Game.MenuMan; } }

        internal static bool MenuShown(GameFramework.MenuScreen Screen)
        {
            return Menu.CurrentScreen == Screen && Menu.MenuScreenTransitionFrac >= 1.0f;
        }

        /// <summary>
        /// Title, Press Start (Enter signs the keyboard player in), main menu.
        /// </summary>
        internal static IEnumerable<int> ToMainMenu(GameHarness H)
        {
            foreach (int f in H.Until(() => Menu.CurrentScreen != null, 300, "a menu screen")) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => MenuShown(Menu.GameChoiceScreen), "the main menu", 10, 40)) yield return f;
        }

        [Fact]
        public void TheGameStartsAndReachesTheMainMenu()
        {
            GameHarness H = GameHarness.Run(ToMainMenu);
            Assert.True(H.Frame > 1);
        }

        /// <summary>
        /// Holds the arrow keys that point the ship at the middle of its next checkpoint, and
        /// boosts while there is boost to spare.
        /// </summary>
        static void Steer(GameHarness H, Player P)
        {
            List<LevelEditor.CheckPoint> Lines = Game.GameMan.CurLevelInfo.Checkpoints;
            LevelEditor.CheckPoint Next = Lines[(P.CurCheckPoint + 1) % Lines.Count];
            Vector3 Target = (Next.Begin + Next.End) * 0.5f;
            Vector2 Dir = Vector2.Normalize(new Vector2(Target.X, Target.Y) - P.Pos);
            H.Hold(Keys.Right, Dir.X > 0.38f);
            H.Hold(Keys.Left, Dir.X < -0.38f);
            H.Hold(Keys.Up, Dir.Y > 0.38f);
            H.Hold(Keys.Down, Dir.Y < -0.38f);
            H.Hold(Keys.Space, P.BoostLevel > 1.0f);
        }

        [Fact]
        public void ARaceRunsToTheResultsAndItsTimeBecomesThePersonalRecord()
        {
            float RaceTime = 0, RecordTime = 0;
            int HighScores = 0;
            GameHarness H = GameHarness.Run(h => Race(h, (Race, Record, Scores) => { RaceTime = Race; RecordTime = Record; HighScores = Scores; }));

            Assert.True(RaceTime > 0);
            Assert.Equal(RaceTime, RecordTime);
            // The saved table holds the race's best time and best lap, once each.
            Assert.Equal(2, HighScores);
            Assert.Single(Directory.GetFiles(H.StorageRoot, "Player 0_PR.DAT", SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(H.StorageRoot, "AllHST.DAT", SearchOption.AllDirectories));
        }

        /// <summary>
        /// Single player, the first tier and its first race (laps), ship, colour; skips the
        /// countdown.
        /// </summary>
        internal static IEnumerable<int> StartRace(GameHarness H)
        {
            foreach (int f in ToMainMenu(H)) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => MenuShown(Menu.SPSelectionScreen), "the single player screen")) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => Menu.ActualSPRenderState == MenuManager.SPRenderStates.MAP, "the race list")) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => Menu.ActualSPRenderState == MenuManager.SPRenderStates.SHIPCHOICE, "the ships")) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => Menu.ActualSPRenderState == MenuManager.SPRenderStates.COLOURCHOICE, "the colours")) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => Game.GameMan.SecondLoadingStarted, "the loading screen")) yield return f;
            foreach (int f in H.Until(() => Game.GameMan.Active, 2000, "the race")) yield return f;

            // Enter skips the countdown.
            foreach (int f in H.PressUntil(Keys.Enter, () => Game.GameMan.GameState == GameManager.eGameState.InProgress, "the start", 10, 60)) yield return f;
        }

        /// <summary>
        /// Starts the race, steers through every checkpoint of every lap, then goes on to the
        /// results and back to the race list, handing over the race time, the personal record's
        /// time and the number of the race's records in the saved high-score table.
        /// </summary>
        static IEnumerable<int> Race(GameHarness H, Action<float, float, int> Finished)
        {
            foreach (int f in StartRace(H)) yield return f;
            Player P = Game.GameMan.Players[0];
            foreach (int f in H.Until(() => { Steer(H, P); return P.PlayerRaceState == GameManager.eGameState.PostGame; }, 3000, "the finish")) yield return f;
            foreach (Keys K in new[] { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Space }) H.Hold(K, false);
            Assert.Equal(Game.GameMan.CurLevelInfo.NumLaps + 1, P.LapNumber);

            foreach (int f in H.PressUntil(Keys.Enter, () => Menu.CurrentScreen == Menu.PostGameInGame, "the results")) yield return f;
            foreach (int f in H.PressUntil(Keys.Enter, () => MenuShown(Menu.SPSelectionScreen), "the race list again")) yield return f;
            HighScoreTable Saved = new HighScoreTable("All");
            Saved.LoadHST(false);
            Finished((float)P.LapTimes[P.LapTimes.Length - 1].TotalMilliseconds,
                Game.GameMan.PRecord.GetEntryFor(MenuManager.RACEIDS.RACE_TEST).Time,
                Saved.GetListFor(MenuManager.RACEIDS.RACE_TEST).Count);
        }
    }
}
