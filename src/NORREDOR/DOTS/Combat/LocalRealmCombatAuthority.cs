/*
 * Decides whether each player shot at a single fixed target is accepted and whether it hits, and
 * separately resolves enemy pulses against the local player's health. LocalRealmCombatAuthority
 * runs each RealmFireRequest through an ordered chain of checks: duplicate sequence, stale tick,
 * target id, defeat, cadence, origin, direction and obstruction. A ray–sphere test follows, and
 * the call returns a RealmFireResult carrying an immutable RealmCombatTargetSnapshot. Retained
 * sequences, counters and target health persist between calls, so results depend on the order of
 * submissions. Once the target is defeated, no further hits land until TryReset succeeds after the
 * reset delay. RealmPlayerCombatState keeps the player's side on its own, with a horizontal dodge
 * test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NORREDOR.DOTS.Combat
{
    /// <summary>Local fixed-target combat tuning.</summary>
    [Serializable]
    public struct RealmCombatTuning
    {
        /// <summary>
        /// Starting and reset health of the target; Validate requires it to be positive and at
        /// least DamagePerHit.
        /// </summary>
        public int TargetMaxHealth;
        public int DamagePerHit;
        /// <summary>
        /// Minimum time since the last accepted shot; misses count as accepted shots too.
        /// </summary>
        public double MinimumFireIntervalSeconds;
        /// <summary>
        /// Measured from the ray origin to the point where the ray enters the target sphere, not to
        /// the sphere's center.
        /// </summary>
        public float MaximumRange;
        public float TargetRadius;
        /// <summary>
        /// Largest allowed distance between a request's Origin and its PlayerReferencePosition.
        /// </summary>
        public float OriginTolerance;
        /// <summary>
        /// Delay after defeat before TryReset can succeed.
        /// </summary>
        public double TargetResetSeconds;

        /// <summary>Normal Realm combat budget: five accepted hits at twenty damage.</summary>
        public static RealmCombatTuning Default => new RealmCombatTuning
        {
            TargetMaxHealth = 100,
            DamagePerHit = 20,
            MinimumFireIntervalSeconds = 0.30d,
            MaximumRange = 80.0f,
            TargetRadius = 1.25f,
            OriginTolerance = 2.0f,
            TargetResetSeconds = 3.0d
        };

        /// <summary>
        /// Checks run in a fixed order and report only the first failure; error is null exactly
        /// when true is returned. The constructor calls this, so no authority is built from tuning
        /// that fails these rules.
        /// </summary>
        public bool Validate(out string error)
        {
            if (TargetMaxHealth <= 0) { error = "Target health must be positive."; return false; }
            if (DamagePerHit <= 0 || DamagePerHit > TargetMaxHealth) { error = "Damage must be positive and no greater than target health."; return false; }
            if (MinimumFireIntervalSeconds <= 0d) { error = "Fire interval must be positive."; return false; }
            // The radius and the gap between radius and range must both be positive; radius 1.25
            // with range 1.25 fails here.
            if (MaximumRange <= TargetRadius || TargetRadius <= 0f) { error = "Range must exceed the positive target radius."; return false; }
            if (OriginTolerance <= 0f) { error = "Origin tolerance must be positive."; return false; }
            if (TargetResetSeconds <= 0d) { error = "Target reset time must be positive."; return false; }
            error = null;
            return true;
        }
    }

    /// <summary>A player's single attempted shot, including its emitted ray.</summary>
    public readonly struct RealmFireRequest
    {
        public RealmFireRequest(ulong playerId, ulong sequence, uint clientTick, uint targetId,
            double authorityTimeSeconds, Vector3 origin, Vector3 direction,
            Vector3 playerReferencePosition, Vector3 targetPosition, bool obstructed)
        {
            PlayerId = playerId;
            Sequence = sequence;
            ClientTick = clientTick;
            TargetId = targetId;
            AuthorityTimeSeconds = authorityTimeSeconds;
            Origin = origin;
            Direction = direction;
            PlayerReferencePosition = playerReferencePosition;
            TargetPosition = targetPosition;
            Obstructed = obstructed;
        }

        public ulong PlayerId { get; }
        public ulong Sequence { get; }
        public uint ClientTick { get; }
        public uint TargetId { get; }
        public double AuthorityTimeSeconds { get; }
        public Vector3 Origin { get; }
        public Vector3 Direction { get; }
        public Vector3 PlayerReferencePosition { get; }
        public Vector3 TargetPosition { get; }
        public bool Obstructed { get; }
    }

    /// <summary>Immutable target projection.</summary>
    public readonly struct RealmCombatTargetSnapshot
    {
        public RealmCombatTargetSnapshot(uint targetId, int maxHealth, int currentHealth, bool defeated, uint revision)
        {
            TargetId = targetId;
            MaxHealth = maxHealth;
            CurrentHealth = currentHealth;
            Defeated = defeated;
            Revision = revision;
        }

        public uint TargetId { get; }
        public int MaxHealth { get; }
        public int CurrentHealth { get; }
        public bool Defeated { get; }
        public uint Revision { get; }
    }

    /// <summary>
    /// Accepted is true only for AcceptedMiss and AcceptedHit. Damage is non-zero only when Hit is
    /// true, because a live target has positive health and DamagePerHit is positive. Target shows
    /// the target after the decision.
    /// </summary>
    public readonly struct RealmFireResult
    {
        public RealmFireResult(RealmCombatDecisionCode code, ulong requestSequence, ulong confirmationSequence,
            bool accepted, bool hit, int damage, RealmCombatTargetSnapshot target)
        {
            Code = code;
            RequestSequence = requestSequence;
            ConfirmationSequence = confirmationSequence;
            Accepted = accepted;
            Hit = hit;
            Damage = damage;
            Target = target;
        }

        public RealmCombatDecisionCode Code { get; }
        public ulong RequestSequence { get; }
        public ulong ConfirmationSequence { get; }
        public bool Accepted { get; }
        public bool Hit { get; }
        public int Damage { get; }
        public RealmCombatTargetSnapshot Target { get; }
    }

    /// <summary>
    /// Local authority for accepted fire and defeat resolution against a single target.
    /// Target health is changed only through submitted requests.
    /// </summary>
    public sealed class LocalRealmCombatAuthority : IRealmCombatAuthority
    {
        /// <summary>
        /// Once 512 newer sequences have been recorded, an old sequence is forgotten first-in,
        /// first-out and is no longer treated as a duplicate.
        /// </summary>
        private const int RetainedSequenceLimit = 512;
        private readonly RealmCombatTuning tuning;
        private readonly uint targetId;
        private readonly HashSet<ulong> processedSequences = new HashSet<ulong>();
        private readonly Queue<ulong> processedSequenceOrder = new Queue<ulong>();
        private int currentHealth;
        private uint targetRevision;
        /// <summary>
        /// Zero means no tick has been seen yet, which switches off the staleness check for the
        /// next request.
        /// </summary>
        private uint lastClientTick;
        /// <summary>
        /// Incremented exactly once per Submit call on every outcome, duplicates included, so each
        /// result gets a distinct, increasing confirmation number.
        /// </summary>
        private ulong confirmationSequence;
        /// <summary>
        /// Starts at negative infinity so the first shot always clears the cadence check.
        /// </summary>
        private double lastAcceptedFireTime = double.NegativeInfinity;
        /// <summary>
        /// Negative infinity while the target is not defeated; otherwise the authority time of the
        /// killing hit.
        /// </summary>
        private double defeatedAt = double.NegativeInfinity;

        /// <summary>
        /// Validates before assigning, so bad tuning or a target id of zero throws before any state
        /// is set; the target starts at full health with revision zero.
        /// </summary>
        public LocalRealmCombatAuthority(uint targetId, RealmCombatTuning tuning)
        {
            if (!tuning.Validate(out string error)) throw new ArgumentException(error, nameof(tuning));
            if (targetId == 0) throw new ArgumentOutOfRangeException(nameof(targetId));
            this.targetId = targetId;
            this.tuning = tuning;
            currentHealth = tuning.TargetMaxHealth;
        }

        public RealmCombatTuning Tuning => tuning;
        public RealmCombatTargetSnapshot Target => Snapshot();

        /// <summary>
        /// The first failing check decides the code. The sequence is recorded before any other
        /// check, so a request rejected for staleness, cadence or anything else still uses up its
        /// sequence, and a resend comes back RejectedDuplicate. The tick is also stored before the
        /// target and later checks, so a rejected request still advances lastClientTick.
        /// </summary>
        public RealmFireResult Submit(RealmFireRequest request)
        {
            if (processedSequences.Contains(request.Sequence))
                return Reject(RealmCombatDecisionCode.RejectedDuplicate, request.Sequence);
            RetainSequence(request.Sequence);
            // A tick equal to the last one is stale too: after tick 40, ticks 40 and 39 are
            // rejected and 41 passes.
            if (request.ClientTick <= lastClientTick && lastClientTick != 0)
                return Reject(RealmCombatDecisionCode.RejectedStale, request.Sequence);
            lastClientTick = request.ClientTick;
            if (request.TargetId != targetId) return Reject(RealmCombatDecisionCode.RejectedUnknownTarget, request.Sequence);
            if (Target.Defeated) return Reject(RealmCombatDecisionCode.RejectedDefeatedTarget, request.Sequence);
            // The microsecond slack absorbs floating-point error at the boundary. With the last
            // accepted shot at 10.0 and a 0.30 interval, 10.2999995 passes because the sum is
            // 0.3000005, while 10.25 is rejected.
            if (request.AuthorityTimeSeconds - lastAcceptedFireTime + 0.000001d < tuning.MinimumFireIntervalSeconds)
                return Reject(RealmCombatDecisionCode.RejectedCadence, request.Sequence);
            // Compares squared values to avoid a square root; with the default tolerance of 2, the
            // origin must lie within 2 units of the reference position.
            if ((request.Origin - request.PlayerReferencePosition).sqrMagnitude >
                tuning.OriginTolerance * tuning.OriginTolerance)
                return Reject(RealmCombatDecisionCode.RejectedOrigin, request.Sequence);
            // The 0.98 to 1.02 band of the squared length accepts a direction length of about
            // 0.99 to 1.01.
            float directionLengthSquared = request.Direction.sqrMagnitude;
            if (directionLengthSquared < 0.98f || directionLengthSquared > 1.02f)
                return Reject(RealmCombatDecisionCode.RejectedDirection, request.Sequence);
            // The authority does not test obstruction itself; it only reads the flag the caller
            // supplies.
            if (request.Obstructed) return Reject(RealmCombatDecisionCode.RejectedObstruction, request.Sequence);

            // From here on the shot is accepted: cadence and the confirmation counter advance even
            // if the ray then misses.
            lastAcceptedFireTime = request.AuthorityTimeSeconds;
            ++confirmationSequence;
            // On a miss, health and revision stay unchanged.
            if (!RayIntersectsSphere(request.Origin, request.Direction, request.TargetPosition,
                    tuning.TargetRadius, tuning.MaximumRange))
                return new RealmFireResult(RealmCombatDecisionCode.AcceptedMiss, request.Sequence,
                    confirmationSequence, true, false, 0, Snapshot());

            // Clamping keeps health from going negative, so Defeated, which tests for exactly
            // zero, becomes true on the finishing hit; with the default tuning, health goes 100,
            // 80, 60, 40, 20, 0.
            int damage = Math.Min(tuning.DamagePerHit, currentHealth);
            currentHealth -= damage;
            ++targetRevision;
            if (currentHealth == 0) defeatedAt = request.AuthorityTimeSeconds;
            return new RealmFireResult(RealmCombatDecisionCode.AcceptedHit, request.Sequence,
                confirmationSequence, true, true, damage, Snapshot());
        }

        /// <summary>
        /// Fails while the target still has health, or until TargetResetSeconds have passed since
        /// defeat. Defeated at 12.0 with a 3.0 delay, a call at 14.9 returns false. A call at 15.0
        /// restores full health, bumps the revision and clears defeatedAt.
        /// </summary>
        public bool TryReset(double authorityTimeSeconds)
        {
            if (currentHealth > 0 || authorityTimeSeconds - defeatedAt < tuning.TargetResetSeconds) return false;
            currentHealth = tuning.TargetMaxHealth;
            ++targetRevision;
            defeatedAt = double.NegativeInfinity;
            return true;
        }

        /// <summary>
        /// Assumes a unit-length direction; the direction band in Submit keeps requests close to
        /// that.
        /// </summary>
        public static bool RayIntersectsSphere(Vector3 origin, Vector3 normalizedDirection,
            Vector3 center, float radius, float maximumRange) =>
            TryRaySphereIntersection(origin, normalizedDirection, center, radius, maximumRange, out _);

        /// <summary>
        /// Projects the center onto the ray to get the squared perpendicular distance, then steps
        /// back half a chord to find the entry point. With the origin at zero, direction (0,0,1),
        /// center at z 10 and radius 1.25, the distance is 8.75. On a miss, distance is set to
        /// maximumRange.
        /// </summary>
        public static bool TryRaySphereIntersection(Vector3 origin, Vector3 normalizedDirection,
            Vector3 center, float radius, float maximumRange, out float distance)
        {
            Vector3 toCenter = center - origin;
            float projected = Vector3.Dot(toCenter, normalizedDirection);
            float centerDistanceSquared = toCenter.sqrMagnitude - projected * projected;
            float radiusSquared = radius * radius;
            // A center behind the origin counts as a miss even when the origin lies inside the
            // sphere.
            if (projected < 0f || centerDistanceSquared > radiusSquared)
            {
                distance = maximumRange;
                return false;
            }

            float halfChord = Mathf.Sqrt(Mathf.Max(0f, radiusSquared - centerDistanceSquared));
            // An origin inside the sphere gives a negative entry value, which is clamped to 0 and
            // counts as an immediate hit.
            distance = Mathf.Max(0f, projected - halfChord);
            // With range 80 and the example above, a center at z 81 still hits at 79.75, while one
            // at z 85 misses at 83.75.
            if (distance > maximumRange)
            {
                distance = maximumRange;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every rejection uses up a confirmation number and reports the current, unchanged target.
        /// </summary>
        private RealmFireResult Reject(RealmCombatDecisionCode code, ulong requestSequence)
        {
            ++confirmationSequence;
            return new RealmFireResult(code, requestSequence, confirmationSequence, false, false, 0, Snapshot());
        }

        /// <summary>
        /// Defeated is derived from health being exactly zero, so it clears as soon as TryReset
        /// refills health.
        /// </summary>
        private RealmCombatTargetSnapshot Snapshot() => new RealmCombatTargetSnapshot(
            targetId, tuning.TargetMaxHealth, currentHealth, currentHealth == 0, targetRevision);

        /// <summary>
        /// The set answers duplicate lookups and the queue records insertion order; trimming from
        /// the queue's front keeps both at no more than RetainedSequenceLimit entries.
        /// </summary>
        private void RetainSequence(ulong sequence)
        {
            processedSequences.Add(sequence);
            processedSequenceOrder.Enqueue(sequence);
            while (processedSequenceOrder.Count > RetainedSequenceLimit)
                processedSequences.Remove(processedSequenceOrder.Dequeue());
        }
    }

    /// <summary>Outcome of an enemy pulse resolved against the local player's health.</summary>
    public readonly struct RealmEnemyPulseResult
    {
        public RealmEnemyPulseResult(bool hit, bool defeated, int damage, int currentHealth)
        {
            Hit = hit;
            Defeated = defeated;
            Damage = damage;
            CurrentHealth = currentHealth;
        }

        public bool Hit { get; }
        public bool Defeated { get; }
        public int Damage { get; }
        public int CurrentHealth { get; }
    }

    /// <summary>
    /// Player health that only pulses reduce and Reset restores; Defeated means health is exactly
    /// zero.
    /// </summary>
    public sealed class RealmPlayerCombatState
    {
        public RealmPlayerCombatState(int maximumHealth)
        {
            if (maximumHealth <= 0) throw new ArgumentOutOfRangeException(nameof(maximumHealth));
            MaximumHealth = maximumHealth;
            CurrentHealth = maximumHealth;
        }

        public int MaximumHealth { get; }
        public int CurrentHealth { get; private set; }
        public bool Defeated => CurrentHealth == 0;

        /// <summary>A pulse aimed at a locked position hits unless the player has moved beyond the horizontal dodge radius.</summary>
        public RealmEnemyPulseResult ResolvePulse(Vector3 lockedAimPosition, Vector3 currentPlayerPosition,
            float dodgeRadius, int damage)
        {
            // Arguments are validated before the defeat check, so bad input throws even for a
            // defeated player.
            if (dodgeRadius <= 0f) throw new ArgumentOutOfRangeException(nameof(dodgeRadius));
            if (damage <= 0) throw new ArgumentOutOfRangeException(nameof(damage));
            // A defeated player takes no further damage; the result reports Defeated with Hit
            // false.
            if (Defeated) return new RealmEnemyPulseResult(false, true, 0, CurrentHealth);
            Vector3 planarDelta = currentPlayerPosition - lockedAimPosition;
            // Height is ignored. With the aim locked at the origin, the player at (3, 5, 0) and a
            // dodge radius of 2.5, the test compares 9 against 6.25, so the pulse is dodged
            // despite the vertical gap.
            planarDelta.y = 0f;
            if (planarDelta.sqrMagnitude > dodgeRadius * dodgeRadius)
                return new RealmEnemyPulseResult(false, false, 0, CurrentHealth);

            // Damage is clamped to remaining health, so health never goes below zero.
            int applied = Math.Min(damage, CurrentHealth);
            CurrentHealth -= applied;
            return new RealmEnemyPulseResult(true, Defeated, applied, CurrentHealth);
        }

        public void Reset() => CurrentHealth = MaximumHealth;
        /// <summary>
        /// Any mode other than FirstPerson switches to FirstPerson.
        /// </summary>
        public static RealmCameraMode Toggle(RealmCameraMode current) =>
            current == RealmCameraMode.FirstPerson
                ? RealmCameraMode.TightThirdPerson
                : RealmCameraMode.FirstPerson;
    }
}
