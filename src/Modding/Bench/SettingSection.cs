/*
 * Describes settings and key bindings for the settings screen. A section makes each field through
 * one of its four builders, which stamp it with the section and the current group, register it
 * with the owning settings, and then list it in display order. Key binds are small values that
 * compare by key and modifiers, show a short label, and round-trip through one string for saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>One setting as the settings screen shows it.</summary>
    public sealed class SettingField
    {
        public string Id;
        public string Label;
        public string Tip;
        public string Unit;
        public string Group;
        public SettingKind Kind;
        /// <summary>
        /// Parallel to ChoiceLabels: Choices holds the stored values, and a saved value is refused
        /// unless it is one of them.
        /// </summary>
        public string[] Choices;
        public string[] ChoiceLabels;
        public float Min;
        public float Max;
        /// <summary>
        /// Its runtime type follows the kind: bool for Toggle, string for Choice, float for Number
        /// and int for Whole. The settings' near-default check for numbers only matches a float
        /// default.
        /// </summary>
        public object Default;
        public SettingSection Section;
        public float Step = 1f;
    }

    /// <summary>A section of the settings screen; every field added to it
    /// is registered with its owner.</summary>
    public sealed class SettingSection
    {
        public string Id;
        public string Title;
        public string About;
        public int Order;
        internal BenchSettings Owner;
        /// <summary>
        /// Null until Under is called. It stays set for every later field in this section until
        /// Under changes it.
        /// </summary>
        private string _group;

        public readonly List<SettingField> Fields = new List<SettingField>();

        /// <summary>Fields added after this go under that group.</summary>
        public SettingSection Under(string group)
        {
            _group = group;
            return this;
        }

        /// <summary>
        /// Registers before listing, so a duplicate id throws in Register and the field never
        /// reaches Fields. Owner must already be set, as Section does when it creates a section.
        /// </summary>
        private SettingField Add(SettingField f)
        {
            f.Section = this;
            f.Group = _group;
            Owner.Register(f);
            Fields.Add(f);
            return f;
        }

        public SettingField Toggle(string id, string label, bool def, string tip = null)
            => Add(new SettingField { Id = id, Label = label, Tip = tip, Kind = SettingKind.Toggle, Default = def });

        public SettingField Choice(string id, string label, (string value, string label)[] choices, string def, string tip = null)
        {
            string[] values = new string[choices.Length];
            string[] labels = new string[choices.Length];
            for (int i = 0; i < choices.Length; i++)
            {
                values[i] = choices[i].value;
                labels[i] = choices[i].label;
            }
            return Add(new SettingField { Id = id, Label = label, Tip = tip, Kind = SettingKind.Choice, Choices = values, ChoiceLabels = labels, Default = def });
        }

        public SettingField Number(string id, string label, float min, float max, float step, float def, string unit = null, string tip = null)
        {
            var f = new SettingField { Id = id, Label = label, Unit = unit, Tip = tip, Kind = SettingKind.Number, Min = min, Max = max, Step = step, Default = def };
            return Add(f);
        }

        public SettingField Whole(string id, string label, int min, int max, int def, string unit = null, string tip = null)
        {
            // Min and Max are stored as floats. A saved whole number is rounded, then clamped to
            // them and turned back into an int.
            var f = new SettingField { Id = id, Label = label, Unit = unit, Tip = tip, Kind = SettingKind.Whole, Min = min, Max = max, Step = 1, Default = def };
            return Add(f);
        }
    }

    /// <summary>A key with its modifiers.</summary>
    public readonly struct KeyBind : IEquatable<KeyBind>
    {
        public readonly KeyCode Key;
        public readonly bool Ctrl, Shift, Alt;

        public KeyBind(KeyCode key, bool ctrl = false, bool shift = false, bool alt = false)
        {
            Key = key;
            Ctrl = ctrl;
            Shift = shift;
            Alt = alt;
        }

        public static KeyBind Of(KeyCode key)     => new KeyBind(key);
        public static KeyBind CtrlOf(KeyCode key)  => new KeyBind(key, true);
        public static KeyBind ShiftOf(KeyCode key) => new KeyBind(key, false, true);

        public bool None => Key == KeyCode.None;

        public bool Equals(KeyBind o) =>
            Key == o.Key && Ctrl == o.Ctrl && Shift == o.Shift && Alt == o.Alt;

        public override bool Equals(object o) => o is KeyBind k && Equals(k);
        /// <summary>
        /// Multiplying the key by 8 shifts it above the three low bits, which hold Ctrl, Shift and
        /// Alt. Equal binds therefore get equal hashes.
        /// </summary>
        public override int  GetHashCode()    => (int)Key * 8 ^ (Ctrl ? 1 : 0) ^ (Shift ? 2 : 0) ^ (Alt ? 4 : 0);

        public override string ToString()
        {
            if (None) return "-";
            string s = (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "");
            return s + Name(Key);
        }

        /// <summary>What the button reads as — not the enum's name, which
        /// spells every key out ("LeftBracket").</summary>
        public static string Name(KeyCode k)
        {
            // The Alpha0 to Alpha9 codes run in sequence, so the offset from Alpha0 is the digit;
            // Alpha7 gives "7".
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                return ((int)k - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
            return k switch
            {
                KeyCode.Minus        => "-",
                KeyCode.Equals       => "=",
                KeyCode.LeftBracket  => "[",
                KeyCode.RightBracket => "]",
                KeyCode.Escape       => "Esc",
                KeyCode.Backspace    => "Backspace",
                KeyCode.Delete       => "Del",
                KeyCode.KeypadPlus   => "Num +",
                KeyCode.KeypadMinus  => "Num -",
                _ => k.ToString()
            };
        }

        /// <summary>One string, so a bind can live in a record or a file.</summary>
        public string Write() => (Ctrl ? "ctrl+" : "") + (Shift ? "shift+" : "") + (Alt ? "alt+" : "") + Key;

        public static bool TryRead(string s, out KeyBind bind)
        {
            bind = default;
            if (string.IsNullOrEmpty(s)) return false;
            bool ctrl = false, shift = false, alt = false;
            // Accepts the modifiers in any order and repeated, although Write always emits ctrl,
            // shift, alt. The prefixes are matched case-sensitively, in the lower case Write uses.
            while (true)
            {
                if (s.StartsWith("ctrl+",  StringComparison.Ordinal)) { ctrl  = true; s = s.Substring(5); }
                else if (s.StartsWith("shift+", StringComparison.Ordinal)) { shift = true; s = s.Substring(6); }
                else if (s.StartsWith("alt+",   StringComparison.Ordinal)) { alt   = true; s = s.Substring(4); }
                else break;
            }
            // TryParse also accepts numeric strings, so the IsDefined check refuses a number that
            // names no key. A None bind writes as "None" and reads back as an unbound key.
            if (!Enum.TryParse<KeyCode>(s, false, out KeyCode k) || !Enum.IsDefined(typeof(KeyCode), k))
                return false;
            bind = new KeyBind(k, ctrl, shift, alt);
            return true;
        }
    }

    /// <summary>One remappable action: its id, the scope it works in, its
    /// label and its default keys.</summary>
    public sealed class KeyAction
    {
        /// <summary>
        /// Scope decides which keys can conflict: keys in the same scope, or any pair where one is
        /// in the bench's own scope.
        /// </summary>
        public string Id, Scope, Label;
        public KeyBind[] Defaults;
    }
}
