using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>The shared content table for the session: one
    /// number names one asset, so a join section or an Appearance can
    /// refer to content.
    ///
    /// The ids come from the content catalogue, followed by anything
    /// mods register in code, then the items the RP registry makes at
    /// runtime ("item/" + id, in its register order, which both sides
    /// read from the same data); a mod that replaces a catalogue entry
    /// keeps that entry's id, and an RP item the catalogue already lists
    /// keeps the catalogue's.
    ///
    /// Built on first use and dropped when play restarts.</summary>
    public static class NetContent
    {
        static ContentIndex _index;
        static Object[] _assets;
        static Dictionary<Object, ushort> _of;

        /// <summary>Drop the table so the next reference rebuilds it.</summary>
        public static void Forget() { ResetStatics(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _index = null; _assets = null; _of = null; }

        static void Ensure()
        {
            // The three tables are always built together, so _index alone tells whether they
            // exist.
            if (_index != null) return;
            var catalog = Resources.Load<Saving.ContentCatalog>("ContentCatalog");
            var ids = new List<string>();
            var assets = new List<Object>();
            if (catalog != null && catalog.entries != null)
                foreach (var e in catalog.entries)
                {
                    // A null catalogue id still takes its slot, so every later id keeps the same
                    // position as its asset.
                    ids.Add(e.id ?? string.Empty);
                    assets.Add(e.asset);
                }
            else Debug.LogWarning("[net] Resources/ContentCatalog is missing: no content can be named by ContentId");

            // Mod-registered assets take ids after the catalogue's, in
            // registration order. Mods.Things already has those chosen;
            // a modded catalogue entry keeps its slot with the modded
            // asset, so its id names the modded version like Of does.
            foreach (var (id, asset) in Modding.Mods.Things)
            {
                ids.Add(id);
                assets.Add(asset);
            }

            foreach (string id in RP.Glue.RpItemRegistry.Defs.RegisterOrder())
            {
                ids.Add(Saving.Content.ItemKind + id);
                assets.Add(RP.Glue.RpItemRegistry.Item(id));
            }

            // A change whose id is not listed is ignored. A matching one replaces the asset but
            // keeps the id's number.
            foreach (var kv in Modding.Mods.Changed)
            {
                int slot = ids.IndexOf(kv.Key);
                if (slot >= 0) assets[slot] = kv.Value;
            }

            _index = new ContentIndex(ids);
            _assets = new Object[_index.Count];
            // Sized for every id. Its comparer is by reference, so lookups never call an asset's
            // own equality.
            _of = new Dictionary<Object, ushort>(_index.Count, new ByReference());
            for (int i = 0; i < _assets.Length; i++)
            {
                _assets[i] = assets[i];
                // An asset listed twice maps to its first id. Null assets get no reverse entry, so
                // they resolve to None.
                if (assets[i] != null && !_of.ContainsKey(assets[i])) _of.Add(assets[i], (ushort)i);
            }
        }

        /// <summary>How many ids the table holds.</summary>
        public static int Count { get { Ensure(); return _index.Count; } }

        /// <summary>The id for an asset, wherever it sits in the listing;
        /// None for null or anything the table does not know, which a
        /// writer can see directly rather than guess.</summary>
        public static ContentId Of(Object asset)
        {
            // ReferenceEquals rather than ==, because Unity's == also reports a destroyed object
            // as null; a destroyed asset is still looked up here.
            if (ReferenceEquals(asset, null)) return ContentId.None;
            Ensure();
            return _of.TryGetValue(asset, out var ord) ? new ContentId(ord) : ContentId.None;
        }

        /// <summary>The id for a catalogue id; None for an id the table
        /// does not know.</summary>
        public static ContentId Of(string id)
        {
            Ensure();
            return _index.Of(id);
        }

        /// <summary>The catalogue id for a table id; null for None or an
        /// id this build's table does not know.</summary>
        public static string IdOf(ContentId content)
        {
            Ensure();
            return _index.IdOf(content);
        }

        /// <summary>The asset an id names; null for None.</summary>
        public static Object Asset(ContentId content)
        {
            Ensure();
            // An id past this build's table gives null rather than throwing.
            return content.Value < _assets.Length ? _assets[content.Value] : null;
        }

        /// <summary>Convenience: the id holds a weapon or equipment.</summary>
        public static Player.ItemData Item(ContentId content) => Asset(content) as Player.ItemData;

        /// <summary>Convenience: the id holds a prefab.</summary>
        public static GameObject Prefab(ContentId content) => Asset(content) as GameObject;

        /// <summary>Reference equality for the reverse map: a ScriptableObject
        /// with custom equality could otherwise claim two ids for one asset.</summary>
        sealed class ByReference : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            /// <summary>
            /// The identity hash matches ReferenceEquals and ignores any overridden GetHashCode.
            /// </summary>
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
