/*
 * Serializable data shapes exchanged with the platform for identity binding, character inventory,
 * reward grants and reward application, plus the choice of connection profile; they carry no
 * logic.
 */
using System;
using System.Collections.Generic;

namespace NORREDOR.Economy.Continuity
{
    [Serializable]
    public sealed class ArcadePlatformIdentityBindingRequest
    {
        public string OrganizationId;
        public string SubjectRef;
        public string CharacterRef;
        public string ActorRef;
    }

    [Serializable]
    public sealed class ArcadePlatformIdentityBindingReceipt
    {
        public bool Ok;
        public bool Duplicate;
        public string OrganizationId;
        public string SubjectRef;
        public string CharacterRef;
        public long Version;
        public string Status;
    }

    [Serializable]
    public sealed class ArcadePlatformCharacterInventoryView
    {
        /// <summary>
        /// Defaults to false, so a view must set Ok to true before Build accepts it.
        /// </summary>
        public bool Ok;
        public string OrganizationId;
        public string SubjectRef;
        public string CharacterRef;
        /// <summary>
        /// Build treats a value above zero as a reward having been applied.
        /// </summary>
        public long ProjectionVersion;
        public bool RealTokenBacked;
        public bool RealTokenMovement;
        /// <summary>
        /// Starts as an empty list, so a newly created view never has null Assets.
        /// </summary>
        public List<ArcadePlatformRewardGrant> Assets = new List<ArcadePlatformRewardGrant>();
        /// <summary>
        /// Build combines this with the utility status flag using AND, so false here makes the
        /// journey report not simulation-only.
        /// </summary>
        public bool SimulationOnly = true;
    }

    [Serializable]
    public sealed class ArcadePlatformRewardGrant
    {
        public string PoolId;
        public string AssetId;
        public string Symbol;
        public string CommodityRole;
        public long Units;
    }

    public enum ArcadeContinuityConnectionProfile
    {
        PublicTeltavoAccount,
        LocalLoopback
    }

    [Serializable]
    public sealed class ArcadePlatformRewardApplicationRequest
    {
        public string ContractName;
        public int ContractVersion;
        public string OrganizationId;
        public string RequestId;
        public string OutboxId;
        public string SubjectRef;
        public string RequestedAt;
    }
}
