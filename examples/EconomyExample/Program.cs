/*
 * Runs the continuity economy end to end in one fixed sequence and prints each outcome. The
 * consumer checks entitlements with a predicate it is given. That predicate recomputes an
 * HMAC-SHA256 tag over the entitlement id and event hash, using the shared producer key, and
 * compares it with the stored tag. The entitlement is tagged the same way once all its other
 * fields are set. The grant is received twice, then refined and corrected, with the raw and
 * refined balances read between steps. A signed utility receipt is verified before and after one
 * field changes, and two metric sets go through the cohort gate.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using NORREDOR.Economy.Continuity;

// Binds a subject, receives and refines an Arcade grant, then checks a utility receipt and two cohort gates.
const string integrityKey = "example-producer-integrity-key";
// SHA-256 of the UTF-8 bytes, written as lowercase hex of 64 characters. It supplies the subject
// reference, the evidence digest and the event hash.
string Hex(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
// The message is the id, a bar, then the event hash, for example "entitlement-1|" followed by the
// 64-character hash of "event-1". Lowercasing matters because the predicate compares tags with
// ordinal string equality.
string Tag(ArcadeCommodityEntitlement item) =>
    Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(integrityKey), Encoding.UTF8.GetBytes(item.EntitlementId + "|" + item.EventHash))).ToLowerInvariant();

var consumer = new ArcadeMmoEconomyConsumer(item => item.IntegrityTag == Tag(item));
string subject = "subj_" + Hex("example-player");
consumer.BindCharacter(subject, "character-1");

var entitlement = new ArcadeCommodityEntitlement
{
    ContractName = "commodity-entitlement.v1", ContractVersion = "1.0.0",
    EntitlementId = "entitlement-1", EventId = "event-1",
    ProducerId = ArcadeMmoEconomyConsumer.ProducerId, TenantId = ArcadeMmoEconomyConsumer.TenantId,
    SubjectRef = subject, CharacterRef = "character-1",
    AssetId = ArcadeMmoEconomyConsumer.RawAssetId, Units = ArcadeMmoEconomyConsumer.AwardUnits,
    EvidenceDigest = Hex("evidence-1"), EventHash = Hex("event-1"),
    ExpiresAt = DateTime.UtcNow.AddHours(1).ToString("O")
};
// This is set last because the tag covers EntitlementId and EventHash, so changing either
// afterwards makes the predicate's recomputed tag differ.
entitlement.IntegrityTag = Tag(entitlement);

var receipt = consumer.Receive(entitlement);
Console.WriteLine($"receive: {receipt.Status} {receipt.ReasonCode}, raw {consumer.GetRaw(subject)}, version {receipt.ProjectionVersion}");
// Sends the identical entitlement object again, so the printed Duplicate flag and raw balance show
// how the consumer treats a replay.
var replay = consumer.Receive(entitlement);
Console.WriteLine($"replay: {replay.Status} {replay.ReasonCode}, duplicate {replay.Duplicate}, raw {consumer.GetRaw(subject)}");

var refined = consumer.ConsumeAtRefinery("refine-1", subject, entitlement.EntitlementId, ArcadeMmoEconomyConsumer.SinkId);
Console.WriteLine($"refine: {refined.Status} {refined.InputUnits} raw -> {refined.OutputUnits} refined, raw {consumer.GetRaw(subject)}, refined {consumer.GetRefined(subject)}");
Console.WriteLine($"correct after consumption: {consumer.Correct(entitlement.EntitlementId, entitlement.EventHash)}, frozen {consumer.IsFrozen(subject)}");

var keys = new Dictionary<string, string> { ["utility-key-1"] = "example-utility-receipt-secret-of-32-bytes" };
var utilityReceipt = new ArcadePlatformCommodityContributionReceipt
{
    ContractName = ArcadePlatformCommodityUtilityContract.ReceiptContractName,
    ContractVersion = ArcadePlatformCommodityUtilityContract.ContractVersion,
    ReceiptId = "utility-receipt-1", RequestId = "contribution-1", SubjectRef = subject,
    GoalId = ArcadePlatformCommodityUtilityContract.GoalId, AssetId = ArcadePlatformCommodityUtilityContract.AssetId,
    UnitsConsumed = 50, RemainingUnits = 200, GoalContributedUnits = 50,
    GoalTargetUnits = ArcadePlatformCommodityUtilityContract.GoalTargetUnits
};
// The key id passed here is also the key of the secret in the map that VerifyReceipt receives.
ArcadePlatformCommodityUtilityContract.SignReceipt(utilityReceipt, keys["utility-key-1"], "utility-key-1");
Console.WriteLine($"utility receipt verified: {ArcadePlatformCommodityUtilityContract.VerifyReceipt(utilityReceipt, keys)}");
// This is changed after signing, so the second check runs over a receipt that no longer matches
// what was signed.
utilityReceipt.UnitsConsumed = 5;
Console.WriteLine($"tampered utility receipt verified: {ArcadePlatformCommodityUtilityContract.VerifyReceipt(utilityReceipt, keys)}");

var readyGate = ArcadeContinuityClosedCohortGateEvaluator.Evaluate(new ArcadeContinuityClosedCohortMetrics
{
    PlannedParticipants = 5, AdmittedParticipants = 5, CompletedParticipants = 4,
    PairingCompletionP95Seconds = 40, JourneyReadP95Milliseconds = 300, RecoveryAttempts = 2, RecoveryCompletions = 2
});
Console.WriteLine($"cohort gate: ready {readyGate.Ready}, blockers [{string.Join(", ", readyGate.Blockers)}]");
// Fewer admitted and completed participants, a 180-second pairing p95 and one duplicate effect;
// the recovery counts stay at their default of zero.
var blockedGate = ArcadeContinuityClosedCohortGateEvaluator.Evaluate(new ArcadeContinuityClosedCohortMetrics
{
    PlannedParticipants = 5, AdmittedParticipants = 4, CompletedParticipants = 3,
    PairingCompletionP95Seconds = 180, JourneyReadP95Milliseconds = 300, DuplicateEffects = 1
});
Console.WriteLine($"cohort gate: ready {blockedGate.Ready}, blockers [{string.Join(", ", blockedGate.Blockers)}]");
