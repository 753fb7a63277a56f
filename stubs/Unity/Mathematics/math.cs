// Stand-in for Unity.Mathematics.math: the functions and constants the game's code calls.
#pragma warning disable CS8981 // lower-case type names, as the package names them
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// This stub has only these overloads, while the package's math also has versions of min, max,
    /// clamp, abs, lerp and the rest for its other vector types.
    /// </summary>
    public static class math
    {
        public const float PI = 3.14159265358979323846f;

        public static int min(int a, int b) => a < b ? a : b;
        public static float min(float a, float b) => MathF.Min(a, b);
        public static int max(int a, int b) => a > b ? a : b;
        public static uint max(uint a, uint b) => a > b ? a : b;
        public static float max(float a, float b) => MathF.Max(a, b);
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float abs(float x) => MathF.Abs(x);
        public static float sign(float x) => (x > 0f ? 1f : 0f) - (x < 0f ? 1f : 0f);
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);

        public static float3 up() => new float3(0f, 1f, 0f);

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float2 v) => MathF.Sqrt(dot(v, v));
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));

        public static float3 cross(float3 a, float3 b)
        {
            return new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>v scaled to length 1, or defaultValue when v is too short to normalize.</summary>
        public static float2 normalizesafe(float2 v, float2 defaultValue)
        {
            float lengthSquared = lengthsq(v);
            return lengthSquared > float.Epsilon ? v * (1f / MathF.Sqrt(lengthSquared)) : defaultValue;
        }

        public static float3 normalizesafe(float3 v, float3 defaultValue)
        {
            float lengthSquared = lengthsq(v);
            return lengthSquared > float.Epsilon ? v * (1f / MathF.Sqrt(lengthSquared)) : defaultValue;
        }

        /// <summary>The rotation b followed by a.</summary>
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value;
            float4 q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        /// <summary>v rotated by q.</summary>
        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = new float3(q.value.x, q.value.y, q.value.z);
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }
    }
}
