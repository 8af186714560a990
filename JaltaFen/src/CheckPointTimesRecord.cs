#region Using Statements
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace JaltaFen
{
    /// <summary>
    /// The checkpoint times recorded for a race.
    /// </summary>
    public class CheckPointTimesRecord
    {
        /// <summary>
        /// Saved as Int16, so more than 32767 checkpoint times would be written with a wrong count.
        /// </summary>
        public int NumTimes;
        public MenuManager.RACEIDS RaceIndex = MenuManager.RACEIDS.RACE_INVALID;
        public List<float> CheckPointTimes = new List<float>();
    }
}
