using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;

namespace NORREDOR.DOTS.Realm
{
    // One active LOD per instance.
    [BurstCompile]
    [WithNone(typeof(RealmCombatTarget))]
    [WithOptions(EntityQueryOptions.IgnoreComponentEnabledState)]
    public partial struct RealmRenderLodJob : IJobEntity
    {
        public float3 ViewReferencePosition;
        public float MidDistanceSq;
        public float CullDistanceSq;

        private void Execute(
            ref MaterialMeshInfo meshInfo,
            ref RealmRenderLod lod,
            EnabledRefRW<MaterialMeshInfo> renderEnabled,
            in LocalTransform transform)
        {
            // Squared distances are compared with squared thresholds, so no square root is taken;
            // callers must pass MidDistanceSq and CullDistanceSq already squared.
            var distanceSq = math.lengthsq(transform.Position - ViewReferencePosition);
            var isVisible = distanceSq <= CullDistanceSq;

            // Toggle instead of switching between material/special-material component
            // groups, which would migrate the entity to a new archetype every time it
            // crossed a cull boundary.
            renderEnabled.ValueRW = isVisible;
            if (!isVisible)
            {
                // Culled agents keep a Billboard level and their mesh info is left unchanged,
                // since nothing draws them while disabled.
                lod.Level = (byte)RealmRenderLodLevel.Billboard;
                return;
            }

            var lodLevel = (byte)(distanceSq <= MidDistanceSq
                ? RealmRenderLodLevel.Smooth
                : RealmRenderLodLevel.Low);

            lod.Level = lodLevel;
            // The LOD byte doubles as the mesh index, so the RealmRenderLodLevel values must match
            // the mesh order in the RenderMeshArray.
            meshInfo = MaterialMeshInfo.FromRenderMeshArrayIndices(lod.MaterialIndex, lodLevel);
        }
    }
}
