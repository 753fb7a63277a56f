/*
 * Builds realm scenes from authoring components, bakes them into a new world and steps its systems
 * with fixed frame deltas, then reads entities back through small query helpers to check what the
 * bootstrap spawned and how the simulation, render LOD and enclave systems change it. Stress or
 * Enclave builds the authoring, Baked turns one or more authorings into a world, and Run advances
 * it. Every test runs at least one update before reading entities and expects the pending markers
 * to be gone afterwards. Tests overwrite transforms or component data between Runs to force a
 * case, so the order of set-up and Run calls matters.
 */
using System.Collections.Generic;
using System.Linq;
using NORREDOR.DOTS.Realm;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Realm.Tests
{
    // Bakes the realm's authoring components into a stand-in world and runs its systems frame by frame.
    public class RealmEcsTests
    {
        /// <summary>
        /// Every call makes a separate material from the named shader. Stress reuses one of them
        /// for three slots, and only the playable path passes a fourth, separate one.
        /// </summary>
        private static Material NewMaterial() => new Material(Shader.Find("Universal Render Pipeline/Lit"));

        /// <summary>
        /// With render false both meshes and every material slot except the playable fourth are
        /// null, and a later test shows agents then get no RealmRenderLod component.
        /// </summary>
        private static RealmDotsStressAuthoring Stress(bool profile, int agents, int projectiles, int resources, bool render = true)
        {
            RealmDotsStressAuthoring authoring = new GameObject("stress").AddComponent<RealmDotsStressAuthoring>();
            Mesh near = render ? new Mesh() : null;
            Mesh mid = render ? new Mesh() : null;
            Material material = render ? NewMaterial() : null;
            if (profile)
            {
                authoring.ConfigureProfile(agents, projectiles, resources, near, mid, material, material, material);
            }
            else
            {
                authoring.ConfigurePlayable(agents, projectiles, resources, near, mid, material, material, material, NewMaterial());
            }
            return authoring;
        }

        /// <summary>
        /// Each call creates its own world, so two bakes never share entities; the layout check
        /// depends on that to compare independent runs.
        /// </summary>
        private static World Baked(params MonoBehaviour[] authorings)
        {
            World world = new World("test");
            BakingSystem.Bake(world, authorings);
            return world;
        }

        /// <summary>
        /// The default 0.02 s matches one fixed simulation step in these tests, so each default
        /// frame advances projectiles and nodes exactly once.
        /// </summary>
        private static void Run(World world, int frames, float delta = 0.02f)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                world.Update(delta);
            }
        }

        /// <summary>
        /// The result is copied into a managed array because the query and the Temp native array
        /// are both disposed when the method returns. Entity order is whatever the query yields,
        /// and tests rely on it when they index results or compare two worlds element by element.
        /// </summary>
        private static Entity[] All<T>(World world)
        {
            using EntityQuery query = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>());
            using NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            return Enumerable.Range(0, entities.Length).Select(index => entities[index]).ToArray();
        }

        private static T Get<T>(World world, Entity entity) where T : unmanaged, IComponentData => world.EntityManager.GetComponentData<T>(entity);

        /// <summary>
        /// LINQ Single throws unless exactly one entity carries T, so each call also asserts that
        /// the component is a singleton.
        /// </summary>
        private static T Single<T>(World world) where T : unmanaged, IComponentData => Get<T>(world, All<T>(world).Single());

        /// <summary>
        /// Scans every agent for the matching Id and throws if none or more than one matches.
        /// </summary>
        private static Entity Agent(World world, uint id) => All<RealmAgent>(world).Single(entity => Get<RealmAgent>(world, entity).Id == id);

        /// <summary>
        /// LocalTransform.FromPosition also sets rotation to identity and scale to 1, so placing an
        /// entity discards its baked rotation and scale; the grass test relies on the system
        /// restoring the yaw afterwards.
        /// </summary>
        private static void Place(World world, Entity entity, float3 position)
        {
            world.EntityManager.SetComponentData(entity, LocalTransform.FromPosition(position));
        }

        [Fact]
        public void PlayableBootstrapGivesCountsStatsAndTheHiddenCombatTargetWithTheSameLayoutPerSeed()
        {
            // 50 agents, 20 projectiles and 10 resource nodes, so the expected total is 50 + 20 +
            // 10 = 80.
            World world = Baked(Stress(false, 50, 20, 10));
            Run(world, 1);

            RealmPopulationStats stats = Single<RealmPopulationStats>(world);
            Assert.Equal((50, 20, 10, 80), (stats.Agents, stats.Projectiles, stats.ResourceNodes, stats.Total));
            Assert.Equal((50, 20, 10), (All<RealmAgent>(world).Length, All<RealmProjectile>(world).Length, All<RealmResourceNode>(world).Length));
            Assert.Empty(All<RealmBootstrapPending>(world));

            Entity target = All<RealmCombatTarget>(world).Single();
            // The combat target is the agent with Id 0, not a separate entity.
            Assert.Equal(Agent(world, 0), target);
            LocalTransform transform = Get<LocalTransform>(world, target);
            Assert.Equal((0f, 1.7f, 28f, 2.2f), (transform.Position.x, transform.Position.y, transform.Position.z, transform.Scale));
            Assert.Equal(100, Get<RealmCombatTarget>(world, target).CurrentHealth);
            Assert.Equal(3, Get<RealmRenderLod>(world, target).MaterialIndex);
            Assert.Equal(3, Get<MaterialMeshInfo>(world, target).Material);
            // The target is hidden by disabling MaterialMeshInfo while it keeps its transform,
            // health and material index.
            Assert.False(world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(target));
            Assert.True(world.EntityManager.HasComponent<RealmCombatTargetBaseColor>(target));
            // Every other agent draws with the agent material and its mesh enabled.
            Assert.All(All<RealmAgent>(world).Where(entity => entity.Index != target.Index), entity =>
            {
                Assert.Equal(0, Get<MaterialMeshInfo>(world, entity).Material);
                Assert.True(world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(entity));
            });

            // A second bake from identical settings must reproduce every position in the same
            // query order, so the layout is fixed for a given configuration.
            World again = Baked(Stress(false, 50, 20, 10));
            Run(again, 1);
            float3[] Layout(World w) => All<LocalTransform>(w).Select(entity => Get<LocalTransform>(w, entity).Position).ToArray();
            Assert.Equal(Layout(world), Layout(again));
        }

        [Fact]
        public void ProfileTierSplitsEightyTenTenBeforeTheBootstrapAndRunsOnce()
        {
            // Profile mode requests 50 + 30 + 20 = 100 entities. The stats show that total split
            // 80/10/10 instead of the requested mix, and RequestedTier records the 100.
            World world = Baked(Stress(true, 50, 30, 20));
            Run(world, 1);

            RealmPopulationStats stats = Single<RealmPopulationStats>(world);
            Assert.Equal((80, 10, 10, 100), (stats.Agents, stats.Projectiles, stats.ResourceNodes, stats.Total));
            Assert.Equal(80, All<RealmAgent>(world).Length);
            Assert.Equal(100, Single<RealmLocalProfileTag>(world).RequestedTier);
            // Unlike the playable bootstrap, the profile one leaves the combat target's mesh
            // enabled.
            Assert.True(world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(All<RealmCombatTarget>(world).Single()));

            // A second pending bootstrap takes the counts as they are: the tier system is done.
            Entity config = All<RealmStressConfig>(world).Single();
            RealmStressConfig counts = Get<RealmStressConfig>(world, config);
            // Rewriting the config and re-adding the pending tag forces a second bootstrap pass.
            counts.AgentCount = 5;
            counts.ProjectileCount = 5;
            counts.ResourceNodeCount = 5;
            world.EntityManager.SetComponentData(config, counts);
            world.EntityManager.AddComponentData(config, new RealmBootstrapPending());
            Run(world, 1);
            // The stats describe only the latest pass (5 + 5 + 5 = 15). The 5 new agents join the
            // 80 already present, giving 85, so earlier entities are kept and the second request
            // is not re-split.
            Assert.Equal(15, Single<RealmPopulationStats>(world).Total);
            Assert.Equal(85, All<RealmAgent>(world).Length);
        }

        [Fact]
        public void AgentsMoveOnTheirTierStrideAndProjectilesAndResourceNodesStepAtTheFixedRate()
        {
            // Rendering is off here, so no LOD components exist and only the simulation tiers
            // decide movement.
            World world = Baked(Stress(false, 4, 2, 1, render: false));
            Run(world, 1);
            Assert.Empty(All<RealmRenderLod>(world));
            // The view is at (0, 30, -60): near within 40, mid within 120.
            float3[] spots = { new float3(0f, 0f, -60f), new float3(0f, 0f, 0f), new float3(0f, 0f, 150f) };
            // Id 0 is the combat target, so ids 1 to 3 are the ordinary agents used for the three
            // tiers.
            Entity[] agents = Enumerable.Range(1, 3).Select(id => Agent(world, (uint)id)).ToArray();
            for (int index = 0; index < 3; index++)
            {
                // Distances from (0, 30, -60): the first spot is 30 away (near), the second
                // sqrt(30² + 60²) ≈ 67 (mid), the third sqrt(30² + 210²) ≈ 212 (far).
                Place(world, agents[index], spots[index]);
                // Each agent gets direction +x at speed 1, so a change in x alone measures
                // movement.
                world.EntityManager.SetComponentData(agents[index], new RealmAgent { Id = (uint)index + 1, Direction = new float3(1f, 0f, 0f), Speed = 1f });
            }

            int[] moves = new int[3];
            // Over eight frames near agents move every frame, mid agents every second frame and
            // far agents once, giving steps of 0.02, 0.04 and 0.16.
            for (int tick = 2; tick <= 9; tick++)
            {
                float[] before = agents.Select(agent => Get<LocalTransform>(world, agent).Position.x).ToArray();
                Run(world, 1);
                for (int index = 0; index < 3; index++)
                {
                    float step = Get<LocalTransform>(world, agents[index]).Position.x - before[index];
                    if (step != 0f)
                    {
                        moves[index]++;
                        // Each move covers the frames it skipped: 0.02 s times the stride.
                        Assert.Equal(0.02f * new[] { 1, 2, 8 }[index], step, 4);
                    }
                }
            }
            // 8 × 0.02, 4 × 0.04 and 1 × 0.16 each total 0.16, so all three tiers cover the same
            // distance over the eight frames.
            Assert.Equal(new[] { 8, 4, 1 }, moves);
            Assert.Equal(new[] { RealmSimulationTier.Near, RealmSimulationTier.Mid, RealmSimulationTier.Far },
                agents.Select(agent => Get<RealmSimulationTier>(world, agent).Value).ToArray());

            Entity[] projectiles = All<RealmProjectile>(world);
            // The first projectile moves along +x at 10 from the origin; the second starts at z =
            // 1000, so its first step leaves the realm.
            Place(world, projectiles[0], float3.zero);
            world.EntityManager.SetComponentData(projectiles[0], new RealmProjectile { Velocity = new float3(10f, 0f, 0f), RemainingLifetime = 1f });
            Place(world, projectiles[1], new float3(0f, 0f, 1000f));
            world.EntityManager.SetComponentData(projectiles[1], new RealmProjectile { Velocity = new float3(0f, 0f, 10f), RemainingLifetime = 1f });
            Entity node = All<RealmResourceNode>(world).Single();
            // The node starts one unit below capacity and regenerates 5 per second.
            world.EntityManager.SetComponentData(node, new RealmResourceNode { AvailableAmount = 9f, Capacity = 10f, RegenerationPerSecond = 5f });

            // Half a step per frame: nothing moves on the first frame, one 0.02 s step on the second.
            Run(world, 1, 0.01f);
            Assert.Equal(0f, Get<LocalTransform>(world, projectiles[0]).Position.x);
            Run(world, 1, 0.01f);
            // The second 0.01 s completes one step: x = 10 × 0.02 = 0.2, lifetime 1 − 0.02 = 0.98,
            // node 9 + 5 × 0.02 = 9.1.
            Assert.Equal(0.2f, Get<LocalTransform>(world, projectiles[0]).Position.x, 5);
            Assert.Equal(0.98f, Get<RealmProjectile>(world, projectiles[0]).RemainingLifetime, 5);
            Assert.Equal(9.1f, Get<RealmResourceNode>(world, node).AvailableAmount, 5);
            // Out of the realm: respawned at the centre with 3 seconds to live.
            Assert.Equal(0f, Get<LocalTransform>(world, projectiles[1]).Position.z);
            Assert.Equal(3f, Get<RealmProjectile>(world, projectiles[1]).RemainingLifetime);

            // A lifetime of 0.01 runs out on the next step.
            world.EntityManager.SetComponentData(projectiles[0], new RealmProjectile { Velocity = new float3(10f, 0f, 0f), RemainingLifetime = 0.01f });
            Run(world, 10);
            // Ten more steps would add 10 × 0.1 = 1 to the node's 9.1, but the amount stops at the
            // capacity of 10.
            Assert.Equal(10f, Get<RealmResourceNode>(world, node).AvailableAmount);
            // The first step expires the projectile and respawns it with 3 seconds; the other nine
            // steps take off 9 × 0.02 = 0.18.
            Assert.Equal(3f - 0.18f, Get<RealmProjectile>(world, projectiles[0]).RemainingLifetime, 4);
        }

        [Fact]
        public void RenderLodPicksTheMeshByDistanceCullsAndRestoresButLeavesTheCombatTarget()
        {
            World world = Baked(Stress(false, 4, 0, 0));
            Run(world, 1);
            Entity target = All<RealmCombatTarget>(world).Single();
            Entity[] agents = Enumerable.Range(1, 3).Select(id => Agent(world, (uint)id)).ToArray();
            // From the view at (0, 30, -60): mid ends at 120, the cull at 300.
            float3[] spots = { new float3(0f, 0f, 0f), new float3(0f, 0f, 150f), new float3(0f, 0f, 400f) };
            for (int index = 0; index < 3; index++)
            {
                // Distances: about 67 (within 120, Smooth), about 212 (between 120 and 300, Low)
                // and about 462 (past 300, culled).
                Place(world, agents[index], spots[index]);
                // Speed is left at zero, so the agents stay where they were placed through the
                // frames below.
                world.EntityManager.SetComponentData(agents[index], new RealmAgent { Id = (uint)index + 1, Direction = new float3(0f, 0f, 1f) });
            }
            // The target is shown and sent past the cull: the LOD job must not touch it.
            Place(world, target, new float3(0f, 0f, 400f));
            world.EntityManager.SetComponentEnabled<MaterialMeshInfo>(target, true);
            world.EntityManager.SetComponentEnabled<MaterialMeshInfo>(agents[2], true);
            // The far agent starts visible on mesh 0, so the later checks show the LOD job
            // switching it off.
            world.EntityManager.SetComponentData(agents[2], MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));

            // The LOD refreshes on every fourth frame.
            Run(world, 3);
            // Three updates after the bootstrap frame have not refreshed the LOD, so the far agent
            // is still shown.
            Assert.True(world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(agents[2]));
            Run(world, 1);
            Assert.Equal(new[] { (byte)RealmRenderLodLevel.Smooth, (byte)RealmRenderLodLevel.Low, (byte)RealmRenderLodLevel.Billboard },
                agents.Select(agent => Get<RealmRenderLod>(world, agent).Level).ToArray());
            // Smooth uses mesh 0 and Low uses mesh 1. The culled agent keeps mesh 0 and is hidden
            // by disabling MaterialMeshInfo.
            Assert.Equal(new[] { 0, 1, 0 }, agents.Select(agent => Get<MaterialMeshInfo>(world, agent).Mesh).ToArray());
            Assert.Equal(new[] { true, true, false }, agents.Select(agent => world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(agent)).ToArray());

            // Moving it back to about 212 away, inside 300, must re-enable it on the Low mesh
            // within the next four frames.
            Place(world, agents[2], new float3(0f, 0f, 150f));
            Run(world, 4);
            Assert.True(world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(agents[2]));
            Assert.Equal((byte)RealmRenderLodLevel.Low, Get<RealmRenderLod>(world, agents[2]).Level);
            Assert.Equal(1, Get<MaterialMeshInfo>(world, agents[2]).Mesh);

            // The target is about 462 away, as the culled agent was, yet it stays enabled on
            // material 3, mesh 0 and level 0.
            Assert.True(world.EntityManager.IsComponentEnabled<MaterialMeshInfo>(target));
            Assert.Equal((3, 0), (Get<MaterialMeshInfo>(world, target).Material, Get<MaterialMeshInfo>(world, target).Mesh));
            Assert.Equal(0, Get<RealmRenderLod>(world, target).Level);
        }

        private static RealmEnclaveAuthoring Enclave(bool render)
        {
            RealmEnclaveAuthoring authoring = new GameObject("enclave").AddComponent<RealmEnclaveAuthoring>();
            // 300 grass patches and 8 bats; with render false both meshes are null.
            authoring.Configure(300, 8, render ? new Mesh() : null, render ? new Mesh() : null, NewMaterial(), NewMaterial());
            return authoring;
        }

        [Fact]
        public void EnclaveGrassFollowsTheTerrainBendsNearThePlayerAndBatsCircleTheirRoosts()
        {
            // The stress authoring, with one agent and no rendering, supplies the
            // RealmStressConfig whose view position the test moves to the player.
            World world = Baked(Enclave(true), Stress(false, 1, 0, 0, render: false));
            Run(world, 1);
            RealmEnclavePopulationStats stats = Single<RealmEnclavePopulationStats>(world);
            Assert.Equal((300, 8), (stats.GrassPatches, stats.Bats));
            Entity[] grass = All<RealmGrassPatch>(world);
            Assert.Equal(300, grass.Length);
            Assert.All(grass, patch =>
            {
                float3 position = Get<LocalTransform>(world, patch).Position;
                Assert.True(RealmEnclaveTerrainMath.IsGrassAllowed(position.x, position.z));
                // Each patch sits exactly at the sampled ground height for its own x and z.
                Assert.Equal(RealmEnclaveTerrainMath.SampleGroundHeight(position.x, position.z), position.y);
            });
            Entity[] bats = All<RealmCaveBat>(world);
            // The eight bats, grouped by roost z, form four roosts of two each.
            Assert.Equal(new[] { 2, 2, 2, 2 }, bats.GroupBy(bat => Get<RealmCaveBat>(world, bat).Roost.z).Select(roost => roost.Count()).ToArray());

            // The player stands on one patch; a bent one is moved past the cull distance.
            Entity near = grass[0];
            Entity far = grass[1];
            float3 player = Get<LocalTransform>(world, near).Position;
            Place(world, far, player + new float3(200f, 0f, 0f));
            Entity configEntity = All<RealmStressConfig>(world).Single();
            RealmStressConfig config = Get<RealmStressConfig>(world, configEntity);
            // The view reference becomes the player's position, so distances are measured from the
            // near patch.
            config.ViewReferencePosition = player;
            world.EntityManager.SetComponentData(configEntity, config);
            RealmGrassPatch bent = Get<RealmGrassPatch>(world, far);
            // The far patch starts bent so the test can see the bend reset once it is out of
            // range.
            bent.Bend = 0.3f;
            world.EntityManager.SetComponentData(far, bent);
            // Phases are recorded first so that each advance can be checked as AngularSpeed ×
            // elapsed time.
            Dictionary<Entity, float> phases = bats.ToDictionary(bat => bat, bat => Get<RealmCaveBat>(world, bat).Phase);

            // 30 frames at 0.02 s is 0.6 s of simulated time.
            Run(world, 30);
            // The patch under the player bends into this narrow range after 0.6 s.
            Assert.InRange(Get<RealmGrassPatch>(world, near).Bend, 0.45f, 0.48f);
            RealmGrassPatch rest = Get<RealmGrassPatch>(world, far);
            Assert.Equal(0f, rest.Bend);
            // Place had reset the rotation to identity; the system restores a plain Y rotation by
            // the patch's BaseYaw with no bend.
            Assert.Equal(quaternion.RotateY(rest.BaseYaw).value, Get<LocalTransform>(world, far).Rotation.value);

            Assert.All(bats, entity =>
            {
                RealmCaveBat bat = Get<RealmCaveBat>(world, entity);
                float3 position = Get<LocalTransform>(world, entity).Position;
                // 30 frames × 0.02 s gives the 0.6 s the phase advances by.
                Assert.Equal(phases[entity] + bat.AngularSpeed * 0.6f, bat.Phase, 3);
                // Horizontally each bat stays exactly Radius from its roost, while its height
                // varies within about ±1.15 around the roost height.
                Assert.Equal(bat.Radius, math.length(position.xz - bat.Roost.xz), 3);
                Assert.InRange(position.y - bat.Roost.y, -1.151f, 1.151f);
            });
        }

        [Fact]
        public void EnclaveWithoutRenderResourcesSpawnsNothing()
        {
            // Null meshes mean no grass or bats are spawned, yet the pending marker is still
            // consumed and the stats singleton exists with zero patches.
            World world = Baked(Enclave(false));
            // Two frames also show that nothing appears on a later update.
            Run(world, 2);
            Assert.Empty(All<RealmEnclaveBootstrapPending>(world));
            Assert.Empty(All<RealmGrassPatch>(world));
            Assert.Empty(All<RealmCaveBat>(world));
            Assert.Equal(0, Single<RealmEnclavePopulationStats>(world).GrassPatches);
        }
    }
}
