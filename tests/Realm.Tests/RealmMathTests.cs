/*
 * Checks the pure helpers behind player locomotion, enclave navigation, treasure rules, world
 * layout, environment quality and terrain, calling each directly with fixed inputs and no world or
 * scene. Expected values are either closed forms computed in the test, such as the square root of
 * 2gh or an exponential blend angle, or boundary rows in theories, so that each row pins one side
 * of a threshold. AssertVector compares vectors component by component.
 */
using System;
using System.Collections.Generic;
using NORREDOR.DOTS.Playable;
using NORREDOR.DOTS.Realm;
using UnityEngine;
using Xunit;
using Locomotion = NORREDOR.DOTS.Playable.RealmLocomotionMath;

namespace Realm.Tests
{
    public class RealmMathTests
    {
        [Fact]
        public void JumpVelocityFollowsTwoGhWithFlooredInputs()
        {
            // sqrt(2 × 2 × 9.81) = sqrt(39.24) ≈ 6.264.
            Assert.Equal(Math.Sqrt(2 * 2 * 9.81), Locomotion.CalculateJumpVelocity(2f, 9.81f), 3);
            // A negative height is floored, so the result is 0.
            Assert.Equal(0f, Locomotion.CalculateJumpVelocity(-1f, 9.81f));
            // Zero gravity is floored: sqrt(0.02) = sqrt(2 × 1 × 0.01), so gravity acts as 0.01
            // here.
            Assert.Equal(Math.Sqrt(0.02), Locomotion.CalculateJumpVelocity(1f, 0f), 3);
        }

        [Theory]
        [InlineData(9.9, 9.95, true)]
        [InlineData(9.8, 9.95, false)] // press older than the buffer
        [InlineData(9.9, 9.8, false)] // left the ground before the coyote window
        public void BufferedJumpNeedsBothWindows(double requestedAt, double groundedAt, bool expected)
        {
            // With now = 10, a 0.15 buffer and a 0.1 coyote window, the passing row has the press
            // 0.1 old and ground contact 0.05 old, both inside; each failing row is 0.2 old in one
            // window.
            Assert.Equal(expected, Locomotion.CanConsumeBufferedJump(10d, requestedAt, groundedAt, 0.15f, 0.1f));
        }

        [Theory]
        [InlineData(true, true, 6f, 5d, true)]
        [InlineData(false, true, 6f, 5d, false)]
        [InlineData(true, false, 6f, 5d, false)]
        [InlineData(true, true, 5.9f, 5d, false)]
        [InlineData(true, true, 6f, 4.9d, false)]
        public void SlideStartsOnlyGroundedSprintingFastAndOffCooldown(bool grounded, bool sprinting, float speed,
            double now, bool expected)
        {
            // The minimum speed is 6 and the last argument is 5. Speed 6 and time 5 sit on the
            // boundaries and pass, while 5.9 or 4.9 fall short.
            Assert.Equal(expected, Locomotion.CanStartSlide(grounded, sprinting, speed, 6f, now, 5d));
        }

        [Fact]
        public void SlideSpeedFallsLinearlyToZero()
        {
            // 10 − 4 × 2 = 2; at time 3, 10 − 12 = −2 is clamped to 0.
            Assert.Equal(2f, Locomotion.CalculateSlideSpeed(10f, 4f, 2f), 4);
            Assert.Equal(0f, Locomotion.CalculateSlideSpeed(10f, 4f, 3f));
        }

        [Fact]
        public void SlideSteeringBlendsOnTheHorizontalPlane()
        {
            // Both vectors are flattened to (1, 0, 0) and (0, 0, 1). With rate 5 and step 0.1 the
            // blend is 1 − e^−0.5 ≈ 0.393, turning the direction 0.393 × 90° ≈ 35° toward the
            // target.
            Vector3 steered = Locomotion.SteerSlideDirection(new Vector3(1f, 5f, 0f), new Vector3(0f, 3f, 2f), 5f, 0.1f);
            double angle = (1 - Math.Exp(-0.5)) * Math.PI / 2;
            AssertVector(new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)), steered);
            // With no current direction, the flattened target is taken directly.
            AssertVector(new Vector3(0f, 0f, 1f), Locomotion.SteerSlideDirection(Vector3.zero, new Vector3(0f, 1f, 4f), 5f, 0.1f));
            // A purely vertical target has no horizontal part, so the current direction is kept
            // after flattening and normalising.
            AssertVector(new Vector3(-1f, 0f, 0f), Locomotion.SteerSlideDirection(new Vector3(-3f, 1f, 0f), Vector3.up, 5f, 0.1f));
            // Both inputs zero yields zero instead of a normalised direction.
            AssertVector(Vector3.zero, Locomotion.SteerSlideDirection(Vector3.zero, Vector3.zero, 5f, 0.1f));
        }

        [Fact]
        public void ClampToRadiusPullsOnlyTheHorizontalPartBack()
        {
            // The horizontal length of (30, 40) is 50; scaling by 25 / 50 = 0.5 gives (15, 20)
            // while y stays 7.
            AssertVector(new Vector3(15f, 7f, 20f), RealmNavigationMath.ClampToRadius(new Vector3(30f, 7f, 40f), 25f));
            // A length of exactly 5 at radius 5 is left unchanged.
            AssertVector(new Vector3(3f, 7f, 4f), RealmNavigationMath.ClampToRadius(new Vector3(3f, 7f, 4f), 5f));
        }

        [Theory]
        [InlineData(0f, 0f, true)]
        [InlineData(0f, -90f, false)] // the basin strip inside the main circle
        [InlineData(20f, -90f, true)]
        [InlineData(11f, 100f, true)] // route lane only
        [InlineData(30f, 100f, false)]
        [InlineData(-18f, 140f, true)] // Arc Node only
        [InlineData(-33f, 181f, true)] // west causeway
        [InlineData(34f, 185f, true)] // east causeway
        [InlineData(0f, 244f, true)] // round end of the door capsule
        [InlineData(0f, 250f, false)]
        public void EnclaveShape(float x, float z, bool inside)
        {
            // y is fixed at 3 in every row.
            Assert.Equal(inside, RealmNavigationMath.IsInsideEnclave(new Vector3(x, 3f, z)));
        }

        [Fact]
        public void ConstrainKeepsThePreviousPositionForAStepOutside()
        {
            Vector3 previous = new Vector3(0f, 0f, 93f);
            // (30, 100) is outside the enclave, as the shape rows show, so the step is refused and
            // the previous position returned; a step that stays inside is returned as given.
            AssertVector(previous, RealmNavigationMath.ConstrainToEnclave(previous, new Vector3(30f, 0f, 100f)));
            AssertVector(new Vector3(0f, 0f, 93.5f), RealmNavigationMath.ConstrainToEnclave(previous, new Vector3(0f, 0f, 93.5f)));
        }

        [Fact]
        public void TreasureKeyTrimsIdsAndRefusesBlanks()
        {
            // Spaces and tabs around both ids are trimmed before the ids are joined into the key.
            Assert.Equal("nanores.local-treasure.v1.p.c", RealmLocalTreasureRules.BuildPersistenceKey(" p ", "c\t"));
            // Whitespace-only or null ids throw ArgumentException naming the offending parameter.
            Assert.Equal("profileId", Assert.Throws<ArgumentException>(() => RealmLocalTreasureRules.BuildPersistenceKey(" ", "c")).ParamName);
            Assert.Equal("chestId", Assert.Throws<ArgumentException>(() => RealmLocalTreasureRules.BuildPersistenceKey("p", null)).ParamName);
        }

        [Fact]
        public void TreasureRangeIgnoresHeightAndFloorsTheRange()
        {
            Vector3 chest = new Vector3(0f, 2f, 0f);
            // 40 units of height do not count, and 3.2 exactly on the range is inside.
            Assert.True(RealmLocalTreasureRules.IsWithinInteractionRange(chest + new Vector3(3.2f, 40f, 0f), chest, 3.2f));
            Assert.False(RealmLocalTreasureRules.IsWithinInteractionRange(chest + new Vector3(3.3f, 0f, 0f), chest, 3.2f));
            // A zero range is raised to a floor between 0.09 and 0.2, so a chest is still
            // reachable at 0.09.
            Assert.True(RealmLocalTreasureRules.IsWithinInteractionRange(chest + new Vector3(0.09f, 0f, 0f), chest, 0f));
            Assert.False(RealmLocalTreasureRules.IsWithinInteractionRange(chest + new Vector3(0.2f, 0f, 0f), chest, 0f));
        }

        [Fact]
        public void GatherableSpawnsLieNearTheirRoundRobinRouteAndRepeatPerSeed()
        {
            Vector3[][] routes =
            {
                new[] { new Vector3(0f, 0.4f, 94f), new Vector3(0f, 0.4f, 136f) },
                new[] { new Vector3(-8f, 0.4f, 151f), new Vector3(-58f, 0.4f, 211f) },
                new[] { new Vector3(9f, 0.4f, 154f), new Vector3(59f, 0.4f, 216f) },
                new[] { new Vector3(0f, 0.4f, 166f), new Vector3(0f, 0.4f, 231f) }
            };
            IReadOnlyList<Vector3> spawns = RealmCommunityWorldLayout.BuildGatherableSpawns(46003, 30);
            Assert.Equal(30, spawns.Count);
            for (int i = 0; i < spawns.Count; i++)
            {
                // Spawn i belongs to route i mod 4, so spawn 5 lies along the second route, from
                // (-8, 151) to (-58, 211).
                Vector3 start = routes[i % 4][0], end = routes[i % 4][1];
                Vector3 along = end - start;
                Vector3 offset = spawns[i] - start;
                // Projecting onto the route gives the fraction along it, and the length of the
                // remainder is the sideways distance.
                float progress = Vector3.Dot(offset, along) / along.sqrMagnitude;
                float side = (offset - along * progress).magnitude;
                // Spawns fall between 12% and 90% of the way along, within 5.2 sideways, at height
                // 0.4.
                Assert.InRange(progress, 0.1199f, 0.9001f);
                Assert.InRange(side, 0f, 5.201f);
                Assert.Equal(0.4f, spawns[i].y, 4);
            }
            // The same seed and count give an equal list, another seed gives a different one, and
            // a negative count gives an empty list.
            Assert.Equal(spawns, RealmCommunityWorldLayout.BuildGatherableSpawns(46003, 30));
            Assert.NotEqual(spawns, RealmCommunityWorldLayout.BuildGatherableSpawns(46004, 30));
            Assert.Empty(RealmCommunityWorldLayout.BuildGatherableSpawns(1, -2));
        }

        [Theory]
        [InlineData(100, 5f, 9000, 200f, false, 256, 10f)] // desktop floors
        [InlineData(18000, 125f, 0, 0f, true, 6500, 72f)] // browser defaults
        [InlineData(1000, 50f, 0, 0f, true, 1000, 50f)] // defaults capped by desktop
        [InlineData(18000, 125f, 100, 30f, true, 256, 30f)] // configured count floored
        [InlineData(2000, 40f, 5000, 90f, true, 2000, 40f)] // configured values capped by desktop
        public void EnvironmentQualityBudget(int grass, float cull, int webGrass, float webCull, bool web,
            int expectedCount, float expectedDistance)
        {
            // Desktop ignores the web fields and floors the count at 256 and the distance at 10.
            // Web uses its own values, falls back to 6500 and 72 when they are zero, caps both by
            // the desktop values and floors the count at 256. In row four, the web count 100 rises
            // to 256 while the distance 30 is kept.
            RealmEnvironmentQualityBudget budget = RealmEnvironmentQuality.Resolve(new RealmEnclaveConfig
            {
                GrassPatchCount = grass, GrassCullDistance = cull, WebGrassPatchCount = webGrass, WebGrassCullDistance = webCull
            }, web);
            // Web selects the balanced tier and a probe resolution of 64; desktop selects the high
            // tier and 128.
            Assert.Equal(web ? RealmEnvironmentQualityTier.WebBalanced : RealmEnvironmentQualityTier.NativeHigh, budget.Tier);
            Assert.Equal(expectedCount, budget.GrassPatchCount);
            Assert.Equal(expectedDistance, budget.GrassCullDistance);
            Assert.Equal(web ? 64 : 128, budget.ReflectionProbeResolution);
        }

        [Fact]
        public void GroundIsFlatNearTheCentreAndRisesToFullAmplitudeAt90()
        {
            // At (10, 10) the ground is flat.
            Assert.Equal(0f, RealmEnclaveTerrainMath.SampleGroundHeight(10f, 10f));
            // At x = 54 the wave sin(0.045x) has amplitude 0.21, half of the 0.42 reached by x =
            // 100.
            Assert.Equal(0.21 * Math.Sin(54 * 0.045), RealmEnclaveTerrainMath.SampleGroundHeight(54f, 0f), 4);
            Assert.Equal(0.42 * Math.Sin(100 * 0.045), RealmEnclaveTerrainMath.SampleGroundHeight(100f, 0f), 4);
        }

        [Theory]
        [InlineData(30f, 0f, true)]
        [InlineData(5f, 10f, false)] // inner clearing
        [InlineData(-60f, -45f, false)] // beyond radius 72
        [InlineData(35f, -55f, false)] // waterfall basin
        [InlineData(40.9f, -42.1f, false)] // basin outflow strip
        [InlineData(-45f, 18f, false)] // west spawn
        [InlineData(48f, 22f, false)] // east spawn
        [InlineData(0f, 55f, false)] // route mouth
        public void GrassExclusions(float x, float z, bool allowed)
        {
            Assert.Equal(allowed, RealmEnclaveTerrainMath.IsGrassAllowed(x, z));
        }

        [Fact]
        public void GrassDensityIsZeroWhereExcludedAndAtLeast014Elsewhere()
        {
            // A 2.5-unit grid from −80 to 80 gives 65 × 65 = 4225 samples, reaching past the
            // radius of 72.
            for (float x = -80f; x <= 80f; x += 2.5f)
            {
                for (float z = -80f; z <= 80f; z += 2.5f)
                {
                    float density = RealmEnclaveTerrainMath.GrassDensity(x, z);
                    // Allowed points need a density of at least 0.14, and excluded points must be
                    // exactly 0.
                    if (RealmEnclaveTerrainMath.IsGrassAllowed(x, z)) Assert.InRange(density, 0.1399f, 1f);
                    else Assert.Equal(0f, density);
                }
            }
        }

        /// <summary>
        /// Compares each component to three decimal places.
        /// </summary>
        private static void AssertVector(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 3);
            Assert.Equal(expected.y, actual.y, 3);
            Assert.Equal(expected.z, actual.z, 3);
        }
    }
}
