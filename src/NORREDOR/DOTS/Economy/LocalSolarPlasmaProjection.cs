/*
 * Accumulates a local, non-canonical Solar Plasma total from award envelopes, applying each award
 * at most once. Apply validates an envelope in a fixed order, then keys it by award id and by
 * ticket id. An identical replay is reported as a duplicate without changing the total, while a
 * conflicting reuse of the award id or the ticket id is rejected. All reads and writes go through
 * one lock. Every decision carries a fresh immutable snapshot of the total and the number of
 * distinct awards applied.
 */
using System;
using System.Collections.Generic;

namespace NORREDOR.DOTS.Economy
{
    /// <summary>Minimal local award envelope. Its raw value is client projection data, not canonical SPL.</summary>
    public sealed class LocalSolarPlasmaAwardEnvelope
    {
        public LocalSolarPlasmaAwardEnvelope(
            string awardId,
            string ticketId,
            long amountRaw,
            string policyVersion,
            string outcomeDigest,
            bool isLocalSimulationOnly)
        {
            AwardId = awardId;
            TicketId = ticketId;
            AmountRaw = amountRaw;
            PolicyVersion = policyVersion;
            OutcomeDigest = outcomeDigest;
            IsLocalSimulationOnly = isLocalSimulationOnly;
        }

        public string AwardId { get; }
        public string TicketId { get; }
        public long AmountRaw { get; }
        public string PolicyVersion { get; }
        public string OutcomeDigest { get; }
        public bool IsLocalSimulationOnly { get; }
    }

    /// <summary>Immutable local-only Solar Plasma projection state.</summary>
    public sealed class LocalSolarPlasmaProjectionSnapshot
    {
        internal LocalSolarPlasmaProjectionSnapshot(long rawSolarPlasma, int appliedAwards)
        {
            RawSolarPlasma = rawSolarPlasma;
            AppliedAwards = appliedAwards;
        }

        public long RawSolarPlasma { get; }
        public int AppliedAwards { get; }

        /// <summary>
        /// Constant; snapshots from this projection are never canonical.
        /// </summary>
        public bool IsCanonical => false;
    }

    /// <summary>Rejected awards include the unchanged local snapshot.</summary>
    public sealed class LocalProjectionDecision
    {
        /// <summary>
        /// Applied decisions have an empty ErrorCode, and rejected ones always have Duplicate
        /// false.
        /// </summary>
        private LocalProjectionDecision(bool success, bool duplicate, string errorCode, LocalSolarPlasmaProjectionSnapshot snapshot)
        {
            Success = success;
            Duplicate = duplicate;
            ErrorCode = errorCode;
            Snapshot = snapshot;
        }

        public bool Success { get; }
        public bool Duplicate { get; }
        public string ErrorCode { get; }
        public LocalSolarPlasmaProjectionSnapshot Snapshot { get; }

        public static LocalProjectionDecision Applied(
            LocalSolarPlasmaProjectionSnapshot snapshot,
            bool duplicate) =>
            new LocalProjectionDecision(true, duplicate, string.Empty, snapshot);

        public static LocalProjectionDecision Rejected(
            string errorCode,
            LocalSolarPlasmaProjectionSnapshot snapshot) =>
            new LocalProjectionDecision(false, false, errorCode, snapshot);
    }

    /// <summary>Adds one local award with deterministic duplicate rejection. No transport or save is performed.</summary>
    public sealed class LocalSolarPlasmaProjection
    {
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, LocalSolarPlasmaAwardEnvelope> awardById =
            new Dictionary<string, LocalSolarPlasmaAwardEnvelope>();
        /// <summary>
        /// Maps each ticket to the award that used it, so a second award for the same ticket can be
        /// detected.
        /// </summary>
        private readonly Dictionary<string, string> awardIdByTicket = new Dictionary<string, string>();
        private long rawSolarPlasma;

        /// <summary>
        /// Checks run in order, and the first failing one names the error; null or whitespace-only
        /// strings count as missing. Rejections and duplicates return the current snapshot with
        /// nothing changed.
        /// </summary>
        public LocalProjectionDecision Apply(LocalSolarPlasmaAwardEnvelope award)
        {
            lock (syncRoot)
            {
                if (award == null)
                {
                    return Reject("MissingAward");
                }

                // Envelopes not flagged as local simulation are refused outright.
                if (!award.IsLocalSimulationOnly)
                {
                    return Reject("NonLocalAwardRejected");
                }

                if (string.IsNullOrWhiteSpace(award.AwardId))
                {
                    return Reject("MissingAwardId");
                }

                if (string.IsNullOrWhiteSpace(award.TicketId))
                {
                    return Reject("MissingTicketId");
                }

                if (string.IsNullOrWhiteSpace(award.PolicyVersion))
                {
                    return Reject("MissingPolicyVersion");
                }

                if (string.IsNullOrWhiteSpace(award.OutcomeDigest))
                {
                    return Reject("MissingOutcomeDigest");
                }

                if (award.AmountRaw <= 0)
                {
                    return Reject("InvalidAmount");
                }

                // String keys compare exactly, so ids that differ only in case are separate
                // awards.
                if (awardById.TryGetValue(award.AwardId, out LocalSolarPlasmaAwardEnvelope existingAward))
                {
                    return SamePayload(existingAward, award)
                        ? LocalProjectionDecision.Applied(Snapshot(), duplicate: true)
                        : Reject("ConflictingAwardId");
                }

                if (awardIdByTicket.TryGetValue(award.TicketId, out string existingAwardId))
                {
                    // The award id was not found above, so the stored award's id always differs
                    // from this one and this branch returns TicketAlreadyAwarded.
                    return SamePayload(awardById[existingAwardId], award)
                        ? LocalProjectionDecision.Applied(Snapshot(), duplicate: true)
                        : Reject("TicketAlreadyAwarded");
                }

                // The total is updated before either dictionary, so an overflow throws
                // OverflowException with no entries added and the total unchanged.
                rawSolarPlasma = checked(rawSolarPlasma + award.AmountRaw);
                awardById.Add(award.AwardId, award);
                awardIdByTicket.Add(award.TicketId, award.AwardId);
                return LocalProjectionDecision.Applied(Snapshot(), duplicate: false);
            }
        }

        public LocalSolarPlasmaProjectionSnapshot GetSnapshot()
        {
            lock (syncRoot)
            {
                return Snapshot();
            }
        }

        private LocalProjectionDecision Reject(string errorCode) =>
            LocalProjectionDecision.Rejected(errorCode, Snapshot());

        /// <summary>
        /// Called only while syncRoot is held; AppliedAwards counts distinct stored awards, so
        /// duplicates never raise it.
        /// </summary>
        private LocalSolarPlasmaProjectionSnapshot Snapshot() =>
            new LocalSolarPlasmaProjectionSnapshot(rawSolarPlasma, awardById.Count);

        /// <summary>
        /// Compares all six fields, using ordinal equality for the strings.
        /// </summary>
        private static bool SamePayload(
            LocalSolarPlasmaAwardEnvelope left,
            LocalSolarPlasmaAwardEnvelope right) =>
            left.AwardId == right.AwardId &&
            left.TicketId == right.TicketId &&
            left.AmountRaw == right.AmountRaw &&
            left.PolicyVersion == right.PolicyVersion &&
            left.OutcomeDigest == right.OutcomeDigest &&
            left.IsLocalSimulationOnly == right.IsLocalSimulationOnly;
    }
}
