/*
 * Keeps an in-memory ledger of a raw and a refined commodity for each pseudonymous subject.
 * Receive validates and credits entitlements, ConsumeAtRefinery turns AwardUnits of raw into one
 * refined unit, and Correct reverses an unconsumed grant. All three share the receipt map keyed by
 * entitlement, the per-subject balances and versions, and a freeze set. Once a subject is frozen,
 * Receive rejects it with SUBJECT_HELD after the earlier checks pass, and new refinery requests
 * return held. BindCharacter must be called for a subject before any of its entitlements can pass
 * validation. Public members lock on the instance, and the private helpers run only inside those
 * locked calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace NORREDOR.Economy.Continuity
{
    public sealed class ArcadeMmoEconomyConsumer
    {
        /// <summary>
        /// Validate compares incoming ProducerId and TenantId against these constants, and
        /// ReceiptKey embeds them.
        /// </summary>
        public const string TenantId = "teltavo-internal-test";
        public const string ProducerId = "teltavo-norredor-arcade-test-v1";
        public const string RawAssetId = "teltavo.commodity.solar-plasma.raw.sim.v1";
        public const string RefinedAssetId = "teltavo.commodity.solar-plasma.refined.sim.v1";
        public const string SinkId = "solar_plasma_refinery_test_v1";
        /// <summary>
        /// Every accepted entitlement must carry exactly this many units, and each refinery step
        /// debits the same amount.
        /// </summary>
        public const int AwardUnits = 250;

        /// <summary>
        /// Caller-supplied check that runs last in Validate. Returning false rejects the
        /// entitlement with INTEGRITY_FAILED.
        /// </summary>
        private readonly Func<ArcadeCommodityEntitlement, bool> integrityVerifier;
        /// <summary>
        /// Clock used for expiry checks and receipt timestamps. It defaults to DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> utcNow;
        private readonly Dictionary<string, string> characterBySubject = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by ReceiptKey and holds only accepted receipts. Entries are never removed, which
        /// is what makes resends return duplicates instead of crediting again.
        /// </summary>
        private readonly Dictionary<string, ArcadeCommodityReceipt> receipts = new Dictionary<string, ArcadeCommodityReceipt>();
        /// <summary>
        /// Keyed by the caller's request id and holds only committed transitions. A denied request
        /// can therefore be retried with the same id, and it is evaluated afresh.
        /// </summary>
        private readonly Dictionary<string, ArcadeCommodityTransition> transitions = new Dictionary<string, ArcadeCommodityTransition>();
        private readonly Dictionary<string, int> rawBySubject = new Dictionary<string, int>();
        private readonly Dictionary<string, int> refinedBySubject = new Dictionary<string, int>();
        private readonly Dictionary<string, long> versionBySubject = new Dictionary<string, long>();
        /// <summary>
        /// Subjects added here by replay or correction conflicts stay frozen for the life of the
        /// instance, because nothing removes them.
        /// </summary>
        private readonly HashSet<string> frozenSubjects = new HashSet<string>();
        /// <summary>
        /// Entitlement ids that have backed at least one refinement. Correct uses this set to
        /// refuse to reverse them.
        /// </summary>
        private readonly HashSet<string> consumedEntitlements = new HashSet<string>();
        private readonly HashSet<string> compensatedEntitlements = new HashSet<string>();

        public ArcadeMmoEconomyConsumer(Func<ArcadeCommodityEntitlement, bool> integrityVerifier, Func<DateTime> utcNow = null)
        {
            this.integrityVerifier = integrityVerifier ?? throw new ArgumentNullException(nameof(integrityVerifier));
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void BindCharacter(string subjectRef, string characterRef)
        {
            if (!IsSubject(subjectRef) || string.IsNullOrWhiteSpace(characterRef))
            {
                throw new ArgumentException("A valid pseudonymous subject and character are required.");
            }
            // Rebinding overwrites the previous character. After that, entitlements naming the old
            // character fail with INVALID_CHARACTER_MAPPING.
            characterBySubject[subjectRef] = characterRef;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public ArcadeCommodityReceipt Receive(ArcadeCommodityEntitlement entitlement)
        {
            // Validation runs before the duplicate lookup. A resend of a stored entitlement after
            // it expires, or after its subject is frozen, therefore gets EXPIRED or SUBJECT_HELD
            // rather than a duplicate copy.
            string rejection = Validate(entitlement);
            if (rejection != null) return Reject(entitlement, rejection);

            string key = ReceiptKey(entitlement.EntitlementId);
            if (receipts.TryGetValue(key, out ArcadeCommodityReceipt existing))
            {
                // The same id with a different event hash means two conflicting events. The
                // subject is frozen and the new event is rejected, while the first receipt stays
                // in place.
                if (existing.SourceEventHash != entitlement.EventHash)
                {
                    frozenSubjects.Add(entitlement.SubjectRef);
                    return Reject(entitlement, "REPLAY_CONFLICT");
                }
                // Exact resend: returns a copy flagged as a duplicate, with no credit and no
                // version bump.
                return CloneReceipt(existing, true);
            }

            // The credit happens before the receipt is built, so its ProjectionHash reflects the
            // new balance. For example, a first grant makes raw 250 and version 1, and the hash
            // covers the subject, 250, 0 and 1.
            rawBySubject[entitlement.SubjectRef] = checked(GetRaw(entitlement.SubjectRef) + entitlement.Units);
            long version = NextVersion(entitlement.SubjectRef);
            ArcadeCommodityReceipt accepted = BuildReceipt(entitlement, "accepted", "ACCEPTED", version, false, null);
            receipts.Add(key, accepted);
            return CloneReceipt(accepted, false);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public ArcadeCommodityTransition ConsumeAtRefinery(string requestId, string subjectRef, string entitlementId, string sinkId)
        {
            // A known request id returns the stored committed transition unchanged, before any
            // hold or balance check. A retry after a later freeze therefore still sees its
            // original success.
            if (transitions.TryGetValue(requestId, out ArcadeCommodityTransition prior)) return CloneTransition(prior);
            if (frozenSubjects.Contains(subjectRef)) return BuildTransition(requestId, subjectRef, entitlementId, sinkId, "held", "SUBJECT_HELD");
            if (sinkId != SinkId) return BuildTransition(requestId, subjectRef, entitlementId, sinkId, "denied", "SINK_DENIED");
            // The receipt must exist and belong to subjectRef; one entitlement may back several
            // refinements as long as raw suffices.
            if (!receipts.TryGetValue(ReceiptKey(entitlementId), out ArcadeCommodityReceipt receipt) || receipt.SubjectRef != subjectRef) return BuildTransition(requestId, subjectRef, entitlementId, sinkId, "denied", "RECEIPT_REQUIRED");
            // The balance check is per subject, not per entitlement. With two accepted grants raw
            // is 500, so two refinements pass and leave raw 0 and refined 2, and a third is
            // denied.
            if (GetRaw(subjectRef) < AwardUnits) return BuildTransition(requestId, subjectRef, entitlementId, sinkId, "denied", "INSUFFICIENT_RAW_COMMODITY");

            rawBySubject[subjectRef] = GetRaw(subjectRef) - AwardUnits;
            refinedBySubject[subjectRef] = GetRefined(subjectRef) + 1;
            // Marking the entitlement consumed is what later makes Correct hold instead of
            // compensating it.
            consumedEntitlements.Add(entitlementId);
            long version = NextVersion(subjectRef);
            ArcadeCommodityTransition result = new ArcadeCommodityTransition
            {
                TransitionId = "transition_" + Guid.NewGuid().ToString("N"),
                RequestId = requestId,
                SubjectRef = subjectRef,
                SinkId = SinkId,
                InputAssetId = RawAssetId,
                InputUnits = AwardUnits,
                OutputAssetId = RefinedAssetId,
                OutputUnits = 1,
                ProjectionVersion = version,
                SourceEntitlementId = entitlementId,
                CorrelationId = receipt.CorrelationId,
                Lineage = new List<string> { entitlementId, receipt.SourceEventHash },
                Status = "committed",
                ReasonCode = "COMMITTED"
            };
            transitions.Add(requestId, result);
            return CloneTransition(result);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public string Correct(string entitlementId, string originalEventHash)
        {
            // Returns a status code rather than a receipt. Only accepted entitlements have a
            // stored receipt, so rejected ones report ENTITLEMENT_NOT_FOUND.
            if (!receipts.TryGetValue(ReceiptKey(entitlementId), out ArcadeCommodityReceipt receipt)) return "ENTITLEMENT_NOT_FOUND";
            // A hash that does not match the accepted event freezes the subject. This check comes
            // before the compensated check, so a mismatched hash counts as a conflict even for a
            // grant that was already reversed.
            if (receipt.SourceEventHash != originalEventHash)
            {
                frozenSubjects.Add(receipt.SubjectRef);
                return "CORRECTION_CONFLICT";
            }
            // A grant is reversed once: calling Correct again reports it compensated and takes no
            // more raw.
            if (compensatedEntitlements.Contains(entitlementId)) return "COMPENSATED";
            // Reversal needs the full grant still in raw and unused by the refinery. For example,
            // after a receive (raw 250) and one refinement (raw 0) the grant is consumed, so the
            // subject is frozen instead.
            if (consumedEntitlements.Contains(entitlementId) || GetRaw(receipt.SubjectRef) < AwardUnits)
            {
                frozenSubjects.Add(receipt.SubjectRef);
                return "CORRECTION_HELD_AFTER_CONSUMPTION";
            }
            // The receipt stays stored, so resending the same entitlement comes back as a
            // duplicate and is not re-credited.
            compensatedEntitlements.Add(entitlementId);
            rawBySubject[receipt.SubjectRef] = GetRaw(receipt.SubjectRef) - AwardUnits;
            // The version moves even though no receipt is issued, so a later receipt or transition
            // for the subject reports a higher version: receive gives 1, then correct gives 2.
            NextVersion(receipt.SubjectRef);
            return "COMPENSATED";
        }

        /// <summary>
        /// Unknown or null subjects read as zero, which first credits and balance checks depend on.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int GetRaw(string subjectRef) => subjectRef != null && rawBySubject.TryGetValue(subjectRef, out int value) ? value : 0;
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int GetRefined(string subjectRef) => subjectRef != null && refinedBySubject.TryGetValue(subjectRef, out int value) ? value : 0;
        [MethodImpl(MethodImplOptions.Synchronized)]
        public long GetVersion(string subjectRef) => subjectRef != null && versionBySubject.TryGetValue(subjectRef, out long value) ? value : 0;
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsFrozen(string subjectRef) => subjectRef != null && frozenSubjects.Contains(subjectRef);
        public int ReceiptCount { [MethodImpl(MethodImplOptions.Synchronized)] get => receipts.Count; }

        private string Validate(ArcadeCommodityEntitlement item)
        {
            if (item == null) return "OBJECT_REQUIRED";
            // The checks run in this order, and the first failure names the reason, so an
            // entitlement that fails several checks reports only the earliest one.
            if (item.ContractName != "commodity-entitlement.v1" || item.ContractVersion != "1.0.0") return "UNSUPPORTED_CONTRACT";
            if (item.ProducerId != ProducerId) return "UNKNOWN_PRODUCER";
            if (item.TenantId != TenantId) return "INVALID_TENANT";
            if (!IsSubject(item.SubjectRef)) return "INVALID_SUBJECT";
            // Requires an earlier BindCharacter call for this subject with the same character.
            if (!characterBySubject.TryGetValue(item.SubjectRef, out string boundCharacter) || boundCharacter != item.CharacterRef) return "INVALID_CHARACTER_MAPPING";
            if (item.AssetId != RawAssetId) return "INVALID_ASSET";
            if (item.Units != AwardUnits) return "INVALID_UNITS";
            if (!IsDigest(item.EvidenceDigest) || !IsDigest(item.EventHash) || !IsDigest(item.IntegrityTag)) return "INVALID_DIGEST";
            if (item.CorrectionOf != null) return "INVALID_LINEAGE";
            // ExpiresAt is parsed with the invariant culture and adjusted to UTC. An unparseable
            // value counts as expired, and so does one equal to the current time.
            if (!DateTime.TryParse(item.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime expiresAt) || expiresAt <= utcNow())
                return "EXPIRED";
            if (frozenSubjects.Contains(item.SubjectRef)) return "SUBJECT_HELD";
            // The integrity callback runs only after all local checks pass, so it is never handed
            // malformed or held entitlements.
            if (!integrityVerifier(item)) return "INTEGRITY_FAILED";
            return null;
        }

        /// <summary>
        /// Rejections report the subject's current version without advancing it. They are not
        /// stored, so ReceiptCount counts only accepted entitlements.
        /// </summary>
        private ArcadeCommodityReceipt Reject(ArcadeCommodityEntitlement item, string reasonCode) =>
            BuildReceipt(item, "rejected", reasonCode, item == null ? 0L : GetVersion(item.SubjectRef), false, null);

        private ArcadeCommodityReceipt BuildReceipt(
            ArcadeCommodityEntitlement item,
            string status,
            string reasonCode,
            long projectionVersion,
            bool duplicate,
            string originalReceiptId)
        {
            // Non-accepted receipts carry zero units, and item is non-null whenever status is
            // accepted because only Receive passes that status, after validation. ProjectionHash
            // is computed from the balances at build time, so for a rejection it describes the
            // unchanged projection.
            ArcadeCommodityReceipt receipt = new ArcadeCommodityReceipt
            {
                ReceiptId = "receipt_" + Guid.NewGuid().ToString("N"),
                EntitlementId = item?.EntitlementId ?? "unknown",
                EventId = item?.EventId,
                ProducerId = item?.ProducerId,
                TenantId = item?.TenantId,
                SubjectRef = item?.SubjectRef,
                CharacterRef = item?.CharacterRef,
                AssetId = item?.AssetId,
                UnitsAccepted = status == "accepted" ? item.Units : 0,
                Status = status,
                ReasonCode = reasonCode,
                SourceEventHash = item?.EventHash ?? new string('0', 64),
                ProjectionVersion = projectionVersion,
                ProjectionHash = Hash($"{item?.SubjectRef}|{GetRaw(item?.SubjectRef)}|{GetRefined(item?.SubjectRef)}|{projectionVersion}"),
                Duplicate = duplicate,
                OriginalReceiptId = originalReceiptId,
                ReceivedAt = utcNow().ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                CorrelationId = item?.CorrelationId,
                Lineage = new List<string>
                {
                    item?.EntitlementId ?? "unknown",
                    item?.EventId ?? "unknown",
                    item?.EventHash ?? new string('0', 64)
                }
            };
            // Hashed after the other fields are set, because it covers the receipt id and
            // ProjectionHash. The integrity fields are left unset here.
            receipt.ReceiptHash = Hash($"{receipt.ReceiptId}|{receipt.EntitlementId}|{receipt.SourceEventHash}|{receipt.ProjectionHash}|{receipt.Status}");
            return receipt;
        }

        /// <summary>
        /// Returns a new object with its own lineage list, so callers cannot alter the stored
        /// receipt. With duplicate set, ReasonCode becomes DUPLICATE and OriginalReceiptId takes
        /// the stored receipt's id, while ReceiptHash is kept from the original.
        /// </summary>
        private static ArcadeCommodityReceipt CloneReceipt(ArcadeCommodityReceipt source, bool duplicate) =>
            new ArcadeCommodityReceipt
            {
                ContractName = source.ContractName,
                ContractVersion = source.ContractVersion,
                ReceiptId = source.ReceiptId,
                EntitlementId = source.EntitlementId,
                EventId = source.EventId,
                ProducerId = source.ProducerId,
                TenantId = source.TenantId,
                SubjectRef = source.SubjectRef,
                CharacterRef = source.CharacterRef,
                AssetId = source.AssetId,
                UnitsAccepted = source.UnitsAccepted,
                Status = source.Status,
                ReasonCode = duplicate ? "DUPLICATE" : source.ReasonCode,
                SourceEventHash = source.SourceEventHash,
                ProjectionVersion = source.ProjectionVersion,
                ProjectionHash = source.ProjectionHash,
                Duplicate = duplicate,
                OriginalReceiptId = duplicate ? source.ReceiptId : source.OriginalReceiptId,
                ReceivedAt = source.ReceivedAt,
                CorrelationId = source.CorrelationId,
                Lineage = source.Lineage == null ? new List<string>() : new List<string>(source.Lineage),
                ReceiptHash = source.ReceiptHash
            };

        /// <summary>
        /// Used for denied and held outcomes: unit counts stay zero, sinkId is echoed as given, and
        /// the version is read but not advanced.
        /// </summary>
        private ArcadeCommodityTransition BuildTransition(string requestId, string subjectRef, string entitlementId, string sinkId, string status, string reason) =>
            new ArcadeCommodityTransition
            {
                TransitionId = "transition_" + Guid.NewGuid().ToString("N"),
                RequestId = requestId,
                SubjectRef = subjectRef,
                SinkId = sinkId,
                InputAssetId = RawAssetId,
                OutputAssetId = RefinedAssetId,
                ProjectionVersion = GetVersion(subjectRef),
                SourceEntitlementId = entitlementId,
                Status = status,
                ReasonCode = reason
            };

        /// <summary>
        /// A copy with its own lineage list, so callers cannot change the stored transition.
        /// </summary>
        private static ArcadeCommodityTransition CloneTransition(ArcadeCommodityTransition source) =>
            new ArcadeCommodityTransition
            {
                TransitionId = source.TransitionId,
                RequestId = source.RequestId,
                SubjectRef = source.SubjectRef,
                SinkId = source.SinkId,
                InputAssetId = source.InputAssetId,
                InputUnits = source.InputUnits,
                OutputAssetId = source.OutputAssetId,
                OutputUnits = source.OutputUnits,
                ProjectionVersion = source.ProjectionVersion,
                SourceEntitlementId = source.SourceEntitlementId,
                CorrelationId = source.CorrelationId,
                Lineage = source.Lineage == null ? new List<string>() : new List<string>(source.Lineage),
                Status = source.Status,
                ReasonCode = source.ReasonCode
            };

        private long NextVersion(string subjectRef)
        {
            // Checked arithmetic throws on long overflow instead of wrapping to a negative
            // version.
            long version = checked(GetVersion(subjectRef) + 1L);
            versionBySubject[subjectRef] = version;
            return version;
        }

        /// <summary>
        /// Validate already pins the tenant and producer to these constants, so the key is unique
        /// per entitlement id.
        /// </summary>
        private static string ReceiptKey(string entitlementId) => $"{TenantId}|{ProducerId}|{entitlementId}";
        /// <summary>
        /// The length of 69 is the five-character prefix plus 64 lowercase hex digits.
        /// </summary>
        private static bool IsSubject(string value) => value != null && value.Length == 69 && value.StartsWith("subj_", StringComparison.Ordinal) && IsLowerHex(value.Substring(5));
        private static bool IsDigest(string value) => value != null && value.Length == 64 && IsLowerHex(value);
        private static bool IsLowerHex(string value)
        {
            foreach (char c in value)
            {
                // Uppercase hex is refused, so digests and subject suffixes must use lowercase.
                bool allowed = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!allowed) return false;
            }
            return true;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, written as 64 lowercase hex characters. A null input hashes
        /// the same as the empty string.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }
    }
}
