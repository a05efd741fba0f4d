/*
 * Holds the fixed data of one battle move, which Combat reads to decide hits, damage and move
 * choice.
 */
namespace HowToFishMon
{
    // A gameplay-usable move.
    public class Move
    {
        public string Name;
        public MonType Type;
        public MoveCategory Category;
        /// <summary>
        /// Accuracy is a percent, and Calc misses when a 0–99 roll reaches it, so 100 never misses.
        /// </summary>
        public int Power, Accuracy, Priority, LearnLevel;
        public float DrainPercent;   // fraction of damage healed back (0.25 = 25 %)
        public bool Spread;          // hits every opposing fish at once
        public StatusCond Status;
        public int StatusChance;

        /// <summary>
        /// The learn level comes before priority in the arguments, unlike the field list.
        /// </summary>
        public Move(string name, MonType type, MoveCategory cat, int power, int acc, int learn, int priority = 0,
                    float drain = 0f, bool spread = false, StatusCond status = StatusCond.None, int chance = 0)
        {
            Name = name; Type = type; Category = cat; Power = power; Accuracy = acc; LearnLevel = learn; Priority = priority;
            DrainPercent = drain; Spread = spread; Status = status; StatusChance = chance;
        }
    }
}
