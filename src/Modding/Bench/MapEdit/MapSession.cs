/*
 * Holds one map-editing session in a component on a host object that survives scene loads: the map
 * folder and name, the parsed document, the built scene objects and the base arena. Static helpers
 * read, write and delete map files and keep the "maps" list in mod.json in step with them. Open
 * checks the map and its base, creates the session and starts the editor mode offline once the
 * menu fades; Here instead attaches to a mode that is already running. SceneReady builds the map
 * and starts the editor, Rebuild reapplies document changes, and Gone tears everything down and
 * reopens the bench.
 */
using System;
using System.Collections.Generic;
using Modding.Graphs;
using Modding.Maps;
using Modes;
using Modes.Brawl;
using static Modding.Mods;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modding.Bench.MapEdit
{
    /// <summary>
    /// Everything a map session needs between scene loads.
    /// </summary>
    public sealed class MapSession : MonoBehaviour
    {
        public string Folder;      // the folder the maps live in
        public string ModId;
        public string Name;        // which map file
        public Mod Mod;
        public MapDoc Doc;
        public MapBuilt Built;
        public ArenaMap Base;      // the one that wears the walls the tester stands on
        public readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Set by Open and Here; cleared by Gone, by OnDestroy and by ResetStatics, each time only
        /// if it still points at this session.
        /// </summary>
        private static MapSession _current;
        public static MapSession Current => _current;

        /// <summary>The map this one stands on.</summary>
        public string Scene => Base?.Scene ?? "BrawlArena";

        /// <summary>Where it lives.</summary>
        public string File => System.IO.Path.Combine(Folder, MapText.FileOf(Name));

        /// <summary>What the frame counts as.</summary>
        public Rect Bounds
        {
            get
            {
                MapFile map = Doc?.Map;
                // The map's own size and centre are used when its halfW is positive, then the base
                // arena's, then 30 by 20 at the origin; the centre also follows halfW, not halfH.
                // Example: halfW 10, halfH 5 at (0,0) gives x -34, y -29, width 68, height 58, a
                // margin of 24 on every side.
                float hw = map is { halfW: > 0 } ? map.halfW : Base?.HalfW ?? 30;
                float hh = map is { halfH: > 0 } ? map.halfH : Base?.HalfH ?? 20;
                Vector2 c = map is { halfW: > 0 } ? new Vector2(map.x, map.y) : Base?.Centre ?? Vector2.zero;
                return new Rect(c.x - hw - 24, c.y - hh - 24, (hw + 24) * 2, (hh + 24) * 2);
            }
        }

        // ------------------------------------------------------------------
        // The shelf

        /// <summary>The maps on this build, since not every build's bundle has one.</summary>
        public static List<ArenaMap> Bases()
        {
            List<ArenaMap> all = new List<ArenaMap>();
            foreach (ArenaMap m in ArenaMap.Ours)
            {
                // Ring is listed without any check; every other base is listed only if this build
                // can stream its scene.
                if (m == ArenaMap.Ring || Application.CanStreamedLevelBeLoaded(m.Scene)) all.Add(m);
            }
            return all;
        }

        /// <summary>
        /// Matches the id case-insensitively after trimming; returns null when no base matches.
        /// </summary>
        public static ArenaMap Ours(string id) => Array.Find(ArenaMap.Ours,
            m => string.Equals(m.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

        public static string FileOf(string folder, string name) => System.IO.Path.Combine(folder, MapText.FileOf(name));

        public static MapFile Read(string folder, string name, List<string> problems)
        {
            MapJson.Ensure();
            string path = FileOf(folder, name);
            // A missing file goes into problems and gives null; MapText.Read adds any parse
            // problems to the same list.
            if (!System.IO.File.Exists(path)) { problems.Add($"{MapText.FileOf(name)} is not there"); return null; }
            return MapText.Read(System.IO.File.ReadAllText(path), MapText.FileOf(name), problems);
        }

        /// <summary>Names the mod lists, with the title and the base it built on.</summary>
        public static List<(string name, string title, string scene, string file)> Listed(JObject manifest)
        {
            List<(string, string, string, string)> all = new List<(string, string, string, string)>();
            // A null manifest or one without a "maps" array gives an empty list. Entries without a
            // name are skipped, the title defaults to the name, the scene to "ring", and the file
            // may be null.
            if (manifest?["maps"] is not JArray list) return all;
            foreach (JToken t in list)
            {
                if (t is not JObject o) continue;
                string n = o.Value<string>("name");
                if (n != null) all.Add((n, o.Value<string>("title") ?? n, o.Value<string>("scene") ?? "ring",
                    o.Value<string>("file")));
            }
            return all;
        }

        /// <summary>Writes a map and names it in the manifest. Maps only.</summary>
        public static string Write(string folder, MapFile map)
        {
            MapJson.Ensure();
            try
            {
                string path = FileOf(folder, map.name);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? folder);
                // Line endings are written as "\n" only.
                System.IO.File.WriteAllText(path, MapText.Write(map).Replace("\r\n", "\n"));

                string mod = System.IO.Path.Combine(folder, "mod.json");
                // mod.json must already exist; if it is missing, the exception is caught below and
                // its message is returned.
                JObject manifest = JObject.Parse(System.IO.File.ReadAllText(mod));
                if (manifest["maps"] is not JArray list) manifest["maps"] = list = new JArray();
                JObject entry = null;
                // If several entries share the name, the last one is updated; if none does, a new
                // entry is appended.
                foreach (JToken t in list) if (t is JObject o && o.Value<string>("name") == map.name) entry = o;
                if (entry == null) list.Add(entry = new JObject { ["name"] = map.name });
                entry["title"] = string.IsNullOrWhiteSpace(map.title) ? map.name : map.title;
                // A blank note removes the key instead of storing an empty value.
                if (!string.IsNullOrWhiteSpace(map.note)) entry["note"] = map.note; else entry.Remove("note");
                entry["scene"] = map.scene;
                entry["file"] = MapText.FileOf(map.name);

                System.IO.File.WriteAllText(mod, manifest.ToString(Formatting.Indented));
                // Null means success; otherwise the message of the IO, access or JSON error is
                // returned, and any other exception propagates.
                return null;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException)
            {
                return ex.Message;
            }
        }

        public static string Delete(string folder, string name)
        {
            try
            {
                string path = FileOf(folder, name);
                // A map file that is already gone is not an error; the manifest is still updated.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                string mod = System.IO.Path.Combine(folder, "mod.json");
                JObject manifest = JObject.Parse(System.IO.File.ReadAllText(mod));
                if (manifest["maps"] is JArray list)
                {
                    // Walks backwards so RemoveAt does not skip entries, which also removes
                    // duplicate entries; an emptied array drops the "maps" key.
                    for (int i = list.Count - 1; i >= 0; i--)
                        if (list[i] is JObject o && o.Value<string>("name") == name) list.RemoveAt(i);
                    if (list.Count == 0) manifest.Remove("maps");
                }
                System.IO.File.WriteAllText(mod, manifest.ToString(Formatting.Indented));
                return null;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException)
            {
                return ex.Message;
            }
        }

        // ------------------------------------------------------------------
        // Opening one

        public static string Open(string folder, string modId, string modTitle, string name)
        {
            // Open refuses to start a second session while one is current.
            if (_current != null) return "A map is being edited already";
            List<string> problems = new List<string>();
            MapFile map = Read(folder, name, problems);
            if (map == null) return problems.Count > 0 ? problems[0] : "The map could not be read";

            ArenaMap baseMap = Ours(map.scene);
            // The error lists the ids of the bases this build can load.
            if (baseMap == null) return $"\"{map.scene}\" is not one of our maps ({string.Join(", ", Bases().ConvertAll(m => m.Id))})";
            if (baseMap != ArenaMap.Ring && !Application.CanStreamedLevelBeLoaded(baseMap.Scene))
                return $"This build has no {baseMap.Title}";

            GameMode mode = GameModes.Find("mapedit");
            if (mode == null) return "This build has no map editor";

            // DontDestroyOnLoad keeps the session alive while the mode loads its scenes.
            GameObject host = new GameObject("Map editor");
            DontDestroyOnLoad(host);
            MapSession s = host.AddComponent<MapSession>();
            s.Folder = folder;
            s.ModId = modId;
            s.Name = name;
            s.Base = baseMap;
            s.Mod = new Mod { Id = modId, Title = modTitle, Path = folder };
            s.Doc = new MapDoc(map);
            // Set before leaving the bench, so the session is current by the time the mode starts.
            _current = s;

            ModBench.Leave();
            MainMenu.FadeOut(() =>
            {
                // Records when the fade finished; Update waits a one-second grace from this before
                // it checks whether the menu came back.
                s._began = Time.unscaledTime;
                if (!ModeFlow.BeginOffline(mode))
                {
                    Debug.LogWarning($"[Maps] the editor could not start: {ModeFlow.LastError}");
                    // If the mode cannot start, the session tears itself down and the bench
                    // reopens.
                    s.Gone();
                }
            });
            return null;
        }

        /// <summary>Picks up a session that <see cref="ModeFlow"/> has already put us into.</summary>
        public static MapSession Here(string folder, string modId, string modTitle, string name, List<string> problems)
        {
            // Unlike Open, this neither checks for a current session nor validates the base; Base
            // may be null, so Scene falls back to "BrawlArena" and Bounds to its defaults.
            MapFile map = Read(folder, name, problems);
            if (map == null) return null;
            GameObject host = new GameObject("Map editor");
            DontDestroyOnLoad(host);
            MapSession s = host.AddComponent<MapSession>();
            s.Folder = folder;
            s.ModId = modId;
            s.Name = name;
            s.Base = Ours(map.scene);
            s.Mod = new Mod { Id = modId, Title = modTitle, Path = folder };
            s.Doc = new MapDoc(map);
            _current = s;
            s.SceneReady();
            return s;
        }

        // ------------------------------------------------------------------
        // The scene, and the edits made in it

        public MapEditor Editor => _editor;
        private MapEditor _editor;

        /// <summary>The scene is there; build the map into it.</summary>
        public void SceneReady()
        {
            // Removes the objects from any earlier build before building again, and gathers
            // problems afresh.
            MapBuild.Clear(Built);
            Problems.Clear();
            Built = MapBuild.Build(Doc.Map, Mod, ModId, SceneManager.GetActiveScene(), false, false, Problems);
            // The editor component is added once and reused across scene loads, but Begin runs
            // each time.
            if (_editor == null) _editor = gameObject.AddComponent<MapEditor>();
            _editor.Begin(this);
        }

        /// <summary>Sets the objects to what the document holds. The diff comes back.</summary>
        public MapDiff Rebuild()
        {
            // Returns null when nothing is built, as happens after Afresh until SceneReady runs in
            // the reloaded scene.
            if (Built == null || Built.Root == null) return null;
            Problems.Clear();
            return MapBuild.Apply(Built, Doc.Map, Problems);
        }

        public string Save()
        {
            // Forces the document's name to the session's name, so the file and the manifest entry
            // match the map that was opened.
            Doc.Map.name = Name;
            string error = Write(Folder, Doc.Map);
            // The document is marked saved only when the write succeeded.
            if (error == null) Doc.Saved();
            return error;
        }

        /// <summary>Sends the fight back to the first behaviours.</summary>
        public void Afresh()
        {
            MapBuild.Clear(Built);
            Built = null;
            SceneManager.LoadScene(Scene);
        }

        /// <summary>You fell, so the map is off how it stands.</summary>
        public void Fell(PlayerMovement body)
        {
            // Once Leave or Ended has run, a fall does nothing; otherwise the scene reloads 2.5
            // seconds later.
            if (_ending) return;
            _editor?.Fell();
            Invoke(nameof(Afresh), 2.5f);
        }

        public void Leave()
        {
            // Set first, so a fall while leaving does not schedule a reload.
            _ending = true;
            ModeFlow.Leave(null);
        }

        /// <summary>The mode has gone; the bench comes back.</summary>
        public void Ended()
        {
            _ending = true;
            _editor?.End();
        }

        private bool _ending;
        private float _began = -1;

        private void Update()
        {
            // Tears the session down once the grace has passed, the main menu is up and the mode
            // is no longer running.
            if (_began >= 0 && Time.unscaledTime - _began > 1f && MainMenu.IsUp && !ModeFlow.Running) Gone();
        }

        private void Gone()
        {
            if (_current == this) _current = null;
            _editor?.End();
            ModBench.Open();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (_current == this) _current = null;
        }

        /// <summary>
        /// Runs at subsystem registration so the static does not carry a stale session into the
        /// next play session when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _current = null;
    }
}
