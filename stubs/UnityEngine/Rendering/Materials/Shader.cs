// Stand-in for Unity's Shader: a named program the renderer would run, property ids, and the global property values and keywords.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> _names = new List<string>();
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly HashSet<string> _globalKeywords = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly PropertySheet Globals = new PropertySheet();

        /// <summary>The properties the shader's source declares, when it was read from one; null when not known.</summary>
        internal HashSet<string> _declared;
        internal int _passCount = 1;
        internal Dictionary<string, string> _tags;

        private Shader()
        {
        }

        /// <summary>The shader of that name: the same object each time, made when first asked for.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Any non-empty name gives a shader here, made on first request. Unity's Shader.Find
            // returns null for a name no loaded shader has, so that null branch is never taken in
            // this stub.
            return Named(name);
        }

        /// <summary>For the engine's parts (the assets stand-in loading a shader file): the shader of a name, made if new.</summary>
        internal static Shader Named(string name)
        {
            lock (_byName)
            {
                if (!_byName.TryGetValue(name, out Shader shader) || shader._destroyed)
                {
                    shader = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    _byName[name] = shader;
                }
                return shader;
            }
        }

        /// <summary>A stable id for a property name: the same name always gives the same id in a run.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id))
                {
                    id = _names.Count + 1;
                    _ids[name] = id;
                    _names.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (_ids)
            {
                return id >= 1 && id <= _names.Count ? _names[id - 1] : null;
            }
        }

        public int renderQueue
        {
            // This stub always returns 2000, whatever _tags holds. In Unity the value comes from
            // the shader's Queue tag.
            get { return 2000; }
        }

        public int passCount
        {
            get { return _passCount; }
        }

        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName)
        {
            if (passIndex < 0 || passIndex >= _passCount)
            {
                throw new ArgumentOutOfRangeException(nameof(passIndex));
            }
            // This stub uses one tag table for every pass, so passIndex is only range-checked.
            // Unity reads the tag from the given pass.
            if (_tags != null && tagName.name != null && _tags.TryGetValue(tagName.name, out string value))
            {
                return new ShaderTagId(value);
            }
            return ShaderTagId.none;
        }

        internal bool Declares(int id)
        {
            string name = NameOf(id);
            return name != null && _declared != null && _declared.Contains(name);
        }

        // ---------------------------------------------------------------- globals

        public static void SetGlobalFloat(string name, float value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => Globals.Set(nameID, value);
        /// <summary>
        /// This stub stores an int. Unity's legacy SetGlobalInt sets a float, so here
        /// Has&lt;float&gt; on this id is false.
        /// </summary>
        public static void SetGlobalInt(string name, int value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals.Set(nameID, value);
        public static void SetGlobalFloatArray(string name, float[] values) => Globals.Set(PropertyToID(name), (float[])values.Clone());
        public static void SetGlobalFloatArray(int nameID, float[] values) => Globals.Set(nameID, (float[])values.Clone());
        public static void SetGlobalFloatArray(string name, List<float> values) => Globals.Set(PropertyToID(name), PropertySheet.ArrayOf(values));
        public static void SetGlobalFloatArray(int nameID, List<float> values) => Globals.Set(nameID, PropertySheet.ArrayOf(values));
        public static void SetGlobalVectorArray(string name, Vector4[] values) => Globals.Set(PropertyToID(name), (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.Set(nameID, (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => Globals.Set(PropertyToID(name), PropertySheet.ArrayOf(values));
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => Globals.Set(nameID, PropertySheet.ArrayOf(values));
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => Globals.Set(nameID, value);
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => Globals.Set(nameID, value);

        public static Texture GetGlobalTexture(string name) => Globals.Get<Texture>(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => Globals.Get<Texture>(nameID);

        public static void EnableKeyword(string keyword)
        {
            _globalKeywords.Add(keyword);
        }

        /// <summary>Clears the globals at a boot, as a fresh player starts without them.</summary>
        internal static void ResetGlobals()
        {
            Globals.Clear();
            _globalKeywords.Clear();
        }
    }
}
