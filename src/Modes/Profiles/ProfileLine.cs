using System.Collections.Generic;
using System.Globalization;

namespace Modes.Profiles
{
    /// <summary>A point in a scene, written with up to two decimals.</summary>
    public struct Spot
    {
        public float X;
        public float Y;

        public Spot(float x, float y) { X = x; Y = y; }

        public override string ToString()
        {
            // Invariant culture keeps '.' as the decimal mark, and "0.##" drops trailing zeros:
            // Spot(1.5f, 2f) gives "1.5, 2".
            return X.ToString("0.##", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One line of a profile, with the lines nested under it.</summary>
    public sealed class ProfileLine
    {
        public LineKind Kind;
        public string Label;
        public string Mode;
        public string Entry;
        public string Scene;
        /// <summary>
        /// Null when the line gives no spawn point.
        /// </summary>
        public Spot? Spawn;
        public FixedServer Server;
        public JoinWays Join;
        public HostWays Host;
        public ushort Port;
        public int Players;
        public readonly List<ProfileLine> Lines = new List<ProfileLine>();
    }
}
