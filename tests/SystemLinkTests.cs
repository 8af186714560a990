using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JaltaFen;
using Microsoft.Xna.Framework;
using Xunit;
using Button = Tests.VirtualPad.Button;
using Game = JaltaFen.Game;

namespace Tests
{
    /// <summary>
    /// System Link between two games: this test's own (GameHarness) and a peer process
    /// (`dotnet Tests.dll systemlink`, Peer.cs, which leaves the race when told). Each is driven
    /// through the virtual pad that it creates, which signs in on Press Start; both take Online
    /// Game, System Link Game. This one finds no session and hosts; it starts the peer once its
    /// lobby is up, which finds the session and joins. They meet only through the game: the lobby, ready, the countdown, the race.
    /// </summary>
    public class SystemLinkTests : IClassFixture<SystemLinkTests.Run>
    {
        /// <summary>
        /// The one two-game run both tests look at: this game hosts and starts the peer, both race,
        /// the peer's script ends there and its process leaves the session.
        /// </summary>
        public class Run
        {
            public readonly List<string> PeerLines = new List<string>();
            public int PeerExit = -1;
            public string[] Gamers;
            public string Level;
            public int Humans;
            public int PeerShip, PeerColour, GamersAfterLeave;
            public string LeaveDialog;

            Process PeerGame;

            public Run()
            {
                try
                {
                    GameHarness.Run(H => Host(H, () => PeerGame = StartPeer()));
                    Assert.True(PeerGame.WaitForExit(60000), "the peer did not end");
                    PeerGame.WaitForExit();
                    PeerExit = PeerGame.ExitCode;
                    Assert.True(PeerExit == 0, string.Join("\n", PeerLines));
                }
                finally
                {
                    if (PeerGame != null && !PeerGame.HasExited)
                    {
                        PeerGame.Kill();
                    }
                }
            }

            Process StartPeer()
            {
                ProcessStartInfo Start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
                Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Tests.dll"));
                Start.ArgumentList.Add("systemlink");
                Start.Environment["XNA_GAMERTAG"] = "Peer";
                Process P = Process.Start(Start);
                P.OutputDataReceived += (s, e) => { if (e.Data != null) lock (PeerLines) PeerLines.Add(e.Data); };
                P.BeginOutputReadLine();
                return P;
            }

            IEnumerable<int> Host(GameHarness H, Action Hosting)
            {
                foreach (int f in SystemLinkGame(H, false, Hosting)) yield return f;
                foreach (int f in H.Until(() => Net.NetSession.SessionState == Microsoft.Xna.Framework.Net.NetworkSessionState.Playing, 100, "the session playing")) yield return f;
                Gamers = Net.NetSession.AllGamers.Select(G => G.Gamertag).ToArray();
                Level = Game.GameMan.CurRaceInfo.LevelName();
                Humans = Game.GameMan.Players.Count(P => P.PadIndex >= 0);
                PeerShip = Net.NetworkGamePlayerShipSelection[1];
                PeerColour = Net.NetworkGamePlayerShipColourSelection[1];
                PeerGame.StandardInput.WriteLine("leave");
                foreach (int f in H.Until(() => Net.NetSession.AllGamers.Count == 1, 3000, "the peer leaving")) yield return f;
                GamersAfterLeave = Net.NetSession.AllGamers.Count;
                LeaveDialog = string.Join("|", Menu.mDialogText);
            }

            /// <summary>The peer's line starting with Start, less Start.</summary>
            public string Peer(string Start)
            {
                lock (PeerLines) return PeerLines.Where(L => L.Contains(Start)).Select(L => L.Substring(L.IndexOf(Start) + Start.Length)).LastOrDefault();
            }
        }

        readonly Run Two;

        public SystemLinkTests(Run Two)
        {
            this.Two = Two;
        }

        /// <summary>
        /// Issue 8: a game that finds no session hosts one, a second game finds it and joins, and
        /// once both are ready the two race the same track with both human players.
        /// </summary>
        [Fact]
        public void TwoGamesMeetInTheLobbyAndRaceTheSameTrack()
        {
            Assert.Equal(2, Two.Gamers.Length);
            Assert.Equal("Peer 1", Two.Gamers[1]);
            Assert.Equal(2, Two.Humans);
            Assert.Equal("joined " + Two.Level + " humans 2", Two.Peer("race "));
        }

        /// <summary>
        /// Issue 4: the game's Network class on both sides: the joiner's ShipInfo (ship and colour
        /// it moved to) and the host's RaceInfo (the track it moved to) are applied by the other
        /// side, and the host sees the joiner leave.
        /// </summary>
        [Fact]
        public void ShipAndRaceInfoTravelAndALeavingGamerIsSeen()
        {
            Assert.Equal(1, Two.PeerShip);
            Assert.Equal(1, Two.PeerColour);
            Assert.Equal("1", Two.Peer("ready, map "));
            Assert.Equal(1, Two.GamersAfterLeave);
            Assert.Equal("Player left session", Two.LeaveDialog);
        }

        static MenuManager Menu { get { return Game.MenuMan; } }
        static Network Net { get { return Game.GameMan.GameNet; } }

        static void Say(string What)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " [" + Environment.ProcessId + "] " + What);
        }

        /// <summary>
        /// Moves down to the item Text on the current screen and selects it.
        /// </summary>
        static IEnumerable<int> Choose(GameHarness H, VirtualPad Pad, string Text, Func<bool> Then, string What)
        {
            Func<bool> OnIt = () => Menu.CurrentScreen.Items.Any(I => I.IsSelected && I.Description == Text);
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.DPadDown, OnIt, Text, 10, 3)) yield return f;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, Then, What)) yield return f;
        }

        /// <summary>
        /// One player of a System Link game, from the title screen to the race (Full: on to the
        /// results and back to the lobby, where the joiner leaves). Hosting runs once this game
        /// hosts a session; the host waits for a second gamer and moves to the next track; both
        /// move to the next ship and colour and get ready. Progress goes to the console.
        /// </summary>
        public static IEnumerable<int> SystemLinkGame(GameHarness H, bool Full, Action Hosting = null, Func<bool> Leave = null)
        {
            VirtualPad Pad = new VirtualPad();
            foreach (int f in H.Until(() => Menu.CurrentScreen != null, 300, "a menu screen")) yield return f;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, () => GamePlayTests.MenuShown(Menu.GameChoiceScreen), "the main menu", 10, 40)) yield return f;
            Say("main menu");
            foreach (int f in Choose(H, Pad, "Online Game", () => GamePlayTests.MenuShown(Menu.MPMenu), "the online menu")) yield return f;
            foreach (int f in Choose(H, Pad, "System Link Game", () => Menu.CurrentScreen == Menu.LobbyMenu, "the lobby")) yield return f;
            foreach (int f in H.Until(() => Net.NetSession != null && GamePlayTests.MenuShown(Menu.LobbyMenu), 600, "the lobby")) yield return f;
            Say((Net.IAmServer ? "hosting" : "joined") + " gamers " + Net.NetSession.AllGamers.Count);
            if (Net.IAmServer)
            {
                Hosting?.Invoke();
                foreach (int f in H.Until(() => Net.NetSession.AllGamers.Count == 2, 1500, "a second gamer")) yield return f;
                Say("second gamer " + Net.NetSession.AllGamers[1].Gamertag);
                foreach (int f in LevelEditorTests.Tap(H, Pad, Button.DPadRight, () => Menu.mapSelection == 1, "the next track")) yield return f;
            }
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, () => Menu.MenuPlayers[Menu.SelectedPadIndex].actualStep == MenuManager.PlayerStruct.step.CHOOSE_SHIP, "the ships")) yield return f;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.DPadRight, () => Menu.MenuPlayers[Menu.SelectedPadIndex].shipModel == 1, "the next ship")) yield return f;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, () => Menu.MenuPlayers[Menu.SelectedPadIndex].actualStep == MenuManager.PlayerStruct.step.CHOOSE_COLOUR, "the colours")) yield return f;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.DPadRight, () => Menu.MenuPlayers[Menu.SelectedPadIndex].ColourChoice == 1, "the next colour")) yield return f;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, () => Net.NetSession.LocalGamers[0].IsReady, "ready")) yield return f;
            Say("ready, map " + Menu.mapSelection);
            foreach (int f in H.Until(() => Game.GameMan.Active, 3000, "the race")) yield return f;
            Say("race " + (Net.IAmServer ? "hosted " : "joined ") + Game.GameMan.CurRaceInfo.LevelName() + " humans " + Game.GameMan.Players.Count(P => P.PadIndex >= 0));
            if (!Full)
            {
                // The race is left when Leave says so (the host has seen both players in it).
                foreach (int f in H.Until(Leave ?? (() => true), 6000, "the word to leave")) yield return f;
                yield break;
            }
            // For hand tries: the countdown, the race to its results, Continue to the lobby, then
            // the joiner leaves.
            foreach (int f in H.Until(() => Game.GameMan.GameState == GameManager.eGameState.InProgress, 3000, "the start")) yield return f;
            Say("started; AI " + string.Join(",", Game.GameMan.Players.Where(P => P.PadIndex < 0).Select(P => P.Name)));
            Player Me = Game.GameMan.Players[Game.GameMan.LocalPlayerIndex()];
            foreach (int f in H.Until(() => Steer(Pad, Me), 30000, "the finish")) yield return f;
            Say("finished " + Me.PlayerRaceState + " position " + Me.FinalRacePosition + "; others " + string.Join(",", Game.GameMan.Players.Select(P => P.Name + " " + P.PlayerRaceState + " " + P.ArmourLevel)));
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, () => Menu.CurrentScreen == Menu.PostGameInGame, "the results", 200, 30)) yield return f;
            Say("results");
            for (int i = 0; i < 60; i++) yield return H.Frame;
            foreach (int f in LevelEditorTests.Tap(H, Pad, Button.A, () => GamePlayTests.MenuShown(Menu.LobbyMenu), "the lobby again", 40, 40)) yield return f;
            Say("lobby again, gamers " + Net.NetSession.AllGamers.Count);
            for (int i = 0; i < 60; i++) yield return H.Frame;
            if (Net.IAmServer)
            {
                foreach (int f in H.Until(() => Net.NetSession.AllGamers.Count == 1, 3000, "the joiner leaving")) yield return f;
                Say("joiner left: " + string.Join("|", Menu.mDialogText));
                for (int i = 0; i < 60; i++) yield return H.Frame;
            }
            else
            {
                foreach (int f in LevelEditorTests.Tap(H, Pad, Button.B, () => Net.NetSession == null, "leaving")) yield return f;
                Say("left");
            }
        }

        /// <summary>
        /// Points the stick at the middle of the next checkpoint and boosts; true once finished.
        /// </summary>
        static bool Steer(VirtualPad Pad, Player P)
        {
            List<LevelEditor.CheckPoint> Lines = Game.GameMan.CurLevelInfo.Checkpoints;
            LevelEditor.CheckPoint Next = Lines[(P.CurCheckPoint + 1) % Lines.Count];
            Vector3 Target = (Next.Begin + Next.End) * 0.5f;
            Vector2 Dir = Vector2.Normalize(new Vector2(Target.X, Target.Y) - P.Pos);
            bool Done = P.PlayerRaceState != GameManager.eGameState.InProgress;
            Pad.LeftStick(Done ? 0 : Dir.X, Done ? 0 : Dir.Y);
            Pad.RightTrigger(!Done && P.BoostLevel > 1.0f ? 1 : 0);
            return Done;
        }
    }
}
