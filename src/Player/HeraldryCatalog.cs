/*
 * Holds, as one asset loaded from the "Heraldry" resource, what each party is painted with:
 * tabard, shield, caparison halves, livery, lance colours and plume. Loaded loads that asset on
 * first use and keeps it. Of searches its list of parties by the name of their arms.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What a party's things are painted with. Looked up by the name of its arms.
    /// </summary>
    [CreateAssetMenu(menuName = "Black Autumn/Heraldry Catalog")]
    public sealed class HeraldryCatalog : ScriptableObject
    {
        /// <summary>
        /// Serializable so that the list of parties is edited and saved inside the catalog asset.
        /// </summary>
        [Serializable]
        public sealed class Party
        {
            [Tooltip("Whose arms: Celje, Austria, Hungary, Zvolen, Kremnica, Stiavnica, Hunyadi, Chalice.")]
            public string arms;
            [Tooltip("The tabard painted with them - none for a party that wears no coat of arms.")]
            public GameObject tabard;
            [Tooltip("The heater shield painted with them.")]
            public GameObject shield;
            [Tooltip("Its horses' caparison, halved in these two.")]
            public Animals.Livery first, second;
            [Tooltip("What its grooms, squires and servants wear in its colours - none for a party that serves no lord.")]
            public List<GameObject> livery = new List<GameObject>();
            [Tooltip("Its lances: painted, and wound round with the second colour.")]
            public Color paint = Color.white, stripe = Color.white;
            [Tooltip("The plume on its helmets.")]
            public Color plume = Color.white;
        }

        static HeraldryCatalog _loaded;

        public static HeraldryCatalog Loaded
        {
            get
            {
                // Unity's truth test also fails for a destroyed asset, so a lost catalog is loaded
                // again instead of being returned.
                if (_loaded) return _loaded;
                return _loaded = Modding.ModResources.Load<HeraldryCatalog>("Heraldry");
            }
        }

        public List<Party> parties = new List<Party>();

        public static Party Of(string arms)
        {
            // With no catalog loaded, or no arms asked for, there is nothing to find.
            if (!Loaded || string.IsNullOrEmpty(arms)) return null;
            // The match ignores case and skips null entries. When two parties share the same arms,
            // the first one listed wins.
            foreach (var candidate in Loaded.parties)
                if (candidate != null && string.Equals(candidate.arms, arms, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            return null;
        }
    }
}
