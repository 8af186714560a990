/*
 * Keeps each race's best times in memory, grouped into one list per race, and stores them in a
 * binary file in the save device's "Flowrider" container. After a race, UpdateHighScoreTable loads
 * the file if that has not yet worked, merges every eligible player's result into the lists, then
 * writes the whole table back with SaveHST. Within a race's list, slot 0 holds the best race time
 * and slot 1 the best single lap. LoadHST rebuilds the lists by race ID from a flat file of
 * entries, which is the same layout SaveHST writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using System.IO;
using GameFramework;
using Microsoft.Xna.Framework.Storage;


namespace JaltaFen
{
    public class HighScoreTable
    {
        /// <summary>
        /// One inner list per race, found through the RaceIndex of its first entry (see
        /// GetListFor).
        /// </summary>
        public List<List<HighScoreTableEntry>> Entries = new List<List<HighScoreTableEntry>>();
        /// <summary>
        /// Written as the first int32 of the file; a file with any other value is not read.
        /// </summary>
        private const int HST_FILE_VERSION = 18;

        /// <summary>
        /// Set only once a file has been opened, so while no file exists each update tries the load
        /// again.
        /// </summary>
        private bool Loaded;
        private string filename;

        public HighScoreTable(string ID)
        {
            // The ID prefixes a fixed suffix, so an ID of "A" gives "AHST.DAT".
            filename = ID + "HST.DAT";
        }

        /// <summary>
        /// High Score tables are a collection of lists, grouped by race.
        /// </summary>
        public void UpdateHighScoreTable()
        {
            // Reports a missing save device to the player here, unlike the silent load from
            // InitHST.
            if (!Loaded) LoadHST(true);
            // Only players with a pad (index 0 or more) who have reached the post-game state are
            // recorded.
            foreach (Player p in Game.GameMan.Players)
                if (p.PadIndex >= 0 && p.PlayerRaceState == GameManager.eGameState.PostGame)
                {
                    List<HighScoreTableEntry> lst = GetListFor(Game.GameMan.CurRaceInfo.RaceID);
                    // The first result for a race creates its list, which GetListFor can find once
                    // an entry is added below.
                    if (lst == null)
                    {
                        lst = new List<HighScoreTableEntry>();
                        Entries.Add(lst);
                    }

                    int curShip = p.ShipIndex;
                    // LapTimes holds running totals, so the last element is the time for the whole
                    // race.
                    float FinalTime = (float)p.LapTimes[p.LapTimes.Length - 1].TotalMilliseconds;

                    // A sprint keeps only slot 0 and takes its time from the first element; the
                    // lap slot is never used.
                    if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                    {
                        FinalTime = (float)p.LapTimes[0].TotalMilliseconds;
                        if (lst.Count < 1) lst.Add(new HighScoreTableEntry(p.Name, FinalTime, curShip, Game.GameMan.CurRaceInfo.RaceID, 0));
                        else if (FinalTime < lst[0].Time) lst[0] = new HighScoreTableEntry(p.Name, FinalTime, curShip, Game.GameMan.CurRaceInfo.RaceID, 0);
                    }
                    else
                    {
                        // Slot 0 is filled when empty, otherwise replaced only by a strictly
                        // smaller race time.
                        if (lst.Count < 1) lst.Add(new HighScoreTableEntry(p.Name, FinalTime, curShip, Game.GameMan.CurRaceInfo.RaceID, 0));
                        else if (FinalTime < lst[0].Time) lst[0] = new HighScoreTableEntry(p.Name, FinalTime, curShip, Game.GameMan.CurRaceInfo.RaceID, 0);

                        // prevTime tracks the previous running total, turning totals into single
                        // laps.
                        float prevTime = 0;
                        for (int i = 0; i < p.LapTimes.Length; i++)
                        {
                            // With totals 60000, 125000 and 185000 ms the laps are 60000, 65000
                            // and 60000 ms; the best of these competes for slot 1.
                            float lapTime = (float)p.LapTimes[i].TotalMilliseconds - prevTime;
                            prevTime += lapTime;
                            if (lst.Count < 2) lst.Add(new HighScoreTableEntry(p.Name, lapTime, curShip, Game.GameMan.CurRaceInfo.RaceID, 0));
                            else if (lapTime < lst[1].Time) lst[1] = new HighScoreTableEntry(p.Name, lapTime, curShip, Game.GameMan.CurRaceInfo.RaceID, 0);
                        }
                    }
                }
            // Saves after every update, even when no player qualified.
            SaveHST();
        }

        public void InitHST()
        {
            // Startup load that stays silent if no save device is connected.
            LoadHST(false);
        }

        public List<HighScoreTableEntry> GetListFor(MenuManager.RACEIDS RaceID)
        {
            foreach (List<HighScoreTableEntry> e in Entries)
                if (e.Count > 0 && e[0].RaceIndex == RaceID)
                    return e;
            return null;
        }

        public void LoadHST(bool ReportError)
        {
            StorageContainer container = null;
            Stream stream = null;
            try
            {
                if (GameFrame.SaveDevice == null || !GameFrame.SaveDevice.IsConnected)
                {
                    if (ReportError) GameFrame.BaseGame().FrameworkMenuMan.PopInfoDialog("Save Device Error");
                    return;
                }

                // Find the default storage container.
                IAsyncResult result = GameFrame.SaveDevice.BeginOpenContainer("Flowrider", null, null);
                // Blocks the caller until the container is open.
                result.AsyncWaitHandle.WaitOne();
                container = GameFrame.SaveDevice.EndOpenContainer(result);
                result.AsyncWaitHandle.Close();

                if (!container.FileExists(filename))
                {
                    container.Dispose();
                    return;
                }

                stream = container.OpenFile(filename, FileMode.Open);
                // Set as soon as the file opens, before its version is checked or its entries
                // read.
                Loaded = true;
                BinaryReader reader = new BinaryReader(stream);
                int fileVer = reader.ReadInt32();

                // On a version mismatch the in-memory lists are kept and the next save overwrites
                // the file in the current layout.
                if (fileVer == HST_FILE_VERSION)
                {

                    // Cleared first so that loading again does not duplicate entries; a read that
                    // fails midway leaves the entries read so far.
                    Entries.Clear();
                    int NoEntries = reader.ReadInt32();
                    for (int x = 0; x < NoEntries; x++)
                    {
                        // Field order must match SaveHST: name, time, then three int16 values for
                        // ship, race ID and medal.
                        HighScoreTableEntry e = new HighScoreTableEntry(reader.ReadString(), reader.ReadSingle(), reader.ReadInt16(), (MenuManager.RACEIDS)reader.ReadInt16(), reader.ReadInt16());
                        List<HighScoreTableEntry> lst = GetListFor(e.RaceIndex);
                        if (lst == null)
                        {
                            List<HighScoreTableEntry> newe = new List<HighScoreTableEntry>();
                            Entries.Add(newe);
                            newe.Add(e);
                        }
                        else lst.Add( e );
                    }
                }

                stream.Close();
                container.Dispose();
            }
            catch (Exception)
            {
                // A failed read still closes the file and the container.
                if (stream != null) stream.Close();
                if (container != null) container.Dispose();
            }
        }

        private int CountAllEntries()
        {
            // Totals every list so the entry count can be written ahead of the entries.
            int tot = 0;
            foreach (List<HighScoreTableEntry> l in Entries)
                tot += l.Count;
            return tot;
        }

        public void SaveHST()
        {
            // Without a connected device nothing is saved and no error is shown.
            if (GameFrame.SaveDevice != null && GameFrame.SaveDevice.IsConnected)
            {
                StorageContainer container = null;
                Stream stream = null;
                try
                {
                    IAsyncResult result = GameFrame.SaveDevice.BeginOpenContainer("Flowrider", null, null);
                    result.AsyncWaitHandle.WaitOne();
                    container = GameFrame.SaveDevice.EndOpenContainer(result);
                    result.AsyncWaitHandle.Close();


                    // Replaces any previous file with the full current table.
                    stream = container.CreateFile(filename);

                    BinaryWriter writer = new BinaryWriter(stream);
                    writer.Write(HST_FILE_VERSION);
                   
                    int NoEntries = CountAllEntries();
                    // LoadHST reads exactly this many entries, so the count must equal the entries
                    // written below.
                    writer.Write(NoEntries);
                    foreach (var entryType in Entries)
                        foreach (HighScoreTableEntry e in entryType)
                        {
                            writer.Write(e.PlayerName);
                            writer.Write(e.Time);
                            writer.Write((short)e.ShipUsed);
                            writer.Write((short)e.RaceIndex);
                            writer.Write((short)e.MedalAwarded);
                        }

                    stream.Close();
                    container.Dispose();
                }
                catch (Exception)
                {
                    // A failed write still closes the file and the container.
                    if (stream != null) stream.Close();
                    if (container != null) container.Dispose();
                }
            }
        }
    }
}
