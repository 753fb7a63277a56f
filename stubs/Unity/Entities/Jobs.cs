// Stand-in for the Unity Entities package's SystemAPI and IJobEntity scheduling (with Unity.Jobs'
// JobHandle): a scheduled job runs at once, on the world of the system being updated, calling
// the job's Execute on every matching entity through a delegate compiled once per job type.
using System;
using System.Linq.Expressions;
using System.Reflection;
using Unity.Entities;

namespace Unity.Jobs
{
    /// <summary>Jobs run when scheduled, so a handle never has work left to wait for.</summary>
    public struct JobHandle
    {
    }
}

namespace Unity.Entities
{
    using Unity.Jobs;

    public static class SystemAPI
    {
        public static T GetSingleton<T>() where T : unmanaged, IComponentData
        {
            return GetComponent<T>(GetSingletonEntity<T>());
        }

        public static Entity GetSingletonEntity<T>()
        {
            return EntityManager.ToEntity(World.Updating.EntityManager.Singleton(typeof(T)));
        }

        public static T GetComponent<T>(Entity entity) where T : unmanaged, IComponentData
        {
            return World.Updating.EntityManager.GetComponentData<T>(entity);
        }

        public static RefRW<T> GetComponentRW<T>(Entity entity) where T : unmanaged, IComponentData
        {
            return World.Updating.EntityManager.GetComponentRW<T>(entity);
        }

        public static void SetComponent<T>(Entity entity, T value) where T : unmanaged, IComponentData
        {
            World.Updating.EntityManager.SetComponentData(entity, value);
        }
    }

    public static class JobEntityExtensions
    {
        public static JobHandle ScheduleParallel<T>(this T job) where T : struct, IJobEntity
        {
            JobRunner<T>.Run(ref job, World.Updating.EntityManager);
            return default;
        }

        /// <summary>
        /// The dependency is ignored because the job has already run by the time it returns. In
        /// Unity, the scheduled job waits for this handle, and the returned handle tracks the job's
        /// completion.
        /// </summary>
        public static JobHandle ScheduleParallel<T>(this T job, JobHandle dependency) where T : struct, IJobEntity
        {
            JobRunner<T>.Run(ref job, World.Updating.EntityManager);
            return default;
        }
    }

    /// <summary>
    /// Reads the job's Execute parameters once: each `ref`/`in` T and each EnabledRefRW&lt;T&gt;
    /// requires T; WithNone types exclude; WithOptions(IgnoreComponentEnabledState) lets disabled
    /// components match. `ref` parameters point into the stores, so changes are kept.
    /// </summary>
    internal static class JobRunner<T> where T : struct
    {
        private delegate void Body(ref T job, ComponentStore[] stores, int index);

        private static readonly Type[] All;
        private static readonly Type[] None;
        private static readonly bool IgnoreEnabled;
        private static readonly Body Execute;

        static JobRunner()
        {
            MethodInfo method = typeof(T).GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ParameterInfo[] parameters = method.GetParameters();
            ParameterExpression job = Expression.Parameter(typeof(T).MakeByRefType(), "job");
            ParameterExpression stores = Expression.Parameter(typeof(ComponentStore[]), "stores");
            ParameterExpression index = Expression.Parameter(typeof(int), "index");
            All = new Type[parameters.Length];
            Expression[] arguments = new Expression[parameters.Length];
            // Every Execute parameter is taken as a component type, read from its store. Unity's
            // generated jobs also accept parameters such as the Entity itself or an index in the
            // query, and this loop has no case for them.
            for (int slot = 0; slot < parameters.Length; slot++)
            {
                Type type = parameters[slot].ParameterType;
                bool enabledRef = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EnabledRefRW<>);
                Type component = enabledRef ? type.GetGenericArguments()[0] : type.IsByRef ? type.GetElementType() : type;
                All[slot] = component;
                Type storeType = typeof(ComponentStore<>).MakeGenericType(component);
                Expression store = Expression.Convert(Expression.ArrayIndex(stores, Expression.Constant(slot)), storeType);
                arguments[slot] = enabledRef
                    ? Expression.New(
                        type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(bool[]), typeof(int) }),
                        Expression.Field(store, nameof(ComponentStore.Enabled)),
                        index)
                    : Expression.ArrayAccess(Expression.Field(store, "Values"), index);
            }
            None = typeof(T).GetCustomAttribute<WithNoneAttribute>()?.Types ?? Type.EmptyTypes;
            EntityQueryOptions options = typeof(T).GetCustomAttribute<WithOptionsAttribute>()?.Options ?? EntityQueryOptions.Default;
            IgnoreEnabled = (options & EntityQueryOptions.IgnoreComponentEnabledState) != 0;
            Execute = Expression.Lambda<Body>(Expression.Call(job, method, arguments), job, stores, index).Compile();
        }

        internal static void Run(ref T job, EntityManager manager)
        {
            ComponentStore[] stores = manager.Resolve(All);
            if (stores == null)
            {
                return;
            }
            ComponentStore[] none = Array.ConvertAll(None, manager.Find);
            bool[] rarest = EntityManager.Rarest(stores);
            for (int index = 1; index < manager.Used; index++)
            {
                if (rarest[index] && manager.Matches(index, stores, none, IgnoreEnabled))
                {
                    Execute(ref job, stores, index);
                }
            }
        }
    }
}
