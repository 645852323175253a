using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>How many bows, and where, for one wall's outer face.</summary>
    public static class WallPosts
    {
        /// <summary>How many bows a wall this long carries, at most `most`.</summary>
        public static int Bows(float outerLength, int most) => Mathf.Clamp(Mathf.RoundToInt(outerLength / 22f), 2, Mathf.Max(2, most));

        /// <summary>How many stones there are for that many bows - about one in three.</summary>
        public static int Stones(int bows) => Mathf.Max(1, bows / 2);

        public struct Spot
        {
            public Vector2 At;
            public Vector2 Out;
            /// <summary>Where the stones lean - the ground beside the head, toward the top.</summary>
            public Vector2 Foot;
            public bool Outer;
            public float FromGate;
        }

        /// <summary>The wanted number of posts from a list of spots - atop first, and never two a few metres apart.</summary>
        public static List<Spot> Pick(List<Spot> spots, int count, float apart)
        {
            // Sorted on a copy, so the caller's list keeps its order.
            var all = new List<Spot>(spots);
            // Outer spots come before inner ones, and within each group the nearest to the gate
            // comes first. The walk below keeps the earlier spot of any close pair.
            all.Sort((a, b) => a.Outer != b.Outer ? (a.Outer ? -1 : 1) : a.FromGate.CompareTo(b.FromGate));
            var got = new List<Spot>(count);
            foreach (var spot in all)
            {
                if (got.Count >= count) break;
                bool close = false;
                foreach (var g in got)
                {
                    // Compares squared distances: with apart 3, a spot less than 3 from a kept one
                    // is too close. Fewer than count may come back.
                    if ((g.At - spot.At).sqrMagnitude < apart * apart) { close = true; break; }
                }
                if (!close) got.Add(spot);
            }
            return got;
        }

        /// <summary>Of the posts laid one after another, which ones get a stone on them - evenly, and every one if there are too few bows.</summary>
        public static bool StoneAt(int index, int bows, int stones, int bowsLaid, int stonesLaid)
        {
            // The order of checks matters. Once every stone is laid, no post gets one, even past
            // the last bow. After the last bow every post gets one. Before that it goes by odd
            // index: 0 bow, 1 stone, 2 bow.
            if (stonesLaid >= stones) return false;
            if (bowsLaid >= bows) return true;
            return index % 2 == 1; // a bow, then a stone, then a bow - roughly one in three
        }
    }
}
