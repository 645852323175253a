using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;


namespace Modding
{
    // Mods' own files - a resources folder in a mod, read by the same calls the
    // game reads the game's own with. See ResourceOverlay for how files are
    // sorted, and ResourceIndex for what kinds there are to find.
    public static class ModResources
    {
        // A mod keeps its own files in one folder of its own.
        public const string Folder = "resources";

        // Pictures that replace nothing of the base's are cut at this many pixels to a unit.
        private const float NewPixelsPerUnit = 32f;

        private static readonly ResourceOverlay Overlay = new ResourceOverlay();

        // Mods' files, made - each once, on whoever asked first. By path and type, so a picture served as a sprite
        // and one served as a texture are two things, like the base's.
        private static readonly Dictionary<string, UnityEngine.Object> Made = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        // What each picture was cut into - and nothing when that went wrong, already warned about.
        private static readonly Dictionary<string, Sprite[]> Cuts = new Dictionary<string, Sprite[]>(StringComparer.OrdinalIgnoreCase);

        // Loaded from code instead (Stand), by path.
        private static readonly Dictionary<string, UnityEngine.Object> Stood = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        // Everything made from files, so Unload can tell those from the game's own. Weak, so
        // a forgotten ModSounds clip doesn't live here for ever.
        private static readonly ConditionalWeakTable<UnityEngine.Object, object> MadeFromFiles = new ConditionalWeakTable<UnityEngine.Object, object>();

        private static bool _ensured;
        private static ResourceIndex _index;


        /// <summary>
        /// With domain reloading off in the editor, statics survive from one play to the next. This
        /// starts each play empty and has the index read again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clear();
            _index = null;
        }


        // A mod was loaded: its resources and its texts, together. Sounds aren't overlaid - they're wired up where
        // they play, by path, already checked.
        public static void Load(Mods.Mod mod, JObject manifest)
        {
            string root = RootOf(mod.Path);
            if (root != null)
            {
                // Made and Cuts are emptied after the add, since the new mod may now win a path
                // something was made for. Objects already handed out aren't destroyed and stay
                // marked.
                mod.Problems.AddRange(Overlay.Add(mod, root, Directory.GetFiles(root, "*", SearchOption.AllDirectories),
                                                  ModTexts.Merged));
                Made.Clear();
                Cuts.Clear();
            }
            // Texts load whether or not the mod has a resources folder.
            ModTexts.Load(mod, manifest);
        }


        // The resources folder inside a mod, if it has one.
        public static string RootOf(string mod)
        {
            if (string.IsNullOrEmpty(mod) || !Directory.Exists(mod)) return null;
            foreach (string folder in Directory.GetDirectories(mod))
            {
                // The first subfolder named resources, in any case.
                if (Path.GetFileName(folder).Equals(Folder, StringComparison.OrdinalIgnoreCase)) return folder;
            }
            return null;
        }


        // Every mod was unloaded.
        public static void Forget()
        {
            Clear();
            ModTexts.Forget();
        }


        private static void Clear()
        {
            Overlay.Clear();
            Made.Clear();
            Cuts.Clear();
            Stood.Clear();
            Told.Clear();
            // Replaced rather than emptied, so requests made before now just hand back their own
            // asset.
            _asked = new ConditionalWeakTable<ResourceRequest, Asked>();
            _ensured = false;
        }


        // Puts an asset where a path will find it, ahead of any file. null takes it down.
        public static void Stand(string path, UnityEngine.Object asset)
        {
            // Cleaned so Stand and the lookups key a path the same way.
            path = ResourceOverlay.Clean(path);
            // Unity's null test, so passing a destroyed object takes the path down too.
            if (asset == null) Stood.Remove(path);
            else Stood[path] = asset;
        }


        // What Resources.Load is here instead, where Overlaid holds.
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (Overlaid())
            {
                UnityEngine.Object made = Find(path, typeof(T));
                if (made != null) return (T)(object)made;
            }
            return Resources.Load<T>(path);
        }


        // And Load(path, type).
        public static UnityEngine.Object Load(string path, Type type)
        {
            // A null type asks for any object.
            if (type == null) type = typeof(UnityEngine.Object);
            if (Overlaid())
            {
                // What's made may be of another type than what's asked, so it is served only when
                // it is an instance of the asked type. Otherwise the base's is served.
                UnityEngine.Object made = Find(path, ResourceOverlay.MadeAs(type));
                if (made != null && type.IsInstanceOfType(made)) return made;
            }
            return Resources.Load(path, type);
        }


        // Asks for the game's own file, by its own path. One place, so the game's
        // look can't be hooked by accident.
        public static T Ours<T>(string path) where T : UnityEngine.Object { return Resources.Load<T>(path); }


        // Every one of the game's own of a kind, under a folder.
        public static T[] OursAll<T>(string folder) where T : UnityEngine.Object { return Resources.LoadAll<T>(folder); }


        // What the index says the game has of a kind.
        public static IReadOnlyList<ResourceIndex.Entry> Ours(ResourceKind kind) { return Index().Of(kind); }


        // The whole picture's cuts when <path> is a picture in the index. null otherwise.
        public static IReadOnlyList<ResourceIndex.Cut> SheetOf(string path)
        {
            ResourceIndex.Entry picture = Index().Find(path);
            return picture != null && picture.Kind == ResourceKind.Picture ? picture.Sprites : null;
        }


        // The game's own index - what its scripts figured out, in one asset.
        public static ResourceIndex Index()
        {
            if (_index != null) return _index;
            // Read once and kept, even when missing or unreadable, which leaves it empty. Only
            // ResetStatics lets it be read again. The text asset is unloaded afterwards, since
            // only the parsed index is kept.
            TextAsset asset = Resources.Load<TextAsset>("ModResourceIndex");
            try
            {
                _index = asset != null ? ResourceIndex.Read(asset.text) : ResourceIndex.Empty;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Mods] ModResourceIndex can't be read - " + e.Message);
                _index = ResourceIndex.Empty;
            }
            if (asset != null) Resources.UnloadAsset(asset);
            return _index;
        }


        // LoadAll(folder), with the mods' files standing where the base's they replace did.
        public static T[] LoadAll<T>(string folder) where T : UnityEngine.Object
        {
            T[] ours = Resources.LoadAll<T>(folder);
            if (!Overlaid()) return ours;
            List<ResourceOverlay.Entry> files = Overlay.Under(ResourceOverlay.Clean(folder), ResourceOverlay.KindFor(typeof(T)));
            if (files == null) return ours;
            List<UnityEngine.Object> all = new List<UnityEngine.Object>(ours);
            foreach (ResourceOverlay.Entry file in files)
            {
                if (typeof(T) == typeof(Sprite))
                {
                    // For sprites the whole sheet is swapped: every base cut under the file's path
                    // gives way to every cut of the mod's. A file that can't be cut leaves the
                    // base's in place.
                    Sprite[] mods = TrySprites(file);
                    if (mods != null) Swap(all, Resources.LoadAll<Sprite>(file.Path), mods);
                    continue;
                }
                UnityEngine.Object mod = Find(file.Path, typeof(T));
                if (mod == null) continue;
                T theirs = Resources.Load<T>(file.Path);
                // When the base has nothing under that path, the mod's goes at the end.
                Swap(all, theirs != null ? new UnityEngine.Object[] { theirs } : Array.Empty<UnityEngine.Object>(), new[] { mod });
            }
            T[] result = new T[all.Count];
            // Every entry is a T, being either the base's or mod objects asked for as T.
            for (int i = 0; i < result.Length; i++) result[i] = (T)(object)all[i];
            return result;
        }


        // LoadAsync, remembering the request when there's a mod file for what's asked, so AssetOf can serve it.
        public static ResourceRequest LoadAsync<T>(string path) where T : UnityEngine.Object
        {
            ResourceRequest request = Resources.LoadAsync<T>(path);
            // Remembered only when a mod has something, so other requests pass through AssetOf
            // untouched.
            if (Overlaid() && Has(path, typeof(T)))
                _asked.Add(request, new Asked { Path = path, Type = typeof(T) });
            return request;
        }


        // What the request should have handed back.
        public static UnityEngine.Object AssetOf(ResourceRequest request)
        {
            if (request == null) return null;
            Asked asked;
            if (_asked.TryGetValue(request, out asked))
            {
                UnityEngine.Object made = Find(asked.Path, asked.Type);
                if (made != null) return made;
            }
            return request.asset;
        }


        // Is there one to overlay an object of T with.
        public static bool Has<T>(string path) where T : UnityEngine.Object
        {
            return Overlaid() && Has(path, typeof(T));
        }


        // Unload that leaves it alone when it was made from a mod's file.
        public static void Unload(UnityEngine.Object asset)
        {
            // Only the game's own assets reach Resources.UnloadAsset. Objects made from mods'
            // files stay with the cache that made them.
            if (asset == null || MadeFromFiles.TryGetValue(asset, out _)) return;
            Resources.UnloadAsset(asset);
        }


        /// <summary>
        /// Weak on the request, so a request the caller drops takes its entry with it.
        /// </summary>
        private static ConditionalWeakTable<ResourceRequest, Asked> _asked = new ConditionalWeakTable<ResourceRequest, Asked>();


        private sealed class Asked
        {
            public string Path;
            public Type Type;
        }


        // Makes sure mods are loaded when the first question comes, then whether there's anything to overlay.
        private static bool Overlaid()
        {
            if (!_ensured)
            {
                // Set before loading, so a question asked while mods load is answered from what's
                // there instead of starting the load again.
                _ensured = true;
                EnsureMods();
            }
            return Overlay.Count > 0 || Stood.Count > 0;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnsureMods()
        {
            // Only in play mode. The value is thrown away, since it is read only so mods get
            // loaded.
            if (Application.isPlaying) _ = Mods.Loaded;
        }


        private static bool Has(string path, Type type)
        {
            path = ResourceOverlay.Clean(path);
            // A stood asset wins over a file, but only while it is alive and of the asked type.
            if (Stood.TryGetValue(path, out UnityEngine.Object stood) && stood != null && type.IsInstanceOfType(stood)) return true;
            return Overlay.Find(path, ResourceOverlay.KindFor(type)) != null;
        }


        // What to serve instead of the base's file, or null to serve those as they are.
        // Always the same answer for the same asked-for thing - one object, in real run time.
        private static UnityEngine.Object Find(string path, Type type)
        {
            path = ResourceOverlay.Clean(path);
            if (Stood.Count > 0 && Stood.TryGetValue(path, out UnityEngine.Object stood) && stood != null && type.IsInstanceOfType(stood)) return stood;
            ResourceOverlay.Entry file = Overlay.Find(path, ResourceOverlay.KindFor(type));
            if (file == null) return null;
            // "Sprite:" plus the cleaned path, for one, so a picture's texture and sprite are
            // cached apart.
            string key = type.Name + ":" + path;
            if (Made.TryGetValue(key, out UnityEngine.Object made))
            {
                // made != null is Unity's test, which fails for a destroyed object, while
                // (object)made == null holds only for a null stored on purpose. So a file that
                // failed answers null at once, and isn't tried or told again, while one destroyed
                // since is made again.
                if (made != null || (object)made == null) return made;
                Made.Remove(key); // destroyed since - made again
                // The path's cuts go too, so its sprites are cut again.
                Cuts.Remove(path);
            }
            UnityEngine.Object result = null;
            try
            {
                // Any other type makes nothing, and that null is cached like a failure.
                if (type == typeof(TextAsset)) result = Text(file);
                else if (type == typeof(AudioClip)) result = ModSounds.Load(file.Full);
                else if (type == typeof(Texture2D)) result = Picture(file, path);
                else if (type == typeof(Sprite)) result = SpriteOf(file, path);
            }
            catch (ModProblem e) { Tell(file, e.Message); }
            catch (Exception e) { Tell(file, e.GetType().Name + " " + e.Message); }
            // Failures are stored as null too, so a broken file costs one try and one warning
            // until the cache is cleared.
            Made[key] = result;
            if (result != null) Mark(result);
            return result;
        }


        // A .bytes file as its own bytes, any other as text.
        private static TextAsset Text(ResourceOverlay.Entry file)
        {
            byte[] bytes = File.ReadAllBytes(file.Full);
            TextAsset text = file.Ext == ".bytes"
                ? new TextAsset(new ReadOnlySpan<byte>(bytes))
                : new TextAsset(ResourceOverlay.Words(bytes));
            text.name = Path.GetFileNameWithoutExtension(file.Full);
            return text;
        }


        // The mod's picture, set up like the base's - its mip chain and colour space too, so the whole thing behaves the same.
        private static Texture2D Picture(ResourceOverlay.Entry file, string path)
        {
            string key = "Texture2D:" + path;
            // Sprites calls this directly, not through Find, so the cache is checked here as well.
            // A texture and a sheet from one file share one texture.
            if (Made.TryGetValue(key, out UnityEngine.Object already) && already != null) return (Texture2D)already;
            Texture2D ours = Resources.Load<Texture2D>(path);
            // Without a base the picture stays readable, and with an unreadable base it ends
            // unreadable too.
            bool readable = ours == null || ours.isReadable;
            bool mipped = ours != null && ours.mipmapCount > 1;
            // Linear only when the base isn't sRGB. With no base it is sRGB.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipped, ours != null && !ours.isDataSRGB)
            {
                name = ours != null ? ours.name : Path.GetFileNameWithoutExtension(file.Full),
                filterMode = ours != null ? ours.filterMode : FilterMode.Point,
                wrapModeU = ours != null ? ours.wrapModeU : TextureWrapMode.Clamp,
                wrapModeV = ours != null ? ours.wrapModeV : TextureWrapMode.Clamp,
                anisoLevel = ours != null ? ours.anisoLevel : 0,
            };
            if (!texture.LoadImage(File.ReadAllBytes(file.Full)))
            {
                // Destroyed here, since after the throw it is never cached or marked.
                UnityEngine.Object.Destroy(texture);
                throw new ModProblem("is not a PNG");
            }
            // Apply is needed only to build mips or to drop the CPU copy.
            if (mipped || !readable) texture.Apply(mipped, makeNoLongerReadable: !readable);
            Made[key] = texture;
            Mark(texture);
            return texture;
        }


        // The sprite under a path: of the picture's cuts, the one named like the base's sprite there, or else the first.
        private static Sprite SpriteOf(ResourceOverlay.Entry file, string path)
        {
            Sprite[] made = Sprites(file, path);
            // null while the same path is being cut, or after a failed cut.
            if (made == null || made.Length == 0) return null;
            Sprite ours = Resources.Load<Sprite>(path);
            if (ours != null)
            {
                foreach (Sprite sprite in made)
                {
                    // Matched by name, so a path naming one sprite of a sheet gets the mod's
                    // sprite of that name.
                    if (sprite.name == ours.name) return sprite;
                }
            }
            // With no base sprite, or none of that name, the first cut is used.
            return made[0];
        }


        // Sprites, with any problem told against the file and null instead.
        private static Sprite[] TrySprites(ResourceOverlay.Entry file)
        {
            try { return Sprites(file, file.Path); }
            catch (ModProblem e) { Tell(file, e.Message); }
            catch (Exception e) { Tell(file, e.GetType().Name + " " + e.Message); }
            return null;
        }


        // A picture's cuts, laid out exactly like the base's: the same pivots and borders in the same texture spaces,
        // whatever size the pictures are. No cut box -> one the size of the picture, named as the whole thing.
        private static Sprite[] Sprites(ResourceOverlay.Entry file, string path)
        {
            if (Cuts.TryGetValue(path, out Sprite[] already)) return already;
            // While cutting, the path answers null, so a lookup that comes back to it gets no
            // sprites instead of going round for ever. A throw below leaves that null in place, so
            // the failed cut isn't tried again.
            Cuts[path] = null; // if this turns out to reach back to the same file - none, not a loop
            Texture2D texture = Picture(file, path);
            Sprite[] theirs = Resources.LoadAll<Sprite>(path);
            Vector2Int picture = new Vector2Int(texture.width, texture.height);
            Sprite[] made;
            if (theirs.Length == 0)
            {
                made = new[] { Cut(texture, new Rect(0, 0, picture.x, picture.y), new Vector2(.5f, .5f),
                                   NewPixelsPerUnit, Vector4.zero, null, texture.name) };
            }
            else
            {
                Rect[] cuts = new Rect[theirs.Length];
                for (int i = 0; i < theirs.Length; i++) cuts[i] = theirs[i].rect;
                // The base picture's own size when it can be loaded, else what its cuts span.
                Texture2D ourPicture = Resources.Load<Texture2D>(path);
                Vector2Int their = ourPicture != null
                    ? new Vector2Int(ourPicture.width, ourPicture.height)
                    : ResourceOverlay.Extent(cuts);
                bool whole = theirs.Length == 1 && ResourceOverlay.IsWhole(cuts[0], their);
                made = new Sprite[theirs.Length];
                for (int i = 0; i < theirs.Length; i++)
                {
                    Sprite ours = theirs[i];
                    if (!ResourceOverlay.CutLike(cuts[i], ours.pivot, ours.border, their, picture, whole,
                                                 out ResourceOverlay.Cut cut, out string problem))
                    {
                        // Sprites made so far are destroyed, since none of them reach the cache.
                        for (int j = 0; j < i; j++) UnityEngine.Object.Destroy(made[j]);
                        throw new ModProblem(problem);
                    }
                    // Secondary textures only fit a picture of the base's size.
                    made[i] = Cut(texture, cut.Rect, cut.Pivot, ours.pixelsPerUnit, cut.Border,
                                  picture == their ? Secondaries(ours) : null, ours.name);
                }
            }
            foreach (Sprite sprite in made) Mark(sprite);
            Cuts[path] = made;
            return made;
        }


        // rect and border are in the picture's pixels, pivot is a fraction of the rect.
        private static Sprite Cut(Texture2D picture, Rect rect, Vector2 pivot, float pixelsPerUnit, Vector4 border,
                                  SecondarySpriteTexture[] more, string name)
        {
            Sprite sprite = more != null
                ? Sprite.Create(picture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect, border, false, more)
                : Sprite.Create(picture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect, border, false);
            sprite.name = name;
            return sprite;
        }


        private static SecondarySpriteTexture[] Secondaries(Sprite ours)
        {
            int count = ours.GetSecondaryTextureCount();
            // None gives null, which makes Cut use the overload without secondaries.
            if (count == 0) return null;
            SecondarySpriteTexture[] more = new SecondarySpriteTexture[count];
            ours.GetSecondaryTextures(more);
            return more;
        }


        // Makes a set of assets stand where the base's of theirs did, at the
        // first place one of those was in the list - or last, when it had none.
        private static void Swap(List<UnityEngine.Object> all, UnityEngine.Object[] ours, UnityEngine.Object[] mods)
        {
            int at = -1;
            foreach (UnityEngine.Object thing in ours)
            {
                int i = all.IndexOf(thing);
                if (i < 0) continue;
                all.RemoveAt(i);
                // Indices are taken as the list shrinks, and the smallest wins. [a, b, c, d] with
                // b and d taken out and x, y put in gives [a, x, y, c].
                if (at < 0 || i < at) at = i;
            }
            if (at < 0)
            {
                all.AddRange(mods);
                return;
            }
            all.InsertRange(Math.Min(at, all.Count), mods);
        }


        private static void Mark(UnityEngine.Object made)
        {
            // ConditionalWeakTable.Add throws on a key already there. A picture's texture is
            // marked by Picture and again by Find.
            if (!MadeFromFiles.TryGetValue(made, out _)) MadeFromFiles.Add(made, null);
        }


        // A file that can't be loaded - counted against the mod that sent it, once per file.
        private static void Tell(ResourceOverlay.Entry file, string message)
        {
            string line = file.Relative + ": " + message;
            // The same file with the same message is told once until the next Clear. A different
            // message for that file is told again.
            if (!Told.Add(line)) return;
            // A file no mod owns is only logged.
            if (file.Owner is Mods.Mod mod)
            {
                mod.Problems.Add(line);
                Debug.LogWarning("[Mods] " + mod.Id + ": " + line);
            }
            else Debug.LogWarning("[Mods] " + line);
        }
    }
}
