using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering.Universal;
using Core;

namespace Net.Admin
{
    using Environment = System.Environment;
    /// <summary>
    /// What is taking the memory on a headless server.
    ///
    /// From the process, the resident memory the kernel counts; the heap the
    /// runtime holds; what Unity allocated and what it reserved from the
    /// system; the garbage collector's count since we started.
    ///
    /// Then Unity's own objects (textures, render textures, meshes, sprites,
    /// audio clips), the scene objects by root and by script, and the
    /// renderers, colliders, bodies, audio sources and lights.
    ///
    /// When asked for, the managed objects too: what every scene behaviour,
    /// scriptable asset and static field reaches through its references. What
    /// is unsafe to walk (the native kind that names a pointer) is left out.
    ///
    /// The full census is logged at start up three times, then one line every
    /// ten minutes.
    /// </summary>
    public static class MemoryCensus
    {
        /// <summary>
        /// When the full census is logged, in seconds since start up; after the
        /// last of these, only the line, every ten minutes.
        /// </summary>
        static readonly float[] At = {60f, 150f, 300f};

        /// <summary>
        /// Seconds between lines once the last full census is done.
        /// </summary>
        const float Every      = 600f;
        const int   WalkMax    = 6;  // how deep a walk of any root's references goes

        /// <summary>
        /// Kept for the life of the process.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> FieldsOf   = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool>         RefsIn    = new Dictionary<Type, bool>();
        static HashSet<object>                        _walked;
        static Dictionary<string, long>               _inner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only a headless run gets the census.
            if (!Headless.Active)
                return;

            // Hidden, never saved and kept across scene loads, so the schedule outlives every
            // scene change.
            var go = new GameObject("Memory Census") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
        }

        /// <summary>The line on its own: the figures, on this machine.</summary>
        public static string Line() { return Figures(new StringBuilder(160)).ToString(); }

        /// <summary>
        /// Where the memory is, as one line: the process, the heap, what Unity
        /// allocated and reserved, and how often the collector has run, all now.
        /// </summary>
        static StringBuilder Figures(StringBuilder b)
        {
            // GetTotalMemory(false) does not collect. The gc figure counts generation-0
            // collections, which every collection of a higher generation adds to as well.
            return b.Append("[Memory] rss ").Append(Mb(Rss())).Append(" MB")
                    .Append(" | managed ").Append(Mb(GC.GetTotalMemory(false))).Append(" MB")
                    .Append(" (heap ").Append(Mb(Profiler.GetMonoHeapSizeLong()))
                    .Append(" used ").Append(Mb(Profiler.GetMonoUsedSizeLong())).Append(")")
                    .Append(" | unity allocated ").Append(Mb(Profiler.GetTotalAllocatedMemoryLong()))
                    .Append(" reserved ").Append(Mb(Profiler.GetTotalReservedMemoryLong()))
                    .Append(" | gc ").Append(GC.CollectionCount(0));
        }

        /// <summary>
        /// The figures first, then the textures, the meshes and the scene
        /// objects; with deep, the managed walk as well.
        /// </summary>
        public static string Of(bool deep)
        {
            var b = new StringBuilder(4096);
            Figures(b);
            Textures(b);
            Meshes(b);
            Objects(b);
            if (deep)
                Managed(b);
            return b.ToString();
        }

        /// <summary>
        /// The full census: the figures, the textures, the meshes and the scene
        /// objects, and with -memdeep on the command line the managed walk.
        /// </summary>
        public static string Take()
        {
            var b = new StringBuilder(4096);
            Figures(b);

            Textures(b);
            Meshes(b);
            Objects(b);

            // -memdeep collects first, so the census is of what is really
            // alive rather than of what is waiting to be collected. It costs
            // the game a pause, hence the switch.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-memdeep") >= 0)
            {
                // Of(deep) walks without collecting; only this path pays for a collection.
                GC.Collect();
                b.Append("\n[Memory] after a collection: managed ")
                 .Append(Mb(GC.GetTotalMemory(false))).Append(" MB");
                Managed(b);
            }

            return b.ToString();
        }

        /// <summary>
        /// What the managed objects hold, by how much each one reaches through
        /// its fields, reference by reference, each reference counted once.
        ///
        /// Every scene behaviour, every scriptable asset, then the statics of
        /// every type compiled into the game. Grouped by type, by field, and by
        /// the inner fields met along the way.
        /// </summary>
        static void Managed(StringBuilder b)
        {
            // One set for the whole census. An object reached from several roots is counted once,
            // under the first root to reach it, so the order below (behaviours, then assets, then
            // statics) decides where shared memory shows up.
            _walked = new HashSet<object>(new Same());
            _inner  = new Dictionary<string, long>();
            var objects     = new Dictionary<string, long>();
            var fields      = new Dictionary<string, long>();

            // The scene objects: what the behaviours on them hold. Inactive
            // ones as much as active ones.
            foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                // Behaviours on prefabs and other assets have no valid scene and are skipped.
                if (behaviour == null || !behaviour.gameObject.scene.IsValid())
                    continue;
                var type = behaviour.GetType();
                foreach (var field in Fields(type, BindingFlags.Instance | BindingFlags.Public |
                                                   BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    long held = Walk(Read(field, behaviour), 0);
                    if (held > 0)
                    {
                        Add(objects, type.Name, held);
                        Add(fields, type.Name + "." + field.Name, held);
                    }
                }
            }

            // The assets: the game's scriptable objects, loaded in a scene or not.
            foreach (var asset in Resources.FindObjectsOfTypeAll<ScriptableObject>())
            {
                if (asset == null)
                    continue;
                var type = asset.GetType();
                foreach (var field in Fields(type, BindingFlags.Instance | BindingFlags.Public |
                                                   BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    long held = Walk(Read(field, asset), 0);
                    if (held > 0)
                    {
                        Add(objects, "asset " + type.Name, held);
                        Add(fields, "asset " + type.Name + "." + field.Name, held);
                    }
                }
            }

            // The statics: what each type holds whether or not an instance is
            // alive.
            foreach (var type in typeof(MemoryCensus).Assembly.GetTypes())
            {
                // Only the types of the assembly this class is in. The statics of an open generic
                // type cannot be read.
                if (type.ContainsGenericParameters)
                    continue;
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A const has no storage to walk.
                    if (field.IsLiteral)
                        continue;
                    long held = Walk(Read(field, null), 0);
                    if (held > 0)
                    {
                        Add(objects, "static " + type.Name, held);
                        Add(fields, "static " + type.Name + "." + field.Name, held);
                    }
                }
            }

            // Released once the walk ends; _inner is still needed for the report below.
            _walked = null;

            Heaviest(b, "managed by type", objects, 20);
            Heaviest(b, "managed by field", fields, 30);
            Heaviest(b, "managed by inner field (each with all under it)", _inner, 30);
            _inner = null;
        }

        /// <summary>A type's walkable fields, up to MonoBehaviour, read once per type.</summary>
        static FieldInfo[] Fields(Type type, BindingFlags flags)
        {
            FieldInfo[] known;
            if (FieldsOf.TryGetValue(type, out known))
                return known;

            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object);
                 t = t.BaseType)
            {
                foreach (var field in t.GetFields(flags))
                {
                    if (!field.FieldType.IsPrimitive && !field.FieldType.IsEnum && !field.IsLiteral &&
                        Walkable(field.FieldType))
                        list.Add(field);
                }
            }
            // The cache is by type alone and ignores the flags, so every caller must pass the same
            // flags. DeclaredOnly on each level while climbing brings in the base classes' private
            // fields too. The climb stops before MonoBehaviour, so for a behaviour only the game's
            // own classes are read.
            return FieldsOf[type] = list.ToArray();
        }

        /// <summary>A field's value, where reading it is allowed to fail.</summary>
        static object Read(FieldInfo field, object from)
        {
            // A type whose static constructor throws, for one, makes its fields unreadable; such a
            // field counts as nothing.
            try { return field.GetValue(from); }
            catch (Exception) { return null; }
        }

        /// <summary>What an object holds, in its bytes and through it.</summary>
        static long Walk(object o, int depth)
        {
            // Engine objects are left to the texture, mesh and scene sections, and reflection's
            // own objects are not the game's. Roots start at depth 0, so seven levels are counted
            // and anything deeper adds nothing.
            if (o == null || o is UnityEngine.Object || o is Type || o is MemberInfo ||
                depth > WalkMax || !Walkable(o.GetType()))
                return 0;

            // A string is where its characters live, its header the rest.
            if (o is string text)
                return _walked.Add(o) ? 20 + text.Length * 2 : 0;

            var type = o.GetType();

            // A value type is the bytes of whatever holds it: only what its
            // references reach is counted here.
            if (type.IsValueType)
            {
                // Value types never go into _walked. Each read boxes a fresh copy, so the set
                // would only grow and never match.
                if (!HasRefs(type))
                    return 0;
                return Inside(o, type, depth);
            }

            // A reference is followed once, wherever it is named from.
            if (!_walked.Add(o))
                return 0;
            // The object is already in _walked, so if anything below throws it counts as nothing
            // here and nothing anywhere else.
            try
            {
                // A delegate is what its targets are.
                if (o is Delegate delegates)
                {
                    // 32 bytes plus what each target holds; a static method has no target and adds
                    // nothing.
                    long n = 32;
                    foreach (var d in delegates.GetInvocationList())
                        n += Walk(d.Target, depth + 1);
                    return n;
                }

                // An array is the references in it, and what each one holds,
                // when its elements can refer to anything (a list of strings,
                // not a list of floats).
                if (o is Array array)
                {
                    var of  = type.GetElementType();
                    // Element slots first, 8 for a reference: an array of 10 strings is 24 + 80 =
                    // 104 before the strings. Elements are followed only below WalkMax, and not
                    // when they can hold no reference.
                    long n = 24 + array.Length * SizeOf(of);
                    if (of != null && depth < WalkMax && (!of.IsValueType || HasRefs(of)))
                    {
                        foreach (var item in array)
                            n += Walk(item, depth + 1);
                    }
                    return n;
                }

                // A dictionary is its entries and what they hold.
                if (o is IDictionary dictionary)
                {
                    // An estimate of 48 plus 32 an entry, so 100 entries are 3,248 bytes before
                    // the keys and values.
                    long n = 48 + dictionary.Count * 32L;
                    foreach (DictionaryEntry entry in dictionary)
                        n += Walk(entry.Key, depth + 1) + Walk(entry.Value, depth + 1);
                    return n;
                }

                // Any other collection of the system's: its elements (a queue,
                // a hash set).
                if (o is IEnumerable enumerable && !(o is IList) &&
                    type.Namespace != null && type.Namespace.StartsWith("System"))
                {
                    // A List is not taken here. It is walked by its fields below, which reach its
                    // backing array at its full capacity. Only the system's own types come here,
                    // so a game type that is enumerable is still walked by its fields. The cost is
                    // 48 plus 16 an element: a queue of 10 is 208 before what the elements hold.
                    long n = 48;
                    foreach (var item in enumerable)
                        n += 16 + Walk(item, depth + 1);
                    return n;
                }

                long size = 16;
                foreach (var field in Fields(type, BindingFlags.Instance | BindingFlags.Public |
                                                   BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    size += field.FieldType.IsValueType ? SizeOf(field.FieldType) : 8;
                    if (field.FieldType.IsValueType && !HasRefs(field.FieldType))
                        continue;
                    long held = Walk(Read(field, o), depth + 1);
                    size += held;
                    // What each field under this type holds is kept as well,
                    // so the type can be opened up to the field that actually
                    // holds the memory.
                    if (held > 0)
                        Add(_inner, type.Name + "." + field.Name, held);
                }
                return size;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// What is worth following: not the native kind (which names a pointer,
        /// not the bytes behind it), not the runtime's own bookkeeping, not
        /// the native collections, jobs or rendering types.
        /// </summary>
        static bool Walkable(Type type)
        {
            if (type.IsPointer || type.IsByRef || type == typeof(IntPtr) || type == typeof(UIntPtr))
                return false;
            var ns = type.Namespace;
            return ns == null || (!ns.StartsWith("Unity.Collections") &&
                                  !ns.StartsWith("System.Threading") &&
                                  !ns.StartsWith("System.Runtime") &&
                                  !ns.StartsWith("Unity.Jobs") &&
                                  !ns.StartsWith("UnityEngine.Rendering") &&
                                  !ns.StartsWith("System.Reflection"));
        }

        /// <summary>Whether a value of this type holds references to follow.</summary>
        static bool HasRefs(Type type)
        {
            if (!type.IsValueType)
                return true;
            if (type.IsPrimitive || type.IsEnum)
                return false;
            bool known;
            if (RefsIn.TryGetValue(type, out known))
                return known;

            // Marked false before the fields are looked at, so a type met again while it is still
            // being worked out ends the recursion. It turns true as soon as any field can hold a
            // reference.
            RefsIn[type] = false; // a type containing itself
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic))
            {
                if (Walkable(field.FieldType) &&
                    (!field.FieldType.IsValueType || (!field.FieldType.IsPrimitive &&
                     !field.FieldType.IsEnum && HasRefs(field.FieldType))))
                    return RefsIn[type] = true;
            }
            return false;
        }

        /// <summary>
        /// What a value holds that is not itself (where it lives is somewhere
        /// already counted: the object's bytes, a field's, an array's own).
        /// </summary>
        static long Inside(object boxed, Type type, int depth)
        {
            long size = 0;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic))
            {
                if (!Walkable(field.FieldType) ||
                    (field.FieldType.IsValueType && !HasRefs(field.FieldType)))
                    continue;
                size += Walk(Read(field, boxed), depth + 1);
            }
            return size;
        }

        /// <summary>
        /// How many bytes a value of this type takes where it is held: a
        /// reference is one pointer wherever it sits, and the value types are
        /// what their fields are.
        /// </summary>
        static long SizeOf(Type type)
        {
            // A reference is taken as 8 bytes, a 64-bit pointer.
            if (type == null || !type.IsValueType)
                return 8;
            if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(bool))
                return 1;
            if (type == typeof(short) || type == typeof(ushort) || type == typeof(char))
                return 2;
            if (type == typeof(int) || type == typeof(uint) || type == typeof(float) ||
                type == typeof(Color32))
                return 4;
            if (type == typeof(long) || type == typeof(ulong) || type == typeof(double) ||
                type == typeof(Vector2) || type == typeof(Vector2Int))
                return 8;
            if (type == typeof(Vector3) || type == typeof(Vector3Int))
                return 12;
            if (type == typeof(Vector4) || type == typeof(Color) || type == typeof(Quaternion) ||
                type == typeof(Rect) || type == typeof(RectInt))
                return 16;
            // Any other struct by its marshalled size. One that cannot be marshalled, such as a
            // generic one, is taken as 16.
            try { return System.Runtime.InteropServices.Marshal.SizeOf(type); }
            catch (Exception) { return 16; }
        }

        static void Add(Dictionary<string, long> into, string key, long bytes)
        {
            long had;
            into[key] = (into.TryGetValue(key, out had) ? had : 0) + bytes;
        }

        static void Heaviest(StringBuilder b, string what, Dictionary<string, long> groups, int most)
        {
            var rows = new List<KeyValuePair<string, long>>(groups);
            // Largest first; ties come out in no set order.
            rows.Sort((x, y) => y.Value.CompareTo(x.Value));
            b.Append("\n[Memory] ").Append(what).Append(":");
            for (int i = 0; i < Math.Min(most, rows.Count); i++)
                b.Append(i == 0 ? " " : ", ")
                 .Append(rows[i].Key).Append(" ").Append(Mb(rows[i].Value)).Append(" MB");
        }

        // -- Unity's own objects, by what they hold ---------------------------

        /// <summary>
        /// Every texture, grouped by name and size, the biggest first, with
        /// how many there are, what they take and how many are readable; then
        /// the render textures, the sprites and the audio clips.
        /// </summary>
        static void Textures(StringBuilder b)
        {
            var all = Resources.FindObjectsOfTypeAll<Texture2D>();
            var by  = new Dictionary<string, Triple>();
            long total = 0;
            int  readable = 0;
            foreach (var texture in all)
            {
                if (texture == null)
                    continue;
                var bytes = BytesOf(texture);
                var can   = texture.isReadable;
                total += bytes;
                readable += can ? 1 : 0;
                // A named texture is grouped by its name alone; the size names the group only when
                // there is no name.
                var key = Key(texture.name, texture.width + "x" + texture.height);
                Triple had;
                by.TryGetValue(key, out had);
                by[key] = new Triple(had.N + 1, had.Bytes + bytes, had.Readable + (can ? 1 : 0));
            }
            b.Append("\n[Memory] textures ").Append(all.Length).Append(" ")
             .Append(Mb(total)).Append(" MB, readable ").Append(readable).Append(":");
            Top(b, by, 30);

            var render = Resources.FindObjectsOfTypeAll<RenderTexture>();
            long made = 0;
            foreach (var target in render)
            {
                if (target != null)
                    made += (long)target.width * target.height * 4;
            }
            b.Append("\n[Memory] render textures ").Append(render.Length).Append(" ~")
             .Append(Mb(made)).Append(" MB");
            b.Append(" | sprites ").Append(Resources.FindObjectsOfTypeAll<Sprite>().Length);
            b.Append(" | audio clips ").Append(Resources.FindObjectsOfTypeAll<AudioClip>().Length);
        }

        /// <summary>Every mesh by name, the same way, by the vertices and indices it holds.</summary>
        static void Meshes(StringBuilder b)
        {
            var all = Resources.FindObjectsOfTypeAll<Mesh>();
            var by  = new Dictionary<string, Triple>();
            long total = 0;
            foreach (var mesh in all)
            {
                if (mesh == null)
                    continue;
                long bytes = 0;
                try
                {
                    int vertices = mesh.vertexCount;
                    for (int stream = 0; stream < mesh.vertexBufferCount; stream++)
                        bytes += (long)vertices * mesh.GetVertexBufferStride(stream);
                    // Indices are 4 bytes in the 32-bit format, otherwise 2: 3,000 16-bit indices
                    // are 6,000 bytes.
                    for (int part = 0; part < mesh.subMeshCount; part++)
                        bytes += (long)mesh.GetIndexCount(part) *
                                 (mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32 ? 4 : 2);
                }
                catch (Exception) { /* an unreadable one holds what it holds */ }
                total += bytes;
                var key = Key(mesh.name, "mesh");
                Triple had;
                by.TryGetValue(key, out had);
                by[key] = new Triple(had.N + 1, had.Bytes + bytes,
                                     had.Readable + (mesh.isReadable ? 1 : 0));
            }
            b.Append("\n[Memory] meshes ").Append(all.Length).Append(" ")
             .Append(Mb(total)).Append(" MB:");
            Top(b, by, 12);
        }

        /// <summary>
        /// The scene, by name rather than by reference: how many objects hang
        /// from each root, how many of each script are active, and how many of
        /// the other components the scenes have.
        /// </summary>
        static void Objects(StringBuilder b)
        {
            // First the transforms in the scenes, by the root they hang from.
            var transforms = Resources.FindObjectsOfTypeAll<Transform>();
            var roots      = new Dictionary<string, Triple>();
            int all = 0;
            foreach (var t in transforms)
            {
                if (t == null || !t.gameObject.scene.IsValid())
                    continue;
                all++;
                var key  = Key(t.root != null ? t.root.name : t.name, "object");
                Triple had;
                roots.TryGetValue(key, out had);
                // Bytes is a count here, one per object, so Top's sort by bytes is a sort by
                // count.
                roots[key] = new Triple(had.N + 1, had.Bytes + 1, 0);
            }
            b.Append("\n[Memory] objects ").Append(all).Append(" in scenes (")
             .Append(transforms.Length).Append(" with assets):");
            Top(b, roots, 20, weigh: false);

            // Then the active scripts on them, by what they are.
            var per = new Dictionary<string, Triple>();
            foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                // Unlike the managed walk, only active and enabled scripts are counted here.
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                    continue;
                if (!behaviour.gameObject.scene.IsValid())
                    continue; // an asset's own, not what is in the game
                var key = behaviour.GetType().Name;
                Triple had;
                per.TryGetValue(key, out had);
                per[key] = new Triple(had.N + 1, had.Bytes + 1, 0);
            }
            b.Append("\n[Memory] scripts on:");
            Top(b, per, 25, weigh: false);
            b.Append("\n[Memory] sprite renderers ").Append(Count<SpriteRenderer>())
             .Append(" | mesh renderers ").Append(Count<MeshRenderer>())
             .Append(" | colliders ").Append(Count<Collider2D>())
             .Append(" | bodies ").Append(Count<Rigidbody2D>())
             .Append(" | audio sources ").Append(Count<AudioSource>())
             .Append(" | lights ").Append(Count<Light2D>());
        }

        static int Count<T>() where T : Component
        {
            int n = 0;
            foreach (var c in Resources.FindObjectsOfTypeAll<T>())
            {
                if (c != null && c.gameObject.scene.IsValid())
                    n++;
            }
            return n;
        }

        static void Top(StringBuilder b, Dictionary<string, Triple> groups, int most, bool weigh = true)
        {
            var rows = new List<KeyValuePair<string, Triple>>(groups);
            rows.Sort((x, y) => y.Value.Bytes.CompareTo(x.Value.Bytes));
            for (int i = 0; i < Math.Min(most, rows.Count); i++)
            {
                var v = rows[i].Value;
                b.Append(i == 0 ? " " : ", ").Append(rows[i].Key).Append(" x").Append(v.N);
                if (weigh)
                {
                    b.Append(" ").Append(Mb(v.Bytes)).Append(" MB");
                    if (v.Readable > 0)
                        b.Append(" (").Append(v.Readable).Append(" readable)");
                }
            }
        }

        struct Triple
        {
            public int  N;
            public long Bytes;
            public int  Readable;
            public Triple(int n, long bytes, int readable) { N = n; Bytes = bytes; Readable = readable; }
        }

        /// <summary>
        /// The name without its digits and without anything from a bracket on
        /// ("Enemy (3)"), cut to 48 characters, so copies of the same thing add
        /// up together.
        /// </summary>
        public static string Key(string name, string nameless)
        {
            if (string.IsNullOrEmpty(name))
                return "(" + nameless + ")";
            var cut = name.IndexOf('(');
            var sb  = new StringBuilder(name.Length);
            // A bracket at the very start is kept, since cut must be past 0. "Bullet (Clone)" and
            // "Bullet12" both become "Bullet". A name of only digits falls back to the nameless
            // label.
            for (int i = 0; i < (cut > 0 ? cut : name.Length); i++)
            {
                var c = name[i];
                if (c < '0' || c > '9')
                    sb.Append(c);
            }
            var key = sb.ToString().Trim();
            return key.Length > 0 ? (key.Length <= 48 ? key : key.Substring(0, 48))
                                  : "(" + nameless + ")";
        }

        /// <summary>
        /// Every mip of the texture, in the size of the format it is held at;
        /// four bytes a pixel when the format cannot be read.
        /// </summary>
        public static long BytesOf(Texture2D t)
        {
            try
            {
                var format = t.graphicsFormat;
                long block = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockSize(format);
                // At least 1, so the rounding division below is never by zero.
                long across = Math.Max(1u, UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockWidth(format));
                long down   = Math.Max(1u, UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockHeight(format));
                long total  = 0;
                int  width = t.width, height = t.height;
                // A texture reporting no mips is still its top level.
                for (int mip = 0; mip < Math.Max(1, t.mipmapCount); mip++)
                {
                    // Whole blocks, rounded up. With 4x4 blocks of 8 bytes, a 256x256 level is 64
                    // * 64 * 8 = 32,768 bytes, and a level 10 wide still takes 3 blocks across.
                    total += ((width + across - 1) / across) * ((height + down - 1) / down) * block;
                    // Each mip halves, never below 1, so a 256x256 texture with 9 mips ends at
                    // 1x1.
                    width  = Math.Max(1, width / 2);
                    height = Math.Max(1, height / 2);
                }
                return total;
            }
            catch (Exception)
            {
                // Top level only, four bytes a pixel; long first so a large texture cannot
                // overflow int.
                return (long)t.width * t.height * 4;
            }
        }

        /// <summary>
        /// The resident memory the kernel counts for this process, in bytes
        /// (the working set where there is no /proc), or -1 when it cannot be
        /// read.
        /// </summary>
        public static long Rss()
        {
            try
            {
                if (File.Exists("/proc/self/status"))
                {
                    foreach (var line in File.ReadAllLines("/proc/self/status"))
                    {
                        if (line.StartsWith("VmRSS:"))
                            return long.Parse(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                    }
                }
                // Reached when there is no /proc, or no VmRSS line in it.
                return Process.GetCurrentProcess().WorkingSet64;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Whole megabytes, rounded down by the shift: 3,500,000 bytes is 3. Anything negative
        /// shows as -1 rather than 0.
        /// </summary>
        static long Mb(long bytes) { return bytes < 0 ? -1 : bytes >> 20; }

        /// <summary>Equality by reference, for the set of references already walked.</summary>
        sealed class Same : IEqualityComparer<object>
        {
            /// <summary>
            /// Identity, not Equals: two distinct but equal objects are both counted, and no type's
            /// own Equals or GetHashCode runs during the walk.
            /// </summary>
            public new bool Equals(object a, object b)   { return ReferenceEquals(a, b); }
            public int GetHashCode(object o)             { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        sealed class Runner : MonoBehaviour
        {
            int   _next;
            float _at;

            /// <summary>
            /// Only At[0] is counted from Start. The later entries are seconds since startup, so
            /// with a Start at second 2 the census runs near 62, 150 and 300, then the line at 900,
            /// 1500 and on.
            /// </summary>
            void Start() { _at = Time.realtimeSinceStartup + At[0]; }

            void Update()
            {
                // Real time, so a slowed or paused time scale does not hold the census back.
                var now = Time.realtimeSinceStartup;
                if (now < _at)
                    return;
                var deep = _next < At.Length;
                _next++;
                _at = _next < At.Length ? At[_next] : now + Every;

                // _at has already moved on, so a census that throws is logged and not retried
                // every frame, and the schedule goes on.
                try { UnityEngine.Debug.Log(deep ? Take() : Line()); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }
}
