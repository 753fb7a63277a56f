/*
 * Connects a Unity scene to HTTP services for inventory, pairing, community goal status, player
 * journey and contributions. The connection profile decides whether it uses routes on the public
 * HTTPS host or on a loopback HTTP server. Pairing runs as a coroutine that creates a pairing and
 * polls it every two seconds until it is connected, then stores the returned read, action and
 * realm admission tickets and hands control to a refresh loop. Each refresh reads the inventory
 * and, only when that succeeds, reads the utility status and then the player journey, publishing
 * results through properties and events. Contributions are POSTed with a fixed request id, retried
 * once on a transport interruption, and followed by a refresh. Each endpoint is checked against an
 * exact route before use, and every request gets the same timeout and no-redirect settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace NORREDOR.Economy.Continuity
{
    /// <summary>
    /// Inspector settings are read in Awake, where the profile decides all five endpoints before
    /// OnEnable can start any loop.
    /// </summary>
    public sealed class ArcadeContinuityInventoryClient : MonoBehaviour
    {
        /// <summary>
        /// Only LocalLoopback selects the loopback routes in ApplyConnectionProfile; every other
        /// value selects the public routes, and IsPublicAccountProfile is true for just one of
        /// them.
        /// </summary>
        [SerializeField] private ArcadeContinuityConnectionProfile connectionProfile;

        /// <summary>
        /// IsExactPublicRoute compares hosts against this value case-insensitively, so the public
        /// endpoint constants below pass validation only while their host matches it.
        /// </summary>
        private const string PublicHost = "arcade.example";
        private const string PublicInventoryEndpoint = "https://arcade.example/api/mmo/v1/inventory";
        private const string PublicPairingEndpoint = "https://arcade.example/api/mmo/v1/pairings";
        private const string PublicUtilityStatusEndpoint = "https://arcade.example/api/mmo/v1/utility-status";
        private const string PublicPlayerJourneyEndpoint = "https://arcade.example/api/mmo/v1/player-journey-status";
        private const string PublicUtilityContributionEndpoint = "https://arcade.example/api/mmo/v1/utility-contributions";
        /// <summary>
        /// These loopback routes use one fixed port, but IsExactLoopbackRoute accepts any port on
        /// any loopback host, so these are defaults and not the only allowed values.
        /// </summary>
        private const string LocalInventoryEndpoint = "http://127.0.0.1:17843/arcade-platform/v2/player-inventory";
        private const string LocalPairingEndpoint = "http://127.0.0.1:17843/arcade-platform/v2/player-pairings";
        private const string LocalUtilityStatusEndpoint = "http://127.0.0.1:17843/arcade-platform/v2/player-utility-status";
        private const string LocalPlayerJourneyEndpoint = "http://127.0.0.1:17843/arcade-platform/v2/player-journey-status";
        private const string LocalUtilityContributionEndpoint = "http://127.0.0.1:17843/arcade-platform/v2/player-utility-contributions";
        /// <summary>
        /// Awake replaces these serialized endpoint values through ApplyConnectionProfile, so
        /// inspector edits do not survive to runtime; ConfigureLocalReadSession is the only other
        /// place the inventory endpoint is set.
        /// </summary>
        [SerializeField]
        private string loopbackEndpoint = PublicInventoryEndpoint;
        [SerializeField]
        private string pairingEndpoint = PublicPairingEndpoint;
        [SerializeField]
        private string utilityStatusEndpoint = PublicUtilityStatusEndpoint;
        [SerializeField]
        private string playerJourneyEndpoint = PublicPlayerJourneyEndpoint;
        [SerializeField]
        private string utilityContributionEndpoint = PublicUtilityContributionEndpoint;
        /// <summary>
        /// Filled by a connected pairing or by ConfigureLocalReadSession, and sent as the read
        /// ticket header on inventory, utility status and journey reads; a blank value makes
        /// HasReadableTicket false.
        /// </summary>
        [SerializeField]
        [TextArea(2, 4)]
        private string localInventoryReadTicket = string.Empty;
        /// <summary>
        /// Sent only on contribution POSTs; when it is blank, ContributeSolarPlasma refuses and
        /// shows a reconnect message.
        /// </summary>
        [SerializeField]
        [TextArea(2, 4)]
        private string localUtilityActionTicket = string.Empty;
        /// <summary>
        /// Pause in real seconds that starts after each refresh cycle finishes, so the full period
        /// is this value plus the time the requests take.
        /// </summary>
        [SerializeField, Range(2f, 30f)]
        private float refreshSeconds = 5f;
        [SerializeField]
        private bool refreshAutomatically = true;
        /// <summary>
        /// Used only in OnEnable, when the refresh loop cannot start because automatic refresh is
        /// off or no readable ticket is held.
        /// </summary>
        [SerializeField]
        private bool pairAutomatically = true;

        /// <summary>
        /// Handle to the pairing or refresh loop, kept so StopActiveRoutine can stop it; the
        /// coroutines started by RefreshNow and by contributions are not stored here.
        /// </summary>
        private Coroutine activeRoutine;
        /// <summary>
        /// The pairing id and poll token exist only between a successful create and the end of
        /// polling; ClearPairingSecrets blanks both.
        /// </summary>
        private string pairingId = string.Empty;
        private string pairingPollToken = string.Empty;
        /// <summary>
        /// Realm admission counts only together with the nonce sent when this pairing was created;
        /// see HasRealmAdmission.
        /// </summary>
        private string realmAdmissionTicket = string.Empty;
        /// <summary>
        /// BeginAccountPairing generates a new nonce of 32 hex digits for each pairing attempt,
        /// which is the form IsRealmConnectionNonce accepts.
        /// </summary>
        private string realmConnectionNonce = string.Empty;
        private readonly ArcadeContinuityPlayerExperienceTelemetry playerExperienceTelemetry = new ArcadeContinuityPlayerExperienceTelemetry();
        /// <summary>
        /// Set at the first step of ContributeOnce and cleared when it ends or when the component
        /// is disabled; while it is set, a second ContributeSolarPlasma call returns without doing
        /// anything.
        /// </summary>
        private bool contributionInFlight;

        /// <summary>
        /// Starts as the presentation built from no view and no error, so listeners have a display
        /// before any request finishes.
        /// </summary>
        public ArcadeContinuityInventoryDisplay CurrentDisplay { get; private set; } =
            ArcadeContinuityInventoryPresentation.Build(null, null);

        public DateTime LastUpdatedUtc { get; private set; }
        public string LastErrorCode { get; private set; } = string.Empty;
        public string PairingCode { get; private set; } = string.Empty;
        public string PairingState { get; private set; } = string.Empty;
        public DateTime PairingExpiresAtUtc { get; private set; }
        public string PlayerJourneyErrorCode { get; private set; } = string.Empty;
        public ArcadePlatformCommodityUtilityStatus UtilityStatus { get; private set; }
        public ArcadePlatformPlayerJourneyStatus PlayerJourneyStatus { get; private set; }
        public string UtilityMessage { get; private set; } = "Pair with Arcade to load the enclave goal.";
        public bool ContributionInFlight => contributionInFlight;
        public bool IsPublicAccountProfile =>
            connectionProfile == ArcadeContinuityConnectionProfile.PublicTeltavoAccount;

        /// <summary>
        /// True only on the public profile with a non-blank ticket and a nonce that is still 32 hex
        /// digits; ClearRealmAdmission blanks the nonce, and that alone makes this false.
        /// </summary>
        public bool HasRealmAdmission =>
            IsPublicAccountProfile
            && !string.IsNullOrWhiteSpace(realmAdmissionTicket)
            && IsRealmConnectionNonce(realmConnectionNonce);

        /// <summary>
        /// Rounds up so a partly elapsed second still counts: 10.2 seconds left gives 11, and an
        /// expiry at or before now gives 0.
        /// </summary>
        public int PairingSecondsRemaining =>
            PairingExpiresAtUtc <= DateTime.UtcNow
                ? 0
                : Math.Max(0, (int)Math.Ceiling((PairingExpiresAtUtc - DateTime.UtcNow).TotalSeconds));

        /// <summary>
        /// Builds a fresh snapshot from the telemetry object each time it is read.
        /// </summary>
        public ArcadeContinuityPlayerExperienceMetrics PlayerExperienceMetrics => playerExperienceTelemetry.Snapshot();
        public event Action<ArcadeContinuityInventoryDisplay> DisplayChanged;
        public event Action<ArcadePlatformCommodityUtilityStatus> UtilityStatusChanged;
        public event Action<ArcadePlatformPlayerJourneyStatus> PlayerJourneyStatusChanged;
        public event Action<ArcadePlatformCommodityContributionReceipt> UtilityContributionCompleted;

        /// <summary>
        /// Shape of one asset entry in the inventory JSON; JsonUtility fills public fields by
        /// matching their names, so these names must equal the JSON keys.
        /// </summary>
        [Serializable]
        private sealed class InventoryGrantTransport
        {
            public string poolId;
            public string assetId;
            public string symbol;
            public string commodityRole;
            public long units;

            public ArcadePlatformRewardGrant ToGrant() => new ArcadePlatformRewardGrant
            {
                PoolId = poolId,
                AssetId = assetId,
                Symbol = symbol,
                CommodityRole = commodityRole,
                Units = units
            };
        }

        /// <summary>
        /// Top-level inventory JSON; ToView turns a missing assets array into an empty list, so a
        /// built view's Assets is never null.
        /// </summary>
        [Serializable]
        private sealed class InventoryTransport
        {
            public bool ok;
            public string organizationId;
            public string subjectRef;
            public string characterRef;
            public long projectionVersion;
            public List<InventoryGrantTransport> assets = new List<InventoryGrantTransport>();
            public bool simulationOnly;
            public bool realTokenBacked;
            public bool realTokenMovement;

            public ArcadePlatformCharacterInventoryView ToView() => new ArcadePlatformCharacterInventoryView
            {
                Ok = ok,
                OrganizationId = organizationId,
                SubjectRef = subjectRef,
                CharacterRef = characterRef,
                ProjectionVersion = projectionVersion,
                Assets = (assets ?? new List<InventoryGrantTransport>())
                    .ConvertAll(item => item.ToGrant()),
                SimulationOnly = simulationOnly,
                RealTokenBacked = realTokenBacked,
                RealTokenMovement = realTokenMovement
            };
        }

        /// <summary>
        /// Nested error object; its code is used only when the body carries no top-level
        /// reasonCode.
        /// </summary>
        [Serializable]
        private sealed class ErrorDetailTransport
        {
            public string code;
        }

        /// <summary>
        /// Error bodies come in two shapes, a top-level reasonCode or a nested error.code, and
        /// ParseReasonCode reads both.
        /// </summary>
        [Serializable]
        private sealed class ErrorTransport
        {
            public string reasonCode;
            public ErrorDetailTransport error;
        }

        /// <summary>
        /// Body of the pairing create POST; it carries the nonce for this attempt, which
        /// HasRealmAdmission later requires locally.
        /// </summary>
        [Serializable]
        private sealed class PairingCreateTransport
        {
            public string clientPlatform;
            public string clientBuild;
            public string realmConnectionNonce;
        }

        /// <summary>
        /// Shared response shape for both pairing create and poll; the tickets are read only once
        /// the state is connected.
        /// </summary>
        [Serializable]
        private sealed class PairingTransport
        {
            public string pairingId;
            public string pairingCode;
            public string pollToken;
            public string state;
            public string expiresAt;
            public string inventoryReadTicket;
            public string utilityActionTicket;
            public string realmAdmissionTicket;
        }

        /// <summary>
        /// Contribution POST body; it is serialized once, so both attempts send the same requestId.
        /// </summary>
        [Serializable]
        private sealed class PlayerUtilityContributionTransport
        {
            public string requestId;
            public long units;
            public string requestedAt;
        }

        /// <summary>
        /// Community goal status with its unit counts; ToStatus copies the fields one for one into
        /// the public status type.
        /// </summary>
        [Serializable]
        private sealed class UtilityStatusTransport
        {
            public bool ok;
            public string organizationId;
            public string subjectRef;
            public string characterRef;
            public string goalId;
            public string assetId;
            public long availableUnits;
            public long playerContributedUnits;
            public long goalContributedUnits;
            public long goalTargetUnits;
            public bool goalComplete;
            public long inventoryProjectionVersion;
            public bool contributionEnabled;
            public bool simulationOnly;
            public bool realTokenMovement;

            public ArcadePlatformCommodityUtilityStatus ToStatus() => new ArcadePlatformCommodityUtilityStatus
            {
                Ok = ok,
                OrganizationId = organizationId,
                SubjectRef = subjectRef,
                CharacterRef = characterRef,
                GoalId = goalId,
                AssetId = assetId,
                AvailableUnits = availableUnits,
                PlayerContributedUnits = playerContributedUnits,
                GoalContributedUnits = goalContributedUnits,
                GoalTargetUnits = goalTargetUnits,
                GoalComplete = goalComplete,
                InventoryProjectionVersion = inventoryProjectionVersion,
                ContributionEnabled = contributionEnabled,
                SimulationOnly = simulationOnly,
                RealTokenMovement = realTokenMovement
            };
        }

        /// <summary>
        /// Journey status fetched with the inventory read ticket and copied field by field into the
        /// public status type.
        /// </summary>
        [Serializable]
        private sealed class PlayerJourneyTransport
        {
            public bool ok;
            public string contractName;
            public int contractVersion;
            public string organizationId;
            public string subjectRef;
            public string characterRef;
            public string stage;
            public string nextAction;
            public long solarPlasmaAvailableUnits;
            public long solarPlasmaContributedUnits;
            public long communityGoalContributedUnits;
            public long communityGoalTargetUnits;
            public bool communityGoalComplete;
            public long inventoryProjectionVersion;
            public bool rewardApplied;
            public bool contributionRecorded;
            public bool contributionEnabled;
            public bool recoverable;
            public bool simulationOnly;
            public bool realTokenMovement;

            public ArcadePlatformPlayerJourneyStatus ToStatus() => new ArcadePlatformPlayerJourneyStatus
            {
                Ok = ok,
                ContractName = contractName,
                ContractVersion = contractVersion,
                OrganizationId = organizationId,
                SubjectRef = subjectRef,
                CharacterRef = characterRef,
                Stage = stage,
                NextAction = nextAction,
                SolarPlasmaAvailableUnits = solarPlasmaAvailableUnits,
                SolarPlasmaContributedUnits = solarPlasmaContributedUnits,
                CommunityGoalContributedUnits = communityGoalContributedUnits,
                CommunityGoalTargetUnits = communityGoalTargetUnits,
                CommunityGoalComplete = communityGoalComplete,
                InventoryProjectionVersion = inventoryProjectionVersion,
                RewardApplied = rewardApplied,
                ContributionRecorded = contributionRecorded,
                ContributionEnabled = contributionEnabled,
                Recoverable = recoverable,
                SimulationOnly = simulationOnly,
                RealTokenMovement = realTokenMovement
            };
        }

        /// <summary>
        /// Contribution receipt returned on success, including the duplicate marker and signature
        /// fields, which are copied through without being checked here.
        /// </summary>
        [Serializable]
        private sealed class CommodityContributionTransport
        {
            public bool ok;
            public string contractName;
            public int contractVersion;
            public string receiptId;
            public string requestId;
            public string organizationId;
            public string subjectRef;
            public string characterRef;
            public string goalId;
            public string assetId;
            public long unitsConsumed;
            public long remainingUnits;
            public long playerContributedUnits;
            public long goalContributedUnits;
            public long goalTargetUnits;
            public bool goalComplete;
            public long inventoryProjectionVersion;
            public bool duplicate;
            public string originalReceiptId;
            public string appliedAt;
            public string signatureAlgorithm;
            public string signatureKeyId;
            public string receiptSignature;

            public ArcadePlatformCommodityContributionReceipt ToReceipt() => new ArcadePlatformCommodityContributionReceipt
            {
                Ok = ok,
                ContractName = contractName,
                ContractVersion = contractVersion,
                ReceiptId = receiptId,
                RequestId = requestId,
                OrganizationId = organizationId,
                SubjectRef = subjectRef,
                CharacterRef = characterRef,
                GoalId = goalId,
                AssetId = assetId,
                UnitsConsumed = unitsConsumed,
                RemainingUnits = remainingUnits,
                PlayerContributedUnits = playerContributedUnits,
                GoalContributedUnits = goalContributedUnits,
                GoalTargetUnits = goalTargetUnits,
                GoalComplete = goalComplete,
                InventoryProjectionVersion = inventoryProjectionVersion,
                Duplicate = duplicate,
                OriginalReceiptId = originalReceiptId,
                AppliedAt = appliedAt,
                SignatureAlgorithm = signatureAlgorithm,
                SignatureKeyId = signatureKeyId,
                ReceiptSignature = receiptSignature
            };
        }

        /// <summary>
        /// Switches to the loopback profile and installs a read ticket for an inventory endpoint
        /// chosen by the caller. ApplyConnectionProfile runs first because it resets every
        /// endpoint, including the inventory one, and the assignment after it keeps the caller's
        /// endpoint. It starts no refresh; the next OnEnable or RefreshNow does that.
        /// </summary>
        public void ConfigureLocalReadSession(string endpoint, string ticket)
        {
            // Only the exact loopback inventory route passes, so a public route or a loopback URL
            // with a query throws before any state changes.
            if (!IsAllowedLoopbackEndpoint(endpoint))
            {
                throw new ArgumentException("LOOPBACK_INVENTORY_ENDPOINT_REQUIRED");
            }

            connectionProfile = ArcadeContinuityConnectionProfile.LocalLoopback;
            ApplyConnectionProfile();
            loopbackEndpoint = endpoint;
            // A null ticket becomes empty, which leaves HasReadableTicket false.
            localInventoryReadTicket = ticket ?? string.Empty;
        }

        private void Awake()
        {
            // Awake runs before OnEnable, so the endpoints match the profile before any loop can
            // start.
            ApplyConnectionProfile();
        }

        private void OnEnable()
        {
            // On the loopback profile tickets survive a disable, so a stored ticket lets the
            // refresh loop resume without pairing again.
            if (refreshAutomatically && HasReadableTicket())
            {
                activeRoutine = StartCoroutine(RefreshLoop());
            }
            else if (pairAutomatically)
            {
                BeginAccountPairing();
            }
        }

        private void OnDisable()
        {
            // Pairing data is always cleared on disable. Tickets and realm admission are dropped
            // only on the public account profile; local tickets survive a disable and enable
            // cycle. Disabling also stops a pending contribution, so a later one may start.
            StopActiveRoutine();
            ClearPairingSecrets();
            contributionInFlight = false;
            if (IsPublicAccountProfile)
            {
                localInventoryReadTicket = string.Empty;
                localUtilityActionTicket = string.Empty;
                ClearRealmAdmission();
            }
        }

        public void BeginAccountPairing()
        {
            // A start counts as a recovery after a failed pairing or when the display asks for a
            // session refresh; telemetry records it before the endpoint check, so a refused start
            // is still recorded as started.
            bool recovery = PairingState == "pairing_failed"
                            || CurrentDisplay?.State == ArcadeContinuityInventoryDisplay.StateSessionRefreshRequired;
            playerExperienceTelemetry.PairingStarted(DateTime.UtcNow, recovery);
            // StartCoroutine cannot run on an inactive object, so an inactive component is
            // reported the same way as a rejected pairing endpoint.
            if (!isActiveAndEnabled || !IsAllowedPairingEndpoint(pairingEndpoint))
            {
                PairingState = "pairing_unavailable";
                Publish(ArcadeContinuityInventoryPresentation.Build(null, "PAIRING_ENDPOINT_INVALID"), "PAIRING_ENDPOINT_INVALID");
                return;
            }

            // The running loop is stopped and all tickets and admission are dropped, so nothing
            // from the previous session carries into this attempt.
            StopActiveRoutine();
            localInventoryReadTicket = string.Empty;
            localUtilityActionTicket = string.Empty;
            ClearRealmAdmission();
            // Guid format N gives 32 lowercase hex digits, the form IsRealmConnectionNonce
            // requires.
            realmConnectionNonce = Guid.NewGuid().ToString("N");
            ClearPairingSecrets();
            activeRoutine = StartCoroutine(PairingLoop());
        }

        public bool TryGetRealmAdmission(out string ticket, out string nonce)
        {
            // Both outputs are empty whenever admission is missing, so a caller never gets a
            // ticket without its matching nonce.
            ticket = HasRealmAdmission ? realmAdmissionTicket : string.Empty;
            nonce = HasRealmAdmission ? realmConnectionNonce : string.Empty;
            return HasRealmAdmission;
        }

        /// <summary>
        /// Called before each new pairing, on a pairing failure, and on disable under the public
        /// profile.
        /// </summary>
        public void ClearRealmAdmission()
        {
            realmAdmissionTicket = string.Empty;
            realmConnectionNonce = string.Empty;
        }

        /// <summary>
        /// Runs the same flow as account pairing and does not change the profile or the endpoints.
        /// </summary>
        public void BeginLocalPairing()
        {
            BeginAccountPairing();
        }

        /// <summary>
        /// Runs in two phases: one create POST, then a poll every two real seconds until the
        /// pairing is connected, fails, expires, or the component is disabled. On connection it
        /// stores the tickets, clears the pairing id and poll token, and replaces itself as
        /// activeRoutine with the refresh loop. Every failure goes through PairingFailed, which
        /// publishes the reason.
        /// </summary>
        private IEnumerator PairingLoop()
        {
            PairingState = "creating";
            // An empty or whitespace application version is sent as unknown.
            var request = new PairingCreateTransport
            {
                clientPlatform = "unity",
                clientBuild = string.IsNullOrWhiteSpace(Application.version) ? "unknown" : Application.version,
                realmConnectionNonce = realmConnectionNonce
            };
            using (var create = JsonPost(pairingEndpoint, JsonUtility.ToJson(request)))
            {
                yield return create.SendWebRequest();
                // A failed create reports the server's reason code when the body has one, or
                // PAIRING_SERVICE_UNAVAILABLE otherwise.
                if (create.result != UnityWebRequest.Result.Success)
                {
                    PairingFailed(ParseReasonCode(create.downloadHandler?.text, "PAIRING_SERVICE_UNAVAILABLE"));
                    yield break;
                }
                try
                {
                    var response = JsonUtility.FromJson<PairingTransport>(create.downloadHandler.text);
                    // Without an id and a poll token there is nothing to poll, so the attempt
                    // fails at once.
                    if (response == null || string.IsNullOrWhiteSpace(response.pairingId)
                        || string.IsNullOrWhiteSpace(response.pollToken))
                    {
                        PairingFailed("PAIRING_RESPONSE_INVALID");
                        yield break;
                    }
                    pairingId = response.pairingId;
                    pairingPollToken = response.pollToken;
                    PairingCode = FormatPairingCode(response.pairingCode);
                    PairingState = "pending";
                    // The TryParse result is ignored, so an unparsable expiry leaves the default
                    // DateTime and the first check after the wait reports PAIRING_EXPIRED.
                    // RoundtripKind keeps an offset or Z suffix so that the UTC conversion matches
                    // the server's time.
                    DateTime.TryParse(response.expiresAt, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var expires);
                    PairingExpiresAtUtc = expires.ToUniversalTime();
                }
                catch (Exception)
                {
                    PairingFailed("PAIRING_RESPONSE_INVALID");
                    yield break;
                }
            }

            // Polling stops once the component is disabled or the state leaves pending.
            while (enabled && PairingState == "pending")
            {
                yield return new WaitForSecondsRealtime(2f);
                // Expiry is checked after each wait and before the request; with one second left
                // when the wait starts, the check afterwards sees 0 and fails without polling.
                if (PairingSecondsRemaining <= 0)
                {
                    PairingFailed("PAIRING_EXPIRED");
                    yield break;
                }
                // The trailing slash is removed from the endpoint so the escaped pairing id is
                // appended as exactly one path segment.
                string url = pairingEndpoint.TrimEnd('/') + "/" + UnityWebRequest.EscapeURL(pairingId);
                using (var poll = UnityWebRequest.Get(url))
                {
                    HardenRequest(poll);
                    poll.SetRequestHeader("Accept", "application/json");
                    // The poll token is sent as a header, not as part of the URL.
                    poll.SetRequestHeader("x-teltavo-pairing-poll-token", pairingPollToken);
                    yield return poll.SendWebRequest();
                    if (poll.result != UnityWebRequest.Result.Success)
                    {
                        PairingFailed(ParseReasonCode(poll.downloadHandler?.text, "PAIRING_SERVICE_UNAVAILABLE"));
                        yield break;
                    }
                    PairingTransport response;
                    try
                    {
                        response = JsonUtility.FromJson<PairingTransport>(poll.downloadHandler.text);
                    }
                    catch (Exception)
                    {
                        PairingFailed("PAIRING_RESPONSE_INVALID");
                        yield break;
                    }
                    // A pending answer keeps polling; a null response skips this test and fails
                    // the connected check below.
                    if (response?.state == "pending")
                    {
                        continue;
                    }
                    // Connected requires both tickets; the realm admission ticket is required only
                    // on the public profile, so a loopback pairing may connect without one.
                    if (response?.state != "connected" || string.IsNullOrWhiteSpace(response.inventoryReadTicket)
                        || string.IsNullOrWhiteSpace(response.utilityActionTicket)
                        || (IsPublicAccountProfile && string.IsNullOrWhiteSpace(response.realmAdmissionTicket)))
                    {
                        PairingFailed("PAIRING_STATE_INVALID");
                        yield break;
                    }
                    localInventoryReadTicket = response.inventoryReadTicket;
                    localUtilityActionTicket = response.utilityActionTicket;
                    // The null fallback keeps the field non-null for loopback pairings that return
                    // no admission ticket.
                    realmAdmissionTicket = response.realmAdmissionTicket ?? string.Empty;
                    PairingState = "connected";
                    PairingCode = string.Empty;
                    // The pairing id, poll token and shown code are cleared once connected; the
                    // nonce is kept because realm admission depends on it.
                    ClearPairingSecrets();
                    playerExperienceTelemetry.PairingFinished(DateTime.UtcNow, true);
                    // The refresh loop is stored as activeRoutine so StopActiveRoutine can stop
                    // it; this pairing coroutine then ends.
                    activeRoutine = StartCoroutine(RefreshLoop());
                    yield break;
                }
            }
        }

        /// <summary>
        /// Yielding RefreshOnce waits for the whole cycle to finish, so cycles within this loop
        /// never overlap; the loop ends when the component is disabled.
        /// </summary>
        private IEnumerator RefreshLoop()
        {
            while (enabled)
            {
                yield return RefreshOnce();
                yield return new WaitForSecondsRealtime(refreshSeconds);
            }
        }

        /// <summary>
        /// Starts one untracked refresh that runs alongside any active loop; without an active
        /// component or a readable ticket it publishes INVENTORY_TICKET_INVALID instead.
        /// </summary>
        public void RefreshNow()
        {
            if (!isActiveAndEnabled || !HasReadableTicket())
            {
                Publish(ArcadeContinuityInventoryPresentation.Build(null, "INVENTORY_TICKET_INVALID"), "INVENTORY_TICKET_INVALID");
                return;
            }
            StartCoroutine(RefreshOnce());
        }

        /// <summary>
        /// Checks run in order: a pending contribution returns silently, then the session, then
        /// whether the server enabled contribution, then the unit range from the contract
        /// constants. Each refusal only sets UtilityMessage.
        /// </summary>
        public void ContributeSolarPlasma(long units = 50L)
        {
            if (contributionInFlight) return;
            if (!isActiveAndEnabled || !HasUtilityActionTicket()
                || !IsAllowedUtilityContributionEndpoint(utilityContributionEndpoint))
            {
                UtilityMessage = "Reconnect the Arcade session before contributing.";
                return;
            }
            // UtilityStatus comes from the last successful status read, and a null status counts
            // as not enabled.
            if (UtilityStatus?.ContributionEnabled != true)
            {
                UtilityMessage = "Community contribution is not active for this account session.";
                return;
            }
            if (units < ArcadePlatformCommodityUtilityContract.MinimumContributionUnits
                || units > ArcadePlatformCommodityUtilityContract.MaximumContributionUnits)
            {
                UtilityMessage = "Contribution amount is outside the local sprint limit.";
                return;
            }
            // StartCoroutine runs ContributeOnce up to its first yield before it returns, so
            // contributionInFlight is already true when this call ends.
            StartCoroutine(ContributeOnce(units));
        }

        /// <summary>
        /// Posts one contribution and retries once on a transport interruption, then reports the
        /// outcome in UtilityMessage. On success it raises UtilityContributionCompleted with the
        /// receipt and waits for a full refresh so inventory and goal counts catch up.
        /// </summary>
        private IEnumerator ContributeOnce(long units)
        {
            contributionInFlight = true;
            UtilityMessage = string.Format("Contributing {0:N0} Solar Plasma...", units);
            // The request id is created once, before the loop, and the same body is sent on both
            // attempts.
            var request = new PlayerUtilityContributionTransport
            {
                requestId = "unity_utility_" + Guid.NewGuid().ToString("N"),
                units = units,
                requestedAt = DateTime.UtcNow.ToString("O")};
            string json = JsonUtility.ToJson(request);
            string responseJson = string.Empty;
            string failureReason = "UTILITY_SERVICE_UNAVAILABLE";
            bool succeeded = false;
            // One idempotent retry is intentionally limited to transport interruption. A stable
            // request identifier prevents duplicate consumption whether the original request
            // committed before or after the response was lost.
            for (int attempt = 0; attempt < 2 && !succeeded; attempt++)
            {
                using (var web = JsonPost(utilityContributionEndpoint, json))
                {
                    web.SetRequestHeader("x-teltavo-utility-action-ticket", localUtilityActionTicket);
                    yield return web.SendWebRequest();
                    // The body is kept from every attempt: after a failure it supplies the reason
                    // code, and after success it is parsed into the receipt.
                    responseJson = web.downloadHandler?.text ?? string.Empty;
                    if (web.result == UnityWebRequest.Result.Success)
                    {
                        succeeded = true;
                    }
                    else
                    {
                        failureReason = ParseReasonCode(responseJson, "UTILITY_SERVICE_UNAVAILABLE");
                        // A response code of 0 means no HTTP answer arrived; that and a connection
                        // error are the only cases retried. An HTTP 409 with a reason code stops
                        // at once, while a dropped connection on the first attempt waits 0.5 s and
                        // tries again.
                        bool transportInterruption = web.responseCode == 0
                            || web.result == UnityWebRequest.Result.ConnectionError;
                        if (!transportInterruption || attempt == 1)
                        {
                            break;
                        }
                        UtilityMessage = "Connection interrupted; safely retrying the same contribution...";
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                }
            }
            // The flag is cleared before the result is handled, so every exit below leaves a new
            // contribution free to start.
            contributionInFlight = false;
            if (!succeeded)
            {
                // INSUFFICIENT_SOLAR_PLASMA gets its own text; any other code is shown in lower
                // case with spaces, so UTILITY_SERVICE_UNAVAILABLE reads as utility service
                // unavailable.
                UtilityMessage = failureReason == "INSUFFICIENT_SOLAR_PLASMA"
                    ? "Not enough Solar Plasma is available. Win another Arcade challenge."
                    : "Contribution failed safely: " + failureReason.Replace('_', ' ').ToLowerInvariant() + ".";
                yield break;
            }
            CommodityContributionTransport parsed;
            try
            {
                parsed = JsonUtility.FromJson<CommodityContributionTransport>(responseJson);
            }
            catch (Exception)
            {
                UtilityMessage = "Contribution response was invalid.";
                yield break;
            }
            // A null parse result is handled the same way as a parse exception.
            var receipt = parsed?.ToReceipt();
            if (receipt == null)
            {
                UtilityMessage = "Contribution response was invalid.";
                yield break;
            }
            // The message uses the receipt's own counts: with 50 consumed and 120 left it reads
            // Contributed 50 Solar Plasma. 120 remains.
            UtilityMessage = receipt.GoalComplete
                ? "Community goal complete. The rubble passage is opening."
                : string.Format("Contributed {0:N0} Solar Plasma. {1:N0} remains.", receipt.UnitsConsumed, receipt.RemainingUnits);
            UtilityContributionCompleted?.Invoke(receipt);
            // Refreshing after the event brings the inventory, status and journey up to date with
            // the consumed units.
            yield return RefreshOnce();
        }

        /// <summary>
        /// Reads the inventory and publishes either a view or an error. Only after a successful
        /// inventory response does it go on to read the utility status and then the journey, one
        /// after the other; an inventory failure leaves both as they were.
        /// </summary>
        private IEnumerator RefreshOnce()
        {
            using (var request = UnityWebRequest.Get(loopbackEndpoint))
            {
                HardenRequest(request);
                request.SetRequestHeader("Accept", "application/json");
                request.SetRequestHeader("x-teltavo-inventory-read-ticket", localInventoryReadTicket);
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string reason = ParseReasonCode(request.downloadHandler?.text, "ACCOUNT_INVENTORY_UNAVAILABLE");
                    Publish(ArcadeContinuityInventoryPresentation.Build(null, reason), reason);
                    yield break;
                }

                try
                {
                    var transport = JsonUtility.FromJson<InventoryTransport>(request.downloadHandler.text);
                    // A null parse result is passed on as a null view with no error code, and
                    // LastErrorCode is set to empty.
                    Publish(ArcadeContinuityInventoryPresentation.Build(transport?.ToView(), null), string.Empty);
                }
                catch (Exception)
                {
                    Publish(
                        ArcadeContinuityInventoryPresentation.Build(null, "INVENTORY_RESPONSE_INVALID"),
                        "INVENTORY_RESPONSE_INVALID");
                    yield break;
                }
            }

            yield return RefreshUtilityStatusOnce();
            yield return RefreshPlayerJourneyOnce();
        }

        /// <summary>
        /// Reads the journey status and reports the request time in real milliseconds to telemetry;
        /// a start at 12.0 s and a finish at 12.25 s reports 250 ms. It changes
        /// PlayerJourneyErrorCode but not the published display, and a disallowed endpoint skips
        /// the read with no telemetry.
        /// </summary>
        private IEnumerator RefreshPlayerJourneyOnce()
        {
            if (!IsAllowedPlayerJourneyEndpoint(playerJourneyEndpoint))
            {
                yield break;
            }
            float requestStartedAt = Time.realtimeSinceStartup;
            using (var request = UnityWebRequest.Get(playerJourneyEndpoint))
            {
                HardenRequest(request);
                request.SetRequestHeader("Accept", "application/json");
                request.SetRequestHeader("x-teltavo-inventory-read-ticket", localInventoryReadTicket);
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    PlayerJourneyErrorCode = ParseReasonCode(request.downloadHandler?.text, "PLAYER_JOURNEY_STATUS_UNAVAILABLE");
                    playerExperienceTelemetry.JourneyReadFinished((Time.realtimeSinceStartup - requestStartedAt) * 1000.0, false);
                    yield break;
                }
                try
                {
                    var transport = JsonUtility.FromJson<PlayerJourneyTransport>(request.downloadHandler.text);
                    // A null parse leaves PlayerJourneyStatus null and raises no event.
                    PlayerJourneyStatus = transport?.ToStatus();
                    if (PlayerJourneyStatus != null)
                    {
                        PlayerJourneyErrorCode = string.Empty;
                        playerExperienceTelemetry.JourneyReadFinished(
                            (Time.realtimeSinceStartup - requestStartedAt) * 1000.0, true);
                        PlayerJourneyStatusChanged?.Invoke(PlayerJourneyStatus);
                    }
                    else
                    {
                        PlayerJourneyErrorCode = "PLAYER_JOURNEY_RESPONSE_INVALID";
                        playerExperienceTelemetry.JourneyReadFinished(
                            (Time.realtimeSinceStartup - requestStartedAt) * 1000.0, false);
                    }
                }
                catch (Exception)
                {
                    PlayerJourneyErrorCode = "PLAYER_JOURNEY_RESPONSE_INVALID";
                    playerExperienceTelemetry.JourneyReadFinished(
                        (Time.realtimeSinceStartup - requestStartedAt) * 1000.0, false);
                }
            }
        }

        /// <summary>
        /// Reads the goal status with the inventory read ticket. A failed request or an unparsable
        /// body changes only UtilityMessage and keeps the last UtilityStatus, while a body that
        /// parses to null sets UtilityStatus to null without changing the message.
        /// </summary>
        private IEnumerator RefreshUtilityStatusOnce()
        {
            if (!IsAllowedUtilityStatusEndpoint(utilityStatusEndpoint))
            {
                yield break;
            }
            using (var request = UnityWebRequest.Get(utilityStatusEndpoint))
            {
                HardenRequest(request);
                request.SetRequestHeader("Accept", "application/json");
                request.SetRequestHeader("x-teltavo-inventory-read-ticket", localInventoryReadTicket);
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    UtilityMessage = "Community utility status is temporarily unavailable.";
                    yield break;
                }
                try
                {
                    var transport = JsonUtility.FromJson<UtilityStatusTransport>(request.downloadHandler.text);
                    UtilityStatus = transport?.ToStatus();
                    if (UtilityStatus != null)
                    {
                        // The message is chosen in this order: a complete goal first, then the
                        // progress count when contribution is enabled (for example 300 / 1,000),
                        // then the not-active text.
                        UtilityMessage = UtilityStatus.GoalComplete
                            ? "Rubble-clearance power goal complete."
                            : UtilityStatus.ContributionEnabled
                                ? string.Format("Rubble power: {0:N0} / {1:N0}",
                                    UtilityStatus.GoalContributedUnits,
                                    UtilityStatus.GoalTargetUnits)
                                : "Solar Plasma inventory is linked; community contribution is not active yet.";
                        UtilityStatusChanged?.Invoke(UtilityStatus);
                    }
                }
                catch (Exception)
                {
                    UtilityMessage = "Community utility response was invalid.";
                }
            }
        }

        /// <summary>
        /// Builds a POST with a UTF-8 JSON body and a buffered response but does not send it; the
        /// caller owns the request and disposes it through using.
        /// </summary>
        private static UnityWebRequest JsonPost(string url, string json)
        {
            var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer()
            };
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Accept", "application/json");
            HardenRequest(request);
            return request;
        }

        private static void HardenRequest(UnityWebRequest request)
        {
            // The timeout is ten seconds and applies to every request in this class, including
            // polls and reads.
            request.timeout = 10;
            // A redirect target is untrusted input. Never follow it automatically.
            request.redirectLimit = 0;
        }

        /// <summary>
        /// Shared end of every failed pairing: clears the shown code, the poll secrets and realm
        /// admission, records the failure in telemetry, and publishes the reason as the display
        /// error. Tickets are not touched here because BeginAccountPairing already blanked them.
        /// </summary>
        private void PairingFailed(string reason)
        {
            PairingState = "pairing_failed";
            PairingCode = string.Empty;
            ClearPairingSecrets();
            ClearRealmAdmission();
            playerExperienceTelemetry.PairingFinished(DateTime.UtcNow, false);
            Publish(ArcadeContinuityInventoryPresentation.Build(null, reason), reason);
        }

        /// <summary>
        /// activeRoutine is set to null even when nothing was running.
        /// </summary>
        private void StopActiveRoutine()
        {
            if (activeRoutine != null)
            {
                StopCoroutine(activeRoutine);
            }
            activeRoutine = null;
        }

        /// <summary>
        /// Leaves PairingCode and the nonce in place; callers clear those separately where needed.
        /// </summary>
        private void ClearPairingSecrets()
        {
            pairingId = string.Empty;
            pairingPollToken = string.Empty;
        }

        /// <summary>
        /// Requires both an allowed inventory endpoint and a non-blank ticket, and decides in
        /// OnEnable between refreshing and pairing.
        /// </summary>
        private bool HasReadableTicket()
        {
            return IsAllowedInventoryEndpoint(loopbackEndpoint) && !string.IsNullOrWhiteSpace(localInventoryReadTicket);
        }

        /// <summary>
        /// Checks only the ticket; ContributeSolarPlasma validates the contribution endpoint on its
        /// own.
        /// </summary>
        private bool HasUtilityActionTicket()
        {
            return !string.IsNullOrWhiteSpace(localUtilityActionTicket);
        }

        /// <summary>
        /// Every display change goes through here, so CurrentDisplay, LastErrorCode and
        /// LastUpdatedUtc are all set before DisplayChanged fires; a null code is stored as empty.
        /// </summary>
        private void Publish(ArcadeContinuityInventoryDisplay display, string errorCode)
        {
            CurrentDisplay = display;
            LastErrorCode = errorCode ?? string.Empty;
            LastUpdatedUtc = DateTime.UtcNow;
            DisplayChanged?.Invoke(display);
        }

        /// <summary>
        /// Tries the top-level reasonCode, then error.code, then the fallback; blank, whitespace or
        /// unparsable bodies give the fallback. A body holding only an error code of
        /// PAIRING_EXPIRED returns that code.
        /// </summary>
        private static string ParseReasonCode(string json, string fallback)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return fallback;
            }
            try
            {
                var parsed = JsonUtility.FromJson<ErrorTransport>(json);
                return !string.IsNullOrWhiteSpace(parsed?.reasonCode)
                    ? parsed.reasonCode
                    : (!string.IsNullOrWhiteSpace(parsed?.error?.code) ? parsed.error.code : fallback);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Removes spaces and converts to upper case; an 8-character result is split into two
        /// groups of 4, so ab cd1234 becomes ABCD 1234, and any other length is returned unsplit.
        /// </summary>
        private static string FormatPairingCode(string value)
        {
            string normalized = (value ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            return normalized.Length == 8 ? normalized.Substring(0, 4) + " " + normalized.Substring(4, 4) : normalized;
        }

        /// <summary>
        /// Accepts exactly 32 hex digits in either case; anything else, including a blank value,
        /// returns false.
        /// </summary>
        private static bool IsRealmConnectionNonce(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 32) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Each allow check accepts the exact public route or the matching loopback route and
        /// nothing else.
        /// </summary>
        public static bool IsAllowedInventoryEndpoint(string endpoint)
        {
            return IsExactPublicRoute(endpoint, "/api/mmo/v1/inventory")
                   || IsAllowedLoopbackEndpoint(endpoint);
        }

        public static bool IsAllowedPairingEndpoint(string endpoint)
        {
            return IsExactPublicRoute(endpoint, "/api/mmo/v1/pairings")
                   || IsAllowedLoopbackPairingEndpoint(endpoint);
        }

        public static bool IsAllowedUtilityStatusEndpoint(string endpoint)
        {
            return IsExactPublicRoute(endpoint, "/api/mmo/v1/utility-status")
                   || IsAllowedLoopbackUtilityStatusEndpoint(endpoint);
        }

        public static bool IsAllowedPlayerJourneyEndpoint(string endpoint)
        {
            return IsExactPublicRoute(endpoint, "/api/mmo/v1/player-journey-status")
                   || IsAllowedLoopbackPlayerJourneyEndpoint(endpoint);
        }

        public static bool IsAllowedUtilityContributionEndpoint(string endpoint)
        {
            return IsExactPublicRoute(endpoint, "/api/mmo/v1/utility-contributions")
                   || IsAllowedLoopbackUtilityContributionEndpoint(endpoint);
        }

        /// <summary>
        /// The loopback checks accept any port and any loopback host as long as the path matches.
        /// </summary>
        public static bool IsAllowedLoopbackEndpoint(string endpoint)
        {
            return IsExactLoopbackRoute(endpoint, "/arcade-platform/v2/player-inventory");
        }

        public static bool IsAllowedLoopbackPairingEndpoint(string endpoint)
        {
            return IsExactLoopbackRoute(endpoint, "/arcade-platform/v2/player-pairings");
        }

        public static bool IsAllowedLoopbackUtilityStatusEndpoint(string endpoint)
        {
            return IsExactLoopbackRoute(endpoint, "/arcade-platform/v2/player-utility-status");
        }

        public static bool IsAllowedLoopbackPlayerJourneyEndpoint(string endpoint)
        {
            return IsExactLoopbackRoute(endpoint, "/arcade-platform/v2/player-journey-status");
        }

        public static bool IsAllowedLoopbackUtilityContributionEndpoint(string endpoint)
        {
            return IsExactLoopbackRoute(
                endpoint,
                "/arcade-platform/v2/player-utility-contributions");
        }

        /// <summary>
        /// Accepts only absolute http URLs to a loopback host with no user info, query or fragment,
        /// and a path equal to the given one apart from a trailing slash; an https loopback URL
        /// fails the scheme check.
        /// </summary>
        private static bool IsExactLoopbackRoute(string endpoint, string path)
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttp
                || !uri.IsLoopback
                || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            string expectedPath = path.TrimEnd('/');
            return uri.AbsolutePath.TrimEnd('/') == expectedPath
                && string.IsNullOrEmpty(uri.Query)
                && string.IsNullOrEmpty(uri.Fragment);
        }

        /// <summary>
        /// Accepts https on the fixed host in any letter case, on the default port, with no user
        /// info and an exact path with no query or fragment. An explicit 443 still counts as the
        /// default port, and any other port is rejected.
        /// </summary>
        private static bool IsExactPublicRoute(string endpoint, string path)
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(uri.Host, PublicHost, StringComparison.OrdinalIgnoreCase)
                || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            string expectedPath = path.TrimEnd('/');
            return uri.AbsolutePath.TrimEnd('/') == expectedPath
                && string.IsNullOrEmpty(uri.Query)
                && string.IsNullOrEmpty(uri.Fragment);
        }

        /// <summary>
        /// LocalLoopback selects all five loopback constants and every other profile value selects
        /// the public ones, so the five endpoints always change together.
        /// </summary>
        private void ApplyConnectionProfile()
        {
            bool local = connectionProfile == ArcadeContinuityConnectionProfile.LocalLoopback;
            loopbackEndpoint = local ? LocalInventoryEndpoint : PublicInventoryEndpoint;
            pairingEndpoint = local ? LocalPairingEndpoint : PublicPairingEndpoint;
            utilityStatusEndpoint = local ? LocalUtilityStatusEndpoint : PublicUtilityStatusEndpoint;
            playerJourneyEndpoint = local ? LocalPlayerJourneyEndpoint : PublicPlayerJourneyEndpoint;
            utilityContributionEndpoint = local ? LocalUtilityContributionEndpoint : PublicUtilityContributionEndpoint;
        }
    }
}
