// Stand-in for Unity.Mathematics.Random: a xorshift32 generator whose state is never zero.
using System;

namespace Unity.Mathematics
{
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            if (seed == 0)
            {
                throw new ArgumentException("The seed must be non-zero.", nameof(seed));
            }
            state = seed;
        }

        /// <summary>A generator seeded from a hash of index, so neighbouring indices give unrelated streams.</summary>
        public static Random CreateFromIndex(uint index)
        {
            uint hash = index + 0x9E3779B9u;
            hash ^= hash >> 16;
            hash *= 0x7FEB352Du;
            hash ^= hash >> 15;
            hash *= 0x846CA68Bu;
            hash ^= hash >> 16;
            return new Random(hash == 0 ? 0x6D2B79F5u : hash);
        }

        public uint NextUInt()
        {
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            return x;
        }

        /// <summary>Uniform in [0, 1).</summary>
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

        /// <summary>Uniform in [min, max).</summary>
        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

        /// <summary>Uniform in [min, max).</summary>
        public int NextInt(int min, int max) => min + (int)(((ulong)NextUInt() * (ulong)(uint)(max - min)) >> 32);
    }
}
