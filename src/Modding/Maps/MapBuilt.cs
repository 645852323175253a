using System.Collections.Generic;
using static Modding.Mods;
using UnityEngine;

namespace Modding.Maps
{
    /// <summary>
    /// The objects a map description built, and what they are found again by.
    /// </summary>
    public sealed class MapBuilt
    {
        public GameObject Root;
        public Mod Mod;
        public string Prefix;
        public MapFile Built;
        public bool People;
        public bool Items;

        /// <summary>
        /// Lookups use ordinal comparison, so keys are case-sensitive: "Door" and "door" are
        /// separate entries.
        /// </summary>
        public readonly Dictionary<string, GameObject> Pieces = new Dictionary<string, GameObject>(System.StringComparer.Ordinal);
        public readonly Dictionary<string, GameObject> Things = new Dictionary<string, GameObject>(System.StringComparer.Ordinal);

        public readonly List<GameObject> Hidden = new List<GameObject>();

        public Transform Making;
    }
}
