using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Audio;
using Saving;
using UnityEngine;
using Modding.Bench.Changes;

namespace Modding.Bench.Pick
{
    /// Where the pickers beside the boxes get their choices from. Three places
    /// are asked, in this order: the mod being edited, the mods it declares it
    /// needs, and finally what the game itself has.
    public static class PickSources
    {
        public static string ModId;
        public static string ModTitle;
        public static string ModFolder;
        public static JObject Manifest;

        /// <summary>
        /// Null means it must be gathered again on the next call to Mine.
        /// </summary>
        private static List<Pickable> _mods;

        /// Every installed mod the one being edited declares it needs, found by
        /// the same id it is required under. A mod that is not installed is
        /// left out.
        public static readonly List<(string Id, string Title, string Folder, JObject Manifest)> Needed = new List<(string, string, string, JObject)>();

        /// <summary>
        /// Does nothing by default, so it can be called without a null check.
        /// </summary>
        public static System.Action<AudioClip> Hear = _ => { };

        public static void Open(string id, string title, string folder, JObject manifest)
        {
            // Pictures decoded for another mod's folder are let go once a
            // different one is opened.
            if (!string.Equals(folder, ModFolder, System.StringComparison.OrdinalIgnoreCase)) DropPictures();
            ModId = id; ModTitle = title; ModFolder = folder; Manifest = manifest; Needed.Clear();
            if (manifest != null)
                try
                {
                    // Takes the first installed mod with each required id; break stops a duplicate
                    // install being added twice.
                    foreach (var want in Mods.RequirementsOf(manifest))
                        foreach (var mod in Mods.Installed)
                            if (mod.Id == want) { Needed.Add((mod.Id, string.IsNullOrEmpty(mod.Title) ? mod.Id : mod.Title, mod.Path, mod.Manifest)); break; }
                }
                catch (System.Exception err) { UnityEngine.Debug.LogWarning("[Bench] the mods this one needs can't be listed: " + err.Message); }
            // Mine must be rebuilt for the newly opened mod and its needs.
            Touched();
        }

        /// What a mod brings in only exists once its patches have been written,
        /// so the screen calls this once it has.
        public static void Touched() { _mods = null; }

        /// <summary>
        /// Open alone drops pictures only when the folder changes, so they are dropped again here.
        /// Ours is cleared so the game's lists are read anew.
        /// </summary>
        public static void Forget() { Open(null, null, null, null); Ours.Clear(); DropPictures(); }

        static void DropPictures()
        {
            foreach (var stored in Files.Values) if (stored.Texture != null) UnityEngine.Object.Destroy(stored.Texture);
            Files.Clear();
        }

        // --- getting the list ------------------------------------------------

        /// What to offer for a picker that asks for `want`, most likely places
        /// first: the mod being edited, the mods it needs, the game.
        ///
        /// Drafts are left out, except the one the box already holds.
        public static List<Pickable> For(PickWant want, string current = null)
        {
            var found = new List<Pickable>();
            if (want == null) return found;
            // Entries from the edited and needed mods come first and are never filtered as drafts.
            foreach (var p in Mine()) if (want.Takes(p.Kind) && Fits(p, want)) found.Add(p);
            foreach (var kind in want.Kinds)
            {
                if (kind == PickKind.Choice) { foreach (var c in want.Choices ?? System.Array.Empty<string>()) found.Add(new Pickable { Value = c, Title = ModRead.Spaced(c), Kind = PickKind.Choice }); continue; }
                foreach (var p in OursOf(kind))
                    if (Fits(p, want) && (p.Value == current || !Drafts.Of(p))) found.Add(p);
            }
            return found;
        }

        /// The entry the words in a box mean, wherever it comes from - or nothing,
        /// when the box names something nobody has heard of.
        public static Pickable Find(PickWant want, string written)
        {
            // A null want gives a null value and returns below, so want is never dereferenced when
            // null.
            var value = want?.Read(written);
            if (string.IsNullOrEmpty(value)) return null;
            // The first match wins, so a mod's entry shadows a game entry with the same value.
            foreach (var p in Mine()) if (p.Value == value && want.Takes(p.Kind) && Fits(p, want)) return p;
            foreach (var kind in want.Kinds)
            {
                if (kind == PickKind.Choice)
                {
                    if (want.Choices != null && System.Array.IndexOf(want.Choices, value) >= 0) return new Pickable { Value = value, Title = ModRead.Spaced(value), Kind = PickKind.Choice };
                    continue;
                }
                foreach (var p in OursOf(kind)) if (p.Value == value && Fits(p, want)) return p;
            }
            return null;
        }

        static bool Fits(Pickable p, PickWant want)
        {
            // && binds tighter than ||, so this reads (OursOnly and not the game's) or Keep said
            // false. A null Keep gives null, which is not false, so the entry passes.
            if (want.OursOnly && p.From != PickFrom.Ours || want.Keep?.Invoke(p) == false) return false;
            switch (p.Kind)
            {
                case PickKind.Asset:
                    return want.Of == null || p.Group == want.Of || p.Group == PinPicks.Short(want.Of);
                // With a prefix asked for, only the game's own files.
                case PickKind.Picture:
                case PickKind.Sound:
                    // Prefix must not be null here.
                    return want.Prefix.Length == 0 || p.From == PickFrom.Ours;
                case PickKind.Rp:
                    // Whole pages have a '/' in their value, so they drop out once a group is
                    // asked for. Otherwise the group must equal Of or lie beneath it via " ›".
                    return want.Of == null || p.Value.IndexOf('/') < 0 && p.Group != null && (p.Group == want.Of || p.Group.StartsWith(want.Of + " ›", System.StringComparison.Ordinal));
            }
            return true;
        }

        // --- what has its own place ------------------------------------------

        static readonly Dictionary<PickKind, List<Pickable>> Ours = new Dictionary<PickKind, List<Pickable>>();

        static List<Pickable> OursOf(PickKind k)
        {
            if (Ours.TryGetValue(k, out var cached)) return cached;
            var list = new List<Pickable>();
            try { Gather(k, list); }
            // A kind that cannot be listed must not sink the whole picker
            // over the ones that can.
            catch (System.Exception err) { UnityEngine.Debug.LogWarning("[Bench] what the game has can't be listed (" + k + "): " + err.Message); }
            // Whatever was gathered, even an empty or partial list after an error, stays cached
            // until Forget clears Ours.
            Ours[k] = list;
            return list;
        }

        static void Gather(PickKind k, List<Pickable> list)
        {
            switch (k)
            {
                case PickKind.Item:
                case PickKind.Thing:
                case PickKind.Quest:
                case PickKind.Dialogue:
                case PickKind.Asset:
                {
                    var word = KindWord(k);
                    foreach (var entry in AddressBook.All)
                        if (entry.Kind == word) list.Add(FromAddress(entry.Address, k, entry.Title, entry.Group, PickFrom.Ours, null));
                    break;
                }
                case PickKind.Rp:
                case PickKind.Merchant:
                    foreach (var entry in AddressBook.All)
                    {
                        if (entry.Kind != "rp") continue;
                        // `rp/<id>` on its own is a page of its own.
                        if (entry.Group == null)
                        {
                            // Substring(3) takes the id after the "rp/" these addresses are
                            // expected to start with, so a page groups under its own id.
                            if (k == PickKind.Rp) list.Add(new Pickable { Value = entry.Address, Address = entry.Address, Title = entry.Title, Group = entry.Address.Substring(3), Kind = k });
                            continue;
                        }
                        // A merchant is only ever one of the `merchants` files.
                        var kind = entry.Group.Split(' ')[0];
                        if (k == PickKind.Merchant && kind != "merchants") continue;
                        // The picker hands back the id on its own.
                        string id = entry.Address.Substring(entry.Address.LastIndexOf('/') + 1);
                        list.Add(new Pickable { Value = id, Address = entry.Address, Title = entry.Title, Group = entry.Group, Kind = k });
                    }
                    break;
                case PickKind.Picture:
                    // The cast lets ?? fall back from Sprite to Texture2D.
                    foreach (var entry in ModResources.Ours(ResourceKind.Picture)) { var p = entry.Path; list.Add(new Pickable { Value = p, Title = NameOf(p), Group = FolderOf(p), Kind = k, Picture = () => ModResources.Ours<Sprite>(p) ?? (object)ModResources.Ours<Texture2D>(p) }); }
                    break;
                case PickKind.Sound:
                    foreach (var entry in ModResources.Ours(ResourceKind.Sound)) { var p = entry.Path; list.Add(new Pickable { Value = p, Title = NameOf(p), Group = FolderOf(p), Kind = k, Sound = () => ModResources.Ours<AudioClip>(p) }); }
                    break;
                // Every English line, grouped by its context or else its file.
                case PickKind.Line:
                    // Empty English lines are left out.
                    foreach (var pair in ModTexts.English()) if (!string.IsNullOrEmpty(pair.En)) list.Add(new Pickable { Value = pair.En, Title = pair.En, Group = pair.Ctx ?? pair.File, Kind = k });
                    break;
                case PickKind.Text:
                    foreach (var entry in ModResources.Ours(ResourceKind.Text)) list.Add(new Pickable { Value = entry.Path, Title = NameOf(entry.Path), Group = FolderOf(entry.Path), Kind = k });
                    break;
                // Every folder holding sounds, with how many are under it, then
                // each sound on its own.
                case PickKind.SoundSet:
                {
                    var sets = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
                    foreach (var entry in ModResources.Ours(ResourceKind.Sound))
                    {
                        // Counts the sound once for every folder above it. For example,
                        // "a/b/c.ogg" adds to "a/b" and then "a", and stops when FolderOf gives
                        // "".
                        for (var folder = FolderOf(entry.Path); folder.Length > 0; folder = FolderOf(folder))
                            sets[folder] = sets.TryGetValue(folder, out var count) ? count + 1 : 1;
                    }
                    foreach (var pair in sets)
                    {
                        var set = pair.Key;
                        // For example, folder "Steps/Grass" holding 3 sounds shows as "Grass (all
                        // 3)" under "Steps". SortedDictionary keeps the sets in ordinal order.
                        list.Add(new Pickable { Value = set, Title = NameOf(set) + " (all " + pair.Value + ")", Group = FolderOf(set), Kind = k, Sound = () => SoundSets.Pick(set) });
                    }
                    foreach (var entry in ModResources.Ours(ResourceKind.Sound))
                    {
                        var one = entry.Path;
                        // Keeps a sound whose path matches a set's key from being listed twice
                        // under the same value.
                        if (!sets.ContainsKey(one))
                            list.Add(new Pickable { Value = one, Title = NameOf(one), Group = FolderOf(one), Kind = k, Sound = () => ModResources.Ours<AudioClip>(one) });
                    }
                    break;
                }
                // The situations barks are keyed by, read from the English Barks files.
                case PickKind.Bark:
                {
                    var seen = new HashSet<string>(System.StringComparer.Ordinal);
                    foreach (var entry in ModResources.Ours(ResourceKind.Text))
                    {
                        if (!entry.Path.StartsWith("Barks/en/", System.StringComparison.Ordinal)) continue;
                        var asset = ModResources.Ours<TextAsset>(entry.Path);
                        if (asset == null) continue;
                        try
                        {
                            // A situation is kept once across all files, under the first file it
                            // appears in.
                            if (JObject.Parse(asset.text)["barks"] is JArray barks)
                                foreach (var bark in barks)
                                    if (bark["situation"] is JValue situation && situation.Type == JTokenType.String && seen.Add((string)situation))
                                        list.Add(new Pickable { Value = (string)situation, Title = ModRead.Spaced((string)situation), Group = NameOf(entry.Path), Kind = k });
                        }
                        catch (System.Exception) { /* a file still being typed */ }
                    }
                    break;
                }
                // Every installed mod but the one being edited.
                case PickKind.Mod:
                    foreach (var found in Mods.Installed) if (found.Id != ModId) list.Add(new Pickable { Value = found.Id, Title = string.IsNullOrEmpty(found.Title) ? found.Id : found.Title, Group = found.Version, Kind = k });
                    break;
            }
        }

        static string KindWord(PickKind k) => k switch
        {
            PickKind.Item => "item",
            PickKind.Thing => "thing",
            PickKind.Quest => "quest",
            PickKind.Dialogue => "dialogue",
            PickKind.Asset => "asset",
            _ => null,
        };

        /// Which picker an address asks for, read off the text before its
        /// first `/` - the same words `KindWord` writes.
        static PickKind? KindOf(string address) => (address?.IndexOf('/') ?? -1) switch { > 0 and var i => address.Substring(0, i) switch
        {
            "item" => PickKind.Item,
            "thing" => PickKind.Thing,
            "quest" => PickKind.Quest,
            "dialogue" => PickKind.Dialogue,
            "asset" => PickKind.Asset,
            _ => default(PickKind?),
        }, _ => default(PickKind?) };

        /// An entry for an address; the game's own items, things and quests
        /// lend it their name, group or picture.
        static Pickable FromAddress(string address, PickKind k, string title, string group, PickFrom from, string fromTitle)
        {
            // Without a title, the address is spaced and shown instead.
            var entry = new Pickable { Value = address, Title = ModRead.Spaced(title ?? address), Group = group, Kind = k, From = from, FromTitle = fromTitle };
            switch (k)
            {
                case PickKind.Item when from == PickFrom.Ours:
                    // The second test uses Unity's check for a destroyed object, not just null.
                    if (Content.Item(address) is { } item && item)
                    {
                        if (!string.IsNullOrEmpty(item.ItemName)) entry.Title = item.ItemName;
                        entry.Group = ModRead.Spaced(item.ItemType.ToString());
                        // Asked only when the picture is shown.
                        entry.Picture = () => item ? item.ItemSprite : null;
                    }
                    break;
                case PickKind.Thing:
                    entry.Picture = () => Content.Prefab(address) is { } made && made
                        ? made.GetComponentInChildren<SpriteRenderer>(true)?.sprite : null;
                    break;
                case PickKind.Quest when from == PickFrom.Ours:
                    if (Content.Quest(address) is { } entity && entity && !string.IsNullOrEmpty(entity.title)) entry.Title = entity.title;
                    break;
            }
            return entry;
        }

        /// What the mod being edited and then the mods it needs bring in,
        /// kept until `Touched`.
        static List<Pickable> Mine()
        {
            if (_mods != null) return _mods;
            _mods = new List<Pickable>();
            // With no mod open, only the needed mods are gathered.
            if (ModId != null) Gather(ModId, ModTitle, ModFolder, Manifest, PickFrom.Mod, _mods);
            foreach (var (id, title, folder, manifest) in Needed) Gather(id, title, folder, manifest, PickFrom.Needed, _mods);
            return _mods;
        }

        /// One mod's own contribution: the weapons and armour its manifest
        /// lists, what its patches add, then its pictures and sounds on disk.
        static void Gather(string id, string title, string folder, JObject manifest, PickFrom from, List<Pickable> into)
        {
            // Only entries from needed mods carry a source title; the edited mod's own carry none.
            string fromTitle = from == PickFrom.Needed ? title : null;
            foreach (var key in new[] { "weapons", "armour" })
                if (manifest?[key] is JArray pieces)
                    foreach (var piece in pieces)
                        if (piece is JObject details)
                        {
                            var name = details.Value<string>("name");
                            // For example, id "sw" and name "blade" give "thing/sw.blade".
                            if (!string.IsNullOrEmpty(name)) into.Add(FromAddress("thing/" + id + "." + name, PickKind.Thing, details.Value<string>("title") ?? name, null, from, fromTitle));
                        }
            if (manifest != null && folder != null)
                try
                {
                    foreach (var part in PatchBook.Read(manifest, file => File.ReadAllText(Path.Combine(folder, file))).Entries())
                    {
                        // Only Add patches bring in new entries.
                        if (PatchBook.KindOf(part.Body) != PatchBook.Kinds.Add) continue;
                        var address = PatchBook.AddressOf(part.Body);
                        if (address == null) continue;
                        // Only addresses of a kind a picker lists.
                        if (KindOf(address) is not { } k) continue;
                        var set = part.Body["set"] as JObject;
                        // The text after the last '/' or '.'. For example, "thing/sw.blade" gives
                        // "blade" and "item/a/b" gives "b".
                        var file = address[(System.Math.Max(address.LastIndexOf('/'), address.LastIndexOf('.')) + 1)..];
                        // Named by the first of itemName, title and name it sets,
                        // or else by the last part of its address.
                        var shown = set?.Value<string>("itemName") ?? set?.Value<string>("title") ?? set?.Value<string>("name") ?? file;
                        var entry = FromAddress(address, k, shown, null, from, fromTitle);
                        // A PNG the sheet names is its picture; otherwise the
                        // picture of the item it is built from.
                        if (k == PickKind.Thing)
                        {
                            // itemSprite may be an object holding "picture" or a plain string.
                            var picture = set?["itemSprite"]?.Type == JTokenType.Object ? set["itemSprite"].Value<string>("picture") : set?.Value<string>("itemSprite");
                            if (picture != null && picture.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)) entry.Picture = () => FilePicture(folder, picture);
                            else if (part.Body.Value<string>("from") is { } baseItem) entry.Picture = () => Content.Item(baseItem) is { } made && made ? made.ItemSprite : null;
                        }
                        into.Add(entry);
                    }
                }
                catch (System.Exception err) { UnityEngine.Debug.LogWarning("[Bench] " + title + "'s patches can't be read for the pickers: " + err.Message); }
            if (folder != null && Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // The path relative to the mod folder, with '/' separators. For example,
                    // "C:\m\x\art\a.png" under "C:\m\x" becomes "art/a.png".
                    var rel = file[folder.Length..].Replace('\\', '/').TrimStart('/');
                    var type = Path.GetExtension(rel).ToLowerInvariant();
                    // Skips hidden files and anything inside a hidden folder.
                    if (rel.StartsWith(".", System.StringComparison.Ordinal) || rel.Contains("/.")) continue;
                    if (type == ".png")
                        into.Add(new Pickable { Value = rel, Title = Path.GetFileName(rel), Group = FolderOf(rel), Kind = PickKind.Picture, From = from, FromTitle = fromTitle, Picture = () => FilePicture(folder, rel) });
                    else if (System.Array.IndexOf(ModSounds.Kinds, type) >= 0)
                        foreach (var wanted in new[] { PickKind.Sound, PickKind.SoundSet })
                            into.Add(new Pickable { Value = rel, Title = Path.GetFileName(rel), Group = FolderOf(rel), Kind = wanted, From = from, FromTitle = fromTitle, Sound = () => ModSounds.Load(Path.Combine(folder, rel)) });
                }
        }

        /// Decoded once per file and kept until it changes - the grid asks for
        /// every picture it shows on every frame.
        static readonly Dictionary<string, (Texture2D Texture, System.DateTime Modified)> Files = new Dictionary<string, (Texture2D, System.DateTime)>(System.StringComparer.OrdinalIgnoreCase);

        static Texture2D FilePicture(string folder, string file)
        {
            var path = Path.Combine(folder, file);
            // A missing file gives default. That equals the default stored with a cached null, so
            // nothing is reloaded until the file appears.
            var modified = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
            if (Files.TryGetValue(path, out var stored))
            {
                // Kept until the file itself changes (an artist redrawing one).
                if (stored.Modified == modified) return stored.Texture;
                // A replaced texture is destroyed here before the new one takes its key, so the
                // old one does not stay in memory.
                if (stored.Texture != null) UnityEngine.Object.Destroy(stored.Texture);
            }
            // A plain Texture2D - a Sprite would need a pivot and pixels per
            // unit to show the same picture.
            Texture2D texture = null;
            // The 2×2 size is only a starting size, since LoadImage replaces it with the file's
            // own. A file that won't decode has its texture destroyed, and null is cached in its
            // place.
            try { if (modified != default) { texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, name = file }; if (!texture.LoadImage(File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(texture); texture = null; } } }
            catch (System.Exception) { texture = null; }
            // Nulls are cached too, so a missing or broken file is not read again on every frame.
            // It is tried again only once its write time differs from the stored one.
            Files[path] = (texture, modified);
            return texture;
        }

        // --- shared ----------------------------------------------------------

        /// The last part of a path.
        public static string NameOf(string path)
        {
            var i = path?.LastIndexOf('/') ?? -1;
            // Null gives "", and a path without '/' is returned whole.
            return i < 0 ? path ?? "" : path.Substring(i + 1);
        }

        /// <summary>
        /// For example, "a/b/c" gives "a/b". A path without '/', or with it only at the start,
        /// gives "".
        /// </summary>
        public static string FolderOf(string path) => (path?.LastIndexOf('/') ?? -1) is > 0 and var i ? path.Substring(0, i) : "";
    }
}
