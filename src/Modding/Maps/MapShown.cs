/*
 * Decides whether a catalog address may be offered, and builds living creatures for a map.
 * MapShown treats addresses under thing/ and item/ as catalog entries, which are held back
 * whenever a caller-supplied draft test says so. MapLiving registers its Make method with MapBuild
 * at start-up. For a map thing named person/ or beast/, Make looks up the matching palette entry,
 * turns the thing's count, place, turn and settings into a spawn request, and returns the first
 * spawned object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zenrilin;

namespace Modding.Maps
{
    public static class MapShown
    {
        public const string NotReleased = "not released yet";

        public static bool Catalog(string address)
        {
            return address != null && (address.StartsWith("thing/", StringComparison.Ordinal)
                                    || address.StartsWith("item/", StringComparison.Ordinal));
        }

        public static bool Offered(string address, Func<string, bool> isDraft)
        {
            // An address outside the catalog is always offered, and with no draft test every
            // catalog address is offered too.
            return !Catalog(address) || isDraft == null || !isDraft(address);
        }

        public static string Note(string address, Func<string, bool> isDraft)
        {
            // Null means there is nothing to show; otherwise the fixed not-released text is
            // returned.
            return Offered(address, isDraft) ? null : NotReleased;
        }
    }

    public static class MapLiving
    {
        /// <summary>
        /// These are the setting paths that Make copies into the spawn request.
        /// </summary>
        public static readonly string[] PersonKeys = { "kit", "side", "tier", "faction", "arms" };

        /// <summary>
        /// This runs during Unity's earliest start-up step, so the hook is in place before any map
        /// is built.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            MapBuild.MakeLiving = Make;
        }

        public static bool IsLiving(string thing)
        {
            return thing != null && (thing.StartsWith("person/", StringComparison.Ordinal)
                                  || thing.StartsWith("beast/", StringComparison.Ordinal));
        }

        public static ZenrilinPalette.Entry EntryOf(string thing)
        {
            if (!IsLiving(thing)) return null;
            // The id is everything after the first slash and is matched ignoring case, so
            // "person/Archer" finds an entry with Id "archer"; the prefix decides whether People
            // or Beasts is searched.
            string id = thing.Substring(thing.IndexOf('/') + 1);
            ZenrilinPalette.Entry[] pool = thing.StartsWith("person/", StringComparison.Ordinal)
                                         ? ZenrilinPalette.People : ZenrilinPalette.Beasts;
            foreach (ZenrilinPalette.Entry e in pool)
                if (string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        static GameObject Make(MapBuilt b, MapThing t)
        {
            // Clients spawn nothing; only the authority does.
            if (Net.Authority.IsClient) return null;
            ZenrilinPalette.Entry e = EntryOf(t.thing);
            if (e == null)
            {
                // With no Mod attached, the problem is not recorded anywhere.
                b.Mod?.Problems.Add("thing \"" + t.id + "\": nobody called \"" + t.thing + "\"");
                return null;
            }
            // Count is clamped to 1..12, so a map count of 50 spawns 12; the tier starts as the
            // entry's own tier.
            ZenrilinSpawnAsk ask = new ZenrilinSpawnAsk
            {
                Entry = e.Id, Count = (byte)Mathf.Clamp(t.count, 1, 12),
                At = new Vector2(t.x, t.y), Facing = t.turn, Tier = e.Tier,
            };
            foreach (MapSet pair in t.set)
                switch (pair.path)
                {
                    case "kit":     ask.Kit = pair.value; break;
                    case "side":    ask.Side = pair.value; break;
                    case "faction": ask.Faction = pair.value; break;
                    case "arms":    ask.Arms = pair.value; break;
                    // A tier that is not a byte, such as "x" or "300", leaves the entry's tier in
                    // place; any other path is ignored.
                    case "tier":    if (byte.TryParse(pair.value, out byte m)) ask.Tier = m; break;
                }
            List<uint> netIds = new List<uint>();
            string why = ZenrilinWorld.Spawn(ask, netIds);
            if (why != null) { b.Mod?.Problems.Add("thing \"" + t.id + "\": " + why); return null; }
            // Spawn returns a reason on failure and otherwise fills netIds; only the first spawned
            // object is returned.
            return netIds.Count > 0 ? ZenrilinWorld.Find(netIds[0]) : null;
        }
    }
}
