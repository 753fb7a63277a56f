// Stand-in for the Unity Entities package's World and its system groups: every ISystem struct
// of the loaded assemblies is created in its group, ordered, and updated once per world frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Entities
{
    internal sealed class SystemEntry
    {
        internal ISystem System;
        internal SystemState State;
    }

    public abstract class ComponentSystemGroup
    {
        internal readonly List<SystemEntry> Systems = new List<SystemEntry>();

        internal virtual void Update(World world)
        {
            foreach (SystemEntry entry in Systems)
            {
                world.UpdateSystem(entry);
            }
        }
    }

    public sealed class InitializationSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>Runs its fixed-step group first, then its own systems.</summary>
    public sealed class SimulationSystemGroup : ComponentSystemGroup
    {
        internal readonly FixedStepSimulationSystemGroup FixedStep = new FixedStepSimulationSystemGroup();

        internal override void Update(World world)
        {
            FixedStep.Update(world);
            base.Update(world);
        }
    }

    /// <summary>Catches up with the frame time in steps of 0.02 s; each step's DeltaTime is the step.</summary>
    public sealed class FixedStepSimulationSystemGroup : ComponentSystemGroup
    {
        /// <summary>
        /// Unity's FixedStepSimulationSystemGroup defaults to a 1/60 s timestep rather than this
        /// fixed 0.02 s.
        /// </summary>
        internal const float Timestep = 0.02f;
        private double pending;
        private double elapsed;

        internal override void Update(World world)
        {
            TimeData frame = world.Time;
            pending += frame.DeltaTime;
            while (pending >= Timestep)
            {
                pending -= Timestep;
                elapsed += Timestep;
                world.Time = new TimeData(elapsed, Timestep);
                base.Update(world);
            }
            world.Time = frame;
        }
    }

    public sealed class World : IDisposable
    {
        [ThreadStatic] private static World updating;
        private InitializationSystemGroup initialization;
        private SimulationSystemGroup simulation;

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager();
        }

        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }

        public bool IsCreated { get; private set; } = true;

        public EntityManager EntityManager { get; }

        public TimeData Time { get; internal set; }

        /// <summary>The world whose system is updating on this thread, for SystemAPI and jobs.</summary>
        internal static World Updating => updating ?? throw new InvalidOperationException("No system is updating.");

        /// <summary>
        /// Runs one frame: advances the time by deltaTime, then updates Initialization and
        /// Simulation (with FixedStepSimulation inside it). Systems are created on the first call.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (initialization == null)
            {
                CreateSystems();
            }
            Time = new TimeData(Time.ElapsedTime + deltaTime, deltaTime);
            initialization.Update(this);
            simulation.Update(this);
        }

        public void Dispose()
        {
            // Only IsCreated and the default-world slot change here. Systems and entities are left
            // as they are, whereas Unity's World.Dispose destroys its systems and frees its entity
            // data.
            IsCreated = false;
            if (DefaultGameObjectInjectionWorld == this)
            {
                DefaultGameObjectInjectionWorld = null;
            }
        }

        internal void UpdateSystem(SystemEntry entry)
        {
            if (!entry.State.Enabled)
            {
                return;
            }
            foreach (Type type in entry.State.Required)
            {
                if (!EntityManager.Any(type))
                {
                    return;
                }
            }
            World previous = updating;
            updating = this;
            try
            {
                entry.System.OnUpdate(ref entry.State);
            }
            finally
            {
                updating = previous;
            }
        }

        private void CreateSystems()
        {
            initialization = new InitializationSystemGroup();
            simulation = new SimulationSystemGroup();
            List<Type> types = new List<Type>();
            Assembly own = typeof(World).Assembly;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic ||
                    !Array.Exists(assembly.GetReferencedAssemblies(), name => name.Name == own.GetName().Name))
                {
                    continue;
                }
                types.AddRange(Array.FindAll(assembly.GetTypes(), type => type.IsValueType && typeof(ISystem).IsAssignableFrom(type)));
            }
            types.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            AddOrdered(initialization, typeof(InitializationSystemGroup), types);
            AddOrdered(simulation, typeof(SimulationSystemGroup), types);
            AddOrdered(simulation.FixedStep, typeof(FixedStepSimulationSystemGroup), types);
        }

        /// <summary>Adds the group's systems in name order, each after those marked UpdateBefore it.</summary>
        private void AddOrdered(ComponentSystemGroup group, Type groupType, List<Type> types)
        {
            List<Type> members = types.FindAll(type => (type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(SimulationSystemGroup)) == groupType);
            HashSet<Type> seen = new HashSet<Type>();
            void Visit(Type type)
            {
                if (!seen.Add(type))
                {
                    return;
                }
                foreach (Type other in members)
                {
                    foreach (UpdateBeforeAttribute before in other.GetCustomAttributes<UpdateBeforeAttribute>())
                    {
                        if (before.SystemType == type)
                        {
                            Visit(other);
                        }
                    }
                }
                SystemEntry entry = new SystemEntry
                {
                    System = (ISystem)Activator.CreateInstance(type),
                    State = new SystemState { World = this, Required = Type.EmptyTypes, Enabled = true }
                };
                entry.System.OnCreate(ref entry.State);
                group.Systems.Add(entry);
            }
            members.ForEach(Visit);
        }
    }
}
