// Stand-in for the Unity Entities package's core types: entities, component kinds, system
// state, attributes and references that the realm's ECS code uses.
using System;

namespace Unity.Entities
{
    public interface IComponentData
    {
    }

    /// <summary>A component with an enabled bit; a disabled one hides its entity from queries.</summary>
    public interface IEnableableComponent
    {
    }

    public interface IBufferElementData
    {
    }

    public interface ISystem
    {
        void OnCreate(ref SystemState state);

        void OnUpdate(ref SystemState state);
    }

    public interface IJobEntity
    {
    }

    /// <summary>Index 0 is never used by a live entity, so a default Entity never exists.</summary>
    public struct Entity
    {
        public int Index;
        public int Version;
    }

    public struct ComponentType
    {
        public Type Type;

        /// <summary>
        /// ReadOnly and ReadWrite build the same value here, holding only the type, while Unity's
        /// ComponentType also records the access mode that each one asks for.
        /// </summary>
        public static ComponentType ReadOnly<T>() => new ComponentType { Type = typeof(T) };

        public static ComponentType ReadWrite<T>() => new ComponentType { Type = typeof(T) };

        public static implicit operator ComponentType(Type type) => new ComponentType { Type = type };
    }

    public struct EntityArchetype
    {
        internal ComponentType[] Types;
    }

    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IgnoreComponentEnabledState = 1
    }

    [Flags]
    public enum TransformUsageFlags
    {
        None = 0
    }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType)
        {
            GroupType = groupType;
        }

        public Type GroupType { get; }
    }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType)
        {
            SystemType = systemType;
        }

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class WithNoneAttribute : Attribute
    {
        public WithNoneAttribute(params Type[] types)
        {
            Types = types;
        }

        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class WithOptionsAttribute : Attribute
    {
        public WithOptionsAttribute(EntityQueryOptions options)
        {
            Options = options;
        }

        public EntityQueryOptions Options { get; }
    }

    /// <summary>A read-write reference to one entity's component in its store.</summary>
    public readonly struct RefRW<T> where T : unmanaged, IComponentData
    {
        private readonly T[] values;
        private readonly int index;

        internal RefRW(T[] values, int index)
        {
            this.values = values;
            this.index = index;
        }

        public ref readonly T ValueRO => ref values[index];

        public ref T ValueRW => ref values[index];
    }

    /// <summary>A reference to one entity's enabled bit of T.</summary>
    public readonly struct EnabledRefRW<T> where T : unmanaged, IEnableableComponent
    {
        private readonly bool[] enabled;
        private readonly int index;

        internal EnabledRefRW(bool[] enabled, int index)
        {
            this.enabled = enabled;
            this.index = index;
        }

        public bool ValueRW
        {
            get => enabled[index];
            set => enabled[index] = value;
        }
    }

    public readonly struct TimeData
    {
        public readonly double ElapsedTime;
        public readonly float DeltaTime;

        internal TimeData(double elapsedTime, float deltaTime)
        {
            ElapsedTime = elapsedTime;
            DeltaTime = deltaTime;
        }
    }

    public readonly struct WorldUnmanaged
    {
        private readonly World world;

        internal WorldUnmanaged(World world)
        {
            this.world = world;
        }

        public TimeData Time => world.Time;
    }

    /// <summary>One system's state: its world, its update requirements and its Enabled flag.</summary>
    public struct SystemState
    {
        internal World World;
        internal Type[] Required;

        public bool Enabled { get; set; }

        public Unity.Jobs.JobHandle Dependency { get; set; }

        public EntityManager EntityManager => World.EntityManager;

        public WorldUnmanaged WorldUnmanaged => new WorldUnmanaged(World);

        public void RequireForUpdate<T>()
        {
            Array.Resize(ref Required, Required.Length + 1);
            Required[^1] = typeof(T);
        }
    }
}
