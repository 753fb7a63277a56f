/*
 * Gathers in-memory counts and timings for pairing, recovery and journey reads, and condenses them
 * into a metrics record on demand. Only one pairing is tracked at a time: PairingStarted records a
 * start time and a recovery flag, and PairingFinished uses them and then clears them. Snapshot
 * copies the counters and reports 95th-percentile values and the recovery success rate, always
 * marked as simulation-only with no real token movement.
 */
using System;
using System.Collections.Generic;

namespace NORREDOR.Economy.Continuity{
    [Serializable]public sealed class ArcadeContinuityPlayerExperienceMetrics{
        public int JourneyReads,JourneyReadFailures;public double JourneyReadP95Milliseconds;
        public int PairingAttempts,PairingCompletions;public double PairingCompletionP95Seconds;
        public int RecoveryAttempts,RecoveryCompletions;public double RecoverySuccessRate;
        public bool RealTokenMovement;public bool SimulationOnly=true;
    }
    public sealed class ArcadeContinuityPlayerExperienceTelemetry{
        private readonly List<double> journeyReadMilliseconds=new List<double>();
        private readonly List<double> pairingCompletionSeconds=new List<double>();
        /// <summary>
        /// This holds the state of the current pairing. A second PairingStarted before a finish
        /// overwrites the start time and recovery flag, but both attempts are still counted.
        /// </summary>
        private DateTime pairingStartedUtc;bool recoveryActive;
        private int journeyReadFailures,pairingAttempts,pairingCompletions,recoveryAttempts,recoveryCompletions;
        public void PairingStarted(DateTime atUtc,bool recovery){
            pairingStartedUtc=atUtc;pairingAttempts++;recoveryActive=recovery;if(recovery)recoveryAttempts++;
        }
        public void PairingFinished(DateTime atUtc,bool succeeded){
            if(succeeded){
                pairingCompletions++;
                // A finish with no recorded start still counts as a completion but adds no
                // duration. If the finish time comes before the start time, the duration is
                // clamped to 0.
                if(pairingStartedUtc!=default)pairingCompletionSeconds.Add(Math.Max(0,(atUtc-pairingStartedUtc).TotalSeconds));
                if(recoveryActive)recoveryCompletions++;
            }
            // The state is reset after success and after failure alike, so a repeated
            // PairingFinished cannot count a recovery completion twice.
            pairingStartedUtc=default;recoveryActive=false;
        }
        public void JourneyReadFinished(double milliseconds,bool succeeded){
            // Failed reads are recorded in the timing list as well, so JourneyReads counts every
            // read and JourneyReadFailures is a subset of it.
            journeyReadMilliseconds.Add(Math.Max(0,milliseconds));if(!succeeded)journeyReadFailures++;
        }
        /// <summary>
        /// With no recovery attempts, the success rate is reported as 1 instead of dividing by
        /// zero.
        /// </summary>
        public ArcadeContinuityPlayerExperienceMetrics Snapshot()=>new ArcadeContinuityPlayerExperienceMetrics{
            JourneyReads=journeyReadMilliseconds.Count,JourneyReadFailures=journeyReadFailures,
            JourneyReadP95Milliseconds=Percentile95(journeyReadMilliseconds),
            PairingAttempts=pairingAttempts,PairingCompletions=pairingCompletions,
            PairingCompletionP95Seconds=Percentile95(pairingCompletionSeconds),
            RecoveryAttempts=recoveryAttempts,RecoveryCompletions=recoveryCompletions,
            RecoverySuccessRate=recoveryAttempts==0?1:(double)recoveryCompletions/recoveryAttempts,
            SimulationOnly=true,RealTokenMovement=false
        };
        private static double Percentile95(List<double> values){
            if(values.Count==0)return 0;
            var ordered=new List<double>(values);ordered.Sort();
            // This is a nearest-rank percentile taken on a sorted copy, so the stored list is left
            // unsorted. For 20 values, ceil(19)-1 gives index 18, the 19th smallest value. For a
            // single value, the index is 0.
            int index=Math.Clamp((int)Math.Ceiling(ordered.Count*0.95)-1,0,ordered.Count-1);
            return ordered[index];
        }
    }
}
