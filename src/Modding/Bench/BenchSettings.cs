using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>
    /// The bench's settings: sections and what is in them, the key bindings, a store,
    /// a value to read and one to save. The settings window is drawn from the sections;
    /// nothing is tied to what draws them.
    /// </summary>
    public sealed class BenchSettings
    {
        public const string StoreKey = "bench.settings";
        public const string BenchScope = "Bench";

        private readonly List<SettingSection> _sections = new List<SettingSection>();
        private readonly Dictionary<string, SettingField> _fields = new Dictionary<string, SettingField>(StringComparer.Ordinal);
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<KeyAction> _keys = new List<KeyAction>();
        private readonly Dictionary<string, KeyAction> _keyIds = new Dictionary<string, KeyAction>(StringComparer.Ordinal);
        private readonly Dictionary<string, KeyBind[]> _bound = new Dictionary<string, KeyBind[]>(StringComparer.Ordinal);

        /// <summary>Every key action, in the order they were put in.</summary>
        public IReadOnlyList<KeyAction> Keys => _keys;

        /// <summary>Saved values and bindings for settings and keys not put in yet, kept as
        /// they were so writing the file again does not lose them.</summary>
        private readonly Dictionary<string, JToken> _saved = new Dictionary<string, JToken>(StringComparer.Ordinal);
        private readonly Dictionary<string, JToken> _savedKeys = new Dictionary<string, JToken>(StringComparer.Ordinal);

        /// <summary>Raised with the id of the setting that changed, "keys" when a binding
        /// changed, or null after the file is read.</summary>
        public event Action<string> Changed;

        /// <summary>The sections, by their order, then by title.</summary>
        public IReadOnlyList<SettingSection> Sections
        {
            get
            {
                // Sorts the live list in place on every read and hands back that same list, so
                // callers see the list as sorted at their last read. Ties on Order fall to an
                // ordinal compare of the titles.
                _sections.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Title, b.Title));
                return _sections;
            }
        }

        // ---- what the owner puts in ----
        private static BenchSettings _current;
        public static BenchSettings Current
        {
            get
            {
                // The first read builds the standard settings and loads them from the player's
                // preferences; every later read returns that same object.
                if (_current == null) { _current = Standard(); _current.Load(new PrefsStore()); }
                return _current;
            }
        }

        public void SaveNow() => Save(new PrefsStore());

        public SettingSection Section(string id, string title, int order = 100, string about = null)
        {
            // An id already there returns the section as it is; the title, order and about given
            // again are not applied.
            foreach (var s in _sections) if (s.Id == id) return s;
            var section = new SettingSection { Id = id, Title = title, Order = order, About = about, Owner = this };
            _sections.Add(section);
            return section;
        }

        internal void Register(SettingField f)
        {
            if (_fields.ContainsKey(f.Id))
                throw new ArgumentException($"a setting called {f.Id} is there already");
            _fields[f.Id] = f;
            // A setting whose section is put in after the file is loaded reads what was saved
            // for it now, so registration's order does not decide what it comes back to.
            if (_saved.TryGetValue(f.Id, out var saved))
            {
                _saved.Remove(f.Id);
                // The saved entry is taken out before it is checked, so a value that no longer
                // fits is dropped and is not written back.
                if (Fit(f, saved, out var v)) _values[f.Id] = v;
            }
        }

        // ---- the owner's reading ----
        public SettingField Field(string id) => id != null && _fields.TryGetValue(id, out var f) ? f : null;

        /// <summary>The value of a setting by its id: what is chosen, or what it comes back to.</summary>
        public object Value(string id)
        {
            if (!_fields.TryGetValue(id, out var f)) return null;
            // An unknown id gives null.
            return _values.TryGetValue(id, out var v) ? v : f.Default;
        }

        public bool Bool(string id) => Value(id) is bool b && b;

        public float Float(string id) => Value(id) is float f ? f : Value(id) is int i ? i : 0f;

        /// <summary>
        /// Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4.
        /// </summary>
        public int Int(string id) => Value(id) is int i ? i : Value(id) is float f ? (int)Math.Round(f) : 0;

        public string Text(string id) => Value(id) as string;

        /// <summary>
        /// Also true for an id that is not a setting.
        /// </summary>
        public bool IsDefault(string id) => !_values.ContainsKey(id);

        /// <summary>Set a setting, with what erred refused. Nothing is written if it doesn't
        /// fit.</summary>
        public bool Set(string id, object value)
        {
            if (!_fields.TryGetValue(id, out var f))
                return false;
            // The value goes through a JToken so it meets the same checks as a value read from the
            // file. Null is refused, and a refused value raises nothing.
            if (!Fit(f, value == null ? null : JToken.FromObject(value), out var v)) return false;
            // Back at its default, the value is not kept, so a later change to the default
            // carries over; a number within a hair of the default counts as it too.
            if (Equals(v, f.Default) ||
                (f.Kind == SettingKind.Number && v is float s && f.Default is float d && Math.Abs(s - d) < .00001f))
                _values.Remove(id);
            else
                _values[id] = v;
            // Raised on every accepted set, even when the value is the same as before.
            Changed?.Invoke(id);
            return true;
        }

        /// <summary>Back at what each setting of one section came to rest at.</summary>
        public void Reset(string sectionId)
        {
            // Only settings that held a value raise Changed. An unknown section does nothing, and
            // key bindings are never touched here.
            foreach (var s in _sections)
                if (s.Id == sectionId)
                    foreach (var f in s.Fields)
                        if (_values.Remove(f.Id))
                            Changed?.Invoke(f.Id);
        }

        /// <summary>Shapes a stored value to what a setting takes: false when it doesn't fit,
        /// numbers clamped to the setting's range.</summary>
        private static bool Fit(SettingField f, JToken t, out object v)
        {
            v = null;
            if (t == null || t.Type == JTokenType.Null) return false;
            switch (f.Kind)
            {
                case SettingKind.Toggle:
                    if (t.Type != JTokenType.Boolean) return false;
                    v = (bool)t;
                    return true;
                case SettingKind.Choice:
                    // The value must match one of the choices exactly, case and all.
                    if (t.Type != JTokenType.String || Array.IndexOf(f.Choices, (string)t) < 0) return false;
                    v = (string)t;
                    return true;
                case SettingKind.Number:
                    if (t.Type != JTokenType.Float && t.Type != JTokenType.Integer) return false;
                    // Whole numbers are taken too. With a range of 0.25 to 3, a stored 5 becomes
                    // 3.
                    v = Mathf.Clamp((float)t, f.Min, f.Max);
                    return true;
                case SettingKind.Whole:
                    if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) return false;
                    // Rounded before clamping, halves to even: 2.5 becomes 2 and 3.6 becomes 4.
                    // The result is then held inside the range.
                    v = (int)Mathf.Clamp((float)(int)Math.Round((double)t), f.Min, f.Max);
                    return true;
                default:
                    return false;
            }
        }

        // ---- keys: what is in them and the values themselves ----
        public KeyAction Key(string scope, string id, string label, params KeyBind[] defaults)
        {
            if (_keyIds.ContainsKey(id))
                throw new ArgumentException($"a key called {id} is there already");
            var k = new KeyAction { Id = id, Scope = scope, Label = label, Defaults = defaults };
            _keys.Add(k);
            _keyIds[id] = k;
            // As with settings, saved binds are taken out on sight; ones that cannot be read are
            // lost.
            if (_savedKeys.TryGetValue(id, out var saved))
            {
                _savedKeys.Remove(id);
                var binds = ReadBinds(saved);
                if (binds != null) _bound[id] = binds;
            }
            return k;
        }

        public KeyAction KeyOf(string id) => id != null && _keyIds.TryGetValue(id, out var k) ? k : null;

        /// <summary>The binds of a key, what the player has given it, else where it came in.</summary>
        public IReadOnlyList<KeyBind> Binds(string id)
        {
            // The player's binds win even when empty, so a key unbound on purpose does not fall
            // back to its defaults.
            if (_bound.TryGetValue(id, out var b)) return b;
            return _keyIds.TryGetValue(id, out var k) ? k.Defaults : Array.Empty<KeyBind>();
        }

        public bool IsDefaultKey(string id) => !_bound.ContainsKey(id);

        /// <summary>Give a key one new binding; a None bind leaves it unbound.</summary>
        public void Rebind(string id, KeyBind bind)
        {
            if (!_keyIds.ContainsKey(id)) return;
            // Every default bind is replaced by the one given. Unbound is kept as an empty array,
            // which is saved as [] and read back as unbound.
            _bound[id] = bind.None ? Array.Empty<KeyBind>() : new[] { bind };
            Changed?.Invoke("keys");
        }

        public void ResetKey(string id)
        {
            if (_bound.Remove(id)) Changed?.Invoke("keys");
        }

        public void ResetKeys()
        {
            if (_bound.Count > 0) { _bound.Clear(); Changed?.Invoke("keys"); }
        }

        /// <summary>Pairs of keys that share a bind, each with the bind they share.</summary>
        public List<(KeyAction, KeyAction, KeyBind)> Conflicts()
        {
            var list = new List<(KeyAction, KeyAction, KeyBind)>();
            // Each pair is compared once, in the order the keys were put in. A pair sharing two
            // binds is listed twice.
            for (var i = 0; i < _keys.Count; i++)
                for (var j = i + 1; j < _keys.Count; j++)
                {
                    // Only keys that compete: in the same group, or either of them one of
                    // the bench's own, which work everywhere.
                    if (_keys[i].Scope != _keys[j].Scope &&
                        _keys[i].Scope != BenchScope && _keys[j].Scope != BenchScope) continue;
                    foreach (var a in Binds(_keys[i].Id))
                        foreach (var b in Binds(_keys[j].Id))
                            if (!a.None && a.Equals(b))
                                list.Add((_keys[i], _keys[j], a));
                }
            return list;
        }

        private static KeyBind[] ReadBinds(JToken t)
        {
            if (!(t is JArray a)) return null;
            var list = new List<KeyBind>();
            foreach (var v in a)
                if (v.Type == JTokenType.String && KeyBind.TryRead((string)v, out var b)) list.Add(b);
            // [] gives an empty array, meaning unbound. ["junk"] gives null, meaning keep the
            // defaults. ["junk", good] keeps only the good bind.
            return list.Count > 0 || a.Count == 0 ? list.ToArray() : null;
        }

        // ---- the file: the owner's answers, and what was kept for later ----
        public string Write()
        {
            var values = new JObject();
            foreach (var pair in _saved) values[pair.Key] = pair.Value;
            // Only values away from their default are written. Kept entries go first, so a live
            // value with the same id would win.
            foreach (var pair in _values) values[pair.Key] = JToken.FromObject(pair.Value);
            var keys = new JObject();
            foreach (var pair in _savedKeys) keys[pair.Key] = pair.Value;
            foreach (var pair in _bound)
            {
                var a = new JArray();
                foreach (var b in pair.Value) a.Add(b.Write());
                keys[pair.Key] = a;
            }
            // Read does not look at "version".
            return new JObject { ["version"] = 1, ["values"] = values, ["keys"] = keys }.ToString(Formatting.None);
        }

        public void Read(string text)
        {
            // Everything is cleared first, so values set before reading are lost. Empty or
            // unparseable text leaves every setting and key at its default.
            _values.Clear();
            _bound.Clear();
            _saved.Clear();
            _savedKeys.Clear();
            JObject root;
            try { root = string.IsNullOrEmpty(text) ? null : JObject.Parse(text); }
            catch (Exception) { root = null; }
            if (root?["values"] is JObject values)
                foreach (var p in values.Properties())
                    if (_fields.TryGetValue(p.Name, out var f))
                    {
                        // A stored value that does not fit is dropped. One equal to its default is
                        // not kept; unlike in Set, no tolerance applies to numbers.
                        if (Fit(f, p.Value, out var v) && !Equals(v, f.Default)) _values[p.Name] = v;
                    }
                    else _saved[p.Name] = p.Value;
            if (root?["keys"] is JObject keys)
                foreach (var p in keys.Properties())
                    if (_keyIds.ContainsKey(p.Name))
                    {
                        var binds = ReadBinds(p.Value);
                        if (binds != null) _bound[p.Name] = binds;
                    }
                    else _savedKeys[p.Name] = p.Value;
            // Null tells listeners that everything may have changed.
            Changed?.Invoke(null);
        }

        /// <summary>Keeps the settings in the player's preferences.</summary>
        public sealed class PrefsStore : ISettingsStore
        {
            /// <summary>
            /// A missing key gives null, which Read takes as nothing saved.
            /// </summary>
            public string Read(string key) => UnityEngine.PlayerPrefs.HasKey(key) ? UnityEngine.PlayerPrefs.GetString(key) : null;

            public void Write(string key, string value)
            {
                UnityEngine.PlayerPrefs.SetString(key, value);
                // Writes the preferences out at once on every save.
                UnityEngine.PlayerPrefs.Save();
            }
        }

        public void Save(ISettingsStore store) => store.Write(StoreKey, Write());

        public void Load(ISettingsStore store) => Read(store.Read(StoreKey));

        /// <summary>The bench's settings with its standard sections and keys put in.</summary>
        public static BenchSettings Standard()
        {
            var s = new BenchSettings();
            BenchSettingsStandard.Add(s);
            return s;
        }

    }
}
