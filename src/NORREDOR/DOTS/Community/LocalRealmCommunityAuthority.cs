/*
 * Keeps the local player's progression and a shared community goal. These change only through
 * request-checked operations: damaging and looting registered enemies, gathering, depositing
 * carried materials and completing a quest. Every operation first passes its request id through
 * one shared set, so an id spent on any operation, even one rejected later, cannot be used again,
 * and id zero is always refused. Most accepted changes raise a single revision counter, which
 * feeds both the goal snapshot and the loot roll, so loot depends on how many changes came before.
 * Experience from kills, deposits and quests goes through one levelling routine, and snapshots are
 * rebuilt from the live fields on every read.
 */
using System;
using System.Collections.Generic;

namespace NORREDOR.DOTS.Community
{
    /// <summary>Configurable local-only milestone target. Reward outcomes are independent of this target.</summary>
    public readonly struct RealmCommunityGoalConfig
    {
        public RealmCommunityGoalConfig(int heartwood, int stone, int crystal)
        {
            // Values below one are raised to one, so a constructed goal needs at least one item of
            // each kind before Complete can hold.
            RequiredHeartwood = Math.Max(1, heartwood);
            RequiredStone = Math.Max(1, stone);
            RequiredCrystal = Math.Max(1, crystal);
        }

        public int RequiredHeartwood { get; }
        public int RequiredStone { get; }
        public int RequiredCrystal { get; }

        public static RealmCommunityGoalConfig RubbleClearance => new RealmCommunityGoalConfig(24, 32, 12);
    }

    /// <summary>Complete immutable player progression projected after an accepted local decision.</summary>
    public readonly struct RealmPlayerProgressionSnapshot
    {
        public RealmPlayerProgressionSnapshot(int level, int experience, int experienceForNextLevel, int gold,
            int heartwood, int stone, int crystal)
        {
            Level = level;
            Experience = experience;
            ExperienceForNextLevel = experienceForNextLevel;
            Gold = gold;
            Heartwood = heartwood;
            Stone = stone;
            Crystal = crystal;
        }

        public int Level { get; }
        public int Experience { get; }
        /// <summary>
        /// Experience needed to finish the current level; Experience holds progress within that
        /// level, not a lifetime total.
        /// </summary>
        public int ExperienceForNextLevel { get; }
        public int Gold { get; }
        public int Heartwood { get; }
        public int Stone { get; }
        public int Crystal { get; }
        /// <summary>
        /// Sum of the three carried kinds, which is the item count the next deposit would move.
        /// </summary>
        public int CarriedTotal => Heartwood + Stone + Crystal;
    }

    /// <summary>Complete immutable community total projected after an accepted local decision.</summary>
    public readonly struct RealmCommunityGoalSnapshot
    {
        public RealmCommunityGoalSnapshot(RealmCommunityGoalConfig config, int heartwood, int stone, int crystal,
            int contributors, ulong revision)
        {
            Config = config;
            Heartwood = heartwood;
            Stone = stone;
            Crystal = crystal;
            Contributors = contributors;
            Revision = revision;
        }

        public RealmCommunityGoalConfig Config { get; }
        public int Heartwood { get; }
        public int Stone { get; }
        public int Crystal { get; }
        public int Contributors { get; }
        /// <summary>
        /// Counts accepted changes across the whole authority, including player-only ones such as
        /// loot and quests, not just deposits.
        /// </summary>
        public ulong Revision { get; }
        /// <summary>
        /// Each kind must meet its own threshold: a surplus in one kind does not cover a shortfall
        /// in another, and amounts beyond the thresholds still count.
        /// </summary>
        public bool Complete =>
            Heartwood >= Config.RequiredHeartwood &&
            Stone >= Config.RequiredStone &&
            Crystal >= Config.RequiredCrystal;
    }

    /// <summary>
    /// On rejection, Health and MaximumHealth still describe the enemy if it is registered and are
    /// zero otherwise; ExperienceAwarded is non-zero only on the defeating hit.
    /// </summary>
    public readonly struct RealmEnemyDamageResult
    {
        public RealmEnemyDamageResult(RealmCommunityDecisionCode code, bool accepted, int damage, int health,
            int maximumHealth, bool defeated, int experienceAwarded)
        {
            Code = code;
            Accepted = accepted;
            Damage = damage;
            Health = health;
            MaximumHealth = maximumHealth;
            Defeated = defeated;
            ExperienceAwarded = experienceAwarded;
        }

        public RealmCommunityDecisionCode Code { get; }
        public bool Accepted { get; }
        public int Damage { get; }
        public int Health { get; }
        public int MaximumHealth { get; }
        public bool Defeated { get; }
        public int ExperienceAwarded { get; }
    }

    /// <summary>
    /// On any rejection Kind is Heartwood and both amounts are zero, so check Accepted before
    /// reading the loot.
    /// </summary>
    public readonly struct RealmLootResult
    {
        public RealmLootResult(RealmCommunityDecisionCode code, bool accepted, int gold,
            RealmGatherableKind kind, int gatherableAmount)
        {
            Code = code;
            Accepted = accepted;
            Gold = gold;
            Kind = kind;
            GatherableAmount = gatherableAmount;
        }

        public RealmCommunityDecisionCode Code { get; }
        public bool Accepted { get; }
        public int Gold { get; }
        public RealmGatherableKind Kind { get; }
        public int GatherableAmount { get; }
    }

    public readonly struct RealmContributionResult
    {
        public RealmContributionResult(RealmCommunityDecisionCode code, bool accepted, int itemsAccepted,
            int goldAwarded, int experienceAwarded, RealmCommunityGoalSnapshot goal)
        {
            Code = code;
            Accepted = accepted;
            ItemsAccepted = itemsAccepted;
            GoldAwarded = goldAwarded;
            ExperienceAwarded = experienceAwarded;
            Goal = goal;
        }

        public RealmCommunityDecisionCode Code { get; }
        public bool Accepted { get; }
        public int ItemsAccepted { get; }
        public int GoldAwarded { get; }
        public int ExperienceAwarded { get; }
        public RealmCommunityGoalSnapshot Goal { get; }
    }

    public readonly struct RealmQuestResult
    {
        public RealmQuestResult(RealmCommunityDecisionCode code, bool accepted, int experienceAwarded, int goldAwarded)
        {
            Code = code;
            Accepted = accepted;
            ExperienceAwarded = experienceAwarded;
            GoldAwarded = goldAwarded;
        }

        public RealmCommunityDecisionCode Code { get; }
        public bool Accepted { get; }
        public int ExperienceAwarded { get; }
        public int GoldAwarded { get; }
    }

    /// <summary>
    /// Local authority for enemies, loot, gathering, community deposits and quests.
    /// Each non-zero request id is accepted at most once.
    /// </summary>
    public sealed class LocalRealmCommunityAuthority : IRealmCommunityAuthority
    {
        /// <summary>
        /// A class, so changes made to an entry fetched from the dictionary persist in the stored
        /// state.
        /// </summary>
        private sealed class EnemyState
        {
            public int MaximumHealth;
            public int Health;
            public int KillExperience;
            /// <summary>
            /// Set once by a successful loot; only re-registering the enemy clears it.
            /// </summary>
            public bool Looted;
        }

        private readonly RealmCommunityGoalConfig goalConfig;
        private readonly Dictionary<uint, EnemyState> enemies = new Dictionary<uint, EnemyState>();
        private readonly HashSet<uint> collectedGatherables = new HashSet<uint>();
        /// <summary>
        /// Unbounded and shared by every operation, so request ids are never forgotten.
        /// </summary>
        private readonly HashSet<ulong> processedRequests = new HashSet<ulong>();
        /// <summary>
        /// Distinct depositing player ids; their count becomes Contributors.
        /// </summary>
        private readonly HashSet<ulong> contributors = new HashSet<ulong>();
        private readonly HashSet<uint> completedQuests = new HashSet<uint>();
        /// <summary>
        /// Level and experience change together, only through AwardExperience.
        /// </summary>
        private int level = 1;
        private int experience;
        private int gold;
        private int carriedHeartwood;
        private int carriedStone;
        private int carriedCrystal;
        private int contributedHeartwood;
        private int contributedStone;
        private int contributedCrystal;
        private ulong revision;

        public LocalRealmCommunityAuthority(RealmCommunityGoalConfig goalConfig)
        {
            this.goalConfig = goalConfig;
        }

        public RealmPlayerProgressionSnapshot Player =>
            new RealmPlayerProgressionSnapshot(level, experience, ExperienceRequiredForLevel(level), gold,
                carriedHeartwood, carriedStone, carriedCrystal);

        public RealmCommunityGoalSnapshot Goal =>
            new RealmCommunityGoalSnapshot(goalConfig, contributedHeartwood, contributedStone, contributedCrystal,
                contributors.Count, revision);

        /// <summary>
        /// Registering an existing id replaces its state, restoring full health and clearing
        /// Looted; it does not touch revision or the processed request ids.
        /// </summary>
        public void RegisterEnemy(uint enemyId, int maximumHealth, int killExperience)
        {
            if (enemyId == 0) throw new ArgumentOutOfRangeException(nameof(enemyId));
            if (maximumHealth <= 0) throw new ArgumentOutOfRangeException(nameof(maximumHealth));
            if (killExperience <= 0) throw new ArgumentOutOfRangeException(nameof(killExperience));
            enemies[enemyId] = new EnemyState
            {
                MaximumHealth = maximumHealth,
                Health = maximumHealth,
                KillExperience = killExperience
            };
        }

        /// <summary>
        /// The request id is consumed before the enemy checks, so a call rejected as unknown or
        /// already defeated still spends it.
        /// </summary>
        public RealmEnemyDamageResult ApplyEnemyDamage(ulong requestId, uint enemyId, int damage)
        {
            if (!TryAcceptRequest(requestId))
                return DamageFailure(RealmCommunityDecisionCode.DuplicateRequest, enemyId);
            if (!enemies.TryGetValue(enemyId, out EnemyState enemy))
                return DamageFailure(RealmCommunityDecisionCode.UnknownEnemy, enemyId);
            if (enemy.Health <= 0)
                return DamageFailure(RealmCommunityDecisionCode.EnemyAlreadyDefeated, enemyId);

            // Negative damage becomes zero and overkill is clamped: an enemy at health 30 hit for
            // 50 takes 30, is defeated and pays its kill experience. Zero applied damage is still
            // accepted but leaves revision unchanged.
            int applied = Math.Min(Math.Max(0, damage), enemy.Health);
            enemy.Health -= applied;
            bool defeated = enemy.Health == 0;
            // Kill experience is paid only on the call that brings health to zero, since later
            // calls are rejected as already defeated.
            int killExperience = defeated ? enemy.KillExperience : 0;
            if (killExperience > 0) AwardExperience(killExperience);
            if (applied > 0) ++revision;
            return new RealmEnemyDamageResult(RealmCommunityDecisionCode.Accepted, true, applied, enemy.Health,
                enemy.MaximumHealth, defeated, killExperience);
        }

        /// <summary>
        /// Checks run in this order: request id, registration, defeat, then Looted.
        /// </summary>
        public RealmLootResult LootEnemy(ulong requestId, uint enemyId)
        {
            if (!TryAcceptRequest(requestId))
                return new RealmLootResult(RealmCommunityDecisionCode.DuplicateRequest, false, 0, RealmGatherableKind.Heartwood, 0);
            if (!enemies.TryGetValue(enemyId, out EnemyState enemy))
                return new RealmLootResult(RealmCommunityDecisionCode.UnknownEnemy, false, 0, RealmGatherableKind.Heartwood, 0);
            if (enemy.Health > 0)
                return new RealmLootResult(RealmCommunityDecisionCode.EnemyNotDefeated, false, 0, RealmGatherableKind.Heartwood, 0);
            if (enemy.Looted)
                return new RealmLootResult(RealmCommunityDecisionCode.EnemyAlreadyLooted, false, 0, RealmGatherableKind.Heartwood, 0);

            enemy.Looted = true;
            // The roll depends only on the enemy id and the current revision, so the same enemy
            // looted after a different number of changes gives a different drop.
            uint roll = Hash(enemyId, revision);
            // Gold spans 8 to 25, the kind index 0 to 2 and the amount 1 to 3, each taken from a
            // differently scaled slice of the same roll.
            int lootedGold = 8 + (int)(roll % 18u);
            var kind = (RealmGatherableKind)((roll / 7u) % 3u);
            int amount = 1 + (int)((roll / 17u) % 3u);
            gold += lootedGold;
            AddCarried(kind, amount);
            ++revision;
            return new RealmLootResult(RealmCommunityDecisionCode.Accepted, true, lootedGold, kind, amount);
        }

        public RealmCommunityDecisionCode Gather(ulong requestId, uint gatherableId, RealmGatherableKind kind, int amount)
        {
            if (!TryAcceptRequest(requestId)) return RealmCommunityDecisionCode.DuplicateRequest;
            // A gatherable id is recorded only after the request id is accepted, and each
            // gatherable can be collected once; kind and amount come from the caller.
            if (!collectedGatherables.Add(gatherableId)) return RealmCommunityDecisionCode.GatherableAlreadyCollected;
            // A non-positive amount still yields one item.
            AddCarried(kind, Math.Max(1, amount));
            ++revision;
            return RealmCommunityDecisionCode.Accepted;
        }

        /// <summary>
        /// Moves every carried item into the community totals and empties the carry. Each item pays
        /// 8 experience and 2 gold, so 3 heartwood and 2 stone give 5 items, 40 experience and 10
        /// gold.
        /// </summary>
        public RealmContributionResult DepositCarriedGatherables(ulong requestId, ulong playerId)
        {
            if (!TryAcceptRequest(requestId)) return ContributionFailure(RealmCommunityDecisionCode.DuplicateRequest);
            int items = carriedHeartwood + carriedStone + carriedCrystal;
            // An empty carry is rejected after the request id has already been spent.
            if (items == 0) return ContributionFailure(RealmCommunityDecisionCode.NothingToDeposit);

            contributedHeartwood += carriedHeartwood;
            contributedStone += carriedStone;
            contributedCrystal += carriedCrystal;
            carriedHeartwood = 0;
            carriedStone = 0;
            carriedCrystal = 0;
            // A player counts once, however many deposits they make.
            contributors.Add(playerId);
            int earnedExperience = items * 8;
            int earnedGold = items * 2;
            AwardExperience(earnedExperience);
            gold += earnedGold;
            ++revision;
            // Goal is read after the revision bump, so the returned snapshot shows the new totals.
            return new RealmContributionResult(RealmCommunityDecisionCode.Accepted, true, items, earnedGold,
                earnedExperience, Goal);
        }

        public RealmQuestResult CompleteQuest(ulong requestId, uint questId)
        {
            if (!TryAcceptRequest(requestId)) return new RealmQuestResult(RealmCommunityDecisionCode.DuplicateRequest, false, 0, 0);
            // 1001 is the only quest id accepted; any other id returns UnknownQuest after spending
            // the request id.
            if (questId != 1001u) return new RealmQuestResult(RealmCommunityDecisionCode.UnknownQuest, false, 0, 0);
            // Completion is recorded per authority, so the quest pays 75 experience and 25 gold
            // once.
            if (!completedQuests.Add(questId)) return new RealmQuestResult(RealmCommunityDecisionCode.QuestAlreadyCompleted, false, 0, 0);

            AwardExperience(75);
            gold += 25;
            ++revision;
            return new RealmQuestResult(RealmCommunityDecisionCode.Accepted, true, 75, 25);
        }

        /// <summary>
        /// Level 1 needs 100, level 2 needs 155 and level 3 needs 210; levels below 1 are priced as
        /// level 1.
        /// </summary>
        public static int ExperienceRequiredForLevel(int playerLevel) => 100 + Math.Max(0, playerLevel - 1) * 55;

        /// <summary>
        /// Carries surplus across levels. At level 1 with 90 experience, an award of 180 gives 270,
        /// then 170 at level 2, then 15 at level 3, where 210 is needed. Negative amounts add
        /// nothing.
        /// </summary>
        private void AwardExperience(int amount)
        {
            experience += Math.Max(0, amount);
            while (experience >= ExperienceRequiredForLevel(level))
            {
                experience -= ExperienceRequiredForLevel(level);
                ++level;
            }
        }

        /// <summary>
        /// Any kind other than the three handled throws ArgumentOutOfRangeException.
        /// </summary>
        private void AddCarried(RealmGatherableKind kind, int amount)
        {
            switch (kind)
            {
                case RealmGatherableKind.Heartwood: carriedHeartwood += amount; break;
                case RealmGatherableKind.MountainStone: carriedStone += amount; break;
                case RealmGatherableKind.ResonantCrystal: carriedCrystal += amount; break;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Zero is never accepted; for any other id, HashSet.Add tests and records the id in one
        /// step.
        /// </summary>
        private bool TryAcceptRequest(ulong requestId) =>
            requestId != 0 && processedRequests.Add(requestId);

        /// <summary>
        /// Used only for rejections, so it reads enemy state without changing it.
        /// </summary>
        private RealmEnemyDamageResult DamageFailure(RealmCommunityDecisionCode code, uint enemyId)
        {
            if (enemies.TryGetValue(enemyId, out EnemyState enemy))
                return new RealmEnemyDamageResult(code, false, 0, enemy.Health, enemy.MaximumHealth, enemy.Health == 0, 0);
            return new RealmEnemyDamageResult(code, false, 0, 0, 0, false, 0);
        }

        private RealmContributionResult ContributionFailure(RealmCommunityDecisionCode code) =>
            new RealmContributionResult(code, false, 0, 0, 0, Goal);

        /// <summary>
        /// Unchecked arithmetic lets the multiplications wrap. Only the low 32 bits of salt are
        /// used, and the data-dependent shift ranges from 4 to 19 bits.
        /// </summary>
        private static uint Hash(uint value, ulong salt)
        {
            unchecked
            {
                uint hash = value * 747796405u + (uint)salt * 2891336453u + 277803737u;
                hash = ((hash >> (int)((hash >> 28) + 4u)) ^ hash) * 277803737u;
                return hash;
            }
        }
    }
}
