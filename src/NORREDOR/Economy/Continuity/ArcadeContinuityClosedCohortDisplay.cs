/*
 * Serializable plain-field record of a state, a status label, a player message and flags, with no
 * behavior of its own.
 */
using System;

namespace NORREDOR.Economy.Continuity
{
    [Serializable]
    public sealed class ArcadeContinuityClosedCohortDisplay
    {
        public string State;
        public string StatusLabel;
        public string PlayerMessage;
        public bool AdmissionPending;
        public bool RecoveryRequired;
        public bool RealTokenMovement;
        /// <summary>
        /// This flag and SimulationOnly start true on every new instance until a caller clears
        /// them.
        /// </summary>
        public bool LocalOnly = true;
        public bool SimulationOnly = true;
    }
}
