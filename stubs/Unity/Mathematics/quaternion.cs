// Stand-in for Unity.Mathematics.quaternion: rotations in radians, Unity's left-handed frame
// (y up, z forward), and the implicit conversions to and from UnityEngine.Quaternion.
#pragma warning disable CS8981 // lower-case type names, as the package names them
using System;

namespace Unity.Mathematics
{
    public struct quaternion
    {
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public static quaternion RotateX(float angle)
        {
            return new quaternion(MathF.Sin(angle * 0.5f), 0f, 0f, MathF.Cos(angle * 0.5f));
        }

        public static quaternion RotateY(float angle)
        {
            return new quaternion(0f, MathF.Sin(angle * 0.5f), 0f, MathF.Cos(angle * 0.5f));
        }

        public static quaternion RotateZ(float angle)
        {
            return new quaternion(0f, 0f, MathF.Sin(angle * 0.5f), MathF.Cos(angle * 0.5f));
        }

        /// <summary>Rotates about x, then y, then z (radians).</summary>
        public static quaternion EulerXYZ(float3 xyz)
        {
            return math.mul(RotateZ(xyz.z), math.mul(RotateY(xyz.y), RotateX(xyz.x)));
        }

        /// <summary>
        /// The rotation whose z axis points along forward and whose y axis lies toward up; identity
        /// when forward is zero, and a rotation about forward's own plane when up is parallel to it.
        /// </summary>
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float forwardLength = math.length(forward);
            if (forwardLength < 1e-6f)
            {
                return identity;
            }
            float3 z = forward / forwardLength;
            float3 x = math.cross(up, z);
            if (math.lengthsq(x) < 1e-12f)
            {
                x = math.cross(MathF.Abs(z.y) < 0.9f ? math.up() : new float3(0f, 0f, 1f), z);
            }
            x = math.normalizesafe(x, new float3(1f, 0f, 0f));
            float3 y = math.cross(z, x);
            return FromAxes(x, y, z);
        }

        private static quaternion FromAxes(float3 x, float3 y, float3 z)
        {
            // Columns x, y, z form the rotation matrix m[row, column].
            float m00 = x.x, m01 = y.x, m02 = z.x;
            float m10 = x.y, m11 = y.y, m12 = z.y;
            float m20 = x.z, m21 = y.z, m22 = z.z;
            float trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            float t = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new quaternion((m02 + m20) / t, (m12 + m21) / t, 0.25f * t, (m10 - m01) / t);
        }

        public static implicit operator UnityEngine.Quaternion(quaternion q)
        {
            return new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        }

        public static implicit operator quaternion(UnityEngine.Quaternion q)
        {
            return new quaternion(q.x, q.y, q.z, q.w);
        }
    }
}
