using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Core;
using Environment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Saving
{
    /// <summary>One save at a time as a few files in a folder per slot. Sections are added by other scripts, so
    /// this file knows about none of them.</summary>
    public static class Saves
    {
        public const int Version = 1;
        public const string AutoKind = "auto";
        public const string ManualKind = "manual";
        public const string RestKind = "rest";
        public const string AutoSlot = "auto";
        public const string RestSlot = "rest";
        // The item a manual save is written with.
        public const string InkId = "item/Ink";
        public const string InfoFile = "info.json";
        public const string WorldFile = "world.json";
        public const string PictureFile = "picture.png";

        static readonly List<Part> Sections = new List<Part>();
        // Extra checks before the game may save: each returns why not, or null / empty when saving is fine.
        public static readonly List<Func<string>> Rules = new List<Func<string>>();
        // Keyed by whoever is making the play unsavable, so two things asking at once cannot switch each other off.
        static readonly Dictionary<string, string> Blocks = new Dictionary<string, string>();
        static bool _builtIn;
        static JObject _loading;
        static Runner _runner;

        public static event Action<SaveInfo> Saved;
        public static event Action Loaded;

        public static bool Restoring { get; private set; }

        public static bool Hushed { get; internal set; }

        /// <summary>True while a save is being written or a save is being loaded.</summary>
        public static bool Busy { get; private set; }

        /// <summary>How long this save has been played, counted while the game runs unpaused.</summary>
        public static double PlayTime { get; private set; }

        public static string Root => Path.Combine(Application.persistentDataPath, "Saves");

        /// <summary>
        /// Statics are reset here so a play session started without a domain reload begins clean.
        /// The -= before += keeps exactly one Fresh handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Busy = Hushed = Restoring = false;
            PlayTime = 0;
            Saved = null;
            Loaded = null;
            _loading = null;
            _runner = null;
            Blocks.Clear();
            SceneManager.sceneLoaded -= Fresh;
            SceneManager.sceneLoaded += Fresh;
        }

        static void Fresh(Scene scene, LoadSceneMode mode)
        {
            // Only a full scene change drops blocks; additive loads keep them. Fresh is subscribed
            // before any OnLoaded, so on a save load it runs first, and blocks restored in the
            // early phase survive it.
            if (mode == LoadSceneMode.Single) Blocks.Clear();
        }

        /// <summary>Say a game in progress cannot be saved right now, and why. Who raised the flag is part of the
        /// name, so one of them dropping it does not mean another has let go.</summary>
        public static void Forbid(string key, string why) { Blocks[key ?? ""] = string.IsNullOrEmpty(why) ? "Not now." : why; }
        /// <summary>Drop one flag, or all of them.</summary>
        public static void Allow(string key) { if (key == null) Blocks.Clear(); else Blocks.Remove(key); }

        /// <summary>The whole of Blocks, so a save taken while blocked loads blocked again. null while nothing is
        /// blocked, which keeps the file tidy.</summary>
        internal static JToken SaveBlocks()
        {
            // Save leaves a null section out of the file altogether.
            if (Blocks.Count == 0) return null;
            var o = new JObject();
            foreach (var kv in Blocks) o[kv.Key] = kv.Value;
            return o;
        }

        internal static void LoadBlocks(JToken data)
        {
            // Cleared first so blocks from the session before never carry into the loaded one.
            // Anything but an object leaves nothing blocked.
            Blocks.Clear();
            var o = data as JObject;
            if (o != null) foreach (var kv in o) Blocks[kv.Key] = (string)kv.Value;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Appear()
        {
            if (_runner != null) return;
            var go = new GameObject("Saves");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                // Counted in real seconds, so slow motion does not slow the count. It stops while
                // paused, while Busy, and at timeScale 0.
                if (!PauseMenu.IsOpen && !Busy && Time.timeScale > 0f) PlayTime += Time.unscaledDeltaTime;
            }
        }

        sealed class Part
        {
            public string Name;
            public SavePhase Phase;
            public Func<JToken> Save;
            public Action<JToken> Load;
        }

        public static void Section(string name, Func<JToken> save, Action<JToken> load, SavePhase phase = SavePhase.Early)
        {
            // Registering a name again in the same phase replaces the earlier entry and moves it to
            // the end, which is the order sections are saved and loaded in; one name may have an
            // entry in each phase.
            Sections.RemoveAll(s => s.Name == name && s.Phase == phase);
            Sections.Add(new Part { Name = name, Save = save, Load = load, Phase = phase });
        }

        // The built-in sections are registered on first use.
        static void Ensure()
        {
            if (_builtIn) return;
            _builtIn = true;
            BuiltIn.Register();
        }

        public static string WhyNot(bool force = false)
        {
            if (Busy) return "The game is already being saved or loaded.";
            var player = Player.PlayerMovement.Find();
            if (player == null || !player.IsAlive) return "Not now.";
            // Forcing skips the blocks and every situational check below, but still needs a living
            // player and a mode that keeps local saves.
            if (force)
            {
                if (!Modes.GameModes.Allows(Modes.Feature.LocalSaves)) return "Not in this mode.";
                return null;
            }

            // Any raised block outranks the checks below.
            foreach (string why in Blocks.Values) return why;
            if (player.Wounds != null)
                foreach (var w in player.Wounds.All) if (w.NeedsDressing) return "Not with wounds still open - bind them up first.";
            if (Dialogue.DialogueManager.InConversation) return "Not in the middle of a conversation.";
            if (player.Riding != null && player.Riding.Busy) return "Get down off the horse first.";
            if (Environment.Levels.StepsOf(player) != null) return "Not on the stairs or a ladder.";
            foreach (var character in Player.Character.All)
            {
                var brain = character as Player.NpcBrain;
                // Only these four states, aimed at the player, count as being hunted.
                bool chasing = brain != null && brain.IsAlive && brain.Target == player
                    && (brain.Current == Player.NpcBrain.State.Chase || brain.Current == Player.NpcBrain.State.Attack
                        || brain.Current == Player.NpcBrain.State.BackOff || brain.Current == Player.NpcBrain.State.Circle);
                if (chasing) return "Not while somebody is after you.";
            }
            // Rules run in the order they were added, and the first non-empty answer wins.
            foreach (var rule in Rules) { var why = rule(); if (!string.IsNullOrEmpty(why)) return why; }
            return null;
        }

        /// <summary>Every well-formed slot, newest first. Skips any folder that is missing either file.</summary>
        public static List<SaveInfo> List()
        {
            var list = new List<SaveInfo>();
            if (!Directory.Exists(Root)) return list;
            // Tidy runs first so a save rescued from a half-finished swap shows up in this same
            // listing.
            Tidy();
            foreach (var folder in Directory.GetDirectories(Root))
            {
                if (Swapping(folder)) continue;   // a swap folder is never a save
                var info = Info(folder);
                if (info != null) list.Add(info);
            }
            list.Sort((a, b) => b.SavedAt.CompareTo(a.SavedAt));
            return list;
        }

        /// <summary>
        /// Both suffixes are four characters long, and Tidy strips exactly four.
        /// </summary>
        static bool Swapping(string folder) { return folder.EndsWith(".new") || folder.EndsWith(".old"); }

        /// <summary>Finish or throw away any folder swap a crash left half done, so a save the player lost is still
        /// in the list and one whose replacement never finished is not.</summary>
        static void Tidy()
        {
            foreach (var swap in Directory.GetDirectories(Root))
            {
                if (!Swapping(swap)) continue;
                // For example "Saves/save-1.old" becomes "Saves/save-1".
                string slot = swap.Substring(0, swap.Length - 4);
                try
                {
                    // With the slot gone, a whole swap folder takes its place. A `.new' folder is
                    // always used; an `.old' one only when no whole `.new' exists. Whichever of
                    // the pair is handled first, the other is deleted on its turn once the slot
                    // exists.
                    if (!Directory.Exists(slot) && Whole(swap))
                    {
                        // An `.old' folder gives way to a whole `.new' one.
                        if (!swap.EndsWith(".new") && Whole(slot + ".new")) continue;

                        Directory.Move(swap, slot);
                        continue;
                    }
                    // A swap folder that is not whole while its slot is missing is left alone.
                    if (Directory.Exists(slot) && Directory.Exists(swap)) Directory.Delete(swap, true);
                }
                catch (Exception e) { Debug.LogWarning("[Saves] could not tidy " + swap + ": " + e.Message); }
            }
        }

        static bool Whole(string folder) { return File.Exists(Path.Combine(folder, InfoFile)) && File.Exists(Path.Combine(folder, WorldFile)); }

        public static SaveInfo Latest
        {
            // Runs the full List, with Tidy, on every read.
            get { var all = List(); return all.Count > 0 ? all[0] : null; }
        }

        /// <summary>null when the folder is not a finished save (no world file, or an unreadable info file).</summary>
        static SaveInfo Info(string folder)
        {
            string infoPath = Path.Combine(folder, InfoFile);
            if (!File.Exists(infoPath) || !File.Exists(Path.Combine(folder, WorldFile))) return null;
            try { return SaveInfo.FromJson(JObject.Parse(File.ReadAllText(infoPath, Encoding.UTF8)), folder); }
            catch (Exception e) { Debug.LogWarning("[Saves] could not read " + infoPath + ": " + e.Message); return null; }
        }

        public static void Delete(SaveInfo save)
        {
            if (save == null || !Directory.Exists(save.Folder)) return;
            try { Directory.Delete(save.Folder, true); }
            catch (Exception e) { Debug.LogWarning("[Saves] could not delete " + save.Folder + ": " + e.Message); }
        }

        /// <summary>Writes to disk and returns null on any problem, which a caller can turn into a sound rather than
        /// a crash.</summary>
        public static SaveInfo Save(string slot, string kind, out string error, bool force = false)
        {
            Ensure();
            error = WhyNot(force);
            if (error != null) return null;

            // Set before sections are collected, so a nested save is refused and play time stops
            // counting while the files are written.
            Busy = true;
            try
            {
                // Auto and rest saves always overwrite their fixed slots. A manual save with no
                // name is named from the time to the second, so two unnamed saves within one
                // second share a folder.
                if (kind == AutoKind) slot = AutoSlot;
                else if (kind == RestKind) slot = RestSlot;
                else if (string.IsNullOrEmpty(slot)) slot = "save-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

                var scene = SceneManager.GetActiveScene();
                var sections = new JObject();
                foreach (var s in Sections)
                {
                    // A section that throws is logged and left out; the rest of the save still
                    // goes ahead.
                    try { var d = s.Save(); if (d != null) sections[s.Name] = d; }
                    catch (Exception e) { Debug.LogException(e); }
                }

                var world = new JObject
                {
                    ["version"] = Version,
                    ["scene"] = scene.name,
                    ["scenePath"] = scene.path,
                    ["sections"] = sections,
                    ["world"] = SaveWorld.Capture(),
                };

                var info = Describe(slot, kind, scene);
                var picture = SavePicture.Take();
                Write(info, world, picture);
                Saved?.Invoke(info);
                return info;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                error = "The game could not be saved.";
                return null;
            }
            finally { Busy = false; }
        }

        static SaveInfo Describe(string slot, string kind, Scene scene)
        {
            var info = new SaveInfo
            {
                Slot = slot,
                Kind = kind,
                Scene = scene.name,
                ScenePath = scene.path,
                Version = Version,
                PlayTime = PlayTime,
                SavedAt = DateTime.Now,
                Folder = Path.Combine(Root, slot),
            };
            var clock = World.WorldClock.Instance;
            if (clock != null) { info.Day = clock.Day; info.Clock = clock.Clock; }

            var player = Player.PlayerMovement.Find();
            var zone = player != null ? World.MapZone.At(player.transform.position) : null;
            info.Place = zone != null ? zone.Name : null;

            var tracked = UI.Pixel.Hud.Tracked;
            // With nothing tracked, the first active quest stands in.
            if (tracked == null) { foreach (var q in Story.QuestLog.Active) { tracked = q; break; } }
            if (tracked != null)
            {
                info.Quest = tracked.DisplayName;
                var stage = tracked.GetStage(Story.QuestLog.StageOf(tracked));
                info.Stage = stage != null ? stage.title : null;
            }

            // With no clock the hour is taken as 12, so the entry reads "about noon".
            info.Entry = EntryOf(info, clock != null ? clock.Hours : 12f);
            return info;
        }

        static string EntryOf(SaveInfo info, float hour)
        {
            // For example 4.9 gives "deep in the night", 5 gives "at first light", 13.5 gives
            // "about noon" and 20 or later gives "by candlelight".
            string when = Loc.T(hour < 5 ? "deep in the night" : hour < 8 ? "at first light" : hour < 11 ? "in the morning"
                : hour < 14 ? "about noon" : hour < 17 ? "in the afternoon" : hour < 20 ? "toward evening" : "by candlelight");
            string where = string.IsNullOrEmpty(info.Place) ? Loc.T("out in the country") : Loc.F("at {0}", info.Place);
            string about = info.Kind == RestKind ? Loc.F("Slept {0}, and woke {1}.", where,
                hour >= 20f ? Loc.T("at night") : when)
                : info.Kind == AutoKind ? Loc.F("Remembered {0}, {1}.", when, where)
                : Loc.F("Written {0}, {1}.", when, where);
            if (string.IsNullOrEmpty(info.Quest)) return about;
            return about + " " + (string.IsNullOrEmpty(info.Stage)
                ? Loc.F("Still about {0}.", info.Quest) : info.Quest + ": " + info.Stage + ".");
        }

        /// <summary>How many pieces of the one thing a manual save is written with are in the bags.</summary>
        public static int Ink
        {
            get { var item = Content.Item(InkId); var inv = Player.CharacterInventory.Instance; return item != null && inv != null ? (int)inv.AmountOf(item) : 0; }
        }

        /// <summary>Why a manual save cannot be written right now: the reasons <see cref="WhyNot"/> gives, or an
        /// empty pocket when the ink item exists.</summary>
        public static string WhyNotWrite()
        {
            string why = WhyNot();
            if (why != null) return why;
            // When the ink item is not defined in the content, manual saves cost nothing.
            if (Content.Item(InkId) != null && Ink <= 0) return "No ink left to write with.";
            return null;
        }

        // One ink is taken for the save and given back if the save does not take.
        public static SaveInfo Write(string over, out string error)
        {
            error = WhyNotWrite();
            if (error != null) return null;
            var item = Content.Item(InkId);
            var inv = Player.CharacterInventory.Instance;
            // Only ink that was actually removed is refunded below.
            bool took = item != null && inv != null && inv.RemoveItem(item).Item1;
            var saved = Save(over, ManualKind, out error);
            if (saved == null && took) inv.AddItem(item, 1);
            return saved;
        }

        static void Write(SaveInfo info, JObject world, byte[] picture)
        {
            Directory.CreateDirectory(Root);
            AtomicFile.SwapFolder(info.Folder, fresh =>
            {
                // The world file goes first; Whole and Info need both files, so a folder without
                // info.json is never listed.
                File.WriteAllText(Path.Combine(fresh, WorldFile), world.ToString(Formatting.None), Encoding.UTF8);
                File.WriteAllText(Path.Combine(fresh, InfoFile), info.ToJson().ToString(Formatting.Indented), Encoding.UTF8);
                if (picture != null) File.WriteAllBytes(Path.Combine(fresh, PictureFile), picture);
            });
        }

        /// <summary>Returns false when there is nowhere to load from.</summary>
        public static bool Load(SaveInfo save, string above = null)
        {
            Ensure();
            // _runner only exists once the first scene has loaded.
            if (save == null || Busy || _runner == null) return false;
            if (!Modes.GameModes.Allows(Modes.Feature.LocalSaves))
            {
                Debug.LogWarning("[Saves] " + Modes.GameModes.Current + " keeps no local saves - " + save.Slot + " not loaded");
                return false;
            }

            JObject file;
            try { file = JObject.Parse(File.ReadAllText(Path.Combine(save.Folder, WorldFile), Encoding.UTF8)); }
            catch (Exception e) { Debug.LogWarning("[Saves] could not read " + save.Folder + ": " + e.Message); return false; }
            // A missing version compares false here and loads. Only a save from a newer game is
            // refused.
            if ((int?)file["version"] > Version) { Debug.LogWarning("[Saves] " + save.Slot + " was made by a newer version of the game."); return false; }

            _runner.StartCoroutine(LoadRoutine(save, file, above));
            return true;
        }

        static IEnumerator LoadRoutine(SaveInfo save, JObject file, string above)
        {
            Busy = true;
            LoadingScreen.Show(Card(save, above));

            while (!LoadingScreen.IsDown) yield return null;
            PauseMenu.Shut();
            Journal.Shut();
            TimeScale.Reset("Saves");
            AudioListener.pause = false;

            _loading = file;
            // Subscribed before the load starts so the early phase runs from sceneLoaded: after
            // the new scene's Awake and OnEnable, before any Start.
            SceneManager.sceneLoaded += OnLoaded;
            double began = BuildTimes.Now;
            BuildTimes.Phase = "save scene loading";
            var loader = Begin((string)file["scene"], (string)file["scenePath"]);
            // The scene is not in the build: undo the hook and Busy so the game stays playable
            // where it was.
            if (loader == null) { SceneManager.sceneLoaded -= OnLoaded; _loading = null; Busy = false; LoadingScreen.Hide(); yield break; }
            // The scene load fills the first 60% of the bar; the restore phases take it to 75%.
            while (!loader.isDone) { LoadingScreen.Progress = loader.progress * 0.6f; yield return null; }
            BuildTimes.Took("save scene loaded", BuildTimes.Now - began);

            BuildTimes.Phase = "save scene starting";
            // One frame lets the new scene's Start methods run before the late phase.
            yield return null;
            BuildTimes.Phase = "save restoring";
            using (BuildTimes.Step("save late phase")) Phase(file, SavePhase.Late);
            LoadingScreen.Progress = 0.7f;
            yield return null;
            using (BuildTimes.Step("save final phase")) Phase(file, SavePhase.Final);
            LoadingScreen.Progress = 0.75f;

            Restoring = false;
            _loading = null;
            // Play time comes from info.json, not from the world file.
            PlayTime = save.PlayTime;
            if (Camera.CameraMovement.Active != null) Camera.CameraMovement.Active.Snap();
            try { Loaded?.Invoke(); } catch (Exception e) { Debug.LogException(e); }

            yield return LoadingScreen.Settle(0.75f);
            LoadingScreen.Hide();
            // Busy stays set until the screen is gone, so nothing saves or loads behind it.
            Busy = false;

            // The world answers a little behind the first frames; settle what is still pending a few times more.
            foreach (float delay in new[] { 1f, 3f, 8f, 20f })
            {
                yield return new WaitForSecondsRealtime(delay);
                SaveWorld.ResolvePending();
            }
        }

        static AsyncOperation Begin(string sceneName, string scenePath)
        {
            if (Application.CanStreamedLevelBeLoaded(sceneName)) return SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
            Debug.LogWarning("[Saves] the scene '" + sceneName + "' is not in the build.");
            return null;
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            // Unhooked first, so a later scene change cannot run the early phase again.
            SceneManager.sceneLoaded -= OnLoaded;
            if (_loading == null) return;
            Restoring = true;
            using (BuildTimes.Step("save early phase")) Phase(_loading, SavePhase.Early);
            BuildQueue.NearNow();
        }

        public static LoadingCard Card(SaveInfo save, string above = null)
        {
            var card = new LoadingCard
            {
                Above = above,
                Title = string.IsNullOrEmpty(save.Place) ? "Out in the country" : save.Place,
                Sub = save.Clock != null ? string.Format("Day {0}, {1}", save.Day + 1, save.Clock) : null,
            };
            if (!string.IsNullOrEmpty(save.Quest)) card.Sub = (card.Sub != null ? card.Sub + "  -  " : "") + save.Quest;
            card.Px = SavePicture.Read(save, out card.PxW, out card.PxH);
            return card;
        }

        static void Phase(JObject file, SavePhase phase)
        {
            var sections = file["sections"] as JObject;
            foreach (var s in Sections)
            {
                // Sections missing from the file are skipped and keep whatever state they already
                // have.
                if (s.Phase != phase || sections == null || sections[s.Name] == null) continue;
                try { s.Load(sections[s.Name]); }
                catch (Exception e) { Debug.LogException(e); }
            }
            var scene = file["world"] as JObject;
            // Within each phase the world is restored after every section.
            if (scene != null) SaveWorld.Restore(scene, phase);
        }

        /// <summary>Run <paramref name="attempt"/> now, and again every frame for up to
        /// <paramref name="seconds"/> until it reports that there is nothing left to do.</summary>
        public static void Retry(System.Func<bool> attempt, float seconds)
        {
            // The first attempt is made at once. Without a runner there are no retries.
            if (attempt() || _runner == null) return;
            _runner.StartCoroutine(RetryRoutine(attempt, seconds));
        }

        static IEnumerator RetryRoutine(System.Func<bool> attempt, float seconds)
        {
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until)
            {
                // At most one attempt per frame. When the time runs out it stops without any
                // report.
                yield return null;
                if (attempt()) yield break;
            }
        }

        // Rounding to four places keeps the numbers legible if a file is ever opened by hand.
        public static double Round(float value) { return Math.Round(value, 4); }
        public static JArray Vec(Vector2 v) { return new JArray { Round(v.x), Round(v.y) }; }
        /// <summary>
        /// Anything but an array of at least two numbers reads as the zero vector.
        /// </summary>
        public static Vector2 Vec(JToken t) { var a = t as JArray; return a == null || a.Count < 2 ? Vector2.zero : new Vector2((float)a[0], (float)a[1]); }
    }
}
