/*
 * Checks menu, record, race-order and steering rules without a window, working directly on the
 * static managers Game.GameMan and Game.MenuMan or on players made without their constructor.
 * Tests that save files first point XNA_STORAGE_ROOT at a new temporary folder and take a device
 * from the storage selector. The other tests build tiers, records, players and a physics body in
 * memory, call one game method and compare the result. Because the managers are shared statics,
 * the tier test clears the personal record before and after it runs, and tests run one at a time.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using GameFramework;
using JaltaFen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Xunit;
using Game = JaltaFen.Game;

namespace Tests
{
    /// <summary>
    /// Rules of the menus and records that need no window: the game's managers are used as
    /// Game creates them (its statics), without content.
    /// </summary>
    public class GameRuleTests
    {
        static void UseFreshSaveDevice()
        {
            // A new GUID-named folder on each call means no earlier test's saves can be read back.
            Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N")));
            // The variable must be set before this call, because StorageDevice.RootPath reads it
            // when the selector makes the device.
            GameFrame.SaveDevice = StorageDevice.EndShowSelector(StorageDevice.BeginShowSelector(null, null));
        }

        static MenuManager.RaceInfo Race(MenuManager.RACEIDS Id)
        {
            // The enum name goes in as the second argument; the remaining arguments are the
            // constants shown.
            return new MenuManager.RaceInfo(Id, Id.ToString(), "", "", "", 8);
        }

        static void Medal(MenuManager.RACEIDS Id, int Medal)
        {
            // The argument order matches the record test below: name, time 60000, ship 0, race Id,
            // then the medal value.
            Game.GameMan.PRecord.Entries.Add(new HighScoreTableEntry("Tester", 60000, 0, Id, Medal));
        }

        [Fact]
        public void TierUnlocksWhenThePreviousIsPastHalfAndUnlocked()
        {
            // Cleared first so entries left by another use of GameMan do not count toward a tier.
            Game.GameMan.PRecord.Clear();
            MenuManager.RACEIDS[] Ids = (MenuManager.RACEIDS[])Enum.GetValues(typeof(MenuManager.RACEIDS));
            // Tier t holds races Ids[1 + 2t] and Ids[2 + 2t], skipping Ids[0]; for example, tier 2
            // holds Ids[5] and Ids[6], the two complete races.
            for (int t = 0; t < Game.MenuMan.ListofTiers.Length; t++)
            {
                Game.MenuMan.ListofTiers[t] = new MenuManager.Tier(null, null);
                Game.MenuMan.ListofTiers[t].addRace(Race(Ids[1 + 2 * t]));
                Game.MenuMan.ListofTiers[t].addRace(Race(Ids[2 + 2 * t]));
            }
            Medal(Ids[1], 3);                     // tier 0: gold and nothing, 50 %
            Medal(Ids[3], 2);                     // tier 1: silver and nothing, 33 %
            Medal(Ids[5], 3); Medal(Ids[6], 3);   // tier 2: complete, but tier 1 holds it back

            Game.MenuMan.UpdateTiers();

            Assert.Equal(50, Game.MenuMan.ListofTiers[0].getCompleteness());
            // Tier 1 opens on tier 0's 50 %. Tier 2 stays locked at tier 1's 33 %. Tier 3 stays
            // locked although tier 2 is complete, because tier 2 is itself locked.
            Assert.False(Game.MenuMan.ListofTiers[1].mIsLocked);
            Assert.True(Game.MenuMan.ListofTiers[2].mIsLocked);
            Assert.True(Game.MenuMan.ListofTiers[3].mIsLocked);
            // Cleared again so these medals do not carry into later tests that use the same
            // GameMan.
            Game.GameMan.PRecord.Clear();
        }

        [Fact]
        public void PlayerStepsForwardToReadyAndBackToTheTrack()
        {
            MenuManager.PlayerStruct Player = new MenuManager.PlayerStruct();
            Player.Reset();
            // The fourth OKStep shows that READY stays READY once reached.
            MenuManager.PlayerStruct.step[] Forward = { MenuManager.PlayerStruct.step.CHOOSE_SHIP, MenuManager.PlayerStruct.step.CHOOSE_COLOUR, MenuManager.PlayerStruct.step.READY, MenuManager.PlayerStruct.step.READY };
            foreach (MenuManager.PlayerStruct.step Expected in Forward)
            {
                Player.OKStep();
                Assert.Equal(Expected, Player.getStep());
            }
            // From READY, two cancels go back to CHOOSE_SHIP and a third reaches CHOOSE_TRACK, the
            // step Reset leaves.
            Player.CancelStep(1);
            Player.CancelStep(1);
            Assert.Equal(MenuManager.PlayerStruct.step.CHOOSE_SHIP, Player.getStep());
            Player.CancelStep(1);
            Assert.Equal(MenuManager.PlayerStruct.step.CHOOSE_TRACK, Player.getStep());

            // A pad joining split screen comes in at the ship, past the track the first player picks.
            Player.actualStep = MenuManager.PlayerStruct.step.OUT;
            Player.MoveForward();
            Assert.Equal(MenuManager.PlayerStruct.step.CHOOSE_SHIP, Player.getStep());
        }

        [Fact]
        public void RecordsAndHighScoresComeBackWithTheirRace()
        {
            UseFreshSaveDevice();
            PersonalRecord Saved = new PersonalRecord();
            // The record is loaded from the empty fresh folder before the two entries are added
            // and written.
            Saved.LoadPR(false, "Tester");
            Saved.Entries.Add(new HighScoreTableEntry("Tester", 61500, 2, MenuManager.RACEIDS.RACE_BOX, 3));
            Saved.BestLapEntries.Add(new HighScoreTableEntry("Tester", 20100, 2, MenuManager.RACEIDS.RACE_BOX, 0));
            Saved.SaveRecords();

            PersonalRecord Loaded = new PersonalRecord();
            Loaded.LoadPR(false, "Tester");
            HighScoreTableEntry Entry = Loaded.GetEntryFor(MenuManager.RACEIDS.RACE_BOX);
            Assert.Equal(61500, Entry.Time);
            Assert.Equal(2, Entry.ShipUsed);
            Assert.Equal(3, Entry.MedalAwarded);
            Assert.Equal(20100, Loaded.GetBestLapEntryFor(MenuManager.RACEIDS.RACE_BOX).Time);
            // A race that was never saved gives null, not an empty entry.
            Assert.Null(Loaded.GetEntryFor(MenuManager.RACEIDS.RACE_LAGUNA));

            HighScoreTable Table = new HighScoreTable("All");
            Table.Entries.Add(new List<HighScoreTableEntry> { new HighScoreTableEntry("Tester", 90000, 1, MenuManager.RACEIDS.RACE_LAGUNA, 0) });
            Table.SaveHST();
            HighScoreTable Reloaded = new HighScoreTable("All");
            Reloaded.LoadHST(false);
            Assert.Equal(90000, Reloaded.GetListFor(MenuManager.RACEIDS.RACE_LAGUNA)[0].Time);
            // Only Laguna's list was saved, so Box has no list at all.
            Assert.Null(Reloaded.GetListFor(MenuManager.RACEIDS.RACE_BOX));
        }

        static Player Racer(int Lap, int CheckPoint, float DistToLapEnd, int FinalPosition)
        {
            // Only the fields the comparer reads; a player built by the game needs its content.
            Player P = (Player)RuntimeHelpers.GetUninitializedObject(typeof(Player));
            P.LapNumber = Lap;
            P.CurCheckPoint = CheckPoint;
            P.DistToLapEnd = DistToLapEnd;
            P.FinalRacePosition = FinalPosition;
            return P;
        }

        [Fact]
        public void RacePositionsGoByFinishThenLapThenCheckpointThenDistance()
        {
            // A lower FinalRacePosition places first even on an earlier lap; the other four share
            // 1000 and are ordered by lap, then checkpoint, then the smaller DistToLapEnd.
            Player Finished = Racer(1, 0, 500, 1);
            Player Lap3 = Racer(3, 0, 900, 1000);
            Player Lap2Cp4 = Racer(2, 4, 800, 1000);
            Player Lap2Cp4Nearer = Racer(2, 4, 100, 1000);
            Player Lap2Cp1 = Racer(2, 1, 50, 1000);
            List<Player> Players = new List<Player> { Lap2Cp1, Lap2Cp4, Lap3, Finished, Lap2Cp4Nearer };

            Players.Sort(new GameManager.PlayerPositionComparer());

            Assert.Equal(new[] { Finished, Lap3, Lap2Cp4Nearer, Lap2Cp4, Lap2Cp1 }, Players);
        }

        /// <summary>
        /// A ship that has spun almost three half turns clockwise (its body angle just above -3
        /// pi, the same heading as -pi + 0.1) and is steered to 3 radians turns clockwise, the
        /// short way of 0.24 radians.
        /// </summary>
        [Fact]
        public void SteeringTurnsTheShortWayAfterTheShipHasSpun()
        {
            Player P = (Player)RuntimeHelpers.GetUninitializedObject(typeof(Player));
            // Only the body is set, so TurnToFace here works from PhysBody alone.
            P.PhysBody = new Body(new World(Vector2.Zero));
            P.PhysBody.BodyType = BodyType.Dynamic;
            P.PhysBody.Rotation = -3 * MathHelper.Pi + 0.1f;

            // The turn is 0.5 in size and negative for clockwise, giving the -0.5 checked below.
            P.TurnToFace(new Vector2((float)Math.Cos(3.0), (float)Math.Sin(3.0)), 0.5f);

            Assert.Equal(-0.5f, P.PhysBody.AngularVelocity);
        }
    }
}
