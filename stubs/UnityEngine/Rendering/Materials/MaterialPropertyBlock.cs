// Stand-in for Unity's MaterialPropertyBlock: per-renderer property values laid over a material's.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet _sheet = new PropertySheet();

        public bool isEmpty
        {
            get { return _sheet.IsEmpty; }
        }

        public void Clear()
        {
            _sheet.Clear();
        }

        public bool HasProperty(string name) => _sheet.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _sheet.Has(nameID);
        public bool HasFloat(string name) => _sheet.Has<float>(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => _sheet.Has<float>(nameID);
        public bool HasInt(string name) => HasFloat(name);
        public bool HasInt(int nameID) => HasFloat(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => _sheet.Has<Color>(nameID) || _sheet.Has<Vector4>(nameID);
        public bool HasVector(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => _sheet.Has<Vector4>(nameID) || _sheet.Has<Color>(nameID);
        public bool HasTexture(string name) => _sheet.Has<Texture>(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => _sheet.Has<Texture>(nameID);
        public bool HasMatrix(string name) => _sheet.Has<Matrix4x4>(Shader.PropertyToID(name));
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
        public void SetBuffer(string name, ComputeBuffer value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => _sheet.Set(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => _sheet.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => _sheet.Set(nameID, value);

        /// <summary>Sets a texture; a null one is not stored, as Unity refuses it.</summary>
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value)
        {
            if (value is null)
            {
                throw new System.ArgumentNullException(nameof(value));
            }
            _sheet.Set(nameID, value);
        }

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
    }
}
