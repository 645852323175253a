/*
 * Describes one kind of heavy thing as an asset, and keeps a shared, sorted list of every kind so
 * that each can be named in a snapshot by one byte. All builds that list once, from the "Heavies"
 * resources plus whatever Register added at runtime. Id and Of turn an entry into its place in
 * that list plus one, and back again. Register and ResetStatics drop the cached list so that the
 * next read rebuilds it.
 */
using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Something heavy that is carried in the arms, and put down or thrown.
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "Heavy Thing", fileName = "Heavy")]
    public class Heavy : ScriptableObject
    {
        [Tooltip("How it looks in the arms.")]
        public Sprite look;
        /// <summary>
        /// A kind with nothing set to fly cannot be thrown; it can only be put down.
        /// </summary>
        public bool Throwable => thrown != null;

        static readonly List<Heavy> Made = new List<Heavy>();

        public static void Register(Heavy h)
        {
            // Skips null or destroyed assets, and any kind whose name is already registered, so
            // registering the same kind twice adds it only once.
            if (!h || Made.Exists(m => m && m.name == h.name)) return;
            Made.Add(h);
            // Drops the cached list so that the next read of All takes in the new kind and sorts
            // again; the Ids of kinds sorted after it may shift.
            _all = null;
        }

        [Tooltip("What taking one up says by the key - \"Take a stone\". Translated as any other prompt.")]
        public string takeText = "Take";
        [Tooltip("How fast whoever carries it walks and runs, as a share of their speed."), Range(0.2f, 1f)]
        public float pace = 0.6f;
        [Tooltip("How high over the feet it is held, world units - at the belly for something heavy, the chest for lighter."), Range(0.2f, 1.2f)]
        public float held = 0.5f;

        [Tooltip("What flies when it is thrown - its height, fall and harm. None: it is only put down."), Header("Thrown")]
        public Arrow thrown;
        [Tooltip("Fastest it leaves the hands, along the ground, world units a second."), Range(1f, 15f)]
        public float throwSpeed = 5f;
        [Tooltip("How long it takes to heave all the way up over the head, seconds - thrown sooner, it goes less far."), Range(0.1f, 2f)]
        public float heave = 0.6f;
        [Tooltip("How high over the feet it leaves the hands, world units."), Range(0.5f, 1.6f)]
        public float throwHigh = 1.05f;
        [Tooltip("Farthest it is thrown along the ground, world units (1.45 m each) - aimed past that, it falls short."), Range(1f, 20f)]
        public float throwReach = 7f;
        [Tooltip("What is left lying where it is put down. None: what flies when thrown, lying still - or nothing, with neither."), Header("Put down")]
        public GameObject lies;
        [Tooltip("How long after it is taken up before it can be heaved, seconds - the grip got on it."), Range(0f, 2f)]
        public float settle = 0.6f;

        /// <summary>
        /// Built lazily by All and kept until Register or ResetStatics clears it.
        /// </summary>
        static List<Heavy> _all;

        /// <summary>Everything there is, loaded and registered, in ordinal order of their names - at most 255 of them.</summary>
        public static IReadOnlyList<Heavy> All
        {
            get
            {
                if (_all != null) return _all;
                _all = new List<Heavy>(Modding.ModResources.LoadAll<Heavy>("Heavies"));
                foreach (var made in Made)
                    if (made) _all.Add(made);
                // Sorting ordinally by name makes the order, and so every Id, depend only on which
                // names are loaded.
                _all.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                // Kinds past the 255th are dropped, since Id must fit in a byte and 0 is kept for
                // none.
                if (_all.Count > 255) _all.RemoveRange(255, _all.Count - 255);
                return _all;
            }
        }

        /// <summary>
        /// Runs as play starts and clears only the cached list, so All loads again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _all = null; }

        /// <summary>What the next snapshot names it as - its asset's place in a sorted list, a byte, so never longer for having a longer name. 0: none of them.</summary>
        public byte Id => (byte)(((List<Heavy>)All).IndexOf(this) + 1);

        /// <summary>
        /// Id 0, or any id beyond the list, gives null; otherwise id 3 gives All[2]. A kind missing
        /// from the list gets IndexOf's -1 plus one from Id, which is 0, so it comes back as null.
        /// </summary>
        public static Heavy Of(byte id) => id != 0 && id <= All.Count ? All[id - 1] : null;
    }
}
