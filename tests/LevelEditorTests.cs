using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using JaltaFen;
using Microsoft.Xna.Framework;
using Xunit;
using Camera = GameFramework.Camera;
using Game = JaltaFen.Game;

namespace Tests
{
    /// <summary>
    /// The level editor inside a race, worked with the virtual pad as its player.
    /// </summary>
    public class LevelEditorTests
    {
        static MenuManager Menu { get { return Game.MenuMan; } }

        /// <summary>
        /// Taps Button on Pad (held for two frames) until Condition holds, at most Tries times,
        /// waiting up to Wait frames after each tap.
        /// </summary>
        internal static IEnumerable<int> Tap(GameHarness H, VirtualPad Pad, VirtualPad.Button Button, Func<bool> Condition, string What, int Tries = 10, int Wait = 30)
        {
            for (int t = 0; t < Tries && !Condition(); t++)
            {
                Pad.Set(Button, true);
                yield return H.Frame;
                yield return H.Frame;
                Pad.Set(Button, false);
                for (int i = 0; i < Wait && !Condition(); i++)
                {
                    yield return H.Frame;
                }
            }
            if (!Condition())
            {
                throw new TimeoutException(What + " not seen after " + Tries + " presses of " + Button);
            }
        }

        /// <summary>
        /// Title (Start signs the pad's player in), single player, the first race, ship, colour,
        /// loading, up to the countdown of a race whose player drives with Pad.
        /// </summary>
        internal static IEnumerable<int> ToRace(GameHarness H, VirtualPad Pad)
        {
            foreach (int f in H.Until(() => Menu.CurrentScreen != null, 300, "a menu screen")) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.Start, () => Menu.CurrentScreen == Menu.GameChoiceScreen && Menu.MenuScreenTransitionFrac >= 1, "the main menu", 10, 40)) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => Menu.CurrentScreen == Menu.SPSelectionScreen && Menu.MenuScreenTransitionFrac >= 1, "the single player screen")) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => Menu.ActualSPRenderState == MenuManager.SPRenderStates.MAP, "the race list")) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => Menu.ActualSPRenderState == MenuManager.SPRenderStates.SHIPCHOICE, "the ships")) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => Menu.ActualSPRenderState == MenuManager.SPRenderStates.COLOURCHOICE, "the colours")) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => Game.GameMan.SecondLoadingStarted, "the loading screen")) yield return f;
            foreach (int f in H.Until(() => Game.GameMan.Active, 2000, "the race")) yield return f;
        }

        /// <summary>
        /// Back opens the editor; the Check button, X at a free spot and the Save button write the
        /// level with the added checkpoint, and the game's LoadLevelInfo reads it back. The shipped
        /// level file is put back afterwards.
        /// </summary>
        [Fact]
        public void TheEditorSavesAnAddedCheckpointThatTheLevelLoadReadsBack()
        {
            string File13 = Path.Combine(AppContext.BaseDirectory, "Race_Map13DAT.xml");
            byte[] Shipped = File.ReadAllBytes(File13);
            int Before = 0;
            Vector3 Added = Vector3.Zero;
            List<LevelEditor.CheckPoint> Loaded = null;
            try
            {
                GameHarness.Run(H => Edit(H, (b, a, l) => { Before = b; Added = a; Loaded = l; }));
            }
            finally
            {
                File.WriteAllBytes(File13, Shipped);
            }
            Assert.Equal(Before + 1, Loaded.Count);
            Assert.Equal(Added, Loaded[Before].Begin);
        }

        static LevelEditor.SplinePoint Point(float X, float Y)
        {
            LevelEditor.SplinePoint P = new LevelEditor.SplinePoint();
            P.Point = new Vector3(X, Y, 0);
            return P;
        }

        static LevelEditor.CheckPoint Line(float X1, float Y1, float X2, float Y2)
        {
            LevelEditor.CheckPoint C = new LevelEditor.CheckPoint();
            C.Begin = new Vector3(X1, Y1, 0);
            C.End = new Vector3(X2, Y2, 0);
            return C;
        }

        /// <summary>
        /// A rectangular course with a shortcut from main point 1 to main point 4 across
        /// checkpoint 1's line. The path walk the editor runs before a save (and the level load
        /// after reading) gives the shortcut's point before the line checkpoint 1 as its target,
        /// 50 from that line's middle, and the point past it checkpoint 2; a shift moves the
        /// shortcut with the course.
        /// </summary>
        [Fact]
        public void AShortcutAcrossACheckpointHeadsForItAndShiftsWithTheCourse()
        {
            GameManager.LevelInfo Info = new GameManager.LevelInfo();
            foreach (Vector2 P in new[] { new Vector2(0, 0), new Vector2(100, 0), new Vector2(200, 0), new Vector2(300, 0), new Vector2(300, 100),
                new Vector2(300, 200), new Vector2(200, 200), new Vector2(100, 200), new Vector2(0, 200), new Vector2(0, 100) })
            {
                Info.Splinepoints.Add(Point(P.X, P.Y));
            }
            Info.Checkpoints.Add(Line(50, -20, 50, 20));
            Info.Checkpoints.Add(Line(250, -20, 250, 80));
            Info.Checkpoints.Add(Line(150, 180, 150, 220));
            Info.Checkpoints.Add(Line(-20, 120, 20, 120));
            LevelEditor.Path Shortcut = new LevelEditor.Path();
            Shortcut.FirstPt = 1;
            Shortcut.LastPt = 4;
            Shortcut.Splinepoints.Add(Point(200, 30));
            Shortcut.Splinepoints.Add(Point(280, 60));
            Info.PathPoints.Add(Shortcut);
            Game.GameMan.CurLevelInfo = Info;

            Task Walk = Task.Run(() => Game.GameMan.LevelEd.SetPathDistances());
            Assert.True(Walk.Wait(TimeSpan.FromSeconds(10)), "the path walk did not end");
            Assert.Equal(1, Shortcut.Splinepoints[0].NextCheckpoint);
            Assert.Equal(50, Shortcut.Splinepoints[0].DistToCheckpoint, 3);
            Assert.Equal(2, Shortcut.Splinepoints[1].NextCheckpoint);

            Game.GameMan.LevelEd.ShiftEverything(new Vector2(10, -5));
            Assert.Equal(new Vector3(110, -5, 0), Info.Splinepoints[1].Point);
            Assert.Equal(new Vector3(210, 25, 0), Shortcut.Splinepoints[0].Point);
        }

        /// <summary>
        /// The editor can delete every placed object of a level with crates; the flow is still
        /// read for the objects' turn.
        /// </summary>
        [Fact]
        public void WithEveryObjectDeletedTheFlowStillHasAPointToRead()
        {
            Game.GameMan.ObjectManager.PlacedObjects.Clear();
            Game.GameMan.ObjectManager.GetPointToReadVelAt();
        }

        static IEnumerable<int> Edit(GameHarness H, Action<int, Vector3, List<LevelEditor.CheckPoint>> Done)
        {
            VirtualPad Pad = new VirtualPad();
            foreach (int f in ToRace(H, Pad)) yield return f;
            foreach (int f in Tap(H, Pad, VirtualPad.Button.Back, () => GameFramework.GameFrame.GameCamera.mMode == Camera.CameraMode.LevelEditing, "the editor")) yield return f;

            LevelEditor Editor = Game.GameMan.LevelEd;
            List<LevelEditor.CheckPoint> Checkpoints = Game.GameMan.CurLevelInfo.Checkpoints;
            int Before = Checkpoints.Count;
            // The cursor is put on the panel's buttons (LE_PromptPos + 60 + the button's offsets).
            H.BetweenTicks(() => Editor.LE_CursorPos = new Vector2(597, 686));
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => Editor.Mode == LevelEditor.eLE_Mode.CheckpointPlacement, "checkpoint mode")) yield return f;
            H.BetweenTicks(() => Editor.LE_CursorPos = new Vector2(400, 300));
            foreach (int f in Tap(H, Pad, VirtualPad.Button.X, () => Checkpoints.Count > Before, "a new checkpoint")) yield return f;
            Vector3 Added = Checkpoints[Before].Begin;

            DateTime Shipped = File.GetLastWriteTimeUtc("Race_Map13DAT.xml");
            H.BetweenTicks(() => Editor.LE_CursorPos = new Vector2(765, 686));
            foreach (int f in Tap(H, Pad, VirtualPad.Button.A, () => File.GetLastWriteTimeUtc("Race_Map13DAT.xml") != Shipped, "the saved level")) yield return f;

            H.BetweenTicks(() =>
            {
                Game.GameMan.CurLevelInfo = new GameManager.LevelInfo();
                typeof(GameManager).GetMethod("LoadLevelInfo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Game.GameMan, new object[] { "Race_Map13" });
            });
            Done(Before, Added, Game.GameMan.CurLevelInfo.Checkpoints);
        }
    }
}
