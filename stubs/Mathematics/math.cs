// Stand-in for Unity.Mathematics' math: the functions on floats, vectors, masks and quaternions that the game and the splines call.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = MathF.PI;

        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float4 sqrt(float4 x) => new float4(MathF.Sqrt(x.x), MathF.Sqrt(x.y), MathF.Sqrt(x.z), MathF.Sqrt(x.w));

        public static float abs(float x) => MathF.Abs(x);
        public static float3 abs(float3 x) => new float3(MathF.Abs(x.x), MathF.Abs(x.y), MathF.Abs(x.z));
        public static float4 abs(float4 x) => new float4(MathF.Abs(x.x), MathF.Abs(x.y), MathF.Abs(x.z), MathF.Abs(x.w));

        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
        public static float4 min(float4 a, float4 b) => new float4(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z), min(a.w, b.w));
        public static float4 max(float4 a, float4 b) => new float4(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z), max(a.w, b.w));

        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;

        public static float select(float a, float b, bool c) => c ? b : a;
        public static float3 select(float3 a, float3 b, bool c) => c ? b : a;
        public static float4 select(float4 a, float4 b, bool c) => c ? b : a;

        /// <summary>Lane by lane: b where c is true, otherwise a.</summary>
        public static float4 select(float4 a, float4 b, bool4 c)
        {
            return new float4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w);
        }

        public static bool any(bool4 x) => x.x || x.y || x.z || x.w;
        public static bool all(bool4 x) => x.x && x.y && x.z && x.w;

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float3 cross(float3 a, float3 b)
        {
            return new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float2 v) => MathF.Sqrt(dot(v, v));
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float distancesq(float3 a, float3 b) => lengthsq(b - a);

        public static float3 normalize(float3 v) => v * (1f / MathF.Sqrt(dot(v, v)));

        /// <summary>The unit vector along v, or <paramref name="fallback"/> where v is too short to have a direction.</summary>
        public static float3 normalizesafe(float3 v, float3 fallback = default)
        {
            float len = dot(v, v);
            return len > 1.175494e-38f ? v * (1f / MathF.Sqrt(len)) : fallback;
        }

        public static quaternion normalize(quaternion q)
        {
            float4 v = q.value;
            return new quaternion(v * (1f / MathF.Sqrt(dot(v, v))));
        }

        public static quaternion inverse(quaternion q)
        {
            float4 v = q.value;
            return new quaternion(new float4(-v.x, -v.y, -v.z, v.w) * (1f / dot(v, v)));
        }

        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        /// <summary>The vector turned by the rotation.</summary>
        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static float3 mul(quaternion q, float3 v) => rotate(q, v);
    }
}
