// Stand-in for UnityEngine.Quaternion: rotations in degrees in Unity's left-handed frame (x right,
// y up, z forward). Euler(x, y, z) turns about z, then x, then y.
using System;
using Unity.Mathematics;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z)
        {
            const float radians = MathF.PI / 180f;
            return math.mul(quaternion.RotateY(y * radians),
                math.mul(quaternion.RotateX(x * radians), quaternion.RotateZ(z * radians)));
        }

        /// <summary>The angles, in degrees within [0, 360), that Euler turns back into this rotation.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Row 1 and column 2 of the rotation matrix Ry * Rx * Rz.
                float m12 = 2f * (y * z - w * x);
                float m10 = 2f * (x * y + w * z);
                float m11 = 1f - 2f * (x * x + z * z);
                float m02 = 2f * (x * z + w * y);
                float m22 = 1f - 2f * (x * x + y * y);
                // cos(pitch) is the length of (m02, m22), which keeps the pitch exact near +-90.
                float pitchCosine = MathF.Sqrt(m02 * m02 + m22 * m22);
                float pitch = MathF.Atan2(-m12, pitchCosine);
                float yaw;
                float roll;
                if (pitchCosine > 1e-4f)
                {
                    yaw = MathF.Atan2(m02, m22);
                    roll = MathF.Atan2(m10, m11);
                }
                else
                {
                    // Looking straight up or down: yaw and roll share one axis, so roll is zero.
                    float m00 = 1f - 2f * (y * y + z * z);
                    float m20 = 2f * (x * z - w * y);
                    yaw = MathF.Atan2(-m20, m00);
                    roll = 0f;
                }
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        private static float Degrees(float radians)
        {
            float degrees = radians * (180f / MathF.PI);
            degrees %= 360f;
            degrees = degrees < 0f ? degrees + 360f : degrees;
            // A tiny negative angle rounds up to 360, which is 0.
            return degrees >= 360f ? 0f : degrees;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>The rotation whose forward is forward and whose up lies toward upwards; identity for a zero forward.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            return quaternion.LookRotationSafe(forward, upwards);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>Spherical interpolation along the shorter arc, t clamped to [0, 1].</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float cosine = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (cosine < 0f)
            {
                cosine = -cosine;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            float weightA = 1f - t;
            float weightB = t;
            if (cosine < 0.9995f)
            {
                float angle = MathF.Acos(cosine);
                float sine = MathF.Sin(angle);
                weightA = MathF.Sin((1f - t) * angle) / sine;
                weightB = MathF.Sin(t * angle) / sine;
            }
            Quaternion result = new Quaternion(
                a.x * weightA + b.x * weightB,
                a.y * weightA + b.y * weightB,
                a.z * weightA + b.z * weightB,
                a.w * weightA + b.w * weightB);
            float length = MathF.Sqrt(result.x * result.x + result.y * result.y + result.z * result.z + result.w * result.w);
            return new Quaternion(result.x / length, result.y / length, result.z / length, result.w / length);
        }

        /// <summary>The rotation b followed by a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => math.mul(a, b);

        public static Vector3 operator *(Quaternion q, Vector3 v) => math.rotate(q, v);
    }
}
