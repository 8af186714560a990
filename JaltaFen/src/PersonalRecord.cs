/*
 * Keeps one player's best race times, fastest laps, checkpoint splits and online win count, and
 * stores them in a binary file on the save device. LoadPR derives the file name from the player
 * name, so it must run before SaveRecords, which writes to that name. After a race,
 * GetAchievementDetails compares the player's laps with the stored records without changing them.
 * UpdatePersonalRecord makes the same comparisons, updates the lists, then saves. The Get...For
 * lookups return the first match or null, and UpdatePersonalRecord adds a record only when a
 * lookup finds none.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Storage;
using System.IO;

namespace JaltaFen
{
    public class PersonalRecord
    {
        /// <summary>
        /// Written first in the file. LoadPR ignores any file whose leading int differs, so
        /// changing this value or the layout makes older files be skipped rather than misread.
        /// </summary>
        const int RECORDS_VERSION = 111;	//the Big nasty, when adding in the new textures and physical records

        public List<HighScoreTableEntry> Entries = new List<HighScoreTableEntry>();
        public List<CheckPointTimesRecord> CheckPointTimes = new List<CheckPointTimesRecord>();
        public List<HighScoreTableEntry> BestLapEntries = new List<HighScoreTableEntry>();
        /// <summary>
        /// Raised only by UpdatePersonalRecord, in network games, when the player finishes first.
        /// </summary>
        public int NumOnlineWins;
        /// <summary>
        /// Set only in LoadPR. SaveRecords uses it as it stands, so LoadPR must run first.
        /// </summary>
        string filename;
        public string name;

        /// <summary>
        /// With no connected save device it returns early, and shows a dialog only when ReportError
        /// is set. A missing file or a version mismatch leaves the lists as they were, because they
        /// are cleared only once the version matches. A read exception is swallowed, so the lists
        /// can be left partly filled.
        /// </summary>
        public void LoadPR(bool ReportError, string Name)
        {
            StorageContainer container = null;
            Stream stream = null;
            try
            {
                // For example, Name "P1" gives "P1_PR.DAT".
                filename = Name + "_PR.DAT";

                name = Name;

                if (GameFramework.GameFrame.SaveDevice == null || GameFramework.GameFrame.SaveDevice.IsConnected == false)
                {
                    if (ReportError)
                    {
                        GameFramework.GameFrame.BaseGame().FrameworkMenuMan.PopInfoDialog ("Save Device Error");
                    }
                    return;
                }

                // Open a storage container.
                IAsyncResult async = GameFramework.GameFrame.SaveDevice.BeginOpenContainer("Flowrider", null, null);

                // Wait for the WaitHandle to become signaled.
                async.AsyncWaitHandle.WaitOne();

                // Get the StorageContainer object.
                container = GameFramework.GameFrame.SaveDevice.EndOpenContainer(async);

                // Close the wait handle.
                async.AsyncWaitHandle.Close();

                // A missing file is not treated as an error. The container is released and the
                // existing records stay in memory.
                if (!container.FileExists(filename))
                {
                    container.Dispose();
                    return;
                }

                //open the file
                stream = container.OpenFile(filename, FileMode.Open);

                //Create a reader
                BinaryReader reader = new BinaryReader(stream);

                //first read the file version int- if it equal the current version
                //then use this data
                //else ignore the file
                int version = reader.ReadInt32();

                // The reads below must mirror SaveRecords exactly: version, online wins, the three
                // counts, then race entries, best-lap entries and checkpoint records.
                if (version == RECORDS_VERSION)
                {
                    Entries.Clear();
                    CheckPointTimes.Clear();
                    BestLapEntries.Clear();

                    NumOnlineWins = reader.ReadInt32();

                    int NumEntries = reader.ReadInt32();
                    int NumBestLapEntries = reader.ReadInt32();
                    int NumCheckPointTimes = reader.ReadInt32();

                    for (int count = 0; count < NumEntries; count++)
                    {
                        HighScoreTableEntry NewEntry = new HighScoreTableEntry();

                        NewEntry.PlayerName = reader.ReadString();
                        NewEntry.Time = reader.ReadSingle();
                        // Ship, race id and medal are stored as 16-bit values, so they round-trip
                        // only if they fit in Int16.
                        NewEntry.ShipUsed = (int)reader.ReadInt16();
                        NewEntry.RaceIndex = (MenuManager.RACEIDS)reader.ReadInt16();
                        NewEntry.MedalAwarded = (int)reader.ReadInt16();
                        Entries.Add(NewEntry);
                    }



                    for (int count = 0; count < NumBestLapEntries; count++)
                    {
                        HighScoreTableEntry NewEntry = new HighScoreTableEntry();

                        NewEntry.PlayerName = reader.ReadString();
                        NewEntry.Time = reader.ReadSingle();
                        NewEntry.ShipUsed = (int)reader.ReadInt16();
                        NewEntry.RaceIndex = (MenuManager.RACEIDS)reader.ReadInt16();
                        NewEntry.MedalAwarded = (int)reader.ReadInt16();
                        BestLapEntries.Add(NewEntry);
                    }



                    for (int count = 0; count < NumCheckPointTimes; count++)
                    {
                        CheckPointTimesRecord NewEntry = new CheckPointTimesRecord();

                        // Each checkpoint record is a 16-bit count and race id, followed by that
                        // many single-precision times.
                        NewEntry.NumTimes = (int)reader.ReadInt16();
                        NewEntry.RaceIndex = (MenuManager.RACEIDS)reader.ReadInt16();

                        for (int loop = 0; loop < NewEntry.NumTimes; loop++)
                        {
                            NewEntry.CheckPointTimes.Add(reader.ReadSingle());
                        }
                        CheckPointTimes.Add(NewEntry);
                    }
                }

                //close the streams
                stream.Close();
                container.Dispose();
            }
            catch (Exception)
            {
                //no exceptions throw; a failed read still closes the file and the container
                if (stream != null) stream.Close();
                if (container != null) container.Dispose();
            }
        }



        /// <summary>
        /// A linear search that returns the first record for the race id, or null.
        /// UpdatePersonalRecord relies on null to decide when to create a record.
        /// </summary>
        public CheckPointTimesRecord GetCheckPointTimesFor(MenuManager.RACEIDS RaceID)
        {
            foreach (CheckPointTimesRecord E in CheckPointTimes)
            {
                if (E.RaceIndex == RaceID)
                {
                    return E;
                }
            }

            return null;
        }


        /// <summary>
        /// RAce id may NO LONGER = worldid!!!
        /// </summary>
        /// <param name="RaceID"></param>
        public HighScoreTableEntry GetEntryFor(MenuManager.RACEIDS RaceID)
        {
            // Returns null when no race record exists yet. Both callers below treat that case as a
            // new record.
            foreach (HighScoreTableEntry E in Entries)
            {
                if (E.RaceIndex == RaceID)
                {
                    return E;
                }
            }

            return null;
        }

        /// <summary>
        /// RAce id may NO LONGER = worldid!!!
        /// </summary>
        /// <param name="RaceID"></param>
        public HighScoreTableEntry GetBestLapEntryFor(MenuManager.RACEIDS RaceID)
        {
            // Only non-sprint races add entries to BestLapEntries.
            foreach (HighScoreTableEntry E in BestLapEntries)
            {
                if (E.RaceIndex == RaceID)
                {
                    return E;
                }
            }

            return null;
        }

        /// <summary>
        /// Leaves NumOnlineWins, the file name and the file on disk untouched. Nothing reaches disk
        /// until SaveRecords runs.
        /// </summary>
        public void Clear()
        {
            Entries.Clear();
            BestLapEntries.Clear();
            CheckPointTimes.Clear();
        }

        /// <summary>
        /// LapTimes holds cumulative totals: the last element is the race time, and each lap is the
        /// difference from the previous element. Each BeatOld...By value is the old record minus
        /// the new time, so it is positive when beaten and negative otherwise. It is zero when no
        /// record exists, which counts as a new record. In sprint races the lap outputs stay false
        /// and zero.
        /// </summary>
        public void GetAchievementDetails(Player P, out bool SetNewLapRecord, out float BeatOldLapRecordBy,out bool SetNewRaceRecord, out float BeatOldRaceRecordBy)
        {
            HighScoreTableEntry Entry = GetEntryFor(Game.GameMan.CurRaceInfo.RaceID);

            SetNewLapRecord = false;
            SetNewRaceRecord = false;
            BeatOldLapRecordBy = 0;
            BeatOldRaceRecordBy = 0;

            // LapTimes must not be empty.
            float Time = (float)P.LapTimes[P.LapTimes.Length - 1].TotalMilliseconds;

            if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
            {
                Time = (float)P.LapTimes[0].TotalMilliseconds;

            }
            else
            {
                // For example, cumulative times of 60000, 118000 and 180000 ms give laps of 60000,
                // 58000 and 62000, so FastestLap is 58000 and the race time is 180000.
                float FastestLap = float.MaxValue;
                float OldTime = 0;

                for (int Lap = 0; Lap < P.LapTimes.Length; ++Lap)
                {
                    if ((float)P.LapTimes[Lap].TotalMilliseconds - OldTime < FastestLap)
                    {
                        FastestLap = (float)P.LapTimes[Lap].TotalMilliseconds - OldTime;
                    }
                    OldTime = (float)P.LapTimes[Lap].TotalMilliseconds;

                }


                HighScoreTableEntry LapEntry = GetBestLapEntryFor(Game.GameMan.CurRaceInfo.RaceID);

                if (LapEntry == null)
                {
                    SetNewLapRecord = true;
                    BeatOldLapRecordBy = 0;
                }
                else
                {
                    // Only a strictly faster lap counts; tying the record gives false and a
                    // difference of zero.
                    if (LapEntry.Time > FastestLap)
                    {
                        BeatOldLapRecordBy = LapEntry.Time - FastestLap;
                        SetNewLapRecord = true;
                    }
                    else
                    {
                        BeatOldLapRecordBy = LapEntry.Time - FastestLap ;
                    }
                }
            }

            if (Entry == null)
            {
                BeatOldRaceRecordBy = 0;
                SetNewRaceRecord = true;
            }
            else
            {

                // A race time equal to the record is not a new record, and the difference is then
                // zero.
                if (Time < Entry.Time)
                {
                    BeatOldRaceRecordBy = Entry.Time - Time;
                    SetNewRaceRecord = true;
                }
                else
                {
                    BeatOldRaceRecordBy = Entry.Time - Time;
                }
            }
        }

        /// <summary>
        /// Uses the same cumulative-lap arithmetic as GetAchievementDetails, so the two must stay
        /// in step for the achievements it reports to match what is stored. It keeps the faster
        /// race and lap times and the higher medal value. On a new race record it also replaces the
        /// stored checkpoint splits with the player's current ones.
        /// </summary>
        public void UpdatePersonalRecord(Player P)
        {
            HighScoreTableEntry Entry = GetEntryFor(Game.GameMan.CurRaceInfo.RaceID);

            if (Game.GameMan.NetworkGame == true)
            {
                if (P.FinalRacePosition == 1)
                {
                    NumOnlineWins++;
                }
            }


            float Time = (float)P.LapTimes[P.LapTimes.Length - 1].TotalMilliseconds;

            if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
            {
                Time = (float)P.LapTimes[0].TotalMilliseconds;

            }
            else
            {
                float FastestLap = float.MaxValue;
                float OldTime = 0;

                for (int Lap = 0; Lap < P.LapTimes.Length; ++Lap)
                {
                    if ((float)P.LapTimes[Lap].TotalMilliseconds - OldTime < FastestLap)
                    {
                        FastestLap = (float)P.LapTimes[Lap].TotalMilliseconds - OldTime;
                    }
                    OldTime = (float)P.LapTimes[Lap].TotalMilliseconds;

                }


                HighScoreTableEntry LapEntry = GetBestLapEntryFor(Game.GameMan.CurRaceInfo.RaceID);

                if (LapEntry == null)
                {
                    // A new lap record gets medal 0, because medal values are tracked only on race
                    // entries.
                    LapEntry = new HighScoreTableEntry(P.Name, FastestLap, P.ShipIndex, Game.GameMan.CurRaceInfo.RaceID, 0);
                    BestLapEntries.Add(LapEntry);
                }
                else if (LapEntry.Time > FastestLap)
                {
                    // Only the time and ship are replaced; PlayerName keeps the name from when the
                    // record was first set.
                    LapEntry.Time = FastestLap;
                    LapEntry.ShipUsed = P.ShipIndex;
                }
            }






            // The medal comes from finishing position in single-player races: 1st gives 3, 2nd
            // gives 2 and 3rd gives 1. Any other place, and any non-single-player race, gives 0.
            int MedalColor =0;

            if (Game.GameMan.SinglePlayerRace())
            {
                if (P.FinalRacePosition == 1)
                {
                    MedalColor = 3; 
                }


                else if (P.FinalRacePosition == 2)
                {
                    MedalColor = 2;

                }


                else if (P.FinalRacePosition == 3)
                {
                    MedalColor = 1;
                }

            }

            bool NewRecordSet = false;

            if (Entry == null)
            {
                //no entry has been made yet for this race
                Entry = new HighScoreTableEntry(P.Name, Time, P.ShipIndex, Game.GameMan.CurRaceInfo.RaceID,MedalColor);
                Entries.Add(Entry);
                NewRecordSet = true;
            }
            else
            {
                if (Time < Entry.Time)
                {
                    //got the high score set hi score
                    NewRecordSet = true;
                    // As with lap records, PlayerName is left unchanged.
                    Entry.Time = Time;
                    Entry.ShipUsed = P.ShipIndex;
                }

                // The medal is raised separately from the time, so a slower race can still upgrade
                // it, and the medal is never lowered.
                if (MedalColor > Entry.MedalAwarded)
                {
                    Entry.MedalAwarded = MedalColor;
                }

            }

            // Splits are rewritten only together with a new race record, so they stay paired with
            // the run that set it.
            if (NewRecordSet)
            {
                CheckPointTimesRecord CheckPoint = GetCheckPointTimesFor(Game.GameMan.CurRaceInfo.RaceID);

                if (CheckPoint == null)
                {
                    //if the entry is equal to the record set save the check points too
                    CheckPoint = new CheckPointTimesRecord();
                    CheckPoint.RaceIndex = Game.GameMan.CurRaceInfo.RaceID;
                    CheckPointTimes.Add(CheckPoint);
                }

                CheckPoint.CheckPointTimes.Clear();
                // SaveRecords writes exactly NumTimes values from the list, so NumTimes must stay
                // equal to the list length.
                CheckPoint.NumTimes = P.CurRaceCheckPointTimes.Count;

                foreach (float Thistime in P.CurRaceCheckPointTimes)
                {
                   CheckPoint.CheckPointTimes.Add(Thistime);
                }
            }

            SaveRecords();
        }

        /// <summary>
        /// Writes every record to filename in the layout LoadPR reads. It does nothing without a
        /// connected save device, and after any exception it closes the stream and container
        /// without rethrowing.
        /// </summary>
        public void SaveRecords()
        {
            if (GameFramework.GameFrame.SaveDevice != null &&
                    GameFramework.GameFrame.SaveDevice.IsConnected == true )
            {
                StorageContainer container = null;
                Stream stream = null;
                try
                {
                    //// Open a storage container.
                    IAsyncResult async = GameFramework.GameFrame.SaveDevice.BeginOpenContainer("Flowrider", null, null);

                    // Wait for the WaitHandle to become signaled.
                    async.AsyncWaitHandle.WaitOne();

                    // Get the StorageContainer object.
                    container = GameFramework.GameFrame.SaveDevice.EndOpenContainer(async);

                    // Close the wait handle.
                    async.AsyncWaitHandle.Close();

                    stream = container.CreateFile(filename);

                    BinaryWriter writer = new BinaryWriter(stream);

                    //write the file version int

                    writer.Write(RECORDS_VERSION);
                    // The three counts come before any records so that LoadPR can size its loops.
                    writer.Write(NumOnlineWins);

                    int NumEntries = Entries.Count;

                    writer.Write(NumEntries);

                    int bestLapNumEntries = BestLapEntries.Count;
                    writer.Write(bestLapNumEntries);

                    int NumCheckPointTimes = CheckPointTimes.Count;
                    writer.Write(NumCheckPointTimes);

                    foreach (HighScoreTableEntry E in Entries)
                    {
                        writer.Write(E.PlayerName);
                        writer.Write(E.Time);
                        writer.Write((Int16)E.ShipUsed);
                        writer.Write((Int16)E.RaceIndex);
                        writer.Write((Int16)E.MedalAwarded);

                    }


                    foreach (HighScoreTableEntry E in BestLapEntries)
                    {
                        writer.Write(E.PlayerName);
                        writer.Write(E.Time);
                        writer.Write((Int16)E.ShipUsed);
                        writer.Write((Int16)E.RaceIndex);
                        writer.Write((Int16)E.MedalAwarded);

                    }


                    foreach (CheckPointTimesRecord E in CheckPointTimes)
                    {
                        writer.Write((Int16)E.NumTimes);
                        writer.Write((Int16)E.RaceIndex);
                        // Relies on the list holding at least NumTimes values.
                        for(int loop =0;loop < E.NumTimes; loop++)
                        {
                            writer.Write(E.CheckPointTimes[loop]);
                        }

                    }

                    //close the streams
                    stream.Close();
                    container.Dispose();
                }
                catch (Exception)
                {
                    //no exceptions throw; a failed write still closes the file and the container
                    if (stream != null) stream.Close();
                    if (container != null) container.Dispose();
                }
            }
        }
    }
}
