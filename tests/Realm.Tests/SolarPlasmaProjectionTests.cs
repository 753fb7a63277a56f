/*
 * Feeds local award envelopes into a LocalSolarPlasmaProjection and checks the decision returned
 * by each Apply: success, duplicate flag, error code, and the snapshot of raw balance and
 * applied-award count. The projection keeps state across calls, so each test applies awards in
 * sequence and checks that refused or replayed envelopes leave the balance and count unchanged.
 */
using NORREDOR.DOTS.Economy;
using Xunit;

namespace Realm.Tests
{
    public class SolarPlasmaProjectionTests
    {
        /// <summary>
        /// The defaults build one valid local award of 100, and each test changes a single field to
        /// make its case.
        /// </summary>
        private static LocalSolarPlasmaAwardEnvelope Award(string awardId = "award-1", string ticketId = "ticket-1",
            long amount = 100, string policy = "policy-1", string digest = "digest-1", bool local = true) =>
            new LocalSolarPlasmaAwardEnvelope(awardId, ticketId, amount, policy, digest, local);

        [Fact]
        public void AnAwardIsCreditedAndAnIdenticalReplayIsADuplicate()
        {
            var projection = new LocalSolarPlasmaProjection();
            LocalProjectionDecision applied = projection.Apply(Award());
            Assert.True(applied.Success);
            Assert.False(applied.Duplicate);
            Assert.Equal(100, applied.Snapshot.RawSolarPlasma);
            Assert.Equal(1, applied.Snapshot.AppliedAwards);
            // An identical replay succeeds but is flagged as a duplicate and adds nothing.
            LocalProjectionDecision replay = projection.Apply(Award());
            Assert.True(replay.Success);
            Assert.True(replay.Duplicate);
            Assert.Equal(100, replay.Snapshot.RawSolarPlasma);
            Assert.Equal(1, replay.Snapshot.AppliedAwards);
            // A new id and ticket add 50: 100 + 50 = 150.
            Assert.Equal(150, projection.Apply(Award("award-2", "ticket-2", 50)).Snapshot.RawSolarPlasma);
            Assert.Equal(2, projection.GetSnapshot().AppliedAwards);
        }

        [Fact]
        public void AReusedAwardIdOrTicketWithAnotherPayloadIsRefused()
        {
            var projection = new LocalSolarPlasmaProjection();
            projection.Apply(Award());
            // The same award id with a different digest is a conflict, not a duplicate.
            LocalProjectionDecision conflict = projection.Apply(Award(digest: "digest-2"));
            Assert.False(conflict.Success);
            Assert.Equal("ConflictingAwardId", conflict.ErrorCode);
            Assert.Equal(100, conflict.Snapshot.RawSolarPlasma);
            // A new award id that reuses a ticket already credited is refused as well.
            LocalProjectionDecision ticket = projection.Apply(Award(awardId: "award-2"));
            Assert.Equal("TicketAlreadyAwarded", ticket.ErrorCode);
            Assert.Equal(1, ticket.Snapshot.AppliedAwards);
            Assert.Equal(100, projection.GetSnapshot().RawSolarPlasma);
        }

        [Theory]
        [InlineData("null", "MissingAward")]
        [InlineData("remote", "NonLocalAwardRejected")]
        [InlineData("awardId", "MissingAwardId")]
        [InlineData("ticketId", "MissingTicketId")]
        [InlineData("policy", "MissingPolicyVersion")]
        [InlineData("digest", "MissingOutcomeDigest")]
        [InlineData("amount", "InvalidAmount")]
        public void EachInvalidFieldIsRefusedWithItsCodeAndNothingChanges(string fault, string code)
        {
            var projection = new LocalSolarPlasmaProjection();
            // A first award of 5 gives a non-zero baseline, so an unchanged 5 and 1 show that the
            // refused award altered nothing.
            projection.Apply(Award("seed", "seed-ticket", 5));
            // Blank here covers null, empty and whitespace including a tab, and an amount of 0
            // counts as invalid.
            LocalSolarPlasmaAwardEnvelope award = fault switch
            {
                "null" => null,
                "remote" => Award(local: false),
                "awardId" => Award(awardId: " "),
                "ticketId" => Award(ticketId: ""),
                "policy" => Award(policy: null),
                "digest" => Award(digest: "\t"),
                _ => Award(amount: 0)
            };
            LocalProjectionDecision decision = projection.Apply(award);
            Assert.False(decision.Success);
            Assert.Equal(code, decision.ErrorCode);
            Assert.Equal(5, decision.Snapshot.RawSolarPlasma);
            Assert.Equal(1, decision.Snapshot.AppliedAwards);
        }
    }
}
