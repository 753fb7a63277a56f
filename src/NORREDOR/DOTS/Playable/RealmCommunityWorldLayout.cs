/*
 * Holds the fixed coordinates of the co-op arena and generates spots for gatherables. The hit
 * struct is an immutable record of one hit's outcome; its health, maximum, defeat flag and
 * position line up with the arguments RealmCombatTargetPresentation.Present takes. The static
 * layout exposes fixed enemy spawns, the hall centre and radius, and the contribution point.
 * BuildGatherableSpawns scatters a seeded, repeatable set of points along four route segments.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NORREDOR.DOTS.Playable
{
    /// <summary>
    /// Every value is set once in the constructor and cannot change after that.
    /// </summary>
    public readonly struct RealmCommunityHitPresentation
    {
        public RealmCommunityHitPresentation(
            bool hit,
            bool defeated,
            int damage,
            int health,
            int maximumHealth,
            int experienceAwarded,
            Vector3 position)
        {
            Hit = hit;
            Defeated = defeated;
            Damage = damage;
            Health = health;
            MaximumHealth = maximumHealth;
            ExperienceAwarded = experienceAwarded;
            Position = position;
        }

        public bool Hit { get; }
        public bool Defeated { get; }
        public int Damage { get; }
        public int Health { get; }
        public int MaximumHealth { get; }
        public int ExperienceAwarded { get; }
        public Vector3 Position { get; }
    }

    /// <summary>
    /// Authored co-op arena map: spawn routes, central rally hall and shared objective.
    /// </summary>
    public static class RealmCommunityWorldLayout
    {
        /// <summary>
        /// There are eighteen points, all at height 1.1.
        /// </summary>
        private static readonly Vector3[] EnemySpawnPoints =
        {
            new Vector3(-45f, 1.1f, 18f), new Vector3(-39f, 1.1f, 27f),
            new Vector3(48f, 1.1f, 22f), new Vector3(42f, 1.1f, 31f),
            new Vector3(-10f, 1.1f, 66f), new Vector3(10f, 1.1f, 70f),
            new Vector3(-9f, 1.1f, 106f), new Vector3(9f, 1.1f, 116f),
            new Vector3(-14f, 1.1f, 146f), new Vector3(13f, 1.1f, 154f),
            new Vector3(-29f, 1.1f, 171f), new Vector3(-46f, 1.1f, 194f),
            new Vector3(29f, 1.1f, 176f), new Vector3(48f, 1.1f, 202f),
            new Vector3(-6f, 1.1f, 190f), new Vector3(7f, 1.1f, 214f),
            new Vector3(-54f, 1.1f, 207f), new Vector3(55f, 1.1f, 212f)
        };

        /// <summary>
        /// Each read returns the same array, not a copy.
        /// </summary>
        public static IReadOnlyList<Vector3> EnemySpawns => EnemySpawnPoints;
        public static Vector3 GatheringHallCenter => new Vector3(0f, 0f, 150f);
        public static float GatheringHallRadius => 22f;
        public static Vector3 ContributionPoint => new Vector3(0f, 0.25f, -77f);

        public static IReadOnlyList<Vector3> BuildGatherableSpawns(int seed, int count)
        {
            // Each route is a start and end point. The array is rebuilt on every call.
            var routes = new[]
            {
                new[] { new Vector3(0f, 0.4f, 94f), new Vector3(0f, 0.4f, 136f) },
                new[] { new Vector3(-8f, 0.4f, 151f), new Vector3(-58f, 0.4f, 211f) },
                new[] { new Vector3(9f, 0.4f, 154f), new Vector3(59f, 0.4f, 216f) },
                new[] { new Vector3(0f, 0.4f, 166f), new Vector3(0f, 0.4f, 231f) }
            };
            // The same seed and count always give the same list, because each point draws exactly
            // two random values in a fixed order.
            var random = new System.Random(seed);
            // A negative count would throw as a list capacity, so Max clamps it. The loop then
            // does not run and the list comes back empty.
            var spawns = new List<Vector3>(System.Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                // Points cycle through the routes in turn: indices 0 to 3 use routes 0 to 3, and
                // index 4 goes back to route 0.
                var route = routes[i % routes.Length];
                // Limiting progress to 0.12–0.9 keeps points away from both ends of a route.
                float progress = Mathf.Lerp(0.12f, 0.9f, (float)random.NextDouble());
                Vector3 routePoint = Vector3.Lerp(route[0], route[1], progress);
                Vector3 forward = (route[1] - route[0]).normalized;
                // This gives the horizontal direction at right angles to the route. For route 0 it
                // is (1,0,0), so at progress 0.5 with an offset of 2 the point is (2, 0.4, 115).
                Vector3 lateral = Vector3.Cross(Vector3.up, forward).normalized;
                float sideOffset = Mathf.Lerp(-5.2f, 5.2f, (float)random.NextDouble());
                spawns.Add(routePoint + lateral * sideOffset);
            }
            return spawns;
        }
    }
}
