/*
 * Moves realm agents along their direction, updating them less often the farther they lie from a
 * view point, and turns back toward the origin any agent past the realm radius.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    public partial struct RealmAgentSimulationJob : IJobEntity
    {
        public float DeltaTime;
        public uint Tick;
        public float RealmRadiusSq;
        public float NearDistanceSq;
        public float MidDistanceSq;
        public float3 ViewReferencePosition;

        private void Execute(ref LocalTransform transform, ref RealmAgent agent, ref RealmSimulationTier tier)
        {
            var distanceToViewSq = math.lengthsq(transform.Position - ViewReferencePosition);
            tier.Value = distanceToViewSq <= NearDistanceSq
                ? RealmSimulationTier.Near
                : distanceToViewSq <= MidDistanceSq
                    ? RealmSimulationTier.Mid
                    : RealmSimulationTier.Far;

            var stride = tier.Value == RealmSimulationTier.Near ? 1u : tier.Value == RealmSimulationTier.Mid ? 2u : 8u;
            // Near runs every tick, mid every second tick and far every eighth; strides are powers
            // of two, so the mask takes Tick+Id modulo stride, and Id staggers agents across
            // ticks. Example: far, Tick 13, Id 3 gives 16 & 7 = 0, so the agent moves.
            if (((Tick + agent.Id) & (stride - 1u)) != 0u)
            {
                return;
            }

            // Scaling by stride covers the ticks this agent skipped.
            var compensatedDelta = DeltaTime * stride;
            transform.Position += agent.Direction * (agent.Speed * compensatedDelta);

            if (math.lengthsq(transform.Position) > RealmRadiusSq)
            {
                agent.Direction = math.normalizesafe(-transform.Position, new float3(0f, 0f, 1f));
            }
        }
    }
}
