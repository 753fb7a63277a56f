/*
 * Each test drives a fresh playable scene frame by frame against an Arcade platform server run in
 * this process, then checks the continuity client's state, the HUD text and the signed receipts.
 * Load subscribes receipts to the client's completion event, so its count tells how many
 * contributions have completed. Frames steps one frame at a time until a condition holds, because
 * the HTTP answers arrive in real time, not per frame. The Player collection keeps these tests
 * from running in parallel with the others in it, since the player's state is static, and Dispose
 * stops any server still running.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using ArcadePlatform;
using NORREDOR.DOTS.Playable;
using NORREDOR.Economy.Continuity;
using UnityEngine;
using Xunit;

namespace Realm.Tests
{
    /// <summary>
    /// The continuity client and its HUD in the launcher's playable scene, against the Arcade
    /// platform stand-in started in-process on its loopback port.
    /// </summary>
    [Collection("Player")]
    public sealed class ArcadeContinuityTests : IDisposable
    {
        /// <summary>
        /// Only the handler that Load adds fills this list. xUnit builds a new test class instance
        /// per test, so each test starts with it empty.
        /// </summary>
        private readonly List<ArcadePlatformCommodityContributionReceipt> receipts = new List<ArcadePlatformCommodityContributionReceipt>();
        /// <summary>
        /// This is null before StartServer and after StopServer, so a test may load the scene with
        /// no server and see the service as down.
        /// </summary>
        private ArcadePlatformServer server;
        private Game game;
        private ArcadeContinuityInventoryClient client;

        public void Dispose() => StopServer();

        [Fact]
        public void PairingShowsTheCodeThenConnectsReadsAndAwardMakesTheJourneyReady()
        {
            StartServer(TimeSpan.FromMinutes(5));
            Load();
            Assert.True(game.Until("CONNECT THIS MMO SESSION", 300));
            // The code is two groups of four capitals or digits split by one space, such as "AB12
            // CD34", and the HUD shows it.
            Assert.Matches("^[A-Z0-9]{4} [A-Z0-9]{4}$", client.PairingCode);
            Assert.Contains(client.PairingCode, game.Text);
            // Unconfirmed, the polls keep the pairing pending.
            game.Do("wait 300");
            Assert.Equal("pending", client.PairingState);

            // Confirm answers with a status text. Once the code is confirmed, the client's next
            // poll reads the journey, which stays null until then.
            Assert.StartsWith("paired", server.Confirm(client.PairingCode));
            Assert.True(Frames(() => client.PlayerJourneyStatus != null));
            Assert.Equal("connected", client.PairingState);
            Assert.Equal("waiting_for_reward", client.CurrentDisplay.State);
            Assert.Equal(0, client.UtilityStatus.AvailableUnits);
            Assert.Equal("waiting_for_arcade_reward", client.PlayerJourneyStatus.Stage);

            server.Award(250);
            // The next automatic refresh (every 5 s) reads the award.
            Assert.True(Frames(() => client.PlayerJourneyStatus.Stage == "ready_to_contribute"));
            Assert.Contains("250 simulated Solar Plasma is available on this character.", game.Text);
            Assert.Equal(250, client.CurrentDisplay.SolarPlasmaUnits);
            Assert.Contains("Solar Plasma is ready", game.Text);
            Assert.Contains("PRESS C TO CONTRIBUTE 50", game.Text);
        }

        [Fact]
        public void ContributingWithCAndEReturnsSignedReceiptsAndARepeatedRequestIsNotCharged()
        {
            Connect(250);
            game.Do("press c");
            Assert.True(Frames(() => receipts.Count == 1 && client.UtilityStatus.GoalContributedUnits == 50));
            // One more frame runs, so the HUD text read below is drawn after the state that the
            // condition saw.
            game.Do("wait 1");
            ArcadePlatformCommodityContributionReceipt first = receipts[0];
            // A contribution is the 50 units the HUD offers, so 250 leaves 200 on the receipt.
            Assert.Equal(50, first.UnitsConsumed);
            Assert.Equal(200, first.RemainingUnits);
            // The receipt's signature is checked with the server's secret, looked up by the key id
            // that the receipt names.
            Assert.True(ArcadePlatformCommodityUtilityContract.VerifyReceipt(first, new Dictionary<string, string> { [server.ReceiptKeyId] = server.ReceiptSecret }));
            Assert.Contains("Rubble power: 50 / 1,000", game.Text);
            Assert.Contains("Community progress 50 / 1000.", game.Text);

            // At the contribution site, with nothing carried, E contributes through the client.
            game.Teleport(RealmCommunityWorldLayout.ContributionPoint);
            Assert.Contains("Press E to contribute 50 Arcade-earned Solar Plasma", game.Text);
            game.Do("press e");
            Assert.True(Frames(() => receipts.Count == 2 && client.UtilityStatus.GoalContributedUnits == 100));
            Assert.NotEqual(first.RequestId, receipts[1].RequestId);
            game.Do("wait 1");
            Assert.Contains("Community progress 100 / 1000.", game.Text);
            Assert.Contains("Rubble power: 100 / 1,000", game.Text);
            Assert.Contains("Your contribution is shaping the Enclave", game.Text);

            // The client's retry sends the same request again: the first receipt comes back.
            string ticket = (string)typeof(ArcadeContinuityInventoryClient)
                .GetField("localUtilityActionTicket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            using var http = new HttpClient();
            var retry = new HttpRequestMessage(HttpMethod.Post, ArcadePlatformServer.Prefix + "player-utility-contributions")
            {
                Content = new StringContent("{\"requestId\":\"" + first.RequestId + "\",\"units\":50,\"requestedAt\":\"" + first.AppliedAt + "\"}", Encoding.UTF8, "application/json")
            };
            retry.Headers.Add("x-teltavo-utility-action-ticket", ticket);
            var repeated = JsonDocument.Parse(http.Send(retry).Content.ReadAsStream()).RootElement;
            Assert.True(repeated.GetProperty("duplicate").GetBoolean());
            Assert.Equal(first.ReceiptId, repeated.GetProperty("receiptId").GetString());
            // RefreshNow makes the client read the balance again instead of waiting for its timed
            // refresh.
            client.RefreshNow();
            // 150 is 250 less two contributions of 50, so the replay charged nothing and added
            // nothing to the player's total.
            Assert.True(Frames(() => client.UtilityStatus.AvailableUnits == 150 && client.UtilityStatus.PlayerContributedUnits == 100));

            // Deactivated while a contribution is pending, the client contributes again once back.
            client.ContributeSolarPlasma(50);
            client.gameObject.SetActive(false);
            client.gameObject.SetActive(true);
            client.ContributeSolarPlasma(50);
            Assert.True(Frames(() => receipts.Count == 3));
        }

        [Fact]
        public void AShortBalanceIsRefusedAndReachingTheGoalOpensThePassage()
        {
            // 30 units is less than one 50-unit contribution, so neither C nor E at the site may
            // produce a receipt.
            Connect(30);
            game.Teleport(RealmCommunityWorldLayout.ContributionPoint);
            game.Do("press c");
            game.Do("wait 30");
            Assert.Empty(receipts);
            game.Do("press e");
            Assert.True(game.Until("Not enough Solar Plasma is available. Win another Arcade challenge.", 600));
            Assert.Empty(receipts);

            // 970 on top of the remaining 30 makes 1000. The four calls below send 950, and each
            // waits for the in-flight flag to clear before the next one starts.
            server.Award(970);
            foreach (long units in new long[] { 250, 250, 250, 200 })
            {
                int count = receipts.Count;
                client.ContributeSolarPlasma(units);
                Assert.True(Frames(() => receipts.Count == count + 1 && !client.ContributionInFlight));
            }
            GameObject blockade = GameObject.Find("Fractured Avalanche Blockade");
            Assert.True(blockade.activeSelf);
            // E sends the last 50, which brings the community total to the 1000 goal, deactivates
            // the blockade and then disables further contributions.
            game.Do("press e");
            Assert.True(Frames(() => receipts.Count == 5));
            Assert.True(receipts[4].GoalComplete);
            Assert.False(blockade.activeSelf);
            Assert.True(game.Until("The community passage is open", 300));
            Assert.Contains("COMMUNITY POWER GOAL COMPLETE: the rubble passage is opening", game.Text);
            Assert.True(Frames(() => !client.UtilityStatus.ContributionEnabled));
        }

        [Fact]
        public void AServiceDownAtStartAndAnExpiredPairingAskForRAndRPairsAgain()
        {
            // No server has been started, so the first request fails and the client offers
            // recovery.
            Load();
            Assert.True(game.Until("Check your connection, then press R to retry.", 300));
            Assert.Contains("SAFE RECOVERY", game.Text);

            // The pairing lifetime is one second, so sleeping 1.1 s lets the code expire before it
            // is confirmed.
            StartServer(TimeSpan.FromSeconds(1));
            game.Do("press r");
            Assert.True(game.Until("CONNECT THIS MMO SESSION", 300));
            string code = client.PairingCode;
            Thread.Sleep(1100);
            Assert.Contains("expired", server.Confirm(code));
            Assert.True(game.Until("Press R to request a fresh pairing code.", 300));
            Assert.Equal("PAIRING_EXPIRED", client.LastErrorCode);

            game.Do("press r");
            Assert.True(game.Until("CONNECT THIS MMO SESSION", 300));
            Assert.NotEqual(code, client.PairingCode);
        }

        [Fact]
        public void AServiceThatGoesDownAndForgetsTheTicketAsksForRAndRPairsAgain()
        {
            Connect(250);
            // Stopping the server while connected makes the client's next request fail.
            StopServer();
            Assert.True(game.Until("TEMPORARILY UNAVAILABLE", 600));
            Assert.Equal("ACCOUNT_INVENTORY_UNAVAILABLE", client.LastErrorCode);
            // R only acts once a reconnect is needed.
            game.Do("press r", "wait 2");
            Assert.Equal("connected", client.PairingState);

            // The service comes back with its memory cleared, so the session's ticket is refused.
            StartServer(TimeSpan.FromMinutes(5));
            Assert.True(game.Until("SESSION REFRESH REQUIRED", 600));
            Assert.Equal("INVENTORY_TICKET_INVALID", client.LastErrorCode);
            game.Do("press r");
            Assert.True(game.Until("CONNECT THIS MMO SESSION", 300));
            server.Confirm(client.PairingCode);
            Assert.True(Frames(() => client.CurrentDisplay.State == "waiting_for_reward"));
        }

        [Fact]
        public void IHidesAndShowsTheHud()
        {
            Load();
            game.Do("wait 2");
            Assert.Contains("ARCADE TO ENCLAVE JOURNEY", game.Text);
            game.Do("press i", "wait 2");
            Assert.DoesNotContain("ARCADE TO ENCLAVE JOURNEY", game.Text);
            Assert.Contains("ENCLAVE RESTORATION | LOCAL AUTHORITY SANDBOX", game.Text);
            game.Do("press i", "wait 2");
            Assert.Contains("ARCADE TO ENCLAVE JOURNEY", game.Text);
        }

        private void StartServer(TimeSpan pairingLifetime)
        {
            server = new ArcadePlatformServer(pairingLifetime);
            server.Start();
        }

        private void StopServer()
        {
            // The null check and the cleared field mean that Dispose, after a test that already
            // stopped the server, does nothing more.
            server?.Stop();
            server = null;
        }

        private void Load()
        {
            game = new Game("playable");
            client = GameObject.Find("Realm Playable Shell").GetComponent<ArcadeContinuityInventoryClient>();
            // The handler is attached right after the scene loads, so receipts counts every
            // completed contribution of this scene.
            client.UtilityContributionCompleted += receipts.Add;
        }

        /// <summary>Pairs a fresh scene, awards the units and waits until the HUD shows them.</summary>
        private void Connect(long units)
        {
            StartServer(TimeSpan.FromMinutes(5));
            Load();
            Assert.True(game.Until("CONNECT THIS MMO SESSION", 300));
            server.Confirm(client.PairingCode);
            server.Award(units);
            // PlayerJourneyStatus is null until the first read after pairing, hence the
            // null-conditional.
            Assert.True(Frames(() => client.PlayerJourneyStatus?.SolarPlasmaAvailableUnits == units));
        }

        /// <summary>Runs frames until the condition holds; the requests answer in real time.</summary>
        private bool Frames(Func<bool> condition, int maximum = 900)
        {
            // The condition is checked before each frame, so a condition already true runs no
            // frames. At most maximum frames run, 900 by default, and the last check is the
            // result.
            for (int i = 0; i < maximum && !condition(); i++)
            {
                game.Do("wait 1");
            }
            return condition();
        }
    }
}
