/*
 * Defines the wire shapes and rules for contributing simulated commodity units to a community goal
 * and for summarizing a player's progress. A contribution request is checked by Validate, which
 * returns the first failing reason code or null. A receipt built elsewhere is then signed in place
 * with an HMAC over a fixed JSON projection of its fields. VerifyReceipt recomputes that HMAC with
 * the secret chosen by the receipt's key id. Build merges a character inventory view and a utility
 * status for the same identity into one stage and one next action.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace NORREDOR.Economy.Continuity
{
    /// <summary>
    /// Incoming contribution; it is acceptable only when Validate returns null for it.
    /// </summary>
    [Serializable]
    public sealed class ArcadePlatformCommodityContributionRequest
    {
        public string ContractName;
        /// <summary>
        /// Compared with the integer ContractVersion constant, so any value other than 1 fails as
        /// UTILITY_CONTRACT_INVALID.
        /// </summary>
        public int ContractVersion;
        public string OrganizationId;
        public string RequestId;
        public string SubjectRef;
        public string GoalId;
        public string AssetId;
        public long Units;
        public string RequestedAt;
    }

    /// <summary>
    /// Result of a contribution. Every field listed in Canonical is bound by ReceiptSignature, so
    /// changing any of them after SignReceipt makes VerifyReceipt return false.
    /// </summary>
    [Serializable]
    public sealed class ArcadePlatformCommodityContributionReceipt
    {
        public string ContractName;
        public int ContractVersion;
        public string ReceiptId;
        public string RequestId;
        public string OrganizationId;
        public string SubjectRef;
        public string CharacterRef;
        public string GoalId;
        public string AssetId;
        public long UnitsConsumed;
        public long RemainingUnits;
        public long PlayerContributedUnits;
        public long GoalContributedUnits;
        public long GoalTargetUnits;
        public bool GoalComplete;
        public long InventoryProjectionVersion;
        public bool Duplicate;
        public string OriginalReceiptId;
        public string AppliedAt;
        public string SignatureAlgorithm;
        public string SignatureKeyId;
        public string ReceiptSignature;
        public bool Ok = true;
        /// <summary>
        /// Defaults to true on a new instance and, unlike Ok, is part of the signed projection.
        /// </summary>
        public bool SimulationOnly = true;
    }

    [Serializable]
    public sealed class ArcadePlatformCommodityUtilityStatus
    {
        public string OrganizationId;
        public string SubjectRef;
        public string CharacterRef;
        public long AvailableUnits;
        public long PlayerContributedUnits;
        public long GoalContributedUnits;
        public bool GoalComplete;
        public long InventoryProjectionVersion;
        public bool ContributionEnabled;
        public bool RealTokenMovement;
        public bool Ok = true;
        /// <summary>
        /// These defaults take their values from the contract constants, so a freshly created
        /// status already names the contract, goal, asset and target without further assignment.
        /// </summary>
        public string ContractName = ArcadePlatformCommodityUtilityContract.StatusContractName;
        public int ContractVersion = ArcadePlatformCommodityUtilityContract.ContractVersion;
        public string GoalId = ArcadePlatformCommodityUtilityContract.GoalId;
        public string AssetId = ArcadePlatformCommodityUtilityContract.AssetId;
        public long GoalTargetUnits = ArcadePlatformCommodityUtilityContract.GoalTargetUnits;
        public bool SimulationOnly = true;
    }


    /// <summary>
    /// Output of Build, giving one stage and one suggested action for a single identity.
    /// </summary>
    [Serializable]
    public sealed class ArcadePlatformPlayerJourneyStatus
    {
        public string OrganizationId;
        public string SubjectRef;
        public string CharacterRef;
        public string Stage;
        public string NextAction;
        public long SolarPlasmaAvailableUnits;
        public long SolarPlasmaContributedUnits;
        public long CommunityGoalContributedUnits;
        public long CommunityGoalTargetUnits;
        public bool CommunityGoalComplete;
        public long InventoryProjectionVersion;
        public bool RewardApplied;
        public bool ContributionRecorded;
        public bool ContributionEnabled;
        public bool RealTokenMovement;
        public bool Ok = true;
        public string ContractName = ArcadePlatformPlayerJourneyContract.ContractName;
        public int ContractVersion = ArcadePlatformPlayerJourneyContract.ContractVersion;
        /// <summary>
        /// Build never assigns Recoverable, so every status it returns keeps this default of true.
        /// </summary>
        public bool Recoverable = true;
        public bool SimulationOnly = true;
    }

    public static class ArcadePlatformPlayerJourneyContract
    {
        public const string ContractName = "teltavo.mmo.player-journey-status.v1";
        public const int ContractVersion = 1;
        /// <summary>
        /// Derives one progress stage. Precedence is goal complete, then contribution recorded,
        /// then reward applied, then waiting.
        /// </summary>
        public static ArcadePlatformPlayerJourneyStatus Build(ArcadePlatformCharacterInventoryView inventory, ArcadePlatformCommodityUtilityStatus utility)
        {
            // A null or not-Ok view on either side throws rather than returning a partial journey.
            if (inventory == null || utility == null || !inventory.Ok || !utility.Ok)
            {
                throw new InvalidOperationException("PLAYER_JOURNEY_STATE_UNAVAILABLE");
            }
            // Both views must describe the same organization, subject and character, otherwise the
            // call throws instead of mixing players.
            if (inventory.OrganizationId != utility.OrganizationId || inventory.SubjectRef != utility.SubjectRef || inventory.CharacterRef != utility.CharacterRef)
            {
                throw new InvalidOperationException("PLAYER_JOURNEY_IDENTITY_MISMATCH");
            }
            bool rewardApplied = inventory.ProjectionVersion > 0;
            // Any positive contributed total marks the contribution as recorded, whatever the
            // inventory version is.
            bool contributionRecorded = utility.PlayerContributedUnits > 0;
            // Example: GoalComplete false, PlayerContributedUnits 0 and inventory
            // ProjectionVersion 3 give ready_to_contribute. The same inputs with
            // PlayerContributedUnits 50 give community_contribution_recorded.
            string stage = utility.GoalComplete ? "community_goal_complete" : contributionRecorded ? "community_contribution_recorded" : rewardApplied ? "ready_to_contribute" : "waiting_for_arcade_reward";
            // The contribute action is offered only when contribution is enabled. Otherwise the
            // ready stage suggests continuing play.
            string next = utility.GoalComplete ? "continue_world_progression" : contributionRecorded ? "contribute_more_or_continue_playing" : rewardApplied ? (utility.ContributionEnabled ? "contribute_solar_plasma" : "continue_playing") : "complete_solar_run";
            // Identity is copied from the inventory view, which the mismatch check has shown
            // equals the utility's. InventoryProjectionVersion takes the larger of the two, so 4
            // and 6 report 6. SimulationOnly holds only when both views say so, and
            // RealTokenMovement is true when either does.
            return new ArcadePlatformPlayerJourneyStatus
            {
                OrganizationId = inventory.OrganizationId, SubjectRef = inventory.SubjectRef, CharacterRef = inventory.CharacterRef,
                Stage = stage, NextAction = next, SolarPlasmaAvailableUnits = utility.AvailableUnits,
                SolarPlasmaContributedUnits = utility.PlayerContributedUnits, CommunityGoalContributedUnits = utility.GoalContributedUnits,
                CommunityGoalTargetUnits = utility.GoalTargetUnits, CommunityGoalComplete = utility.GoalComplete,
                InventoryProjectionVersion = Math.Max(inventory.ProjectionVersion, utility.InventoryProjectionVersion),
                RewardApplied = rewardApplied, ContributionRecorded = contributionRecorded,
                ContributionEnabled = utility.ContributionEnabled,
                SimulationOnly = inventory.SimulationOnly && utility.SimulationOnly,
                RealTokenMovement = inventory.RealTokenMovement || utility.RealTokenMovement
            };
        }
    }

    /// <summary>
    /// Holds the contribution identifiers and limits together with the validation and signing that
    /// use them.
    /// </summary>
    public static class ArcadePlatformCommodityUtilityContract
    {
        public const string RequestContractName = "teltavo.mmo.commodity-contribution-request.v1";
        public const string ReceiptContractName = "teltavo.mmo.commodity-contribution-receipt.v1";
        public const string StatusContractName = "teltavo.mmo.commodity-utility-status.v1";
        public const int ContractVersion = 1;
        /// <summary>
        /// A request's AssetId and GoalId must equal these strings exactly under ordinal
        /// comparison.
        /// </summary>
        public const string AssetId = "teltavo.solar-plasma.raw-simulation.v1";
        public const string GoalId = "teltavo.enclave.rubble-clearance-power.v1";
        /// <summary>
        /// With the per-request maximum of 250, reaching this target takes at least four requests.
        /// </summary>
        public const long GoalTargetUnits = 1000;
        public const long MinimumContributionUnits = 1;
        /// <summary>
        /// Upper bound per request. Contributions of 1 to 250 units inclusive pass; 0 or 251 return
        /// UTILITY_UNITS_INVALID.
        /// </summary>
        public const long MaximumContributionUnits = 250;

        /// <summary>
        /// Checks run in order and the first failure returns its code; a request that passes all of
        /// them yields null.
        /// </summary>
        public static string Validate(ArcadePlatformCommodityContributionRequest request)
        {
            if (request == null) return "UTILITY_REQUEST_REQUIRED";
            if (request.ContractName != RequestContractName || request.ContractVersion != ContractVersion) return "UTILITY_CONTRACT_INVALID";
            // Null, empty and whitespace-only identities all count as missing.
            if (string.IsNullOrWhiteSpace(request.OrganizationId) || string.IsNullOrWhiteSpace(request.SubjectRef)) return "UTILITY_IDENTITY_REQUIRED";
            // RequestId may be up to 100 characters; 101 characters returns
            // UTILITY_REQUEST_ID_INVALID.
            if (string.IsNullOrWhiteSpace(request.RequestId) || request.RequestId.Length > 100) return "UTILITY_REQUEST_ID_INVALID";
            // The goal and the asset must both match their constants, and a mismatch on either
            // gives the same code.
            if (request.GoalId != GoalId || request.AssetId != AssetId) return "UTILITY_TARGET_INVALID";
            if (request.Units < MinimumContributionUnits || request.Units > MaximumContributionUnits) return "UTILITY_UNITS_INVALID";
            return null;
        }

        /// <summary>
        /// Mutates the receipt in place. Every signed field must hold its final value before this
        /// call, since any later change fails verification.
        /// </summary>
        public static void SignReceipt(ArcadePlatformCommodityContributionReceipt receipt, string secret, string keyId)
        {
            // A secret shorter than 32 UTF-8 bytes, or a blank key id, throws instead of producing
            // a weak or unattributed signature.
            if (receipt == null || Encoding.UTF8.GetByteCount(secret ?? string.Empty) < 32 || string.IsNullOrWhiteSpace(keyId)) throw new InvalidOperationException("UTILITY_RECEIPT_SIGNING_KEY_REQUIRED");
            // Algorithm and key id are set before hashing, but they lie outside the canonical
            // projection, so this order does not affect the signature.
            receipt.SignatureAlgorithm = "HMAC-SHA256";
            receipt.SignatureKeyId = keyId;
            receipt.ReceiptSignature = Hmac(Canonical(receipt), secret);
        }
        /// <summary>
        /// An unknown or missing key id fails verification. The length check comes first because
        /// FixedTimeEquals requires equal lengths to compare contents.
        /// </summary>
        public static bool VerifyReceipt(ArcadePlatformCommodityContributionReceipt receipt, System.Collections.Generic.IReadOnlyDictionary<string, string> keys)
        {
            // A null key id is looked up as the empty string, and a lookup miss returns false
            // before any hashing.
            if (receipt == null || keys == null || !keys.TryGetValue(receipt.SignatureKeyId ?? string.Empty, out string secret)) return false;
            string expected = Hmac(Canonical(receipt), secret);
            // Both sides are compared as the UTF-8 bytes of their hex text, so a signature written
            // in uppercase hex fails.
            byte[] a = Encoding.UTF8.GetBytes(expected);
            byte[] b = Encoding.UTF8.GetBytes(receipt.ReceiptSignature ?? string.Empty);
            return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
        }
        /// <summary>
        /// The signature covers only these fields. Duplicate, Ok and the signature metadata can
        /// change without invalidating it. Anonymous-type property order fixes the JSON order, so
        /// reordering breaks existing signatures.
        /// </summary>
        private static string Canonical(ArcadePlatformCommodityContributionReceipt receipt) => JsonSerializer.Serialize(new
        {
            receipt.ContractName, receipt.ContractVersion, receipt.ReceiptId, receipt.RequestId, receipt.OrganizationId,
            receipt.SubjectRef, receipt.CharacterRef, receipt.GoalId, receipt.AssetId, receipt.UnitsConsumed,
            receipt.RemainingUnits, receipt.PlayerContributedUnits, receipt.GoalContributedUnits, receipt.GoalTargetUnits,
            receipt.GoalComplete, receipt.InventoryProjectionVersion, receipt.OriginalReceiptId, receipt.AppliedAt, receipt.SimulationOnly
        });
        /// <summary>
        /// The secret's UTF-8 bytes form the HMAC key, and the 32-byte digest becomes 64 lowercase
        /// hex characters.
        /// </summary>
        private static string Hmac(string value, string secret)
        {
            using HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            // Lowercase hex with no separators, so verification compares exact strings.
            return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
