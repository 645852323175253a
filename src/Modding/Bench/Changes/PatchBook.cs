using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Changes
{
    /// <summary>
    /// Where a mod's changes live: the entries of its mod.json and of the patch files it names, and the save that writes them back
    /// where they came from.
    /// </summary>
    public sealed class PatchBook
    {
        /// <summary>Where a mod's own changes go unless they are said to go somewhere else.</summary>
        public const string Folder = "patches/";
        /// <summary>
        /// Where Home puts a new sheet when the manifest names no file of its own.
        /// </summary>
        public const string DefaultFile = Folder + "changes.json";
        /// <summary>The manifest's patch key.</summary>
        public const string Key = "patches";
        /// <summary>How many steps back are kept.</summary>
        public const int MostUndo = 100;

        /// <summary>Whether there is anything about to be lost, which is what asking before changing mods is about.</summary>
        public bool Unsaved
        {
            get
            {
                // One sheet with unsaved changes is enough. The mod.json sheet counts too, though
                // Save leaves writing it to whoever writes the manifest.
                foreach (PatchSheet sheet in Sheets)
                    if (sheet.Unsaved)
                        return true;

                return false;
            }
        }

        /// <summary>
        /// KindOf tries these in the order patch, add, remove, place. Unknown is an entry with none
        /// of those keys.
        /// </summary>
        public enum Kinds
        {
            Patch, Add, Remove, Place, Unknown
        }

        public readonly List<PatchSheet> Sheets = new List<PatchSheet>();

        /// <summary>
        /// Patch files of the mod that its manifest names and nothing here could open, with what was wrong, so that they are not mistaken
        /// for missing.
        /// </summary>
        public readonly List<string> Problems = new List<string>();


        /// <summary>
        /// The mod's, out of the manifest and the files it names, each file read through <paramref name="read"/>.
        /// </summary>
        public static PatchBook Read(JObject manifest, Func<string, string> read)
        {
            PatchBook book = new PatchBook();
            // No manifest, or no "patches" array in it, gives an empty book with no sheets and no
            // problems.
            JArray listed = manifest?[Key] as JArray;
            if (listed == null)
                return book;

            // All of the manifest's own entries go to one "mod.json" sheet. It is made where the
            // first of them stands among the listed files.
            PatchSheet home = null;
            foreach (JToken said in listed)
            {
                if (said is JObject inline)
                {
                    if (home == null)
                        book.Sheets.Add(home = new PatchSheet { File = "mod.json" });

                    home.Entries.Add(inline);
                    continue;
                }

                if (said.Type != JTokenType.String)
                    continue; // Not a patch at all.

                // Names are compared after Clean and without regard to case, so "Patches\A.json"
                // and "patches/a.json" are one file and only its first mention is read.
                string file = Clean((string)said);
                if (book.Sheet(file) != null)
                    continue;

                PatchSheet sheet = new PatchSheet { File = file };
                // read gives null for a file that is not there. The sheet is still added, with the
                // entries a new sheet starts with.
                string text = read(file);
                if (text != null)
                {
                    try
                    {
                        JToken parsed = JToken.Parse(text);
                        // The wrapped form {"patches": [...]} is remembered, so Save writes the
                        // file back the same way.
                        if (parsed is JObject envelope && envelope[Key] is JArray body)
                        {
                            sheet.Entries = body;
                            sheet.Wrapped = true;
                        }
                        else if (parsed is JArray list)
                        {
                            sheet.Entries = list;
                        }
                        else
                        {
                            // Any other JSON, such as a single object, is a problem, but the sheet
                            // still goes in the book so the file keeps its place in the list.
                            book.Problems.Add(file + " holds a list of entries: [ { ... }, ... ]");
                        }
                    }
                    catch (JsonReaderException broke)
                    {
                        // Only a JSON reading failure is caught here. An exception from read
                        // itself goes out to the caller.
                        book.Problems.Add(string.Format("{0} has a mistake on line {1}, near column {2}",
                                          file, broke.LineNumber, broke.LinePosition));
                    }
                }
                // A file that is not there at all is nobody's mistake here: the list names it, and the list is the whole of what is known.

                book.Sheets.Add(sheet);
            }

            return book;
        }

        /// <summary>With forward slashes and no leading slash, the way the manifest says it.</summary>
        public static string Clean(string file) => (file ?? "").Replace('\\', '/').TrimStart('/');
        public PatchSheet Sheet(string file)
        {
            foreach (PatchSheet sheet in Sheets)
                if (string.Equals(sheet.File, file, StringComparison.OrdinalIgnoreCase))
                    return sheet;

            return null;
        }

        /// <summary>Every entry of every sheet, which is what the hall shows as its rows.</summary>
        public IEnumerable<PatchEntry> Entries()
        {
            // Tokens in a sheet that are not objects stay in the file but are never made rows.
            foreach (PatchSheet sheet in Sheets)
                foreach (JToken said in sheet.Entries)
                    if (said is JObject body)
                        yield return new PatchEntry(sheet, body);
        }

        /// <summary>The entry a body is, if it is in the book at all.</summary>
        public PatchEntry Find(JObject body)
        {
            // Compared by reference, so a copy with the same content is not found, and the result
            // is then default(PatchEntry).
            foreach (PatchEntry entry in Entries())
                if (entry.Body == body)
                    return entry;

            return default(PatchEntry);
        }
        public static Kinds KindOf(JObject e)
        {
            if (e == null) return Kinds.Unknown;
            // A key holding a JSON null still counts, because the indexer gives a null token and
            // not C# null. An entry with both "patch" and "add" is a Patch.
            if (e["patch"] != null) return Kinds.Patch;
            if (e["add"]   != null) return Kinds.Add;
            if (e["remove"]!= null) return Kinds.Remove;
            if (e["place"] != null) return Kinds.Place;
            return Kinds.Unknown;
        }
        public static string Verb(Kinds k)
        {
            switch (k)
            {
                case Kinds.Patch:  return "patch";
                case Kinds.Add:    return "add";
                case Kinds.Remove: return "remove";
                case Kinds.Place:  return "place";
                default:           return null;
            }
        }
        public static string AddressOf(JObject e)
        {
            string v = Verb(KindOf(e));
            return v != null && e[v] is JValue a && a.Type == JTokenType.String ? (string)a : null;
        }

        /// <summary>
        /// Something a row can be called, out of the address of what it is about: its own name, not its namespace too.
        /// "asset/Items/Blink" is Items › Blink, and a row that cannot be called anything else is its address, whole.
        /// </summary>
        public static string Title(string address)
        {
            if (string.IsNullOrEmpty(address))
                return "(nothing)";

            // Only the first slash parts the kind from the rest: "tag/A/B" gives "A/B", while
            // "asset/Items/Blink" gives "Items › Blink".
            int slash = address.IndexOf('/');
            if (slash < 0)
                return address;

            string kind = address.Substring(0, slash);
            string rest = address.Substring(slash + 1);

            return kind == "asset" || kind == "rp" || kind == "map"
                ? rest.Replace("/", " › ")
                : rest;
        }
        public static string Says(JObject e)
        {
            // This counts keys of "set", not elements, so "tags+" with three elements is one
            // change.
            int changes = (e?["set"] as JObject)?.Count ?? 0;
            string counted = changes == 1 ? "1 change" : changes + " changes";

            switch (KindOf(e))
            {
                case Kinds.Patch:
                    return changes == 0 ? "changes nothing yet" : counted;
                case Kinds.Add:
                    return (e["from"] is JValue f && f.Type == JTokenType.String ? "a copy of " + Title((string)f) : "new")
                         + (changes > 0 ? ", " + counted : "");
                case Kinds.Remove:
                    return e["path"] == null && e["paths"] == null ? "taken out" : "parts taken out";
                case Kinds.Place:
                    return "placed in " + ((string)e["scene"] ?? "?");
                default:
                    return "says nothing it does";
            }
        }

        /// <summary>
        /// The steps back and forth: each a copy of every sheet's file, entries and wrapping, in the sheets' order.
        /// </summary>
        private readonly List<JArray> _undo = new List<JArray>();
        private readonly List<JArray> _redo = new List<JArray>();
        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        /// <summary>
        /// Entries are deep-cloned, so later edits to the live sheets never reach a step already
        /// kept.
        /// </summary>
        private JArray Snapshot()
        {
            JArray all = new JArray();
            foreach (PatchSheet sheet in Sheets)
                all.Add(new JObject
                {
                    ["file"]    = sheet.File,
                    ["entries"] = sheet.Entries.DeepClone(),
                    ["wrapped"] = sheet.Wrapped
                });
            return all;
        }
        private void Restore(JArray all)
        {
            // The sheets that are still there are the same objects, so whatever holds one of them keeps holding the right one.
            Dictionary<string, PatchSheet> have = new Dictionary<string, PatchSheet>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchSheet sheet in Sheets)
                have[sheet.File] = sheet;

            // A sheet named in the step but not held now is made anew. A sheet held now but not in
            // the step drops out of the book. Problems are part of no step.
            Sheets.Clear();
            foreach (JToken of in all)
            {
                string file = (string)of["file"];
                PatchSheet sheet = have.TryGetValue(file, out PatchSheet old) ? old : new PatchSheet { File = file };
                sheet.Entries = (JArray)of["entries"].DeepClone();
                sheet.Wrapped = (bool)of["wrapped"];

                // A step back or forth is a change the disk does not have yet. A file that could not be read is left as it is on disk.
                if (!Broken(sheet))
                    sheet.Unsaved = true;
                Sheets.Add(sheet);
            }
        }

        /// <summary>One step about to be made: the state before it is what Undo lands on.</summary>
        public void Mark()
        {
            // Call this before the change: the snapshot is the state Undo goes back to.
            _undo.Add(Snapshot());
            // At 101 steps the oldest is dropped, so at most 100 are kept.
            if (_undo.Count > MostUndo) _undo.RemoveAt(0);
            _redo.Clear();
        }
        /// <summary>A step that made no difference is not undone over.</summary>
        public void Unmark()
        {
            // Only the undo step goes. The redo steps that Mark cleared do not come back.
            if (_undo.Count > 0)
                _undo.RemoveAt(_undo.Count - 1);
        }
        public bool Undo() => Step(_undo, _redo);
        public bool Redo() => Step(_redo, _undo);
        private bool Step(List<JArray> from, List<JArray> to)
        {
            if (from.Count == 0)
                return false;
            // The present state goes onto the other list first, so an Undo followed by a Redo
            // lands back on it.
            to.Add(Snapshot());
            JArray back = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            Restore(back);
            return true;
        }

        /// <summary>
        /// Somewhere for an own change to go: the first sheet that is a file of its own, or the changes file, made now for the purpose.
        /// </summary>
        public PatchSheet Home()
        {
            // Inline sheets are passed over. The first file sheet in order wins, unless
            // Read found a problem with it.
            foreach (PatchSheet sheet in Sheets)
                if (!sheet.Inline && !Broken(sheet))
                    return sheet;

            // The new sheet is added last and marked unsaved, so the next Save writes it and lists
            // it in the manifest.
            string file = DefaultFile;
            for (int n = 2; Sheet(file) != null; n++)
                file = Folder + "changes" + n + ".json";
            PatchSheet made = new PatchSheet { File = file, Unsaved = true };
            Sheets.Add(made);
            return made;
        }

        /// <summary>Whether Read found a problem with the sheet's file.</summary>
        private bool Broken(PatchSheet sheet)
        {
            foreach (string problem in Problems)
                if (problem.StartsWith(sheet.File + " has a mistake on line ", StringComparison.Ordinal)
                    || problem == sheet.File + " holds a list of entries: [ { ... }, ... ]")
                    return true;

            return false;
        }

        /// <summary>A new entry of the kind, about the address, in the sheet given or else in Home.</summary>
        public PatchEntry Make(Kinds kind, string address, PatchSheet sheet = null, string from = null, string scene = null)
        {
            if (sheet == null)
                sheet = Home();

            JObject body = new JObject();
            switch (kind)
            {
                case Kinds.Patch:  body["patch"] = address; body["set"] = new JObject();     break;
                case Kinds.Add:    body["add"] = address;  if (from != null) body["from"] = from; body["set"] = new JObject(); break;
                case Kinds.Remove: body["remove"] = address; break;
                case Kinds.Place:  body["place"] = address; body["scene"] = scene ?? "MainGame"; body["at"] = new JArray(0, 0); break;
                default: throw new ArgumentException("no kind");
            }

            sheet.Entries.Add(body);
            sheet.Unsaved = true;

            return new PatchEntry(sheet, body);
        }
        public bool Delete(PatchEntry e)
        {
            // This is false for a null entry, or for one whose body is no longer in its sheet: one
            // already deleted, or one that Undo replaced with a clone.
            if (e.IsNull || !e.Sheet.Entries.Remove(e.Body))
                return false;

            e.Sheet.Unsaved = true;
            return true;
        }
        public PatchEntry Duplicate(PatchEntry e)
        {
            JObject copy = (JObject)e.Body.DeepClone();
            // The copy goes right after the original and keeps its address, so two entries now
            // speak of the same thing.
            e.Sheet.Entries.Insert(e.Index + 1, copy);
            e.Sheet.Unsaved = true;

            return new PatchEntry(e.Sheet, copy);
        }

        /// <summary>
        /// The patch address an addition ought to say if nothing in the mod has that one yet: the thing it is a copy of, said again under
        /// a name of its own. "asset/Items/Arrow" becomes "asset/Items/MyArrow", and a second copy is not given the name that is taken.
        /// </summary>
        public string FreeAddress(string from, string mod)
        {
            // Everything up to the last slash is kept as the subject. Without a slash the subject
            // is "thing/", and a null from gives "thing/MyThing".
            int slash = from?.LastIndexOf('/') ?? -1;
            string subject  = slash >= 0 ? from.Substring(0, slash + 1) : "thing/";
            string namesake = slash >= 0 ? from.Substring(slash + 1)     : from ?? "Thing";

            string wanted = subject + "My" + namesake;
            string tried = wanted;
            // Numbers start at 2: "MyArrow", then "MyArrow2", then "MyArrow3", until one that no
            // entry uses.
            for (int n = 2; Taken(tried); n++)
                tried = wanted + n.ToString(CultureInfo.InvariantCulture);

            return tried;
        }
        /// <summary>
        /// Case counts here: "asset/Items/myarrow" does not take "asset/Items/MyArrow".
        /// </summary>
        private bool Taken(string address)
        {
            foreach (PatchEntry entry in Entries())
                if (string.Equals(AddressOf(entry.Body), address, StringComparison.Ordinal))
                    return true;

            return false;
        }

        public static void Touch(PatchEntry e) => e.Sheet.Unsaved = true;

        // Fields of an entry, as keys of its "set".

        public static JToken Get(PatchEntry e, string key) => e.Body["set"] is JObject set ? set[key] : null;
        public static bool   Sets(PatchEntry e, string key) => Get(e, key) != null;
        /// <summary>
        /// A JSON null token is not C# null, so it is written as a null value rather than taking
        /// the field out.
        /// </summary>
        public static void Set(PatchEntry e, string key, JToken value)
        {
            // No value is not written as a null: the field is taken out instead.
            if (value == null) { Unset(e, key); return; }

            // A "set" that is missing, or is not an object, is replaced by an empty object.
            JObject set = e.Body["set"] as JObject;
            if (set == null)
                e.Body["set"] = set = new JObject();

            set[key] = value;
            e.Sheet.Unsaved = true;
        }
        public static void Unset(PatchEntry e, string key)
        {
            if (e.Body["set"] is JObject set && set.Remove(key))
                e.Sheet.Unsaved = true;
        }

        /// <summary>
        /// The keys that carry a field's values: the field itself, and the keys laid over it by what is added ("+"), what is taken
        /// away ("-"), its own fields (".") and its slots ("[5]").
        /// </summary>
        public static List<string> Under(PatchEntry e, string key)
        {
            // With key "tags", the keys "tags", "tags+", "tags-", "tags.color" and "tags[5]" are
            // its own; "tagsOld" is not.
            List<string> keys = new List<string>();
            if (e.Body["set"] is JObject set)
                foreach (JProperty name in set.Properties())
                    if (name.Name == key || name.Name.Length > key.Length && name.Name.StartsWith(key, StringComparison.Ordinal)
                                               && name.Name[key.Length] is '+' or '-' or '.' or '[')
                        keys.Add(name.Name);

            return keys;
        }
        public static bool Reset(PatchEntry e, string key)
        {
            bool done = false;
            if (e.Body["set"] is JObject set)
                foreach (string k in Under(e, key))
                    done |= set.Remove(k);

            if (done)
                e.Sheet.Unsaved = true;

            return done;
        }

        // One element of a list. Adding and taking away go to the field's "+" and "-" keys.

        public static void ListAdd(PatchEntry e, string key, JToken item)
            => Append(e, key + "+", item);

        /// <param name="added">Whether the element is one this mod adds: then it is taken back out of what adds it, if it is there, rather than put down to be taken out.</param>
        public static void ListRemove(PatchEntry e, string key, JToken item, bool added)
        {
            // Only the first equal element of "+" comes out. If none is equal, the element is put
            // down to be taken out after all.
            if (added && Get(e, key + "+") is JArray mine)
            {
                for (int i = 0; i < mine.Count; i++)
                {
                    if (JToken.DeepEquals(mine[i], item))
                    {
                        mine.RemoveAt(i);
                        if (mine.Count == 0)
                            Unset(e, key + "+");

                        e.Sheet.Unsaved = true;
                        return;
                    }
                }
            }

            // It is put down as a match, not as the whole element, so it still finds the element
            // after the element's other fields change.
            Append(e, key + "-", Match(item));
        }

        /// <summary>What of an element has to match for it to be taken out: its id, else its name, else all of it.</summary>
        public static JToken Match(JToken item)
        {
            if (item is JObject o)
            {
                JObject match = new JObject();
                // An id wins over a name. An id or name that is a JSON null, an object or a list
                // is passed over.
                if (o["id"] is JValue id && id.Value != null)
                    match["id"] = id.DeepClone();
                else if (o["name"] is JValue name && name.Value != null)
                    match["name"] = name.DeepClone();
                else
                    return item.DeepClone(); // Unnamed: all of it is the only thing it is known by.

                return match;
            }

            // A value in a list of them is itself.
            return item.DeepClone();
        }

        /// <summary>
        /// One element of a list put in its slot, so that the rest of the list is left as it is.
        /// </summary>
        public static void ListSet(PatchEntry e, string key, int index, JToken value)
            => Set(e, key + "[" + index.ToString(CultureInfo.InvariantCulture) + "]", value);

        /// <summary>A list ordered by hand: everything that had been said about it is dropped, and the whole list is written instead.</summary>
        public static void ListOrder(PatchEntry e, string key, JArray whole)
        {
            // Reset comes first, so no slot, "+" or "-" key is laid over the new whole list.
            Reset(e, key);
            Set(e, key, whole);
        }

        /// <summary>What is seen of a list after this entry's changes: the list it sets, else ours, else an empty one, with its slots, removals and additions applied. A copy.</summary>
        public static JArray Seen(PatchEntry e, string key, JArray ours)
        {
            // Slots apply to the base list first, then removals, then additions, so a slot never
            // points at an added element. With base [a, b, c], "tags[-1]": z, "tags-": [b] and
            // "tags+": [d], the result is [a, z, d].
            JArray list = (JArray)((Get(e, key) as JArray) ?? ours ?? new JArray()).DeepClone();

            // Slots by number; a negative one counts from the end.

            if (e.Body["set"] is JObject set)
            {
                foreach (JProperty found in set.Properties())
                {
                    if (!found.Name.StartsWith(key + "[", StringComparison.Ordinal) || !found.Name.EndsWith("]", StringComparison.Ordinal))
                        continue;
                    if (!int.TryParse(found.Name.Substring(key.Length + 1, found.Name.Length - key.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot))
                        continue;

                    // -1 is the last element. A slot still outside the list after this is passed
                    // over, and the list is not grown to reach it.
                    if (slot < 0) slot += list.Count;
                    if (slot >= 0 && slot < list.Count)
                        list[slot] = found.Value.DeepClone();
                }
            }

            // Every element that matches an item is removed, not just the first.
            if (Get(e, key + "-") is JArray taken)
            {
                foreach (JToken item in taken)
                    for (int i = list.Count - 1; i >= 0; i --)
                        if (Matches(list[i], item))
                            list.RemoveAt(i);
            }

            if (Get(e, key + "+") is JArray made)
            {
                foreach (JToken item in made)
                    list.Add(item.DeepClone());
            }

            return list;
        }
        /// <summary>
        /// A match of more than one property, or of one that is neither id nor name, has to equal
        /// the element whole.
        /// </summary>
        private static bool Matches(JToken element, JToken given)
        {
            if (JToken.DeepEquals(element, given))
                return true;

            // A match written as the element's id or name alone matches every element with that id or name.
            return element is JObject o && given is JObject match && match.Count == 1
                && match.Properties() is var names && (names.First().Name == "id" || names.First().Name == "name")
                && o[names.First().Name] is JToken value && JToken.DeepEquals(value, names.First().Value);
        }

        /// <summary>
        /// A key that holds something other than a list is replaced by a new list.
        /// </summary>
        private static void Append(PatchEntry e, string key, JToken item)
        {
            if (Get(e, key) is not JArray list)
                Set(e, key, list = new JArray());

            list.Add(item);
            e.Sheet.Unsaved = true;
        }

        /// <summary>The lines of told that are about this entry, without the entry's label in front of them.</summary>
        public static List<string> ProblemsOf(PatchEntry e, IEnumerable<string> told)
        {
            // The label must be followed by exactly ": " and must match in case. Null lines are
            // skipped.
            List<string> of = new List<string>();
            string start = e.Label + ": ";
            if (told != null)
                foreach (string problem in told)
                    if (problem != null && problem.StartsWith(start, StringComparison.Ordinal))
                        of.Add(problem.Substring(start.Length));

            return of;
        }

        /// <summary>What a problem line is about: the first text between quotes in it, if there is any.</summary>
        public static string KeyOf(string problem)
        {
            // 'x: "tags" is not a list' gives "tags". No quote, a single quote, or two quotes with
            // nothing between them give null.
            int open = problem.IndexOf("\"", StringComparison.Ordinal);
            if (open < 0)
                return null;

            int close = problem.IndexOf("\"", open + 1, StringComparison.Ordinal);
            return close > open + 1 ? problem.Substring(open + 1, close - open - 1) : null;
        }

        /// <summary>
        /// The mod's patches out of the book, written where they came from and nowhere else. Unsaved patch files are written through
        /// <paramref name="write"/>; the manifest's list is the mod.json's own entries, then the files, and is only put down when it differs.
        /// True where the manifest has something to save.
        /// </summary>
        public bool Save(JObject manifest, Action<string, string> write)
        {
            bool wrote = false;
            foreach (PatchSheet sheet in Sheets)
            {
                // The mod.json sheet is never written as a file of its own: its entries go back
                // inside the manifest.
                if (sheet.Inline || !sheet.Unsaved)
                    continue;

                JToken said = sheet.Wrapped ? (JToken)new JObject { [Key] = sheet.Entries } : sheet.Entries;
                // Unsaved is cleared only after write returns, so a write that throws leaves the
                // sheet to be saved again.
                write(sheet.File, said.ToString(Formatting.Indented, Array.Empty<JsonConverter>()));
                sheet.Unsaved = false;
            }

            // The list: the mod.json's entries, in place, then the files in the order of the sheets.
            JArray now = new JArray();
            // The mod.json entries are put ahead of all files, wherever they stood among them
            // before.
            if (Sheet("mod.json") is PatchSheet inline)
                foreach (JToken token in inline.Entries)
                    now.Add(token);

            // A file sheet is listed even when it has no entries or could not be read.
            foreach (PatchSheet sheet in Sheets)
                if (!sheet.Inline)
                    now.Add(sheet.File);

            // The list is in the manifest only while there is one: removing the last changes takes it out too.
            JToken had = manifest[Key];
            if (now.Count == 0)
            {
                if (had != null)
                {
                    manifest.Remove(Key);
                    wrote = true;
                }
            }
            else if (!(had is JArray before) || !JToken.DeepEquals(before, now))
            {
                manifest[Key] = now;
                wrote = true;
            }

            // The mod.json's own entries are saved with the manifest, whether or not the list changed.
            if (Sheet("mod.json") is PatchSheet own && own.Unsaved)
            {
                own.Unsaved = false;
                wrote = true;
            }

            // True means the caller still has to write the manifest. The file sheets are already
            // written.
            return wrote;
        }
    }
}
