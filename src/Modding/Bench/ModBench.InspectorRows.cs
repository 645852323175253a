/*
 * Builds the bench inspector's rows for the mod entry being edited (hand and blow marks, blow
 * width, armour sheets, one row per base field) and the list of base prefabs an entry can start
 * from. Rows write into the JSON entry `_entry` and keep in it only what differs from the base
 * prefab; each change calls `_project.Changed()` and then the refresh calls. Base values come from
 * dumping the base prefab's components, cached per base and group in `_dumps`. Clean trims a
 * stored entry by the same rule, and Bases reads the content catalog once per kind and keeps the
 * sorted result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Firearms;
using Modes.Brawl;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>
        /// Adds the section for the grip, off-grip and edge marks and the blow width, reading each
        /// from `_entry` and showing fallback wording where the entry holds none.
        /// </summary>
        private void Hands()
        {
            var section = BenchLook.Section("Hands and blow");
            // Formats a point as "x, y", or gives null so each caller's ?? wording is shown
            // instead.
            string P(Vector2Int? p) => p is { } v
                ? v.x + ", " + v.y
                : (string)null;
            // One mark's row: set it on the picture, or take a stored one back to the base's.
            void PointRow(string label, string text, PixelCanvas.Tool tool, string key)
            {
                VisualElement line = BenchLook.Box("b-pointrow");
                line.Add(BenchLook.Text(label));
                // Text starting with a digit is a stored coordinate and is shown mono; anything
                // else is fallback wording and is shown faint.
                line.Add(text.Length > 0 && char.IsDigit(text[0]) ?
                    BenchLook.Text(text, "b-val", "mono") : BenchLook.Text(text, "b-val", "faint"));
                Button pick = BenchLook.Btn(null, () => SetTool(tool), tool == PixelCanvas.Tool.Edge ? "edge" : tool == PixelCanvas.Tool.Grip ? "grip" : "offgrip", "sm ghost");
                pick.tooltip = "Set it on the picture";
                line.Add(pick);
                // A back button is shown only when a key is given and the entry holds it, so the
                // Hand row, passed a null key, never gets one.
                if (key != null && _entry[key] != null)
                {
                    Button back = BenchLook.Btn(null, () =>
                    {
                        // Removing the key makes the base's value apply again; the calls after it
                        // redraw marks and rebuild the inspector from the changed entry.
                        _entry.Remove(key);
                        _project.Changed();
                        Marks();
                        Later();
                        Inspector();
                        State();
                    }, "x", "sm ghost");
                    back.tooltip = "Back to the base's";
                    line.Add(back);
                }
                section.Add(line);
            }
            PointRow("Hand", P(ModRead.Pixel(_entry, "grip")) ?? "where the base's is", PixelCanvas.Tool.Grip, null);
            PointRow("Other hand", P(ModRead.Pixel(_entry, "offGrip")) ?? "as far as on the base", PixelCanvas.Tool.OffGrip, "offGrip");
            // The edge is a pair of points, shown as "a  to  b".
            PointRow("Blow", ModRead.Line(_entry, "edge") is { } line
                ? P(line.Item1) + "  to  " + P(line.Item2)
                : "to the tip of the blade", PixelCanvas.Tool.Edge, "edge");
            // A null token means the base's width applies; the text field is then left empty with
            // a placeholder.
            var given = _entry["edgeWidth"];
            var row = BenchLook.Box("b-shot-row");
            // The method group resolves to Edge(string), so typed text goes through the
            // empty-or-positive check.
            VisualElement width = BenchLook.Field(given == null ? "" : ((float)given).ToString(CultureInfo.InvariantCulture), Edge, false, true);
            width.AddToClassList("num");
            ((TextField)width).textEdition.placeholder = "the base's";
            var caption = BenchLook.Text("Blow width, px");
            caption.tooltip = "How wide the blow reaches either side of the line it is laid along";
            row.Add(caption);
            // The slider runs from 1 to 48 and starts at the stored width, or at the canvas's
            // current edge width when none is stored.
            var slider = new BenchSlider(1, 48, given == null ? _canvas.EdgeWidth : (float)given, null, null, 1, true, true);
            // While dragging only the text is updated, without notifying; the entry is written
            // once, when the slider reports Set.
            slider.Moving += value => ((TextField)width).SetValueWithoutNotify(BenchSlider.Shown(value, 1));
            slider.Set += value => Edge((float)value);
            row.Add(slider);
            row.Add(width);
            section.Add(row);
            _inspector.Add(section);
        }

        /// <summary>The blow width as typed: empty takes it back to the base's, a number above zero sets it.</summary>
        private void Edge(string text)
        {
            // Zero, negative or unparsable text returns before `_project.Changed()`, so "0" or
            // "abc" leaves the entry as it was.
            if (string.IsNullOrWhiteSpace(text)) _entry.Remove("edgeWidth");
            else if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float px) && px > 0) _entry["edgeWidth"] = px;
            else return;
            _project.Changed();
            Marks();
            Later();
            State();
        }

        /// <summary>The blow width as slid: stored whole, with to-even rounding.</summary>
        private void Edge(float px)
        {
            // Math.Round with no mode rounds halves to even: 2.5 is stored as 2, 3.5 as 4.
            _entry["edgeWidth"] = (int)Math.Round(px);
            _project.Changed();
            Marks();
            Later();
            State();
        }

        /// <summary>
        /// Adds one row per armour slot of the prefab, each with a pen that opens that slot's
        /// picture; a null prefab adds no section.
        /// </summary>
        private void Sheets(GameObject prefab)
        {
            if (prefab == null) return;
            var section = BenchLook.Section("Sheets");
            foreach (var (name, _) in ModArmour.Slots(prefab))
            {
                // The "picture" slot reads the entry's top-level "picture"; every other slot reads
                // its name inside the "pictures" object, null when either is missing.
                var picture = name == "picture"
                    ? _entry.Value<string>("picture")
                    : (_entry["pictures"] as JObject)?.Value<string>(name);
                var row = BenchLook.Box("b-pointrow");
                row.Add(BenchLook.Text(name == "picture" ? "Main" : name));
                row.Add(BenchLook.Text(picture ?? "left off", picture != null ? "b-val" : "faint", "mono"));
                var name_ = name;
                var pen = BenchLook.Btn(null, () =>
                {
                    // The chosen slot is set before ShowPicture is called.
                    _slot = name_;
                    ShowPicture(false);
                }, "pen", "sm ghost");
                pen.tooltip = "Draw it";
                row.Add(pen);
                section.Add(row);
            }
            section.Add(BenchLook.Text("Each sheet takes a dye of its own", "b-hint"));
            _inspector.Add(section);
        }

        /// <summary>
        /// The base prefab's component for a group, or null.
        /// </summary>
        private UnityEngine.Object Part(string group) => PartOf(BasePrefab(), group);

        /// <summary>
        /// Maps a group name to its component type, searched among children including inactive
        /// ones; an unknown group or null prefab gives null.
        /// </summary>
        private static UnityEngine.Object PartOf(GameObject prefab, string group)
        {
            if (prefab == null) return null;
            return group switch
            {
                "weapon" => prefab.GetComponentInChildren<ProceduralWeapon>(true),
                "hit" => prefab.GetComponentInChildren<WeaponDamage>(true),
                "pickup" => prefab.GetComponentInChildren<WeaponPickup>(true),
                "piece" => prefab.GetComponentInChildren<ArmorPiece>(true),
                _ => null
            };
        }

        /// <summary>
        /// Strips from each group object of a stored entry the fields equal to the original
        /// prefab's values, and drops groups left empty.
        /// </summary>
        private static void Clean(JObject e)
        {
            var prefab = BaseOf(e) is { } id ? Mods.OriginalOf(id) : null;
            foreach (var group in Groups)
            {
                // Groups that are missing or not objects are skipped; groups whose original part
                // is not found are tidied but keep all their fields.
                if (e[group] is not JObject own) continue;
                ModFields.Tidy(own);
                var original = PartOf(prefab, group);
                if (original == null) continue;
                var dict = ModFields.Dump(original);
                // The properties are copied into a list first because removing them while
                // enumerating the live collection would break the loop.
                foreach (var p in new List<JProperty>(own.Properties()))
                    if (dict[p.Name] is { } old && ModFields.Same(p.Value, old)) p.Remove();
                if (own.Count == 0) e.Remove(group);
            }
        }

        /// <summary>
        /// One field kept inside a group object of the entry. Setting it to the base's value, or
        /// clearing it, takes it out again, and the group with it once it is empty.
        /// </summary>
        private void Alter(string group, string field, JToken value)
        {
            // Clearing and setting back to the base's value are one case: with base damage 10,
            // setting 10 removes the field just as null does.
            if (value == null || ModFields.Same(value, Dump(group)[field]))
            {
                if (_entry[group] is JObject had)
                {
                    had.Remove(field);
                    if (had.Count == 0) _entry.Remove(group);
                }
            }
            else
            {
                // The group object is created when missing or when the key holds something that is
                // not an object.
                if (_entry[group] is not JObject into) _entry[group] = into = new JObject();
                into[field] = value;
            }
            _project.Changed();
            Later();
            State();
        }

        /// <summary>A fraction as stored: four places, so float noise does not show in the file.</summary>
        private static double Round(float v) => Math.Round(v, 4);

        /// <summary>
        /// The base's values for a group, keyed "base|group" in `_dumps`; when the part is missing
        /// an empty object is cached, so every field looks unset at base.
        /// </summary>
        private JObject Dump(string group)
        {
            var key = BaseOf(_entry) + "|" + group;
            if (_dumps.TryGetValue(key, out var done)) return done;
            var live = Part(group);
            return _dumps[key] = live != null ? ModFields.Dump(live) : new JObject();
        }

        /// <summary>
        /// Builds an editor row for one field, chosen by the field's type; gives null when
        /// ModFields.TypeOf knows no type, and callers skip such fields.
        /// </summary>
        private VisualElement Number(string group, string field, string label, bool slider = false)
        {
            var one = Part(group);
            var type = ModFields.TypeOf(one, field);
            if (type == null) return null;
            var basic = Dump(group)[field];
            var set = (_entry[group] as JObject)?[field];
            var row = BenchLook.Box("b-field-row");
            // The "set" class marks rows whose value is the entry's own rather than the base's.
            row.EnableInClassList("set", set != null);
            var l = BenchLook.Text(label);
            // The tooltip ends with the "group.field" path, after the explanation when there is
            // one.
            l.tooltip = Explain(group, field) is { } said ? said + "\n" + group + "." + field : group + "." + field;
            row.Add(l);
            var whole = row;
            var from = set ?? basic;
            if (type.IsEnum)
            {
                var names = Enum.GetNames(type);
                var values = Ints(type);
                // The shown choice is found by integer value or by enum name. Any other token shows
                // the first name, and an unmatched value shows "?".
                var at = from is { Type: JTokenType.Integer } v ? Array.IndexOf(values, (int)v)
                    : from is { Type: JTokenType.String } s ? Array.IndexOf(names, (string)s) : 0;
                // Declared first so the click handler can refer to the button itself.
                Button pick = null;
                pick = BenchLook.Btn(at >= 0 && at < names.Length ? ModRead.Spaced(names[at]) : "?", () =>
                {
                    BenchMenu.Show(_root, pick, Array.ConvertAll(names, ModRead.Spaced), at, got =>
                    {
                        at = got;
                        pick.text = ModRead.Spaced(names[got]);
                        // The choice is stored as the enum name, not its integer value.
                        Alter(group, field, new JValue(names[got]));
                    });
                }, "chev", "sm drop");
                pick.style.width = 150;
                row.Add(pick);
            }
            else if (type == typeof(bool))
            {
                // Any token that is not a boolean, including a missing one, shows "No".
                var now = from is { Type: JTokenType.Boolean } v && (bool)v;
                row.Add(BenchLook.Seg(new[] { "No", "Yes" }, now ? 1 : 0, index =>
                    Alter(group, field, new JValue(index == 1))));
            }
            else if (type == typeof(Color))
            {
                // Colours are stored as an object of r, g, b and a fractions; r=1, g=0, b=0, a=1
                // shows "#FF0000FF". A non-object gives empty text and leaves the swatch
                // uncoloured.
                var hex = from is JObject c
                    ? "#" + ColorUtility.ToHtmlStringRGBA(new Color((float)c["r"], (float)c["g"], (float)c["b"], (float)c["a"]))
                    : "";
                var swatch = BenchLook.Box("b-swatch");
                if (ColorUtility.TryParseHtmlString(hex, out var colour)) swatch.style.backgroundColor = colour;
                row.Add(swatch);
                var text = BenchLook.Field(hex, typed =>
                {
                    // Text that does not parse as a colour is ignored and nothing is stored.
                    if (ColorUtility.TryParseHtmlString(typed, out var picked))
                    {
                        swatch.style.backgroundColor = picked;
                        Alter(group, field, new JObject { ["r"] = Round(picked.r), ["g"] = Round(picked.g), ["b"] = Round(picked.b), ["a"] = Round(picked.a) });
                    }
                }, false, true);
                text.AddToClassList("wide");
                row.Add(text);
            }
            else if (type == typeof(float) || type == typeof(int) || type == typeof(double) || type == typeof(byte) || type == typeof(short))
            {
                // int, byte and short are integral; their values are rounded to whole numbers
                // before storing.
                var integral = type != typeof(float) && type != typeof(double);
                // The field holds only the entry's own value; the base's value is the placeholder.
                TextField f = BenchLook.Field(set != null ? Shown(set) : "", text =>
                {
                    text = text.Trim();
                    // Empty text clears the field; with an integral type "2.6" is stored as 3, and
                    // unparsable text is ignored.
                    if (text.Length == 0) Alter(group, field, null);
                    else if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        Alter(group, field, new JValue(integral ? (object)(int)Math.Round(value) : Round(value)));
                }, false, true);
                f.AddToClassList("num");
                f.textEdition.placeholder = Shown(basic);
                // With an own value in place, the base's value is shown faint beside it.
                if (set != null && basic != null)
                {
                    var was = BenchLook.Text(Shown(basic), "faint", "mono", "b-was");
                    was.tooltip = "The base's";
                    row.Add(was);
                }
                row.Add(f);
                // Scrub state shared by the three pointer callbacks on the label.
                var start = 0.0;
                var scrubbed = 0.0;
                var from_ = 0f;
                var pointer = -1;
                var step = Step(basic, integral);
                var (least, most) = ModFields.Limits(one, field);
                l.AddToClassList("b-scrub");
                if (slider) whole = WithSlider(row, f, group, field, basic, set, least, most, step, integral, value =>
                {
                    Alter(group, field, new JValue(value));
                }, value => BenchSlider.Shown(value, step));
                l.RegisterCallback<PointerDownEvent>(e =>
                {
                    // The pointer is captured so moves keep arriving outside the label; the start
                    // value is the field's text, else the base's number, else 0.
                    pointer = e.pointerId;
                    start = e.position.x;
                    scrubbed = 0;
                    from_ = float.TryParse(f.value, NumberStyles.Float, CultureInfo.InvariantCulture, out var now)
                        ? now
                        : basic is { Type: JTokenType.Integer or JTokenType.Float } ? (float)basic : 0f;
                    l.CapturePointer(e.pointerId);
                });
                l.RegisterCallback<PointerMoveEvent>(e =>
                {
                    if (e.pointerId != pointer) return;
                    // Every 4 px of drag is one step: dragging 40 px right with step 0.1 gives by
                    // = 10 and a value 1.0 above the start.
                    var by = Math.Round((e.position.x - start) / 4, 2);
                    scrubbed = System.Math.Max(scrubbed, System.Math.Abs(by));
                    // The largest distance so far must reach one step (4 px) before anything is
                    // written, so a plain click changes nothing.
                    if (scrubbed < 1) return;
                    double value = from_ + by * step;
                    // The value is held within the field's limits when they are known.
                    if (least.HasValue) value = System.Math.Max(least.Value, value);
                    if (most.HasValue) value = System.Math.Min(most.Value, value);
                    f.SetValueWithoutNotify(BenchSlider.Shown(value, step));
                    Alter(group, field, new JValue(integral ? (object)(int)Math.Round(value) : Round((float)value)));
                });
                l.RegisterCallback<PointerUpEvent>(e =>
                {
                    if (e.pointerId != pointer) return;
                    pointer = -1;
                    l.ReleasePointer(e.pointerId);
                    // A press that never scrubbed is treated as a click and focuses the text
                    // field.
                    if (scrubbed < 1) f.Focus();
                });
            }
            else
            {
                // Any other type is edited as raw text and stored as a string.
                VisualElement f = BenchLook.Field(from != null ? Shown(from) : "", text =>
                    Alter(group, field, new JValue(text)), false, true);
                f.AddToClassList("wide");
                row.Add(f);
            }
            if (set != null)
            {
                // Reset sends null, which Alter treats as taking the field back to the base's.
                var reset = BenchLook.Btn(null, () => Alter(group, field, null), "x", "sm ghost");
                reset.tooltip = "Back to the base's";
                reset.AddToClassList("b-reset");
                row.Add(reset);
            }
            return whole;
        }

        /// <summary>
        /// Wraps a row with a slider whose range covers the current value, the base's value and the
        /// marks from OursOf, widened by a margin.
        /// </summary>
        private VisualElement WithSlider(VisualElement row, TextField f, string group, string field,
            JToken basic, JToken set, float? least, float? most, double step, bool integral,
            Action<double> changed, Func<double, string> shown)
        {
            var marks = OursOf(group, field);
            // The base's number, when numeric, becomes the slider's tick.
            var half = basic != null && basic.Type is JTokenType.Integer or JTokenType.Float ? (float?)(float)basic : null;
            var now = (set ?? basic) is { Type: JTokenType.Integer or JTokenType.Float } ? (float)(set ?? basic) : half ?? 0;
            float low = now, top = now;
            foreach (var m in marks) { low = Mathf.Min(low, m); top = Mathf.Max(top, m); }
            if (half.HasValue) { low = Mathf.Min(low, half.Value); top = Mathf.Max(top, half.Value); }
            // With base 10, nothing set, no marks and a float: low = top = 10, round = max(0, 5,
            // 0.1) = 5, low = 10 − 0.75 = 9.25, top = 10 + 2.5 = 12.5.
            var round = Mathf.Max(top - low, Mathf.Abs(top) * 0.5f, integral ? 4 : 0.1f);
            // A non-negative low is never pushed below zero.
            low = low >= 0 ? Mathf.Max(0, low - round * 0.15f) : low - round * 0.15f;
            top += round * 0.5f;
            if (least.HasValue) low = Mathf.Max(least.Value, low);
            if (most.HasValue) top = Mathf.Min(most.Value, top);
            // When both limits are known they replace the computed range entirely.
            if (least.HasValue && most.HasValue) { low = least.Value; top = most.Value; }
            var slider = new BenchSlider(low, top, now, half, marks, step, integral, true);
            slider.tooltip = marks.Count > 0 ? $"Marks: {marks.Count} of ours of its kind · tick: the base's" : "Tick: the base's";
            slider.Moving += value => f.SetValueWithoutNotify(shown(value));
            slider.Set += value => changed(value);
            var whole = BenchLook.Box("b-field-block");
            whole.Add(row);
            whole.Add(slider);
            return whole;
        }

        /// <summary>
        /// Step is 1 for integral fields; otherwise 1% of the base's magnitude (of 1 when it is not
        /// a number), at least 0.001, snapped to 1, 2, 5 or 10 times a power of ten: base 37 gives
        /// 0.37, then 3.7 × 0.1, snapped to 0.5.
        /// </summary>
        private static string Shown(JToken t) => ModFields.Shown(t); private static double Step(JToken basic, bool whole)
        {
            if (whole) return 1;
            var at = Math.Max((basic is { Type: JTokenType.Integer or JTokenType.Float } ? Math.Abs((double)basic) : 1) / 100, 0.001);
            var power = Math.Pow(10, Math.Floor(Math.Log10(at)));
            var against = at / power;
            var inside = against < 1.5 ? 1 : against < 3.5 ? 2 : against < 7.5 ? 5 : 10;
            return inside * power;
        }

        /// <summary>
        /// Joins the field's tip and a text for its limits; a known most with no least gives no
        /// limit text, and null comes back when neither is known.
        /// </summary>
        private string Explain(string group, string field)
        {
            var one = Part(group);
            var said = ModFields.Tip(one, field);
            var (least, most) = ModFields.Limits(one, field);
            var edge = least != null && most != null ? $"From {least.Value.ToString(CultureInfo.InvariantCulture)} to {most.Value.ToString(CultureInfo.InvariantCulture)}."
                : least != null ? $"At least {least.Value.ToString(CultureInfo.InvariantCulture)}." : null;
            return said == null ? edge : edge == null ? said : said + "\n" + edge;
        }

        /// <summary>
        /// Both Enum.GetValues and Enum.GetNames come back sorted by value, so an index into this
        /// array matches the same index into the names.
        /// </summary>
        private static int[] Ints(Type type)
        {
            var values = Enum.GetValues(type);
            var back = new int[values.Length];
            for (var index = 0; index < back.Length; index++) back[index] = Convert.ToInt32(values.GetValue(index));
            return back;
        }

        /// <summary>
        /// Lists a row for every field of the base's dumped groups, with a search box above that
        /// hides rows while typing.
        /// </summary>
        private void Every(VisualElement into)
        {
            var search = BenchLook.Field("", _ => { }, false, false);
            search.isDelayed = false;
            search.textEdition.placeholder = "Find a number";
            search.style.marginBottom = 8;
            into.Add(search);
            var box = BenchLook.Box();
            into.Add(box);
            var all = new List<(string group, string name, VisualElement row)>();
            // Weapons show three groups, armour pieces only "piece".
            foreach (var group in _weapon ? new[] { "weapon", "hit", "pickup" } : new[] { "piece" })
                foreach (var p in Dump(group).Properties())
                {
                    var row = Number(group, p.Name, ModRead.Spaced(p.Name));
                    if (row == null) continue;
                    all.Add((group, p.Name, row));
                    box.Add(row);
                }
            search.RegisterValueChangedCallback(e =>
            {
                var seek = e.newValue.Trim().ToLowerInvariant();
                foreach (var (group, name, row) in all)
                    row.style.display = seek.Length == 0 || name.ToLowerInvariant().Contains(seek) || group.Contains(seek)
                        ? DisplayStyle.Flex
                        : DisplayStyle.None;
            });
        }

        /// <summary>
        /// The bases for one kind, built on first call and kept in a static list; an empty result
        /// is kept too.
        /// </summary>
        private static List<Base> Bases(bool weapons)
        {
            if (weapons ? _weapons != null : _pieces != null) return weapons ? _weapons : _pieces;
            var list = new List<Base>();
            var catalog = Resources.Load<ContentCatalog>("ContentCatalog");
            if (catalog != null)
                foreach (var entry in catalog.entries)
                {
                    if (entry.asset is not GameObject prefab) continue;
                    // Only catalog entries with a GameObject asset and an id starting "thing/"
                    // count; the name is the id after that prefix.
                    if (entry.id == null || !entry.id.StartsWith("thing/", StringComparison.Ordinal)) continue;
                    var name = entry.id["thing/".Length..];
                    if (weapons)
                    {
                        var pickup = prefab.GetComponentInChildren<WeaponPickup>(true);
                        // A weapon needs a pickup and a procedural weapon with a sprite, or it is
                        // left out.
                        if (pickup == null) continue;
                        var part = prefab.GetComponentInChildren<ProceduralWeapon>(true);
                        if (part?.weaponSprite == null || part.weaponSprite.sprite == null) continue;
                        // Weapons named in the arena kit list get the first group, then firearms,
                        // then the rest.
                        var arena = System.Array.IndexOf(BrawlKit.Weapons, name) >= 0;
                        list.Add(new Base
                        {
                            Name = name,
                            Prefab = prefab,
                            Look = part.weaponSprite.sprite,
                            Title = string.IsNullOrEmpty(pickup.DisplayName) ? ModRead.Spaced(name) : pickup.DisplayName,
                            Group = arena ? "The arena's armoury" : part is Firearm ? "Guns" : "Everything else"
                        });
                    }
                    else
                    {
                        var armour = prefab.GetComponentInChildren<ArmorPiece>(true);
                        if (armour == null) continue;
                        Sprite sprite = null;
                        foreach (var (alike, flipper) in ModArmour.Slots(prefab))
                            if (alike == "picture") sprite = flipper.down;
                        if (sprite == null) continue;
                        list.Add(new Base
                        {
                            Name = name,
                            Prefab = prefab,
                            Look = sprite,
                            Title = string.IsNullOrEmpty(armour.displayName) ? ModRead.Spaced(name) : armour.displayName,
                            Group = ModRead.Spaced(armour.layer.ToString())
                        });
                    }
                }
            var order = new[] { "The arena's armoury", "Guns", "Everything else" };
            list.Sort((x, y) =>
            {
                var a = Array.IndexOf(order, x.Group);
                var b = Array.IndexOf(order, y.Group);
                if (weapons && a != b) return a.CompareTo(b);
                // Armour groups are sorted by layer, parsed back from the spaced group name with
                // spaces removed and case ignored.
                if (!weapons && x.Group != y.Group) return ((ArmorLayer)Enum.Parse(typeof(ArmorLayer), x.Group.Replace(" ", ""), true))
                    .CompareTo((ArmorLayer)Enum.Parse(typeof(ArmorLayer), y.Group.Replace(" ", ""), true));
                // Within one group, titles are compared ordinally.
                return string.CompareOrdinal(x.Title, y.Title);
            });
            if (weapons) _weapons = list; else _pieces = list;
            return list;
        }
    }
}
