/*
 * Holds one person's tallies for each kind of dealing with a player, plus the last time and a
 * name. Any is true once the tallies sum past 0.04. Of maps a dealing to its tally and returns 0
 * for any other value.
 */
using static Core.Enums;
using Newtonsoft.Json.Linq;

namespace Life
{
    public struct Bond
    {
        public float Met;
        public float Traded;
        public float Helped;
        public float Gave;
        public float Wronged;
        public double Last;
        public string Name;

        /// <summary>
        /// A single Met tally of 0.03 with nothing else still counts as no bond.
        /// </summary>
        public bool Any => Met + Traded + Helped + Gave + Wronged > 0.04f;
        public float Of(Dealing deal) => deal switch
        {
            Dealing.Met => Met,
            Dealing.Traded => Traded,
            Dealing.Helped => Helped,
            Dealing.Gave => Gave,
            Dealing.Wronged => Wronged,
            _ => 0f,
        };
    }
}
