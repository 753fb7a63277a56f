/*
 * Refills resource nodes on each fixed simulation step: the system schedules a parallel job that
 * adds regeneration per second times the step's DeltaTime and caps the result at Capacity.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public partial struct RealmResourceRegenerationSystem : ISystem
    {
        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // The system does not update while no entity has a RealmResourceNode.
            state.RequireForUpdate<RealmResourceNode>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Passing and storing state.Dependency orders this job after earlier scheduled work
            // and lets later systems wait on it.
            state.Dependency = new RealmResourceRegenerationJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime
            }.ScheduleParallel(state.Dependency);
        }
    }

    [BurstCompile]
    public partial struct RealmResourceRegenerationJob : IJobEntity
    {
        public float DeltaTime;

        private void Execute(ref RealmResourceNode node)
        {
            // With capacity 100, amount 95, rate 10 and a 0.02 step, the amount becomes 95.2; from
            // 99.9 the min clamps to 100.
            node.AvailableAmount = math.min(node.Capacity, node.AvailableAmount + (node.RegenerationPerSecond * DeltaTime));
        }
    }
}
