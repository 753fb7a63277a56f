// Stand-in for the Unity Collections, Burst and their sub-namespaces that the realm's code
// imports: NativeArray over a managed array, and the Burst attribute (code runs as plain .NET).
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Dispose()
        {
            items = null;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    // Holds the namespace that the realm's files import; none of its members is called.
    internal static class UnsafeNamespace
    {
    }
}

namespace Unity.Burst
{
    /// <summary>Marks code for the Burst compiler; here it runs as ordinary .NET code.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}

namespace Unity.Burst.Intrinsics
{
    // Holds the namespace that the realm's files import; none of its members is called.
    internal static class IntrinsicsNamespace
    {
    }
}
