/*
 * Burst-compiled ECS code that tilts grass patches away from a player's position and, every
 * simulation frame, schedules a parallel cave-bat job. The grass job rebuilds each patch's
 * rotation from its stored yaw, bend and phase, and resets patches beyond the cull distance. The
 * bat system runs only once a RealmCaveBat entity exists.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    public partial struct RealmGrassInteractionJob : IJobEntity
    {
        public float3 PlayerPosition;
        public float InteractionRadius;
        public float CullDistance;
        public float DeltaTime;
        public float ElapsedTime;

        private void Execute(ref LocalTransform transform, ref RealmGrassPatch patch)
        {
            float2 delta = transform.Position.xz - PlayerPosition.xz;
            float distance = math.length(delta);
            if (distance > CullDistance)
            {
                patch.Bend = 0f;
                transform.Rotation = quaternion.RotateY(patch.BaseYaw);
                return;
            }

            // Example: radius 2 and distance 0.5 give proximity 0.75 and a target bend of 0.36.
            float proximity = math.saturate(1f - distance / InteractionRadius);
            float targetBend = proximity * 0.48f;
            // The bend rises at rate 15 but relaxes at 5, and saturate caps the blend at 1 on long
            // frames.
            patch.Bend = math.lerp(patch.Bend, targetBend, math.saturate(DeltaTime * (targetBend > patch.Bend ? 15f : 5f)));
            // A player exactly over the patch gives a zero delta, so the push direction falls back
            // to +z.
            float2 pushDirection = math.normalizesafe(delta, new float2(0f, 1f));
            float sway = math.sin(ElapsedTime * 1.35f + patch.Phase) * 0.035f;
            transform.Rotation = quaternion.EulerXYZ(new float3(
                patch.Bend * pushDirection.y + sway,
                patch.BaseYaw,
                -patch.Bend * pushDirection.x));
        }
    }

    [BurstCompile]
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public partial struct RealmCaveBatSystem : ISystem
    {
        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<RealmCaveBat>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Chaining onto Dependency orders the bat job after earlier scheduled work.
            state.Dependency = new RealmCaveBatJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                ElapsedTime = (float)state.WorldUnmanaged.Time.ElapsedTime
            }.ScheduleParallel(state.Dependency);
        }
    }
}
