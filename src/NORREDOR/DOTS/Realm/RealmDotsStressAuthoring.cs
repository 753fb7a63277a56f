/*
 * Bakes one configuration entity from inspector fields, then at runtime spawns a seeded population
 * of agents, projectiles and resource nodes once and keeps scheduling a render-LOD job. The baker
 * writes RealmStressConfig, empty RealmPopulationStats and RealmBootstrapPending, and adds render
 * resources and a local-profile tag only when they apply. In the initialization group,
 * RealmLocalProfileTierSystem runs before RealmPopulationBootstrapSystem and can rewrite the
 * counts from a command-line tier. The bootstrap then creates the entities, fills the stats and
 * removes RealmBootstrapPending, which stops both systems. RealmRenderLodSystem later schedules
 * RealmRenderLodJob on every fourth update.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

namespace NORREDOR.DOTS.Realm
{
    /// <summary>
    /// Carries the managed mesh and material references. The bootstrap turns them into a
    /// RenderMeshArray with materials in the order agent, projectile, resource, combat target
    /// (indices 0 to 3) and meshes near, mid (indices 0 and 1).
    /// </summary>
    public sealed class RealmRenderResources : IComponentData
    {
        public Mesh NearMesh;
        public Mesh MidMesh;
        public Material AgentMaterial;
        public Material ProjectileMaterial;
        public Material ResourceMaterial;
        public Material CombatTargetMaterial;
    }

    /// <summary>
    /// The baker reads these fields at bake time, so ConfigureProfile or ConfigurePlayable only
    /// affect the result if called before baking.
    /// </summary>
    public sealed class RealmDotsStressAuthoring : MonoBehaviour
    {
        /// <summary>
        /// The baker raises a seed of 0 to 1.
        /// </summary>
        [SerializeField] private uint seed = 1;
        [SerializeField, Min(1)] private int agentCount = 8000;
        [SerializeField, Min(0)] private int projectileCount = 1000;
        [SerializeField, Min(0)] private int resourceNodeCount = 1000;
        [SerializeField, Min(10f)] private float realmRadius = 250f;
        [SerializeField, Min(1f)] private float nearDistance = 40f;
        /// <summary>
        /// The baker raises this to at least nearDistance + 1. With near 40 and mid 30, mid becomes
        /// 41, and realmRadius and visualCullDistance become at least 42.
        /// </summary>
        [SerializeField, Min(2f)] private float midDistance = 120f;
        /// <summary>
        /// This is a fixed point handed to the LOD job through the config, not a tracked camera.
        /// </summary>
        [SerializeField] private Vector3 viewReferencePosition = new Vector3(0f, 30f, -60f);
        [SerializeField, Min(3f)] private float visualCullDistance = 300f;
        [SerializeField] private Mesh nearMesh;
        [SerializeField] private Mesh midMesh;
        [SerializeField] private Material agentMaterial;
        [SerializeField] private Material projectileMaterial;
        [SerializeField] private Material resourceMaterial;
        [SerializeField] private Material combatTargetMaterial;
        /// <summary>
        /// When set, the baker adds RealmLocalProfileTag, which is what lets
        /// RealmLocalProfileTierSystem run.
        /// </summary>
        [SerializeField] private bool localProfileMode;
        /// <summary>
        /// When set and render resources exist, the combat target agent's MaterialMeshInfo is
        /// disabled at spawn.
        /// </summary>
        [SerializeField] private bool hideCombatTargetProxy;

        /// <summary>
        /// Sets the counts with the same ranges the baker uses, turns on local-profile mode and
        /// keeps the combat target proxy visible. A null target material falls back to the agent
        /// material.
        /// </summary>
        public void ConfigureProfile(
            int agents,
            int projectiles,
            int resources,
            Mesh near,
            Mesh mid,
            Material agentsMaterial,
            Material projectilesMaterial,
            Material resourcesMaterial,
            Material targetMaterial = null)
        {
            agentCount = math.clamp(agents, 1, 100000);
            projectileCount = math.clamp(projectiles, 0, 100000);
            resourceNodeCount = math.clamp(resources, 0, 100000);
            nearMesh = near; midMesh = mid; agentMaterial = agentsMaterial;
            projectileMaterial = projectilesMaterial; resourceMaterial = resourcesMaterial;
            combatTargetMaterial = targetMaterial != null ? targetMaterial : agentsMaterial;
            localProfileMode = true;
            hideCombatTargetProxy = false;
        }

        /// <summary>
        /// Same as ConfigureProfile, except that profile mode is off, so the command-line tier is
        /// ignored, and the combat target proxy is hidden. A null target material still falls back
        /// to the agent material.
        /// </summary>
        public void ConfigurePlayable(
            int agents,
            int projectiles,
            int resources,
            Mesh near,
            Mesh mid,
            Material agentsMaterial,
            Material projectilesMaterial,
            Material resourcesMaterial,
            Material targetMaterial)
        {
            agentCount = math.clamp(agents, 1, 100000);
            projectileCount = math.clamp(projectiles, 0, 100000);
            resourceNodeCount = math.clamp(resources, 0, 100000);
            nearMesh = near; midMesh = mid; agentMaterial = agentsMaterial;
            projectileMaterial = projectilesMaterial; resourceMaterial = resourcesMaterial;
            combatTargetMaterial = targetMaterial != null ? targetMaterial : agentsMaterial;
            localProfileMode = false;
            hideCombatTargetProxy = true;
        }

        private sealed class Baker : Baker<RealmDotsStressAuthoring>
        {
            public override void Bake(RealmDotsStressAuthoring authoring)
            {
                // The config entity needs no transform, so it gets none.
                Entity entity = GetEntity(TransformUsageFlags.None);
                float nearDistance = math.max(1f, authoring.nearDistance);
                // Near and mid are forced into the order 1 <= near < mid before they are used as
                // floors for the radius and the cull distance.
                float midDistance = math.max(nearDistance + 1f, authoring.midDistance);
                AddComponent(entity, new RealmStressConfig
                {
                    Seed = math.max(1u, authoring.seed),
                    AgentCount = math.clamp(authoring.agentCount, 1, 100000),
                    ProjectileCount = math.clamp(authoring.projectileCount, 0, 100000),
                    ResourceNodeCount = math.clamp(authoring.resourceNodeCount, 0, 100000),
                    RealmRadius = math.max(midDistance + 1f, authoring.realmRadius),
                    NearDistance = nearDistance,
                    MidDistance = midDistance,
                    ViewReferencePosition = authoring.viewReferencePosition,
                    VisualCullDistance = math.max(midDistance + 1f, authoring.visualCullDistance),
                    HideCombatTargetProxy = (byte)(authoring.hideCombatTargetProxy ? 1 : 0)
                });
                AddComponent(entity, new RealmPopulationStats());
                // This tag gates both initialization systems, and the bootstrap removes it after
                // spawning.
                AddComponent(entity, new RealmBootstrapPending());
                // Both meshes and the first three materials are required. Without them no render
                // resources are added, and the bootstrap spawns entities that carry no rendering
                // components.
                if (authoring.nearMesh != null && authoring.midMesh != null &&
                    authoring.agentMaterial != null && authoring.projectileMaterial != null && authoring.resourceMaterial != null)
                {
                    AddComponentObject(entity, new RealmRenderResources
                    {
                        NearMesh = authoring.nearMesh,
                        MidMesh = authoring.midMesh,
                        AgentMaterial = authoring.agentMaterial,
                        ProjectileMaterial = authoring.projectileMaterial,
                        ResourceMaterial = authoring.resourceMaterial,
                        CombatTargetMaterial = authoring.combatTargetMaterial != null ? authoring.combatTargetMaterial : authoring.agentMaterial
                    });
                }

                if (authoring.localProfileMode)
                {
                    // RequestedTier is the sum of the raw field values, not the clamped counts.
                    // For example, 8000 + 1000 + 1000 gives 10000.
                    AddComponent(entity, new RealmLocalProfileTag
                    {
                        RequestedTier = authoring.agentCount + authoring.projectileCount + authoring.resourceNodeCount
                    });
                }
            }
        }
    }

    [UpdateInGroup(typeof(InitializationSystemGroup))]
    [UpdateBefore(typeof(RealmPopulationBootstrapSystem))]
    public partial struct RealmLocalProfileTierSystem : ISystem
    {
        /// <summary>
        /// Both requirements together limit this system to the window before the bootstrap removes
        /// RealmBootstrapPending.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<RealmLocalProfileTag>();
            state.RequireForUpdate<RealmBootstrapPending>();
        }

        public void OnUpdate(ref SystemState state)
        {
            Entity entity = SystemAPI.GetSingletonEntity<RealmLocalProfileTag>();
            RefRW<RealmStressConfig> config = SystemAPI.GetComponentRW<RealmStressConfig>(entity);
            // If no tier argument is given, the tier is the current total of the clamped counts,
            // so the split below still redistributes it.
            int tier = ReadTierFromCommandLine(config.ValueRO.AgentCount + config.ValueRO.ProjectileCount + config.ValueRO.ResourceNodeCount);
            // Integer tenths go to projectiles and to resources, and the rest goes to agents. A
            // tier of 25005 gives 2500, 2500 and 20005. A tier of 1 gives 0, 0 and 1.
            int projectiles = tier / 10;
            int resources = tier / 10;
            config.ValueRW.AgentCount = tier - projectiles - resources;
            config.ValueRW.ProjectileCount = projectiles;
            config.ValueRW.ResourceNodeCount = resources;
            SystemAPI.SetComponent(entity, new RealmLocalProfileTag { RequestedTier = tier });
            // Disabling the system makes it run once, even though the tag and
            // RealmBootstrapPending stay on the entity until the bootstrap update.
            state.Enabled = false;
        }

        /// <summary>
        /// Returns the first argument that starts with the prefix (ignoring case) and whose
        /// remainder parses as an int, clamped to 1..100000. An argument whose value does not parse
        /// is skipped and the scan continues. A value of 250000 yields 100000.
        /// </summary>
        private static int ReadTierFromCommandLine(int fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int index = 0; index < args.Length; index++)
            {
                if (args[index].StartsWith("-teltavo-dots-tier=",
                        System.StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(args[index].Substring("-teltavo-dots-tier=".Length), out int value))
                {
                    return math.clamp(value, 1, 100000);
                }
            }

            return fallback;
        }
    }

    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial struct RealmPopulationBootstrapSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<RealmBootstrapPending>();
        }

        public void OnUpdate(ref SystemState state)
        {
            Entity entity = SystemAPI.GetSingletonEntity<RealmBootstrapPending>();
            RealmStressConfig config = SystemAPI.GetComponent<RealmStressConfig>(entity);
            // The generator is drawn from in a fixed order (agents, then projectiles, then
            // resources), so the same seed and counts reproduce the same layout.
            Unity.Mathematics.Random random = Unity.Mathematics.Random.CreateFromIndex(config.Seed);
            bool hasRenderResources = state.EntityManager.HasComponent<RealmRenderResources>(entity);
            // Stays default when there are no render resources. CreatePopulation never reads it in
            // that case.
            RenderMeshArray renderMeshArray = default;
            if (hasRenderResources)
            {
                RealmRenderResources resources = state.EntityManager.GetComponentObject<RealmRenderResources>(entity);
                // The material positions matter: CreatePopulation receives 0, 1 or 2, and the
                // combat target uses 3. Mesh index 0 is NearMesh.
                renderMeshArray = new RenderMeshArray(
                    new[]
                    {
                        resources.AgentMaterial,
                        resources.ProjectileMaterial,
                        resources.ResourceMaterial,
                        resources.CombatTargetMaterial != null ? resources.CombatTargetMaterial : resources.AgentMaterial
                    },
                    new[] { resources.NearMesh, resources.MidMesh });
            }

            CreateAgents(ref state, config, ref random, renderMeshArray, hasRenderResources);
            CreateProjectiles(ref state, config, ref random, renderMeshArray, hasRenderResources);
            CreateResourceNodes(ref state, config, ref random, renderMeshArray, hasRenderResources);
            state.EntityManager.SetComponentData(entity, new RealmPopulationStats
            {
                Agents = config.AgentCount,
                Projectiles = config.ProjectileCount,
                ResourceNodes = config.ResourceNodeCount,
                Total = config.AgentCount + config.ProjectileCount + config.ResourceNodeCount
            });
            // Removing the pending tag clears this system's RequireForUpdate, so the population is
            // created once.
            state.EntityManager.RemoveComponent<RealmBootstrapPending>(entity);
        }

        /// <summary>
        /// Every agent starts at the Far simulation tier with a random XZ heading and a speed in
        /// [1.5, 5). The first agent is then turned into the stationary combat target.
        /// </summary>
        private static void CreateAgents(
            ref SystemState state,
            RealmStressConfig config,
            ref Unity.Mathematics.Random random,
            RenderMeshArray renderMeshArray,
            bool hasRenderResources)
        {
            using NativeArray<Entity> entities = new NativeArray<Entity>(config.AgentCount, Allocator.Temp);
            CreatePopulation(
                ref state,
                entities,
                renderMeshArray,
                hasRenderResources,
                0,
                typeof(LocalTransform),
                typeof(RealmAgent),
                typeof(RealmSimulationTier));
            for (int index = 0; index < entities.Length; index++)
            {
                float3 position = RandomPoint(ref random, config.RealmRadius);
                // If both random components are zero, normalizesafe falls back to +Z.
                float3 direction = math.normalizesafe(new float3(random.NextFloat(-1f, 1f), 0f, random.NextFloat(-1f, 1f)), new float3(0f, 0f, 1f));
                state.EntityManager.SetComponentData(entities[index], LocalTransform.FromPosition(position));
                state.EntityManager.SetComponentData(entities[index], new RealmAgent
                {
                    Id = (uint)index,
                    Direction = direction,
                    Speed = random.NextFloat(1.5f, 5f)
                });
                state.EntityManager.SetComponentData(entities[index], new RealmSimulationTier { Value = RealmSimulationTier.Far });
            }

            if (entities.Length > 0)
            {
                // Agent 0 has already consumed its random draws, so overriding it to a fixed spot
                // (0, 1.7, 28) with scale 2.2, zero speed and zero direction leaves every other
                // agent's values unchanged.
                Entity target = entities[0];
                state.EntityManager.SetComponentData(target, LocalTransform.FromPositionRotationScale(
                    new float3(0f, 1.7f, 28f), quaternion.identity, 2.2f));
                state.EntityManager.SetComponentData(target, new RealmAgent { Id = 0, Direction = float3.zero, Speed = 0f });
                state.EntityManager.AddComponentData(target, new RealmCombatTarget
                {
                    TargetId = 1,
                    MaxHealth = 100,
                    CurrentHealth = 100,
                    Revision = 0,
                    Defeated = 0
                });
                if (hasRenderResources)
                {
                    // The base color is added only on the rendered path, next to the material
                    // switch.
                    state.EntityManager.AddComponentData(target, new RealmCombatTargetBaseColor
                    {
                        Value = new float4(1f, 0.72f, 0.08f, 1f)
                    });
                    // This points the target at material slot 3 (combat target) with near mesh 0,
                    // overriding the agent material its prototype gave it.
                    state.EntityManager.SetComponentData(target, new RealmRenderLod
                    {
                        MaterialIndex = 3,
                        Level = (byte)RealmRenderLodLevel.Smooth
                    });
                    state.EntityManager.SetComponentData(target,
                        MaterialMeshInfo.FromRenderMeshArrayIndices(3, 0, 0));
                    if (config.HideCombatTargetProxy != 0)
                    {
                        // Disabling the enableable MaterialMeshInfo stops the target from being
                        // drawn while keeping it and its other components.
                        state.EntityManager.SetComponentEnabled<MaterialMeshInfo>(target, false);
                    }
                }
            }
        }

        /// <summary>
        /// Projectiles spawn within half the realm radius, with a speed of 15 to 35 along a random
        /// XZ heading and a lifetime of 0.1 to 3. The heading is drawn before the position here,
        /// unlike for agents.
        /// </summary>
        private static void CreateProjectiles(
            ref SystemState state,
            RealmStressConfig config,
            ref Unity.Mathematics.Random random,
            RenderMeshArray renderMeshArray,
            bool hasRenderResources)
        {
            using NativeArray<Entity> entities = new NativeArray<Entity>(config.ProjectileCount, Allocator.Temp);
            CreatePopulation(
                ref state,
                entities,
                renderMeshArray,
                hasRenderResources,
                1,
                typeof(LocalTransform),
                typeof(RealmProjectile));
            for (int index = 0; index < entities.Length; index++)
            {
                float3 direction = math.normalizesafe(new float3(random.NextFloat(-1f, 1f), 0f, random.NextFloat(-1f, 1f)), new float3(0f, 0f, 1f));
                state.EntityManager.SetComponentData(entities[index], LocalTransform.FromPosition(RandomPoint(ref random, config.RealmRadius * 0.5f)));
                state.EntityManager.SetComponentData(entities[index], new RealmProjectile
                {
                    Id = (uint)index,
                    Velocity = direction * random.NextFloat(15f, 35f),
                    RemainingLifetime = random.NextFloat(0.1f, 3f)
                });
            }
        }

        /// <summary>
        /// Capacity is drawn first so that AvailableAmount can be drawn in [0, capacity).
        /// </summary>
        private static void CreateResourceNodes(
            ref SystemState state,
            RealmStressConfig config,
            ref Unity.Mathematics.Random random,
            RenderMeshArray renderMeshArray,
            bool hasRenderResources)
        {
            using NativeArray<Entity> entities = new NativeArray<Entity>(config.ResourceNodeCount, Allocator.Temp);
            CreatePopulation(
                ref state,
                entities,
                renderMeshArray,
                hasRenderResources,
                2,
                typeof(LocalTransform),
                typeof(RealmResourceNode));
            for (int index = 0; index < entities.Length; index++)
            {
                float capacity = random.NextFloat(50f, 250f);
                state.EntityManager.SetComponentData(entities[index], LocalTransform.FromPosition(RandomPoint(ref random, config.RealmRadius)));
                state.EntityManager.SetComponentData(entities[index], new RealmResourceNode
                {
                    Id = (uint)index,
                    AvailableAmount = random.NextFloat(0f, capacity),
                    Capacity = capacity,
                    RegenerationPerSecond = random.NextFloat(0.25f, 2f)
                });
            }
        }

        /// <summary>
        /// Fills the caller's array with new entities. An empty array creates nothing. Without
        /// render resources, a plain archetype is used. Otherwise a prototype gets RealmRenderLod
        /// (Smooth, given material index) and the rendering components with near mesh 0, and is
        /// then instantiated into the array.
        /// </summary>
        private static void CreatePopulation(
            ref SystemState state,
            NativeArray<Entity> entities,
            RenderMeshArray renderMeshArray,
            bool hasRenderResources,
            byte materialIndex,
            params ComponentType[] componentTypes)
        {
            if (entities.Length == 0)
            {
                return;
            }

            if (!hasRenderResources)
            {
                EntityArchetype archetype = state.EntityManager.CreateArchetype(componentTypes);
                state.EntityManager.CreateEntity(archetype, entities);
                return;
            }

            // Copies the caller's types and adds one slot for RealmRenderLod.
            ComponentType[] prototypeTypes = new ComponentType[componentTypes.Length + 1];
            for (int index = 0; index < componentTypes.Length; index++)
            {
                prototypeTypes[index] = componentTypes[index];
            }
            prototypeTypes[componentTypes.Length] = ComponentType.ReadWrite<RealmRenderLod>();
            Entity prototype = state.EntityManager.CreateEntity(prototypeTypes);
            state.EntityManager.SetComponentData(prototype, new RealmRenderLod
            {
                MaterialIndex = materialIndex,
                Level = (byte)RealmRenderLodLevel.Smooth
            });
            // The description turns shadow casting off, with no shadow receiving, camera motion
            // vectors, layer 0, every rendering-layer bit set, light probes off and no static
            // shadow casting.
            RenderMeshUtility.AddComponents(
                prototype,
                state.EntityManager,
                new RenderMeshDescription(
                    ShadowCastingMode.Off,
                    false,
                    MotionVectorGenerationMode.Camera,
                    0,
                    uint.MaxValue,
                    LightProbeUsage.Off,
                    false),
                renderMeshArray,
                MaterialMeshInfo.FromRenderMeshArrayIndices(materialIndex, 0, 0));
            state.EntityManager.Instantiate(prototype, entities);
            // The prototype is destroyed so it does not remain as an extra rendered entity.
            state.EntityManager.DestroyEntity(prototype);
        }

        /// <summary>
        /// Returns a point on the XZ plane at y = 0. Taking the square root of the uniform draw
        /// spreads points evenly over the disc's area; a draw of 0.25 puts the point at half the
        /// radius.
        /// </summary>
        private static float3 RandomPoint(ref Unity.Mathematics.Random random, float radius)
        {
            float2 direction = math.normalizesafe(new float2(random.NextFloat(-1f, 1f), random.NextFloat(-1f, 1f)), new float2(0f, 1f));
            float distance = math.sqrt(random.NextFloat()) * radius;
            return new float3(direction.x * distance, 0f, direction.y * distance);
        }
    }

    [BurstCompile]
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public partial struct RealmRenderLodSystem : ISystem
    {
        /// <summary>
        /// The update counter lives in the system struct and persists across updates.
        /// </summary>
        private uint tick;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<RealmStressConfig>();
            // When there are no render resources, no entity has RealmRenderLod, so this system
            // never updates.
            state.RequireForUpdate<RealmRenderLod>();
            tick = 0;
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            tick++;
            // Work runs on ticks 1, 5, 9 and so on, which is every fourth update. Because 2^32 is
            // a multiple of 4, this pattern continues across uint wraparound.
            if ((tick & 3u) != 1u)
            {
                return;
            }
            RealmStressConfig config = SystemAPI.GetSingleton<RealmStressConfig>();
            // The distances are passed squared. The job is chained onto state.Dependency and does
            // not block the main thread.
            state.Dependency = new RealmRenderLodJob
            {
                ViewReferencePosition = config.ViewReferencePosition,
                MidDistanceSq = config.MidDistance * config.MidDistance,
                CullDistanceSq = config.VisualCullDistance * config.VisualCullDistance
            }.ScheduleParallel(state.Dependency);
        }
    }
}
