using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>The mod open on the bench, and its work in progress.
    ///
    /// The manifest is a file on disk like any other, so it is not written
    /// when a field changes — `Save` writes it, and until then the screen
    /// holds what was typed. Pictures live in memory while they are drawn
    /// and reach disk on save, as one png each.</summary>
    public sealed class BenchProject : IDisposable
    {
        /// <summary>Weapons and armours are two lists in one mod.json.</summary>
        public const string Weapons = "weapons";
        public const string Armour = "armour";

        public readonly string Folder;
        public JObject Manifest;

        /// <summary>Every picture the mod carries, keyed by its path
        /// relative to the folder. The bitmaps the editor draws into —
        /// one per file.</summary>
        public readonly Dictionary<string, Texture2D> Pictures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        private bool _unsavedManifest;
        private readonly HashSet<string> _unsavedPictures =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>When each file in the folder was last seen written —
        /// what `ChangedOnDisk` watches.</summary>
        private readonly Dictionary<string, DateTime> _seen =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private float _lookedAt;

        /// <summary>Pictures being painted, keyed the same way as
        /// `Pictures`. Their documents live in the work folder.</summary>
        private readonly Dictionary<string, PixelDoc> _docs =
            new Dictionary<string, PixelDoc>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Named after the folder's last part; the trim keeps a trailing slash from giving an empty
        /// name.
        /// </summary>
        public string Work => System.IO.Path.Combine(Application.persistentDataPath, "BenchWork",
                                                      System.IO.Path.GetFileName(
                                                          Folder.TrimEnd('/', '\\')));

        private BenchProject(string folder, JObject manifest)
        {
            Folder = folder;
            Manifest = manifest;

            // Older manifests spelled the armour list "armor"; its entries
            // move to the list read now.
            if (Manifest["armor"] is JArray legacyArmour)
            {
                // The old entries go after any already under the new key. The move is made in
                // memory and reaches disk with the next Save.
                JArray armours = List(false);
                foreach (JToken a in legacyArmour) armours.Add(a);
                Manifest.Remove("armor");
            }

            // The snapshot starts here so that files already in the folder are not reported as
            // changed on the first scan.
            Seen();
        }

        /// <summary>
        /// Passed through IdOf, so even a folder name comes back lower-cased and limited to a-z,
        /// 0-9, '_' and '-'. It can be empty.
        /// </summary>
        public string Id    => IdOf(Manifest.Value<string>("id") ?? Path.GetFileName(Folder));
        public string Title => Manifest.Value<string>("title") ?? Id;

        /// <summary>True while something has been changed and not written.</summary>
        public bool Unsaved => _unsavedManifest || _unsavedPictures.Count > 0
                               || DocsUnsaved;

        public JArray List(bool weapons)
        {
            string key = weapons ? Weapons : Armour;
            JArray array = Manifest[key] as JArray;
            // This also replaces a key that holds something other than an array, so asking for a
            // list can change the manifest.
            if (array == null) Manifest[key] = array = new JArray();
            return array;
        }

        /// <summary>Every mod folder that has a manifest; the manifest is
        /// null where it can't be read.</summary>
        public static List<(string folder, JObject manifest)> Found()
        {
            List<(string, JObject)> found = new List<(string, JObject)>();
            foreach (string root in Mods.Roots())
            {
                if (!Directory.Exists(root)) continue;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string file = Path.Combine(dir, "mod.json");
                    if (!File.Exists(file)) continue;
                    JObject m = null;
                    // A manifest that fails to parse still lists the folder, with m left null.
                    try { m = JObject.Parse(File.ReadAllText(file)); }
                    catch (Exception) { }
                    found.Add((dir, m));
                }
            }
            return found;
        }

        /// <summary>Templates come from Docs/Modding/Templates in the editor
        /// and from ModKit/Templates beside a build.</summary>
        public static string TemplateRoot =>
            Application.isEditor
                ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Docs", "Modding", "Templates"))
                : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "ModKit", "Templates"));

        /// <summary>Starter mods, one per kind of work.</summary>
        public static List<(string folder, JObject manifest)> Templates()
        {
            var found = new List<(string folder, JObject manifest)>();
            string root = TemplateRoot;
            if (!Directory.Exists(root)) return found;
            foreach (string dir in Directory.GetDirectories(root))
            {
                string file = Path.Combine(dir, "mod.json");
                if (!File.Exists(file)) continue;
                // A template whose manifest can't be read is left out, unlike Found, which lists
                // it with a null manifest.
                try { found.Add((dir, JObject.Parse(File.ReadAllText(file)))); }
                catch (Exception) { }
            }
            // The shipped order, not the alphabet
            string[] order = { "new-weapon", "change-ours", "new-armour", "swung-sounds" };
            // Folders not in the list rank as 99, after the four shipped ones; their order among
            // themselves is not fixed.
            found.Sort((a, b) => { int A = Array.IndexOf(order, Path.GetFileName(a.folder));
                int B = Array.IndexOf(order, Path.GetFileName(b.folder)); return (A < 0 ? 99 : A).CompareTo(B < 0 ? 99 : B); });
            return found;
        }

        /// <summary>A new mod seeded from a template — every file it has
        /// and its manifest — under the given name. The template keeps its
        /// own file names: the manifest refers to them. So two mods made
        /// from the same template share file names — and share no memory: a
        /// picture and a drawing are keyed by path relative to the folder
        /// and are per project.</summary>
        public static BenchProject FromTemplate(string template, string title, string author,
                                                out string problem)
        {
            BenchProject project = Create(title, author, out problem);
            if (project == null) return null;

            JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(template, "mod.json")));

            foreach (string file in Directory.GetFiles(template, "*", SearchOption.AllDirectories))
            {
                // Paths from GetFiles begin with the template path as given, so cutting its length
                // leaves the path inside it, such as "sounds/swing.wav".
                string relative = file.Substring(template.Length).TrimStart('/', '\\');
                // Only the top-level manifest is skipped, because the template's manifest is
                // rewritten below with this mod's fields.
                if (relative.Equals("mod.json", StringComparison.OrdinalIgnoreCase)) continue;
                string target = Path.Combine(project.Folder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }

            manifest["id"]      = project.Manifest["id"];
            manifest["title"]   = project.Manifest["title"];
            manifest["version"] = "1.0";
            manifest["author"]  = project.Manifest["author"];
            manifest["format"]  = Mods.FormatOf(manifest);

            // The template knows nothing of this mod's Workshop item, and
            // a copied id would sit on someone else's item until a publish
            // was refused
            manifest.Remove("template");
            manifest.Remove("workshop");

            File.WriteAllText(Path.Combine(project.Folder, "mod.json"),
                              manifest.ToString(Newtonsoft.Json.Formatting.Indented));
            project.Dispose();           // close the created project before reopening
            // Reopened from disk so the constructor's armour move and the write-time snapshot run
            // on the files as they now stand.
            return Open(project.Folder, out problem);
        }

        public static BenchProject Open(string folder, out string problem)
        {
            problem = null;
            try
            {
                JObject m = JObject.Parse(File.ReadAllText(Path.Combine(folder, "mod.json")));
                return new BenchProject(folder, m);
            }
            catch (Exception e) { problem = "mod.json can't be read: " + e.Message; return null; }
        }

        public static BenchProject Create(string title, string author, out string problem)
        {
            problem = null;
            string id = IdOf(title);
            if (id.Length == 0) { problem = "The name needs a letter or a digit."; return null; }

            string root = System.IO.Path.Combine(Application.persistentDataPath, "Mods");
            string folder = System.IO.Path.Combine(root, id);
            // The first clash gets "-2": "sword", then "sword-2", "sword-3".
            int n = 2;
            while (Directory.Exists(folder)) folder = System.IO.Path.Combine(root, id + "-" + n++);
            Directory.CreateDirectory(folder);

            JObject m = new JObject
            {
                ["id"]             = Path.GetFileName(folder),
                ["title"]           = title.Trim(),
                ["version"]         = "1.0",
                ["author"]          = author?.Trim() ?? "",
                ["format"]          = 2,

                // Both lists exist from the start — a mod with none yet is
                // still a mod, the person opening it should be able to tell
                // which kind of thing they are about to add
                [Weapons]      = new JArray(),
                [Armour]       = new JArray(),
            };
            File.WriteAllText(Path.Combine(folder, "mod.json"),
                              m.ToString(Newtonsoft.Json.Formatting.Indented));
            return new BenchProject(folder, m);
        }

        /// <summary>Lower-cased letters, digits, '_' and '-' only — the name
        /// becomes a folder.</summary>
        public static string IdOf(string text)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Lowered first so capitals are kept as small letters; anything outside ASCII is
            // dropped. "My Sword!" gives "mysword".
            foreach (char c in (text ?? "").ToLowerInvariant())
                if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '-') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>The picture this mod has at that path, opened and kept
        /// until the screens close. Null when there is no such file — the
        /// manifest may name one that has not been drawn yet.</summary>
        public Texture2D Picture(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // Backslashes become '/' so both spellings of a path share one key; the dictionary
            // ignores case too.
            file = file.Replace('\\', '/');
            // A null left under the key is treated as absent and loaded again.
            if (Pictures.TryGetValue(file, out Texture2D t) && t != null) return t;

            string path = Path.Combine(Folder, file);
            if (!File.Exists(path)) return null;
            try { t = ModPictures.Load(path); }
            catch (ModProblem) { return null; }
            Pictures[file] = t;
            return t;
        }

        /// <summary>A drawing to replace what is there — the old one is
        /// destroyed now rather than left for close.</summary>
        public void Replace(string file, Texture2D picture)
        {
            file = file.Replace('\\', '/');
            // Handing in the texture already stored must not destroy it.
            if (Pictures.TryGetValue(file, out Texture2D old) && old != null && old != picture)
                UnityEngine.Object.Destroy(old);
            Pictures[file] = picture;
            _unsavedPictures.Add(file);
        }

        /// <summary>The panel drew into it, and it is not on disk until
        /// `Save`.</summary>
        public void Drawn(string file) { if (!string.IsNullOrEmpty(file))
            _unsavedPictures.Add(file.Replace('\\', '/')); }

        /// <summary>Something in the manifest changed and is not on disk yet
        /// — the other half of `Unsaved`, set by the screens where they
        /// change a field.</summary>
        public void Changed() { _unsavedManifest = true; }

        /// <summary>How many manifests back the history keeps.</summary>
        private const int MostUndo = 100;

        /// <summary>The manifest as it stood before each change marked
        /// with `Undo`, the latest last.</summary>
        private readonly List<JObject> _undo = new List<JObject>();

        /// <summary>Before a change to the manifest: keeps a copy of it as
        /// it stands, the step an undo goes back to. The manifest itself is
        /// left as it is, so the entries the screens hold stay its own.</summary>
        public void Undo()
        {
            // Past the most kept, the oldest copy goes.
            _undo.Add((JObject)Manifest.DeepClone());
            if (_undo.Count > MostUndo) _undo.RemoveAt(0);
        }

        /// <summary>The drawing document for a picture, kept in the work
        /// folder apart from the mod; opened once and kept.</summary>
        public PixelDoc Doc(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            file = file.Replace('\\', '/');
            if (!_docs.TryGetValue(file, out PixelDoc doc))
                _docs[file] = doc = PixelDoc.Load(Work, file);
            return doc;
        }

        private bool DocsUnsaved
        {
            get
            {
                foreach (PixelDoc d in _docs.Values) if (d.Unsaved) return true;
                return false;
            }
        }

        /// <summary>Whether this picture has drawing in it the disk does
        /// not.</summary>
        public bool IsUnsaved(string file) => file != null
            && _unsavedPictures.Contains(file.Replace('\\', '/'));

        public void Save()
        {
            // whatever was added or removed, the manifest now uses what it
            // needs — an old one gets the version that matches its content
            Manifest["format"] = Mods.FormatOf(Manifest);

            // Only pictures that changed are written.
            foreach (string file in _unsavedPictures)
            {
                // A file marked unsaved but with no texture is skipped, and is still cleared
                // below.
                if (!Pictures.TryGetValue(file, out Texture2D t) || t == null) continue;
                string path = Path.Combine(Folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Folder);
                File.WriteAllBytes(path, t.EncodeToPNG());
            }
            foreach (var kv in _docs)
            {
                // A document with no width has nothing drawn and is not written.
                if (kv.Value.W <= 0) continue;
                // A document is also written when its picture changed, so the two stay in step on
                // disk.
                if (kv.Value.Unsaved || _unsavedPictures.Contains(kv.Key))
                {
                    kv.Value.Save(Work, kv.Key);
                }
            }
            File.WriteAllText(Path.Combine(Folder, "mod.json"),
                              Manifest.ToString(Newtonsoft.Json.Formatting.Indented));
            _unsavedPictures.Clear();
            _unsavedManifest = false;
            // Taken after every write above, so ChangedOnDisk does not report the bench's own
            // saves as outside changes.
            Seen();
        }

        // ---------------------------------------------------------------
        // Change on disk made from outside the open screen — another
        // program.

        private void Seen()
        {
            _seen.Clear();
            foreach (string f in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
                _seen[Relative(f)] = File.GetLastWriteTimeUtc(f);
        }

        /// <summary>
        /// Keys come out with '/' and no leading slash, matching how Pictures and the unsaved set
        /// are keyed.
        /// </summary>
        private string Relative(string file) =>
            file.Substring(Folder.Length).Replace('\\', '/').TrimStart('/');

        /// <summary>Files in the folder that are new or were written since
        /// the last look. Checked every good while — scanning is what
        /// would do a disk action per frame if it ran on `Update`.</summary>
        public List<string> ChangedOnDisk(float every = 0.75f)
        {
            List<string> changed = new List<string>();
            // Timed on unscaled time so the scan still runs while the game is paused. With the
            // default 0.75, calls in between return an empty list without touching the disk.
            if (Time.unscaledTime - _lookedAt < every || !Directory.Exists(Folder)) return changed;
            _lookedAt = Time.unscaledTime;

            foreach (string f in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                string rel = Relative(f);
                DateTime written = File.GetLastWriteTimeUtc(f);
                // Only new or rewritten files are reported. A deleted file drops out silently and
                // keeps its old entry. Recording the time here means each write is reported once.
                if (!_seen.TryGetValue(rel, out DateTime before) || before != written)
                {
                    _seen[rel] = written;
                    changed.Add(rel);
                }
            }
            return changed;
        }

        /// <summary>Reads the file in again. For the manifest a screen needs
        /// to rebuild. For a picture that is loaded here, the texture is
        /// kept and its pixels replaced when the size matches — a drawing
        /// holds textures open and draws into them, so making a new one
        /// would leave the screen showing nothing.</summary>
        public bool Reread(string file)
        {
            string path = Path.Combine(Folder, file);
            try
            {
                if (file.Equals("mod.json", StringComparison.OrdinalIgnoreCase))
                {
                    // Replaces the whole manifest, dropping any edits not yet saved.
                    Manifest = JObject.Parse(File.ReadAllText(path));
                    _unsavedManifest = false;
                    return true;
                }
                // Only a png already loaded here is read again; anything else returns false for
                // the caller to handle.
                if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || !Pictures.ContainsKey(file)) return false;

                Texture2D fresh = ModPictures.Load(path);
                if (Pictures.TryGetValue(file, out Texture2D existing) && existing != null)
                {
                    if (existing.width == fresh.width && existing.height == fresh.height)
                    {
                        existing.SetPixels32(fresh.GetPixels32());
                        existing.Apply(false);
                        UnityEngine.Object.Destroy(fresh);
                        _unsavedPictures.Remove(file);
                        return true;
                    }
                    // A different size can't take the pixels, so the old texture goes and the new
                    // one takes its key.
                    UnityEngine.Object.Destroy(existing);
                }
                Pictures[file] = fresh;
                _unsavedPictures.Remove(file);
                return true;
            }
            catch (Exception)
            {
                // Forgetting the file makes the next scan report it again, so a file caught
                // half-written gets another try.
                _seen.Remove(file);
                return false;
            }
        }

        /// <summary>A name that no weapon or armour in this mod uses yet,
        /// made of letters, digits and '_'.</summary>
        public string UniqueName(string wanted)
        {
            // Names compare by case, so "Sword" and "sword" count as different.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (bool weapons in new[] { true, false })
                foreach (JToken t in List(weapons))
                    if (t is JObject o && o.Value<string>("name") is string n) taken.Add(n);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in wanted ?? "")
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_') sb.Append(c);
            string stem = sb.Length > 0 ? sb.ToString() : "Thing";
            if (char.IsDigit(stem[0])) stem = "N" + stem;   // a name starts with a letter

            string name = stem;
            for (int n = 2; taken.Contains(name); n++) name = stem + n;
            return name;
        }

        /// <summary>A new entry started from one of the game's own prefabs,
        /// with copies of its pictures under this mod's names. With
        /// `change = true` the entry changes the base under the base's own
        /// name instead of adding a new one.</summary>
        public JObject AddFromBase(GameObject prefab, string baseName, bool weapon, bool change = false)
        {
            Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();

            // Whether a picture named on this stem is already taken, in
            // memory or on disk.
            bool Taken(string s)
            {
                foreach (string base_ in pictures.Keys)
                {
                    string candidate = s + base_.Substring(baseName.Length);
                    if (Pictures.ContainsKey(candidate)
                        || File.Exists(Path.Combine(Folder, candidate))) return true;
                }
                return false;
            }

            JObject entry = ModKit.Start(prefab, baseName, pictures, out _);
            if (entry == null) return null;

            // A change keeps the base's name, so the pictures below are named after the base.
            string name = change ? baseName : UniqueName("My" + baseName);
            entry["name"] = name;
            // These keys from the start are dropped from every new entry.
            foreach (string taken in new[] { "weapon", "hit", "pickup", "piece" }) entry.Remove(taken);

            // A change has no name, base or title of its own; the
            // "changes" word names what it changes and comes first.
            if (change)
            {
                entry.Remove("name"); entry.Remove("base"); entry.Remove("title");
                JObject changed = new JObject { ["changes"] = baseName };
                // JObject keeps insertion order, so copying onto a fresh object puts "changes"
                // first in the file.
                foreach (JProperty p in entry.Properties()) changed[p.Name] = p.Value;
                entry = changed;
            }

            // Every picture becomes this mod's own, under a stem no file
            // uses yet, each with the base's suffix.
            string stem = name;
            // Tries name, then name2, name3, until no suffix collides. With base "Sword", name
            // "MySword" and key "Sword_icon.png", the file becomes "MySword_icon.png".
            for (int n = 2; Taken(stem); n++) stem = name + n;

            foreach (var kv in pictures)
            {
                string file = stem + kv.Key.Substring(baseName.Length);
                kv.Value.name = Path.GetFileNameWithoutExtension(file);
                // crisp, not bilinear
                kv.Value.filterMode = FilterMode.Point;
                // Replace marks each one unsaved, so Save writes them.
                Replace(file, kv.Value);

                // the entry's own picture, and the variants'
                if (entry.Value<string>("picture") == kv.Key) entry["picture"] = file;
                if (entry["pictures"] is JObject variants)
                    foreach (JProperty p in variants.Properties())
                        if ((string)p.Value == kv.Key) p.Value = file;
            }

            List(weapon).Add(entry);
            Changed();
            return entry;
        }

        public void Remove(JObject entry)
        {
            // Detaches the entry from the list that holds it; a null still marks the manifest
            // changed.
            entry?.Remove();
            Changed();
        }

        /// <summary>A copy of an entry, placed right after it, with its own
        /// copies of its pictures.</summary>
        public JObject Duplicate(JObject entry, bool weapon)
        {
            JObject copy = (JObject)entry.DeepClone();

            // A copy of a change is a new entry based on what it changed.
            string baseName = copy.Value<string>("changes");
            string was = copy.Value<string>("name") ?? baseName ?? "Thing";
            string name = UniqueName(was + "Copy");

            // A picture shared with the entry it came from would draw one
            // picture into two names, so each gets their own copy of the
            // bitmap — renamed after itself, so two copies cannot collide
            // with each other while they wait to be saved.
            string Copied(string file)
            {
                // A picture that can't be found or loaded keeps its name, so the copy points at
                // the same file.
                if (Picture(file) is not Texture2D original) return file;
                // Keeps the part after the old name, or else the whole file name after a dot.
                // Going from "Sword" to "SwordCopy", "Sword_icon.png" gives "SwordCopy_icon.png"
                // and "art/blade.png" gives "SwordCopy.blade.png".
                string suffix = file.StartsWith(was, StringComparison.Ordinal)
                    ? file.Substring(was.Length)
                    : "." + Path.GetFileName(file);
                string next = name + suffix;
                // Replace adds each copy to Pictures at once, so later copies in this same call
                // see it as taken.
                for (int n = 2; Pictures.ContainsKey(next)
                    || File.Exists(Path.Combine(Folder, next)); n++) next = name + n + suffix;

                Texture2D t = new Texture2D(original.width, original.height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                    name = Path.GetFileNameWithoutExtension(next)
                };
                t.SetPixels32(original.GetPixels32());
                t.Apply(false);
                Replace(next, t);
                return next;
            }

            // A copied change becomes a new entry with the changed thing as its base.
            if (baseName != null) { copy.Remove("changes"); copy["base"] = baseName; }
            copy["name"] = name;
            if (copy.Value<string>("title") is string title) copy["title"] = title + " (copy)";
            if (copy.Value<string>("picture") is string pic) copy["picture"] = Copied(pic);
            if (copy["pictures"] is JObject variants)
                foreach (JProperty p in variants.Properties())
                    if (p.Value.Type == JTokenType.String) p.Value = Copied((string)p.Value);
            if (copy["shot"] is JObject shot && shot.Value<string>("picture") is string shotPic)
                shot["picture"] = Copied(shotPic);

            JArray list = List(weapon);
            int at = list.IndexOf(entry);
            // Placed after the original; an entry not in this list goes at the end.
            list.Insert(at >= 0 ? at + 1 : list.Count, copy);
            Changed();
            return copy;
        }

        /// <summary>A registry record for publishing, built from what the
        /// bench already has.</summary>
        public Mods.Mod Shell() => new Mods.Mod
        {
            Id = Id, Path = Folder, Title = Title,
            Version = Manifest.Value<string>("version") ?? "",
            Author  = Manifest.Value<string>("author") ?? "",
            Hash    = "", Live = Pictures
        };

        public void Dispose()
        {
            // Unsaved drawing is destroyed with the rest, so Save must come first if it is to be
            // kept.
            foreach (Texture2D t in Pictures.Values) if (t != null) UnityEngine.Object.Destroy(t);
            Pictures.Clear();
            foreach (PixelDoc d in _docs.Values) d.Dispose();
            _docs.Clear();
        }
    }
}
