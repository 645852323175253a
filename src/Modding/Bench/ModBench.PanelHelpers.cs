/*
 * Holds the state behind the bench's panel controls and carries each control's callback back into
 * the enclosing ModBench. Most edits follow one path: a key is written to or removed from the
 * current entry (bench._entry), or from a group or shot object inside it, then
 * bench._project.Changed, bench.Later and bench.State are called and the affected part of the
 * panel is redrawn. Removing a key, rather than storing a default, is how a value goes back to the
 * base's. Rows that must be redrawn are swapped in at the same index of their parent, so the panel
 * keeps its order. Each helper needs its back reference (bench, owner, page or row) set before any
 * of its methods is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UI.Pixel;

namespace Modding.Bench {
    public sealed partial class ModBench : MonoBehaviour {

        /// <summary>
        /// The rows of marks: each sets one mark on the picture, and a stored one can be taken
        /// back to the base's. The mark width can be typed or slid.
        /// </summary>
        private sealed partial class MarkRows {
            /// <summary>
            /// Builds one row with the label, the value text, a button that selects the tool, and a
            /// back button that is added only when a stored value exists.
            /// </summary>
            internal void Add(string label, string text, PixelCanvas.Tool tool, string key) {
                VisualElement row = BenchLook.Box("b-pointrow");
                row.Add(BenchLook.Text(label));
                // The length test keeps text[0] from being read on an empty string, so "" is shown
                // with the faint style. Only text that starts with a digit gets the mono style.
                row.Add(text.Length > 0 && char.IsDigit(text[0]) ?
                    BenchLook.Text(text, "b-val", "mono") : BenchLook.Text(text, "b-val", "faint"));
                // The icon class depends on the tool: Edge gives "edge", Grip gives "grip", and
                // any other tool gives "offgrip".
                Button pick = BenchLook.Btn(null, () => bench.SetTool(tool), tool == PixelCanvas.Tool.Edge ? "edge" : tool == PixelCanvas.Tool.Grip ? "grip" : "offgrip", "sm ghost");
                pick.tooltip = "Set it on the picture";
                row.Add(pick);
                // A null key means the mark has no stored value to take back. Otherwise the back
                // button appears only while the entry holds a non-null token under that key.
                if (key != null && bench._entry[key] != null) {
                    Button back = BenchLook.Btn(null, () => {
                        // Removing the key is what makes the base's mark apply again. The refresh
                        // calls that follow run in the same order as after any other mark edit,
                        // with Inspector added between them.
                        bench._entry.Remove(key);
                        bench._project.Changed();
                        bench.Marks();
                        bench.Later();
                        bench.Inspector();
                        bench.State();
                    }, "x", "sm ghost");
                    back.tooltip = "Back to the base's";
                    row.Add(back);
                }
                s.Add(row);
            }

            /// <summary>
            /// Blank text clears the stored width so the base's width applies. Text that does not
            /// parse, or parses to zero or less, returns before any refresh and leaves the entry
            /// unchanged. Parsing uses the invariant culture and does not swap commas, so "2.5" is
            /// accepted and "2,5" is rejected.
            /// </summary>
            internal void WidthTyped(string text) {
                if (string.IsNullOrWhiteSpace(text)) { bench._entry.Remove("edgeWidth"); }
                else if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float px) && px > 0) {
                    // A typed width is stored as a float as written. Only a slider release rounds
                    // it.
                    bench._entry["edgeWidth"] = px;
                }
                else { return; }
                bench._project.Changed();
                bench.Marks();
                bench.Later();
                bench.State();
            }

            /// <summary>
            /// Runs while the slider is being dragged. It updates only the text field and the
            /// canvas preview; the entry is written only in WidthSet. SetValueWithoutNotify keeps
            /// the field's own change callback, WidthTyped, from storing a value mid-drag.
            /// </summary>
            internal void WidthMoving(double px) {
                // The text shows the width cut to a whole number while the canvas gets the exact
                // value: 3.7 shows "3" but previews at 3.7.
                width.SetValueWithoutNotify(((int)px).ToString(CultureInfo.InvariantCulture));
                bench._canvas.EdgeWidth = (float)px;
                bench._canvas.Marks();
            }

            internal void WidthSet(double px) {
                // On release the width is rounded and stored as an int: 3.7 becomes 4. Math.Round
                // rounds halves to even, so 2.5 becomes 2.
                bench._entry["edgeWidth"] = (int)Math.Round(px);
                bench._project.Changed();
                bench.Marks();
                bench.Later();
                bench.State();
            }
        }

        /// <summary>
        /// One field kept inside a group object of the entry. Setting it to the base's value, or
        /// clearing it, takes it out again, and the group with it once it is empty.
        /// </summary>
        private sealed class GroupedField {
            /// <summary>
            /// The base's value for this field. Storing a value equal to it removes the field
            /// instead of writing it.
            /// </summary>
            public JToken basic;
            public ModBench bench;
            public string group;
            public string field;
            public string label;
            public bool slider;
            /// <summary>
            /// The row this field was drawn in. Store swaps it for a freshly built row.
            /// </summary>
            public VisualElement whole;
            /// <summary>
            /// The enum type that EnumChoice parses its names with.
            /// </summary>
            public Type type;
            /// <summary>
            /// The value currently stored for this field, or null. NumberScrub starts a drag from
            /// it and falls back to basic.
            /// </summary>
            public JToken set;
            /// <summary>
            /// The label that NumberScrub drags on and captures the pointer with.
            /// </summary>
            public Label handle;

            /// <summary>
            /// A null value, or one that ModFields.Same matches with basic, removes the field from
            /// the group and removes the group once it has no fields left. Any other value is
            /// written into the group. The project is then flagged changed and the row is rebuilt
            /// through bench.Number. If Number returns null, the old row stays in place.
            /// </summary>
            internal void Store(JToken value) {
                if (value == null || ModFields.Same(value, basic)) {
                    // The removal runs only when the group is a JObject. If the group is missing,
                    // or is some other kind of token, there is nothing to take out.
                    if (bench._entry[group] is JObject had) {
                        had.Remove(field);
                        if (had.Count == 0) { bench._entry.Remove(group); }
                    }
                }
                else {
                    JObject into = bench._entry[group] as JObject;
                    // The "as" cast gives null for a missing group and also for a non-object
                    // token, so in both cases a new empty object replaces whatever was there.
                    if (into == null) { bench._entry[group] = into = new JObject(); }
                    into[field] = value;
                }
                bench._project.Changed();
                bench.Later();
                bench.State();
                VisualElement row = bench.Number(group, field, label, slider);
                if (row != null) { ReplaceRow(whole, row); }
            }

            /// <summary>
            /// Index 1 stores true and any other index stores false. Picking the base's setting
            /// then matches basic in Store and removes the field.
            /// </summary>
            internal void StoreToggle(int i) {
                Store(i == 1);
            }

            /// <summary>
            /// Blank text clears the field. A "#" is added when missing, so "ff0000" and "#ff0000"
            /// parse alike. Text that is not a colour is ignored with no message.
            /// </summary>
            internal void StoreColour(string text) {
                if (string.IsNullOrWhiteSpace(text)) {
                    Store(null);
                    return;
                }
                if (ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out Color c)) {
                    // The colour is stored as an object of four floats from 0 to 1: "#ff0000"
                    // gives r 1, g 0, b 0, a 1.
                    Store(new JObject { ["r"] = c.r, ["g"] = c.g, ["b"] = c.b, ["a"] = c.a });
                }
            }

            /// <summary>
            /// Blank text clears the field. Any other text must parse as a JSON token. Parse errors
            /// surface as JsonException and are reported in a toast, and nothing is stored.
            /// </summary>
            internal void StoreJson(string text) {
                if (string.IsNullOrWhiteSpace(text)) {
                    Store(null);
                    return;
                }
                try {
                    Store(JToken.Parse(text));
                }
                catch (JsonException) {
                    bench.Toast(field + " has to be written as JSON");
                }
            }

            /// <summary>
            /// Resetting is the same as storing null: the field and, if it becomes empty, its group
            /// are removed.
            /// </summary>
            internal void Reset() {
                Store(null);
            }
        }

        /// <summary>
        /// A grouped field that picks one of an enum's names and stores its number.
        /// </summary>
        private sealed class EnumChoice {
            public Button pick;
            public string[] names;
            public int current;
            public GroupedField owner;

            /// <summary>
            /// Opens a menu of the enum's names run through ModRead.Spaced, with current as the
            /// highlighted index.
            /// </summary>
            internal void Show() {
                BenchMenu.Show(owner.bench._root, pick, Array.ConvertAll<string, string>(names, ModRead.Spaced), current, i => Chosen(i));
            }

            internal void Chosen(int i) {
                // The chosen name is parsed back through owner.type and stored as its number, not
                // its name, so it can match a numeric basic.
                owner.Store(Convert.ToInt32(Enum.Parse(owner.type, names[i])));
            }
        }

        /// <summary>
        /// A grouped number that can be typed or scrubbed by dragging its label: shift for finer
        /// steps, ctrl or command for bigger ones.
        /// </summary>
        private sealed class NumberScrub {
            /// <summary>
            /// When true, every value is rounded and stored as a long.
            /// </summary>
            public bool integral;
            /// <summary>
            /// -1 means no drag is in progress. During a drag it holds the captured pointer's id,
            /// and events from other pointers are ignored.
            /// </summary>
            public int pointer = -1;
            /// <summary>
            /// The pointer's x at the press. Moves are measured from it.
            /// </summary>
            public float from;
            /// <summary>
            /// start is the value at the press and scrubbed is the value reached so far. step is
            /// how much four pixels of drag add at normal speed.
            /// </summary>
            public double start;
            public double scrubbed;
            public double step;
            /// <summary>
            /// Optional bounds that a scrubbed value is clamped to.
            /// </summary>
            public float? least;
            public float? most;
            public TextField f;
            public GroupedField owner;

            /// <summary>
            /// For integral fields the value is rounded half to even before the long is made: 2.5
            /// gives 2 and 3.5 gives 4.
            /// </summary>
            internal JToken Token(double n) {
                if (!integral) { return new JValue(n); }
                return new JValue((long)Math.Round(n));
            }

            /// <summary>
            /// Blank text clears the field. Commas are read as decimal points, so "1,5" stores 1.5,
            /// but "1,000" becomes "1.000" and stores 1. Unparsable text shows a toast with the
            /// base's value as an example and stores nothing.
            /// </summary>
            internal void Typed(string text) {
                if (string.IsNullOrWhiteSpace(text)) {
                    owner.Store(null);
                    return;
                }
                if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) {
                    owner.Store(Token(n));
                    return;
                }
                owner.bench.Toast(owner.label + " is a number, like " + Shown(owner.basic));
            }

            internal void Slid(double n) {
                owner.Store(Token(n));
            }

            internal string Format(double n) {
                return Shown(Token(n));
            }

            /// <summary>
            /// Only the primary button starts a drag. The pointer is captured on the label so moves
            /// outside it still arrive, and StopPropagation keeps the press from reaching the
            /// elements around it.
            /// </summary>
            internal void Down(PointerDownEvent e) {
                if (e.button != 0) { return; }
                pointer = e.pointerId;
                from = e.position.x;
                // A non-numeric or missing value starts the drag from 0.
                JToken was = owner.set ?? owner.basic;
                bool number = was != null && (was.Type == JTokenType.Integer || was.Type == JTokenType.Float);
                start = scrubbed = number ? (double)was : 0d;
                owner.handle.CapturePointer(pointer);
                e.StopPropagation();
            }

            internal void Move(PointerMoveEvent e) {
                if (pointer != e.pointerId) { return; }
                // Shift scales the steps by 0.1, and ctrl or command scales them by 10. Shift is
                // checked first and wins when both are held.
                double speed = e.shiftKey ? 0.1 : e.ctrlKey || e.commandKey ? 10 : 1;
                // Each four pixels is one step, with halves rounded to even. With step 0.5 at
                // normal speed, a 13 px drag gives 3.25, rounded to 3, so the value is start +
                // 1.5; a 10 px drag gives 2.5, rounded to 2, so it is start + 1.0.
                scrubbed = start + Math.Round((double)((e.position.x - from) / 4f)) * step * speed;
                // With a lower bound the value is clamped to it. Without one, a value that began
                // at zero or above cannot go below zero, while one that began negative is left
                // free.
                if (least.HasValue) { scrubbed = Math.Max(scrubbed, least.Value); }
                else if (scrubbed < 0d && start >= 0d) { scrubbed = 0d; }
                if (most.HasValue) { scrubbed = Math.Min(scrubbed, most.Value); }
                // Non-integral values are rounded to the decimals that one step at this speed
                // needs. Step 0.1 with shift gives 0.01, so log10 is -2 and two places are kept.
                // Step 5 with ctrl gives 50, so log10 is about 1.7, floored to 1, negated to -1,
                // and raised to 0 places.
                scrubbed = integral ? Math.Round(scrubbed) : Math.Round(scrubbed, Math.Max(0, (int)(-Math.Floor(Math.Log10(step * speed)))));
                // Only the text and the slider follow the drag. Nothing is stored until the
                // pointer is released.
                f.SetValueWithoutNotify(Shown(Token(scrubbed)));
                // Q finds the first BenchSlider inside the row, if the row has one.
                BenchSlider bar = owner.whole.Q<BenchSlider>();
                if (bar != null) { bar.Value = (float)scrubbed; }
            }

            internal void Up(PointerUpEvent e) {
                if (pointer != e.pointerId) { return; }
                owner.handle.ReleasePointer(pointer);
                pointer = -1;
                // A press without a real move leaves scrubbed equal to start, so nothing is stored
                // and the row is not rebuilt.
                if (Math.Abs(scrubbed - start) > 1e-09) {
                    owner.Store(Token(scrubbed));
                }
            }
        }

        /// <summary>
        /// The controls of one reference picture laid over the canvas.
        /// </summary>
        private sealed class RefControls {
            public PixelRef reference;
            public ModBench bench;

            /// <summary>
            /// Opacity changes call RefSet only, without refreshing the layers.
            /// </summary>
            internal void SetOpacity(float v) {
                reference.Opacity = v;
                bench.RefSet();
            }

            /// <summary>
            /// Makes a text field that shows the value. Text that Number cannot parse is ignored.
            /// Otherwise the given setter runs, then RefSet and Layers. SetSize, SetTurn, SetX and
            /// SetY call no refresh of their own, so they rely on this callback when used as its
            /// setter.
            /// </summary>
            internal TextField Field(float value, Action<float> set) {
                return BenchLook.Field(Number(value), text => {
                    if (!Number(text, out float v)) { return; }
                    set(v);
                    bench.RefSet();
                    bench.Layers();
                }, false, true);
            }

            /// <summary>
            /// The typed size is a width in picture pixels turned into a scale: a 200 px wide
            /// picture typed as 100 gets scale 0.5. Sizes of 0.01 or less are ignored, so the scale
            /// stays positive.
            /// </summary>
            internal void SetSize(float v) {
                if (v > 0.01f) {
                    reference.Scale = v / reference.Picture.width;
                }
            }

            /// <summary>
            /// The turn is wrapped into -180 up to but not including 180: 270 gives Repeat(450,
            /// 360) = 90, then -90; 180 gives -180.
            /// </summary>
            internal void SetTurn(float v) {
                reference.Turn = Mathf.Repeat(v + 180f, 360f) - 180f;
            }

            internal void SetX(float v) {
                reference.At.x = v;
            }

            internal void SetY(float v) {
                reference.At.y = v;
            }

            internal void Flip() {
                reference.Flip = !reference.Flip;
                bench.RefSet();
            }

            /// <summary>
            /// Flips whether the reference is drawn under the picture, then redraws the shown
            /// references before RefSet and the layer list.
            /// </summary>
            internal void Under() {
                reference.Under = !reference.Under;
                bench._canvas.RefsShown();
                bench.RefSet();
                bench.Layers();
            }

            /// <summary>
            /// Fits the reference through the canvas, then refreshes the state and the layers.
            /// </summary>
            internal void Fit() {
                bench._canvas.FitRef(reference);
                bench.State();
                bench.Layers();
            }

            internal void Stamp() {
                bench._canvas.StampRef(reference);
            }

            /// <summary>
            /// Takes the reference off the canvas, then refreshes the state and the layer list.
            /// </summary>
            internal void Remove() {
                bench._canvas.RemoveRef(reference);
                bench.State();
                bench.Layers();
            }
        }

        /// <summary>
        /// The start page, with the templates a project can begin from.
        /// </summary>
        private sealed class StartPage {
            public ModBench bench;
            public List<(string, JObject)> templates;

            /// <summary>
            /// Hides the start page and shows the main view.
            /// </summary>
            internal void Back() {
                bench._start.style.display = DisplayStyle.None;
                bench._main.style.display = DisplayStyle.Flex;
            }

            internal void ShowTemplates() {
                bench.Templates(templates);
            }
        }

        private sealed class TemplateCard {
            public string folder;
            public JObject m;
            public StartPage page;

            internal void Use() {
                // Passes the card's folder and m to FromTemplate.
                page.bench.FromTemplate(folder, m);
            }
        }

        private sealed class ProjectCard {
            public string folder;
            public StartPage page;

            internal void Open(ClickEvent _) {
                // The click event itself is not used.
                page.bench.OpenProject(folder);
            }
        }

        /// <summary>
        /// A project card's switch that turns its mod on or off in the game.
        /// </summary>
        private sealed class ModSwitch {
            public string id;
            public VisualElement sw;
            public Label said;
            public ProjectCard card;

            /// <summary>
            /// StopPropagation keeps the switch's click from also being handled by the elements it
            /// sits in. The new state is the opposite of what Mods.IsOn reports now, not of what
            /// the switch shows.
            /// </summary>
            internal void Toggle(ClickEvent e) {
                e.StopPropagation();
                bool on = !Mods.IsOn(id);
                Mods.Switch(id, on, false);
                // Marks the running game as out of step with the mods.
                card.page.bench._gameStale = true;
                // The switch's look and its On or Off text are set here directly, without
                // rebuilding the card.
                sw.EnableInClassList("on", on);
                said.text = on ? "On" : "Off";
                card.page.bench.OnSwitch();
            }
        }

        /// <summary>
        /// The dialog for the project's own details, each written back as it is typed.
        /// </summary>
        private sealed class ManifestEditor {
            public BenchModal m;
            public JObject man;
            public ModBench bench;

            /// <summary>
            /// Adds a text field for one manifest key, starting empty when the key is missing. Each
            /// change stores the trimmed text, so clearing it stores "" and keeps the key, then
            /// updates the shown title and the project list.
            /// </summary>
            internal void Field(string label, string key, string tip) {
                m.Body.Add(BenchLook.Prop(label, BenchLook.Field(man.Value<string>(key) ?? "", s => {
                    man[key] = s.Trim();
                    bench._project.Changed();
                    bench.State();
                    bench._modTitle.text = bench._project.Title;
                    bench.List();
                }, false, false), tip));
            }

            /// <summary>
            /// Closes the dialog before calling ThumbSheet.
            /// </summary>
            internal void Done() {
                m.Close();
                bench.ThumbSheet();
            }
        }

        /// <summary>
        /// One of the bench's own settings.
        /// </summary>
        private sealed class SettingRow {
            public SettingField f;
            public ModBench bench;

            /// <summary>
            /// Writes the setting under its id, then redraws the whole settings section so every
            /// row shows the new value.
            /// </summary>
            internal void Set(object v) {
                Settings.Set(f.Id, v);
                bench.ShowSettings(bench._settingsSection);
            }

            /// <summary>
            /// Index 1 stores true; any other index stores false.
            /// </summary>
            internal void SetToggle(int i) {
                Set(i == 1);
            }

            internal void SetChoice(int i) {
                // The index is mapped to the setting's stored choice value, not to its label.
                Set(f.Choices[i]);
            }
        }

        private sealed class SettingDrop {
            public int at;
            public Button drop;
            public SettingRow row;

            internal void Show() {
                // at is the index highlighted when the menu opens.
                BenchMenu.Show(row.bench._root, drop, row.f.ChoiceLabels, at, i => row.SetChoice(i));
            }
        }

        private sealed class SettingSlider {
            public Label shown;
            public bool whole;
            public SettingRow row;

            /// <summary>
            /// Only the shown label follows the drag; the setting is written on Set.
            /// </summary>
            internal void Moving(double v) {
                shown.text = Shown(row.f, (float)v);
            }

            internal void Set(double v) {
                // A whole setting is rounded half to even and stored as an int; otherwise it is
                // stored as a float.
                row.Set(whole ? (object)(int)Math.Round(v) : (float)v);
            }
        }

        /// <summary>
        /// The section of one shot: whether there is one, its picture, and how it looks and what it
        /// leaves behind.
        /// </summary>
        private sealed class ShotEditor {
            public ModBench bench;
            public VisualElement s;
            public JObject shot;
            public float[] bursts;

            /// <summary>
            /// Builds a new section and puts it where the old one stood. If the old section is not
            /// attached, the new one is built but placed nowhere.
            /// </summary>
            internal void Rebuild() {
                VisualElement fresh = bench.ShotSection();
                if (s.parent != null) {
                    int at = s.parent.IndexOf(s);
                    VisualElement parent = s.parent;
                    s.RemoveFromHierarchy();
                    parent.Insert(at, fresh);
                }
            }

            /// <summary>
            /// Every shot edit flags the project, refreshes the state and the shot preview. The
            /// section is rebuilt only when again is true.
            /// </summary>
            internal void Changed(bool again) {
                bench._project.Changed();
                bench.Later();
                bench.State();
                bench.ShowShot();
                if (again) { Rebuild(); }
            }

            /// <summary>
            /// Index 1 adds a new shot when there is none. Index 0 removes the shot, and if the
            /// shot was the slot being edited, the editor goes back to "picture". Any other case
            /// returns with no refresh.
            /// </summary>
            internal void SetHas(int i) {
                if (i == 1 && bench.ShotEntry == null) {
                    bench._entry[ShotSlot] = NewShot();
                }
                else if (i == 0 && bench.ShotEntry != null) {
                    bench._entry.Remove(ShotSlot);
                    if (bench._slot == ShotSlot) {
                        bench._slot = "picture";
                        bench.Rails();
                        bench.ShowPicture(true);
                    }
                }
                else { return; }
                bench.CanvasBar();
                Changed(true);
            }

            internal void Listen() {
                // Plays the sound picked for the shot slot.
                bench.Hear(bench.Pick(ShotSlot));
            }

            internal void Attached(AttachToPanelEvent _) {
                // Shows the shot again each time the section joins a panel.
                bench.ShowShot();
            }

            /// <summary>
            /// A null value removes the key; any other value is written over it.
            /// </summary>
            internal void Put(string key, JToken value, bool again = false) {
                if (value == null) { shot.Remove(key); }
                else { shot[key] = value; }
                Changed(again);
            }

            /// <summary>
            /// Colour changes rebuild the section, as do core changes. Number and toggle changes do
            /// not.
            /// </summary>
            internal void SetColour(string c) {
                Put("colour", c, true);
            }

            internal void SetCore(string c) {
                Put("core", c, true);
            }

            internal void SetLength(JToken v) {
                Put("length", v, false);
            }

            internal void SetWidth(JToken v) {
                Put("width", v, false);
            }

            internal void SetGlow(int i) {
                // Unlike debris, smoke and cases, glow stores false explicitly instead of removing
                // the key.
                Put("glow", i == 1, false);
            }

            internal void SetLight(JToken v) {
                Put("light", v, false);
            }

            internal void SetLightStrength(JToken v) {
                Put("lightStrength", v, false);
            }

            /// <summary>
            /// With no picture name stored, a shot picture is drawn first. Otherwise the editor
            /// switches to the shot slot.
            /// </summary>
            internal void EditPicture() {
                if (bench.ShotEntry?.Value<string>("picture") == null) {
                    bench.DrawShot();
                    return;
                }
                bench._slot = ShotSlot;
                bench.Rails();
                bench.ShowPicture(false);
            }

            /// <summary>
            /// Removing the picture redraws the picture view when the shot slot is open, then
            /// rebuilds the section.
            /// </summary>
            internal void RemovePicture() {
                shot.Remove("picture");
                if (bench._slot == ShotSlot) {
                    bench.ShowPicture(true);
                }
                Changed(true);
            }

            internal void SetBurst(int i) {
                // Stores the burst value at the chosen index of bursts, not the index.
                Put("burst", bursts[i], false);
            }

            internal void SetSparks(JToken v) {
                Put("sparks", v, false);
            }

            internal void SetScorch(int i) {
                Put("scorch", i == 1, false);
            }

            internal void SetDebris(int i) {
                // Only the off choice is written. Index 1 removes the key and any other index
                // stores false; the same holds for smoke and cases.
                Put("debris", i == 1 ? null : (JToken)false, false);
            }

            internal void SetSmoke(int i) {
                Put("smoke", i == 1 ? null : (JToken)false, false);
            }

            internal void SetCases(int i) {
                Put("cases", i == 1 ? null : (JToken)false, false);
            }
        }

        /// <summary>
        /// A number that has to lie in a range, typed or slid, kept whole or to two places.
        /// </summary>
        private sealed class RangedField {
            public bool whole;
            public float least;
            public float top;
            public Action<JToken> set;
            public ModBench bench;
            public string label;
            public TextField f;
            public Action<double> moving;

            /// <summary>
            /// Whole fields are rounded half to even to an int; others keep two places, so 0.456
            /// becomes 0.46.
            /// </summary>
            internal JToken Token(double v) {
                if (!whole) { return Math.Round(v, 2); }
                return (int)Math.Round(v);
            }

            /// <summary>
            /// The text is trimmed and commas are read as points. The value must lie from least to
            /// top, both ends included. Unlike other fields, blank text does not clear the value:
            /// it fails to parse and shows the toast.
            /// </summary>
            internal void Typed(string text) {
                if (float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= least && v <= top) {
                    set(Token(v));
                    return;
                }
                bench.Toast(string.Format("{0} is a {1}number from {2} to {3}", label, whole ? "whole " : "", least, top));
            }

            internal void Moving(double v) {
                // The field shows the rounded value during a drag without firing its own callback.
                // moving, if set, gets the unrounded value.
                f.SetValueWithoutNotify(ModFields.Shown(Token(v)));
                moving?.Invoke(v);
            }

            internal void Set(double v) {
                set(Token(v));
            }
        }

        /// <summary>
        /// The sound files of one slot, picked from the ones in the project's folder.
        /// </summary>
        private sealed class SoundSlot {
            public ModBench bench;
            public string slot;
            public string label;
            public string tip;
            public VisualElement row;
            public Button add;

            /// <summary>
            /// Same in-place swap as the shot section: a detached row is not replaced.
            /// </summary>
            internal void Rebuild() {
                VisualElement fresh = bench.SoundRow(slot, label, tip);
                if (row.parent != null) {
                    int at = row.parent.IndexOf(row);
                    VisualElement parent = row.parent;
                    row.RemoveFromHierarchy();
                    parent.Insert(at, fresh);
                }
            }

            /// <summary>
            /// Offers the folder's sound files not yet in this slot, plus a last entry that opens
            /// the folder. The chosen file is added to the list read when the menu opened, written
            /// back, played and the row rebuilt.
            /// </summary>
            internal void Add() {
                List<string> taken = bench.SoundFiles(slot);
                List<string> there = bench.FolderSounds().Where(f => !taken.Contains(f)).ToList();
                List<string> choices = new List<string>(there) { "Open the folder to add sound files" };
                BenchMenu.Show(bench._root, add, choices, -1, i => {
                    // Any index at or past the file choices is the last entry, which opens the
                    // folder.
                    if (i >= there.Count) {
                        bench.OpenFolder();
                        return;
                    }
                    taken.Add(there[i]);
                    bench.SetSounds(slot, taken);
                    bench.Hear(there[i]);
                    Rebuild();
                });
            }
        }

        private sealed class SoundFile {
            public string one;
            public SoundSlot sounds;

            internal void Hear(ClickEvent _) {
                sounds.bench.Hear(one);
            }

            /// <summary>
            /// Reads the slot's list again, removes the first copy of this file, writes the list
            /// back and rebuilds the row.
            /// </summary>
            internal void Remove() {
                List<string> files = sounds.bench.SoundFiles(sounds.slot);
                files.Remove(one);
                sounds.bench.SetSounds(sounds.slot, files);
                sounds.Rebuild();
            }
        }

        /// <summary>
        /// The thumbnail dialog: the saved thumbnail and its size, or a new one composed from a
        /// figure, its facing, its ground and the project's name, kept only once it is used.
        /// </summary>
        private sealed class ThumbnailPanel {
            public ModBench bench;
            /// <summary>
            /// The texture on show. The panel owns it and destroys it when another replaces it.
            /// </summary>
            public Texture2D shownPic;
            public VisualElement big;
            /// <summary>
            /// A composed but unsaved thumbnail, or null when the saved one is shown.
            /// </summary>
            public PixelPaint draft;
            public Label about;
            public Button use;
            public Button edit;
            public Button remove;
            /// <summary>
            /// The figures to compose from, as entry and flag pairs. thing, facing and ground are
            /// chosen indexes.
            /// </summary>
            public List<(JObject, bool)> things;
            public int thing;
            public int facing;
            public int ground;
            public bool named;
            public Label said;
            public BenchModal m;

            internal bool IsCurrent((JObject, bool) x) {
                // Compares by reference, so only the very entry the bench is editing counts as
                // current.
                return x.Item1 == bench._entry;
            }

            /// <summary>
            /// Destroys the previous texture before taking the new one, so Show(null) frees it. The
            /// preview's children are cleared each time, and the "No thumbnail yet" text appears
            /// only when no picture is given.
            /// </summary>
            internal void Show(Texture2D pic) {
                if (shownPic != null) {
                    UnityEngine.Object.Destroy(shownPic);
                }
                shownPic = pic;
                big.Clear();
                if (pic != null) {
                    big.style.backgroundImage = new StyleBackground(Background.FromTexture2D(pic));
                    return;
                }
                big.style.backgroundImage = StyleKeyword.None;
                big.Add(BenchLook.Text("No thumbnail yet", "faint"));
            }

            internal void Load() {
                draft = null;
                Texture2D pic = LoadThumb(bench.ThumbPath);
                Show(pic);
                if (pic == null) {
                    about.text = "None yet. The Workshop gets one made from the figure as it stands.";
                    return;
                }
                // Size is shown in whole KB, floored, with at least 1: 1500 bytes show 1 KB and
                // 2600 show 2. A file over ThumbMost gets the size-limit note instead of the
                // not-square one.
                long bytes = new FileInfo(bench.ThumbPath).Length;
                about.text = "thumb.png  ·  " + pic.width + " x " + pic.height + "  ·  " + Math.Max(1L, bytes / 1024L) + " KB"
                    + (bytes > ThumbMost ? "  ·  over Steam's 1 MB" : pic.width != pic.height ? "  ·  not square" : "");
            }

            internal void Buttons() {
                bool there = File.Exists(bench.ThumbPath);
                // Use works only with a draft, and edit and remove only when a thumbnail file
                // exists. Each button may be absent.
                use?.SetEnabled(draft != null);
                edit?.SetEnabled(there);
                remove?.SetEnabled(there);
            }

            internal void Compose() {
                if (things.Count > 0) {
                    // Selects the chosen figure only when the bench is not already on that entry
                    // and flag, so an unchanged pick causes no reselect.
                    if (things[thing].Item1 != bench._entry || things[thing].Item2 != bench._weapon) {
                        bench.Select(things[thing].Item1, things[thing].Item2);
                    }
                }
                // With no figures, the draft is made without one. The title is added only when
                // named is set.
                draft = bench.ComposeThumb(things.Count > 0 ? bench.FigurePaint(Dirs[facing]) : null, ground, named ? bench._project.Title : null);
                Show(draft.Make());
                about.text = "Not written yet: Use this keeps it.";
                said.text = "";
                Buttons();
            }

            internal void SetFacing(int i) {
                facing = i;
                Compose();
            }

            internal void SetGround(int i) {
                ground = i;
                Compose();
            }

            internal void SetNamed(int i) {
                // Index 0 means the name is shown.
                named = i == 0;
                Compose();
            }

            /// <summary>
            /// A saved draft is dropped by Load, which disables Use. On failure the reason is shown
            /// and the draft is kept, so Use can be tried again.
            /// </summary>
            internal void Use() {
                if (draft == null) { return; }
                if (bench.WriteThumb(draft, out string why)) {
                    Load();
                    bench.ThumbShown();
                    bench.Toast("Thumbnail saved");
                }
                else {
                    said.text = why;
                }
                Buttons();
            }

            internal void ShowFolder() {
                Reveal(bench._project.Folder);
            }

            internal void Edit() {
                bench.EditOutside("thumb.png");
            }

            /// <summary>
            /// Whether the delete worked or not, Load shows what is on disk afterwards and an error
            /// message is shown below.
            /// </summary>
            internal void Remove() {
                try {
                    File.Delete(bench.ThumbPath);
                }
                catch (Exception e) {
                    said.text = "It could not be removed: " + e.Message;
                }
                Load();
                bench.ThumbShown();
                Buttons();
            }

            /// <summary>
            /// Clears the bench's change hook and frees the shown texture before closing.
            /// </summary>
            internal void Close() {
                bench._thumbChanged = null;
                Show(null);
                m.Close();
            }

            /// <summary>
            /// With the dialog closed, the same cleanup as Close runs. With it open, the saved
            /// thumbnail is reloaded only when no draft is showing, so an unsaved draft is not
            /// replaced.
            /// </summary>
            internal void Changed() {
                if (!m.Open) {
                    bench._thumbChanged = null;
                    Show(null);
                    return;
                }
                if (draft == null) { Load(); }
                Buttons();
            }
        }

        /// <summary>
        /// The menu of figures a thumbnail can be composed from.
        /// </summary>
        private sealed partial class ThumbPick {
            public Button pick;
            public ThumbnailPanel panel;

            internal void Show() {
                // Labels each figure through ThingLabel, with the current figure highlighted.
                BenchMenu.Show(panel.bench._root, pick, panel.things.ConvertAll<string>(ThingLabel), panel.thing, i => Choose(i));
            }
        }
    }
}
