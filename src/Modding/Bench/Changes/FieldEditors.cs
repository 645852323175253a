/*
 * Builds the editing widgets for one row of the Changes list from a FieldNode. Row lays out the
 * label, the game's value where the mod changed it, and a reset button, and passes the node to
 * Into, which picks widgets by its Kind. Each widget reports edits only through the set callback,
 * and the reset button sends a null to it. The FieldContext supplies the root for menus and
 * pickers, toasts, pictures, sounds and the mod's folder. Number can wrap the row in a block with
 * a slider under it, and Row returns that block in its place, so callers add whatever Row returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Modding.Bench.Pick;

namespace Modding.Bench.Changes
{
    /// <summary>The widgets a list lays its values out with.</summary>
    public static class FieldEditors
    {
        /// <summary>A row, holding the one its value is edited with.</summary>
        public static VisualElement Row(FieldNode n, JToken now, bool changed, Action<JToken> set, FieldContext ctx, int depth = 0)
        {
            var row = BenchLook.Box("b-field-row", "c-row");
            // Each level of depth indents by 16 on top of 4, so depth 2 gives 36.
            row.style.paddingLeft = 4 + depth * 16;
            // The "set" class marks rows the mod has changed.
            row.EnableInClassList("set", changed);

            var name = BenchLook.Text(n.Label);
            // The tooltip is the tip, then the key on its own line, or just the key when there is
            // no tip.
            name.tooltip = (n.Tip != null ? n.Tip + "\n" : "") + n.Key;
            row.Add(name);

            // What the game holds, where the mod changed it.
            if (changed && n.Ours != null
             && (n.Kind == FieldKind.Number || n.Kind == FieldKind.Whole
              || n.Kind == FieldKind.Bool || n.Kind == FieldKind.Choice || n.Kind == FieldKind.Colour))
            {
                // Only kinds with a short single reading show the game's value, and only when the
                // game has one.
                var was = BenchLook.Text(Shown(n.Ours), "faint", "mono", "b-was");
                was.tooltip = "The game's";
                row.Add(was);
            }

            // A missing value is drawn from the game's, though Number and Text still leave their
            // boxes empty unless changed.
            var block = Into(n, row, name, now ?? n.Ours, changed, set, ctx);

            if (changed)
            {
                // Sending null drops the mod's change for this field.
                var reset = BenchLook.Btn(null, () => set(null), "x", "sm ghost");
                reset.tooltip = "Back to the game's";
                reset.AddToClassList("b-reset");
                row.Add(reset);
            }
            // Only Number returns a block, and only when both ends exist; the row is already
            // inside it, so the block stands in for the row.
            return block ?? (VisualElement)row;
        }

        /// <summary>The widgets a node is edited with, filled into its row from left to right. One that opens another list returns it to be drawn under the row.</summary>
        public static VisualElement Into(FieldNode n, VisualElement row, Label name, JToken now, bool changed,
            Action<JToken> set, FieldContext ctx)
        {
            // Every case fills the row and returns null, except the numeric one.
            switch (n.Kind)
            {
                case FieldKind.Number: case FieldKind.Whole:
                    return Number(n, row, name, now, changed, set, ctx);

                case FieldKind.Bool:
                    // Yes is selected only for a JSON boolean true; a string "true" or no value
                    // shows No, and a pick sends a bool.
                    row.Add(BenchLook.Seg(new[] { "No", "Yes" }, now != null && now.Type == JTokenType.Boolean && (bool)now ? 1 : 0, i => set(i == 1)));
                    return null;

                case FieldKind.Choice:
                {
                    var names = n.Choices ?? Array.Empty<string>();
                    // Without a string value the first choice is shown, or an empty string when
                    // there are no choices.
                    var current = now != null && now.Type == JTokenType.String ? (string)now : names.Length > 0 ? names[0] : "";
                    // Declared before it is built so the click handler can hand the button to the
                    // menu as its anchor.
                    Button pick = null;
                    // The menu shows spaced names but sends the raw name; IndexOf gives -1 when
                    // the current name is not among them.
                    pick = BenchLook.Btn(ModRead.Spaced(current), () =>
                        BenchMenu.Show(ctx.Root, pick, Array.ConvertAll(names, ModRead.Spaced), Array.IndexOf(names, current), i => set(names[i])), "chev", "sm drop");
                    pick.AddToClassList("c-wide");
                    row.Add(pick);
                    return null;
                }

                case FieldKind.Colour:
                {
                    // Anything that is not a string Unity parses as an HTML colour shows as white.
                    var c = now != null && now.Type == JTokenType.String && ColorUtility.TryParseHtmlString((string)now, out var parsed) ? parsed : UnityEngine.Color.white;
                    var swatch = BenchLook.Box("b-swatch", "c-swatch");
                    swatch.style.backgroundColor = new StyleColor(c);
                    // The picker recolours the swatch and updates c as it goes without calling
                    // set; only its closing callback writes the hex, and a reopened picker starts
                    // from the last pick.
                    swatch.RegisterCallback<ClickEvent>(_ =>
                        BenchColour.Show(ctx.Root, swatch, c, picked => { c = picked; swatch.style.backgroundColor = new StyleColor(c); },
                            () => set(Inspect.Hex(c))));
                    row.Add(swatch);
                    var typed = BenchLook.Field(now != null ? Shown(now) : "", t =>
                    {
                        // A missing leading # is added, so "ff0000" and "#ff0000" both work; text
                        // that does not parse is ignored without a toast.
                        if (ColorUtility.TryParseHtmlString(t.StartsWith("#") ? t : "#" + t, out var col)) set(Inspect.Hex(col));
                    }, false);
                    typed.AddToClassList("c-num");
                    row.Add(typed);
                    return null;
                }

                case FieldKind.Vector:
                    {
                        // One box per element of the current array; a value that is not an array
                        // draws no boxes.
                        var parts = now as JArray ?? new JArray();
                        var boxes = new List<TextField>();
                        for (int i = 0; i < parts.Count; i++)
                        {
                            // Editing any box rebuilds the whole array from every box, so one edit
                            // writes all axes.
                            var o = BenchLook.Field(ModFields.Shown(parts[i]), _ =>
                            {
                                var arr = new JArray();
                                // Commas become dots and parsing ignores the culture, so "1,5"
                                // reads as 1.5, and text that does not parse becomes 0.
                                foreach (var b in boxes)
                                    arr.Add(double.TryParse(b.value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.0);
                                set(arr);
                            }, false);
                            o.AddToClassList("num");
                            o.AddToClassList("c-axis");
                            boxes.Add(o);
                            row.Add(o);
                        }
                        return null;
                    }

                case FieldKind.Picture:
                    Picture(n, row, now, changed, set, ctx);
                    return null;

                case FieldKind.Sound:
                    Sound(n, row, now, changed, set, ctx);
                    return null;

                case FieldKind.Link:
                {
                    // What this links to at runtime is an object, a string name, or null, so there is no Ours to type.
                    var file = now != null && now.Type == JTokenType.String ? (string)now : null;
                    // The field type's own want, or a broad one over things, items, quests and
                    // assets.
                    var want = PickWant.ForType(n.Type) ?? new PickWant("what it links to",
                        PickKind.Thing, PickKind.Item, PickKind.Quest, PickKind.Asset);
                    // Clearing sends a JSON null token, not the null the reset button sends, so
                    // the cleared link is kept as the mod's value.
                    var pick = new PickField(ctx.Root, want, file, s => set(s == null ? JValue.CreateNull() : (JToken)s));
                    pick.AddToClassList("c-wide");
                    row.Add(pick);
                    return null;
                }

                case FieldKind.Text:
                    if (n.Pick != null)
                    {
                        // A string the game chooses by, namely another asset's name, becomes a picker.
                        var file = now != null && now.Type == JTokenType.String ? (string)now : null;
                        // Optional is cleared on the node's own PickWant, so it stays cleared for
                        // any later row drawn from this node.
                        n.Pick.Optional = false;
                        // Unlike a link, clearing here sends null, the same as the reset button.
                        var pick = new PickField(ctx.Root, n.Pick, file, s => set(s == null ? null : (JToken)s));
                        pick.AddToClassList("c-wide");
                        row.Add(pick);
                        return null;
                    }
                    {
                        var t = now != null && now.Type == JTokenType.String ? (string)now : "";
                        // The box shows text only once changed, with the game's string as its
                        // placeholder. Emptying it sends null only when the game has no value;
                        // where the game has one, an empty string is kept as the mod's.
                        var f = BenchLook.Field(changed ? t : "", v => set(v.Length == 0 && n.Ours == null ? null : (JToken)v),
                            t.Length > 48, false);
                        f.textEdition.placeholder = n.Ours != null && n.Ours.Type == JTokenType.String ? (string)n.Ours : "";
                        f.AddToClassList("c-text");
                        row.Add(f);
                        return null;
                    }

                default:
                    // Kinds with no editor show their value as read-only text.
                    row.Add(BenchLook.Text(now != null ? Shown(now) : "", "faint", "mono", "c-other"));
                    return null;
            }
        }

        /// <summary>What a value reads as beside its field.</summary>
        public static string Shown(JToken t)
        {
            // Strings come back bare, without JSON quotes; other tokens go through
            // ModFields.Shown.
            return t == null ? "" : t.Type == JTokenType.String ? (string)t : ModFields.Shown(t);
        }

        /// <summary>Which kind of thing a field linking to <paramref name="t"/> links to, by what the game puts in it. The ItemData first, since plenty of its assets carry a Component too.</summary>
        public static string LinkKind(Type t)
        {
            // Checked in order, so a Quest never falls through to thing, and a type matching none
            // of these gives null.
            if (t == null) return null;
            if (typeof(Player.ItemData).IsAssignableFrom(t)) return "item";
            if (typeof(Story.Quest).IsAssignableFrom(t)) return "quest";
            if (typeof(GameObject).IsAssignableFrom(t) || typeof(Component).IsAssignableFrom(t)) return "thing";
            return typeof(ScriptableObject).IsAssignableFrom(t) ? "asset" : null;
        }

        /// <summary>A number box's step: a tenth of the power of ten at or below its size, or 0.1 for nought.</summary>
        public static double StepOf(double ours)
        {
            double big = Math.Abs(ours);
            // For 250, Log10 is about 2.4, its floor 2, so the step is 10; for 0.05 the floor is
            // -2, giving 0.001; for -3 the absolute value gives 0.1.
            return big == 0 ? 0.1 : Math.Pow(10, Math.Floor(Math.Log10(big)) - 1);
        }

        /// <summary>A number's box, with its name dragged to change it, and a bar between its least and most where the game gives both.</summary>
        static VisualElement Number(FieldNode n, VisualElement row, Label name, JToken now, bool changed, Action<JToken> set, FieldContext ctx)
        {
            var whole = n.Kind == FieldKind.Whole;
            // A game value that is not a number counts as 0, which also makes its drag step 0.1.
            var ours = n.Ours != null && (n.Ours.Type == JTokenType.Float || n.Ours.Type == JTokenType.Integer)
                ? (double)n.Ours : 0;
            // The starting value is the current number, or the game's when there is none.
            var current = now != null && (now.Type == JTokenType.Float || now.Type == JTokenType.Integer) ? (double)now : ours;

            // Whole numbers round to even at halves, so 2.5 is stored as 2.
            JToken Parsed(double d) { return whole ? (JToken)new JValue((long)Math.Round(d)) : new JValue(Inspect.Tidy(d)); }
            // Only the ends the game gives are applied.
            double Clamped(double d)
            {
                if (n.Least.HasValue) d = Math.Max(d, n.Least.Value);
                if (n.Most.HasValue) d = Math.Min(d, n.Most.Value);
                return d;
            }

            // A blank box resets the field, a number is clamped before it is set, and any other
            // text only toasts.
            var f = BenchLook.Field(changed ? Shown(now) : "", text =>
            {
                if (string.IsNullOrWhiteSpace(text)) { set(null); return; }
                if (double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                    set(Parsed(Clamped(d)));
                else ctx.Toast(n.Label + " is a number, like " + Shown(n.Ours));
            }, false);
            f.AddToClassList("num");
            f.AddToClassList("c-num");
            f.textEdition.placeholder = Shown(n.Ours);
            row.Add(f);

            // The name, for dragging the number about.
            var step = whole ? 1.0 : StepOf(ours);
            // Shared by the three pointer handlers; pointer is -1 whenever no drag is under way.
            double start = 0, scrubbed = 0;
            float from = 0;
            int pointer = -1;
            // Stays null unless both ends exist; the move handler checks for that.
            BenchSlider slider = null;
            name.AddToClassList("b-scrub");
            name.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button drags; capturing keeps moves coming when the pointer
                // leaves the label.
                if (e.button != 0) return;
                pointer = e.pointerId;
                from = e.position.x;
                start = scrubbed = current;
                name.CapturePointer(pointer);
                e.StopPropagation();
            });
            name.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (pointer != e.pointerId) return;
                var mul = e.shiftKey ? 0.1 : (e.ctrlKey || e.commandKey ? 10 : 1);
                // Each 4 pixels is one step, a tenth with shift and ten with ctrl or command: from
                // 250 with step 10, 20 pixels right gives 300.
                scrubbed = Clamped(start + Math.Round((e.position.x - from) / 4f) * step * mul);
                // Without a least, a number dragged from nought or above stops at nought.
                if (!n.Least.HasValue && scrubbed < 0 && start >= 0) scrubbed = 0;
                // Decimals follow the step in use: 0.01 gives two places, and 10 gives none.
                scrubbed = whole ? Math.Round(scrubbed) : Math.Round(scrubbed, Math.Max(0, (int)-Math.Floor(Math.Log10(step * mul))));
                // The box is updated without notifying, so nothing is written until the pointer is
                // released.
                f.SetValueWithoutNotify(Shown(Parsed(scrubbed)));
                // The bar follows the name.
                if (slider != null) slider.Value = (float)scrubbed;
            });
            name.RegisterCallback<PointerUpEvent>(e =>
            {
                if (pointer != e.pointerId) return;
                name.ReleasePointer(pointer);
                pointer = -1;
                // A click without movement writes nothing.
                if (Math.Abs(scrubbed - start) > 1e-9) set(Parsed(scrubbed));
            });

            // Without both ends there is no bar, and Row keeps its own row.
            if (!n.Least.HasValue || !n.Most.HasValue) return null;
            var block = BenchLook.Box("b-field-block");
            block.Add(row);
            // The bar runs from least to most, starting at the current value and marking the
            // game's.
            slider = new BenchSlider(n.Least.Value, n.Most.Value, (float)current, (float)ours, null, step, whole, true);
            // The bar's values go through Parsed but not Clamped.
            slider.Set += d => set(Parsed(d));
            block.Add(slider);
            return block;
        }

        /// <summary>A picture's file, beside a thumbnail of it as of now, and where the context can, a button drawing the game's sprite out into a picture of the mod's.</summary>
        static void Picture(FieldNode n, VisualElement row, JToken now, bool changed, Action<JToken> set, FieldContext ctx)
        {
            var thumb = BenchLook.Box("c-thumb");
            // The thumbnail shows the mod's file only when changed to a string PatchAddress.Looks
            // rejects; otherwise it falls back to the live sprite, then the live texture.
            string showing = changed && now != null && now.Type == JTokenType.String && !Modding.Patches.PatchAddress.Looks((string)now)
                ? (string)now : null;
            Texture2D t = showing != null ? ctx.Picture(showing) : null;
            if (t != null) thumb.style.backgroundImage = new StyleBackground(Background.FromTexture2D(t));
            else if (n.Live is Sprite s && s != null) thumb.style.backgroundImage = new StyleBackground(Background.FromSprite(s));
            else if (n.Live is Texture2D x && x != null) thumb.style.backgroundImage = new StyleBackground(Background.FromTexture2D(x));
            row.Add(thumb);

            // The picker gets any changed string, whether Looks accepts it or not.
            var file = changed && now != null && now.Type == JTokenType.String ? (string)now : null;

            var want = new PickWant("a picture", PickKind.Picture) { OursPrefix = "res/", Optional = false };
            var pick = new PickField(ctx.Root, want, file, s => set(s == null ? null : (JToken)s));
            pick.AddToClassList("c-wide");
            row.Add(pick);
            // The game's sprite, drawn out into a picture of the mod's own to paint over.
            if (ctx.DrawOut != null)
            {
                // The draw-out button appears only when the live value is a Sprite.
                var bars = n.Live;
                if (bars is Sprite drawn && drawn != null)
                {
                    var draw = BenchLook.Btn(null, () =>
                    {
                        // A null result leaves the field as it was.
                        var saved = ctx.DrawOut(drawn);
                        if (saved != null) set(saved);
                    }, "pen", "sm ghost");
                    draw.tooltip = "Ours drawn out into a picture of the mod's, to paint over";
                    row.Add(draw);
                }
            }
        }

        /// <summary>A sound's file, with the button that puts it on in the game.</summary>
        static void Sound(FieldNode n, VisualElement row, JToken now, bool changed, Action<JToken> set, FieldContext ctx)
        {
            var file = changed && now != null && now.Type == JTokenType.String ? (string)now : null;

            // The clip is found at click time from the file read when the row was drawn.
            var play = BenchLook.Btn(null, () =>
            {
                // The clip as of now, or the file picked beside it.
                var clip = n.Live as AudioClip;
                // A "res/" file loads by name with the prefix cut, so "res/hit" becomes "hit";
                // other files load from the mod's folder, failure toasts and plays nothing, and
                // with no file the live clip plays.
                if (file != null && file.StartsWith("res/", StringComparison.Ordinal))
                    clip = ModResources.Ours<AudioClip>(file.Substring(4));
                else if (file != null && ctx.ModFolder != null)
                {
                    try { clip = ModSounds.Load(Path.Combine(ctx.ModFolder, file)); }
                    catch (Exception e) { ctx.Toast(file + ": " + e.Message); clip = null; }
                }
                if (clip != null) ctx.Hear(clip);
            }, "play", "sm ghost");
            // The tooltip names the mod's file, or says the game's sound plays.
            play.tooltip = file != null ? "Play " + file : "Play ours";
            row.Add(play);

            var want = new PickWant("a sound", PickKind.Sound) { OursPrefix = "res/", Optional = false };
            var pick = new PickField(ctx.Root, want, file, s => set(s == null ? null : (JToken)s));
            pick.AddToClassList("c-wide");
            row.Add(pick);
        }

        /// <summary>The mod's own files ending in any of <paramref name="kinds"/>, paths within its folder, those the context has drawn included, sorted by name.</summary>
        public static List<string> Files(FieldContext ctx, params string[] kinds)
        {
            var names = new List<string>();
            // A missing folder gives an empty list.
            if (ctx.ModFolder == null || !Directory.Exists(ctx.ModFolder)) return names;
            // Kinds must be lowercase with the dot, such as ".png", since extensions are
            // lowercased before matching; a file under the folder at "art\a.png" is listed as
            // "art/a.png".
            foreach (var file in Directory.GetFiles(ctx.ModFolder, "*", SearchOption.AllDirectories))
                if (Array.IndexOf(kinds, Path.GetExtension(file).ToLowerInvariant()) >= 0)
                    names.Add(file.Substring(ctx.ModFolder.Length).Replace('\\', '/').TrimStart('/'));
            // Those the context has drawn, where not found already.
            foreach (var n in ctx.Drawn())
                if (Array.IndexOf(kinds, Path.GetExtension(n).ToLowerInvariant()) >= 0 && !names.Contains(n))
                    names.Add(n);
            // Sorted by ordinal comparison, ignoring case.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }
}
