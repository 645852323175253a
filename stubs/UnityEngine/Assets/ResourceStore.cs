// Stand-in for Unity's Resources database: the files under the Resources folder beside the program, turned into assets on demand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Indexes the folder once (again at each boot), by path without extension, case ignored.
    /// A file becomes an asset by the kind asked for and its own form:
    /// <list type="bullet">
    /// <item>.txt .json .bytes .csv .tsv .xml .html .htm .yaml .yml .fnt .md: a TextAsset;</item>
    /// <item>.asset, or .json with "$type" (or without, loaded by its path as a ScriptableObject kind):
    /// a ScriptableObject whose serialized fields the JSON holds;</item>
    /// <item>.prefab, or .json with "components" or "children": a prefab (see <see cref="PrefabFile"/>);</item>
    /// <item>any other kind: what <see cref="Resources.FileMakers"/> makes of the file (images, sounds).</item>
    /// </list>
    /// In asset JSON an engine-object field holds a path under Resources ("Hair/Brown"), a place in
    /// the same prefab ("#", "#Body/Arm", "#Body/Arm:Health" for a component), or {"instanceID":n}.
    /// One path and kind gives the same object each time until it is unloaded or destroyed.
    /// </summary>
    internal static class ResourceStore
    {
        private static readonly HashSet<string> _textExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".json", ".bytes", ".csv", ".tsv", ".xml", ".html", ".htm", ".yaml", ".yml", ".fnt", ".md"
        };

        private static readonly object _lock = new object();
        private static readonly Dictionary<(string File, Type Kind), Object> _loaded = new Dictionary<(string, Type), Object>();
        private static readonly Dictionary<string, Shape> _shapes = new Dictionary<string, Shape>(StringComparer.Ordinal);
        private static Dictionary<string, List<string>> _index;

        private enum Kind
        {
            Text,
            Scriptable,
            Prefab,
            Made
        }

        /// <summary>What a JSON file holds at its top: a "$type", and whether it is a prefab.</summary>
        private sealed class Shape
        {
            public string TypeName;
            public bool IsPrefab;
            public bool IsObject;
        }

        static ResourceStore()
        {
            EngineHost.Resetting += Forget;
        }

        /// <summary>The Resources folder beside the running program.</summary>
        internal static string Folder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Resources"); }
        }

        /// <summary>Drops the index and every loaded asset, so the folder is read afresh.</summary>
        internal static void Forget()
        {
            lock (_lock)
            {
                _index = null;
                _loaded.Clear();
                _shapes.Clear();
            }
        }

        internal static Object Load(string path, Type asked)
        {
            asked ??= typeof(Object);
            lock (_lock)
            {
                string key = Key(path);
                if (Index().TryGetValue(key, out List<string> files))
                {
                    foreach (string file in files)
                    {
                        Object found = LoadFile(file, asked, false);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
                return Placeholder(key, asked);
            }
        }

        internal static List<Object> LoadAll(string path, Type asked)
        {
            asked ??= typeof(Object);
            var found = new List<Object>();
            lock (_lock)
            {
                string key = Key(path);
                var keys = new List<string>();
                foreach (string candidate in Index().Keys)
                {
                    if (key.Length == 0 || candidate == key || candidate.StartsWith(key + "/", StringComparison.Ordinal))
                    {
                        keys.Add(candidate);
                    }
                }
                keys.Sort(StringComparer.Ordinal);
                foreach (string each in keys)
                {
                    foreach (string file in _index[each])
                    {
                        Object made = LoadFile(file, asked, true);
                        if (made != null && !found.Contains(made))
                        {
                            found.Add(made);
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>Forgets the asset, so the next load reads its file again.</summary>
        internal static void Unload(Object asset)
        {
            lock (_lock)
            {
                var keys = new List<(string, Type)>();
                foreach (KeyValuePair<(string, Type), Object> pair in _loaded)
                {
                    if (ReferenceEquals(pair.Value, asset))
                    {
                        keys.Add(pair.Key);
                    }
                }
                foreach ((string, Type) key in keys)
                {
                    _loaded.Remove(key);
                }
            }
        }

        // ---------------------------------------------------------------- the folder

        private static string Key(string path)
        {
            return (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/').ToLowerInvariant();
        }

        private static Dictionary<string, List<string>> Index()
        {
            if (_index != null)
            {
                return _index;
            }
            var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            string root = Folder;
            if (Directory.Exists(root))
            {
                var files = new List<string>(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories));
                files.Sort(StringComparer.Ordinal);
                foreach (string file in files)
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string relative = Path.GetRelativePath(root, file);
                    string directory = Path.GetDirectoryName(relative) ?? string.Empty;
                    string key = Key(Path.Combine(directory, Path.GetFileNameWithoutExtension(relative)));
                    if (!index.TryGetValue(key, out List<string> list))
                    {
                        list = new List<string>();
                        index[key] = list;
                    }
                    list.Add(file);
                }
            }
            _index = index;
            return index;
        }

        // ---------------------------------------------------------------- one file

        /// <summary>The asset the file gives as the kind asked; <paramref name="typedOnly"/> takes only JSON with a "$type" as a ScriptableObject.</summary>
        private static Object LoadFile(string file, Type asked, bool typedOnly)
        {
            if (!Plan(file, asked, typedOnly, out Kind kind, out Type made))
            {
                return null;
            }
            if (kind != Kind.Made)
            {
                return LoadAs(file, kind, made, asked);
            }
            // Each maker that gives a kind that fits is tried in turn, so a load of Object takes a picture as a texture.
            foreach (Type key in new List<Type>(Resources.FileMakers.Keys))
            {
                if (asked.IsAssignableFrom(key))
                {
                    Object found = LoadAs(file, Kind.Made, key, asked);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        private static Object LoadAs(string file, Kind kind, Type made, Type asked)
        {
            if (_loaded.TryGetValue((file, made), out Object known) && known != null)
            {
                return Pick(known, asked);
            }
            Object asset;
            try
            {
                asset = Build(file, kind, made);
            }
            catch (Exception e)
            {
                Debug.LogError("Resources: " + Path.GetRelativePath(Folder, file) + " could not be read as " + made.Name + ": " + e.Message);
                _loaded.Remove((file, made));
                return null;
            }
            if (asset == null)
            {
                _loaded.Remove((file, made));
                return null;
            }
            _loaded[(file, made)] = asset;
            return Pick(asset, asked);
        }

        /// <summary>A prefab asked for as a component kind gives that component of its root.</summary>
        private static Object Pick(Object asset, Type asked)
        {
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(asked))
            {
                return go.GetComponent(asked);
            }
            return asked.IsInstanceOfType(asset) ? asset : null;
        }

        private static bool Plan(string file, Type asked, bool typedOnly, out Kind kind, out Type made)
        {
            kind = Kind.Text;
            made = null;
            string extension = Path.GetExtension(file).ToLowerInvariant();
            bool json = extension == ".json" || extension == ".asset" || extension == ".prefab";
            Shape shape = json ? ShapeOf(file) : null;

            bool wantsPrefab = asked == typeof(Object) || asked == typeof(GameObject) || typeof(Component).IsAssignableFrom(asked);
            if (wantsPrefab && shape != null && (extension == ".prefab" || shape.IsPrefab))
            {
                kind = Kind.Prefab;
                made = typeof(GameObject);
                return true;
            }
            if (shape != null && shape.IsObject && !shape.IsPrefab && extension != ".prefab"
                && (asked == typeof(Object) || typeof(ScriptableObject).IsAssignableFrom(asked)))
            {
                Type named = TypeFinder.Find(shape.TypeName);
                if (named != null && typeof(ScriptableObject).IsAssignableFrom(named) && asked.IsAssignableFrom(named) && !named.IsAbstract)
                {
                    kind = Kind.Scriptable;
                    made = named;
                    return true;
                }
                if (shape.TypeName == null && !typedOnly && asked != typeof(Object) && asked != typeof(ScriptableObject) && !asked.IsAbstract)
                {
                    kind = Kind.Scriptable;
                    made = asked;
                    return true;
                }
            }
            if (_textExtensions.Contains(extension) && asked.IsAssignableFrom(typeof(TextAsset)))
            {
                kind = Kind.Text;
                made = typeof(TextAsset);
                return true;
            }
            if (!_textExtensions.Contains(extension) && !json)
            {
                foreach (Type key in Resources.FileMakers.Keys)
                {
                    if (asked.IsAssignableFrom(key))
                    {
                        kind = Kind.Made;
                        return true;
                    }
                }
            }
            return false;
        }

        private static Shape ShapeOf(string file)
        {
            if (_shapes.TryGetValue(file, out Shape shape))
            {
                return shape;
            }
            shape = new Shape();
            try
            {
                using (JsonDocument document = SerialReader.Parse(File.ReadAllText(file)))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        shape.IsObject = true;
                        if (root.TryGetProperty("$type", out JsonElement type) && type.ValueKind == JsonValueKind.String)
                        {
                            shape.TypeName = type.GetString();
                        }
                        shape.IsPrefab = (root.TryGetProperty("components", out JsonElement components) && components.ValueKind == JsonValueKind.Array)
                            || (root.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array);
                    }
                }
            }
            catch (Exception)
            {
                // Not JSON after all: only a TextAsset can be made of it.
            }
            _shapes[file] = shape;
            return shape;
        }

        private static Object Build(string file, Kind kind, Type made)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            switch (kind)
            {
                case Kind.Text:
                    return new TextAsset(File.ReadAllBytes(file)) { name = name };
                case Kind.Scriptable:
                    using (JsonDocument document = SerialReader.Parse(File.ReadAllText(file)))
                    {
                        JsonElement root = document.RootElement;
                        return ScriptableObject.CreateLoaded(made, so =>
                        {
                            so.name = name;
                            // Known before its fields are read, so an asset that points back at itself finds it.
                            _loaded[(file, made)] = so;
                            new SerialReader(AssetReference(null)).Fill(so, root);
                        });
                    }
                case Kind.Prefab:
                    using (JsonDocument document = SerialReader.Parse(File.ReadAllText(file)))
                    {
                        return PrefabFile.Build(document.RootElement, name, root => _loaded[(file, made)] = root);
                    }
                default:
                    Object asset = Resources.FileMakers[made](file);
                    if (asset != null && string.IsNullOrEmpty(asset.name))
                    {
                        asset.name = name;
                    }
                    return asset;
            }
        }

        private static Object Placeholder(string key, Type asked)
        {
            if (asked == typeof(Object) || key.Length == 0)
            {
                return null;
            }
            Type maker = null;
            if (Resources.Placeholders.ContainsKey(asked))
            {
                maker = asked;
            }
            else
            {
                foreach (Type candidate in Resources.Placeholders.Keys)
                {
                    if (asked.IsAssignableFrom(candidate))
                    {
                        maker = candidate;
                        break;
                    }
                }
            }
            if (maker == null)
            {
                return null;
            }
            string file = "missing:" + key;
            if (_loaded.TryGetValue((file, maker), out Object known) && known != null)
            {
                return known;
            }
            Object blank = Resources.Placeholders[maker](key);
            if (blank == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(blank.name))
            {
                int slash = key.LastIndexOf('/');
                blank.name = slash < 0 ? key : key.Substring(slash + 1);
            }
            _loaded[(file, maker)] = blank;
            return blank;
        }

        // ---------------------------------------------------------------- references in asset files

        /// <summary>
        /// How an asset file names another object: a Resources path, "#path[:Component]" inside the
        /// prefab being built (<paramref name="prefabRoot"/>), or {"instanceID":n}.
        /// </summary>
        internal static SerialReader.Resolver AssetReference(GameObject prefabRoot)
        {
            return (element, wanted) =>
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    string text = element.GetString();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return null;
                    }
                    if (text.StartsWith("#", StringComparison.Ordinal))
                    {
                        return prefabRoot is null ? null : PrefabFile.Find(prefabRoot, text.Substring(1), wanted);
                    }
                    return Load(text, wanted);
                }
                if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("instanceID", out JsonElement id) && id.TryGetInt32(out int number) && number != 0)
                {
                    foreach (Object o in Object.AllLoaded(typeof(Object)))
                    {
                        if (o.GetInstanceID() == number)
                        {
                            return o;
                        }
                    }
                }
                return null;
            };
        }
    }
}
