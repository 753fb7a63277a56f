/*
 * Once per fixed simulation step, reads the stress config singleton, advances a tick counter and
 * schedules a parallel agent job, passing it distance thresholds that are squared once here.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public partial struct RealmAgentSimulationSystem : ISystem
    {
        /// <summary>
        /// Persists across updates and is incremented before each job, so the first job sees 1.
        /// </summary>
        private uint tick;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // Update is skipped until these exist, so GetSingleton below finds a config.
            state.RequireForUpdate<RealmStressConfig>();
            state.RequireForUpdate<RealmAgent>();

            tick = 0;
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var config = SystemAPI.GetSingleton<RealmStressConfig>();

            tick++;

            var job = new RealmAgentSimulationJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                Tick = tick,
                RealmRadiusSq = config.RealmRadius * config.RealmRadius,
                NearDistanceSq = config.NearDistance * config.NearDistance,
                MidDistanceSq = config.MidDistance * config.MidDistance,
                ViewReferencePosition = config.ViewReferencePosition
            };

            // Chaining on Dependency orders this job after earlier jobs.
            state.Dependency = job.ScheduleParallel(state.Dependency);
        }
    }
}
