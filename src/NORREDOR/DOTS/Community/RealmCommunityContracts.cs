/*
 * Declares the community authority contract: snapshots of player progression and the shared goal,
 * plus operations for enemies, looting, gathering, deposits and quests. Every operation except
 * RegisterEnemy takes a request id, and DuplicateRequest is among the decision codes its results
 * can carry.
 */
namespace NORREDOR.DOTS.Community
{
    /// <summary>The authority that decides the community world's enemies, gathering, deposits and quests.</summary>
    public interface IRealmCommunityAuthority
    {
        RealmPlayerProgressionSnapshot Player { get; }
        RealmCommunityGoalSnapshot Goal { get; }
        void RegisterEnemy(uint enemyId, int maximumHealth, int killExperience);
        RealmEnemyDamageResult ApplyEnemyDamage(ulong requestId, uint enemyId, int damage);
        RealmLootResult LootEnemy(ulong requestId, uint enemyId);
        RealmCommunityDecisionCode Gather(ulong requestId, uint gatherableId, RealmGatherableKind kind, int amount);
        RealmContributionResult DepositCarriedGatherables(ulong requestId, ulong playerId);
        RealmQuestResult CompleteQuest(ulong requestId, uint questId);
    }

    public enum RealmCommunityDecisionCode
    {
        Accepted,
        DuplicateRequest,
        UnknownEnemy,
        EnemyAlreadyDefeated,
        EnemyNotDefeated,
        EnemyAlreadyLooted,
        GatherableAlreadyCollected,
        NothingToDeposit,
        UnknownQuest,
        QuestAlreadyCompleted
    }

    /// <summary>
    /// Backed by byte, so a kind takes one byte; only the values 0 to 2 have names here.
    /// </summary>
    public enum RealmGatherableKind : byte
    {
        Heartwood,
        MountainStone,
        ResonantCrystal
    }
}
