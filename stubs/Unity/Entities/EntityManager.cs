// Stand-in for the Unity Entities package's EntityManager and EntityQuery: components are kept
// in one array per component type, indexed by entity index, with a has bit and an enabled bit.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    internal abstract class ComponentStore
    {
        internal bool[] Has = Array.Empty<bool>();
        internal bool[] Enabled = Array.Empty<bool>();
        internal int Count;
        internal bool Enableable;

        internal virtual void Resize(int capacity)
        {
            Array.Resize(ref Has, capacity);
            Array.Resize(ref Enabled, capacity);
        }

        internal void Add(int index)
        {
            if (!Has[index])
            {
                Has[index] = true;
                Enabled[index] = true;
                Count++;
            }
        }

        internal virtual void Remove(int index)
        {
            if (Has[index])
            {
                Has[index] = false;
                Count--;
            }
        }

        internal abstract void Copy(int source, int destination);
    }

    internal sealed class ComponentStore<T> : ComponentStore
    {
        internal T[] Values = Array.Empty<T>();

        internal override void Resize(int capacity)
        {
            base.Resize(capacity);
            Array.Resize(ref Values, capacity);
        }

        internal override void Remove(int index)
        {
            base.Remove(index);
            Values[index] = default;
        }

        internal override void Copy(int source, int destination)
        {
            Add(destination);
            Values[destination] = Values[source];
            Enabled[destination] = Enabled[source];
        }
    }

    public sealed class EntityManager
    {
        private readonly Dictionary<Type, ComponentStore> stores = new Dictionary<Type, ComponentStore>();
        private bool[] alive = new bool[16];
        // Index 0 stays unused, so the default Entity never exists.
        private int used = 1;

        internal int Used => used;

        internal ComponentStore<T> Store<T>() => (ComponentStore<T>)Store(typeof(T));

        internal ComponentStore Store(Type type)
        {
            if (!stores.TryGetValue(type, out ComponentStore store))
            {
                store = (ComponentStore)Activator.CreateInstance(typeof(ComponentStore<>).MakeGenericType(type));
                store.Enableable = typeof(IEnableableComponent).IsAssignableFrom(type);
                store.Resize(alive.Length);
                stores.Add(type, store);
            }
            return store;
        }

        internal ComponentStore Find(Type type) => stores.TryGetValue(type, out ComponentStore store) ? store : null;

        internal bool IsAlive(int index) => alive[index];

        /// <summary>Stores for the types, or null when one of them has never been added.</summary>
        internal ComponentStore[] Resolve(Type[] types)
        {
            ComponentStore[] result = new ComponentStore[types.Length];
            for (int index = 0; index < types.Length; index++)
            {
                if ((result[index] = Find(types[index])) == null)
                {
                    return null;
                }
            }
            return result;
        }

        /// <summary>The has bits of the rarest store: a cheap first filter for a scan.</summary>
        internal static bool[] Rarest(ComponentStore[] stores)
        {
            ComponentStore rarest = stores[0];
            foreach (ComponentStore store in stores)
            {
                rarest = store.Count < rarest.Count ? store : rarest;
            }
            return rarest.Has;
        }

        internal bool Matches(int index, ComponentStore[] all, ComponentStore[] none, bool ignoreEnabled)
        {
            if (!alive[index])
            {
                return false;
            }
            foreach (ComponentStore store in all)
            {
                if (!store.Has[index] || (!ignoreEnabled && store.Enableable && !store.Enabled[index]))
                {
                    return false;
                }
            }
            foreach (ComponentStore store in none)
            {
                if (store != null && store.Has[index])
                {
                    return false;
                }
            }
            return true;
        }

        internal List<int> Match(Type[] all)
        {
            List<int> result = new List<int>();
            ComponentStore[] stores = Resolve(all);
            if (stores == null)
            {
                return result;
            }
            bool[] rarest = Rarest(stores);
            // Matches come out in ascending entity index order, while in Unity the order follows
            // the chunk layout.
            for (int index = 1; index < used; index++)
            {
                if (rarest[index] && Matches(index, stores, Array.Empty<ComponentStore>(), false))
                {
                    result.Add(index);
                }
            }
            return result;
        }

        internal bool Any(Type type)
        {
            ComponentStore store = Find(type);
            if (store == null || store.Count == 0)
            {
                return false;
            }
            return !store.Enableable || Match(new[] { type }).Count > 0;
        }

        internal int Singleton(Type type)
        {
            List<int> matches = Match(new[] { type });
            if (matches.Count != 1)
            {
                throw new InvalidOperationException($"{matches.Count} entities have {type.Name}; a singleton needs exactly one.");
            }
            return matches[0];
        }

        internal static Entity ToEntity(int index) => new Entity { Index = index, Version = 1 };

        private int Slot(Entity entity)
        {
            if (!Exists(entity))
            {
                throw new ArgumentException($"Entity {entity.Index}:{entity.Version} does not exist.");
            }
            return entity.Index;
        }

        private int Slot<T>(Entity entity, out ComponentStore<T> store)
        {
            int index = Slot(entity);
            store = Store<T>();
            if (!store.Has[index])
            {
                throw new ArgumentException($"Entity {index} has no {typeof(T).Name}.");
            }
            return index;
        }

        private int NewEntity()
        {
            if (used == alive.Length)
            {
                int capacity = alive.Length * 2;
                Array.Resize(ref alive, capacity);
                foreach (ComponentStore store in stores.Values)
                {
                    store.Resize(capacity);
                }
            }
            alive[used] = true;
            return used++;
        }

        /// <summary>
        /// Every entity here has Version 1, and DestroyEntity leaves its index dead for good. Unity
        /// instead reuses destroyed indices and raises the version, so an Entity value with any
        /// other version never exists in this stub.
        /// </summary>
        public bool Exists(Entity entity) => entity.Version == 1 && entity.Index > 0 && entity.Index < used && alive[entity.Index];

        public EntityArchetype CreateArchetype(params ComponentType[] types) => new EntityArchetype { Types = types };

        public Entity CreateEntity(params ComponentType[] types)
        {
            int index = NewEntity();
            foreach (ComponentType type in types)
            {
                Store(type.Type).Add(index);
            }
            return ToEntity(index);
        }

        public void CreateEntity(EntityArchetype archetype, NativeArray<Entity> entities)
        {
            for (int index = 0; index < entities.Length; index++)
            {
                entities[index] = CreateEntity(archetype.Types);
            }
        }

        /// <summary>Fills every slot with a new entity holding copies of the prefab's components.</summary>
        public void Instantiate(Entity prefab, NativeArray<Entity> outputs)
        {
            int source = Slot(prefab);
            List<ComponentStore> held = new List<ComponentStore>();
            foreach (ComponentStore store in stores.Values)
            {
                if (store.Has[source])
                {
                    held.Add(store);
                }
            }
            for (int slot = 0; slot < outputs.Length; slot++)
            {
                int index = NewEntity();
                foreach (ComponentStore store in held)
                {
                    store.Copy(source, index);
                }
                outputs[slot] = ToEntity(index);
            }
        }

        public void DestroyEntity(Entity entity)
        {
            int index = Slot(entity);
            foreach (ComponentStore store in stores.Values)
            {
                store.Remove(index);
            }
            alive[index] = false;
        }

        public bool HasComponent<T>(Entity entity) => Exists(entity) && (Find(typeof(T))?.Has[entity.Index] ?? false);

        public T GetComponentData<T>(Entity entity) where T : unmanaged, IComponentData
        {
            int index = Slot(entity, out ComponentStore<T> store);
            return store.Values[index];
        }

        public void SetComponentData<T>(Entity entity, T value) where T : unmanaged, IComponentData
        {
            int index = Slot(entity, out ComponentStore<T> store);
            store.Values[index] = value;
        }

        internal RefRW<T> GetComponentRW<T>(Entity entity) where T : unmanaged, IComponentData
        {
            int index = Slot(entity, out ComponentStore<T> store);
            return new RefRW<T>(store.Values, index);
        }

        public bool AddComponentData<T>(Entity entity, T value) where T : unmanaged, IComponentData
        {
            return AddValue(entity, value);
        }

        internal bool AddValue<T>(Entity entity, T value)
        {
            int index = Slot(entity);
            ComponentStore<T> store = Store<T>();
            bool added = !store.Has[index];
            store.Add(index);
            store.Values[index] = value;
            return added;
        }

        public T GetComponentObject<T>(Entity entity) where T : class
        {
            int index = Slot(entity, out ComponentStore<T> store);
            return store.Values[index];
        }

        public bool RemoveComponent<T>(Entity entity)
        {
            int index = Slot(entity);
            ComponentStore store = Store(typeof(T));
            bool removed = store.Has[index];
            store.Remove(index);
            return removed;
        }

        public bool IsComponentEnabled<T>(Entity entity) where T : unmanaged, IEnableableComponent
        {
            int index = Slot(entity, out ComponentStore<T> store);
            return store.Enabled[index];
        }

        public void SetComponentEnabled<T>(Entity entity, bool value) where T : unmanaged, IEnableableComponent
        {
            int index = Slot(entity, out ComponentStore<T> store);
            store.Enabled[index] = value;
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new EntityQuery(this, Array.ConvertAll(types, type => type.Type));

        /// <summary>Jobs run at once when scheduled, so none is ever pending here.</summary>
        public void CompleteAllTrackedJobs()
        {
        }
    }

    /// <summary>The live entities that hold every one of the query's (enabled) components.</summary>
    public sealed class EntityQuery : IDisposable
    {
        private readonly EntityManager manager;
        private readonly Type[] all;

        internal EntityQuery(EntityManager manager, Type[] all)
        {
            this.manager = manager;
            this.all = all;
        }

        public int CalculateEntityCount() => manager.Match(all).Count;

        public Entity GetSingletonEntity() => EntityManager.ToEntity(SingleIndex());

        public T GetSingleton<T>() where T : unmanaged, IComponentData => manager.GetComponentData<T>(GetSingletonEntity());

        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            List<int> matches = manager.Match(all);
            NativeArray<Entity> result = new NativeArray<Entity>(matches.Count, allocator);
            for (int index = 0; index < matches.Count; index++)
            {
                result[index] = EntityManager.ToEntity(matches[index]);
            }
            return result;
        }

        private int SingleIndex()
        {
            List<int> matches = manager.Match(all);
            if (matches.Count != 1)
            {
                throw new InvalidOperationException($"The query matches {matches.Count} entities; a singleton needs exactly one.");
            }
            return matches[0];
        }

        /// <summary>A query holds no memory of its own: nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
