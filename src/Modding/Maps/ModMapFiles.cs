/*
 * Reads mod map files from disk, keeping each parse keyed by path together with the file's last
 * write time, then either turns a map's placeable things into place rows or builds the whole map
 * into a scene. Hook runs at subsystem registration: it empties the cache and the standing list
 * and installs the single instance as ModMaps.Files. Read and Build both get their map through
 * File, so a file is parsed again only after it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Environment;
using static Modding.Mods;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Modding.ModMaps;
using Debug = UnityEngine.Debug;

namespace Modding.Maps {
    /// Implements the read/build side IMapFiles holds.
    public sealed class ModMapFiles : IMapFiles {
        public static readonly ModMapFiles Instance = new();

        // Per-file Newtonsoft is noise in the trace, so each file is
        // parsed once, checked against its write time each time after.
        static readonly Dictionary<string, (DateTime, MapFile, List<string>)>
            Read_ = new(StringComparer.OrdinalIgnoreCase);

        // Built maps, dropped once their root is gone.
        static readonly List<MapBuilt> Standing = new();

        [RuntimeInitializeOnLoadMethod(
        RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook() {
            Read_.Clear();
            Standing.Clear();
            ModMaps.Files = Instance;
        }

        /// <summary>The parsed map, null when absent or unreadable.</summary>
        public static MapFile File(Mods.Mod mod, string file,
                                   List<string> problems) {
            if (mod == null || string.IsNullOrEmpty(file)) return null;
            try {
                // The extension check comes before any disk access, and its ModProblem is caught
                // below as a "file: message" line.
                if (!file.EndsWith(".map.json", StringComparison.OrdinalIgnoreCase))
                    throw new ModProblem("a map file ends in .map.json");
                var path = mod.File(file);
                var wrote = System.IO.File.GetLastWriteTimeUtc(path);
                // On a miss, or when the write time differs, the file is parsed again. The
                // problems from that parse are stored with it, so every later hit adds the same
                // problems again.
                if (!Read_.TryGetValue(path, out var hit) || hit.Item1 != wrote) {
                    var done = new List<string>();
                    var map = MapText.Read(System.IO.File.ReadAllText(path),
                                           file, done);
                    Read_[path] = hit = (wrote, map, done);
                }
                problems?.AddRange(hit.Item3);
                return hit.Item2;
            } catch (ModProblem bad) {
                problems?.Add(file + ": " + bad.Message);
            } catch (IOException bad) {
                problems?.Add(file + ": " + bad.Message);
            }
            return null;
        }

        public ModMaps.MapFile Read(Mods.Mod mod, string file, List<string> problems) {
            var map = File(mod, file, problems);
            if (map == null) return null;

            var read = new ModMaps.MapFile();
            // Bounds and centre are copied only when both half sizes are positive; otherwise the
            // result keeps its defaults.
            if (map.halfW > 0f && map.halfH > 0f) {
                read.HalfW = map.halfW;
                read.HalfH = map.halfH;
                read.Centre = new Vector2(map.x, map.y);
            }
            // Only items and things are placed.
            foreach (var t in map.things)
                if (!t.off && (t.thing.StartsWith("item/", StringComparison.Ordinal) ||
                               t.thing.StartsWith("thing/", StringComparison.Ordinal)))
                    read.Places.Add(Place(t));
            return read;
        }

        /// Shapes a map thing as a place row.
        public static JObject Place(MapThing t) {
            var row = new JObject {
                ["place"] = t.thing,
                ["at"]    = new JArray(Math.Round(t.x, 4), Math.Round(t.y, 4)),
                ["id"]    = t.id,
            };
            // A turn of 0 is left out. Turns above 180 wrap to negative, so 270 is written as -90,
            // rounded to three places.
            if (t.turn != 0f)
                row["facing"] = Math.Round(t.turn > 180f ? t.turn - 360f
                                                         : t.turn, 3);
            // A count is written only when it is above 1.
            if (t.count > 1) row["count"] = t.count;
            if (t.set.Count > 0) row["set"] = MapSets.Object(t.set);
            return row;
        }

        public void Build(Mods.Mod mod, string file, Scene scene) {
            // Passing null problems means read problems are not recorded here; a missing or
            // unreadable file just builds nothing.
            var map = File(mod, file, null);
            if (map == null) return;
            // Reap any finished now, so stood maps are not kept
            // forever by the list.
            Standing.RemoveAll(b => b.Root == null);
            var notes = new List<string>();
            MapBuilt built;
            // The build is timed under this label. Its first flag is true whenever this peer is
            // not a client.
            using (var t = BuildTimes.Time("ModMapFiles.Build"))
                built = MapBuild.Build(map, mod, mod.Id, scene,
                                       !Net.Authority.IsClient, false, notes);
            // Each build note is prefixed with the file name into the mod's problems. The log line
            // below shows only the first note and the total count.
            foreach (var n in notes) mod.Problems.Add(file + " " + n);
            Standing.Add(built);
            Debug.Log("[Maps] " + mod.Id + ": " + file + " built into " +
                      scene.name + " (" + map.pieces.Count + " pieces, " +
                      map.things.Count + " things" +
                      (notes.Count > 0 ? ", " + notes.Count + " problems: " + notes[0]
                                       : "") + ")");
        }
    }
}
