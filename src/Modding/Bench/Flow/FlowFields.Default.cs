/*
 * Builds the editing control for one pin's stored value, in a compact form for a node's body or a
 * wider form for the inspector, and reports every accepted edit through the set callback as a
 * JToken, with null meaning cleared. Make first asks PinPicks for a pick request and, if there is
 * one, uses a PickField whatever the pin's kind; otherwise the kind chooses a tick box, number
 * field, choice button, two-field vector, colour swatch, JSON list box, switchable Any holder or
 * raw text field. Several callbacks reassign the captured value so that a rejected entry can be
 * put back to the last accepted one.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Modding.Bench.Pick;
using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
    public static class FlowFields
    {
        // The one the node's body uses.
        public static VisualElement Inline(VisualElement root, PinDef pin, JToken value, Action<JToken> set, NodeDef def = null) =>
            Make(root, pin, value, set, small: true, def: def);

        // The inspector's: what the node shows, plus a written list the node has no room for.
        public static VisualElement Wide(VisualElement root, PinDef pin, JToken value, Action<JToken> set, NodeDef def = null) =>
            Make(root, pin, value, set, small: false, def: def);

        static VisualElement Make(VisualElement root, PinDef pin, JToken value, Action<JToken> set, bool small, NodeDef def)
        {
            // A pick request overrides the pin's kind; only a string value is handed on as the
            // current address, and an emptied address is stored as null.
            var want = PinPicks.For(def, pin);
            if (want != null)
                return new PickField(root, want, value?.Type == JTokenType.String ? (string)value : null, address => set(string.IsNullOrEmpty(address) ? null : new JValue(address)), small);

            // Object pins have no typed value here: the compact form gets an empty element and the
            // wide form a faint note.
            if (pin.Kind == PinKind.Object)
            {
                if (small) return new VisualElement();
                return BenchLook.Text("Given by a wire", "faint");
            }

            switch (pin.Kind)
            {
                case PinKind.Bool:
                    {
                        // Anything other than a JSON boolean, including null or the string "true",
                        // starts unticked.
                        bool on = value?.Type == JTokenType.Boolean && (bool)value;
                        var tick = BenchLook.Box("f-tick", "nodrag");
                        tick.EnableInClassList("on", on);
                        tick.RegisterCallback<ClickEvent>(e =>
                        {
                            // Stopped so the click is handled by the tick alone and not by the
                            // elements behind it.
                            e.StopPropagation();
                            on = !on;
                            tick.EnableInClassList("on", on);
                            set(on);
                        });
                        return tick;
                    }
                case PinKind.Int:
                case PinKind.Float:
                    {
                        bool whole = pin.Kind == PinKind.Int;
                        var f = Field(Number(value), small, true);
                        f.AddToClassList("num");
                        f.RegisterValueChangedCallback(e =>
                        {
                            string text = e.newValue.Trim();
                            if (text.Length == 0) { set(null); return; }
                            // Commas become points, so "2,5" reads as 2.5; unparsable text is
                            // replaced by the last accepted value's text and nothing is set.
                            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                            { f.SetValueWithoutNotify(Number(value)); return; }
                            // Int pins round with Math.Round's default to-even rule: "2.6" stores
                            // 3, "2.5" stores 2.
                            var j = whole ? (JToken)new JValue((long)Math.Round(n)) : new JValue(n);
                            f.SetValueWithoutNotify(Number(j));
                            // Remembered so a later bad entry reverts to this number rather than
                            // the one the field opened with.
                            value = j;
                            set(j);
                        });
                        return f;
                    }
                case PinKind.Enum:
                    {
                        var choices = pin.Choices ?? Array.Empty<string>();
                        // A non-string value shows the first choice, or an empty label when there
                        // are none, without storing anything until a choice is made.
                        var now = value?.Type == JTokenType.String ? (string)value : choices.Length > 0 ? choices[0] : "";
                        var b = BenchLook.Btn(now.Spaced(), null, "chev", small ? "sm drop f-drop" : "drop");
                        b.AddToClassList("nodrag");
                        // The menu shows spaced labels but stores the raw choice; IndexOf gives -1
                        // when the shown value isn't among the choices.
                        b.clicked += () => BenchMenu.Show(root, b, Array.ConvertAll(choices, ModRead.Spaced),
                            Array.IndexOf(choices, now), i =>
                        { now = choices[i]; b.Q<Label>().text = now.Spaced(); set(now); });
                        return b;
                    }
                case PinKind.Vector:
                    {
                        var row = BenchLook.Box("row", "nodrag");
                        JArray a = value as JArray;
                        // Missing components read as 0, and each is shown to at most two decimals,
                        // so 1.234 appears as "1.23".
                        float x = a is { Count: > 0 } ? (float)a[0] : 0, y = a is { Count: > 1 } ? (float)a[1] : 0;
                        var fx = Field(x.ToString("0.##", CultureInfo.InvariantCulture), small, true);
                        var fy = Field(y.ToString("0.##", CultureInfo.InvariantCulture), small, true);
                        fx.style.flexGrow = fy.style.flexGrow = 1;
                        fy.style.marginLeft = 3;
                        // Either field's change re-reads both; with fx "1,5" and fy empty, nothing
                        // is set until fy parses.
                        void go(ChangeEvent<string> _)
                        {
                            // Comma-decimal welcome. A half-typed entry isn't a vector yet.
                            if (float.TryParse(fx.value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float vx)
                                && float.TryParse(fy.value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float vy))
                                set(new JArray(vx, vy));
                        }
                        fx.RegisterValueChangedCallback(go);
                        fy.RegisterValueChangedCallback(go);
                        row.Add(fx);
                        row.Add(fy);
                        return row;
                    }
                case PinKind.Colour:
                    {
                        // Only a string that parses as an HTML colour is used; anything else opens
                        // as white.
                        Color c = value?.Type == JTokenType.String && ColorUtility.TryParseHtmlString((string)value, out var h) ? h : Color.white;
                        var swatch = BenchLook.Box("b-swatch", "f-swatch", "nodrag");
                        swatch.style.backgroundColor = c;
                        swatch.RegisterCallback<ClickEvent>(e =>
                        {
                            e.StopPropagation();
                            // Picks only recolour the swatch; the last callback writes the value
                            // as lowercase "#rrggbb", dropping alpha.
                            BenchColour.Show(root, swatch, (Color32)c,
                                picked => { c = picked; swatch.style.backgroundColor = c; },
                                () => set("#" + ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant()));
                        });
                        return swatch;
                    }
                case PinKind.List:
                    // The compact form has no room for a list.
                    if (small) return new VisualElement();
                    {
                        var f = Field(value?.ToString(Formatting.None) ?? "", small: false, mono: true, multiline: true);
                        f.textEdition.placeholder = "[ ]";
                        f.RegisterValueChangedCallback(e =>
                        {
                            // Blank clears the value. Text that isn't a JSON array is put back to
                            // the last stored value.
                            try { var j = string.IsNullOrWhiteSpace(e.newValue) ? null : JArray.Parse(e.newValue); value = j; set(j); }
                            catch (JsonException) { f.SetValueWithoutNotify(value?.ToString(Formatting.None) ?? ""); }
                        });
                        return f;
                    }
                case PinKind.Any:
                    // Anything: left empty, typed, or picked in the game — an item, a thing, a quest — and the
                    // way it was picked is the way it comes back out, since a bare name could mean more than one.
                    {
                        var holder = new VisualElement();
                        holder.AddToClassList("row");
                        holder.AddToClassList("nodrag");
                        holder.style.flexGrow = 1;
                        var anything = new PickWant("something of the game's", PickKind.Item, PickKind.Thing, PickKind.Quest, PickKind.Asset) { Free = true };
                        string shown = value == null || value.Type == JTokenType.Null ? ""
                            : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
                        if (value?.Type == JTokenType.String && Address.Looks(shown)) StandingBy(shown);
                        else Typed(shown);
                        // Rebuilds the holder as a text field and a search button; typed text goes
                        // through Literal first, so "42" stores integer 42, "hi" the string "hi"
                        // and empty text null.
                        void Typed(string shown)
                        {
                            holder.Clear();
                            var f = Field(shown, small: small, mono: false);
                            f.style.flexGrow = 1;
                            f.RegisterValueChangedCallback(e =>
                                set(Literal(e.newValue) ?? (e.newValue.Length != 0 ? new JValue(e.newValue) : null)));
                            holder.Add(f);
                            var pick = BenchLook.Btn(null, null, "search", small ? "sm ghost f-anypick" : "sm ghost");
                            pick.tooltip = "Pick one of the game's things, items or quests";
                            pick.clicked += () => PickerView.Open(root, holder, anything, null, (p, t) =>
                            {
                                // A picked entry is written in the picker's own address form,
                                // otherwise the returned text is stored as is, and the holder
                                // switches to the matching mode.
                                string address = p != null ? anything.Write(p) : t;
                                set(string.IsNullOrEmpty(address) ? null : new JValue(address));
                                if (p != null) StandingBy(address);
                                else Typed(address ?? "");
                            });
                            holder.Add(pick);
                        }
                        // Shows the PickField instead; clearing it, or entering text that doesn't
                        // look like an address, switches back to the typed field.
                        void StandingBy(string address)
                        {
                            holder.Clear();
                            holder.Add(new PickField(root, anything, address, now =>
                            {
                                set(string.IsNullOrEmpty(now) ? null : new JValue(now));
                                if (string.IsNullOrEmpty(now) || !Address.Looks(now)) Typed(now ?? "");
                            }, small));
                        }
                        return holder;
                    }
                default:
                    bool wired = pin.Kind == PinKind.Object;
                    // Strings show their raw text and other tokens their compact JSON.
                    var raw = Field(value == null || value.Type == JTokenType.Null ? "" : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None), small, wired);
                    if (wired) raw.textEdition.placeholder = "thing/…";
                    raw.RegisterValueChangedCallback(e =>
                    {
                        // Empty text clears to null except on Text pins, which keep an empty
                        // string.
                        string text = e.newValue;
                        // An `Any` is an anything: a typed number is that number.
                        if (pin.Kind == PinKind.Any && Literal(text) is { } typed) { set(typed); return; }
                        set(text.Length == 0 && pin.Kind != PinKind.Text ? null : new JValue(text));
                    });
                    return raw;
            }
        }

        /// <summary>
        /// BenchLook.Field gets a do-nothing handler; each caller registers its own change callback
        /// on the returned field.
        /// </summary>
        static TextField Field(string value, bool small, bool mono, bool multiline = false)
        {
            var f = BenchLook.Field(value, _ => { }, multiline, mono);
            f.AddToClassList("nodrag");
            if (small) f.AddToClassList("f-small");
            return f;
        }

        // 3 not 3.0 — JValue.ToString on a double makes the latter.
        public static string Number(JToken v) =>
            v?.Type is JTokenType.Integer or JTokenType.Float
                ? ((double)v).ToString("0.###", CultureInfo.InvariantCulture) : "";

        // The Any's read of the typed text: a number or a yes/no stays one rather than coming out as
        // its printed form; null when it's words.
        static JToken Literal(string t)
        {
            // Only lowercase "true" or "false" become booleans; "3.0" becomes long 3, "2.5" stays
            // a double, 1e16 stays a double because it passes the 1e15 limit, and a bracketed text
            // that fails to parse falls through to null.
            t = t.Trim();
            if (t == "true" || t == "false") return t == "true";
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                return Math.Abs(n - Math.Round(n)) < 1e-9 && Math.Abs(n) < 1e15 ? (JToken)(long)Math.Round(n) : new JValue(n);
            if (t.StartsWith("[", StringComparison.Ordinal))
                try { return JArray.Parse(t); } catch (JsonException) { }
            return null;
        }
    }
}
