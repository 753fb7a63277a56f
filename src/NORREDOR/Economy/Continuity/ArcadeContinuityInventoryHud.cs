using UnityEngine;

namespace NORREDOR.Economy.Continuity
{
    /// <summary>
    /// In-game presentation for one player-owned Solar Plasma balance.
    /// The HUD reads the neutral display model.
    /// </summary>
    [RequireComponent(typeof(ArcadeContinuityInventoryClient))]
    public sealed class ArcadeContinuityInventoryHud : MonoBehaviour
    {
        [SerializeField] private bool visible = true;

        /// <summary>
        /// Set once in Awake from the required sibling component. Update and OnGUI skip their work
        /// while it is null.
        /// </summary>
        private ArcadeContinuityInventoryClient client;

        /// <summary>
        /// All six styles are built together by EnsureStyles. They need GUI.skin, which Unity only
        /// allows inside OnGUI, so they cannot be made in Awake.
        /// </summary>
        private GUIStyle eyebrowStyle;
        private GUIStyle titleStyle;
        private GUIStyle detailStyle;
        private GUIStyle unitsStyle;
        private GUIStyle pillStyle;
        private GUIStyle journeyActionStyle;

        private void Awake() { client = GetComponent<ArcadeContinuityInventoryClient>(); }

        // The journey error code wins; a null or whitespace one falls back to the client's last
        // error. The panel, R and C all build the journey with this value.
        private string JourneyErrorCode =>
            string.IsNullOrWhiteSpace(client.PlayerJourneyErrorCode) ? client.LastErrorCode : client.PlayerJourneyErrorCode;

        /// <summary>
        /// The R and C branches each rebuild the journey model at the moment of the keypress, so
        /// the decision uses the client's current state rather than the last drawn frame.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.I)) { visible = !visible; }
            if (Input.GetKeyDown(KeyCode.R) && client != null)
            {
                // Show pairing/connect only where the expired or unlinked state is relevant.
                var recovery = ArcadeContinuityPlayerJourneyPresentation.Build(
                    client.PlayerJourneyStatus,
                    client.CurrentDisplay,
                    client.PairingState,
                    JourneyErrorCode);
                // When the journey does not flag a reconnect, R does nothing.
                if (recovery.NeedsReconnect) { client.BeginAccountPairing(); }
            }
            if (Input.GetKeyDown(KeyCode.C) && client != null)
            {
                var journey = ArcadeContinuityPlayerJourneyPresentation.Build(
                    client.PlayerJourneyStatus,
                    client.CurrentDisplay,
                    client.PairingState,
                    JourneyErrorCode);
                // The fixed amount of 50 matches the "PRESS C TO CONTRIBUTE 50" hint that OnGUI
                // shows under the same CanContribute condition.
                if (journey.CanContribute) { client.ContributeSolarPlasma(50L); }
            }
        }

        private void OnGUI()
        {
            // Hidden or clientless frames return before EnsureStyles, so styles are first built on
            // the first visible frame.
            if (!visible || client == null) { return; }
            EnsureStyles();

            // Without a current display, a model built from nulls keeps State, Detail and the
            // other fields readable below.
            var display = client.CurrentDisplay ?? ArcadeContinuityInventoryPresentation.Build(null, null);
            // Header, cohort and session signal all read this one value.
            string errorForJourney = JourneyErrorCode;
            var journey = ArcadeContinuityPlayerJourneyPresentation.Build(
                client.PlayerJourneyStatus, display, client.PairingState, errorForJourney);
            var cohort = ArcadeContinuityClosedCohortPresentation.Build(
                client.PairingState, errorForJourney, display.IsAvailable);
            string profileLabel = client.IsPublicAccountProfile ? "PUBLIC TELTAVO ACCOUNT" : cohort.StatusLabel;
            var experienceSignal = ArcadeContinuityCohortSessionPresentation.Build(
                client.PlayerExperienceMetrics,
                client.PairingState,
                errorForJourney);
            var checkIn = ArcadeContinuityReleaseCheckInPresentation.Build(journey.Stage, experienceSignal);
            // The width is capped at 390 but leaves 16 px on each side of narrow screens. On a 300
            // px screen it becomes 268, and the panel's x is 300 - 268 - 18 = 14.
            float width = Mathf.Min(390f, Screen.width - 32f);
            bool showPairing = !string.IsNullOrWhiteSpace(client.PairingCode);
            // Pairing outranks utility, so the middle section shows exactly one of pairing,
            // utility, reconnect or the default message, in that order.
            bool showUtility = !showPairing && client.UtilityStatus != null;
            // The taller 382 height makes room for the larger middle sections, and the check-in
            // block adds 45 more. For example, pairing plus check-in gives 427.
            float baseHeight = showPairing || showUtility || journey.NeedsReconnect ? 382f : 337f;
            var panel = new Rect(Screen.width - width - 18f, 18f, width, baseHeight + (checkIn.ShowInHud ? 45f : 0f));

            // GUI.color is restored after each tinted fill so that the labels drawn later are not
            // tinted too.
            var originalColor = GUI.color;
            GUI.color = new Color(0.025f, 0.045f, 0.075f, 0.94f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = StateColor(journey.Stage, display.State);
            GUI.DrawTexture(new Rect(panel.x, panel.y, 5f, panel.height), Texture2D.whiteTexture);
            GUI.color = originalColor;

            GUI.Label(new Rect(panel.x + 20f, panel.y + 14f, panel.width - 40f, 18f), journey.Eyebrow + "  |  " + profileLabel, eyebrowStyle);
            GUI.Label(new Rect(panel.x + 20f, panel.y + 38f, panel.width - 40f, 28f), journey.Headline, titleStyle);

            // 46 px of padding is shared out across the steps. With a width of 390 and 4 steps,
            // each slot is 86 px and each mark is 80 px after the 6 px gap. The first
            // CompletedSteps marks are drawn bright.
            float stepWidth = (panel.width - 46f) / journey.TotalSteps;
            for (int step = 0; step < journey.TotalSteps; step++)
            {
                var mark = new Rect(panel.x + 20f + step * stepWidth, panel.y + 72f, stepWidth - 6f, 6f);
                GUI.color = step < journey.CompletedSteps
                    ? new Color(0.18f, 0.79f, 0.95f, 1f)
                    : new Color(0.14f, 0.22f, 0.32f, 1f);
                GUI.DrawTexture(mark, Texture2D.whiteTexture);
            }
            GUI.color = originalColor;
            GUI.Label(new Rect(panel.x + 20f, panel.y + 88f, panel.width - 40f, 42f), journey.NextAction, journeyActionStyle);

            // N0 prints the balance with group separators and no decimals, such as 12,500.
            GUI.Label(new Rect(panel.x + 20f, panel.y + 130f, 120f, 38f), display.SolarPlasmaUnits.ToString("N0"), unitsStyle);
            GUI.Label(new Rect(panel.x + 142f, panel.y + 141f, panel.width - 162f, 22f), "SOLAR PLASMA AVAILABLE", eyebrowStyle);
            GUI.Label(new Rect(panel.x + 20f, panel.y + 170f, panel.width - 40f, 32f), display.Detail, detailStyle);

            if (showPairing)
            {
                GUI.Label(new Rect(panel.x + 20f, panel.y + 207f, panel.width - 40f, 18f), "CONNECT THIS MMO SESSION", eyebrowStyle);
                GUI.Label(new Rect(panel.x + 20f, panel.y + 227f, 150f, 30f), client.PairingCode, titleStyle);
                GUI.Label(
                    new Rect(panel.x + 165f, panel.y + 225f, panel.width - 185f, 42f),
                    $"Enter on TeltaVo Account\nExpires in {client.PairingSecondsRemaining}s",
                    detailStyle);
            }
            else if (showUtility)
            {
                var utility = client.UtilityStatus;
                GUI.Label(new Rect(panel.x + 20f, panel.y + 207f, panel.width - 40f, 18f), "ENCLAVE RUBBLE-CLEARANCE POWER", eyebrowStyle);
                // A non-positive target yields an empty bar instead of a division by zero.
                // Clamping keeps an overshoot at a full bar; for example, 30 of 120 fills a
                // quarter and 150 of 120 fills it all.
                float goalRatio = utility.GoalTargetUnits <= 0
                    ? 0f
                    : Mathf.Clamp01(utility.GoalContributedUnits / (float)utility.GoalTargetUnits);
                var goalTrack = new Rect(panel.x + 20f, panel.y + 229f, panel.width - 40f, 7f);
                GUI.color = new Color(0.15f, 0.22f, 0.31f, 1f);
                GUI.DrawTexture(goalTrack, Texture2D.whiteTexture);
                GUI.color = new Color(0.98f, 0.62f, 0.22f, 1f);
                GUI.DrawTexture(new Rect(goalTrack.x, goalTrack.y, goalTrack.width * goalRatio, goalTrack.height), Texture2D.whiteTexture);
                GUI.color = originalColor;
                GUI.Label(new Rect(panel.x + 20f, panel.y + 242f, panel.width - 40f, 35f), client.UtilityMessage, detailStyle);
                // The hint shows under the same condition the C key checks in Update.
                if (journey.CanContribute)
                {
                    GUI.Label(
                        new Rect(panel.x + 20f, panel.y + 274f, panel.width - 40f, 20f),
                        "PRESS C TO CONTRIBUTE 50",
                        eyebrowStyle);
                }
            }
            else if (journey.NeedsReconnect)
            {
                GUI.Label(new Rect(panel.x + 20f, panel.y + 207f, panel.width - 40f, 18f), "SAFE RECOVERY", eyebrowStyle);
                GUI.Label(new Rect(panel.x + 20f, panel.y + 229f, panel.width - 40f, 48f), journey.RecoveryAction, journeyActionStyle);
            }
            else
            {
                string message = client.IsPublicAccountProfile
                    ? "Your account is connected. Complete Solar Run or continue exploring the Enclave."
                    : cohort.PlayerMessage;
                GUI.Label(new Rect(panel.x + 20f, panel.y + 207f, panel.width - 40f, 40f), message, detailStyle);
            }

            // Underscores become spaces and the text is uppercased, so a state "a_b" reads "A B".
            string stateLabel = display.State.Replace('_', ' ').ToUpperInvariant();
            var pillSize = pillStyle.CalcSize(new GUIContent(stateLabel));
            // The pill is sized to the measured text plus 16 px of padding. Its right edge sits at
            // panel.xMax - 12.
            var statePill = new Rect(panel.xMax - pillSize.x - 28f, panel.y + 13f, pillSize.x + 16f, 21f);
            var stateColor = StateColor(journey.Stage, display.State);
            GUI.color = new Color(stateColor.r, stateColor.g, stateColor.b, 0.22f);
            GUI.DrawTexture(statePill, Texture2D.whiteTexture);
            GUI.color = originalColor;
            GUI.Label(statePill, stateLabel, pillStyle);

            // The bottom rows are laid out upward from the panel's bottom edge: footer, experience
            // detail, then experience headline. The optional check-in block stacks above them.
            // Because the extra 45 px height is only added when the check-in shows, the upper
            // sections keep fixed offsets.
            float footerY = panel.yMax - 25f;
            float experienceDetailY = footerY - 19f;
            float experienceHeadlineY = experienceDetailY - 15f;
            if (checkIn.ShowInHud)
            {
                float feedbackDetailY = experienceHeadlineY - 31f;
                float feedbackHeadlineY = feedbackDetailY - 16f;
                GUI.color = checkIn.FeedbackReady
                    ? new Color(0.24f, 0.86f, 0.58f, 1f)
                    : new Color(0.98f, 0.62f, 0.22f, 1f);
                // A 2 px bar on the right edge beside the check-in text is green when feedback is
                // ready and orange otherwise.
                GUI.DrawTexture(new Rect(panel.xMax - 4f, feedbackHeadlineY, 2f, 43f), Texture2D.whiteTexture);
                GUI.color = originalColor;
                GUI.Label(new Rect(panel.x + 20f, feedbackHeadlineY, panel.width - 40f, 16f), checkIn.StatusLabel, eyebrowStyle);
                GUI.Label(new Rect(panel.x + 20f, feedbackDetailY, panel.width - 40f, 29f), checkIn.PlayerMessage, detailStyle);
            }

            GUI.Label(new Rect(panel.x + 20f, experienceHeadlineY, panel.width - 40f, 16f), experienceSignal.StatusLabel, eyebrowStyle);
            GUI.Label(new Rect(panel.x + 20f, experienceDetailY, panel.width - 40f, 18f), experienceSignal.Detail, detailStyle);

            // Token-backed wins over simulation-only, and anything else reads as account
            // inventory.
            string sourceLabel = display.IsRealTokenBacked ? "ACCOUNT-BACKED COMMODITY" : display.IsSimulationOnly ? "SIMULATION INVENTORY" : "ACCOUNT INVENTORY";
            // Comparing with true treats a null UtilityStatus the same as contribution being
            // disabled.
            string actionLabel = client.UtilityStatus?.ContributionEnabled == true ? "COMMUNITY ACTION READY" : "VALUE ACTIONS BACKEND-GATED";
            GUI.Label(new Rect(panel.x + 20f, footerY, panel.width - 40f, 18f), profileLabel + "  |  " + sourceLabel + "  |  " + actionLabel + "  |  I TO HIDE", eyebrowStyle);
        }

        private void EnsureStyles()
        {
            // titleStyle serves as the marker for all six styles, since they are always assigned
            // together below.
            if (titleStyle != null) { return; }
            eyebrowStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.58f, 0.72f, 0.86f) }};
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = Color.white }};
            detailStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, normal = { textColor = new Color(0.78f, 0.84f, 0.91f) }};
            unitsStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.98f, 0.62f, 0.22f) }};
            pillStyle = new GUIStyle(GUI.skin.label) { fontSize = 9, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white }};
            journeyActionStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, wordWrap = true, normal = { textColor = new Color(0.90f, 0.95f, 1f) }};
        }

        /// <summary>
        /// Picks the accent colour used by both the left strip and the state pill, where the pill
        /// draws it at 22% alpha. The three community journey stages take priority with fixed
        /// colours. Otherwise the inventory state decides: a required session refresh is orange,
        /// temporarily unavailable is red, and any other state is the same blue as
        /// ready-to-contribute.
        /// </summary>
        private static Color StateColor(string journeyStage, string inventoryState)
        {
            switch (journeyStage)
            {
                case ArcadeContinuityPlayerJourneyPresentation.StageCommunityGoalComplete:
                    return new Color(0.24f, 0.86f, 0.58f);
                case ArcadeContinuityPlayerJourneyPresentation.StageCommunityContributionRecorded:
                    return new Color(0.98f, 0.62f, 0.22f);
                case ArcadeContinuityPlayerJourneyPresentation.StageReadyToContribute:
                    return new Color(0.22f, 0.66f, 1f);
            }
            if (inventoryState == ArcadeContinuityInventoryDisplay.StateSessionRefreshRequired) { return new Color(0.98f, 0.62f, 0.22f); }
            return inventoryState == ArcadeContinuityInventoryDisplay.StateTemporarilyUnavailable ? new Color(0.95f, 0.35f, 0.31f) : new Color(0.22f, 0.66f, 1f);
        }
    }
}
