/*
 * Turns authoring settings into one config entity, then spawns the enclave's grass patches and
 * cave bats once, and each frame schedules grass interaction work. The baker clamps the settings
 * into RealmEnclaveConfig and adds a pending tag, zeroed stats and, if all four assets are set,
 * the render resources. The bootstrap system runs while the tag exists. It resolves a quality
 * budget, writes the resolved cull distance back, instantiates grass and bats from temporary
 * prefabs, records counts and removes the tag. Grass placement samples the terrain helpers, and
 * one seeded random stream feeds grass first and bats second.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

namespace NORREDOR.DOTS.Realm
{
	public sealed class RealmEnclaveAuthoring : MonoBehaviour
	{
		/// <summary>
		/// A seed of zero is raised to 1 during baking.
		/// </summary>
		[SerializeField] private uint seed = 46001;
		[SerializeField, Min(256)] private int grassPatchCount = RealmEnvironmentQuality.NativeGrassPatchCount;
		/// <summary>
		/// Kept no larger than grassPatchCount by both Configure and the baker.
		/// </summary>
		[SerializeField, Min(256)] private int webGrassPatchCount = RealmEnvironmentQuality.WebGrassPatchCount;
		[SerializeField, Min(8)] private int batCount = 96;
		[SerializeField, Min(0.5f)] private float grassInteractionRadius = 3.8f;
		[SerializeField, Min(10f)] private float grassCullDistance = RealmEnvironmentQuality.NativeGrassCullDistance;
		/// <summary>
		/// Baking clamps this between 10 and grassCullDistance.
		/// </summary>
		[SerializeField, Min(10f)] private float webGrassCullDistance = RealmEnvironmentQuality.WebGrassCullDistance;
		[SerializeField] private Mesh grassMesh;
		[SerializeField] private Mesh batMesh;
		[SerializeField] private Material grassMaterial;
		[SerializeField] private Material batMaterial;

		/// <summary>
		/// Sets counts and assets only; seed, radius and cull distances keep their serialized
		/// values, and null assets are accepted, which later makes baking skip render resources.
		/// </summary>
		public void Configure(
			int grassPatches,
			int bats,
			Mesh grassPatchMesh,
			Mesh caveBatMesh,
			Material grassPatchMaterial,
			Material caveBatMaterial,
			int webGrassPatches = RealmEnvironmentQuality.WebGrassPatchCount)
		{
			// Grass is clamped first so the web bound uses the clamped value, e.g. grassPatches
			// 300000 and webGrassPatches 200000 both end as 100000.
			grassPatchCount = math.clamp(grassPatches, 256, 100000);
			webGrassPatchCount = math.clamp(webGrassPatches, 256, grassPatchCount);
			batCount = math.clamp(bats, 8, 4096);
			grassMesh = grassPatchMesh;
			batMesh = caveBatMesh;
			grassMaterial = grassPatchMaterial;
			batMaterial = caveBatMaterial;
		}

		private sealed class Baker : Baker<RealmEnclaveAuthoring>
		{
			public override void Bake(RealmEnclaveAuthoring authoring)
			{
				Entity entity = GetEntity(TransformUsageFlags.None);
				// Clamping is repeated here because inspector edits bypass Configure and the Min
				// attributes enforce only lower bounds.
				AddComponent(entity, new RealmEnclaveConfig
				{
					Seed = math.max(1u, authoring.seed),
					GrassPatchCount = math.clamp(authoring.grassPatchCount, 256, 100000),
					BatCount = math.clamp(authoring.batCount, 8, 4096),
					GrassInteractionRadius = math.max(0.5f, authoring.grassInteractionRadius),
					GrassCullDistance = math.max(10f, authoring.grassCullDistance),
					WebGrassPatchCount = math.clamp(authoring.webGrassPatchCount, 256, authoring.grassPatchCount),
					WebGrassCullDistance = math.clamp(authoring.webGrassCullDistance, 10f, authoring.grassCullDistance)
				});
				// The pending tag is what the bootstrap system requires to update; stats start at
				// zero until spawning fills them.
				AddComponent(entity, new RealmEnclaveBootstrapPending());
				AddComponent(entity, new RealmEnclavePopulationStats());

				// With any asset missing, the entity still gets config and tag, and the bootstrap
				// removes the tag without spawning anything.
				if (authoring.grassMesh == null ||
					authoring.batMesh == null ||
					authoring.grassMaterial == null ||
					authoring.batMaterial == null)
				{
					return;
				}

				AddComponentObject(
					entity,
					new RealmEnclaveRenderResources
					{
						GrassMesh = authoring.grassMesh,
						BatMesh = authoring.batMesh,
						GrassMaterial = authoring.grassMaterial,
						BatMaterial = authoring.batMaterial
					});
			}
		}
	}

	/// <summary>
	/// Managed component; the bootstrap system packs materials and meshes as index 0 for grass and
	/// index 1 for bats.
	/// </summary>
	public sealed class RealmEnclaveRenderResources : IComponentData
	{
		public Mesh GrassMesh;
		public Mesh BatMesh;
		public Material GrassMaterial;
		public Material BatMaterial;
	}

	public static class RealmEnclaveTerrainMath
	{
		public static float SampleGroundHeight(float x, float z)
		{
			// Zero within radius 18, rising linearly to 1 at radius 90; at distance 54 the factor
			// is (54-18)/72 = 0.5, halving the 0.42 amplitude.
			float radial = math.saturate((math.sqrt(x * x + z * z) - 18f) / 72f);
			return math.sin(x * 0.045f) * math.cos(z * 0.04f) * 0.42f * radial;
		}

		public static bool IsGrassAllowed(float x, float z)
		{
			// The squared distance is compared against squared radii to avoid a square root.
			float distanceSquared = x * x + z * z;
			// Grass is confined to the ring between radius 14 and 72 before the exclusion discs
			// and strips below are applied.
			if (distanceSquared < 14f * 14f || distanceSquared > 72f * 72f)
			{
				return false;
			}

			if (math.lengthsq(new float2(x - 35f, z + 55f)) < 14f * 14f)
			{
				return false;
			}

			// A strip 14 units wide north of z 62, and below a strip around x 35 south of z -42.
			if (math.abs(x) < 7f && z > 62f)
			{
				return false;
			}

			if (math.abs(x - 35f) < 6f && z < -42f)
			{
				return false;
			}

			if (math.lengthsq(new float2(x + 45f, z - 18f)) < 15f * 15f)
			{
				return false;
			}

			if (math.lengthsq(new float2(x - 48f, z - 22f)) < 15f * 15f)
			{
				return false;
			}

			if (math.lengthsq(new float2(x, z - 62f)) < 14f * 14f)
			{
				return false;
			}

			return true;
		}

		public static float GrassDensity(float x, float z)
		{
			if (!IsGrassAllowed(x, z))
			{
				return 0f;
			}

			// The result is 0.62 plus a meadow term within ±0.32 and a gap term within ±0.16, so
			// allowed points get at least 0.14 and peaks above 1 saturate to 1.
			float meadowWave = math.sin(x * 0.17f + math.sin(z * 0.09f) * 1.7f) *
				math.cos(z * 0.14f - math.sin(x * 0.07f));
			float gapWave = math.sin((x + z) * 0.43f) * 0.16f;
			return math.saturate(0.62f + meadowWave * 0.32f + gapWave);
		}
	}

	[UpdateInGroup(typeof(InitializationSystemGroup))]
	public partial struct RealmEnclaveBootstrapSystem : ISystem
	{
		public void OnCreate(ref SystemState state)
		{
			state.RequireForUpdate<RealmEnclaveBootstrapPending>();
		}

		public void OnUpdate(ref SystemState state)
		{
			// Requires exactly one entity carrying the pending tag.
			Entity singletonEntity = SystemAPI.GetSingletonEntity<RealmEnclaveBootstrapPending>();
			RealmEnclaveConfig config = SystemAPI.GetComponent<RealmEnclaveConfig>(singletonEntity);
			// Removing the tag here makes the bootstrap a one-shot even without assets; stats stay
			// zero.
			if (!state.EntityManager.HasComponent<RealmEnclaveRenderResources>(singletonEntity))
			{
				state.EntityManager.RemoveComponent<RealmEnclaveBootstrapPending>(singletonEntity);
				return;
			}

			RealmEnclaveRenderResources resources = state.EntityManager.GetComponentObject<RealmEnclaveRenderResources>(singletonEntity);
			// Only the cull distance is written back into the config, so the interaction system
			// reads the resolved value; the patch count is passed straight to CreateGrass.
			RealmEnvironmentQualityBudget quality = RealmEnvironmentQuality.Resolve(
				config,
				Application.platform == RuntimePlatform.WebGLPlayer);
			config.GrassCullDistance = quality.GrassCullDistance;
			state.EntityManager.SetComponentData(singletonEntity, config);
			// Material and mesh arrays are index-aligned: grass uses pair (0,0), bats (1,1).
			RenderMeshArray renderMeshes = new RenderMeshArray(
				new[] { resources.GrassMaterial, resources.BatMaterial },
				new[] { resources.GrassMesh, resources.BatMesh });
			// Grass draws from this stream before bats, so changing the grass count shifts every
			// bat's placement.
			Unity.Mathematics.Random random = Unity.Mathematics.Random.CreateFromIndex(config.Seed);
			int grass = CreateGrass(ref state, config, quality.GrassPatchCount, renderMeshes, ref random);
			CreateBats(ref state, config, renderMeshes, ref random);
			state.EntityManager.SetComponentData(
				singletonEntity,
				new RealmEnclavePopulationStats
				{
					GrassPatches = grass,
					Bats = config.BatCount
				});
			state.EntityManager.RemoveComponent<RealmEnclaveBootstrapPending>(singletonEntity);
		}

		private static int CreateGrass(
			ref SystemState state,
			RealmEnclaveConfig config,
			int grassPatchCount,
			RenderMeshArray renderMeshes,
			ref Unity.Mathematics.Random random)
		{
			// A template entity is built once, bulk-instantiated and then destroyed, leaving only
			// the instances.
			Entity prefab = state.EntityManager.CreateEntity(
				typeof(LocalTransform),
				typeof(RealmGrassPatch));
			RenderMeshUtility.AddComponents(
				prefab,
				state.EntityManager,
				new RenderMeshDescription(
					UnityEngine.Rendering.ShadowCastingMode.Off,
					receiveShadows: false),
				renderMeshes,
				MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
			NativeArray<Entity> entities = new NativeArray<Entity>(
				grassPatchCount,
				Allocator.Temp);
			try
			{
				state.EntityManager.Instantiate(prefab, entities);
				state.EntityManager.DestroyEntity(prefab);

				// The returned count always equals grassPatchCount, including patches placed at
				// the fallback position.
				for (int index = 0; index < entities.Length; index++)
				{
					float3 position = FindGrassPosition(ref random);
					float baseYaw = random.NextFloat(0f, math.PI * 2f);
					float scale = random.NextFloat(0.65f, 1.35f);
					state.EntityManager.SetComponentData(
						entities[index],
						LocalTransform.FromPositionRotationScale(
							position,
							quaternion.RotateY(baseYaw),
							scale));
					// NextInt's upper bound is exclusive, so Variant is 0 to 3.
					state.EntityManager.SetComponentData(
						entities[index],
						new RealmGrassPatch
						{
							BaseYaw = baseYaw,
							Phase = random.NextFloat(0f, math.PI * 2f),
							Bend = 0f,
							BaseScale = scale,
							Variant = (byte)random.NextInt(0, 4)
						});
				}

				return entities.Length;
			}
			finally
			{
				entities.Dispose();
			}
		}

		private static float3 FindGrassPosition(ref Unity.Mathematics.Random random)
		{
			// Rejection sampling: up to 32 points in the ±88 square, each kept only when a uniform
			// draw does not exceed the local density.
			for (int attempt = 0; attempt < 32; attempt++)
			{
				float x = random.NextFloat(-88f, 88f);
				float z = random.NextFloat(-88f, 88f);
				float density = RealmEnclaveTerrainMath.GrassDensity(x, z);
				if (density <= 0f || random.NextFloat() > density)
				{
					continue;
				}

				return new float3(x, RealmEnclaveTerrainMath.SampleGroundHeight(x, z), z);
			}

			// Every patch that fails all 32 attempts lands on this one point, which passes the
			// grass exclusion checks.
			return new float3(20f, RealmEnclaveTerrainMath.SampleGroundHeight(20f, 20f), 20f);
		}

		private static void CreateBats(
			ref SystemState state,
			RealmEnclaveConfig config,
			RenderMeshArray renderMeshes,
			ref Unity.Mathematics.Random random)
		{
			Entity prefab = state.EntityManager.CreateEntity(
				typeof(LocalTransform),
				typeof(RealmCaveBat));
			RenderMeshUtility.AddComponents(
				prefab,
				state.EntityManager,
				new RenderMeshDescription(
					UnityEngine.Rendering.ShadowCastingMode.Off,
					receiveShadows: false),
				renderMeshes,
				MaterialMeshInfo.FromRenderMeshArrayIndices(1, 1));
			// The bat count comes from the config, not the quality budget.
			NativeArray<Entity> entities = new NativeArray<Entity>(config.BatCount, Allocator.Temp);
			try
			{
				state.EntityManager.Instantiate(prefab, entities);
				state.EntityManager.DestroyEntity(prefab);
				float3[] roosts =
				{
					new float3(0f, 7f, 116f),
					new float3(-24f, 6f, 150f),
					new float3(23f, 7f, 157f),
					new float3(0f, 8f, 176f)
				};

				for (int index = 0; index < entities.Length; index++)
				{
					// Bats are dealt round-robin over the four roosts; index 5 gets roost 1 at
					// (-24, 6, 150).
					float3 roost = roosts[index % roosts.Length];
					float phase = random.NextFloat(0f, math.PI * 2f);
					float radius = random.NextFloat(2.5f, 7.5f);
					// Starts on a circle of the chosen radius around the roost at angle phase,
					// with up to one unit of vertical jitter.
					float3 start = roost + new float3(math.cos(phase) * radius, random.NextFloat(-1f, 1f), math.sin(phase) * radius);
					state.EntityManager.SetComponentData(entities[index], LocalTransform.FromPositionRotationScale(start, quaternion.identity, random.NextFloat(0.45f, 0.9f)));
					state.EntityManager.SetComponentData(
						entities[index],
						new RealmCaveBat
						{
							Roost = roost,
							Radius = radius,
							AngularSpeed = random.NextFloat(0.7f, 1.9f) * ((index % 2) == 0 ? 1f : -1f),
							Phase = phase
						});
				}
			}
			finally
			{
				entities.Dispose();
			}
		}
	}

	[UpdateInGroup(typeof(SimulationSystemGroup))]
	[BurstCompile]
	public partial struct RealmGrassInteractionSystem : ISystem
	{
		[BurstCompile]
		public void OnCreate(ref SystemState state)
		{
			// Both singletons must exist; the config is baked, while the stress config comes from
			// elsewhere.
			state.RequireForUpdate<RealmEnclaveConfig>();
			state.RequireForUpdate<RealmStressConfig>();
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			RealmEnclaveConfig config = SystemAPI.GetSingleton<RealmEnclaveConfig>();
			RealmStressConfig stress = SystemAPI.GetSingleton<RealmStressConfig>();
			// The job's implicit parallel scheduling chains onto and replaces state.Dependency;
			// the view reference position stands in for the player, and elapsed time is narrowed
			// to float.
			new RealmGrassInteractionJob
			{
				PlayerPosition = stress.ViewReferencePosition,
				InteractionRadius = config.GrassInteractionRadius,
				CullDistance = config.GrassCullDistance,
				DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
				ElapsedTime = (float)state.WorldUnmanaged.Time.ElapsedTime
			}.ScheduleParallel();
		}
	}
}
