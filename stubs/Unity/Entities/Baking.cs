// Stand-in for the Unity Entities package's baking: each authoring MonoBehaviour that has a
// Baker<T> is baked into a world, one entity per GameObject, as a subscene would be.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    internal interface IBakerRun
    {
        void Run(World world, Dictionary<GameObject, Entity> entities, Component authoring);
    }

    public abstract class Baker<TAuthoring> : IBakerRun where TAuthoring : Component
    {
        private World world;
        private Dictionary<GameObject, Entity> entities;
        private Component authoring;

        public abstract void Bake(TAuthoring authoring);

        /// <summary>The entity of the authoring's GameObject (no transform), created on first use.</summary>
        public Entity GetEntity(TransformUsageFlags flags)
        {
            if (!entities.TryGetValue(authoring.gameObject, out Entity entity))
            {
                entity = world.EntityManager.CreateEntity();
                entities.Add(authoring.gameObject, entity);
            }
            return entity;
        }

        public void AddComponent<T>(Entity entity, in T component) where T : unmanaged, IComponentData
        {
            world.EntityManager.AddValue(entity, component);
        }

        public void AddComponentObject<T>(Entity entity, T component) where T : class
        {
            world.EntityManager.AddValue(entity, component);
        }

        void IBakerRun.Run(World world, Dictionary<GameObject, Entity> entities, Component authoring)
        {
            this.world = world;
            this.entities = entities;
            this.authoring = authoring;
            Bake((TAuthoring)authoring);
        }
    }

    public static class BakingSystem
    {
        private static readonly ConcurrentDictionary<Type, Type> Bakers = new ConcurrentDictionary<Type, Type>();

        /// <summary>Bakes every authoring that has a Baker; the others are left out.</summary>
        public static void Bake(World world, IEnumerable<MonoBehaviour> authorings)
        {
            Dictionary<GameObject, Entity> entities = new Dictionary<GameObject, Entity>();
            foreach (MonoBehaviour authoring in authorings)
            {
                Type baker = Bakers.GetOrAdd(authoring.GetType(), FindBaker);
                if (baker != null)
                {
                    ((IBakerRun)Activator.CreateInstance(baker, true)).Run(world, entities, authoring);
                }
            }
        }

        private static Type FindBaker(Type authoring)
        {
            Type target = typeof(Baker<>).MakeGenericType(authoring);
            return Array.Find(authoring.Assembly.GetTypes(), type => !type.IsAbstract && target.IsAssignableFrom(type));
        }
    }
}
