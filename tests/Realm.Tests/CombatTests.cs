/*
 * Exercises LocalRealmCombatAuthority, which judges fire requests against a single target and
 * returns a RealmFireResult with a decision code, the damage dealt and a snapshot of the target.
 * Every request is built by Shot, so each test changes only the field it is checking. The
 * authority keeps state between calls, so the order of Submit calls in each test matters. The
 * cadence, duplicate and tick rules are each shown to apply to refused shots as well as accepted
 * ones. Further tests cover the ray-sphere helper, reset timing, a player's area pulse and tuning
 * validation.
 */
using NORREDOR.DOTS.Combat;
using UnityEngine;
using Xunit;
using Code = NORREDOR.DOTS.Combat.RealmCombatDecisionCode;

namespace Realm.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// The only id the authority is built to accept. Shots aimed at 8 or 9 are refused as
        /// unknown targets, and the tests use them to push refusals through the other rules.
        /// </summary>
        private const uint TargetId = 7;
        private static readonly Vector3 Eye = new Vector3(0f, 1f, 0f);
        /// <summary>
        /// Ahead sits 10 units straight along +z from Eye at the same height, so the default
        /// forward direction points at it and the geometry checks pass unless a test bends them.
        /// </summary>
        private static readonly Vector3 Ahead = new Vector3(0f, 1f, 10f);

        /// <summary>
        /// The defaults give a valid shot: an origin equal to the reference point, a unit forward
        /// direction and no obstruction. Every test passes its own sequence, tick and time, because
        /// the authority refuses repeated sequences, ticks that do not rise and shots too close
        /// together in time.
        /// </summary>
        private static RealmFireRequest Shot(ulong sequence, uint tick, double time, uint target = TargetId,
            Vector3? direction = null, Vector3? reference = null, bool obstructed = false) =>
            new RealmFireRequest(1, sequence, tick, target, time, Eye, direction ?? Vector3.forward,
                reference ?? Eye, Ahead, obstructed);

        /// <summary>
        /// Each test takes a fresh authority, because every result depends on everything submitted
        /// before it.
        /// </summary>
        private static LocalRealmCombatAuthority NewAuthority() =>
            new LocalRealmCombatAuthority(TargetId, RealmCombatTuning.Default);

        [Fact]
        public void FiveTwentyDamageHitsDefeatTheTargetAndLaterShotsAreRefused()
        {
            var authority = NewAuthority();
            // Health falls 100, 80, 60, 40, 20, 0 across the loop, so only the fifth hit (i == 4)
            // reports Defeated.
            for (int i = 0; i < 5; i++)
            {
                RealmFireResult result = authority.Submit(Shot((ulong)i + 1, (uint)i + 1, i * 0.3d));
                Assert.Equal(Code.AcceptedHit, result.Code);
                Assert.Equal(20, result.Damage);
                Assert.Equal(80 - i * 20, result.Target.CurrentHealth);
                Assert.Equal(i == 4, result.Target.Defeated);
                // ConfirmationSequence echoes the request's own sequence, here 1 to 5.
                Assert.Equal((ulong)i + 1, result.ConfirmationSequence);
            }
            // Revision counts the five changes made to the target.
            Assert.Equal(5u, authority.Target.Revision);
            // A later shot that is otherwise valid is still refused once health is zero, yet its
            // sequence 6 is confirmed.
            RealmFireResult late = authority.Submit(Shot(6, 6, 5d));
            Assert.Equal(Code.RejectedDefeatedTarget, late.Code);
            Assert.Equal(6ul, late.ConfirmationSequence);
        }

        [Fact]
        public void CadenceCountsOnlyAcceptedShotsHitsAndMissesAlike()
        {
            var authority = NewAuthority();
            Assert.True(authority.Submit(Shot(1, 1, 10d)).Hit);
            // 10.29 is 0.29 s after the accepted shot at 10, which is short of the required
            // interval.
            Assert.Equal(Code.RejectedCadence, authority.Submit(Shot(2, 2, 10.29d)).Code);
            // The refused shot did not move the clock: 0.3 s after the first shot passes.
            Assert.Equal(Code.AcceptedHit, authority.Submit(Shot(3, 3, 10.3d)).Code);
            // A direction along -z points away from the target. The shot is accepted as a miss and
            // leaves health at 60 after the two hits.
            RealmFireResult miss = authority.Submit(Shot(4, 4, 10.6d, direction: new Vector3(0f, 0f, -1f)));
            Assert.Equal(Code.AcceptedMiss, miss.Code);
            Assert.Equal(60, miss.Target.CurrentHealth);
            // 10.8 is only 0.2 s after the accepted miss, so a miss restarts the interval just as
            // a hit does.
            Assert.Equal(Code.RejectedCadence, authority.Submit(Shot(5, 5, 10.8d)).Code);
        }

        [Fact]
        public void SequencesAreRefusedAgainWhileRetainedEvenAfterARefusal()
        {
            var authority = NewAuthority();
            Assert.True(authority.Submit(Shot(1, 1, 0d)).Hit);
            RealmFireResult duplicate = authority.Submit(Shot(1, 2, 1d));
            Assert.Equal(Code.RejectedDuplicate, duplicate.Code);
            Assert.Equal(80, duplicate.Target.CurrentHealth);
            // Sequence 2 is refused because target 8 is unknown, but it is still recorded. The
            // same sequence aimed at the real target is therefore a duplicate.
            Assert.Equal(Code.RejectedUnknownTarget, authority.Submit(Shot(2, 3, 2d, target: 8)).Code);
            Assert.Equal(Code.RejectedDuplicate, authority.Submit(Shot(2, 4, 3d)).Code);
            // 512 sequences are retained: 1..512 still hold sequence 1, the 513th pushes it out.
            for (ulong sequence = 3; sequence <= 512; sequence++)
                authority.Submit(Shot(sequence, (uint)sequence + 10, 4d, target: 8));
            // Sequences 3..512 were all refused for target 8 but still retained, and their ticks
            // rose from 13 to 522. Tick 600 therefore passes the rising-tick rule, and only the
            // sequence stops this shot.
            Assert.Equal(Code.RejectedDuplicate, authority.Submit(Shot(1, 600, 5d)).Code);
            authority.Submit(Shot(513, 601, 5d, target: 8));
            // Once 513 has pushed sequence 1 out, it counts as new again. The refused duplicate at
            // tick 600 did not re-record it, and health is still 80, so the hit lands.
            Assert.Equal(Code.AcceptedHit, authority.Submit(Shot(1, 602, 6d)).Code);
        }

        [Fact]
        public void TicksMustRiseAndARefusedShotStillAdvancesThem()
        {
            var authority = NewAuthority();
            // Tick 5 becomes the latest tick.
            Assert.True(authority.Submit(Shot(1, 5, 0d)).Accepted);
            Assert.Equal(Code.RejectedStale, authority.Submit(Shot(2, 5, 1d)).Code);
            Assert.Equal(Code.RejectedStale, authority.Submit(Shot(3, 4, 1d)).Code);
            // Target 9 is unknown, so the shot is refused, but its tick 10 is still recorded as
            // the latest.
            Assert.Equal(Code.RejectedUnknownTarget, authority.Submit(Shot(4, 10, 1d, target: 9)).Code);
            // Tick 9 is below the refused shot's tick 10, so it is stale even though it is above
            // the last accepted tick 5.
            Assert.Equal(Code.RejectedStale, authority.Submit(Shot(5, 9, 2d)).Code);
            // Sequences 1 to 6 are all distinct and the times respect the interval, so the tick
            // alone decides each of these results.
            Assert.Equal(Code.AcceptedHit, authority.Submit(Shot(6, 11, 2d)).Code);
        }

        /// <summary>
        /// The rows sit on either side of each limit. An origin 2 units from the reference passes
        /// and 2.01 fails. A direction of length 1.005 (squared 1.010) passes, while the squared
        /// lengths in the row comments fail.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 2f, 1f, false, Code.AcceptedHit)] // origin exactly at tolerance
        [InlineData(0f, 0f, 2.01f, 1f, false, Code.RejectedOrigin)]
        [InlineData(0f, 0f, 0f, 1.005f, false, Code.AcceptedHit)]
        [InlineData(0f, 0f, 0f, 1.015f, false, Code.RejectedDirection)] // squared 1.030
        [InlineData(0f, 0f, 0f, 0.985f, false, Code.RejectedDirection)] // squared 0.970
        [InlineData(0f, 0f, 0f, 1f, true, Code.RejectedObstruction)]
        public void OriginDirectionAndObstructionAreChecked(float refX, float refY, float refZ, float directionLength,
            bool obstructed, Code expected)
        {
            var authority = NewAuthority();
            RealmFireResult result = authority.Submit(Shot(1, 1, 0d, direction: new Vector3(0f, 0f, directionLength),
                reference: Eye + new Vector3(refX, refY, refZ), obstructed: obstructed));
            Assert.Equal(expected, result.Code);
            // Only an accepted hit takes 20 from the starting 100. Every refusal leaves health
            // untouched.
            Assert.Equal(expected == Code.AcceptedHit ? 80 : 100, authority.Target.CurrentHealth);
        }

        [Fact]
        public void ResetRestoresHealthOnlyAfterDefeatAndTheDelay()
        {
            var authority = NewAuthority();
            // A target that is still alive cannot be reset, however late the call.
            Assert.False(authority.TryReset(100d));
            // Hits at times 1 to 5 defeat the target, with the fifth landing at time 5.
            for (int i = 0; i < 5; i++) authority.Submit(Shot((ulong)i + 1, (uint)i + 1, 1d + i));
            Assert.True(authority.Target.Defeated);
            // Reset opens 3 s after that last hit: 7.99 is too early and 8 is exactly on time.
            Assert.False(authority.TryReset(7.99d));
            Assert.True(authority.TryReset(8d));
            Assert.Equal(100, authority.Target.CurrentHealth);
            Assert.False(authority.Target.Defeated);
            // Five hits plus the reset make six revisions.
            Assert.Equal(6u, authority.Target.Revision);
            Assert.False(authority.TryReset(100d));
            // Sequence 6, tick 6 and time 9 all follow on from the earlier shots, so the restored
            // target takes an ordinary hit.
            Assert.Equal(Code.AcceptedHit, authority.Submit(Shot(6, 6, 9d)).Code);
        }

        /// <summary>
        /// The ray starts at the origin and runs along +z toward a sphere of radius 1.25, with a
        /// range of 80. The reported distance is to the entry point, the center's z minus 1.25: 10
        /// - 1.25 = 8.75 and 81 - 1.25 = 79.75. A ray starting inside the sphere reports 0. For 82
        /// the entry point is 80.75, past the range, so the ray misses, and every miss reports the
        /// range, 80.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 10f, true, 8.75f)]
        [InlineData(1.3f, 0f, 10f, false, 80f)] // passes beside the sphere
        [InlineData(0f, 0f, -10f, false, 80f)] // behind the origin
        [InlineData(0f, 0f, 0.5f, true, 0f)] // origin inside the sphere
        [InlineData(0f, 0f, 81f, true, 79.75f)]
        [InlineData(0f, 0f, 82f, false, 80f)] // entry point beyond range
        public void RaySphereIntersection(float x, float y, float z, bool hit, float distance)
        {
            Assert.Equal(hit, LocalRealmCombatAuthority.TryRaySphereIntersection(Vector3.zero, Vector3.forward,
                new Vector3(x, y, z), 1.25f, 80f, out float measured));
            Assert.Equal(distance, measured, 3);
        }

        [Fact]
        public void PlayerPulseDodgesOnlyHorizontallyAndCapsDamage()
        {
            // The player starts at 50 health.
            var player = new RealmPlayerCombatState(50);
            Vector3 aim = new Vector3(4f, 0f, 4f);
            // The two points are 3.01 apart along x, just over the radius of 3, so the pulse
            // misses.
            RealmEnemyPulseResult dodged = player.ResolvePulse(aim, aim + new Vector3(3.01f, 0f, 0f), 3f, 30);
            Assert.False(dodged.Hit);
            Assert.Equal(50, player.CurrentHealth);
            // These points differ by 10 in y and 3 in z. Only the horizontal 3 counts, which
            // equals the radius, so the pulse hits for 30 and leaves 20.
            RealmEnemyPulseResult jumped = player.ResolvePulse(aim, aim + new Vector3(0f, 10f, 3f), 3f, 30);
            Assert.True(jumped.Hit);
            Assert.Equal(30, jumped.Damage);
            // A full 30-point pulse finds only 20 health, so the reported damage is capped at 20
            // and the player is defeated.
            RealmEnemyPulseResult capped = player.ResolvePulse(aim, aim, 3f, 30);
            Assert.Equal(20, capped.Damage);
            Assert.True(capped.Defeated);
            Assert.Equal(0, player.CurrentHealth);
            // A defeated player takes no further hits or damage but is still reported as defeated.
            RealmEnemyPulseResult afterDefeat = player.ResolvePulse(aim, aim, 3f, 30);
            Assert.False(afterDefeat.Hit);
            Assert.Equal(0, afterDefeat.Damage);
            Assert.True(afterDefeat.Defeated);
        }

        /// <summary>
        /// Each row spoils one field of the default tuning. Damage is refused both at 0 and at 101.
        /// </summary>
        [Theory]
        [InlineData("health", 0d)]
        [InlineData("damage", 0d)]
        [InlineData("damage", 101d)]
        [InlineData("interval", 0d)]
        [InlineData("range", 1.25d)]
        [InlineData("radius", 0d)]
        [InlineData("origin", 0d)]
        [InlineData("reset", 0d)]
        public void TuningValidationRefusesEachBadField(string field, double value)
        {
            RealmCombatTuning tuning = RealmCombatTuning.Default;
            // The default passes with a null error, so each failure below comes from the single
            // field the row changed.
            Assert.True(tuning.Validate(out string none));
            Assert.Null(none);
            switch (field)
            {
                case "health": tuning.TargetMaxHealth = (int)value; break;
                case "damage": tuning.DamagePerHit = (int)value; break;
                case "interval": tuning.MinimumFireIntervalSeconds = value; break;
                case "range": tuning.MaximumRange = (float)value; break;
                case "radius": tuning.TargetRadius = (float)value; break;
                case "origin": tuning.OriginTolerance = (float)value; break;
                case "reset": tuning.TargetResetSeconds = value; break;
            }
            Assert.False(tuning.Validate(out string error));
            // A refusal must name its reason.
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
