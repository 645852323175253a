/*
 * Builds, in code, the JSON Schema documents for five kinds of mod file, and checks a parsed JSON
 * value against one of them. Each schema method starts from Head and assembles its parts with the
 * small builders below; it puts shared parts under $defs. Some enums are filled from game lists
 * such as PinKind, MapKinds and BrainParts, so the written schemas follow those lists. All gathers
 * the five schemas by file name and Text gives the text written to disk. Check walks a value and a
 * schema side by side and collects messages, each led by a path rooted at "$". References into
 * another schema are resolved by file name through the dictionary All returns, and nothing is
 * cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Modding.Graphs;
using Modding.Maps;
using Modding.Patches;
using Modding.Brains;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Docs
{
    /// <summary>
    /// The JSON Schema files a mod's files are written against (schemas/*.schema.json),
    /// and the check that looks a file up against them.
    ///
    /// The check is as much of a validator as a schema can be without a library: the types,
    /// the enums, the names a file must have, the names it must not (with the nearest name
    /// written next to an unknown key), the numbers' ranges, the lists' lengths, and the
    /// shapes that are chosen between (anyOf, oneOf). References inside a schema, and
    /// references to the other schemas, are followed.
    /// </summary>
    public static class DocSchemas
    {
        /// <summary>
        /// The folder name for the schema files, each named by one of the file-name constants
        /// below.
        /// </summary>
        public const string Folder = "schemas";
        /// <summary>
        /// The dialect each schema declares in its $schema key; Check reads only the keywords
        /// handled in its private overload, not the whole draft.
        /// </summary>
        public const string Draft = "https://json-schema.org/draft/2020-12/schema";
        /// <summary>
        /// The five file names are the keys of All, make up the order of Names, end each $id, and
        /// are what Resolve looks up when a reference crosses into another schema.
        /// </summary>
        public const string Mod = "mod.schema.json";
        public const string Patches = "patches.schema.json";
        public const string Graph = "graph.schema.json";
        public const string Map = "map.schema.json";
        public const string Brain = "brain.schema.json";

        /// <summary>The one line a schema's description is.</summary>
        public static string About(string name)
        {
            // Any name other than the five constants falls through the switch to the empty string
            // below.
            switch (name)
            {
                case Mod: return "mod.json: what a mod is and has";
                case Patches: return "a file of patch entries (patches/*.json), or one entry";
                case Graph: return "a graph file (graphs/*.graph.json): nodes, wires, variables with scopes, functions, comment boxes";
                case Map: return "a map file of the map editor (maps/*.map.json)";
                case Brain: return "a brain file (brains/*.brain.json): which people, which parts of their brain the mod's functions stand in for";
            }
            return "";
        }

        /// <summary>
        /// Every call builds all five schemas afresh. The keys use ordinal, case-sensitive
        /// comparison, so a cross-schema reference must spell the file name exactly. The public
        /// Check uses this dictionary as its default for following such references.
        /// </summary>
        public static Dictionary<string, JObject> All()
        {
            return new Dictionary<string, JObject>(StringComparer.Ordinal)
            {
                { Mod, ModSchema() }, { Patches, PatchesSchema() }, { Graph, GraphSchema() },
                { Map, MapSchema() }, { Brain, BrainSchema() },
            };
        }

        /// <summary>
        /// How a schema is written to disk: indented, "\n" line endings, a line
        /// at the end.
        /// </summary>
        public static string Text(JObject schema)
        {
            // The indented text can carry "\r\n" line endings, so replacing them gives the same
            // text on every system, and the added "\n" ends the file with a line break.
            return schema.ToString(Formatting.Indented).Replace("\r\n", "\n") + "\n";
        }

        // ---------------------------------------------------------------------------
        // The schemas themselves
        // ---------------------------------------------------------------------------

        private static JObject Head(string name, string title, string about)
        {
            // Every schema opens with these four keys in this order. The $id ends in the file
            // name, which lets Resolve reduce a full-address reference back to a key of All.
            return new JObject
            {
                { "$schema", Draft },
                { "$id", "https://schemas.example/modding/schemas/" + name },
                { "title", title },
                { "description", about },
            };
        }

        // A schema written out by hand, which is what each of these is: a type, the keys the object
        // has, the list's items. Written as data since the same shapes repeat.

        private static JObject T(string type, string about = null)
        {
            // The description key is added only when one is given, so T("string") yields just
            // {"type":"string"}.
            var o = new JObject { { "type", type } };
            if (about != null) { o.Add("description", about); }
            return o;
        }

        /// <summary>
        /// "required" is written only when at least one name is passed. With closed set,
        /// additionalProperties false makes Check report any key not in props, with a suggestion
        /// when one is within two edits. With closed false, unknown keys pass silently.
        /// </summary>
        private static JObject Obj(string about, JObject props, bool closed, params string[] required)
        {
            var o = T("object", about);
            o.Add("properties", props);
            if (required.Length > 0) { o.Add("required", new JArray(required.Cast<object>().ToArray())); }
            if (closed) { o.Add("additionalProperties", false); }
            return o;
        }

        /// <summary>
        /// Check descends into items only when it is an object, and every caller in this class
        /// passes a schema object here.
        /// </summary>
        private static JObject Arr(JToken items, string about = null)
        {
            var o = T("array", about);
            o.Add("items", items);
            return o;
        }

        /// <summary>
        /// Distinct drops repeats, which matters for lists from Cased, where a name already in
        /// lower case comes twice. There is no type key, so Check compares values by DeepEquals
        /// alone, and the string "1" does not match the number 1.
        /// </summary>
        private static JObject Enum(IEnumerable<string> values, string about = null)
        {
            var o = new JObject { { "enum", new JArray(values.Distinct().Cast<object>().ToArray()) } };
            if (about != null) { o.Add("description", about); }
            return o;
        }

        /// <summary>
        /// Points into the $defs of the same schema. Resolve walks it from whichever root the check
        /// is under at that moment, so a Ref inside another schema resolves there.
        /// </summary>
        private static JObject Ref(string def)
        {
            return new JObject { { "$ref", "#/$defs/" + def } };
        }

        /// <summary>
        /// A null bound writes no key. Check treats the bounds as inclusive: Num(x, 0.6, 1.5)
        /// accepts 0.6 and 1.5 and rejects 1.51 with "over 1.5".
        /// </summary>
        private static JObject Num(string about, double? min = null, double? max = null)
        {
            var o = T("number", about);
            if (min != null) { o.Add("minimum", min); }
            if (max != null) { o.Add("maximum", max); }
            return o;
        }

        /// <summary>
        /// Int(null, 1) gives an integer with only a minimum. Int(x, 1, 1), as used for the
        /// file-format numbers, allows exactly 1.
        /// </summary>
        private static JObject Int(string about, long? min = null, long? max = null)
        {
            var o = T("integer", about);
            if (min != null) { o.Add("minimum", min); }
            if (max != null) { o.Add("maximum", max); }
            return o;
        }

        /// <summary>
        /// Check uses Regex.IsMatch, which finds a match anywhere in the string, so a pattern must
        /// carry ^ and $ to cover the whole value. "\.json$" accepts any string ending in .json.
        /// </summary>
        private static JObject Pattern(string pattern, string about)
        {
            return new JObject
            {
                { "type", "string" }, { "pattern", pattern }, { "description", about },
            };
        }

        /// <summary>A pixel of a sheet: [x, y], from the top left, the way patches write them.</summary>
        private static JObject Pixel(string about)
        {
            // minItems and maxItems both set to 2 make an [x, y] pair: [1, 2, 3] gives "more than
            // 2 items" and [1] gives "fewer than 2 items".
            return new JObject
            {
                { "type", "array" },
                { "items", T("number") },
                { "minItems", 2 }, { "maxItems", 2 },
                { "description", about },
            };
        }

        /// <summary>A file of the mod or a list of them.</summary>
        private static JObject Files(string about)
        {
            // anyOf lets a slot take one file name or a list of names. A number fits neither form,
            // and Check then reports the first problem of whichever form has fewer problems.
            return new JObject
            {
                { "anyOf", new JArray(T("string"), Arr(T("string"))) },
                { "description", about },
            };
        }

        /// <summary>The keys an entry in a patch file may have.</summary>
        public static readonly string[] EntryKeys =
        {
            "patch", "add", "remove", "place", "build",
            "from", "set", "file", "translations", "path", "paths", "scene", "at", "id", "count", "facing", "note", "//",
        };

        /// <summary>Each name as it is and in lower case.</summary>
        private static IEnumerable<string> Cased(IEnumerable<string> names)
        {
            // Yields each name and then its lower-case form, so "Text" gives "Text" and "text". A
            // name already in lower case is yielded twice, and Enum's Distinct drops the repeat.
            return names.SelectMany(n => new[] { n, n.ToLowerInvariant() });
        }

        /// <summary>
        /// Only the parts under $defs are closed; the top level gets properties but no
        /// additionalProperties, so a mod.json with an unlisted top-level key still passes Check.
        /// </summary>
        public static JObject ModSchema()
        {
            var s = Head(Mod, "mod.json", "What a Black Autumn: 1438 mod is and what it has. Every key but id may be left out.");

            // numbers has no property list, so any keys under it pass. sounds checks every value
            // through additionalProperties as either a file or a list of files.
            var numbers = T("object", "numbers written over the base's, by the names its components keep them under");
            var sounds = T("object", "sound slots, each a file of the mod or a list of them, one played at random");
            sounds.Add("additionalProperties", Files("a .wav, .ogg or .mp3 file of the mod, or a list"));

            // "armour" and "armor" share the piece definition, so both spellings are checked
            // alike. A patches item is either an inline entry, checked through the full-address
            // $ref into the patches schema, or a string naming a .json file. workshop's type array
            // lets TypeIs accept either an integer or a string.
            var props = new JObject
            {
                { "$schema", T("string", "this schema's address, for an editor") },
                { "id", Pattern("^[a-z0-9_-]+$", "lower-case letters, digits, - and _; the folder's name when left out") },
                { "title", T("string") }, { "version", T("string") }, { "author", T("string") }, { "description", T("string") },
                { "format", Int("the modding format it was made with", 1, 4) },
                { "weapons", Arr(Ref("weapon")) }, { "armour", Arr(Ref("piece")) }, { "armor", Arr(Ref("piece")) },
                { "bodies", Arr(Ref("body")) }, { "sets", Arr(Ref("set")) }, { "sieges", Arr(Ref("siege")) }, { "commands", Arr(Ref("command")) },
                { "patches", Arr(new JObject
                {
                    { "anyOf", new JArray(
                        new JObject { { "$ref", "https://schemas.example/modding/schemas/" + Patches + "#/$defs/entry" } },
                        Pattern(@"\.json$", "a file of the mod holding entries")) },
                }) },
                { "graphs", Arr(Pattern(@"\.graph\.json$", "a graph file of the mod")) },
                { "maps", Arr(Ref("map")) },
                { "brains", Arr(Pattern(@"\.json$", "a brain file of the mod")) },
                { "texts", new JObject
                {
                    { "type", "object" },
                    { "additionalProperties", Files("a file of words, or a list") },
                    { "description", "words by language code: cs, sk, en..." },
                } },
                { "requires", Arr(Ref("need")) },
                { "workshop", new JObject { { "type", new JArray("integer", "string") }, { "description", "its Workshop item, written when first published" } } },
                { "template", T("string", null) },
            };

            // The weapon object is left open (closed false), so keys outside this list are not
            // reported.
            var weapon = Obj("a new weapon made from one of ours (name and base), or one of ours changed in place (changes)", new JObject
            {
                { "name", Pattern("^[A-Za-z0-9_]+$", "its own name; in the game <mod id>.<name>") },
                { "changes", T("string", "one of ours changed in place, by its name") },
                { "base", T("string", "the weapon of ours it is made from") },
                { "title", T("string") }, { "description", T("string") },
                { "picture", T("string", "a PNG of the mod, blade up, 40 pixels to a unit") },
                { "grip", Pixel("the pixel the main hand holds, [x, y] from the top left") },
                { "offGrip", Pixel("the pixel the other hand holds") },
                { "edge", new JObject { { "type", "array" }, { "items", Pixel("a pixel") }, { "minItems", 2 }, { "maxItems", 2 }, { "description", "where the blow lands: two pixels" } } },
                { "edgeWidth", Num("the blow's width in pixels", min: 0) },
                { "icon", T("string", "its icon, a PNG of the mod") },
                { "weapon", numbers }, { "hit", numbers }, { "pickup", numbers },
                { "points", Int("what it costs of a loadout's 100 points", 0, 100) },
                { "shot", T("object", "a gun's rounds: colour, core, length, width, glow, light, lightStrength, picture, burst, sparks, scorch, debris, smoke, cases") },
                { "heat", T("object", "a gun that heats: perShot, cooling, coolDelay, unlockAt, ventBoost, reach, light") },
                { "grenade", T("object", "goes off once thrown: fuse, reach, damage, smoke, colour, blink, sound") },
                { "shield", T("object", "throws an energy shield up where it comes to rest: radius, lasts, strength, after, colour") },
                { "magazine", T("string", "a gun's magazine as a picture of the mod") },
                { "sounds", sounds },
            }, false);
            // This is anyOf rather than oneOf, so a weapon with name, base and changes still
            // passes. One with only name fails both forms; the two forms tie at one problem each,
            // the first wins, and the message ends with the missing "base".
            weapon.Add("anyOf", new JArray(
                new JObject { { "required", new JArray("name", "base") } },
                new JObject { { "required", new JArray("changes") } }));

            // Same open shape as the weapon: either name with base, or changes.
            var piece = Obj("a new piece of armour or clothing made from one of ours (name and base), or one of ours changed (changes)", new JObject
            {
                { "name", Pattern("^[A-Za-z0-9_]+$", "its own name; in the game <mod id>.<name>") },
                { "changes", T("string") },
                { "base", T("string", "the piece of ours it is made from") },
                { "title", T("string") }, { "description", T("string") },
                { "picture", T("string", "its sheet, laid out exactly like the base's, 24 pixels to a unit") },
                { "pictures", new JObject
                {
                    { "type", "object" },
                    { "additionalProperties", T("string") },
                    { "description", "the base's other sheets by their object's name" },
                } },
                { "icon", T("string") },
                { "piece", T("object", "numbers over the base's ArmorPiece: head, torso, arms, legs, cut, stab, blunt, arrow, weight...") },
                { "points", Int("what it costs of a loadout's 100 points", 0, 100) },
            }, false);
            piece.Add("anyOf", new JArray(
                new JObject { { "required", new JArray("name", "base") } },
                new JObject { { "required", new JArray("changes") } }));

            // The body is closed and needs name and picture. paints items, voice and antenna are
            // closed too, and an antenna's root must give all four of down, up, left and right.
            var body = Obj("a whole body drawn instead of ours", new JObject
            {
                { "name", Pattern("^[A-Za-z0-9_]+$", "its own name") }, { "title", T("string") },
                { "picture", T("string", "a sheet laid out like ManBody (144 x 112), or 2, 3 or 4 times that size") },
                { "bald", T("boolean") }, { "blood", T("boolean") },
                { "size", Num("how big it stands beside a person of ours (1)", 0.6, 1.5) },
                { "paints", Arr(Obj(null, new JObject
                {
                    { "name", T("string") },
                    { "colour", Pattern("^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$", "#rrggbb") },
                }, false)) },
                { "voice", Obj(null, new JObject
                {
                    { "spot", Arr(T("string")) }, { "hurt", Arr(T("string")) }, { "death", Arr(T("string")) }
                }, false) },
                { "antenna", Obj("a stalk standing on the head or the body", new JObject
                {
                    { "picture", T("string") },
                    { "on", Enum(new[] { "head", "body" }) },
                    { "root", Obj(null, new JObject { { "down", Pixel(null) }, { "up", Pixel(null) }, { "left", Pixel(null) }, { "right", Pixel(null) } }, false, "down", "up", "left", "right") },
                    { "behind", Arr(Enum(new[] { "down", "up", "left", "right" })) },
                }, false, "picture", "root") },
            }, false, "name", "picture");

            // pieces is required, but only its presence is tested, since there is no minItems: an
            // empty list passes.
            var set = Obj("a whole outfit worn together", new JObject
            {
                { "title", T("string") },
                { "pieces", Arr(T("string")) },
            }, false, "pieces");

            // ^\S+$ rejects both an empty string and "two words".
            var command = Obj("a dev chat command dressing a player", new JObject
            {
                { "word", Pattern(@"^\S+$", "one word") }, { "what", T("string") },
                { "worn", Arr(T("string")) }, { "weapon", T("string") }, { "crystal", T("string") },
            }, false, "word");

            // attackers and ranks items are checked only for being objects; the keys named in
            // their descriptions are not checked.
            var siege = Obj("a game mode made from the Šášov siege", new JObject
            {
                { "name", T("string") }, { "title", T("string") }, { "note", T("string") },
                { "startLine", Int(null, 0) }, { "map", T("string") },
                { "attackers", Arr(T("object", "name, body, paint, weapon, offHand, clothes, carried, from, share, company, shape (Mob, Line, Loose), skill, notice")) },
                { "ranks", Arr(T("object", "kills, title, weapon, carried, pieces")) },
            }, false, "name");

            // places and patches items point into the patches schema, so checking a mod.json needs
            // that schema in the others dictionary.
            var mapRef = Obj("an arena map of the mod's own, over one of ours", new JObject
            {
                { "name", T("string") }, { "title", T("string") }, { "note", T("string") },
                { "scene", Enum(new[] { "ring", "sasov", "ford", "farm", "quarry", "yard" }, "the map of ours it is built over") },
                { "file", Pattern(@"\.map\.json$", "a map file of the mod") },
                { "places", Arr(new JObject { { "$ref", "https://schemas.example/modding/schemas/" + Patches + "#/$defs/entry" } }) },
                { "patches", Arr(new JObject { { "$ref", "https://schemas.example/modding/schemas/" + Patches + "#/$defs/entry" } }) },
            }, false, "name", "scene");

            // A requirement is a bare id string or a closed object with at least an id. "Core"
            // fails both forms because of its capital letter.
            var need = new JObject
            {
                { "anyOf", new JArray(
                    Pattern("^[a-z0-9_-]+$", "a mod's id"),
                    Obj(null, new JObject
                    {
                        { "id", Pattern("^[a-z0-9_-]+$", "a mod's id") },
                        { "version", T("string", "the least version it takes") },
                        { "workshop", new JObject { { "type", new JArray("integer", "string") } } },
                    }, false, "id")) },
            };

            // The type and properties are added after the parts are built, and the top level gets
            // no additionalProperties.
            s.Add("type", "object");
            s.Add("properties", props);
            // These keys are the names Ref uses. The mapRef object is stored as "map", which is
            // what the "maps" list points at.
            s.Add("$defs", new JObject
            {
                { "weapon", weapon }, { "piece", piece }, { "body", body }, { "set", set },
                { "command", command }, { "siege", siege }, { "map", mapRef }, { "need", need },
            });
            return s;
        }

        public static JObject PatchesSchema()
        {
            var s = Head(Patches, "patches", "A file of patch entries ([ ... ] or { \"patches\": [ ... ] }). An entry does one of patch, add, remove, place or build.");

            // What a path's address part is: one of the game's address prefixes.
            var prefix = "^(" + string.Join("|", PatchAddress.Prefixes.Select(p => Regex.Escape(p.TrimEnd('/')))) + ")/.+";

            // Every address pattern below shares prefix. It is built from PatchAddress.Prefixes:
            // each prefix loses its trailing slash and is regex-escaped, then the prefixes are
            // joined as alternatives before "/.+". An address must therefore begin with a known
            // prefix and have at least one character after the slash. If "item/" were a prefix,
            // "item/x" would match and "item/" alone would not.
            var entry = T("object", "one patch entry");
            var entryProps = new JObject
            {
                { "patch", Pattern(prefix, "changes one there is, by its address") },
                { "add", Pattern(prefix, "makes a new one, a copy of from") },
                { "remove", Pattern(prefix, "takes an RP row or a map object away; with path, a list's element") },
                { "place", Pattern("^(thing|item)/.+", "puts a thing (or an item) in a scene every time it loads") },
                { "build", Pattern(@"\.map\.json$", "builds a map file into one of our scenes") },
                { "from", Pattern(prefix, "what add copies") },
                { "set", T("object", "paths to values: Component.field, Child/Path:Component.field, list[2], list+, list-, active...") },
                { "file", T("string", "a dialogue's text, a file of the mod") },
                { "translations", new JObject
                {
                    { "type", "object" },
                    { "additionalProperties", T("string") },
                    { "description", "a dialogue's text in other languages" },
                } },
                { "path", T("string") }, { "paths", Arr(T("string")) },
                { "scene", T("string", "the scene a place or build entry is for") },
                { "at", Pixel("where it is placed, [x, y] in the scene") },
                { "id", T("string", "a placed one's own id") },
                { "count", Int("how many items", 1) },
                { "facing", Num("its turn in degrees", -360, 360) },
                { "note", T("string", "a comment") }, { "//", T("string", "a comment") },
            };
            // The entry is closed. A key misspelt "pach" is reported with "patch": both "patch"
            // and "path" are one edit away, and Near keeps the first one it meets.
            entry.Add("properties", entryProps);
            entry.Add("additionalProperties", false);
            // Exactly one of the five action keys must be present. An entry with both patch and
            // add fits two forms and gets "fits more than one of its forms". An entry with none of
            // them ties at one problem per form, so the nearest report is the first form's missing
            // "patch".
            entry.Add("oneOf", new JArray(
                new JObject { { "required", new JArray("patch") } },
                new JObject { { "required", new JArray("add") } },
                new JObject { { "required", new JArray("remove") } },
                new JObject { { "required", new JArray("place") } },
                new JObject { { "required", new JArray("build") } }));

            // Only entry lives in $defs. Mod and map files reach it by the full address, which
            // Resolve reduces to this file name.
            s.Add("$defs", new JObject { { "entry", entry } });
            // A patches file is an array of entries, a closed object whose patches key holds them,
            // or a single entry. This level has no type, so Check goes straight to anyOf. A file
            // that fits none of the forms gets one summary line and the nearest form's first
            // problem, not every fault.
            s.Add("anyOf", new JArray(Arr(Ref("entry")),
                Obj(null, new JObject
                {
                    { "$schema", T("string") },
                    { "patches", Arr(Ref("entry")) },
                }, false, "patches"),
                Ref("entry")));
            return s;
        }

        public static JObject GraphSchema()
        {
            var s = Head(Graph, "graph file", "A graph of a mod: nodes wired together, its variables, comment boxes, and functions.");

            // kind takes PinKind's names except Exec, each also in lower case, so a name passes in
            // its own casing or all lower case but not in other casings. value has only a
            // description, so any JSON passes there. scope follows VarScope the same way.
            var v = Obj("a variable", new JObject
            {
                { "name", T("string") },
                { "kind", Enum(Cased(System.Enum.GetNames(typeof(PinKind)).Where(k => k != "Exec")), "what it holds") },
                { "type", T("string", "for a thing or a list, the game's type (\"Player.Character\"); for a map, the value's kind or type") },
                { "key", T("string", "a map's key kind or type") },
                { "value", new JObject { { "description", "what it starts as" } } },
                { "saved", T("boolean", "kept in the game's save") },
                { "scope", Enum(Cased(System.Enum.GetNames(typeof(VarScope))), "graph (the default), local (one event's runs), mod (shared by the mod's graphs), thing (kept on each person or thing)") },
                { "owner", T("string", "a local's event node id") },
            }, false, "name");

            // The node pattern asks only for a lower-case word, a slash and at least one more
            // character; the listed node families are not each checked. pins runs from 0 to 16
            // inclusive.
            var node = Obj("a node", new JObject
            {
                { "id", T("string", "its own id in the graph") },
                { "node", Pattern("^[a-z]+/.+", "the kind of node: event/..., call/..., get/..., flow/..., math/..., text/..., list/..., var/get/<name>, var/set/<name>, var/op/<op>/<name>, fn/<mod>.<Name>, brain/...") },
                { "x", T("number") }, { "y", T("number") },
                { "values", T("object", "what is typed into its inputs, by pin name; things by address (\"thing/Longsword\")") },
                { "pins", Int("inputs added with + Add pin", 0, 16) },
                { "off", T("boolean", "switched off: a run passes straight through it") },
                { "comment", T("string") },
            }, false, "id", "node");

            // A wire is closed and needs all four of from, out, to and in. Whether those ids and
            // pins exist in the graph is not checked here.
            var wire = Obj("a wire from an output to an input", new JObject
            {
                { "from", T("string", "the node it leaves") }, { "out", T("string", "its output pin") },
                { "to", T("string", "the node it goes into") }, { "in", T("string", "its input pin") },
            }, false, "from", "out", "to", "in");

            // A comment box has no required keys, so {} passes.
            var comment = Obj("a comment box", new JObject
            {
                { "text", T("string") }, { "x", T("number") }, { "y", T("number") }, { "w", T("number") }, { "h", T("number") },
                { "node", T("string", "the node it points at") }, { "colour", T("string") },
            }, false);

            // A function: its interface and its graph, named fn/<Name>
            var fn = Obj("a function: a node kind fn/<mod id>.<name>", new JObject
            {
                { "name", Pattern("^[A-Za-z0-9_]+$", "its name") },
                { "title", T("string") }, { "note", T("string") }, { "category", T("string") },
                { "pure", T("boolean", "worked out when asked, with no run pins") },
                { "inputs", Arr(Ref("var")) }, { "outputs", Arr(Ref("var")) },
                { "vars", Arr(Ref("var")) },
                { "nodes", Arr(Ref("node")) }, { "wires", Arr(Ref("wire")) }, { "notes", Arr(Ref("note")) },
            }, false, "name");

            // Comment boxes are defined under "note", which is the key the notes lists use in
            // Ref("note").
            s.Add("$defs", new JObject { { "var", v }, { "node", node }, { "wire", wire }, { "note", comment }, { "function", fn } });
            s.Add("type", "object");
            // graph is Int(..., 1, 1), so a file with "graph": 2 gets "$.graph: over 1".
            s.Add("properties", new JObject
            {
                { "$schema", T("string", "this schema's address, for an editor") },
                { "graph", Int("the graph file format", 1, 1) },
                { "name", T("string") }, { "title", T("string") }, { "note", T("string") },
                { "vars", Arr(Ref("var")) }, { "nodes", Arr(Ref("node")) }, { "wires", Arr(Ref("wire")) }, { "notes", Arr(Ref("note")) },
                { "functions", Arr(Ref("function")) },
            });
            // Unlike mod.json, the graph file is closed at the top level, as are its definitions.
            s.Add("additionalProperties", false);
            return s;
        }

        public static JObject MapSchema()
        {
            var s = Head(Map, "map file", "A map of the map editor: the map of ours it is built over, its ground, its pieces and things.");

            // value holds JSON written as text, so Check sees only a string; what that string
            // contains is not checked here.
            var setting = Obj("a setting as a patch writes it", new JObject
            {
                { "path", T("string", "Component.field") }, { "value", T("string", "the value as JSON text") },
            }, false, "path");

            // The mode enum includes the empty string, which the description gives as auto. Only x
            // and y are required.
            var knot = Obj("a knot of a line", new JObject
            {
                { "x", T("number") }, { "y", T("number") }, { "inX", T("number") }, { "inY", T("number") }, { "outX", T("number") }, { "outY", T("number") },
                { "mode", Enum(new[] { "", "auto", "line", "mirror", "free" }, "auto (empty), line (a corner), mirror, free") },
            }, false, "x", "y");

            // at and values are both number lists; nothing here ties their lengths together.
            var data = Obj("numbers along a line at knot places", new JObject
            {
                { "key", T("string") }, { "at", Arr(T("number")) }, { "values", Arr(T("number")) },
            }, false, "key");

            var line = Obj("a line of knots", new JObject
            {
                { "closed", T("boolean") }, { "knots", Arr(Ref("knot")) }, { "data", Arr(Ref("data")) },
            }, false);

            // kind lists the ids of MapKinds.All, with repeats dropped by Enum.
            var piece = Obj("a piece: one of the game's own spline pieces", new JObject
            {
                { "id", Pattern("^[a-z0-9_]+$", "its own id") },
                { "kind", Enum(MapKinds.All.Select(k => k.Id), "what it is") },
                { "label", T("string") },
                { "x", T("number") }, { "y", T("number") }, { "turn", T("number") }, { "scale", T("number") },
                { "off", T("boolean") },
                { "lines", Arr(Ref("line")) }, { "set", Arr(Ref("set")) },
            }, false, "id", "kind");

            // The thing pattern joins MapText.ThingKinds, each without its trailing slash, as
            // alternatives and then asks for "/.+", in the same way as the patch prefix pattern.
            var thing = Obj("a thing made where the map is played", new JObject
            {
                { "id", Pattern("^[a-z0-9_]+$", "its own id") },
                { "thing", Pattern("^(" + string.Join("|", MapText.ThingKinds.Select(k => k.TrimEnd('/'))) + ")/.+", "prop/<kit name>, thing/<catalog>, item/<id>, beast/<kind>, person/<kind>") },
                { "x", T("number") }, { "y", T("number") }, { "turn", T("number") }, { "count", Int(null, 1) },
                { "off", T("boolean") }, { "set", Arr(Ref("set")) },
            }, false, "id", "thing");

            // "set" holds the setting definition, which both pieces and things use for their set
            // lists.
            s.Add("$defs", new JObject
            {
                { "set", setting },
                { "knot", knot },
                { "data", data },
                { "line", line }, { "piece", piece }, { "thing", thing },
            });
            s.Add("type", "object");
            // The scene enum repeats the six names used by mapRef in the mod schema.
            s.Add("properties", new JObject
            {
                { "$schema", T("string", "this schema's address, for an editor") },
                { "map", Int("the map file format", 1, 1) },
                { "name", T("string") }, { "title", T("string") }, { "note", T("string") },
                { "scene", Enum(new[] { "ring", "sasov", "ford", "farm", "quarry", "yard" }, "the map of ours it is built over") },
                { "bare", T("boolean", "our map's own world taken away") },
                { "halfW", T("number") }, { "halfH", T("number") }, { "x", T("number") }, { "y", T("number") },
                { "pieces", Arr(Ref("piece")) }, { "things", Arr(Ref("thing")) },
            });
            // The map file is closed at the top level, as is every one of its definitions.
            s.Add("additionalProperties", false);
            return s;
        }

        /// <summary>A brain file says which people, which parts of their brain the mod's functions stand in
        /// for, and what it switches off or adds to the game's own (brains/*.brain.json).</summary>
        public static JObject BrainSchema()
        {
            // The brain format, like the graph and map formats, is pinned to exactly 1 below.
            var s = Head(Brain, "brain file", "Which people, and which parts of their brain the mod's graph functions stand in for, switch off or add.");

            // An added activity needs a name and a score. before takes the Activity of each
            // BrainParts entry that has one, skipping nulls.
            var activity = Obj("an activity of the mod's own", new JObject
            {
                { "name", Pattern("^[A-Za-z0-9_]+$", "its name; in the game <mod id>.<name>") },
                { "title", T("string") },
                { "score", T("string", "the function saying how much it wants it, 0 to 1") },
                { "running", T("string") },
                { "begin", T("string") }, { "end", T("string") },
                { "before", Enum(BrainParts.All.Select(p => p.Activity).Where(a => a != null), "weighed before this activity of ours (Routine)") },
            }, false, "name", "score");

            // who is closed, and sides and roles take only names from BrainKind's lists.
            var who = Obj("which people: every list given must hold, any one entry of each", new JObject
            {
                { "kits", Arr(T("string")) },
                { "sides", Arr(Enum(BrainKind.SideNames)) },
                { "roles", Arr(Enum(BrainKind.RoleNames)) },
                { "tunings", Arr(T("string")) },
                { "names", Arr(T("string")) },
            }, false);

            s.Add("type", "object");
            // for takes either a who object or the constant "given". In use, propertyNames checks
            // each key against the part ids: a key "xyz" gives "$.use.xyz (name): "xyz" is none of
            // ...". Each value is still checked as a string through additionalProperties.
            s.Add("properties", new JObject
            {
                { "$schema", T("string", "this schema's address, for an editor") },
                { "brain", Int("the brain file format", 1, 1) },
                { "title", T("string") }, { "note", T("string") },
                { "for", new JObject
                {
                    { "anyOf", new JArray(who,
                        new JObject { { "const", "given" } }) },
                } },
                { "use", new JObject
                {
                    { "type", "object" },
                    { "propertyNames", Enum(BrainParts.All.Select(p => p.Id)) },
                    { "additionalProperties", T("string", "a function of the mod's graphs, by name, or fn/<mod>.<Name>") },
                    { "description", "a part to the function standing in for it" },
                } },
                { "off", Arr(Enum(Player.NpcMinds.Ours), "activities of ours switched off") },
                { "add", Arr(activity) },
                { "every", Num("how often they weigh up what to do, in seconds", 0.05, 5) },
                { "stickiness", Num("how much an activity under way has to be beaten by", 0, 1) },
            });
            // The brain file is closed at the top level.
            s.Add("additionalProperties", false);
            return s;
        }

        /// <summary>
        /// The same five file names, in the same order as All.
        /// </summary>
        public static readonly string[] Names = { Mod, Patches, Graph, Map, Brain };

        // ---------------------------------------------------------------------------
        // Checking a file against its schema
        // ---------------------------------------------------------------------------

        /// <summary>
        /// What is wrong with a file against its schema there: an empty list if it is
        /// not. References to another of the schemas are followed.
        /// </summary>
        public static List<string> Check(JToken value, JObject schema, IReadOnlyDictionary<string, JObject> others = null)
        {
            // Messages go into one list shared by the whole walk. A null others falls back to a
            // fresh All(), so a caller's schema can reference the built-in ones without passing
            // them.
            var problems = new List<string>();
            // The schema passed in is also the root that "#/..." references resolve against, and
            // "$" starts every message path.
            Check(value, schema, schema, others ?? All(), "$", problems);
            return problems;
        }

        private static void Check(JToken v, JObject s, JObject root, IReadOnlyDictionary<string, JObject> others,
            string at, List<string> problems)
        {
            // A $ref takes the place of every other keyword in the same object: once it is
            // followed, the return skips everything below.
            if (s["$ref"] is JValue reference)
            {
                // Resolve also gives the root the target came from, so references inside another
                // schema keep resolving against that schema.
                var (target, targetRoot) = Resolve((string)reference, root, others);
                // An unresolved reference is reported as a problem instead of throwing, and the
                // value under it goes unchecked.
                if (target == null) { problems.Add(at + ": no " + reference); return; }
                Check(v, target, targetRoot, others, at, problems);
                return;
            }

            // A type mismatch ends the check of this value at once, so a string given where an
            // object is expected yields one message, not one per missing key.
            if (s["type"] is JToken type && !TypeIs(v, type))
            {
                problems.Add(at + ": is not " + type.ToString(Formatting.None));
                return;
            }
            // enum and const add a message but do not return, so the checks below still run on the
            // same value.
            if (s["enum"] is JArray options && !options.Any(c => JToken.DeepEquals(c, v)))
            {
                problems.Add(at + ": " + v.ToString(Formatting.None) + " is none of " + Short(options));
            }
            if (s["const"] is JToken constant && !JToken.DeepEquals(constant, v))
            {
                problems.Add(at + ": is not " + constant.ToString(Formatting.None));
            }

            // A pattern applies only when the value really is a string; a number under a pattern
            // schema is left to the type check.
            if (v.Type == JTokenType.String && s["pattern"] is JValue pattern
                && !Regex.IsMatch((string)v, (string)pattern))
            {
                problems.Add(at + ": \"" + (string)v + "\" doesn't match " + pattern);
            }
            // Both JSON integers and floats are read as double, so 3 and 3.0 compare alike against
            // the bounds.
            if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
            {
                double n = v.Value<double>();
                if (s["minimum"] is JValue lo && n < lo.Value<double>()) { problems.Add(at + ": under " + lo); }
                if (s["maximum"] is JValue hi && n > hi.Value<double>()) { problems.Add(at + ": over " + hi); }
            }

            // Length limits are tested before the items, and each item's path gets its index, e.g.
            // "$.maps[2]".
            if (v is JArray list)
            {
                if (s["minItems"] is JValue min && list.Count < min.Value<int>()) { problems.Add(at + ": fewer than " + min + " items"); }
                if (s["maxItems"] is JValue max && list.Count > max.Value<int>()) { problems.Add(at + ": more than " + max + " items"); }
                if (s["items"] is JObject items)
                {
                    for (int i = 0; i < list.Count; i++) { Check(list[i], items, root, others, at + "[" + i + "]", problems); }
                }
            }

            if (v is JObject obj)
            {
                var properties = s["properties"] as JObject;
                // The JObject indexer returns null only for an absent key, so a key present with a
                // JSON null value counts as given.
                foreach (JToken required in s["required"] as JArray ?? new JArray())
                {
                    if (obj[(string)required] == null) { problems.Add(at + ": needs \"" + required + "\""); }
                }
                foreach (var property in obj.Properties())
                {
                    // A key's name is checked as a string value of its own, with " (name)" added
                    // to the path so the message tells the name apart from the value.
                    if (s["propertyNames"] is JObject names)
                    {
                        Check(new JValue(property.Name), names, root, others, at + "." + property.Name + " (name)", problems);
                    }
                    // A listed property wins. additionalProperties is consulted only for keys not
                    // in properties, either to reject them (false) or to check their values
                    // against a schema object.
                    if (properties?[property.Name] is JObject knows)
                    {
                        Check(property.Value, knows, root, others, at + "." + property.Name, problems);
                    }
                    else if (s["additionalProperties"] is JValue closed
                        && closed.Type == JTokenType.Boolean && !(bool)closed)
                    {
                        problems.Add(at + ": no key \"" + property.Name + "\"" + Near(property.Name, properties));
                    }
                    else if (s["additionalProperties"] is JObject anything)
                    {
                        Check(property.Value, anything, root, others, at + "." + property.Name, problems);
                    }
                }
            }

            // Each form is checked into its own fresh list through the short overload, so the
            // problems a failing form finds do not reach the caller's list; only the summary line
            // and the nearest hint do.
            if (s["anyOf"] is JArray any && !any.OfType<JObject>().Any(x => Check(v, x, root, others).Count == 0))
            {
                problems.Add(at + ": fits none of its forms" + Closest(v, any, root, others));
            }
            if (s["oneOf"] is JArray one)
            {
                // Forms are counted, not stopped at the first fit, so that a value fitting two
                // forms can be reported.
                int fits = one.OfType<JObject>().Count(x => Check(v, x, root, others).Count == 0);
                if (fits != 1) { problems.Add(at + (fits == 0 ? ": fits none of its forms" + Closest(v, one, root, others) : ": fits more than one of its forms")); }
            }
        }

        /// <summary>
        /// Runs a check into a new list with "$" as the path, for testing whether a value fits a
        /// form; the path prefix of these messages is discarded by Closest.
        /// </summary>
        private static List<string> Check(JToken v, JObject s, JObject root, IReadOnlyDictionary<string, JObject> others)
        {
            var problems = new List<string>();
            Check(v, s, root, others, "$", problems);
            return problems;
        }

        /// <summary>Of several forms a value can be, the first problem of the one with the fewest things wrong.</summary>
        private static string Closest(JToken v, JArray forms, JObject root, IReadOnlyDictionary<string, JObject> others)
        {
            // Ties keep the earlier form because the comparison is strict: forms with one problem
            // each report the first form's problem.
            List<string> best = null;
            foreach (var form in forms.OfType<JObject>())
            {
                var problems = Check(v, form, root, others);
                if (best == null || problems.Count < best.Count) { best = problems; }
            }
            // Every "$" is taken out of the chosen message, which turns "$: needs "base"" into ":
            // needs "base"" inside the parentheses. A form that fits leaves nothing to report, and
            // the hint is empty.
            return best != null && best.Count > 0 ? " (nearest: " + best[0].Replace("$", "") + ")" : "";
        }

        /// <summary>A reference as the schemas write them: to the schema itself ({"$ref": "#/$defs/map"}) or to another of the mod's schemas ({"$ref": "graph.schema.json#/$defs/node"}).</summary>
        private static (JObject, JObject) Resolve(string reference, JObject root, IReadOnlyDictionary<string, JObject> others)
        {
            // With no "#", path stays the whole reference and the StartsWith test below rejects
            // it.
            string file = null;
            string path = reference;
            // A "#" at position 0 marks a reference into the current root. A "#" further on splits
            // off a file part, which is looked up in others.
            int hash = reference.IndexOf('#');
            if (hash > 0)
            {
                file = reference.Substring(0, hash);
                path = reference.Substring(hash);
                // Only the part after the last "/" is kept, so a full $id address and a bare
                // "patches.schema.json" both reduce to the same key of All.
                file = file.Substring(file.LastIndexOf('/') + 1);
            }
            // A file name that is not a key of others leaves from null, and the reference then
            // resolves to nothing.
            JObject from = file == null ? root : others != null && others.TryGetValue(file, out var found) ? found : null;
            if (from == null || !path.StartsWith("#/", StringComparison.Ordinal)) { return (null, null); }

            JToken cur = from;
            // The segments after "#/" are walked as written, with no unescaping. A missing segment
            // turns cur null, and the null-conditional keeps later steps from throwing.
            foreach (string key in path.Substring(2).Split('/'))
            {
                // The cast to object selects the JToken indexer, which takes a property name on an
                // object.
                cur = cur?[(object)key];
            }
            return (cur as JObject, from);
        }

        /// <summary>Whether a value is the kind a schema's "type" names (an integer answers "number" too, as in JSON Schema).</summary>
        private static bool TypeIs(JToken v, JToken type)
        {
            // A type list passes when any one of its names matches; ["integer", "string"] accepts
            // both 5 and "5".
            if (type is JArray either) { return either.Any(t => TypeIs(v, t)); }
            switch ((string)type)
            {
                case "object": return v.Type == JTokenType.Object;
                case "array": return v.Type == JTokenType.Array;
                case "string": return v.Type == JTokenType.String;
                case "boolean": return v.Type == JTokenType.Boolean;
                case "null": return v.Type == JTokenType.Null;
                // A float with no fractional part passes as an integer: 3.0 passes and 3.5 fails.
                case "integer": return v.Type == JTokenType.Integer || (v.Type == JTokenType.Float && Math.Abs(v.Value<double>() % 1) < 1e-12);
                case "number": return v.Type == JTokenType.Integer || v.Type == JTokenType.Float;
            }
            // A type name not in the switch is not checked against, so any value passes it.
            return true;
        }

        private static string Short(JArray a)
        {
            // At most the first eight options are shown, so an enum of ten lists eight options
            // followed by "...".
            return a.Count <= 8
                ? string.Join(", ", a.Select(x => x.ToString(Formatting.None)))
                : string.Join(", ", a.Take(8).Select(x => x.ToString(Formatting.None))) + "...";
        }

        /// <summary>The name a bad key is likely to be: closest by spelling, within two edits.</summary>
        private static string Near(string name, JObject props)
        {
            // With no property list there is nothing to suggest.
            if (props == null) { return ""; }
            string best = null;
            // Starting at 3 with a strict comparison means only names within two edits are
            // suggested: "colr" against "colour" is two insertions, so "colour" is offered.
            int bestDistance = 3;
            foreach (var p in props.Properties())
            {
                // Both names are lowered first, so a key that differs only by case is at distance
                // 0 and its correctly cased name is suggested.
                int d = Distance(name.ToLowerInvariant(), p.Name.ToLowerInvariant());
                if (d < bestDistance) { bestDistance = d; best = p.Name; }
            }
            return best == null ? "" : " - did you mean \"" + best + "\"?";
        }

        private static int Distance(string a, string b)
        {
            // Levenshtein distance over a full (a.Length+1) by (b.Length+1) table: the first row
            // and column hold the cost of building either string from nothing.
            var row = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) { row[i, 0] = i; }
            for (int j = 0; j <= b.Length; j++) { row[0, j] = j; }
            // Each cell takes the cheapest of a deletion, an insertion, or a substitution that
            // costs nothing when the characters match. "kit" against "kits" ends at 1.
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    row[i, j] = Math.Min(Math.Min(row[i - 1, j] + 1, row[i, j - 1] + 1),
                        row[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            // The bottom-right cell is the edit count for the whole of both strings.
            return row[a.Length, b.Length];
        }
    }
}
