/*
 * Builds the four-step Arcade-to-Enclave journey panel from the platform journey status, with the
 * inventory display as a fallback. The stage sets the headline, next action and completed step
 * count. The error code and pairing state together decide whether a reconnect is needed and which
 * recovery hint to show. Community progress and contribution eligibility come only from the
 * status, and a missing status falls back to the first stage.
 */
using System;

namespace NORREDOR.Economy.Continuity{
    [Serializable] public sealed class ArcadeContinuityPlayerJourneyDisplay{
        public string Stage,Eyebrow,Headline,NextAction,RecoveryAction;
        /// <summary>
        /// TotalSteps equals the highest CompletedSteps value set by Build, which is the
        /// goal-complete stage.
        /// </summary>
        public int CompletedSteps;public int TotalSteps=4;
        public float CommunityProgress;
        public bool NeedsReconnect;public bool CanContribute;
        public bool SimulationOnly=true;public bool RealTokenMovement;
    }
    public static class ArcadeContinuityPlayerJourneyPresentation{
        public const string StageReadyToContribute="ready_to_contribute",StageCommunityContributionRecorded="community_contribution_recorded",StageCommunityGoalComplete="community_goal_complete";
        public static ArcadeContinuityPlayerJourneyDisplay Build(ArcadePlatformPlayerJourneyStatus status,ArcadeContinuityInventoryDisplay inventory,string pairingState="",string errorCode=""){
            // Both a null status and an unrecognised stage end up in the default case with zero
            // completed steps.
            string stage=status?.Stage??"waiting_for_arcade_reward";
            int completed;string headline;string next;
            switch(stage){
                case StageReadyToContribute:
                    completed=2;
                    // A stage reported as ready still counts as 2 steps when contribution is
                    // disabled; only the wording changes.
                    headline=status!=null&&status.ContributionEnabled
                        ?"Solar Plasma is ready":"Solar Plasma is linked";
                    next=status!=null&&status.ContributionEnabled
                        ?"Find the rubble beacon and press C to contribute 50 Solar Plasma.":"Community contribution is not active yet; continue exploring while your inventory remains linked.";
                    break;
                case StageCommunityContributionRecorded:
                    completed=3;headline="Your contribution is shaping the Enclave";
                    next="Keep exploring, contribute again, or help another player join the effort.";
                    break;
                case StageCommunityGoalComplete:
                    completed=4;headline="The community passage is open";
                    next="Continue through the newly unlocked world progression.";
                    break;
                default:
                    completed=0;headline="Win Solar Run to begin";
                    next="Complete Solar Run in the Arcade, then return to this MMO session.";
                    break;
            }
            // Unlike the inventory presentation, the code here is trimmed and upper-cased, so "
            // inventory_ticket_expired" still triggers a reconnect.
            string code=(errorCode??string.Empty).Trim().ToUpperInvariant();
            bool needsReconnect=pairingState=="pairing_failed"
                || code=="INVENTORY_TICKET_EXPIRED"
                || code=="INVENTORY_TICKET_INVALID";
            // PAIRING_SERVICE_UNAVAILABLE gives a retry hint but does not set NeedsReconnect. An
            // unlisted code gives text only when pairingState is pairing_failed.
            string recovery=code switch{
                "INVENTORY_TICKET_EXPIRED"=>"Press R to reconnect. Your durable reward remains safe.",
                "INVENTORY_TICKET_INVALID"=>"Press R to refresh account access. No reward was lost.",
                "PAIRING_SERVICE_UNAVAILABLE"=>"Check your connection, then press R to retry.",
                _=>needsReconnect?"Press R to request a fresh pairing code.":string.Empty
            };
            // Progress is the contributed fraction of the target, clamped to the range 0 to 1. For
            // example, 30 of 120 gives 0.25 and 150 of 100 gives 1. A target of zero or less gives
            // 0.
            float progress=status==null||status.CommunityGoalTargetUnits<=0?0:
                Math.Clamp((float)status.CommunityGoalContributedUnits/status.CommunityGoalTargetUnits,0,1);
            return new ArcadeContinuityPlayerJourneyDisplay{
                Stage=stage,Eyebrow="ARCADE TO ENCLAVE JOURNEY",Headline=headline,NextAction=next,
                RecoveryAction=recovery,CompletedSteps=completed,CommunityProgress=progress,
                NeedsReconnect=needsReconnect,
                CanContribute=status!=null&&status.ContributionEnabled
                    &&status.SolarPlasmaAvailableUnits>=50&&!status.CommunityGoalComplete,
                SimulationOnly=status?.SimulationOnly??inventory?.IsSimulationOnly??true,
                RealTokenMovement=status?.RealTokenMovement??false
            };
        }
    }
}
