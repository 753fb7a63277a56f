/*
 * Burst job that moves each projectile by velocity times DeltaTime and counts down its lifetime;
 * callers set DeltaTime and RealmRadius before scheduling.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    public partial struct RealmProjectileSimulationJob : IJobEntity
    {
        public float DeltaTime;
        public float RealmRadius;

        private void Execute(ref LocalTransform transform, ref RealmProjectile projectile)
        {
            transform.Position += projectile.Velocity * DeltaTime;
            projectile.RemainingLifetime -= DeltaTime;
            // Squared length is compared to squared radius, so no square root is taken; with
            // radius 10, any squared distance over 100 resets the projectile to the origin with 3
            // seconds.
            if (projectile.RemainingLifetime <= 0f || math.lengthsq(transform.Position) > (RealmRadius * RealmRadius))
            {
                transform.Position = float3.zero;
                projectile.RemainingLifetime = 3f;
            }
        }
    }
}
