// Stand-in for Unity's Material: a shader with the property values and keywords set on it; nothing is drawn with it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        internal Shader _shader;
        internal PropertySheet _sheet = new PropertySheet();
        internal List<string> _keywords = new List<string>();
        internal Dictionary<int, Vector4> _scaleOffsets = new Dictionary<int, Vector4>();
        internal Dictionary<string, string> _tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
        }

        /// <summary>A copy of the material: its shader, values and keywords.</summary>
        public Material(Material source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; }
        }

        public int renderQueue
        {
            get { return _renderQueue >= 0 ? _renderQueue : (_shader is null ? 2000 : _shader.renderQueue); }
            set { _renderQueue = value; }
        }

        public int passCount
        {
            get { return _shader is null ? 0 : _shader.passCount; }
        }

        public Color color
        {
            get { return GetColor(ColorId); }
            set { SetColor(ColorId, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTexId); }
            set { SetTexture(MainTexId, value); }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat is null)
            {
                throw new ArgumentNullException(nameof(mat));
            }
            _shader = mat._shader;
            _sheet.CopyFrom(mat._sheet);
            _keywords = new List<string>(mat._keywords);
            _scaleOffsets = new Dictionary<int, Vector4>(mat._scaleOffsets);
            _tags = new Dictionary<string, string>(mat._tags, StringComparer.Ordinal);
            _renderQueue = mat._renderQueue;
        }

        /// <summary>Whether the shader declares the property (where its source was read) or the material holds a value for it.</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _sheet.Has(nameID) || (_shader is not null && _shader.Declares(nameID));
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => _sheet.Has<float>(nameID) || (_shader is not null && _shader.Declares(nameID));
        public bool HasInt(string name) => HasInt(Shader.PropertyToID(name));
        public bool HasInt(int nameID) => _sheet.Has<int>(nameID) || HasFloat(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => _sheet.Has<Color>(nameID) || HasVector(nameID);
        public bool HasVector(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => _sheet.Has<Vector4>(nameID) || _sheet.Has<Color>(nameID) || (_shader is not null && _shader.Declares(nameID));
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => _sheet.Has(nameID) && (_sheet.Values[nameID] == null || _sheet.Values[nameID] is Texture) || (_shader is not null && _shader.Declares(nameID));
        public bool HasMatrix(string name) => HasMatrix(Shader.PropertyToID(name));
        public bool HasMatrix(int nameID) => _sheet.Has<Matrix4x4>(nameID);
        public bool HasBuffer(string name) => HasBuffer(Shader.PropertyToID(name));
        public bool HasBuffer(int nameID) => _sheet.Has<ComputeBuffer>(nameID) || _sheet.Has<GraphicsBuffer>(nameID);

        public void SetFloat(string name, float value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _sheet.Set(nameID, value);
        public void SetInt(string name, int value) => _sheet.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => _sheet.Set(nameID, (float)value);
        public void SetInteger(string name, int value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => _sheet.Set(nameID, value);
        public void SetColor(string name, Color value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _sheet.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _sheet.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => _sheet.Set(nameID, value);
        public void SetTexture(string name, Texture value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _sheet.Set(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => _sheet.Set(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => _sheet.Set(nameID, value);
        public void SetFloatArray(string name, float[] values) => _sheet.Set(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int nameID, float[] values) => _sheet.Set(nameID, (float[])values.Clone());
        public void SetFloatArray(string name, List<float> values) => _sheet.Set(Shader.PropertyToID(name), PropertySheet.ArrayOf(values));
        public void SetFloatArray(int nameID, List<float> values) => _sheet.Set(nameID, PropertySheet.ArrayOf(values));
        public void SetVectorArray(string name, Vector4[] values) => _sheet.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => _sheet.Set(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, List<Vector4> values) => _sheet.Set(Shader.PropertyToID(name), PropertySheet.ArrayOf(values));
        public void SetVectorArray(int nameID, List<Vector4> values) => _sheet.Set(nameID, PropertySheet.ArrayOf(values));

        public float GetFloat(string name) => _sheet.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _sheet.GetFloat(nameID);
        public int GetInt(string name) => (int)_sheet.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)_sheet.GetFloat(nameID);
        public Color GetColor(string name) => _sheet.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _sheet.GetColor(nameID);
        public Vector4 GetVector(string name) => _sheet.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _sheet.GetVector(nameID);
        public Texture GetTexture(string name) => _sheet.Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _sheet.Get<Texture>(nameID);

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = ScaleOffset(nameID);
            _scaleOffsets[nameID] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = ScaleOffset(nameID);
            _scaleOffsets[nameID] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

        public Vector2 GetTextureScale(int nameID)
        {
            Vector4 st = ScaleOffset(nameID);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));

        public Vector2 GetTextureOffset(int nameID)
        {
            Vector4 st = ScaleOffset(nameID);
            return new Vector2(st.z, st.w);
        }

        private Vector4 ScaleOffset(int nameID)
        {
            return _scaleOffsets.TryGetValue(nameID, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword))
            {
                _keywords.Add(keyword);
            }
        }

        /// <summary>Would make the pass current for immediate drawing; there is no drawing, so it only says the pass exists.</summary>
        public bool SetPass(int pass)
        {
            return pass >= 0 && pass < Math.Max(1, passCount);
        }

        public void Lerp(Material start, Material end, float t)
        {
            foreach (KeyValuePair<int, object> pair in start._sheet.Values)
            {
                if (!end._sheet.Values.TryGetValue(pair.Key, out object other))
                {
                    continue;
                }
                if (pair.Value is float a && other is float b)
                {
                    _sheet.Set(pair.Key, a + (b - a) * t);
                }
                else if (pair.Value is Color ca && other is Color cb)
                {
                    _sheet.Set(pair.Key, Color.Lerp(ca, cb, t));
                }
                else if (pair.Value is Vector4 va && other is Vector4 vb)
                {
                    _sheet.Set(pair.Key, new Vector4(va.x + (vb.x - va.x) * t, va.y + (vb.y - va.y) * t, va.z + (vb.z - va.z) * t, va.w + (vb.w - va.w) * t));
                }
            }
        }
    }
}
