using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modes.Brawl {

    /// <summary>
    /// One arena: where it lets a round begin, and the scene it is played in.
    /// </summary>
    public sealed partial class ArenaMap {

        /// <summary>
        /// Where the ring's own round is let to begin.
        /// </summary>
        public static readonly ArenaMap Ring = new("ring", "The ring", "BrawlArena", BrawlMode.HalfW, BrawlMode.HalfH, BrawlMode.Centre);

        /// <summary>
        /// The siege over the village: the siege's own geometry, played on siege rules.
        /// </summary>
        public static readonly ArenaMap Sasov = new("sasov", "Šášov", "SasovSiege", 110, 90,
            Modes.Brawl.Siege.Centre, true);

        /// <summary>
        /// Maps to draw the ring's own round on.
        /// </summary>
        public static readonly ArenaMap Ford = new("ford", "The ford", "ArenaFord", 30, 20, Vector2.zero);

        /// <seealso cref="Ford"/>
        public static readonly ArenaMap Farm = new("farm", "The farmstead", "ArenaFarm", 28, 20, Vector2.zero);

        /// <seealso cref="Ford"/>
        public static readonly ArenaMap Quarry = new("quarry", "The quarry", "ArenaQuarry", 28, 20, Vector2.zero);

        /// <seealso cref="Ford"/>
        public static readonly ArenaMap Yard = new("yard", "The castle yard", "ArenaYard", 26, 18, Vector2.zero);

        /// <summary>
        /// Where the chest match is let to begin.
        /// </summary>
        public static readonly ArenaMap Villages = new("villages", "Two villages", "ArenaChest", 75f, 39.5f,
            Vector2.zero, false, true);

        public readonly string Note = "";

        private static ArenaMap _current = Ring;

        /// <summary>
        /// Whether this scene may be streamed here. Answered by Unity's build list once the game
        /// runs; held apart because that answer cannot be given from an edit-mode test, which takes
        /// every scene as there.
        /// </summary>
        public static Func<string, bool> Loadable = scene => true;

        /// <summary>
        /// The maps the mods have listed.
        /// </summary>
        public static Func<IReadOnlyList<Modding.ModMaps.Map>> ModMaps = Modding.ModMaps.Listed;

        /// <summary>
        /// The maps built into the game, in the order their codes are given.
        /// </summary>
        public static readonly ArenaMap[] Ours = { Ring, Sasov, Ford, Farm, Quarry, Yard, Villages };

        /// <summary>
        /// The maps the rules may be played on: a mod siege gets its own map when it is here, else
        /// Sasov; otherwise every map whose siege and chest flags match the rules.
        /// </summary>
        public static List<ArenaMap> For
            (ArenaRules rules) {
            // A mod siege always gets exactly one map. It is its own map if that scene is the
            // ring's or can be streamed, and Sasov otherwise, including when the named id is not
            // found.
            var maps = new List<ArenaMap>();
            if (rules.ModSiege != null) {
                var crown = Find(rules.ModSiege.Map);
                maps.Add(crown != null && (crown.Scene == Ring.Scene || Loadable(crown.Scene)) ? crown : Sasov);
                return maps;
            }
            foreach (var m in All) {
                // The chest test is by reference, so only the shared Chest rules object counts as
                // chest rules; any other rules instance matches only maps without chests.
                if (m.Siege != rules.IsSiegeRules || m.Chests != ReferenceEquals(rules, ArenaRules.Chest)) {
                    continue;
                }
                // Issued rules never offer the ring, even where its flags match.
                if (rules.Issued && ReferenceEquals(m, Ring)) {
                    continue;
                }
                maps.Add(m);
            }
            return maps;
        }

        /// <summary>
        /// The map's key, as written to the next-map file and named by mod sieges.
        /// </summary>
        public readonly string Id;

        /// <seealso cref="Id"/>
        public readonly string Title;

        /// <seealso cref="Id"/>
        public readonly string Scene;

        public readonly string Base;

        /// <seealso cref="Id"/>
        public readonly float HalfW;

        /// <seealso cref="Id"/>
        public readonly float HalfH;

        /// <seealso cref="Id"/>
        public readonly Vector2 Centre;

        /// <seealso cref="Id"/>
        public readonly bool Siege;

        /// <seealso cref="Id"/>
        public readonly bool Chests;

        /// <summary>
        /// Null until All is first read, and again after Forget or a reset.
        /// </summary>
        private static ArenaMap[] _all;

        /// <summary>
        /// <see cref="Ours"/>, then each map the mods have added on top of one of them, up to what
        /// one byte can number; a mod map whose id is already taken is left out.
        /// </summary>
        public static ArenaMap[] All {
            get {
                // Mods listed after the first read are not seen until Forget clears this.
                if (_all != null) {
                    return _all;
                }

                var all = new List<ArenaMap>(Ours);
                foreach (var mm in ModMaps()) {
                    // A mod map is only kept when it builds on a built-in map; one naming another
                    // mod map, or nothing known, is dropped.
                    var listed = Array.Find(Ours, o => string.Equals(o.Id, mm.Of, StringComparison.OrdinalIgnoreCase));
                    // The limit of 255 keeps every index within a byte for Code. The first mod map
                    // to take an id keeps it, and later ones with that id are left out.
                    if (listed != null && all.Count < 255 && all.TrueForAll(had => had.Id != mm.Id)) {
                        all.Add(new ArenaMap(listed, mm));
                    }
                }
                return _all = all.ToArray();
            }
        }

        /// <summary>
        /// Builds <see cref="All"/> again, keeping the current map where it is still there, else the ring.
        /// </summary>
        public static void Forget() {
            // The id is taken before the list is dropped, because the current map may be a mod map
            // that Find must look up in the rebuilt list.
            var was = _current?.Id;
            _all = null;
            // This does not raise Played, even when the current map falls back to the ring.
            _current = (was == null ? null : Find(was)) ?? Ring;
        }

        /// <summary>
        /// The ones this machine can open itself into: the ring's scene, and any scene its build can stream.
        /// </summary>
        public static ArenaMap[] Hostable =>
            Array.FindAll(All, m => m.Scene == Ring.Scene || Application.CanStreamedLevelBeLoaded(m.Scene));

        /// <seealso cref="Of"/>
        public byte Code => (byte)Array.IndexOf(All, this);

        private ArenaMap(string id, string title, string scene, float halfW, float halfH, Vector2 centre,
            bool siege = false, bool chests = false) {
            Chests = chests;
            Siege = siege;
            Id = id;
            Title = title;
            Scene = scene;
            HalfW = halfW;
            HalfH = halfH;
            Centre = centre;
        }

        /// <summary>
        /// A mod's map, played on the scene of the built-in map it builds on; what it leaves out of
        /// its size and middle is that map's.
        /// </summary>
        private ArenaMap(ArenaMap listed, Modding.ModMaps.Map mod)
            : this(mod.Id, string.IsNullOrEmpty(mod.Title) ? mod.Id : mod.Title, listed.Scene,
                mod.HalfW ?? listed.HalfW, mod.HalfH ?? listed.HalfH, mod.Centre ?? listed.Centre,
                listed.Siege, listed.Chests) {
            Base = listed.Id;
            Note = mod.Note ?? "";
        }

        /// <seealso cref="Code"/>
        public static ArenaMap Of(int code) => code >= 0 && code < All.Length ? All[code] : Ring;

        /// <summary>
        /// The one the id names, among those named here and those the mods added.
        /// </summary>
        public static ArenaMap Find(string id) {
            foreach (var m in All) {
                // The id is trimmed and matched without regard to case. A null id matches nothing
                // and gives null.
                if (string.Equals(m.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// The one the scene is called, among them.
        /// </summary>
        public static ArenaMap ByScene(string scene) {
            foreach (var m in All) {
                if (string.Equals(m.Scene, scene, StringComparison.OrdinalIgnoreCase)) {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// The map being played; changing it raises <see cref="Played"/>, so a lobby can redraw.
        /// </summary>
        public static ArenaMap Current {
            get => _current;
            set {
                // Setting the same map again raises nothing.
                if (ReferenceEquals(value, _current)) {
                    return;
                }

                // Null becomes the ring.
                _current = value ?? Ring;
                Played?.Invoke();
            }
        }

        /// <summary>
        /// Raised when <see cref="Current"/> changes.
        /// </summary>
        public static event Action Played;

        /// <summary>
        /// Statics are put back on every play start, for when domain reload is off. Loadable only
        /// reads the build list from here on, so edit-mode tests keep the answer that every scene
        /// is there.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            _current = Ring;
            _all = null;
            Loadable = scene => Application.CanStreamedLevelBeLoaded(scene);
        }
    }
}
