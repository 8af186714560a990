/*
 * Builds the fixed roster of computer-controlled racers. Each AIDriver instance is a bag of public
 * tuning numbers whose field initialisers act as defaults. InitialiseDrivers creates 32 instances,
 * overrides a few fields on each, and appends them in order to the shared Game.GameMan.AIDrivers
 * list. The position in that list is therefore fixed by the order of the blocks below. Nothing in
 * this class reads the fields; they are consumed by whatever later takes drivers from that list.
 */
using System.Collections.Generic;

namespace JaltaFen
{
    public class AIDriver
    {
        /// <summary>
        /// Each field initialiser below is the value a roster entry keeps unless InitialiseDrivers
        /// assigns that field explicitly. For example, the fourth entry sets no AI_TimeBetweenLooks
        /// and so keeps 0.1.
        /// </summary>
        public float AI_PropToLookAhead = 0.5f;
        public float AI_TimeBetweenLooks = 0.1f;
        public float AI_MinArmourToBoostLevel = 1f;
        public float AI_MinBoostToBoostLevel = 0.3f;
        /// <summary>
        /// Every value assigned to this field in the roster is a perfect square: 1, 5 is the one
        /// exception, then 9, 100, 225 and 400, which are 3², 10², 15² and 20². The default here is
        /// 100.
        /// </summary>
        public float AI_MinBoostVelSq = 100f;
        public float AI_MinDPForBoost = 0.5f;
        public float AI_BoostLookAheadDistance = 1f;
        /// <summary>
        /// This field and the four above it are overridden only by the first four roster entries;
        /// every later entry keeps these defaults.
        /// </summary>
        public float AI_BoostTimeToBoost = 3f;
        public float AI_OverSteerFactor = 1f;
        /// <summary>
        /// Across the roster, ship index and ship colour both stay within 0 to 3, so any table
        /// indexed by them must hold at least four entries.
        /// </summary>
        public int AI_ShipIndex = 0;
        public int AI_ShipColor = 0;
        /// <summary>
        /// Has no initialiser, so it defaults to 0. The first four roster entries never set it and
        /// therefore also land in tier 0, alongside the four entries that set 0 explicitly.
        /// </summary>
        public int AI_Tier;
        public float AI_VelMod = 1f;
        public float AI_TurnMod = 1f;

        /// <summary>
        /// Every roster entry overwrites this, so "Player" survives only on instances created
        /// outside InitialiseDrivers.
        /// </summary>
        public string AI_Name = "Player";

        /// <summary>
        /// Does not clear the list first, so calling it twice appends a second full set of 32
        /// entries after the first. Each block creates a fresh instance before adding it, because
        /// reusing one object would make every list slot point at the same driver.
        /// </summary>
        public static void InitialiseDrivers()
        {
            // Holds a reference to the shared list rather than a copy, so the Add calls below
            // mutate Game.GameMan.AIDrivers directly. Game.GameMan must already be set up when
            // this runs.
            List<AIDriver> Drivers = Game.GameMan.AIDrivers;

            // A single local is reassigned to a new instance for each block. Only the object
            // reference is added to the list, so later reassignment of the local does not affect
            // entries already added.
            AIDriver Driver;


            // These first four entries are the only ones that tune the boost fields and leave
            // AI_Tier at its default of 0. This one has the strongest oversteer among them (2) and
            // halves the turn modifier (0.5).
            Driver = new AIDriver();
            Driver.AI_Name = "Pedro";
            Driver.AI_OverSteerFactor = 2f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_MinBoostToBoostLevel = 0.1f;
            Driver.AI_MinArmourToBoostLevel = 0.5f;
            Driver.AI_BoostTimeToBoost = 5f;
            Driver.AI_BoostLookAheadDistance = 2f;
            Driver.AI_MinDPForBoost = 0.6f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 1;
            Driver.AI_TurnMod = 0.5f;
            Drivers.Add(Driver);

            // Leaves every boost field at its default and doubles AI_TurnMod to 2, which is the
            // highest turn modifier in the roster.
            Driver = new AIDriver();
            Driver.AI_Name = "Buzz";
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_OverSteerFactor = 0.7f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 1;
            Driver.AI_TurnMod = 2f;
            Drivers.Add(Driver);

            // Lowers AI_MinDPForBoost to 0.3, below the 0.5 default, and doubles the boost
            // look-ahead distance from 1 to 2.
            Driver = new AIDriver();
            Driver.AI_Name = "Chuck";
            Driver.AI_MinDPForBoost = 0.3f;
            Driver.AI_BoostLookAheadDistance = 2f;
            Driver.AI_OverSteerFactor = 1.5f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 2;
            Drivers.Add(Driver);

            // Keeps the default ship index 0 and shortens AI_BoostTimeToBoost from 3 to 1.
            Driver = new AIDriver();
            Driver.AI_Name = "Ali";
            Driver.AI_BoostTimeToBoost = 1f;
            Driver.AI_MinDPForBoost = 0.8f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 3;
            Drivers.Add(Driver);





            // From here on, each entry sets AI_Tier explicitly: four entries in tier 0, then eight
            // each in tiers 1, 2 and 3. With the first four entries this gives tier 0 twelve
            // drivers. This one looks seven times less often than the default, 0.7 against 0.1.
            Driver = new AIDriver();
            Driver.AI_Name = "Stevie";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.7f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_OverSteerFactor = 2.6f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 0;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Lars";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.6f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 0;
            Drivers.Add(Driver);

            // AI_MinBoostVelSq of 400 is four times the default of 100. Only three entries in the
            // roster use this largest value.
            Driver = new AIDriver();
            Driver.AI_Name = "Tommy";
            Driver.AI_MinBoostVelSq = 400f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 2;
            Driver.AI_Tier = 0;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Malika";
            Driver.AI_MinBoostVelSq = 225f;
            Driver.AI_TimeBetweenLooks = 0.5f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 0;
            Drivers.Add(Driver);










            // The tier 1 block runs up to the Add before the tier 2 block. Its eight entries share
            // the same minimum boost value (1), look interval (0.3) and look-ahead proportion (1),
            // and differ only in ship index and colour.
            Driver = new AIDriver();
            Driver.AI_Name = "Fizz";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Karl";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Abi";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 1;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Gordon";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Major E";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 2;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Hugo";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 1;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Carlo";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Xavier";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 1;
            Drivers.Add(Driver);












            // Tier 2 entries begin varying AI_TurnMod and AI_OverSteerFactor as well. Here the
            // look interval matches the 0.1 default.
            Driver = new AIDriver();
            Driver.AI_Name = "Gonzalo";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.1f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 2;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Laurie";
            Driver.AI_MinBoostVelSq = 225f;
            Driver.AI_TimeBetweenLooks = 0.2f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 2;
            Driver.AI_TurnMod = 1.3f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Robbie";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.15f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 2;
            Driver.AI_Tier = 2;
            Driver.AI_TurnMod = 0.7f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Judy";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.25f;
            Driver.AI_PropToLookAhead = 1.1f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 2;
            Driver.AI_OverSteerFactor = 1.15f;
            Driver.AI_TurnMod = 0.5f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Serena";
            Driver.AI_MinBoostVelSq = 1f;
            // At 0.09 this entry and the one after the next look more often than any other tier 2
            // entry.
            Driver.AI_TimeBetweenLooks = 0.09f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 1;
            Driver.AI_Tier = 2;
            Driver.AI_OverSteerFactor = 0.9f;
            Driver.AI_TurnMod = 0.6f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Lyall";
            Driver.AI_MinBoostVelSq = 400f;
            Driver.AI_TimeBetweenLooks = 0.25f;
            Driver.AI_PropToLookAhead = 1.4f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 2;
            Driver.AI_OverSteerFactor = 0.75f;
            // An AI_TurnMod of 0.1 is a tenth of the default. This entry also has the largest
            // look-ahead proportion in the roster, 1.4.
            Driver.AI_TurnMod = 0.1f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Matt";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.09f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 2;
            Driver.AI_OverSteerFactor = 1.25f;
            Driver.AI_TurnMod = 0.6f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Drew";
            Driver.AI_MinBoostVelSq = 225f;
            Driver.AI_TimeBetweenLooks = 0.25f;
            Driver.AI_PropToLookAhead = 1.1f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 1;
            Driver.AI_Tier = 2;
            Driver.AI_OverSteerFactor = 1.5f;
            Driver.AI_TurnMod = 0.3f;
            Drivers.Add(Driver);


            // Tier 3 starts here and runs to the end of the method. Its last four entries share
            // the shortest look interval in the roster, 0.05.
            Driver = new AIDriver();
            Driver.AI_Name = "Dylan";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.4f;
            Driver.AI_PropToLookAhead = 1.1f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 2;
            Driver.AI_Tier = 3;
            Driver.AI_OverSteerFactor = 1.05f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Isabella";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.3f;
            Driver.AI_PropToLookAhead = 0.8f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 3;
            Driver.AI_OverSteerFactor = 0.95f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Alfie";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.15f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 1;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 3;
            Driver.AI_OverSteerFactor = 0.75f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Stav";
            Driver.AI_MinBoostVelSq = 1f;
            Driver.AI_TimeBetweenLooks = 0.2f;
            Driver.AI_PropToLookAhead = 1f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 2;
            Driver.AI_Tier = 3;
            Driver.AI_OverSteerFactor = 1.5f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Kyle";
            Driver.AI_MinBoostVelSq = 5f;
            // Pairs the shortest look interval with the smallest turn modifier in the roster,
            // 0.05.
            Driver.AI_TimeBetweenLooks = 0.05f;
            Driver.AI_PropToLookAhead = 0.7f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 0;
            Driver.AI_Tier = 3;
            Driver.AI_TurnMod = 0.05f;
            Driver.AI_OverSteerFactor = 0.9f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Mia";
            Driver.AI_MinBoostVelSq = 400f;
            Driver.AI_TimeBetweenLooks = 0.05f;
            Driver.AI_PropToLookAhead = 0.8f;
            Driver.AI_ShipIndex = 2;
            Driver.AI_ShipColor = 2;
            Driver.AI_Tier = 3;
            Driver.AI_TurnMod = 0.2f;
            Driver.AI_OverSteerFactor = 1.2f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Amy";
            Driver.AI_MinBoostVelSq = 100f;
            Driver.AI_TimeBetweenLooks = 0.05f;
            Driver.AI_PropToLookAhead = 0.9f;
            Driver.AI_ShipIndex = 3;
            Driver.AI_ShipColor = 1;
            Driver.AI_Tier = 3;
            Driver.AI_TurnMod = 0.25f;
            Driver.AI_OverSteerFactor = 0.5f;
            Drivers.Add(Driver);

            Driver = new AIDriver();
            Driver.AI_Name = "Geordie";
            Driver.AI_MinBoostVelSq = 9f;
            Driver.AI_TimeBetweenLooks = 0.05f;
            // At 0.3, this is the smallest look-ahead proportion in the roster, well under the 1
            // used by most entries.
            Driver.AI_PropToLookAhead = 0.3f;
            Driver.AI_ShipIndex = 0;
            Driver.AI_ShipColor = 3;
            Driver.AI_Tier = 3;
            Driver.AI_TurnMod = 0.15f;
            Driver.AI_OverSteerFactor = 0.7f;
            // Adds the 32nd and final entry, so the last valid index in the list after this method
            // runs once is 31.
            Drivers.Add(Driver);


        }
    }
}
