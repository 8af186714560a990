/*
 * Holds one stored race result: player name, time, race id, ship index and medal value. The
 * five-argument constructor fills these all at once; the empty constructor leaves them to be set
 * field by field, as PersonalRecord.LoadPR does.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// A recorded time for a race, with the ship used and the medal awarded.
    /// </summary>
    public class HighScoreTableEntry
    {
        public string PlayerName = "";
        public float Time;
        public MenuManager.RACEIDS RaceIndex = MenuManager.RACEIDS.RACE_INVALID;
        public int ShipUsed;
        public int MedalAwarded;
        #region Constructor

        public HighScoreTableEntry(string Name, float time, int shipused, MenuManager.RACEIDS raceindex,int _MedalAwarded)
        {
            PlayerName = Name;
            Time = time;
            ShipUsed = shipused;
            RaceIndex = raceindex;
            MedalAwarded = _MedalAwarded;
        }

        public HighScoreTableEntry()
        {
        }
        #endregion

    }
}
