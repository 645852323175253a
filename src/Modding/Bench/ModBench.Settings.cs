using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Modding.Bench.Flow;
using Modding.Graphs;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>
        /// Settings that change how the whole bench looks: its scale, its text size and
        /// the graphs' contrast.
        /// </summary>
        private void ApplyLook()
        {
            if (_doc != null && _doc.panelSettings != null)
            {
                // The panel's own scale is read once, while _baseScale still holds its negative
                // unset mark, so every later call multiplies that first value and never its own
                // result. With a base of 1 and editor.scale 1.25, the scale is 1.25 however often
                // this runs, not 1.5625 on the second run.
                if (_baseScale < 0f) _baseScale = _doc.panelSettings.scale;
                _doc.panelSettings.scale = _baseScale * Settings.Float("editor.scale");
            }
            if (_root == null) return;
            const string sheet = "Bench/BenchText";
            var text = Resources.Load<StyleSheet>(sheet);
            // Checking first keeps repeated calls from adding the sheet again.
            if (text != null && !_root.styleSheets.Contains(text)) _root.styleSheets.Add(text);
            var size = Settings.Text("editor.text");
            // Both size classes are set each time, so changing size drops the old one. A value
            // other than small or large clears both.
            _root.EnableInClassList("b-text-small", size == "small");
            _root.EnableInClassList("b-text-large", size == "large");
            var contrast = Settings.Text("graph.contrast");
            _root.EnableInClassList("f-contrast-low", contrast == "low");
            _root.EnableInClassList("f-contrast-high", contrast == "high");
        }

        /// <summary>
        /// A settings change: the knobs and the look again, the open graph and the sample
        /// preview painted again, and the pixel pages' grid and onion skin.
        /// </summary>
        private void SettingChanged(string id)
        {
            Knobs(Settings);
            Settings.SaveNow();
            ApplyLook();
            if (_graphCanvas != null && _graph != null)
            {
                // The graph is reopened at the view it already had and then restyled, so it takes
                // on the new settings.
                _graphCanvas.Open(_graph, _graphCanvas.View);
                _graphCanvas.Restyle();
            }
            if (_samplePreview?.Doc != null)
            {
                _samplePreview.Open(_samplePreview.Doc, _samplePreview.View);
                _samplePreview.Restyle();
            }
            // Only the grid and onion settings reach the pixel canvases; every other id leaves
            // them as they are.
            if (id == "pixel.grid")
            {
                if (_canvas != null) _canvas.Grid = Settings.Bool("pixel.grid");
                if (_filesCanvas != null) _filesCanvas.Grid = Settings.Bool("pixel.grid");
            }
            if (id == "pixel.onion" && _canvas != null)
                _canvas.OnionOpacity = Settings.Float("pixel.onion");
        }

        /// <summary>
        /// Editor.autosave, in minutes (0 off): a project with unsaved edits saves itself,
        /// rate-limited by the interval itself.
        /// </summary>
        private void AutosaveTick()
        {
            var minutes = Settings.Int("editor.autosave");
            var now = Time.unscaledTime;
            // The first tick only starts the clock, and a setting of 0 keeps restarting it. So
            // turning autosave on later waits a full interval before the first save, instead of
            // saving at once.
            if (_lastAutosave < 0f || minutes <= 0) { _lastAutosave = now; return; }
            // The interval is in minutes and the clock in seconds: 5 minutes is 300 seconds of
            // unscaled time, so a paused or slowed time scale does not hold autosave back.
            if (now - _lastAutosave < minutes * 60f) return;
            // The clock restarts even when there is nothing to save, so there is at most one save
            // per interval.
            _lastAutosave = now;
            if (_project != null && _project.Unsaved) Save();
        }

        /// <summary>
        /// A sheet of its own, over the bench: a list of the settings' sections on its
        /// left, each one's fields on its right. Each field is drawn by its kind and says
        /// when it is changed from its default.
        /// </summary>
        private void OpenSettings()
        {
            _settingsSheet = new BenchModal(_root, "Settings", 1080f);
            _settingsSheet.Veil.Q(className: "b-modal")?.AddToClassList("s-sheet");
            _settingsSheet.Body.AddToClassList("s-body");
            var columns = BenchLook.Box("row", "s-columns");
            _settingsList = BenchLook.Box("s-list");
            columns.Add(_settingsList);
            var pane = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            pane.AddToClassList("b-scroll");
            pane.AddToClassList("s-pane");
            pane.contentContainer.AddToClassList("s-pane-in");
            _settingsPane = pane;
            columns.Add(pane);
            _settingsSheet.Body.Add(columns);
            _settingsSheet.Button("Done", _settingsSheet.Close, "primary");
            ShowSettings(_settingsSection);
        }

        /// <summary>Shows one section: its fields against the list, redrawn in place.</summary>
        internal void ShowSettings(string id)
        {
            if (_settingsPane == null) return;
            var all = Settings.Sections;
            // An unknown or null id falls back to the first section. This relies on there being at
            // least one section.
            var sec = all.FirstOrDefault(s => s.Id == id) ?? all[0];
            _settingsSection = sec.Id;
            _settingsList.Clear();
            foreach (var s in all)
            {
                var item = BenchLook.Box("s-item");
                item.EnableInClassList("on", s == sec);
                item.Add(BenchLook.Text(s.Title));
                var at = s.Id;
                item.RegisterCallback<ClickEvent>(_ => ShowSettings(at));
                _settingsList.Add(item);
            }
            _settingsPane.Clear();
            // The preview belongs to the colours section only. Clearing it here keeps
            // SettingChanged from repainting a canvas that is no longer in the pane; ColourPreview
            // makes it again.
            _samplePreview = null;
            var keys = sec.Id == "keys";
            var head = BenchLook.Box("row", "s-head");
            var title = BenchLook.Strong(sec.Title, "s-title");
            title.tooltip = sec.About;
            head.Add(title);
            head.Add(BenchLook.Box("sp"));
            // Resetting redraws the section, so the changed marks and this button's state follow.
            var reset = BenchLook.Btn("Back to defaults", () => { if (keys) Settings.ResetKeys(); else Settings.Reset(sec.Id); ShowSettings(sec.Id); }, "undo", "sm ghost");
            // The reset stays disabled while everything in the section is on its default.
            reset.SetEnabled(keys ? Settings.Keys.Any(k => !Settings.IsDefaultKey(k.Id)) : sec.Fields.Any(f => !Settings.IsDefault(f.Id)));
            head.Add(reset);
            _settingsPane.Add(head);
            if (keys) { ShortcutRows(); return; }
            string group = null;
            foreach (var f in sec.Fields)
            {
                // A heading is added only when the group changes between neighbouring fields. A
                // field with no group stays under the heading before it.
                if (f.Group != null && f.Group != group)
                {
                    group = f.Group;
                    _settingsPane.Add(BenchLook.Text(group, "s-group"));
                }
                _settingsPane.Add(FieldRow(f));
            }
            if (sec.Id == "colours") ColourPreview();
        }

        /// <summary>One field: its kind drawn as its kind, the label, and a mark when
        /// it is not on its default.</summary>
        private VisualElement FieldRow(SettingField f)
        {
            var row = BenchLook.Box("row", "s-row");
            var label = BenchLook.Text(f.Label, "s-label");
            label.tooltip = f.Tip;
            row.Add(label);
            var control = BenchLook.Box("row", "s-control");
            row.Add(control);
            switch (f.Kind)
            {
                case SettingKind.Toggle:
                    control.Add(BenchLook.Seg(new[] { "Off", "On" }, Settings.Bool(f.Id) ? 1 : 0, i => Settings.Set(f.Id, i == 1)));
                    break;
                case SettingKind.Choice:
                    // A stored value that is not among the choices gives an index of -1, which is
                    // raised to 0, so the first choice is shown.
                    var at = Math.Max(0, Array.IndexOf(f.Choices, Settings.Text(f.Id)));
                    // Four choices or fewer show as a segmented switch; more show as a drop-down.
                    if (f.Choices.Length <= 4)
                        control.Add(BenchLook.Seg(f.ChoiceLabels, at, i => Settings.Set(f.Id, f.Choices[i])));
                    else
                    {
                        // The button is declared first so that its own click can anchor the menu
                        // to it.
                        Button drop = null;
                        drop = BenchLook.Btn(f.ChoiceLabels[at], () => BenchMenu.Show(_root, drop, f.ChoiceLabels, at, i => Settings.Set(f.Id, f.Choices[i])), "chev", "sm drop");
                        control.Add(drop);
                    }
                    break;
                default:
                    var whole = f.Kind == SettingKind.Whole;
                    var value = Settings.Float(f.Id);
                    var shown = BenchLook.Text(Shown(f, value), "mono", "s-value");
                    // A default stored as an int or a float becomes the slider's default mark.
                    // Anything else marks 0.
                    var dial = new BenchSlider(f.Min, f.Max, value, (float?)(f.Default is int n ? n : f.Default is float x ? x : 0f), null, f.Step, whole, true);
                    dial.AddToClassList("s-slider");
                    // Dragging only updates the readout. Only Set writes the setting.
                    dial.Moving += v => shown.text = Shown(f, (float)v);
                    dial.Set += v => Settings.Set(f.Id, v);
                    control.Add(dial);
                    control.Add(shown);
                    break;
            }
            var mark = BenchLook.Box("s-changed");
            mark.EnableInClassList("on", !Settings.IsDefault(f.Id));
            mark.tooltip = $"Changed; its default is {Shown(f, f.Default)}";
            row.Add(mark);
            return row;
        }

        /// <summary>One field's value as read: the word a switch or a menu carries, the
        /// number with its unit for a slider, whole where it is whole.</summary>
        private static string Shown(SettingField f, object v)
        {
            switch (f.Kind)
            {
                case SettingKind.Toggle:
                    // Only a boxed true reads On; null and anything else read Off.
                    return v is true ? "On" : "Off";
                case SettingKind.Choice:
                    var i = Array.IndexOf(f.Choices, v as string);
                    // A value not among the choices reads as empty.
                    return i < 0 ? "" : f.ChoiceLabels[i];
                default:
                    var n = v is int k ? k : v is float x ? x : 0f;
                    // A value within 1e-4 of a whole number shows without decimals, so 2.00003
                    // reads "2". Otherwise "0.##" keeps at most two decimals and drops trailing
                    // zeros: 1.5 reads "1.5" and 1.256 reads "1.26". The invariant culture always
                    // writes a dot.
                    var num = f.Kind == SettingKind.Whole || Math.Abs(n - Mathf.Round(n)) < 1e-4f
                        ? Mathf.RoundToInt(n).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : n.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    // An autosave of 0 reads as Off, matching AutosaveTick, where 0 or less turns
                    // it off.
                    if (f.Id == "editor.autosave" && Mathf.RoundToInt(n) == 0) return "Off";
                    // The unit "x" sits against the number, as in "1.25x". Any other unit follows
                    // after a space.
                    return f.Unit == null ? num : f.Unit == "x" ? $"{num}x" : $"{num} {f.Unit}";
            }
        }

        /// <summary>
        /// The shortcuts, grouped by scope, one row each: its label, its keys (a click
        /// rebinds them), what else the same key does, and a way back to its default.
        /// </summary>
        private void ShortcutRows()
        {
            var clashes = Settings.Conflicts();
            if (clashes.Count > 0)
                _settingsPane.Add(BenchLook.Text(clashes.Count == 1 ? "1 key does two things" : $"{clashes.Count} keys do two things", "s-warn", "s-clashes"));
            foreach (var group in Settings.Keys.GroupBy(k => k.Scope))
            {
                _settingsPane.Add(BenchLook.Text(ScopeName(group.Key), "s-group"));
                foreach (var k in group)
                {
                    var row = BenchLook.Box("row", "s-row", "s-keyrow");
                    row.Add(BenchLook.Text(k.Label, "s-label"));
                    var binds = Settings.Binds(k.Id);
                    var bind = BenchLook.Btn(binds.Count == 0 ? "none" : string.Join("  or  ", binds.Select(b => b.ToString())), null, null, "sm s-key");
                    bind.tooltip = "A click, then the new key";
                    bind.clicked += () => Capture(k, bind);
                    row.Add(bind);
                    // A key may clash with the same action more than once, so each other action is
                    // listed once.
                    var with = clashes.Where(c => c.Item1 == k || c.Item2 == k).Select(c => (c.Item1 == k ? c.Item2 : c.Item1)).Distinct().ToList();
                    if (with.Count > 0)
                    {
                        row.AddToClassList("s-conflict");
                        // The other action's scope is named only when it differs from this row's
                        // scope.
                        row.Add(BenchLook.Text("also " + string.Join(", ", with.Select(o => o.Label + (o.Scope != k.Scope ? " (" + ScopeName(o.Scope) + ")" : ""))), "s-warn"));
                    }
                    row.Add(BenchLook.Box("sp"));
                    if (!Settings.IsDefaultKey(k.Id))
                    {
                        var id = k.Id;
                        var undo = BenchLook.Btn(null, () => { Settings.ResetKey(id); ShowSettings("keys"); }, "undo", "sm ghost");
                        undo.tooltip = "Back to " + string.Join(" or ", k.Defaults.Select(b => b.ToString()));
                        row.Add(undo);
                    }
                    _settingsPane.Add(row);
                }
            }
        }

        /// <summary>The name a scope shows under: the bench's own reads as the whole bench.</summary>
        private static string ScopeName(string scope) => scope == "Bench" ? "The whole bench" : scope;

        /// <summary>
        /// Waits on the button for the next key that is not a modifier and binds it, with
        /// its Ctrl or Cmd, Shift and Alt; Esc keeps the binding as it was.
        /// </summary>
        private void Capture(KeyAction k, Button b)
        {
            BenchKeys.Capturing = true;
            b.text = "Press a key (Esc keeps it)";
            b.AddToClassList("s-capturing");
            // Key-down events go to the focused element, so the button must be able to take focus
            // before Focus below.
            b.focusable = true;
            EventCallback<KeyDownEvent> heard = null;
            heard = e =>
            {
                // A modifier alone is skipped and the handler stays registered. Ctrl+S therefore
                // waits for the S, which arrives with ctrlKey set. Events with no key code are
                // skipped as well.
                if (e.keyCode == KeyCode.None || IsModifier(e.keyCode)) return;
                e.StopPropagation();
                // The handler is used once: the first real key ends the capture, whether it
                // rebinds or not.
                b.UnregisterCallback(heard);
                if (e.keyCode != KeyCode.Escape)
                    Settings.Rebind(k.Id, new KeyBind(e.keyCode, e.ctrlKey || e.commandKey, e.shiftKey, e.altKey));
                // The capturing flag stays set for 150 ms after the key is taken, not cleared at
                // once.
                _root.schedule.Execute(() => BenchKeys.Capturing = false).StartingIn(150);
                // Redrawing the section replaces this button and works out the conflicts again
                // with the new binding.
                ShowSettings("keys");
            };
            b.RegisterCallback(heard);
            b.Focus();
        }

        /// <summary>Shift, Control, Alt and Command, on either side.</summary>
        private static bool IsModifier(KeyCode k) => k >= KeyCode.RightShift && k <= KeyCode.LeftCommand;

        /// <summary>
        /// The colour sets, one row of swatches each, one per joint kind -- a click chooses
        /// it -- then a sample graph painted in the chosen one.
        /// </summary>
        private void ColourPreview()
        {
            (string name, string label, Func<PinKind, Color> at)[] palettes =
            {
                ("bench", "As they are", FlowLook.Bench),
                ("contrast", "High contrast", FlowLook.Contrast),
                ("colourblind", "Colour-blind safe", FlowLook.Safe),
            };
            foreach (var (name, label, at) in palettes)
            {
                var row = BenchLook.Box("row", "s-swatches");
                // When no colour set is stored, "bench" is taken as chosen.
                row.EnableInClassList("on", (Settings.Text("colours.set") ?? "bench") == name);
                row.Add(BenchLook.Text(label, "s-label"));
                foreach (var kind in SampleKinds)
                {
                    var swatch = BenchLook.Box("s-swatch");
                    swatch.style.backgroundColor = at(kind);
                    swatch.tooltip = kind == PinKind.Any ? "The run" : kind.ToString();
                    row.Add(swatch);
                }
                var set = name;
                row.RegisterCallback<ClickEvent>(_ => { Settings.Set("colours.set", set); ShowSettings("colours"); });
                _settingsPane.Add(row);
            }
            var box = BenchLook.Box("s-preview");
            // Kept in a field so that SettingChanged can repaint it.
            _samplePreview = new GraphCanvas { Root = _root };
            _samplePreview.AddToClassList("grow");
            box.Add(_samplePreview);
            _settingsPane.Add(box);
            _samplePreview.Open(new GraphDoc("graphs/sample.graph.json",
                Samples.EveryKind()) { ReadOnly = true, Whose = "a sample" });
        }

        /// <summary>
        /// Gives the weapon a fresh shot of its own, or takes its shot away for the base's
        /// tracer; the inspector is drawn again for the one it now has.
        /// </summary>
        private void Bolt(bool on)
        {
            if (_entry == null || on == (ShotEntry != null)) return;
            if (on) _entry[ShotSlot] = NewShot();
            else
            {
                _entry.Remove(ShotSlot);
                if (_slot == ShotSlot) _slot = "picture";
            }
            _project.Changed();
            Rails();
            Later();
            Inspector();
            State();
        }

        /// <summary>
        /// One value of the weapon's shot written, or taken out with null; the figure is built
        /// again a moment later.
        /// </summary>
        private void Edit(string key, JToken value)
        {
            if (ShotEntry is not JObject shot) return;
            if (value == null) shot.Remove(key);
            else shot[key] = value;
            _project.Changed();
            Later();
            State();
        }

        /// <summary>
        /// The sound the shot fires with: one of the mod's own shot sounds, picked at random;
        /// null when it has none, or the one picked can't be read.
        /// </summary>
        private AudioClip PickShotClip()
        {
            var file = Pick("shot");
            if (file == null || _project == null) return null;
            try { return ModSounds.Load(System.IO.Path.Combine(_project.Folder, file)); }
            catch (System.Exception e) when (e is ModProblem or System.IO.IOException)
            {
                Toast(e.Message);
                return null;
            }
        }

        /// <summary>
        /// A fresh shot: a red streak with a pale core, its glow and light, and a burst,
        /// sparks and a scorch where it strikes.
        /// </summary>
        private static JObject NewShot() => new JObject
        {
            ["colour"] = "#ff3b2f", ["core"] = "#fff0ea", ["length"] = 18, ["width"] = 3,
            ["glow"] = true, ["light"] = 2.5, ["burst"] = 1, ["sparks"] = 8, ["scorch"] = true,
            ["smoke"] = false, ["cases"] = false,
        };

        /// <summary>
        /// This is null when there is no entry, or when the slot holds something other than an
        /// object.
        /// </summary>
        private JObject ShotEntry => _entry?[ShotSlot] as JObject;

        /// <summary>Whether the page shown is a weapon's own shot.</summary>
        private bool OnShot => _weapon && _slot == ShotSlot && ShotEntry != null;

        /// <summary>
        /// The shot section: without a shot of its own, the weapon's tracer numbers; with
        /// one, its colours, size, glow, light and picture, and what it does where it
        /// strikes and at the gun.
        /// </summary>
        private VisualElement ShotSection()
        {
            var shot = ShotEntry;
            var s = BenchLook.Section("Shot",
                BenchLook.Seg(new[] { "Tracer", "Bolt" }, shot != null ? 1 : 0,
                    i => { Bolt(i == 1); ShowShot(); }));
            _strip = new ShotStrip();
            _strip.tooltip = "Click to fire it, with its sound";
            _strip.Fired += () => Hear(_strip.Clip);
            // Arriving on a page, and on the switch either way, so the fire button always
            // shows the selected shot's own sound.
            _strip.RegisterCallback<AttachToPanelEvent>(_ => _strip.Clip = PickShotClip());
            s.Add(_strip);
            if (shot == null)
            {
                foreach (var (name, label) in new[] { ("tracerHead", "Head colour"), ("tracerTail", "Tail colour"),
                    ("tracerLength", "Length, units"), ("tracerWidth", "Width, units") })
                {
                    var o = Number("weapon", name, label, false);
                    // A null from Number adds no row.
                    if (o != null) s.Add(o);
                }
                ShowShot();
                return s;
            }
            s.Add(ColourRow("Colour", "colour", "#ff3b2f", c => { Edit("colour", c); ShowShot(); }, true));
            s.Add(ColourRow("Core", "core", "#fff0ea", c => { Edit("core", c); ShowShot(); }, false));
            // The slider runs from 1 to 64, with 128 passed as the typed limit. At 40 pixels to a
            // unit, the default of 18 px is 0.45 units.
            s.Add(ShotSlider(shot, "length", "Length, px", 1f, 64f, 18, true, 1, "Pixels long, at 40 to a unit as the guns are drawn (up to 128 typed)", v => { Edit("length", v); ShowShot(); }, 128f));
            s.Add(ShotSlider(shot, "width", "Width, px", 1f, 16f, 3, true, 1, "Pixels wide", v => { Edit("width", v); ShowShot(); }));
            // A missing key reads as Yes. NewShot writes smoke and cases as false, so this
            // fallback only applies to an entry that lacks the key.
            var glow = ((JToken)shot).Value<bool?>("glow") ?? true;
            s.Add(BenchLook.Prop("Glow", BenchLook.Seg(new[] { "No", "Yes" }, glow ? 1 : 0, i => Edit("glow", i == 1)),
                "Over the night's dark with a soft halo; without it, painted like everything else"));
            s.Add(ShotSlider(shot, "light", "Light, units", 0f, 12f, 2.5f, false, 0.1, "How far its colour falls on what it passes; 0 for none", v => { Edit("light", v); ShowShot(); }));
            s.Add(ShotSlider(shot, "lightStrength", "Light strength", 0f, 8f, 1.3f, false, 0.1, "How bright its light is as it flies; where it stops it flares brighter still", v => { Edit("lightStrength", v); ShowShot(); }));
            var picture = ((JToken)shot).Value<string>("picture");
            var make = BenchLook.Box("row", "grow");
            make.Add(picture != null
                ? BenchLook.Text(picture, "b-val", "mono", "grow")
                : BenchLook.Text("drawn from the colours", "faint", "grow"));
            var draw = BenchLook.Btn(null, picture != null ? () =>
            {
                _slot = ShotSlot;
                Rails();
                ShowPicture(false);
            } : DrawShot, "pen", "sm ghost");
            draw.tooltip = picture != null ? "Draw it" : "Draw a picture of its own, starting from this streak";
            make.Add(draw);
            if (picture != null)
            {
                // Clearing the picture redraws the section, so the streak text and the draw button
                // come back.
                var rm = BenchLook.Btn(null, () => { Edit("picture", null); ShowShot(); }, "x", "sm ghost");
                rm.tooltip = "Back to the streak drawn from the colours";
                make.Add(rm);
            }
            s.Add(BenchLook.Prop("Picture", make, "The streak drawn from its colours, or a picture of its own"));
            s.Add(BenchLook.Text("Where it strikes", "b-subhead"));
            // The nearest of the four burst sizes to the burst it has.
            var burst = ((JToken)shot).Value<float?>("burst") ?? 1f;
            var stops = new[] { 0f, 0.6f, 1f, 1.6f };
            var at = 0;
            // Ties keep the smaller size, because only a strictly nearer stop moves the choice. A
            // burst of 1.2 lands on Normal, and 2.5 on Big. Choosing a size then writes that
            // stop's exact value in place of the old one.
            for (var i = 1; i < stops.Length; i++)
                if (Mathf.Abs(stops[i] - burst) < Mathf.Abs(stops[at] - burst)) at = i;
            s.Add(BenchLook.Prop("Burst", BenchLook.Seg(new[] { "None", "Small", "Normal", "Big" }, at,
                    i => Edit("burst", stops[i])),
                "A burst of its colours where it strikes"));
            s.Add(ShotSlider(shot, "sparks", "Sparks", 0f, 32f, 8, true, 1, "Sparks of its colour thrown back the way it came", v => { Edit("sparks", v); ShowShot(); }));
            var scorch = ((JToken)shot).Value<bool?>("scorch") ?? true;
            s.Add(BenchLook.Prop("Scorch", BenchLook.Seg(new[] { "No", "Yes" }, scorch ? 1 : 0, i => Edit("scorch", i == 1)),
                "A burnt mark left on the ground a while"));
            var debris = ((JToken)shot).Value<bool?>("debris") ?? true;
            s.Add(BenchLook.Prop("Bits", BenchLook.Seg(new[] { "None", "The base's" }, debris ? 1 : 0, i => Edit("debris", i == 1)),
                "What the base's rounds knock off what they strike: chips, dirt, sparks, blood"));
            s.Add(BenchLook.Text("At the gun", "b-subhead"));
            var smoke = ((JToken)shot).Value<bool?>("smoke") ?? true;
            s.Add(BenchLook.Prop("Smoke", BenchLook.Seg(new[] { "None", "The base's" }, smoke ? 1 : 0, i => Edit("smoke", i == 1)),
                "The base's powder smoke from the barrel, and its blast"));
            var cases = ((JToken)shot).Value<bool?>("cases") ?? true;
            s.Add(BenchLook.Prop("Cases", BenchLook.Seg(new[] { "None", "Thrown" }, cases ? 1 : 0, i => Edit("cases", i == 1)),
                "A spent case thrown out after each shot"));
            ShowShot();
            return s;
        }
    }
}
