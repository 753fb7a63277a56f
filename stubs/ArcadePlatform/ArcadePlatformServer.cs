// Stand-in for the Arcade platform service that the continuity client pairs with, reads and
// contributes to: one account held in memory, served over HTTP on the loopback address only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NORREDOR.Economy.Continuity;

namespace ArcadePlatform
{
    public sealed class ArcadePlatformServer
    {
        public const string Prefix = "http://127.0.0.1:17843/arcade-platform/v2/";
        private const string OrganizationId = "arcade-local";
        private const string SubjectRef = "player-local-1";
        private const string CharacterRef = "character-local-1";
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private sealed class Pairing
        {
            public string Id, Code, PollToken, InventoryReadTicket, UtilityActionTicket;
            public DateTime ExpiresAtUtc;
        }

        private sealed class ContributionBody
        {
            public string requestId { get; set; }
            public long units { get; set; }
            public string requestedAt { get; set; }
        }

        private readonly TimeSpan pairingLifetime;
        private readonly object gate = new object();
        private readonly Dictionary<string, Pairing> pairings = new Dictionary<string, Pairing>();
        private readonly HashSet<string> readTickets = new HashSet<string>();
        private readonly HashSet<string> actionTickets = new HashSet<string>();
        private readonly Dictionary<string, ArcadePlatformCommodityContributionReceipt> receipts =
            new Dictionary<string, ArcadePlatformCommodityContributionReceipt>();
        private HttpListener listener;
        private long availableUnits;
        private long contributedUnits;
        private long projectionVersion;

        public ArcadePlatformServer(TimeSpan pairingLifetime)
        {
            this.pairingLifetime = pairingLifetime;
        }

        public string ReceiptKeyId { get; } = "arcade-local-receipts-1";
        public string ReceiptSecret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Stop()
        {
            listener.Close();
        }

        /// <summary>The account holder enters the code that the game shows.</summary>
        public string Confirm(string code)
        {
            string normalized = (code ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            lock (gate)
            {
                Pairing pairing = pairings.Values.FirstOrDefault(p => p.Code == normalized && p.InventoryReadTicket == null);
                if (pairing == null) return "no pending pairing has the code " + normalized;
                if (pairing.ExpiresAtUtc <= DateTime.UtcNow) return "the pairing " + normalized + " has expired";
                pairing.InventoryReadTicket = NewSecret();
                pairing.UtilityActionTicket = NewSecret();
                readTickets.Add(pairing.InventoryReadTicket);
                actionTickets.Add(pairing.UtilityActionTicket);
                return "paired " + normalized;
            }
        }

        /// <summary>An Arcade win credits raw Solar Plasma to the account.</summary>
        public string Award(long units)
        {
            if (units <= 0) return "award needs a positive number of units";
            lock (gate)
            {
                availableUnits += units;
                projectionVersion++;
                return "awarded " + units + " Solar Plasma; " + availableUnits + " available";
            }
        }

        public string Status()
        {
            lock (gate)
            {
                string pending = string.Join(", ", pairings.Values.Where(p => p.InventoryReadTicket == null && p.ExpiresAtUtc > DateTime.UtcNow).Select(p => p.Code));
                return "Solar Plasma available " + availableUnits + ", contributed " + contributedUnits + " / "
                    + ArcadePlatformCommodityUtilityContract.GoalTargetUnits + ", projection version " + projectionVersion
                    + ", sessions " + readTickets.Count + ", pending pairings: " + (pending.Length == 0 ? "none" : pending);
            }
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was closed by Stop.
                    return;
                }
                int status;
                object body;
                lock (gate)
                {
                    body = Handle(context.Request, out status);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, body.GetType(), Json));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private object Handle(HttpListenerRequest request, out int status)
        {
            string route = request.Url.AbsolutePath.Substring("/arcade-platform/v2/".Length).TrimEnd('/');
            string verb = request.HttpMethod;
            status = 200;
            if (verb == "POST" && route == "player-pairings") return CreatePairing(out status);
            if (verb == "GET" && route.StartsWith("player-pairings/", StringComparison.Ordinal))
            {
                return PollPairing(WebUtility.UrlDecode(route.Substring("player-pairings/".Length)), request.Headers["x-teltavo-pairing-poll-token"], out status);
            }
            if (verb == "POST" && route == "player-utility-contributions")
            {
                if (!actionTickets.Contains(request.Headers["x-teltavo-utility-action-ticket"] ?? string.Empty)) return Refuse(401, "UTILITY_TICKET_INVALID", out status);
                string json = new System.IO.StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                return Contribute(json, out status);
            }
            bool read = route == "player-inventory" || route == "player-utility-status" || route == "player-journey-status";
            if (verb != "GET" || !read) return Refuse(404, "ROUTE_NOT_FOUND", out status);
            if (!readTickets.Contains(request.Headers["x-teltavo-inventory-read-ticket"] ?? string.Empty)) return Refuse(401, "INVENTORY_TICKET_INVALID", out status);
            if (route == "player-inventory") return Inventory();
            if (route == "player-utility-status") return UtilityStatus();
            return ArcadePlatformPlayerJourneyContract.Build(Inventory(), UtilityStatus());
        }

        private object CreatePairing(out int status)
        {
            var pairing = new Pairing
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = RandomNumberGenerator.GetString(CodeAlphabet, 8),
                PollToken = NewSecret(),
                ExpiresAtUtc = DateTime.UtcNow + pairingLifetime
            };
            pairings[pairing.Id] = pairing;
            status = 201;
            return new
            {
                pairingId = pairing.Id,
                pairingCode = pairing.Code,
                pollToken = pairing.PollToken,
                state = "pending",
                expiresAt = pairing.ExpiresAtUtc.ToString("O")
            };
        }

        private object PollPairing(string id, string pollToken, out int status)
        {
            status = 200;
            if (!pairings.TryGetValue(id, out Pairing pairing)) return Refuse(404, "PAIRING_NOT_FOUND", out status);
            if (pairing.PollToken != pollToken) return Refuse(401, "PAIRING_POLL_TOKEN_INVALID", out status);
            if (pairing.InventoryReadTicket == null)
            {
                if (pairing.ExpiresAtUtc > DateTime.UtcNow) return new { pairingId = id, state = "pending" };
                pairings.Remove(id);
                return Refuse(410, "PAIRING_EXPIRED", out status);
            }
            // The tickets are handed out once; the pairing and its poll token end here.
            pairings.Remove(id);
            return new
            {
                pairingId = id,
                state = "connected",
                inventoryReadTicket = pairing.InventoryReadTicket,
                utilityActionTicket = pairing.UtilityActionTicket
            };
        }

        private object Contribute(string json, out int status)
        {
            ContributionBody body;
            try
            {
                body = JsonSerializer.Deserialize<ContributionBody>(json, Json);
            }
            catch (JsonException)
            {
                return Refuse(400, "UTILITY_REQUEST_INVALID", out status);
            }
            var request = new ArcadePlatformCommodityContributionRequest
            {
                ContractName = ArcadePlatformCommodityUtilityContract.RequestContractName,
                ContractVersion = ArcadePlatformCommodityUtilityContract.ContractVersion,
                OrganizationId = OrganizationId,
                SubjectRef = SubjectRef,
                RequestId = body?.requestId,
                GoalId = ArcadePlatformCommodityUtilityContract.GoalId,
                AssetId = ArcadePlatformCommodityUtilityContract.AssetId,
                Units = body?.units ?? 0,
                RequestedAt = body?.requestedAt
            };
            string reason = ArcadePlatformCommodityUtilityContract.Validate(request);
            if (reason != null) return Refuse(400, reason, out status);
            status = 200;
            // A repeated request id is answered with the first receipt and charges nothing.
            if (receipts.TryGetValue(request.RequestId, out var first))
            {
                first.Duplicate = true;
                return first;
            }
            if (contributedUnits >= ArcadePlatformCommodityUtilityContract.GoalTargetUnits) return Refuse(409, "UTILITY_GOAL_COMPLETE", out status);
            if (availableUnits < request.Units) return Refuse(409, "INSUFFICIENT_SOLAR_PLASMA", out status);
            availableUnits -= request.Units;
            contributedUnits += request.Units;
            projectionVersion++;
            var receipt = new ArcadePlatformCommodityContributionReceipt
            {
                ContractName = ArcadePlatformCommodityUtilityContract.ReceiptContractName,
                ContractVersion = ArcadePlatformCommodityUtilityContract.ContractVersion,
                ReceiptId = "receipt_" + Guid.NewGuid().ToString("N"),
                RequestId = request.RequestId,
                OrganizationId = OrganizationId,
                SubjectRef = SubjectRef,
                CharacterRef = CharacterRef,
                GoalId = request.GoalId,
                AssetId = request.AssetId,
                UnitsConsumed = request.Units,
                RemainingUnits = availableUnits,
                PlayerContributedUnits = contributedUnits,
                GoalContributedUnits = contributedUnits,
                GoalTargetUnits = ArcadePlatformCommodityUtilityContract.GoalTargetUnits,
                GoalComplete = contributedUnits >= ArcadePlatformCommodityUtilityContract.GoalTargetUnits,
                InventoryProjectionVersion = projectionVersion,
                AppliedAt = DateTime.UtcNow.ToString("O")
            };
            ArcadePlatformCommodityUtilityContract.SignReceipt(receipt, ReceiptSecret, ReceiptKeyId);
            receipts[request.RequestId] = receipt;
            return receipt;
        }

        private ArcadePlatformCharacterInventoryView Inventory()
        {
            return new ArcadePlatformCharacterInventoryView
            {
                Ok = true,
                OrganizationId = OrganizationId,
                SubjectRef = SubjectRef,
                CharacterRef = CharacterRef,
                ProjectionVersion = projectionVersion,
                Assets = new List<ArcadePlatformRewardGrant>
                {
                    new ArcadePlatformRewardGrant
                    {
                        PoolId = "arcade-solar-run",
                        AssetId = ArcadePlatformCommodityUtilityContract.AssetId,
                        Symbol = "SPLASMA",
                        CommodityRole = "solar_plasma_raw",
                        Units = availableUnits
                    }
                }
            };
        }

        private ArcadePlatformCommodityUtilityStatus UtilityStatus()
        {
            bool complete = contributedUnits >= ArcadePlatformCommodityUtilityContract.GoalTargetUnits;
            return new ArcadePlatformCommodityUtilityStatus
            {
                OrganizationId = OrganizationId,
                SubjectRef = SubjectRef,
                CharacterRef = CharacterRef,
                AvailableUnits = availableUnits,
                PlayerContributedUnits = contributedUnits,
                GoalContributedUnits = contributedUnits,
                GoalComplete = complete,
                InventoryProjectionVersion = projectionVersion,
                ContributionEnabled = !complete
            };
        }

        private static object Refuse(int code, string reasonCode, out int status)
        {
            status = code;
            return new { reasonCode };
        }

        private static string NewSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }
    }
}
