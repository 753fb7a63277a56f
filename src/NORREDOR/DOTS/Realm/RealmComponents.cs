/*
 * Declares the ECS component data for the realm. This covers the stress population of agents,
 * projectiles and resource nodes with its configuration and counts, plus simulation tier and
 * render LOD. It also holds the combat target's health and colour, empty tags marking pending
 * bootstraps, the local profile request, and the enclave's grass, bats, configuration and counts.
 * All are unmanaged IComponentData structs holding only blittable fields, so they live in entity
 * chunks.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace NORREDOR.DOTS.Realm
{
    public struct RealmAgent : IComponentData
    {
        public uint Id;
        public float3 Direction;
        public float Speed;
    }

    public struct RealmSimulationTier : IComponentData
    {
        /// <summary>
        /// Tiers are byte constants rather than an enum, matching the byte Value; a
        /// zero-initialised component is Near.
        /// </summary>
        public const byte Near = 0;
        public const byte Mid = 1;
        public const byte Far = 2;

        public byte Value;
    }

    public struct RealmStressConfig : IComponentData
    {
        public uint Seed;
        public int AgentCount;
        public int ProjectileCount;
        public int ResourceNodeCount;
        public float RealmRadius;
        public float NearDistance;
        public float MidDistance;
        public float3 ViewReferencePosition;
        public float VisualCullDistance;
        public byte HideCombatTargetProxy;
    }

    public struct RealmProjectile : IComponentData
    {
        public uint Id;
        public float3 Velocity;
        public float RemainingLifetime;
    }

    public struct RealmResourceNode : IComponentData
    {
        public uint Id;
        public float AvailableAmount;
        public float Capacity;
        public float RegenerationPerSecond;
    }

    public struct RealmRenderLod : IComponentData
    {
        public byte MaterialIndex;
        /// <summary>
        /// Holds a RealmRenderLodLevel as a byte; a zero-initialised component is Smooth.
        /// </summary>
        public byte Level;
    }

    // Smooth and Low are the near and mid mesh indices of the RenderMeshArray.
    public enum RealmRenderLodLevel : byte
    {
        Smooth = 0,
        Low = 1,
        Billboard = 2
    }

    public struct RealmCombatTarget : IComponentData
    {
        public uint TargetId;
        public int MaxHealth;
        public int CurrentHealth;
        public uint Revision;
        /// <summary>
        /// Stored as a byte rather than bool; a freshly added target reads 0 here.
        /// </summary>
        public byte Defeated;
    }

    // The combat target's _BaseColor material property.
    public struct RealmCombatTargetBaseColor : IComponentData
    {
        public float4 Value;
    }

    public struct RealmPopulationStats : IComponentData
    {
        public int Agents;
        public int Projectiles;
        public int ResourceNodes;
        public int Total;
    }

    /// <summary>
    /// Carries no data: only the tag's presence on an entity matters, so queries can match on it.
    /// </summary>
    public struct RealmBootstrapPending : IComponentData
    {
    }

    /// <summary>
    /// Carries no data and is matched by presence alone, separate from the stress bootstrap tag.
    /// </summary>
    public struct RealmEnclaveBootstrapPending : IComponentData
    {
    }

    public struct RealmLocalProfileTag : IComponentData
    {
        public int RequestedTier;
    }

    public struct RealmGrassPatch : IComponentData
    {
        public float BaseYaw;
        public float Phase;
        public float Bend;
        public float BaseScale;
        public byte Variant;
    }

    public struct RealmCaveBat : IComponentData
    {
        public float3 Roost;
        public float Radius;
        public float AngularSpeed;
        public float Phase;
    }

    public struct RealmEnclaveConfig : IComponentData
    {
        public uint Seed;
        public int GrassPatchCount;
        public int BatCount;
        public float GrassInteractionRadius;
        public float GrassCullDistance;
        /// <summary>
        /// The web grass count and cull distance are kept apart from the native pair, so each
        /// quality tier has its own values.
        /// </summary>
        public int WebGrassPatchCount;
        public float WebGrassCullDistance;
    }

    public struct RealmEnclavePopulationStats : IComponentData
    {
        public int GrassPatches;
        public int Bats;
    }

    public enum RealmEnvironmentQualityTier
    {
        /// <summary>
        /// NativeHigh is 0, so an unset tier value is NativeHigh.
        /// </summary>
        NativeHigh,
        WebBalanced
    }
}
