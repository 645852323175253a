// Stand-in for Unity.Mathematics' quaternion: a rotation held as a float4, convertible to and from UnityEngine.Quaternion.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        /// <summary>The rotation that turns +Z to <paramref name="forward"/> with +Y as near <paramref name="up"/> as it can; both need not be unit.</summary>
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float3 f = math.normalizesafe(forward, new float3(0f, 0f, 1f));
            float3 r = math.normalizesafe(math.cross(up, f));
            if (math.lengthsq(r) < 1e-12f)
            {
                // The up is along the forward: any side will do.
                r = math.normalizesafe(math.cross(math.abs(f.y) < 0.99f ? new float3(0f, 1f, 0f) : new float3(1f, 0f, 0f), f));
            }
            float3 u = math.cross(f, r);
            return FromAxes(r, u, f);
        }

        /// <summary>The rotation whose matrix has the columns right, up and forward (an orthonormal basis).</summary>
        internal static quaternion FromAxes(float3 r, float3 u, float3 f)
        {
            float trace = r.x + u.y + f.z;
            float x, y, z, w;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                w = 0.25f * s;
                x = (u.z - f.y) / s;
                y = (f.x - r.z) / s;
                z = (r.y - u.x) / s;
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                w = (u.z - f.y) / s;
                x = 0.25f * s;
                y = (u.x + r.y) / s;
                z = (f.x + r.z) / s;
            }
            else if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                w = (f.x - r.z) / s;
                x = (u.x + r.y) / s;
                y = 0.25f * s;
                z = (f.y + u.z) / s;
            }
            else
            {
                float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
                w = (r.y - u.x) / s;
                x = (f.x + r.z) / s;
                y = (f.y + u.z) / s;
                z = 0.25f * s;
            }
            return math.normalize(new quaternion(x, y, z, w));
        }

        public bool Equals(quaternion other) => value.Equals(other.value);

        public override bool Equals(object obj) => obj is quaternion other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }
}
