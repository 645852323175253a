using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Firearms;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>
    ///     The mod bench: the shot bolt, the sounds a mod points at, and the figures a mod is compared by.
    /// </summary>
    public sealed partial class ModBench : MonoBehaviour
    {
        // A colour for the shot: a swatch with its hex box, and the presets underneath when asked for.
        private VisualElement ColourRow(string label, string key, string otherwise, System.Action<string> set, bool presets)
        {
            var value = ShotEntry?.Value<string>(key) ?? otherwise;
            var given = BenchLook.Box("grow");
            var row = BenchLook.Box("row", "grow");
            var swatch = BenchLook.Box("b-swatch");
            swatch.style.backgroundColor = BenchLook.Hex(value.StartsWith("#") ? value : "#" + value);
            row.Add(swatch);
            var field = BenchLook.Field(value, text =>
            {
                var hex = text.Trim();
                // An empty box stays empty and fails the parse, so a colour cannot be cleared from
                // here.
                if (hex.Length > 0 && !hex.StartsWith("#")) hex = "#" + hex;
                if (ColorUtility.TryParseHtmlString(hex, out _))
                {
                    set(hex.ToLowerInvariant());
                }
                else
                {
                    Toast("A colour is written #ff3b2f");
                }
            });
            field.AddToClassList("grow");
            row.Add(field);
            given.Add(row);
            if (presets)
            {
                var swatches = BenchLook.Box("b-presets");
                foreach (var colour in Lightsaber.Colours)
                {
                    // RGB only, so presets are always six digits with no alpha.
                    var hex = "#" + ColorUtility.ToHtmlStringRGB(colour).ToLowerInvariant();
                    var preset = BenchLook.Box("b-swatch");
                    preset.style.backgroundColor = colour;
                    preset.EnableInClassList("on", string.Equals(hex, value, System.StringComparison.OrdinalIgnoreCase));
                    preset.tooltip = hex;
                    preset.RegisterCallback<ClickEvent>(_ => set(hex));
                    swatches.Add(preset);
                }
                given.Add(swatches);
            }
            return BenchLook.Prop(label, given, null);
        }

        private VisualElement ShotSlider(JObject shot, string key, string label, float least, float most, float otherwise, bool whole, double step, string tip, System.Action<JToken> set, float typed = float.NaN, string tick = "Tick: where a new bolt starts", System.Action<double> moving = null)
        {
            // A typed number may go past the slider's end; the slider itself stops at most.
            var top = float.IsNaN(typed) ? most : typed;
            // A missing or non-numeric value falls back to the default.
            var value = shot[key] is JValue { Type: JTokenType.Float or JTokenType.Integer } v ? (float)v : otherwise;
            var row = BenchLook.Box("b-shot-row");
            var name = BenchLook.Text(label);
            name.tooltip = tip;
            row.Add(name);
            float Snap(double number) => whole ? Mathf.Round((float)number) : (float)number;
            // A whole number is written as an integer token, so the file holds 3 rather than 3.0.
            void Save(double number) => set(whole ? (JToken)Mathf.RoundToInt(Snap(number)) : Snap(number));
            var field = BenchLook.Field(ModFields.Shown(Snap(value)), text =>
            {
                if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    // The upper end is typed when one is given, so a typed number can be kept past
                    // the slider's end. With most 40 and typed 200, typing 120 keeps 120 while the
                    // slider sits at 40.
                    Save(Mathf.Clamp(number, least, top));
                }
                else
                {
                    Toast(label + " takes a number");
                }
            });
            field.AddToClassList("num");
            // The thumb is held at the slider's end when the kept value is past it.
            var slider = new BenchSlider(least, most, Mathf.Min(value, most), otherwise, null, step, whole);
            slider.tooltip = tick;
            // The number answers while the thumb moves and only the file waits for the letting go.
            slider.Moving += at =>
            {
                // Without notify, so the text box's own handler does not write the file on every
                // step of the drag.
                field.SetValueWithoutNotify(ModFields.Shown(Snap(at)));
                moving?.Invoke(at);
            };
            slider.Set += at => Save(at);
            row.Add(slider);
            row.Add(field);
            return row;
        }

        /// <summary>
        ///     Draws the shot bolt to the viewport: a picture the mod brought in as it is, otherwise a streak with the
        ///     edit's colour, core, length and width. Without a shot entry, the base's own tracer is shown.
        /// </summary>
        private void ShowShot()
        {
            // With no strip, a strip on no panel, no entry, or armour, there is nothing to draw.
            if (_strip == null || _strip.panel == null || _entry == null || !_weapon) return;
            if (ShotEntry is not JObject shot)
            {
                // No shot of the mod's own: the tracer the base's firearm draws, if it has one.
                var baked = _built != null ? _built : BasePrefab();
                // True includes inactive children.
                var firearm = baked?.GetComponentInChildren<Firearm>(true);
                if (firearm != null) _strip.Tracer(firearm.tracerHead, firearm.tracerTail, firearm.tracerLength, firearm.tracerWidth);
                return;
            }
            var colour = Parse(shot.Value<string>("colour"), new Color(1f, 0.23f, 0.18f));
            var core = Parse(shot.Value<string>("core"), Color.white);
            var glow = shot.Value<bool?>("glow") ?? true;
            var light = shot.Value<float?>("light") ?? 2.5f;
            var picture = shot.Value<string>("picture");
            // A picture that is named but not found falls back to the streak.
            var drawn = picture != null ? _project.Picture(picture) : null;
            var burst = shot.Value<float?>("burst") ?? 1f;
            var sparks = shot.Value<int?>("sparks") ?? 8;
            var scorch = shot.Value<bool?>("scorch") ?? true;
            if (drawn != null) _strip.Bolt(drawn, false, colour, core, glow, light, burst, sparks, scorch);
            else _strip.Bolt(ShotLook.Streak(colour, core, shot.Value<int?>("length") ?? 18, shot.Value<int?>("width") ?? 3), true, colour, core, glow, light, burst, sparks, scorch);
        }

        /// <summary>
        /// Takes hex with or without '#'. Null or unparsable text gives the fallback.
        /// </summary>
        private static Color Parse(string hex, Color otherwise) =>
            hex != null && ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out var c) ? c : otherwise;

        /// <summary>
        ///     Brings a picture for the shot in, made from the streak the game would draw now with a transparent margin
        ///     round it, and writes it as the mod's shot picture.
        /// </summary>
        private void DrawShot()
        {
            if (ShotEntry is not JObject shot) return;
            var streak = Firearms.ShotLook.Streak(Parse(shot.Value<string>("colour"), Color.red), Parse(shot.Value<string>("core"), Color.white), shot.Value<int?>("length") ?? 18, shot.Value<int?>("width") ?? 3);
            // A transparent frame around the streak, with the streak put in where it was.
            var frame = new Texture2D(streak.width + 4, streak.height + 6, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
            };
            var surface = frame;
            // A new Color32 array is all zeros, which is transparent black; the new texture's
            // contents are not relied on.
            surface.SetPixels32(new Color32[surface.width * surface.height]);
            surface.SetPixels32(2, 3, streak.width, streak.height, streak.GetPixels32());
            surface.Apply(false);
            // Its pixels are copied into the frame, so the streak texture is destroyed here.
            Object.Destroy(streak);
            // A name no file in the folder or picture in the project already has.
            var file = NameOf(_entry) + ".shot.png";
            // The counter starts at 2, so names run X.shot.png, X.shot2.png, X.shot3.png. The
            // project's pictures are checked too, because a picture can be in the project before
            // any file is written for it.
            for (var collision = 2; System.IO.File.Exists(System.IO.Path.Combine(_project.Folder, file)) || _project.Pictures.ContainsKey(file); collision++)
                file = NameOf(_entry) + ".shot" + collision + ".png";
            frame.name = System.IO.Path.GetFileNameWithoutExtension(file);
            _project.Replace(file, frame);
            // The picture is set before Changed, so the change includes it.
            shot["picture"] = file;
            _project.Changed();
            _slot = ShotSlot;
            Rails();
            ShowPicture(false);
            Rebuild();
            Inspector();
            State();
        }

        /// <summary>
        ///     The sounds a mod can give its weapon, a row per slot: the gun's set or the swung weapon's.
        /// </summary>
        private VisualElement SoundsSection(bool gun)
        {
            var section = BenchLook.Section("Sounds", BenchLook.Text("empty: the base's", "faint"));
            var rows = gun ? GunSounds : SwungSounds;
            foreach (var (slot, label, tip) in rows)
            {
                section.Add(SoundRow(slot, label, tip));
            }
            return section;
        }

        /// <summary>
        ///     One slot: its name, the files it plays (each can be heard by clicking it and taken out), and a button
        ///     that adds another.
        /// </summary>
        private VisualElement SoundRow(string slot, string label, string tip)
        {
            var files = SoundFiles(slot);
            var row = BenchLook.Box("b-soundrow");
            row.EnableInClassList("set", files.Count > 0);
            var name = BenchLook.Text(label);
            name.tooltip = tip;
            row.Add(name);
            var set = BenchLook.Box("b-sounds");
            if (files.Count == 0) set.Add(BenchLook.Text("the base's", "faint"));
            foreach (var file in files)
            {
                var sound = BenchLook.Box("b-sound");
                sound.tooltip = "Play " + file;
                sound.Add(BenchLook.Text(System.IO.Path.GetFileNameWithoutExtension(file), "mono"));
                sound.RegisterCallback<ClickEvent>(_ => Hear(file));
                // The list is read again at click time, not captured, so earlier removals are not
                // undone. Every entry equal to this file goes, including duplicates.
                var take = BenchLook.Btn(null, () => SetSounds(slot, SoundFiles(slot).Where(one => one != file).ToList()), "x", "sm ghost");
                take.tooltip = "Take it out";
                sound.Add(take);
                set.Add(sound);
            }
            row.Add(set);
            // Declared first so the click handler can capture the button it belongs to.
            Button add = null;
            add = BenchLook.Btn(null, () => Pick(slot, add), "plus", "sm ghost");
            add.tooltip = "Add a sound from the mod's folder (.wav, .ogg or .mp3)";
            row.Add(add);
            return row;
        }

        /// <summary>Where a slot's sounds come from in the file: one name, or a list of them that is used a different one on each play.</summary>
        private List<string> SoundFiles(string slot)
        {
            // With no entry, no sounds object, or no such slot, the list is empty.
            var value = (_entry?["sounds"] as JObject)?[slot];
            if (value == null) return new();
            if (value.Type == JTokenType.String) return new() { (string)value };
            // Anything other than a string or an array counts as no files.
            if (value is not JArray many) return new();
            // Items in the list that are not strings are skipped.
            return many.Where(token => token.Type == JTokenType.String).Select(token => (string)token).ToList();
        }

        /// <summary>
        /// The slot's plus: a menu of the folder's sounds not in the slot yet, the one picked added
        /// and played; the last item opens the folder to put more sound files in.
        /// </summary>
        private void Pick(string slot, VisualElement under)
        {
            var taken = SoundFiles(slot);
            var there = FolderSounds().Where(f => !taken.Contains(f)).ToList();
            var choices = new List<string>(there) { "Open the folder to add sound files" };
            BenchMenu.Show(_root, under, choices, -1, i =>
            {
                // Indices at or past the offered sounds mean the folder item.
                if (i >= there.Count)
                {
                    OpenFolder();
                    return;
                }
                taken.Add(there[i]);
                SetSounds(slot, taken);
                Hear(there[i]);
                Inspector();
            });
        }

        private void SetSounds(string slot, List<string> files)
        {
            // A sounds value that is not an object is replaced by a new one. This needs an open
            // entry.
            if ((_entry["sounds"] as JObject) is not JObject sounds)
            {
                _entry["sounds"] = sounds = new JObject();
            }
            // An empty list takes the slot out, so the base's sounds play again.
            if (files.Count == 0)
            {
                sounds.Remove(slot);
            }
            else
            {
                // One file is written as the string it always has been; a list of them is what has more than one to pick from.
                sounds[slot] = files.Count == 1 ? files[0] : new JArray(files);
            }
            // An empty sounds object is dropped from the entry altogether.
            if (sounds.Count == 0) _entry.Remove("sounds");
            _project.Changed();
            Later();
            State();
        }

        /// <summary>
        ///     Every sound in the folder, as those paths are written in mod.json (forward slashes, from the folder's own root).
        /// </summary>
        private List<string> FolderSounds()
        {
            var sounds = new List<string>();
            if (_project == null || !System.IO.Directory.Exists(_project.Folder)) return sounds;
            foreach (var full in System.IO.Directory.GetFiles(_project.Folder, "*", System.IO.SearchOption.AllDirectories))
            {
                if (!ModSounds.IsSound(full)) continue;
                // The folder prefix is cut and separators made forward, so "<folder>\sfx\shot.wav"
                // becomes "sfx/shot.wav". The trim covers a folder given with or without a
                // trailing separator.
                sounds.Add(full.Substring(_project.Folder.Length).Replace('\\', '/').TrimStart('/'));
            }
            sounds.Sort(System.StringComparer.OrdinalIgnoreCase);
            return sounds;
        }

        /// <summary>Whether any of the sounds the mod has chosen is this file, in whichever slot.</summary>
        private bool UsesSound(string file)
        {
            if ((_entry?["sounds"] as JObject) is not JObject sounds) return false;
            // File names are matched ignoring case.
            return sounds.Properties().Any(slot => SoundFiles(slot.Name).Any(name => string.Equals(name, file, System.StringComparison.OrdinalIgnoreCase)));
        }

        private string Pick(string slot)
        {
            var files = SoundFiles(slot);
            // Random.Range's integer upper bound is exclusive, so each file is equally likely. An
            // empty slot gives null.
            return files.Count == 0 ? null : files[Random.Range(0, files.Count)];
        }

        /// <summary>
        ///     Plays one of the mod's sounds, loaded from the mod's own folder. A sound that cannot be loaded is said, with its own reason.
        /// </summary>
        private void Hear(string file)
        {
            if (file == null || _project == null)
            {
                return;
            }
            try
            {
                var clip = ModSounds.Load(System.IO.Path.Combine(_project.Folder, file));
                if (clip == null)
                {
                    return;
                }
                // One source is added on the first play and kept for every later one.
                if (_ear == null)
                {
                    _ear = gameObject.AddComponent<AudioSource>();
                    _ear.playOnAwake = false;
                    // Fully 2D, so the preview's volume does not depend on where the camera is.
                    _ear.spatialBlend = 0f;
                }
                // PlayOneShot lets quick clicks overlap rather than cut each other off.
                _ear.PlayOneShot(clip);
            }
            catch (System.Exception e) when (e is ModProblem or System.IO.IOException)
            {
                Toast(e.Message);
            }
        }

        // The numbers a prefab's own components were written with, read once and kept by prefab and group.
        private static JObject OurDump(GameObject prefab, string group)
        {
            // Kept by prefab name, so prefabs that share a name share an entry for the whole
            // session.
            var key = prefab.name + "|" + group;
            if (OurDumps.TryGetValue(key, out var dump)) return dump;
            var part = PartOf(prefab, group);
            // A prefab without the part stores an empty object, so the lookup is not repeated.
            return OurDumps[key] = part != null ? ModFields.Dump(part) : new JObject();
        }

        /// <summary>
        ///     What a prefab is, for comparing it with what is like it: a gun, a melee weapon, a shooting weapon, or a
        ///     piece of armour by its layer. A firearm on the prefab makes it a gun, and the name tells a shooting weapon
        ///     from a melee one.
        /// </summary>
        private static string Kind(GameObject prefab, string name, bool weapon)
        {
            if (prefab == null) return "";
            // The layer is part of the kind, so armour only matches pieces on the same layer.
            if (!weapon) return prefab.GetComponentInChildren<ArmorPiece>(true) is { } piece ? "piece " + piece.layer : "piece";
            // A firearm decides before the name does.
            if (prefab.GetComponentInChildren<Firearm>(true) != null) return "gun";
            return !Shooting.Contains(name ?? "") ? "melee" : "shooting";
        }

        /// <summary>
        ///     The bases of the same kind as this mod's, which its own numbers are set beside. Melee weapons are only set
        ///     beside the arena's armoury; armour with fewer than four of its kind is set beside every armour base.
        /// </summary>
        private List<Base> Peers()
        {
            var ours = BaseOf(_entry);
            var kind = Kind(BasePrefab(), ours, _weapon);
            var peers = new List<Base>();
            foreach (var base_ in Bases(_weapon))
            {
                if (Kind(base_.Prefab, base_.Name, _weapon) != kind) continue;
                // Melee is compared only with the arena's armoury.
                if (_weapon && kind == "melee" && base_.Group != "The arena's armoury") continue;
                peers.Add(base_);
            }
            if (!_weapon && peers.Count < 4) peers = new List<Base>(Bases(false));
            return peers;
        }

        /// <summary>
        ///     The number a measure reads on a prefab, or nothing when the component carries no such field. A true or
        ///     false field reads as one or zero; a field that cannot be found is absent rather than zero.
        /// </summary>
        private static float? Read(GameObject go, string group, string field, bool ours)
        {
            if (go == null) return null;
            // Ours reads the cached dump of a base prefab; otherwise the part is dumped afresh,
            // since a built copy can change between calls.
            var token = ours ? OurDump(go, group)[field] : PartOf(go, group) is { } part ? ModFields.Dump(part)[field] : null;
            if (token is JValue { Type: JTokenType.Float or JTokenType.Integer } number) return (float)number;
            // Strings, objects and missing fields read as nothing.
            return token is JValue { Type: JTokenType.Boolean } flag ? ((bool)flag ? 1f : 0f) : null;
        }

        /// <summary>
        ///     What the measure reads as on each of the peers' own prefabs.
        /// </summary>
        private List<float> OursOf(string group, string field)
        {
            var numbers = new List<float>();
            if (_entry == null) return numbers;
            foreach (var base_ in Peers())
            {
                var value = Read(base_.Prefab, group, field, true);
                if (value is { } number) numbers.Add(number);
            }
            return numbers;
        }

        /// <summary>
        ///     The section that shows how the mod's figures compare with the bases like it.
        /// </summary>
        private VisualElement StatsSection()
        {
            var section = BenchLook.Section("How it compares", BenchLook.Text("", "faint"));
            _statsBox = BenchLook.Box();
            section.Add(_statsBox);
            Stats();
            return section;
        }

        /// <summary>
        ///     The figures in the comparison section: a bar per number the game keeps about this kind of thing, laid along
        ///     the range its peers give it, and the loadout points last.
        /// </summary>
        private void Stats()
        {
            // && binds tighter than ||, so this returns when there is no box, when the box is on
            // no panel and has no parent either, or when no entry is open.
            if (_statsBox == null || _statsBox.panel == null && _statsBox.parent == null || _entry == null) return;
            _statsBox.Clear();
            var prefab = BasePrefab();
            if (prefab == null) return;
            var peers = Peers();
            if (_statsBox.parent?.Q<VisualElement>(null, "b-section-head")?.Q<Label>(null, "faint") is { } head) head.text = "against " + peers.Count + " of ours";
            if (_weapon) SideBySide(prefab, peers);
            else Coverage(prefab);
            var kind = Kind(prefab, BaseOf(_entry), _weapon);
            // Armour uses the piece measures, guns the gun measures, and melee and shooting
            // weapons alike the melee measures.
            var rows = !_weapon ? PieceMeasures : kind == "gun" ? GunMeasures : MeleeMeasures;
            var built = _built;
            foreach (var measure in rows)
            {
                // The built copy's value where there is one, the base's own otherwise.
                var mine = Read(built, measure.Group, measure.Field, false) ?? Read(prefab, measure.Group, measure.Field, true);
                var basic = Read(prefab, measure.Group, measure.Field, true);
                // A measure the item itself lacks is left out entirely.
                if (mine == null) continue;
                var theirs = new List<float>();
                foreach (var base_ in peers)
                {
                    // Peers without the field are skipped rather than counted as zero.
                    if (Read(base_.Prefab, measure.Group, measure.Field, true) is { } number) theirs.Add(number);
                }
                _statsBox.Add(MeterRow(measure.Label, mine.Value, basic, theirs, measure.Lower, measure.Best));
            }
            var others = new List<float>();
            foreach (var base_ in peers)
            {
                others.Add(_weapon
                    ? (float)Modes.Brawl.Points.WorthOf(base_.Prefab.GetComponentInChildren<WeaponPickup>(true), base_.Name)
                    : Modes.Brawl.Points.WorthOf(base_.Prefab.GetComponentInChildren<ArmorPiece>(true)));
            }
            // Points written in the entry win over the worked-out ones.
            var points = _entry["points"] is JValue { Type: JTokenType.Float or JTokenType.Integer } p ? (float)p : AutoPoints();
            var basicPoints = _weapon ? Modes.Brawl.Points.WorthOf(prefab.GetComponentInChildren<WeaponPickup>(true), BaseOf(_entry))
                : Modes.Brawl.Points.WorthOf(prefab.GetComponentInChildren<ArmorPiece>(true));
            // Fewer points ranks better.
            _statsBox.Add(MeterRow("Loadout points", points, basicPoints, others, lower: true, best: "is cheapest"));
        }

        /// <summary>
        ///     One figure along the range the other bases give it: its number, where it sits among them, and the
        ///     drift from the base's own value when the mod changed it.
        /// </summary>
        private static VisualElement MeterRow(string label, float value, float? basic, List<float> ours, bool lower, string best)
        {
            var row = BenchLook.Box("b-meter-row");
            row.Add(BenchLook.Text(label, "b-meter-name"));
            // The range starts at the value itself, so it always lies inside even with no peers. A
            // value of 5, peers of 3 and 8 and a base of 10 give 3 to 10.
            var low = value;
            var high = value;
            foreach (var number in ours)
            {
                low = Mathf.Min(low, number);
                high = Mathf.Max(high, number);
            }
            if (basic is { } b)
            {
                low = Mathf.Min(low, b);
                high = Mathf.Max(high, b);
            }
            var meter = BenchSlider.Meter(low, high, value, basic, ours);
            row.Add(meter);
            row.Add(BenchLook.Text(Number(value), "mono", "b-meter-value"));
            // The place is one more than the peers strictly better by more than 1e-5, so ties
            // share the better place. With lower, a value of 4 and peers 2, 4 and 6, it is #2 of
            // 4.
            var place = 1;
            foreach (var number in ours)
            {
                if (lower ? number < value - 1e-5f : number > value + 1e-5f) place++;
            }
            var rank = BenchLook.Text(ours.Count == 0 ? "" : "#" + place, "faint", "mono", "b-meter-rank");
            rank.tooltip = ours.Count == 0 ? "" : $"#{place} of {ours.Count + 1}, with ours of its kind: #1 {best}";
            row.Add(rank);
            // There is no percentage against a base of zero, and none when the change is within
            // 1e-4 of the base's size (at least 1e-4 outright).
            if (basic is { } was && Mathf.Abs(was) > 1e-5f && Mathf.Abs(value - was) > 1e-4f * Mathf.Max(1f, Mathf.Abs(was)))
            {
                // Dividing by the base's magnitude keeps the sign honest for negative bases: from
                // 10 to 12 is +20%, and from -5 to -4 is also +20%.
                var drift = (value - was) / Mathf.Abs(was);
                var better = lower ? drift < 0 : drift > 0;
                var delta = BenchLook.Text((drift > 0 ? "+" : "") + Mathf.RoundToInt(drift * 100) + "%", "mono", better ? "b-up" : "b-down");
                delta.tooltip = "Against the base's " + Number(was);
                row.Add(delta);
            }
            else
            {
                // An empty cell, so every row has the same number of children with or without a
                // drift.
                row.Add(BenchLook.Text("", "b-up"));
            }
            return row;
        }

        /// <summary>
        /// Invariant culture, so the point is always '.'. 250.7 shows as 251, 3.00002 as 3, 0.456
        /// as 0.46, and 12.34 as 12.3.
        /// </summary>
        private static string Number(float v) => Mathf.Abs(v) >= 100 ? Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : Mathf.Abs(v - Mathf.Round(v)) < 1e-4f ? Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString(Mathf.Abs(v) < 1 ? "0.00" : "0.0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        ///     The side-by-side a weapon gets in place of the coverage, above the figures: the base's sprite and the one
        ///     the mod drew, at the same zoom, and then the drawn length against the peers' sprites.
        /// </summary>
        private void SideBySide(GameObject prefab, List<Base> peers)
        {
            var drawn = _project.Picture(_entry.Value<string>("picture"));
            var theirs = BaseLook(BaseOf(_entry), prefab);
            // With neither picture, the length meter is skipped as well.
            if (drawn == null && theirs == null) return;
            var strip = BenchLook.Box("b-sidebyside");
            // One zoom for both, so the two are seen at their true sizes against each other.
            var height = Mathf.Max(drawn != null ? drawn.height : 0, theirs != null ? theirs.height : 0);
            var length = (drawn != null ? drawn.width : 0) + (theirs != null ? theirs.width : 0);
            // The pair fits 120 px high and 260 px long together, at a whole zoom from 1 to 6.
            // Max(1, …) avoids dividing by zero. Heights 20 and 30 with widths 40 and 50 give
            // min(4, 2.89), floored to 2.
            var zoom = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(120f / Mathf.Max(1, height), 260f / Mathf.Max(1, length))), 1, 6);
            void One(Texture2D texture, string caption)
            {
                var cell = BenchLook.Box("b-sbs-col");
                var pic = BenchLook.Box("b-sbs-pic");
                if (texture != null)
                {
                    pic.style.width = texture.width * zoom;
                    pic.style.height = texture.height * zoom;
                    pic.style.backgroundImage = new StyleBackground(Background.FromTexture2D(texture));
                }
                cell.Add(pic);
                cell.Add(BenchLook.Text(caption, "faint", "mono"));
                strip.Add(cell);
            }
            One(theirs, "base " + (theirs != null ? theirs.height + " px" : ""));
            One(drawn, "this " + (drawn != null ? drawn.height + " px" : ""));
            _statsBox.Add(strip);
            // A gun is measured along its width, anything else along its height.
            if (drawn != null)
            {
                var alongside = new List<float>();
                foreach (var base_ in peers)
                {
                    // Peers are measured by their longer side, whatever their kind.
                    if (base_.Look != null) alongside.Add(Mathf.Max(base_.Look.rect.width, base_.Look.rect.height));
                }
                var along = prefab.GetComponentInChildren<Firearm>(true) != null ? drawn.width : drawn.height;
                // The base's length measured the same way as the mod's. With no base sprite it is
                // null, and no drift is shown.
                float? across = theirs != null ? prefab.GetComponentInChildren<Firearm>(true) != null ? theirs.width : theirs.height : null;
                _statsBox.Add(MeterRow("Length, px", along, across, alongside, lower: false, best: "is longest"));
            }
        }
    }
}
