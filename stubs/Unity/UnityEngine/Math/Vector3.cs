// Stand-in for UnityEngine.Vector3: the members the game's code calls. Unity's frame: left-handed,
// x right, y up, z forward.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A 3D vector whose normalized, Lerp, Slerp and MoveTowards build on magnitude and Dot.
    /// Normalizing a vector of length 1e-5 or less yields zero, and Lerp and Slerp clamp t to [0,
    /// 1]. Slerp falls back to Lerp when either input is nearly zero, and for opposite directions
    /// picks a turning axis from right or up. MoveTowards returns target once the remaining
    /// distance fits within maxDistanceDelta.
    /// </summary>
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>Linear interpolation with t clamped to [0, 1].</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        /// <summary>
        /// Turns a toward b through the angle between them while the length goes linearly from a's
        /// to b's; t is clamped to [0, 1].
        /// </summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float lengthA = a.magnitude;
            float lengthB = b.magnitude;
            if (lengthA < 1e-6f || lengthB < 1e-6f)
            {
                return Lerp(a, b, t);
            }
            Vector3 directionA = a / lengthA;
            Vector3 directionB = b / lengthB;
            float angle = MathF.Acos(Mathf.Clamp(Dot(directionA, directionB), -1f, 1f));
            float length = lengthA + (lengthB - lengthA) * t;
            if (angle < 1e-5f)
            {
                return directionA * length;
            }
            // The plane of the turn; opposite directions turn about any axis perpendicular to a.
            Vector3 axis = Cross(directionA, directionB);
            if (axis.sqrMagnitude < 1e-12f)
            {
                axis = Cross(directionA, MathF.Abs(directionA.x) < 0.9f ? right : up);
            }
            Vector3 perpendicular = Cross(axis.normalized, directionA);
            float turned = angle * t;
            return (directionA * MathF.Cos(turned) + perpendicular * MathF.Sin(turned)) * length;
        }

        /// <summary>current moved toward target by at most maxDistanceDelta, never past it.</summary>
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 delta = target - current;
            float distance = delta.magnitude;
            if (distance <= maxDistanceDelta || distance == 0f)
            {
                return target;
            }
            return current + delta * (maxDistanceDelta / distance);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.x * s, a.y * s, a.z * s);
        public static Vector3 operator *(float s, Vector3 a) => new Vector3(a.x * s, a.y * s, a.z * s);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.x / s, a.y / s, a.z / s);
    }
}
