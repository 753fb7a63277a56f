/*
 * Exercises the continuity layer between arcade rewards and the MMO. ArcadeMmoEconomyConsumer
 * credits commodity grants per subject, refines raw units at one sink and applies corrections. It
 * keeps a projection version that rises with each change and freezes a subject when data
 * conflicts. Further tests cover the contribution request contract and receipt signing, the
 * merging of inventory and utility views into a player journey, and the builders that turn
 * journey, pairing and error strings into display states. The last tests check the closed-cohort
 * gate and the telemetry that supplies its percentile and recovery figures.
 */
using System;
using System.Collections.Generic;
using NORREDOR.Economy.Continuity;
using Xunit;
using Consumer = NORREDOR.Economy.Continuity.ArcadeMmoEconomyConsumer;
using UtilityContract = NORREDOR.Economy.Continuity.ArcadePlatformCommodityUtilityContract;
using JourneyText = NORREDOR.Economy.Continuity.ArcadeContinuityPlayerJourneyPresentation;
using InventoryText = NORREDOR.Economy.Continuity.ArcadeContinuityInventoryPresentation;

namespace Realm.Tests
{
    public class EconomyContinuityTests
    {
        /// <summary>
        /// A fixed UTC clock handed to every consumer, so expiry checks give the same result on
        /// every run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The subject reference is subj_ followed by 64 lowercase hex characters.
        /// </summary>
        private static readonly string Subject = "subj_" + Hex('a');

        private static string Hex(char c) => new string(c, 64);

        /// <summary>
        /// Builds a grant that passes every check: 250 units, an integrity tag that the verifier in
        /// NewConsumer accepts, and an expiry one hour after Now. The replay tests rely on changing
        /// only the event hash while keeping the same entitlement id.
        /// </summary>
        private static ArcadeCommodityEntitlement Grant(string id = "ent-1", string eventHash = null) =>
            new ArcadeCommodityEntitlement
            {
                ContractName = "commodity-entitlement.v1", ContractVersion = "1.0.0", EntitlementId = id,
                EventId = "evt-" + id, ProducerId = Consumer.ProducerId,
                TenantId = Consumer.TenantId, SubjectRef = Subject, CharacterRef = "char-1",
                AssetId = Consumer.RawAssetId, Units = 250, EvidenceDigest = Hex('b'),
                EventHash = eventHash ?? Hex('c'), IntegrityTag = Hex('d'), ExpiresAt = "2030-01-01T13:00:00Z"
            };

        private static Consumer NewConsumer()
        {
            // The integrity check is a predicate on the tag alone, and the clock always returns
            // Now. Binding the subject to char-1 matches the character that Grant sends.
            var consumer = new Consumer(e => e.IntegrityTag == Hex('d'), () => Now);
            consumer.BindCharacter(Subject, "char-1");
            return consumer;
        }

        /// <summary>
        /// Builds a consumer that has already accepted each listed grant, asserting each acceptance
        /// so later steps start from a known raw balance of 250 per grant.
        /// </summary>
        private static Consumer ConsumerWith(params string[] entitlementIds)
        {
            Consumer consumer = NewConsumer();
            foreach (string id in entitlementIds) Assert.Equal("accepted", consumer.Receive(Grant(id)).Status);
            return consumer;
        }

        [Fact]
        public void AGrantIsAcceptedOnceAndAnIdenticalReplayIsADuplicate()
        {
            Consumer consumer = NewConsumer();
            // The first credit moves the projection version from 0 to 1.
            ArcadeCommodityReceipt first = consumer.Receive(Grant());
            Assert.Equal("ACCEPTED", first.ReasonCode);
            Assert.Equal(250, first.UnitsAccepted);
            Assert.Equal(1, first.ProjectionVersion);
            Assert.False(first.Duplicate);
            // An identical replay points back to the first receipt. It adds no units, no version
            // and no receipt.
            ArcadeCommodityReceipt replay = consumer.Receive(Grant());
            Assert.True(replay.Duplicate);
            Assert.Equal("DUPLICATE", replay.ReasonCode);
            Assert.Equal(first.ReceiptId, replay.OriginalReceiptId);
            Assert.Equal(250, consumer.GetRaw(Subject));
            Assert.Equal(1, consumer.GetVersion(Subject));
            Assert.Equal(1, consumer.ReceiptCount);
        }

        /// <summary>
        /// Each row spoils one grant field: an uppercase subject, a character other than the bound
        /// char-1, 251 units where 250 passes, a correction link to an unknown entitlement, or a
        /// tag the verifier refuses.
        /// </summary>
        [Theory]
        [InlineData("subject", "INVALID_SUBJECT")]
        [InlineData("character", "INVALID_CHARACTER_MAPPING")]
        [InlineData("units", "INVALID_UNITS")]
        [InlineData("lineage", "INVALID_LINEAGE")]
        [InlineData("integrity", "INTEGRITY_FAILED")]
        public void AFaultyGrantIsRejectedWithoutCreditAndCanBeResentLater(string fault, string code)
        {
            Consumer consumer = NewConsumer();
            ArcadeCommodityEntitlement grant = Grant();
            switch (fault)
            {
                case "subject": grant.SubjectRef = "subj_" + Hex('A'); break;
                case "character": grant.CharacterRef = "char-2"; break;
                case "units": grant.Units = 251; break;
                case "lineage": grant.CorrectionOf = "ent-0"; break;
                case "integrity": grant.IntegrityTag = Hex('e'); break;
            }
            ArcadeCommodityReceipt receipt = consumer.Receive(grant);
            Assert.Equal("rejected", receipt.Status);
            Assert.Equal(code, receipt.ReasonCode);
            Assert.Equal(0, consumer.GetRaw(Subject));
            Assert.Equal(0, consumer.GetVersion(Subject));
            // The refusal left no record of ent-1, so the same entitlement id is accepted
            // afterwards.
            Assert.Equal("accepted", consumer.Receive(Grant()).Status);
        }

        /// <summary>
        /// Expiry must lie strictly after the clock, once any offset is converted to UTC. An
        /// unreadable value counts as expired.
        /// </summary>
        [Theory]
        [InlineData("2030-01-01T12:00:00Z", "EXPIRED")] // expiring exactly now
        [InlineData("2030-01-01T13:30:00+02:00", "EXPIRED")] // 11:30 UTC
        [InlineData("not a date", "EXPIRED")]
        [InlineData("2030-01-01T12:00:01Z", "ACCEPTED")]
        public void ExpiryIsComparedInUtc(string expiresAt, string code)
        {
            ArcadeCommodityEntitlement grant = Grant();
            grant.ExpiresAt = expiresAt;
            Assert.Equal(code, NewConsumer().Receive(grant).ReasonCode);
        }

        [Fact]
        public void AReplayWithAnotherEventHashFreezesTheSubject()
        {
            Consumer consumer = ConsumerWith("ent-1");
            // The same entitlement id arrives with a different event hash.
            ArcadeCommodityReceipt conflict = consumer.Receive(Grant("ent-1", Hex('e')));
            Assert.Equal("REPLAY_CONFLICT", conflict.ReasonCode);
            Assert.Equal(0, conflict.UnitsAccepted);
            // The conflict freezes the subject. New grants are held, and the refinery also returns
            // held, leaving the 250 raw units untouched.
            Assert.True(consumer.IsFrozen(Subject));
            Assert.Equal("SUBJECT_HELD", consumer.Receive(Grant("ent-2")).ReasonCode);
            ArcadeCommodityTransition held = consumer.ConsumeAtRefinery("req-1", Subject, "ent-1", Consumer.SinkId);
            Assert.Equal("held", held.Status);
            Assert.Equal(250, consumer.GetRaw(Subject));
            Assert.Equal(0, consumer.GetRefined(Subject));
        }

        [Fact]
        public void RefineryIsIdempotentPerRequestAndDeniesWhenShortOfRaw()
        {
            Consumer consumer = ConsumerWith("ent-1");
            string sink = Consumer.SinkId;
            // The sink is checked before the receipt. Both denials reuse req-0, and the second
            // still gets its own reason code because a denied request is not stored.
            Assert.Equal("SINK_DENIED", consumer.ConsumeAtRefinery("req-0", Subject, "ent-1", "other-sink").ReasonCode);
            // ent-9 was never received.
            Assert.Equal("RECEIPT_REQUIRED", consumer.ConsumeAtRefinery("req-0", Subject, "ent-9", sink).ReasonCode);
            // All 250 raw units refine into 1 refined unit, and the version rises from 1 to 2.
            ArcadeCommodityTransition committed = consumer.ConsumeAtRefinery("req-1", Subject, "ent-1", sink);
            Assert.Equal("committed", committed.Status);
            Assert.Equal(250, committed.InputUnits);
            Assert.Equal(1, committed.OutputUnits);
            Assert.Equal(2, committed.ProjectionVersion);
            // Repeating req-1 returns the stored transition instead of spending raw units again.
            ArcadeCommodityTransition repeat = consumer.ConsumeAtRefinery("req-1", Subject, "ent-1", sink);
            Assert.Equal(committed.TransitionId, repeat.TransitionId);
            Assert.Equal(0, consumer.GetRaw(Subject));
            Assert.Equal(1, consumer.GetRefined(Subject));
            // ent-1 may be named again, but no raw units are left, so nothing is spent and the
            // version stays at 2.
            ArcadeCommodityTransition shortOfRaw = consumer.ConsumeAtRefinery("req-2", Subject, "ent-1", sink);
            Assert.Equal("INSUFFICIENT_RAW_COMMODITY", shortOfRaw.ReasonCode);
            Assert.Equal(0, shortOfRaw.InputUnits);
            Assert.Equal(2, shortOfRaw.ProjectionVersion);
            // A denied request is not stored: after a top-up the same request id commits.
            consumer.Receive(Grant("ent-2"));
            // The raw units now come from ent-2, received after the denial, so req-2 commits this
            // time.
            Assert.Equal("committed", consumer.ConsumeAtRefinery("req-2", Subject, "ent-2", sink).Status);
            Assert.Equal(2, consumer.GetRefined(Subject));
            // Another subject with raw of its own cannot refine through this subject's receipt.
            string other = "subj_" + Hex('f');
            // The second subject gets its own binding, to char-2, and its own 250 raw units
            // through ent-3.
            consumer.BindCharacter(other, "char-2");
            ArcadeCommodityEntitlement grant = Grant("ent-3");
            grant.SubjectRef = other;
            grant.CharacterRef = "char-2";
            consumer.Receive(grant);
            // The request names ent-2, which belongs to the first subject, so the refinery demands
            // a receipt and spends none of the second subject's 250 units.
            Assert.Equal("RECEIPT_REQUIRED", consumer.ConsumeAtRefinery("req-3", other, "ent-2", sink).ReasonCode);
            Assert.Equal(250, consumer.GetRaw(other));
        }

        [Fact]
        public void ACorrectionBeforeConsumptionCompensatesOnceAndIsNotRecreditedOnResend()
        {
            Consumer consumer = ConsumerWith("ent-1");
            // Correct takes an entitlement id and the event hash it is expected to carry.
            Assert.Equal("ENTITLEMENT_NOT_FOUND", consumer.Correct("ent-9", Hex('c')));
            // With a matching hash and nothing yet spent, the correction removes the 250 credited
            // units and raises the version to 2 without freezing the subject.
            Assert.Equal("COMPENSATED", consumer.Correct("ent-1", Hex('c')));
            Assert.Equal(0, consumer.GetRaw(Subject));
            Assert.Equal(2, consumer.GetVersion(Subject));
            Assert.False(consumer.IsFrozen(Subject));
            // Resending the corrected grant counts only as a duplicate, so the units are not
            // credited again.
            Assert.True(consumer.Receive(Grant("ent-1")).Duplicate);
            Assert.Equal(0, consumer.GetRaw(Subject));
            // A correction whose hash differs from the recorded one freezes the subject.
            Assert.Equal("CORRECTION_CONFLICT", consumer.Correct("ent-1", Hex('e')));
            Assert.True(consumer.IsFrozen(Subject));
            // Correcting the same grant again takes nothing that another grant paid for.
            Consumer twice = ConsumerWith("ent-1", "ent-2");
            Assert.Equal("COMPENSATED", twice.Correct("ent-1", Hex('c')));
            Assert.Equal("COMPENSATED", twice.Correct("ent-1", Hex('c')));
            Assert.Equal(250, twice.GetRaw(Subject));
        }

        [Fact]
        public void ACorrectionAfterConsumptionIsHeldAndFreezesTheSubject()
        {
            Consumer consumer = ConsumerWith("ent-1");
            // Refining spends all 250 raw units from ent-1.
            consumer.ConsumeAtRefinery("req-1", Subject, "ent-1", Consumer.SinkId);
            // No raw units are left to take back, so the correction is held and the subject
            // frozen, while the refined unit stays.
            Assert.Equal("CORRECTION_HELD_AFTER_CONSUMPTION", consumer.Correct("ent-1", Hex('c')));
            Assert.True(consumer.IsFrozen(Subject));
            Assert.Equal(0, consumer.GetRaw(Subject));
            Assert.Equal(1, consumer.GetRefined(Subject));
            // Raw spent through another entitlement also blocks the reversal.
            Consumer other = ConsumerWith("ent-1", "ent-2");
            // The two refinings through ent-2 use up all 500 raw units from both grants, leaving 0
            // raw units even though ent-1 was never named.
            other.ConsumeAtRefinery("req-1", Subject, "ent-2", Consumer.SinkId);
            other.ConsumeAtRefinery("req-2", Subject, "ent-2", Consumer.SinkId);
            Assert.Equal("CORRECTION_HELD_AFTER_CONSUMPTION", other.Correct("ent-1", Hex('c')));
            Assert.Equal(0, other.GetRaw(Subject));
        }

        /// <summary>
        /// Builds a request that passes validation: the contract's own name, version, goal and
        /// asset, a 100-character request id and 250 units.
        /// </summary>
        private static ArcadePlatformCommodityContributionRequest Contribution() => new ArcadePlatformCommodityContributionRequest
        {
            ContractName = UtilityContract.RequestContractName,
            ContractVersion = UtilityContract.ContractVersion,
            OrganizationId = "org", RequestId = new string('r', 100), SubjectRef = Subject,
            GoalId = UtilityContract.GoalId, AssetId = UtilityContract.AssetId,
            Units = 250
        };

        /// <summary>
        /// Each row changes one field, and a valid request yields null. A 101-character request id
        /// fails where 100 passes, and both 0 and 251 units fail where 250 passes.
        /// </summary>
        [Theory]
        [InlineData("none", null)]
        [InlineData("null", "UTILITY_REQUEST_REQUIRED")]
        [InlineData("version", "UTILITY_CONTRACT_INVALID")]
        [InlineData("organization", "UTILITY_IDENTITY_REQUIRED")]
        [InlineData("requestId", "UTILITY_REQUEST_ID_INVALID")]
        [InlineData("goal", "UTILITY_TARGET_INVALID")]
        [InlineData("zero", "UTILITY_UNITS_INVALID")]
        [InlineData("over", "UTILITY_UNITS_INVALID")]
        public void ContributionRequestValidation(string fault, string code)
        {
            ArcadePlatformCommodityContributionRequest request = fault == "null" ? null : Contribution();
            switch (fault)
            {
                case "version": request.ContractVersion = 2; break;
                // An organization id consisting only of a space counts as missing.
                case "organization": request.OrganizationId = " "; break;
                case "requestId": request.RequestId = new string('r', 101); break;
                case "goal": request.GoalId = "other"; break;
                case "zero": request.Units = 0; break;
                case "over": request.Units = 251; break;
            }
            Assert.Equal(code, UtilityContract.Validate(request));
        }

        [Fact]
        public void ASignedReceiptVerifiesAndATamperedOneFails()
        {
            const string secret = "0123456789abcdef0123456789abcdef";
            // Verification looks the key up by the receipt's key id.
            var keys = new Dictionary<string, string> { ["k1"] = secret };
            var receipt = new ArcadePlatformCommodityContributionReceipt
            {
                ReceiptId = "rcpt-1", RequestId = "req-1", SubjectRef = Subject, UnitsConsumed = 50, RemainingUnits = 200
            };
            // SignReceipt throws InvalidOperationException when given a key one character shorter.
            Assert.Throws<InvalidOperationException>(() => UtilityContract.SignReceipt(receipt, secret.Substring(1), "k1"));
            UtilityContract.SignReceipt(receipt, secret, "k1");
            Assert.True(UtilityContract.VerifyReceipt(receipt, keys));
            receipt.Duplicate = true; // a repeat returns the first receipt marked duplicate
            // The Duplicate flag is not covered by the signature, so setting it leaves the receipt
            // valid.
            Assert.True(UtilityContract.VerifyReceipt(receipt, keys));
            receipt.SignatureKeyId = "k2";
            // A key id that is not in the dictionary fails verification.
            Assert.False(UtilityContract.VerifyReceipt(receipt, keys));
            receipt.SignatureKeyId = "k1";
            receipt.UnitsConsumed = 60;
            // Changing a signed field such as UnitsConsumed makes verification fail.
            Assert.False(UtilityContract.VerifyReceipt(receipt, keys));
        }

        /// <summary>
        /// Builds an inventory view with ProjectionVersion 1, meaning one reward has been received.
        /// </summary>
        private static ArcadePlatformCharacterInventoryView View(long version = 1) => new ArcadePlatformCharacterInventoryView
        {
            Ok = true, OrganizationId = "org", SubjectRef = Subject, CharacterRef = "char-1", ProjectionVersion = version
        };

        /// <summary>
        /// Builds a utility status for the same organization, subject and character, with its own
        /// inventory projection version of 4.
        /// </summary>
        private static ArcadePlatformCommodityUtilityStatus Utility(bool complete = false, long contributed = 0, bool enabled = true) =>
            new ArcadePlatformCommodityUtilityStatus
            {
                OrganizationId = "org", SubjectRef = Subject, CharacterRef = "char-1", GoalComplete = complete,
                PlayerContributedUnits = contributed, ContributionEnabled = enabled, InventoryProjectionVersion = 4
            };

        /// <summary>
        /// The rows show the order of precedence: a complete goal wins over a recorded
        /// contribution, which wins over a received reward. Version 0 with nothing else means no
        /// reward has arrived yet.
        /// </summary>
        [Theory]
        [InlineData(1L, true, 50L, "community_goal_complete", "continue_world_progression")]
        [InlineData(1L, false, 50L, "community_contribution_recorded", "contribute_more_or_continue_playing")]
        [InlineData(1L, false, 0L, "ready_to_contribute", "contribute_solar_plasma")]
        [InlineData(0L, false, 0L, "waiting_for_arcade_reward", "complete_solar_run")]
        public void JourneyStagePrecedence(long version, bool complete, long contributed, string stage, string next)
        {
            ArcadePlatformPlayerJourneyStatus status = ArcadePlatformPlayerJourneyContract.Build(View(version), Utility(complete, contributed));
            Assert.Equal(stage, status.Stage);
            Assert.Equal(next, status.NextAction);
        }

        [Fact]
        public void JourneyMergesBothViewsAndRefusesMismatchedOrFailedOnes()
        {
            // With contribution disabled, the next action becomes continue_playing.
            ArcadePlatformCommodityUtilityStatus utility = Utility(enabled: false);
            utility.RealTokenMovement = true;
            ArcadePlatformCharacterInventoryView view = View();
            view.SimulationOnly = false;
            ArcadePlatformPlayerJourneyStatus status = ArcadePlatformPlayerJourneyContract.Build(view, utility);
            Assert.Equal("continue_playing", status.NextAction);
            // The merged status takes projection version 4 from the utility status rather than the
            // view's 1. It takes SimulationOnly from the view and RealTokenMovement from the
            // utility status.
            Assert.Equal(4, status.InventoryProjectionVersion);
            Assert.False(status.SimulationOnly);
            Assert.True(status.RealTokenMovement);
            ArcadePlatformCommodityUtilityStatus stranger = Utility();
            // A different character on either side makes Build throw, with the reason as the
            // exception message.
            stranger.CharacterRef = "char-2";
            Assert.Equal("PLAYER_JOURNEY_IDENTITY_MISMATCH",
                Assert.Throws<InvalidOperationException>(() => ArcadePlatformPlayerJourneyContract.Build(View(), stranger)).Message);
            ArcadePlatformCommodityUtilityStatus failed = Utility();
            // A failed utility read also throws, with its own message.
            failed.Ok = false;
            Assert.Equal("PLAYER_JOURNEY_STATE_UNAVAILABLE",
                Assert.Throws<InvalidOperationException>(() => ArcadePlatformPlayerJourneyContract.Build(View(), failed)).Message);
        }

        [Fact]
        public void InventoryDisplayStates()
        {
            // An error code decides the state first. An invalid inventory ticket asks for a
            // session refresh, while another error such as NETWORK reads as temporarily
            // unavailable.
            Assert.Equal(ArcadeContinuityInventoryDisplay.StateSessionRefreshRequired,
                InventoryText.Build(View(), "INVENTORY_TICKET_INVALID").State);
            Assert.Equal(ArcadeContinuityInventoryDisplay.StateTemporarilyUnavailable,
                InventoryText.Build(View(), "NETWORK").State);
            ArcadePlatformCharacterInventoryView noCharacter = View();
            // An empty character reference means no character is linked yet.
            noCharacter.CharacterRef = "";
            Assert.Equal("waiting_for_character", InventoryText.Build(noCharacter).State);
            ArcadePlatformCharacterInventoryView view = View();
            // An entry counts when its role is solar_plasma_raw or its asset id matches, so 200 +
            // 50 = 250. The refined role is left out and the null entry is skipped.
            view.Assets = new List<ArcadePlatformRewardGrant>
            {
                new ArcadePlatformRewardGrant { CommodityRole = "solar_plasma_raw", Units = 200 },
                new ArcadePlatformRewardGrant { AssetId = InventoryText.SolarPlasmaAssetId, Units = 50 },
                new ArcadePlatformRewardGrant { CommodityRole = "solar_plasma_refined", Units = 7 },
                null
            };
            ArcadeContinuityInventoryDisplay shown = InventoryText.Build(view);
            Assert.Equal("available_in_mmo", shown.State);
            Assert.True(shown.IsAvailable);
            Assert.Equal(250, shown.SolarPlasmaUnits);
            Assert.Contains("250 simulated Solar Plasma", shown.Detail);
            // With projection version 0, the view shows waiting_for_reward even though assets are
            // listed.
            view.ProjectionVersion = 0;
            Assert.Equal("waiting_for_reward", InventoryText.Build(view).State);
        }

        /// <summary>
        /// Builds a journey status with 50 units available, a goal of 1000 and contribution
        /// enabled, unless a test overrides them.
        /// </summary>
        private static ArcadePlatformPlayerJourneyStatus Journey(string stage, bool enabled = true, long available = 50,
            long contributed = 0, long target = 1000, bool complete = false) => new ArcadePlatformPlayerJourneyStatus
            {
                Stage = stage, ContributionEnabled = enabled, SolarPlasmaAvailableUnits = available,
                CommunityGoalContributedUnits = contributed, CommunityGoalTargetUnits = target, CommunityGoalComplete = complete
            };

        [Fact]
        public void JourneyDisplayProgressContributionAndRecovery()
        {
            // 250 of 1000 gives progress 0.25, and the ready stage counts as two completed steps.
            ArcadeContinuityPlayerJourneyDisplay ready = JourneyText.Build(Journey("ready_to_contribute", contributed: 250), null);
            Assert.True(ready.CanContribute);
            Assert.Equal(0.25f, ready.CommunityProgress, 4);
            Assert.False(ready.NeedsReconnect);
            Assert.Equal(2, ready.CompletedSteps);
            Assert.Equal("", ready.RecoveryAction);
            // 49 available units are not enough to contribute, while the default 50 is. Disabling
            // contribution also blocks it.
            Assert.False(JourneyText.Build(Journey("ready_to_contribute", available: 49), null).CanContribute);
            Assert.False(JourneyText.Build(Journey("ready_to_contribute", enabled: false), null).CanContribute);
            // A completed goal counts four steps and offers no contribution.
            ArcadeContinuityPlayerJourneyDisplay done = JourneyText.Build(Journey("community_goal_complete", complete: true), null);
            Assert.False(done.CanContribute);
            Assert.Equal(4, done.CompletedSteps);
            // The unknown stage x counts no steps. Progress of 75 / 50 is capped at 1, and a
            // target of 0 gives 0 progress instead of a division.
            ArcadeContinuityPlayerJourneyDisplay unknown = JourneyText.Build(Journey("x", contributed: 75, target: 50), null);
            Assert.Equal(1f, unknown.CommunityProgress);
            Assert.Equal(0, unknown.CompletedSteps);
            Assert.Equal(0f, JourneyText.Build(Journey("x", contributed: 75, target: 0), null).CommunityProgress);
            // With no journey, the error code inventory_ticket_expired, after trimming, asks for a
            // reconnect. The stage falls back to waiting_for_arcade_reward, and SimulationOnly
            // comes from the inventory display.
            ArcadeContinuityPlayerJourneyDisplay expired = JourneyText.Build(null,
                new ArcadeContinuityInventoryDisplay { IsSimulationOnly = false }, "", " inventory_ticket_expired ");
            Assert.True(expired.NeedsReconnect);
            Assert.StartsWith("Press R to reconnect", expired.RecoveryAction);
            Assert.Equal("waiting_for_arcade_reward", expired.Stage);
            Assert.False(expired.SimulationOnly);
            // A failed pairing asks for a fresh pairing code instead.
            ArcadeContinuityPlayerJourneyDisplay failed = JourneyText.Build(null, null, "pairing_failed", "");
            Assert.True(failed.NeedsReconnect);
            Assert.Equal("Press R to request a fresh pairing code.", failed.RecoveryAction);
        }

        /// <summary>
        /// The rows show precedence. A pairing service error or a failed pairing (trimmed, in any
        /// case) pauses for recovery before pending admission is considered. An available inventory
        /// or a connected pairing reads as active, and anything else waits for admission.
        /// </summary>
        [Theory]
        [InlineData("connected", "PAIRING_SERVICE_UNAVAILABLE", true, "paused_for_recovery")]
        [InlineData(" Pairing_Failed ", "", true, "paused_for_recovery")]
        [InlineData("pending", "", true, "admission_pending")]
        [InlineData("", "", true, "active")]
        [InlineData("connected", "", false, "active")]
        [InlineData("unknown", "", false, "waiting_for_admission")]
        public void ClosedCohortDisplayPrecedence(string pairing, string error, bool inventory, string state)
        {
            ArcadeContinuityClosedCohortDisplay display = ArcadeContinuityClosedCohortPresentation.Build(pairing, error, inventory);
            Assert.Equal(state, display.State);
            Assert.Equal(state == "paused_for_recovery", display.RecoveryRequired);
            Assert.Equal(state == "admission_pending", display.AdmissionPending);
        }

        /// <summary>
        /// Two recovery attempts with one completion mean a recovery is still running, and an
        /// invalid inventory ticket also counts as recovery. Here PAIRING_SERVICE_UNAVAILABLE
        /// leaves the session healthy, and a pending pairing is healthy too.
        /// </summary>
        [Theory]
        [InlineData(2, 1, "connected", "", "recovery_active")]
        [InlineData(0, 0, "connected", "inventory_ticket_invalid", "recovery_active")]
        [InlineData(0, 0, "pending", "", "pairing_in_progress")]
        [InlineData(0, 0, "connected", "PAIRING_SERVICE_UNAVAILABLE", "healthy")]
        public void SessionSignalStates(int attempts, int completions, string pairing, string error, string state)
        {
            var metrics = new ArcadeContinuityPlayerExperienceMetrics { RecoveryAttempts = attempts, RecoveryCompletions = completions };
            ArcadeContinuityCohortSessionSignal signal = ArcadeContinuityCohortSessionPresentation.Build(metrics, pairing, error);
            Assert.Equal(state, signal.State);
            Assert.Equal(state != "recovery_active", signal.Healthy);
        }

        [Fact]
        public void HealthySessionDetailShowsP95OnlyAfterARead()
        {
            // With no metrics, the detail waits for the first journey read.
            Assert.StartsWith("Awaiting first journey read", ArcadeContinuityCohortSessionPresentation.Build(null, "", "").Detail);
            var metrics = new ArcadeContinuityPlayerExperienceMetrics { JourneyReads = 3, JourneyReadP95Milliseconds = 123.4, PairingCompletions = 2 };
            // After three reads, the p95 of 123.4 ms is shown as 123.
            Assert.Equal("Journey p95 123 ms; 2 pairing completion(s).", ArcadeContinuityCohortSessionPresentation.Build(metrics, "connected", "").Detail);
        }

        [Fact]
        public void ReleaseCheckInPutsRecoveryFirstAndOpensOnlyAfterContribution()
        {
            var unhealthy = new ArcadeContinuityCohortSessionSignal { Healthy = false };
            // An unhealthy session signal takes precedence even over a completed goal.
            Assert.Equal("recovery_first", ArcadeContinuityReleaseCheckInPresentation.Build("community_goal_complete", unhealthy).State);
            // The stage is trimmed and matched in any case. With no signal, a recorded
            // contribution opens feedback and shows in the HUD.
            ArcadeContinuityReleaseCheckInDisplay ready = ArcadeContinuityReleaseCheckInPresentation.Build(" Community_Contribution_Recorded ", null);
            Assert.True(ready.FeedbackReady);
            Assert.True(ready.ShowInHud);
            // Before any contribution, the check-in stays hidden.
            ArcadeContinuityReleaseCheckInDisplay waiting = ArcadeContinuityReleaseCheckInPresentation.Build("ready_to_contribute",
                new ArcadeContinuityCohortSessionSignal { Healthy = true });
            Assert.Equal("journey_in_progress", waiting.State);
            Assert.False(waiting.ShowInHud);
        }

        /// <summary>
        /// Builds metrics that pass every gate check: 5 of 5 admitted, 4 completed, a pairing p95
        /// of 120 s, a read p95 of 750 ms and 2 of 2 recoveries.
        /// </summary>
        private static ArcadeContinuityClosedCohortMetrics GoodCohort() => new ArcadeContinuityClosedCohortMetrics
        {
            PlannedParticipants = 5, AdmittedParticipants = 5, CompletedParticipants = 4,
            PairingCompletionP95Seconds = 120, JourneyReadP95Milliseconds = 750, RecoveryAttempts = 2, RecoveryCompletions = 2
        };

        /// <summary>
        /// Each row breaks one check, so exactly one blocker appears. 21 participants exceed the
        /// bound, 4 of 5 admitted leaves coverage short, and 3 of 4 completed fails where 4 of 5
        /// passes. 120.5 s and 751 ms sit just above their limits, and 3 completions against 2
        /// attempts fails recovery.
        /// </summary>
        [Theory]
        [InlineData("planned", "bounded_cohort")]
        [InlineData("admitted", "admission_coverage")]
        [InlineData("completed", "journey_completion")]
        [InlineData("pairing", "pairing_completion")]
        [InlineData("read", "journey_read_latency")]
        [InlineData("recovery", "recovery_success")]
        [InlineData("duplicates", "duplicate_effects")]
        [InlineData("identifiers", "private_evidence")]
        [InlineData("simulation", "real_token_movement")]
        [InlineData("tokens", "real_token_movement")]
        public void CohortGateBlocksEachFailingCheck(string fault, string blocker)
        {
            ArcadeContinuityClosedCohortGate good = ArcadeContinuityClosedCohortGateEvaluator.Evaluate(GoodCohort());
            Assert.True(good.Ready);
            Assert.Empty(good.Blockers);
            ArcadeContinuityClosedCohortMetrics metrics = GoodCohort();
            switch (fault)
            {
                case "planned": metrics.PlannedParticipants = metrics.AdmittedParticipants = 21; metrics.CompletedParticipants = 21; break;
                case "admitted": metrics.AdmittedParticipants = 4; break;
                case "completed": metrics.PlannedParticipants = metrics.AdmittedParticipants = 4; metrics.CompletedParticipants = 3; break;
                case "pairing": metrics.PairingCompletionP95Seconds = 120.5; break;
                case "read": metrics.JourneyReadP95Milliseconds = 751; break;
                case "recovery": metrics.RecoveryCompletions = 3; break;
                case "duplicates": metrics.DuplicateEffects = 1; break;
                case "identifiers": metrics.ParticipantIdentifiersIncluded = true; break;
                case "simulation": metrics.SimulationOnly = false; break;
                case "tokens": metrics.RealTokenMovement = true; break;
            }
            ArcadeContinuityClosedCohortGate gate = ArcadeContinuityClosedCohortGateEvaluator.Evaluate(metrics);
            Assert.False(gate.Ready);
            Assert.Equal(new[] { blocker }, gate.Blockers);
            // The gate reports no token movement in any row, including the row whose metrics set
            // it.
            Assert.False(gate.RealTokenMovement);
        }

        [Fact]
        public void CohortGateWithoutMetricsOrAdmissionsBlocks()
        {
            // Null metrics yield only metrics_required.
            Assert.Equal(new[] { "metrics_required" }, ArcadeContinuityClosedCohortGateEvaluator.Evaluate(null).Blockers);
            var empty = new ArcadeContinuityClosedCohortMetrics();
            // Default metrics fail only the cohort-bound and completion checks.
            Assert.Equal(new[] { "bounded_cohort", "journey_completion" }, ArcadeContinuityClosedCohortGateEvaluator.Evaluate(empty).Blockers);
        }

        [Fact]
        public void TelemetryCountsPairingRecoveryAndNearestRankP95()
        {
            var telemetry = new ArcadeContinuityPlayerExperienceTelemetry();
            // Reads of 200 down to 10 ms arrive in descending order. Only the 30 ms read fails,
            // but it still counts as a read.
            for (int i = 20; i >= 1; i--) telemetry.JourneyReadFinished(i * 10, i != 3);
            telemetry.PairingStarted(Now, false);
            telemetry.PairingStarted(Now.AddSeconds(10), true); // restarting overwrites the first start
            telemetry.PairingFinished(Now.AddSeconds(40), true);
            telemetry.PairingFinished(Now.AddSeconds(90), true); // no start: counted, no duration
            telemetry.PairingStarted(Now, true);
            telemetry.PairingFinished(Now.AddSeconds(5), false);
            ArcadeContinuityPlayerExperienceMetrics metrics = telemetry.Snapshot();
            Assert.Equal(20, metrics.JourneyReads);
            Assert.Equal(1, metrics.JourneyReadFailures);
            // Nearest rank takes the ceil(0.95 × 20) = 19th smallest of the twenty durations,
            // which is 190. Dropping the failed 30 ms read would leave nineteen values and give
            // 200.
            Assert.Equal(190, metrics.JourneyReadP95Milliseconds);
            // The three starts count as pairing attempts. The two successful finishes count as
            // completions, including the one with no start.
            Assert.Equal(3, metrics.PairingAttempts);
            Assert.Equal(2, metrics.PairingCompletions);
            // Only the restarted pairing has a duration: 40 - 10 = 30 s.
            Assert.Equal(30, metrics.PairingCompletionP95Seconds);
            // The restart and the last start were flagged as recovery, and only the restart
            // finished successfully. That gives 1 of 2, a rate of 0.5.
            Assert.Equal(2, metrics.RecoveryAttempts);
            Assert.Equal(1, metrics.RecoveryCompletions);
            Assert.Equal(0.5, metrics.RecoverySuccessRate);
            // With no recovery attempts, the success rate is 1.
            Assert.Equal(1, new ArcadeContinuityPlayerExperienceTelemetry().Snapshot().RecoverySuccessRate);
        }
    }
}
