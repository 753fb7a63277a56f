/*
 * Turns pairing state, error codes, inventory availability, journey stage and aggregate cohort
 * metrics into fixed HUD wording records and a readiness gate for a private cohort rehearsal. Each
 * Build method first normalizes its strings: null becomes empty, whitespace is trimmed, states are
 * lowercased and error codes uppercased. It then returns the first branch that matches, so branch
 * order decides precedence. A session signal built from metrics can be passed into the release
 * check-in builder, where an unhealthy signal overrides the journey stage. The gate evaluator
 * checks every rule on its own and adds a blocker code for each failure, reporting ready only when
 * the list stays empty.
 */
using System;
using System.Collections.Generic;

namespace NORREDOR.Economy.Continuity
{
    /// <summary>
    /// Read-only private-cohort HUD wording. Stable non-secret authority codes map
    /// the displayed phase, but the player never sees a raw diagnostic; no pairing, balance,
    /// claim, transfer, encounter or journey rule is evaluated or changed by this adapter.
    /// </summary>
    public static class ArcadeContinuityClosedCohortPresentation
    {
        /// <summary>
        /// Constant identifier for this mapping; Build never reads it.
        /// </summary>
        public const string ContractName =
            "teltavo.private-rc.closed-cohort-rehearsal.v1";

        /// <summary>
        /// Precedence is recovery, then admission, then active, then waiting. For example, state
        /// "connected" with error "INVENTORY_TICKET_EXPIRED" yields paused_for_recovery, because
        /// the failure check runs first.
        /// </summary>
        public static ArcadeContinuityClosedCohortDisplay Build(
            string pairingState,
            string errorCode,
            bool hasAvailableInventory)
        {
            // Normalizing lets " Pending " match "pending" and "inventory_ticket_invalid" match
            // its uppercase code below; null inputs fall through to the waiting branch.
            string state = (pairingState ?? string.Empty).Trim().ToLowerInvariant();
            string error = (errorCode ?? string.Empty).Trim().ToUpperInvariant();
            // This list also treats PAIRING_SERVICE_UNAVAILABLE and
            // PLAYER_JOURNEY_STATUS_UNAVAILABLE as recovery, which the session signal builder
            // below does not.
            if (state == "pairing_failed" ||
                state == "pairing_unavailable" ||
                error == "INVENTORY_TICKET_EXPIRED" ||
                error == "INVENTORY_TICKET_INVALID" ||
                error == "PAIRING_SERVICE_UNAVAILABLE" ||
                error == "PLAYER_JOURNEY_STATUS_UNAVAILABLE")
            {
                return new ArcadeContinuityClosedCohortDisplay
                {
                    State = "paused_for_recovery",
                    StatusLabel = "COHORT RECOVERY",
                    PlayerMessage =
                        "This local playtest is paused. Your durable simulated progress remains safe; press R when the authority returns.",
                    RecoveryRequired = true
                };
            }
            // Checked before inventory, so a pending pairing still shows admission even when
            // inventory is available.
            if (state == "creating" || state == "pending")
            {
                return new ArcadeContinuityClosedCohortDisplay
                {
                    State = "admission_pending",
                    StatusLabel = "COHORT ADMISSION",
                    PlayerMessage =
                        "Finish the short-code connection on the Arcade Profile before continuing the rehearsal.",
                    AdmissionPending = true
                };
            }
            // Available inventory alone reaches the active branch, even with an empty or
            // unrecognized pairing state.
            if (state == "connected" || hasAvailableInventory)
            {
                return new ArcadeContinuityClosedCohortDisplay
                {
                    State = "active",
                    StatusLabel = "PRIVATE COHORT ACTIVE",
                    PlayerMessage =
                        "Private rehearsal active. Complete the four-step journey and report any unclear or unfair moment."
                };
            }

            // Fallback for null, empty or unrecognized states when no inventory is available.
            return new ArcadeContinuityClosedCohortDisplay
            {
                State = "waiting_for_admission",
                StatusLabel = "PRIVATE COHORT",
                PlayerMessage =
                    "Waiting for local cohort admission. No public service or real economy action is active."
            };
        }
    }

    [Serializable]
    public sealed class ArcadeContinuityCohortSessionSignal
    {
        public string State;
        public string StatusLabel;
        public string Detail;
        public bool Healthy;
        /// <summary>
        /// Build never sets this, so it stays false; the two flags below default to true.
        /// </summary>
        public bool RealTokenMovement;
        public bool LocalTelemetryOnly = true;
        public bool SimulationOnly = true;
    }

    /// <summary>
    /// Player-safe glance model for the bounded local private-cohort loop. It
    /// reads only the existing local recovery/payment/customer journey status;
    /// it does not attempt pairing, recovery, payment, encounter, claim or a
    /// service request, and every displayed detail is non-secret and stable.
    /// </summary>
    public static class ArcadeContinuityCohortSessionPresentation
    {
        public const string ContractName =
            "teltavo.private-rc.cohort-session-signal.v1";

        /// <summary>
        /// Precedence is recovery, then pairing in progress, then healthy; every other state,
        /// including "connected" and unknown values, ends as healthy.
        /// </summary>
        public static ArcadeContinuityCohortSessionSignal Build(
            ArcadeContinuityPlayerExperienceMetrics metrics,
            string pairingState,
            string errorCode)
        {
            // Swapping null for a fresh instance lets the counter reads below run without a null
            // check.
            if (metrics == null)
            {
                metrics = new ArcadeContinuityPlayerExperienceMetrics();
            }

            string state = (pairingState ?? string.Empty).Trim().ToLowerInvariant();
            string error = (errorCode ?? string.Empty).Trim().ToUpperInvariant();
            // An unfinished recovery wins over any pairing state: 3 attempts with 2 completions
            // gives recovery_active even when the state is "connected".
            bool recoveryActive = metrics.RecoveryAttempts > metrics.RecoveryCompletions ||
                state == "pairing_failed" ||
                state == "pairing_unavailable" ||
                error == "INVENTORY_TICKET_EXPIRED" ||
                error == "INVENTORY_TICKET_INVALID";
            if (recoveryActive)
            {
                return new ArcadeContinuityCohortSessionSignal
                {
                    State = "recovery_active",
                    StatusLabel = "SESSION RECOVERY ACTIVE",
                    Detail = "Local signals are safe; press R after the authority returns.",
                    Healthy = false
                };
            }

            if (state == "creating" || state == "pending")
            {
                return new ArcadeContinuityCohortSessionSignal
                {
                    State = "pairing_in_progress",
                    StatusLabel = "SESSION PAIRING",
                    Detail = "Complete the short-code step on the Arcade Profile.",
                    Healthy = true
                };
            }

            // With no journey reads, the latency figure is replaced by a placeholder; the 0:0
            // format rounds to whole milliseconds, so 412.6 shows as "Journey p95 413 ms".
            string pressure = metrics.JourneyReads > 0
                ? string.Format("Journey p95 {0:0} ms", metrics.JourneyReadP95Milliseconds)
                : "Awaiting first journey read";
            // Detail joins the latency text with the pairing count, for example "Awaiting first
            // journey read; 0 pairing completion(s).".
            return new ArcadeContinuityCohortSessionSignal
            {
                State = "healthy",
                StatusLabel = "SESSION SIGNAL HEALTHY",
                Detail = string.Format("{0}; {1} pairing completion(s).",
                    pressure, metrics.PairingCompletions),
                Healthy = true
            };
        }
    }

    [Serializable]
    public sealed class ArcadeContinuityReleaseCheckInDisplay
    {
        public string State;
        public string StatusLabel;
        public string PlayerMessage;
        public bool FeedbackReady;
        public bool ShowInHud;
        /// <summary>
        /// The check-in builder never sets this, so it stays false.
        /// </summary>
        public bool RealTokenMovement;
        public bool StructuredFeedbackOnly = true;
        public bool LocalOnly = true;
        public bool SimulationOnly = true;
    }

    /// <summary>
    /// Bounded RC feedback prompt mapped only from the already-validated Player
    /// Journey stage. It is structured-feedback language only: no submission,
    /// participant identifier, balance, ledger, claim, transfer or encounter input.
    /// </summary>
    public static class ArcadeContinuityReleaseCheckInPresentation
    {
        public const string ContractName =
            "teltavo.private-rc.release-check-in.v1";

        /// <summary>
        /// An unhealthy signal is checked first, so it overrides the journey stage. A null signal
        /// counts as healthy and leaves the choice to the stage.
        /// </summary>
        public static ArcadeContinuityReleaseCheckInDisplay Build(
            string journeyStage,
            ArcadeContinuityCohortSessionSignal sessionSignal)
        {
            string stage = (journeyStage ?? string.Empty).Trim().ToLowerInvariant();
            // Only Healthy is read; the signal's state and wording are ignored here.
            if (sessionSignal != null && !sessionSignal.Healthy)
            {
                return new ArcadeContinuityReleaseCheckInDisplay
                {
                    State = "recovery_first",
                    StatusLabel = "RECOVER BEFORE CHECK-IN",
                    PlayerMessage =
                        "Finish safe recovery first; your structured feedback seat remains available.",
                    ShowInHud = true
                };
            }

            // Only these two normalized stage values open the check-in; any other or empty stage
            // falls to the in-progress result.
            if (stage == "community_goal_complete" ||
                stage == "community_contribution_recorded")
            {
                return new ArcadeContinuityReleaseCheckInDisplay
                {
                    State = "feedback_ready",
                    StatusLabel = "RELEASE CHECK-IN READY",
                    PlayerMessage =
                        "Return to your TeltaVo Account and submit one anonymous structured response.",
                    FeedbackReady = true,
                    ShowInHud = true
                };
            }
            // Here ShowInHud and FeedbackReady keep their false defaults, so only the recovery and
            // ready branches ask for HUD display.
            return new ArcadeContinuityReleaseCheckInDisplay
            {
                State = "journey_in_progress",
                StatusLabel = "RELEASE JOURNEY IN PROGRESS",
                PlayerMessage =
                    "Complete the Arcade to Enclave journey before the release check-in."
            };
        }
    }

    [Serializable]
    public sealed class ArcadeContinuityClosedCohortMetrics
    {
        /// <summary>
        /// Count and latency inputs judged by Evaluate; all but the planned and admitted counts are
        /// checked against fixed thresholds there.
        /// </summary>
        public int PlannedParticipants;
        public int AdmittedParticipants;
        public int CompletedParticipants;
        public double PairingCompletionP95Seconds;
        public double JourneyReadP95Milliseconds;
        public int RecoveryAttempts;
        public int RecoveryCompletions;
        public int DuplicateEffects;
        public bool ParticipantIdentifiersIncluded;
        public bool RealTokenMovement;
        public bool SimulationOnly = true;
    }

    /// <summary>
    /// The remote service must aggregate and verify most values. This local gate
    /// keeps a simulation from reporting ready when the player evidence itself
    /// exposes a private participant identifier or simulation authority assumption changes.
    /// </summary>
    [Serializable]
    public sealed class ArcadeContinuityClosedCohortGate
    {
        /// <summary>
        /// Set by Evaluate to true only when Blockers is empty.
        /// </summary>
        public bool Ready;
        public bool RealTokenMovement;
        public List<string> Blockers = new List<string>();
        public bool SimulationOnly = true;
    }

    public static class ArcadeContinuityClosedCohortGateEvaluator
    {
        /// <summary>
        /// Upper bound, inclusive, on planned participants.
        /// </summary>
        public const int MaximumParticipants = 20;

        /// <summary>
        /// Every rule runs independently, so one input can yield several blockers in the order the
        /// rules appear; no rule stops the others.
        /// </summary>
        public static ArcadeContinuityClosedCohortGate Evaluate(
            ArcadeContinuityClosedCohortMetrics metrics)
        {
            var result = new ArcadeContinuityClosedCohortGate();
            // Null metrics short-circuit with a single blocker, so no other rule runs.
            if (metrics == null)
            {
                result.Blockers.Add("metrics_required");
                result.Ready = false;
                return result;
            }

            // Valid range is 1 to 20 inclusive; 0 or 21 adds bounded_cohort.
            if (metrics.PlannedParticipants < 1 || metrics.PlannedParticipants > MaximumParticipants)
            {
                result.Blockers.Add("bounded_cohort");
            }
            // Requires exact equality, so both over- and under-admission block.
            if (metrics.AdmittedParticipants != metrics.PlannedParticipants)
            {
                result.Blockers.Add("admission_coverage");
            }
            // The admitted check short-circuits before the division, so zero admitted never
            // divides. The cast keeps the ratio fractional: 8 of 10 is 0.8 and passes, 7 of 10 is
            // 0.7 and blocks.
            if (metrics.AdmittedParticipants < 1 ||
                (double)metrics.CompletedParticipants / metrics.AdmittedParticipants < 0.8)
            {
                result.Blockers.Add("journey_completion");
            }
            // Thresholds are strict, so exactly 120.0 seconds here or 750.0 ms below still passes.
            if (metrics.PairingCompletionP95Seconds > 120.0)
            {
                result.Blockers.Add("pairing_completion");
            }
            if (metrics.JourneyReadP95Milliseconds > 750.0)
            {
                result.Blockers.Add("journey_read_latency");
            }
            // With zero attempts this rule passes whatever the completion count; otherwise the
            // counts must match exactly, so more completions than attempts also blocks.
            if (metrics.RecoveryAttempts > 0 &&
                metrics.RecoveryCompletions != metrics.RecoveryAttempts)
            {
                result.Blockers.Add("recovery_success");
            }
            // Any nonzero value blocks, negatives included.
            if (metrics.DuplicateEffects != 0)
            {
                result.Blockers.Add("duplicate_effects");
            }
            if (metrics.ParticipantIdentifiersIncluded)
            {
                result.Blockers.Add("private_evidence");
            }
            // Both a cleared SimulationOnly flag and a set RealTokenMovement flag report the same
            // blocker.
            if (!metrics.SimulationOnly || metrics.RealTokenMovement)
            {
                result.Blockers.Add("real_token_movement");
            }
            result.Ready = result.Blockers.Count == 0;
            // The result's flag is forced false whatever the input said; a real-movement input
            // shows up only as a blocker.
            result.RealTokenMovement = false;
            return result;
        }
    }
}
