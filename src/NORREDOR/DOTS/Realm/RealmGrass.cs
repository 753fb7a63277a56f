/*
 * Drives three jobs: a Burst job that flies bats in circles around their roosts with a bobbing
 * wing beat, a resolver that picks grass counts, grass cull distance and reflection probe
 * resolution for native or browser runs, and a MonoBehaviour that profiles frame times. The
 * profiler waits for a single population stats entity, trims the spawned agents, projectiles and
 * resource nodes to the requested tier, and discards 120 warmup frames. It then records 600 frame
 * times, writes a JSON summary or failure file, and quits with exit code 0 or 1.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace NORREDOR.DOTS.Realm
{
    [BurstCompile]
    public partial struct RealmCaveBatJob : IJobEntity
    {
        /// <summary>
        /// DeltaTime advances each bat's own phase, while ElapsedTime is a clock shared by every
        /// bat for the wing beat.
        /// </summary>
        public float DeltaTime;
        public float ElapsedTime;

        void Execute(ref LocalTransform transform, ref RealmCaveBat bat)
        {
            // Phase is in radians and is never wrapped; for example, AngularSpeed 2 with DeltaTime
            // 0.016 adds 0.032, and a negative speed flies the circle the other way.
            bat.Phase += bat.AngularSpeed * DeltaTime;
            // Global time at 9 rad/s plus three times the bat's own phase keeps bats that share a
            // clock from beating in step.
            float wingBeat = math.sin(ElapsedTime * 9.0f + bat.Phase * 3.0f);
            // Traces a circle of Radius in the XZ plane around Roost, bobbing up to 1.15 units up
            // or down with the wing beat.
            float3 position = bat.Roost + new float3(
                math.cos(bat.Phase) * bat.Radius,
                wingBeat * 1.15f,
                math.sin(bat.Phase) * bat.Radius);
            // (-sin, cos) is the derivative of the circle's (cos, sin), so this is the tangent of
            // travel, tilted slightly by the wing beat; the sign flip faces the bat along its
            // actual direction.
            float3 direction = new float3(
                -math.sin(bat.Phase),
                wingBeat * 0.08f,
                math.cos(bat.Phase)) * math.sign(bat.AngularSpeed);

            transform.Position = position;
            // With AngularSpeed 0 the direction is a zero vector, and LookRotationSafe then falls
            // back to the identity rotation.
            transform.Rotation = quaternion.LookRotationSafe(direction, math.up());
        }
    }

    /// <summary>
    /// Immutable result of RealmEnvironmentQuality.Resolve, carrying the chosen tier and its limits
    /// together.
    /// </summary>
    public readonly struct RealmEnvironmentQualityBudget
    {
        public RealmEnvironmentQualityBudget(
            RealmEnvironmentQualityTier tier,
            int grassPatchCount,
            float grassCullDistance,
            int reflectionProbeResolution)
        {
            Tier = tier;
            GrassPatchCount = grassPatchCount;
            GrassCullDistance = grassCullDistance;
            ReflectionProbeResolution = reflectionProbeResolution;
        }

        public RealmEnvironmentQualityTier Tier { get; }
        public int GrassPatchCount { get; }
        public float GrassCullDistance { get; }
        public int ReflectionProbeResolution { get; }
    }

    public static class RealmEnvironmentQuality
    {
        public const int NativeGrassPatchCount = 18000;
        /// <summary>
        /// Browser defaults, used only when the config gives no positive web value, and still
        /// capped by the desktop values.
        /// </summary>
        public const int WebGrassPatchCount = 6500;
        public const float NativeGrassCullDistance = 125.0f;
        public const float WebGrassCullDistance = 72.0f;

        public static RealmEnvironmentQualityBudget Resolve(
            RealmEnclaveConfig config,
            bool webRuntime)
        {
            // Floors keep the budget usable even if the config holds zero or negative values.
            int desktopCount = math.max(256, config.GrassPatchCount);
            float desktopDistance = math.max(10.0f, config.GrassCullDistance);
            if (!webRuntime)
            {
                return new RealmEnvironmentQualityBudget(
                    RealmEnvironmentQualityTier.NativeHigh,
                    desktopCount,
                    desktopDistance,
                    128);
            }

            // Example: desktop 4000 patches; a web setting of 100 clamps up to 256; no web setting
            // gives min(6500, 4000) = 4000. Clamping is valid because desktopCount is at least
            // 256.
            int browserCount = config.WebGrassPatchCount > 0
                ? math.clamp(config.WebGrassPatchCount, 256, desktopCount)
                : math.min(WebGrassPatchCount, desktopCount);
            float browserDistance = config.WebGrassCullDistance > 0.0f
                ? math.min(config.WebGrassCullDistance, desktopDistance)
                : math.min(WebGrassCullDistance, desktopDistance);
            return new RealmEnvironmentQualityBudget(
                RealmEnvironmentQualityTier.WebBalanced,
                browserCount,
                browserDistance,
                64);
        }
    }

    public sealed class RealmLocalProfileRunner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Frames are skipped after the population is ready so startup spikes stay out of the
        /// samples.
        /// </summary>
        const int WarmupFrameCount = 120;
        const int SampleFrameCount = 600;

        /// <summary>
        /// Sized to the sample count; the script disables itself at the last slot, so the index
        /// stays in range.
        /// </summary>
        readonly float[] frameMilliseconds = new float[SampleFrameCount];
        int framesWaitingForPopulation;
        int warmupFrames;
        int sampleFrames;
        /// <summary>
        /// Zero means the population has not been accepted yet; Update keeps polling until it
        /// becomes nonzero.
        /// </summary>
        int entityCount;
        /// <summary>
        /// Requested total entity count, read once in Awake.
        /// </summary>
        int tier;

        void Awake()
        {
            // Uncapped frame rate and no vsync make frame times reflect work rather than display
            // waits; a fixed windowed 1280x720 keeps runs comparable.
            UnityEngine.QualitySettings.vSyncCount = 0;
            UnityEngine.Application.targetFrameRate = -1;
            UnityEngine.Application.runInBackground = true;
            UnityEngine.Screen.SetResolution(1280, 720, false);
            tier = ReadTierFromCommandLine(10000);
        }

        void Update()
        {
            // If trimming leaves a total of zero, entityCount stays zero and the run ends in the
            // timeout failure.
            if (entityCount == 0)
            {
                TryReadPopulation();
                framesWaitingForPopulation++;
                // Waits about 1200 frames for a single RealmPopulationStats entity and a spawned
                // population, then writes a failure file and exits with code 1.
                if (entityCount == 0 && framesWaitingForPopulation > 1200)
                {
                    WriteFailureAndQuit("MMO DOTS population was not ready after 1200 frames.");
                }
                return;
            }

            if (warmupFrames < WarmupFrameCount)
            {
                warmupFrames++;
                return;
            }

            // Unscaled time keeps Time.timeScale from distorting the measured frame cost.
            frameMilliseconds[sampleFrames] = UnityEngine.Time.unscaledDeltaTime * 1000.0f;
            sampleFrames++;
            if (sampleFrames == SampleFrameCount)
            {
                WriteSuccessAndQuit();
                // Sampling ends here, even where the quit request is ignored or deferred.
                enabled = false;
            }
        }

        void TryReadPopulation()
        {
            var world = World.DefaultGameObjectInjectionWorld;
            // Returning leaves entityCount at zero, so the next Update tries again.
            if (world == null || !world.IsCreated)
            {
                return;
            }

            using var query = world.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<RealmPopulationStats>());
            // Zero or several stats entities both count as not ready.
            if (query.CalculateEntityCount() != 1)
            {
                return;
            }

            Entity entity = query.GetSingletonEntity();
            RealmPopulationStats stats = query.GetSingleton<RealmPopulationStats>();
            // When the spawned population differs from the requested tier, the excess is destroyed
            // and the stats are rewritten with what remains.
            if (stats.Total != tier)
            {
                // Running jobs are finished first so the entity destruction below does not overlap
                // work still scheduled on them.
                world.EntityManager.CompleteAllTrackedJobs();
                // Ten percent each for projectiles and resources, the rest agents: tier 10000
                // gives 1000, 1000 and 8000; tier 5 gives 0, 0 and 5 through integer division.
                int projectiles = tier / 10;
                int resources = tier / 10;
                int agents = tier - projectiles - resources;
                // Trimming only removes entities, so a kind with fewer spawned than wanted keeps
                // its real count, and Total can end up below the tier.
                agents = TrimPopulation<RealmAgent>(world.EntityManager, agents);
                projectiles = TrimPopulation<RealmProjectile>(world.EntityManager, projectiles);
                resources = TrimPopulation<RealmResourceNode>(world.EntityManager, resources);
                stats = new RealmPopulationStats
                {
                    Agents = agents,
                    Projectiles = projectiles,
                    ResourceNodes = resources,
                    Total = agents + projectiles + resources
                };
                world.EntityManager.SetComponentData(entity, stats);
            }

            // Runs once per accepted population; a nonzero total ends the waiting branch in
            // Update.
            entityCount = stats.Total;
        }

        static int TrimPopulation<T>(EntityManager entityManager, int desiredCount)
            where T : unmanaged, IComponentData
        {
            // The Temp array and the query are both disposed by using when the method returns.
            using var query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<T>());
            using NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            // Keeps the first desiredCount entities in query order and destroys the rest; a
            // desired count at or above the current count destroys nothing. Returns how many are
            // kept.
            for (int i = desiredCount; i < entities.Length; i++)
            {
                entityManager.DestroyEntity(entities[i]);
            }
            return System.Math.Min(desiredCount, entities.Length);
        }

        void WriteSuccessAndQuit()
        {
            // Sorting in place turns the percentile and maximum into index reads; the mean does
            // not depend on order.
            System.Array.Sort(frameMilliseconds);
            double total = 0.0;
            for (int i = 0; i < frameMilliseconds.Length; i++)
            {
                total += frameMilliseconds[i];
            }
            double averageMilliseconds = total / frameMilliseconds.Length;
            var result = new ProfileResult
            {
                Project = "MMO",
                Tier = tier,
                EntityCount = entityCount,
                WarmupFrames = WarmupFrameCount,
                SampleFrames = SampleFrameCount,
                AverageFrameMilliseconds = averageMilliseconds,
                P95FrameMilliseconds = frameMilliseconds[
                    (int)(frameMilliseconds.Length * 0.95f) - 1],
                MaximumFrameMilliseconds = frameMilliseconds[frameMilliseconds.Length - 1],
                MeanFramesPerSecond = averageMilliseconds > 0.0
                    ? 1000.0 / averageMilliseconds
                    : 0.0,
                TotalAllocatedBytes = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong(),
                MonoUsedBytes = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong(),
                UnityVersion = UnityEngine.Application.unityVersion,
                DeviceModel = UnityEngine.SystemInfo.deviceModel,
                GraphicsDeviceName = UnityEngine.SystemInfo.graphicsDeviceName,
                TimestampUtc = System.DateTime.UtcNow.ToString("O")
            };
            WriteResult(UnityEngine.JsonUtility.ToJson(result, true));
            // Logs a fixed marker line with tier, entity count and mean milliseconds to three
            // decimals.
            UnityEngine.Debug.Log($"TELTAVO_DOTS_PROFILE_COMPLETE MMO tier={tier} entities={entityCount} averageMs={averageMilliseconds:F3}");
            // Exit code 0 marks success and 1 marks failure, matching WriteFailureAndQuit.
            UnityEngine.Application.Quit(0);
        }

        void WriteFailureAndQuit(string error)
        {
            var failure = new ProfileFailure
            {
                Project = "MMO",
                Tier = tier,
                Error = error,
                TimestampUtc = System.DateTime.UtcNow.ToString("O")
            };
            WriteResult(UnityEngine.JsonUtility.ToJson(failure, true));
            UnityEngine.Debug.LogError(error);
            UnityEngine.Application.Quit(1);
        }

        static void WriteResult(string json)
        {
            // An output argument sets the path; otherwise the file goes under persistentDataPath.
            // A missing folder is created, and an existing file is overwritten.
            string path = ReadArgument("-teltavo-profile-output=");
            if (string.IsNullOrWhiteSpace(path))
            {
                path = System.IO.Path.Combine(
                    UnityEngine.Application.persistentDataPath,
                    "teltavo-mmo-dots-profile.json");
            }

            string directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            System.IO.File.WriteAllText(path, json);
        }

        /// <summary>
        /// Values are clamped to 1..100000, so 250000 becomes 100000; a missing or non-numeric
        /// value gives the fallback, because TryParse fails on null.
        /// </summary>
        static int ReadTierFromCommandLine(int fallback)
        {
            string value = ReadArgument("-teltavo-dots-tier=");
            return int.TryParse(value, out int parsed)
                ? UnityEngine.Mathf.Clamp(parsed, 1, 100000)
                : fallback;
        }

        /// <summary>
        /// The first argument starting with the prefix, ignoring case, wins; its remainder may be
        /// empty, and null means no such argument.
        /// </summary>
        static string ReadArgument(string prefix)
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i].StartsWith(
                    prefix,
                    System.StringComparison.OrdinalIgnoreCase))
                {
                    return arguments[i].Substring(prefix.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// JsonUtility writes the public fields of this serializable class, and the field names
        /// become the JSON keys.
        /// </summary>
        [System.Serializable]
        sealed class ProfileResult
        {
            public string Project;
            public int Tier;
            public int EntityCount;
            public int WarmupFrames;
            public int SampleFrames;
            public double AverageFrameMilliseconds;
            public float P95FrameMilliseconds;
            public float MaximumFrameMilliseconds;
            public double MeanFramesPerSecond;
            public long TotalAllocatedBytes;
            public long MonoUsedBytes;
            public string UnityVersion;
            public string DeviceModel;
            public string GraphicsDeviceName;
            public string TimestampUtc;
        }

        [System.Serializable]
        sealed class ProfileFailure
        {
            public string Project;
            public int Tier;
            public string Error;
            public string TimestampUtc;
        }
    }
}
