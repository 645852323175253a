using Player;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// One blow a barred gate took, as the record keeps it and the wire carries it: the part struck
    /// (0 and 1 the wings, 2 the bar), where and which way, how hard and what share of the part's
    /// quota it used, and the seed its splinters fall by. A shatter is the part giving way; fresh is
    /// the bar rebuilt.
    /// </summary>
    public struct GateBlow
    {
        public byte part;
        public bool shatter;
        public bool fresh;
        public int seed;
        public Vector2 at;
        public Vector2 way;
        public WoundKind kind;
        public float strength;
        public float share;
    }
}
