/*
 * With -modkit on the command line, a boot hook waits for the first scene to load and then writes
 * a modder's kit to disk. Export walks the content catalog's thing/ entries, keeps those carrying
 * a weapon or armour component, and has Start build each one's mod entry, its pictures and its
 * full field dump, which Export then writes and frees. Pictures are read back by blitting the
 * sprite's whole texture into a temporary render texture and reading the sprite's rect from there.
 * A failure on one thing is logged and counted, not thrown. Last come the readme, a header, the
 * graph reference and the address list gathered by Addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modding
{
    using Environment = System.Environment;
    /// A tool for modders: `-modkit` makes Application.persistentDataPath/ModKit from this game - a Weapons/
    /// and an Armour/ folder, each thing as a ready mod entry: its picture, its data as <Name>.json to copy
    /// into the list of a mod's mod.json, and every number it has as <Name>.fields.json. A weapon is drawn
    /// blade up; a piece keeps its four pictures in one sheet. Entries name their base.
    /// Addresses.json is the list of every address a thing, item, quest or asset is saved under, rebuilt from
    /// what the game holds when this runs. Rebuilt every time.
    public static class ModKit
    {
        public const string Folder = "ModKit";
        public const string AddressFile = "addresses.json";

        /// <summary>
        /// Written word for word to README.txt on every export.
        /// </summary>
        const string Readme =
            "Black Autumn: 1438 - ModKit\n\n" +
            "Weapons/ and Armour/ hold every weapon and piece of the game: its picture, an entry ready for a mod's mod.json\n" +
            "(<Name>.json) and every number it has (<Name>.fields.json).\n\n" +
            "A mod is a folder in Mods (beside the game, or in the game's data folder) holding mod.json and its pictures:\n\n" +
            "{\n" +
            "  \"id\": \"mymod\", \"title\": \"My mod\", \"version\": \"1.0\", \"author\": \"me\",\n" +
            "  \"weapons\": [ { \"name\": \"MyLongsword\", \"base\": \"Longsword\", \"picture\": \"blade.png\", \"grip\": [7, 44] } ],\n" +
            "  \"armour\": [ { \"name\": \"MyBreastplate\", \"base\": \"Breastplate\", \"picture\": \"plate.png\" } ]\n" +
            "}\n\n" +
            "Copy an entry from here into the list and change what you like. Pixels are [x, y] from the picture's top left.\n" +
            "A weapon is drawn blade up (a gun muzzle right); \"grip\" is where the hand holds it. A piece's sheet keeps\n" +
            "the four pictures (facing down, left, right, up) exactly where the kit's sheet has them.\n" +
            "\"weapon\", \"hit\" and \"piece\" set numbers by the names in <Name>.fields.json.\n\n" +
            "Anything else of the game is changed with \"patches\": addresses.json lists every thing, item, quest and asset\n" +
            "a patch can name, and RP/ holds the RP data files whose rows rp/ patches change by id. A mod's file under\n" +
            "resources/<path> stands in for what the game loads from that path. \"texts\" adds words and languages.\n" +
            "Behaviour is node graphs (\"graphs\"), made on the Mod bench's Graphs page; Nodes.md describes every node of the\n" +
            "node book and the game's library of premade functions, and nodes.json lists every node there is.\n" +
            "A graph's functions are nodes too, and a mod that \"requires\" another can use its functions and things.\n" +
            "Maps (\"maps\") are drawn in the bench's map editor from the game's own roads, rivers, woods, walls and houses.\n" +
            "Examples/ has a small mod for each. Modding.md is the whole guide.\n\n" +
            "Players online must have the same mods; a folder starting with _ is skipped, -nomods skips all.\n";

        /// <summary>
        /// Runs before the first scene loads, but the export itself is deferred to the first
        /// sceneLoaded event.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Without the flag nothing is hooked, so a normal start does no kit work.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-modkit") < 0) return;
            void Once(Scene scene, LoadSceneMode mode)
            {
                // The handler removes itself first, so the export runs once, on the first scene
                // loaded, and later scene loads do nothing.
                SceneManager.sceneLoaded -= Once;
                string folder = Path.Combine(Application.persistentDataPath, Folder);
                Debug.Log("[ModKit] " + Export(folder) + " - " + folder);
            }
            SceneManager.sceneLoaded += Once;
        }

        /// Writes the kit and returns a line saying what it holds.
        public static string Export(string folder)
        {
            // CreateDirectory also makes the kit folder itself and does nothing for folders that
            // exist; files already there are overwritten by name, not cleared.
            string weapons = Path.Combine(folder, "Weapons"), armour = Path.Combine(folder, "Armour");
            Directory.CreateDirectory(weapons);
            Directory.CreateDirectory(armour);
            int w = 0, p = 0, missed = 0;
            ContentCatalog catalog = Resources.Load<ContentCatalog>("ContentCatalog");
            // With no catalog the loop is empty, yet the readme, header, graph reference and
            // address list below are still written.
            foreach (ContentCatalog.Entry entry in catalog != null ? catalog.entries : new List<ContentCatalog.Entry>())
            {
                // Only GameObject assets under "thing/" count; "thing/Longsword" gives the name
                // "Longsword".
                if (!(entry.asset is GameObject prefab) || entry.id == null || !entry.id.StartsWith("thing/", StringComparison.Ordinal)) continue;
                string name = entry.id.Substring("thing/".Length);
                try
                {
                    // Inactive children are searched too; a prefab with both components is treated
                    // as a weapon, the same order Start uses.
                    bool weapon = prefab.GetComponentInChildren<WeaponPickup>(true) != null;
                    if (!weapon && prefab.GetComponentInChildren<ArmorPiece>(true) == null) continue;
                    // A thing is skipped when ModShown.Content rejects its address.
                    if (!ModShown.Content("thing/" + name)) continue;
                    var pictures = new Dictionary<string, Texture2D>();
                    var entryJson = Start(prefab, name, pictures, out var all);
                    // Start returns null for a weapon without a sprite or a piece without slots;
                    // such things are skipped without counting as failed.
                    if (entryJson == null) continue;
                    string dir = weapon ? weapons : armour;
                    foreach (var picture in pictures)
                    {
                        File.WriteAllBytes(Path.Combine(dir, picture.Key), picture.Value.EncodeToPNG());
                        // Each texture is a native object made for this export, so it is destroyed
                        // as soon as its PNG is written.
                        UnityEngine.Object.DestroyImmediate(picture.Value);
                    }
                    File.WriteAllText(Path.Combine(dir, name + ".json"), entryJson.ToString(Formatting.Indented));
                    File.WriteAllText(Path.Combine(dir, name + ".fields.json"), all.ToString(Formatting.Indented));
                    if (weapon) w++;
                    else p++;
                }
                catch (Exception e)
                {
                    // Only exceptions count as failed; the loop then goes on with the next entry.
                    missed++;
                    Debug.LogWarning("[ModKit] " + name + ": " + e.Message);
                }
            }
            File.WriteAllText(Path.Combine(folder, "README.txt"), Readme);
            // Header with format 4, the game's version and the UTC day of the export.
            File.WriteAllText(Path.Combine(folder, "modkit.json"), new JObject
            {
                ["format"] = 4, ["game"] = Application.version, ["made"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            }.ToString(Formatting.Indented));
            // The string returned by the graph reference writer goes into the summary line
            // unchanged.
            string graphs = Graphs.GraphReference.Write(folder);
            var list = Addresses(catalog);
            File.WriteAllText(Path.Combine(folder, AddressFile), list.ToString(Formatting.Indented));
            // For example "12 weapons and 30 pieces written, <graphs>, 540 addresses", with ", 2
            // failed (see the log)" appended only when something threw.
            return string.Format("{0} weapons and {1} pieces written, {2}, {3} addresses", w, p, graphs, (int)list["count"])
                + (missed > 0 ? string.Format(", {0} failed (see the log)", missed) : "");
        }

        /// Every address something is saved under, grouped by kind: thing, item, quest, dialog, asset and all
        /// the other catalog ids, and an asset/<type>/<name> for every indexed object, the type written in full
        /// where its short name would repeat. Built from the game as it stands now, so it also lists what a
        /// mod added.
        public static JObject Addresses(ContentCatalog catalog)
        {
            // Ordinal sorting keeps the kinds in the same order from run to run, so the written
            // file diffs cleanly.
            var kinds = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            int count = 0;
            void Add(string kind, string address)
            {
                if (!kinds.TryGetValue(kind, out var list)) kinds[kind] = list = new List<string>();
                list.Add(address);
                count++;
            }
            if (catalog != null)
                foreach (var entry in catalog.entries)
                {
                    // The kind is the text before the first slash: "quest/intro" gives "quest".
                    // Ids with no slash, or starting with one (slash 0), are skipped.
                    int slash = entry.id != null ? entry.id.IndexOf('/') : -1;
                    if (slash <= 0 || entry.asset == null || !ModShown.Content(entry.id)) continue;
                    Add(entry.id.Substring(0, slash), entry.id);
                }
            var types = new Dictionary<string, int>(StringComparer.Ordinal);
            // First pass counts how many full type names share each short name; a type with no dot
            // gives LastIndexOf -1, so its whole name is used.
            foreach (string type in Patches.AssetIndex.Types)
            {
                string simple = type.Substring(type.LastIndexOf('.') + 1);
                types[simple] = types.TryGetValue(simple, out int k) ? k + 1 : 1;
            }
            foreach (string type in Patches.AssetIndex.Types)
            {
                string simple = type.Substring(type.LastIndexOf('.') + 1);
                foreach (string name in Patches.AssetIndex.Names(type))
                    Add("asset", "asset/" + (types[simple] > 1 ? type : simple) + "/" + name);
            }
            // count covers every address added, across all kinds, and sits beside the kind lists
            // at the top level.
            var list = new JObject { ["format"] = 4, ["count"] = count };
            foreach (var kind in kinds)
            {
                // Addresses within each kind are sorted ordinally before being written.
                kind.Value.Sort(StringComparer.Ordinal);
                list[kind.Key] = new JArray(kind.Value.ToArray());
            }
            return list;
        }

        /// The kit's JSON for one thing as a ready mod entry - {"weapon"/"piece", "pictures"} - and every
        /// number it has, one level down.
        public static JObject Start(GameObject prefab, string name, Dictionary<string, Texture2D> pictures, out JObject all)
        {
            // The out value must be set on every path, including the null return.
            all = null;
            // Weapon is tested before armour, matching the order Export uses to choose the folder.
            if (prefab.GetComponentInChildren<WeaponPickup>(true) != null) return Weapon(prefab, name, pictures, out all);
            if (prefab.GetComponentInChildren<ArmorPiece>(true) != null) return Piece(prefab, name, pictures, out all);
            return null;
        }

        static JObject Weapon(GameObject prefab, string name, Dictionary<string, Texture2D> pictures, out JObject all)
        {
            all = null;
            var proc = prefab.GetComponentInChildren<ProceduralWeapon>(true);
            var hit = prefab.GetComponentInChildren<WeaponDamage>(true);
            var sprite = proc != null && proc.weaponSprite != null ? proc.weaponSprite.sprite : null;
            // Without a ProceduralWeapon or its sprite there is no picture to measure against, so
            // no entry is made.
            if (sprite == null) return null;

            var texture = Pixels(sprite);
            // The texture is handed to the caller through the pictures dictionary; Export writes
            // and destroys it.
            pictures[name + ".png"] = texture;
            int h = texture.height;
            var t = proc.weaponSprite.transform;
            float ppu = sprite.pixelsPerUnit;
            JArray PixelOf(Vector3 world)
            {
                // A world point is brought into the sprite renderer's local space, scaled to
                // pixels and moved by the pivot, then passed with the picture height to
                // ModPictures.Pixel; with pivot (8, 4), local (0, 0.5) and 32 pixels per unit that
                // is (8, 20) before the call.
                var p = ModPictures.Pixel(sprite.pivot + (Vector2)t.InverseTransformPoint(world) * ppu, h);
                return new JArray(p.x, p.y);
            }
            // The entry's name is prefixed with "My", and base points back to the thing it copies.
            var entry = new JObject
            {
                ["name"] = "My" + name, ["title"] = prefab.GetComponentInChildren<WeaponPickup>(true).DisplayName,
                ["base"] = name, ["picture"] = name + ".png",
            };
            // Grips are written only when the weapon has them.
            if (proc.mainGrip != null) entry["grip"] = PixelOf(proc.mainGrip.position);
            if (proc.offGrip != null) entry["offGrip"] = PixelOf(proc.offGrip.position);

            var capsule = hit != null ? hit.GetComponent<CapsuleCollider2D>() : null;
            if (capsule != null)
            {
                bool vert = capsule.direction == CapsuleDirection2D.Vertical;
                // core is the capsule's width across its axis and half the distance from its
                // centre to each cap's centre; a vertical capsule 0.2 by 1.0 gives core 0.2 and
                // half 0.4. Max keeps half at 0 when the capsule is wider than long.
                float core = vert ? capsule.size.x : capsule.size.y, half = Mathf.Max(0f, (vert ? capsule.size.y : capsule.size.x) - core) * 0.5f;
                Vector2 axis = vert ? Vector2.up : Vector2.right;
                entry["edge"] = new JArray(
                    PixelOf(capsule.transform.TransformPoint(capsule.offset - axis * half)),
                    PixelOf(capsule.transform.TransformPoint(capsule.offset + axis * half)));
                // With 32 pixels per unit a core of 0.2 gives 6.4, rounded to 6.
                entry["edgeWidth"] = Mathf.RoundToInt(core * ppu);
            }
            // Only these keys are offered for editing; any the dump lacks are simply left out.
            entry["weapon"] = Some(ModFields.Dump(proc), "windupTime", "recovery", "staminaCost", "feintCost", "oneHanded",
                "roundsPerMinute", "magazineSize", "muzzleSpeed", "damage", "muzzlePixel");
            if (hit != null) entry["hit"] = Some(ModFields.Dump(hit), "damage", "poiseDamage");
            // The full dumps go to <Name>.fields.json; "hit" is null when the weapon has no
            // WeaponDamage.
            all = new JObject
            {
                ["weapon"] = ModFields.Dump(proc), ["hit"] = hit != null ? ModFields.Dump(hit) : null,
                ["pickup"] = ModFields.Dump(prefab.GetComponentInChildren<WeaponPickup>(true)),
            };
            return entry;
        }

        static JObject Piece(GameObject prefab, string name, Dictionary<string, Texture2D> pictures, out JObject all)
        {
            all = null;
            var piece = prefab.GetComponentInChildren<ArmorPiece>(true);
            var slots = ModArmour.Slots(prefab);
            // Each slot pairs a key with the DirectionFlipper whose sprites make that sheet; a
            // piece without slots gets no entry.
            if (slots.Count == 0) return null;

            var entry = new JObject
            {
                ["name"] = "My" + name,
                ["title"] = string.IsNullOrEmpty(piece.displayName) ? ModRead.Spaced(name) : piece.displayName,
                ["base"] = name,
            };
            var sheets = new JObject();
            foreach (var slot in slots)
            {
                string key = slot.Item1;
                var flip = slot.Item2;
                // The "picture" slot is written as <Name>.png and set on the entry; every other
                // slot becomes <Name>.<key>.png and is listed under "pictures".
                string file = key == "picture" ? name + ".png" : name + "." + key + ".png";
                var texture = Sheet(flip);
                // A slot whose flipper has no sprites gives no sheet and is left out.
                if (texture == null) continue;
                pictures[file] = texture;
                if (key == "picture") entry["picture"] = file;
                else sheets[key] = file;
            }
            if (sheets.Count > 0) entry["pictures"] = sheets;
            entry["piece"] = Some(ModFields.Dump(piece), "layer", "material", "weight", "head", "torso", "arms", "legs",
                "cut", "stab", "blunt", "arrow");
            all = new JObject { ["piece"] = ModFields.Dump(piece) };
            return entry;
        }

        /// A JSON object of just the named keys that the full dump holds.
        static JObject Some(JObject all, params string[] keys)
        {
            var o = new JObject();
            foreach (string k in keys)
                if (all[k] != null) o[k] = all[k];
            return o;
        }

        /// A piece's pictures laid as one sheet (down, left, right, up): the sheet is as large as the
        /// furthest rect reaches, so each sprite keeps its real place in it.
        static Texture2D Sheet(DirectionFlipper f)
        {
            var distinct = new List<Sprite>();
            // One sprite can serve several directions, so each distinct sprite is drawn only once.
            foreach (var s in new[] { f.down, f.left, f.right, f.up }) if (s != null && !distinct.Contains(s)) distinct.Add(s);
            if (distinct.Count == 0) return null;
            int w = 0, h = 0;
            // The sheet starts at (0, 0) and reaches the furthest rect edge: rects spanning x
            // 0..32 and 32..64 give a width of 64.
            foreach (var s in distinct) { w = Mathf.Max(w, Mathf.CeilToInt(s.rect.xMax)); h = Mathf.Max(h, Mathf.CeilToInt(s.rect.yMax)); }
            var sheet = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // A new Color32 array is all transparent, so space between sprites stays empty.
            sheet.SetPixels32(new Color32[w * h]);
            foreach (var s in distinct)
            {
                var t = Pixels(s);
                // Rects and SetPixels32 both count from the bottom left, so each sprite lands
                // where it sits in its source texture.
                sheet.SetPixels32((int)s.rect.x, (int)s.rect.y, t.width, t.height, t.GetPixels32());
                UnityEngine.Object.DestroyImmediate(t);
            }
            // Apply commits the written pixels before the sheet is encoded.
            sheet.Apply();
            return sheet;
        }

        /// A sprite's rect as a texture of straight pixels.
        public static Texture2D Pixels(Sprite s)
        {
            // The result is the size of the sprite's full rect, even when packing trimmed its
            // stored pixels.
            int w = Mathf.RoundToInt(s.rect.width), h = Mathf.RoundToInt(s.rect.height);
            Rect cut;
            // If textureRect throws, the sprite's own rect is read instead.
            try { cut = s.textureRect; }
            catch (Exception) { cut = s.rect; }
            // For a packed sprite the offset places the trimmed pixels back at their spot inside
            // the full rect.
            var off = s.packed ? s.textureRectOffset : Vector2.zero;
            var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Cleared to transparent so pixels outside the read area are empty, not undefined.
            result.SetPixels32(new Color32[w * h]);

            var prev = RenderTexture.active;
            // The whole texture is blitted to a temporary render texture, and ReadPixels copies
            // from the active render texture into the result at the offset.
            var blit = RenderTexture.GetTemporary(s.texture.width, s.texture.height, 0, RenderTextureFormat.ARGB32);
            try
            {
                Graphics.Blit(s.texture, blit);
                RenderTexture.active = blit;
                result.ReadPixels(cut, Mathf.RoundToInt(off.x), Mathf.RoundToInt(off.y));
                result.Apply();
            }
            finally
            {
                // The previous render texture is restored and the temporary one released even when
                // the blit or read throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(blit);
            }
            return result;
        }
    }
}
