// Stand-in for the engine's shader property storage: the values a material, a property block or the globals hold, by property id.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Values by shader property id, of whatever kind was set (float, int, Color, Vector4, Texture, Matrix4x4, arrays, buffers).</summary>
    internal sealed class PropertySheet
    {
        internal Dictionary<int, object> Values = new Dictionary<int, object>();

        internal bool IsEmpty
        {
            get { return Values.Count == 0; }
        }

        internal void Set(int id, object value)
        {
            Values[id] = value;
        }

        internal bool Has(int id)
        {
            return Values.ContainsKey(id);
        }

        internal bool Has<T>(int id)
        {
            return Values.TryGetValue(id, out object value) && value is T;
        }

        internal void Clear()
        {
            Values.Clear();
        }

        internal void CopyFrom(PropertySheet other)
        {
            Values = other == null ? new Dictionary<int, object>() : new Dictionary<int, object>(other.Values);
        }

        internal float GetFloat(int id)
        {
            if (!Values.TryGetValue(id, out object value))
            {
                return 0f;
            }
            switch (value)
            {
                case float f:
                    return f;
                case int i:
                    return i;
                case Vector4 v:
                    return v.x;
                case Color c:
                    return c.r;
                default:
                    return 0f;
            }
        }

        internal int GetInt(int id)
        {
            if (Values.TryGetValue(id, out object value) && value is int i)
            {
                return i;
            }
            return (int)GetFloat(id);
        }

        internal Vector4 GetVector(int id)
        {
            if (!Values.TryGetValue(id, out object value))
            {
                return Vector4.zero;
            }
            switch (value)
            {
                case Vector4 v:
                    return v;
                case Color c:
                    return new Vector4(c.r, c.g, c.b, c.a);
                case float f:
                    return new Vector4(f, f, f, f);
                case int i:
                    return new Vector4(i, i, i, i);
                default:
                    return Vector4.zero;
            }
        }

        internal Color GetColor(int id)
        {
            Vector4 v = GetVector(id);
            return new Color(v.x, v.y, v.z, v.w);
        }

        internal T Get<T>(int id) where T : class
        {
            return Values.TryGetValue(id, out object value) ? value as T : null;
        }

        internal T GetValue<T>(int id) where T : struct
        {
            return Values.TryGetValue(id, out object value) && value is T t ? t : default;
        }

        internal static T[] ArrayOf<T>(List<T> values)
        {
            return values == null ? Array.Empty<T>() : values.ToArray();
        }
    }
}
