// Stand-in for Unity's PlayerPrefs: small settings kept in playerprefs.json in Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Whole numbers, floats and strings by key. A key holds one kind at a time; asking for it as
    /// another kind gives the default. The store is read from the data folder when first used and
    /// again whenever Application.persistentDataPath names another folder (changes not yet saved
    /// go to the old folder first). <see cref="Save"/> writes it, and so does the process's exit,
    /// as a player writes its prefs when it quits.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "playerprefs.json";

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, int> _ints = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> _floats = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _folder;
        private static bool _loaded;
        private static bool _dirty;
        private static bool _exitHooked;

        public static int GetInt(string key, int defaultValue = 0)
        {
            // Calls from any thread are served here, one at a time under this lock. Unity throws
            // when PlayerPrefs is used off the main thread.
            lock (_lock)
            {
                Open();
                return _ints.TryGetValue(key, out int value) ? value : defaultValue;
            }
        }

        public static void SetInt(string key, int value)
        {
            lock (_lock)
            {
                Open();
                Forget(key);
                _ints[key] = value;
                _dirty = true;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (_lock)
            {
                Open();
                return _floats.TryGetValue(key, out float value) ? value : defaultValue;
            }
        }

        public static void SetFloat(string key, float value)
        {
            lock (_lock)
            {
                Open();
                Forget(key);
                _floats[key] = value;
                _dirty = true;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (_lock)
            {
                Open();
                return _strings.TryGetValue(key, out string value) ? value : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (_lock)
            {
                Open();
                Forget(key);
                _strings[key] = value ?? string.Empty;
                _dirty = true;
            }
        }

        public static bool HasKey(string key)
        {
            lock (_lock)
            {
                Open();
                return _ints.ContainsKey(key) || _floats.ContainsKey(key) || _strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (_lock)
            {
                Open();
                if (Forget(key))
                {
                    _dirty = true;
                }
            }
        }

        /// <summary>Writes the store to its file if anything changed since it was read or last written.</summary>
        public static void Save()
        {
            lock (_lock)
            {
                Open();
                Flush();
            }
        }

        private static bool Forget(string key)
        {
            bool had = _ints.Remove(key);
            had |= _floats.Remove(key);
            had |= _strings.Remove(key);
            return had;
        }

        /// <summary>Reads the store from the data folder, if it is not already read from that folder.</summary>
        private static void Open()
        {
            string folder = Application.persistentDataPath ?? string.Empty;
            if (_loaded && string.Equals(folder, _folder, StringComparison.Ordinal))
            {
                return;
            }
            if (_loaded)
            {
                Flush();
            }
            _ints.Clear();
            _floats.Clear();
            _strings.Clear();
            _folder = folder;
            _loaded = true;
            _dirty = false;
            if (!_exitHooked)
            {
                _exitHooked = true;
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => Save();
            }
            Read();
        }

        private static string FilePath()
        {
            // With an empty data path the store lives in memory only, since Read finds no file and
            // Flush writes none. Unity keeps prefs in a platform store of its own, such as the
            // registry on Windows, whatever persistentDataPath says.
            return _folder.Length == 0 ? null : Path.Combine(_folder, FileName);
        }

        private static void Read()
        {
            string path = FilePath();
            if (path == null || !File.Exists(path))
            {
                return;
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                JsonElement root = document.RootElement;
                if (root.TryGetProperty("ints", out JsonElement ints))
                {
                    foreach (JsonProperty p in ints.EnumerateObject())
                    {
                        _ints[p.Name] = p.Value.GetInt32();
                    }
                }
                if (root.TryGetProperty("floats", out JsonElement floats))
                {
                    foreach (JsonProperty p in floats.EnumerateObject())
                    {
                        _floats[p.Name] = p.Value.ValueKind == JsonValueKind.String
                            ? float.Parse(p.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture)
                            : p.Value.GetSingle();
                    }
                }
                if (root.TryGetProperty("strings", out JsonElement strings))
                {
                    foreach (JsonProperty p in strings.EnumerateObject())
                    {
                        _strings[p.Name] = p.Value.GetString() ?? string.Empty;
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is FormatException
                || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                // A file that does not read leaves the store empty, as lost prefs do in a player.
                _ints.Clear();
                _floats.Clear();
                _strings.Clear();
                Debug.LogWarning("PlayerPrefs: " + path + " does not read (" + e.Message + "), starting empty");
            }
        }

        private static void Flush()
        {
            string path = FilePath();
            if (!_dirty || path == null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(_folder);
                string temp = path + ".tmp";
                using (FileStream stream = File.Create(temp))
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writer.WriteStartObject();
                    writer.WriteStartObject("ints");
                    foreach (string key in Sorted(_ints.Keys))
                    {
                        writer.WriteNumber(key, _ints[key]);
                    }
                    writer.WriteEndObject();
                    writer.WriteStartObject("floats");
                    foreach (string key in Sorted(_floats.Keys))
                    {
                        float value = _floats[key];
                        if (float.IsFinite(value))
                        {
                            writer.WriteNumber(key, value);
                        }
                        else
                        {
                            writer.WriteString(key, value.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    writer.WriteEndObject();
                    writer.WriteStartObject("strings");
                    foreach (string key in Sorted(_strings.Keys))
                    {
                        writer.WriteString(key, _strings[key]);
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                File.Move(temp, path, true);
                _dirty = false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("PlayerPrefs: could not write " + path + " (" + e.Message + ")");
            }
        }

        private static List<string> Sorted(IEnumerable<string> keys)
        {
            var list = new List<string>(keys);
            list.Sort(StringComparer.Ordinal);
            return list;
        }
    }
}
