/*
 * Serializable data contracts used by the economy consumer: an incoming entitlement that grants a
 * raw commodity to a subject, the receipt returned for it, a receipt shape for corrections, the
 * record of a refinery conversion, and a per-subject balance snapshot. The types hold fields only
 * and no logic. ArcadeMmoEconomyConsumer validates entitlements against these fields and hands
 * back copies of the receipts and transitions it stores.
 */
using System;
using System.Collections.Generic;

namespace NORREDOR.Economy.Continuity
{
    /// <summary>
    /// Inbound grant. The consumer accepts it only when ContractName and ContractVersion match its
    /// expected values, ProducerId and TenantId equal its constants, Units equals AwardUnits,
    /// CorrectionOf is null and ExpiresAt parses to a later instant than now.
    /// </summary>
    [Serializable]
    public sealed class ArcadeCommodityEntitlement
    {
        public string ContractName;
        public string ContractVersion;
        public string DeploymentProfile;
        public string EventId;
        public string EntitlementId;
        public string ProducerId;
        public string TenantId;
        public string SubjectRef;
        public string CharacterRef;
        public string AssetId;
        public int Units;
        public string AttemptId;
        /// <summary>
        /// EvidenceDigest, EventHash and IntegrityTag must each be 64 lowercase hex characters.
        /// EventHash is also the value that the duplicate and correction checks compare.
        /// </summary>
        public string EvidenceDigest;
        public string CorrelationId;
        public long Sequence;
        public string PreviousEventHash;
        public string IssuedAt;
        public string ExpiresAt;
        public string CorrectionOf;
        public string OriginalEventHash;
        public string ReasonCode;
        public long PriorProjectionVersion;
        public long NewProjectionVersion;
        /// <summary>
        /// New instances start with an empty list rather than null.
        /// </summary>
        public List<string> JournalEventIds = new List<string>();
        public string IntegrityAlgorithm;
        public string IntegrityKeyId;
        public string EventHash;
        public string IntegrityTag;
    }

    /// <summary>
    /// Outcome of Receive. Status is "accepted" or "rejected", and UnitsAccepted is nonzero only
    /// when the entitlement was accepted.
    /// </summary>
    [Serializable]
    public sealed class ArcadeCommodityReceipt
    {
        public string ContractName = "commodity-entitlement-receipt.v1";
        public string ContractVersion = "1.0.0";
        public string DeploymentProfile;
        public string ReceiptId;
        public string EntitlementId;
        public string EventId;
        public string ProducerId;
        public string TenantId;
        public string SubjectRef;
        public string CharacterRef;
        public string AssetId;
        public int UnitsAccepted;
        public string Status;
        public string ReasonCode;
        public string SourceEventHash;
        public long ProjectionVersion;
        public string ProjectionHash;
        /// <summary>
        /// Set on copies returned for a resend of a stored entitlement, together with ReasonCode
        /// DUPLICATE and an OriginalReceiptId that points at the stored receipt's id.
        /// </summary>
        public bool Duplicate;
        public string OriginalReceiptId;
        public string ReceivedAt;
        public string CorrelationId;
        public List<string> Lineage = new List<string>();
        public string ReceiptHash;
        public string IntegrityAlgorithm;
        public string IntegrityKeyId;
        public string IntegrityTag;
    }

    [Serializable]
    public sealed class ArcadeCommodityCorrectionReceipt
    {
        public string ContractName = "commodity-entitlement-correction-receipt.v1";
        public string ContractVersion = "1.0.0";
        public string DeploymentProfile;
        public string ReceiptId;
        public string EntitlementId;
        public string CorrectionEventId;
        public string CorrectionEventHash;
        public string OriginalEventHash;
        public string SubjectRef;
        public string Status;
        public string ReasonCode;
        public long PriorProjectionVersion;
        public long NewProjectionVersion;
        public bool Duplicate;
        public string OriginalReceiptId;
        public string ReceivedAt;
        public string CorrelationId;
        public List<string> Lineage = new List<string>();
        public string ReceiptHash;
        public string IntegrityAlgorithm;
        public string IntegrityKeyId;
        public string IntegrityTag;
    }

    /// <summary>
    /// Result of a refinery request. For denied or held outcomes the unit counts stay zero and
    /// Lineage stays empty. Committed outcomes record AwardUnits of raw going in and one refined
    /// unit coming out.
    /// </summary>
    [Serializable]
    public sealed class ArcadeCommodityTransition
    {
        public string TransitionId;
        public string RequestId;
        public string SubjectRef;
        public string SinkId;
        public string InputAssetId;
        public int InputUnits;
        public string OutputAssetId;
        public int OutputUnits;
        public long ProjectionVersion;
        public string SourceEntitlementId;
        public string CorrelationId;
        public List<string> Lineage = new List<string>();
        public string Status;
        public string ReasonCode;
    }

    /// <summary>
    /// Per-subject snapshot of raw and refined balances, the projection version and a hold flag.
    /// </summary>
    [Serializable]
    public sealed class ArcadeCommodityProjection
    {
        public string DeploymentProfile;
        public string TenantId;
        public string SubjectRef;
        public int RawUnits;
        public int RefinedUnits;
        public long ProjectionVersion;
        public bool Held;
    }
}
