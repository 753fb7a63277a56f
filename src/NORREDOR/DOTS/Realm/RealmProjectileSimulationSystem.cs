/*
 * Each fixed simulation step, schedules a parallel projectile job with the world's delta time and
 * the realm radius from the stress config singleton.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public partial struct RealmProjectileSimulationSystem : ISystem
    {
        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // Skips updates until the config singleton and at least one projectile exist, so
            // GetSingleton finds its config.
            state.RequireForUpdate<RealmStressConfig>();
            state.RequireForUpdate<RealmProjectile>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var config = SystemAPI.GetSingleton<RealmStressConfig>();

            var job = new RealmProjectileSimulationJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                RealmRadius = config.RealmRadius
            };

            state.Dependency = job.ScheduleParallel(state.Dependency);
        }
    }
}
