/*
 * Exercises LocalRealmCommunityAuthority, which tracks registered enemies, a player's experience,
 * level, gold and carried materials, and a community goal filled by deposits. The damage, loot,
 * gather, deposit and quest calls all draw request ids from one shared pool. An id spent by any of
 * them, even in a refused call, is refused by all of them afterwards. Loot and gathering add to
 * the player's carried materials, and a deposit moves all of them into the goal while paying
 * experience and gold per item. Kills and the quest also pay experience, which raises levels and
 * carries any remainder over.
 */
using NORREDOR.DOTS.Community;
using Xunit;
using Code = NORREDOR.DOTS.Community.RealmCommunityDecisionCode;

namespace Realm.Tests
{
    public class CommunityTests
    {
        /// <summary>
        /// Every test except the last uses the rubble-clearance goal preset.
        /// </summary>
        private static LocalRealmCommunityAuthority NewAuthority() =>
            new LocalRealmCommunityAuthority(RealmCommunityGoalConfig.RubbleClearance);

        [Fact]
        public void DamageIsCappedAndKillExperienceIsGrantedOnceOnTheKillingHit()
        {
            var authority = NewAuthority();
            // Enemy 3 has 30 health and is worth 40 experience for the kill.
            authority.RegisterEnemy(3, 30, 40);
            RealmEnemyDamageResult first = authority.ApplyEnemyDamage(1, 3, 10);
            Assert.Equal(Code.Accepted, first.Code);
            Assert.Equal(20, first.Health);
            Assert.Equal(0, first.ExperienceAwarded);
            // The goal revision is read here so the next step can show that zero damage leaves the
            // goal unchanged.
            ulong revision = authority.Goal.Revision;
            // Negative damage is accepted but counts as zero damage.
            RealmEnemyDamageResult none = authority.ApplyEnemyDamage(2, 3, -5);
            Assert.True(none.Accepted);
            Assert.Equal(0, none.Damage);
            Assert.Equal(revision, authority.Goal.Revision);
            // 50 damage against the 20 health left is capped at 20. Only this killing hit awards
            // the 40 experience.
            RealmEnemyDamageResult kill = authority.ApplyEnemyDamage(3, 3, 50);
            Assert.Equal(20, kill.Damage);
            Assert.True(kill.Defeated);
            Assert.Equal(40, kill.ExperienceAwarded);
            Assert.Equal(40, authority.Player.Experience);
            // A hit on a defeated enemy is refused and pays nothing further.
            RealmEnemyDamageResult after = authority.ApplyEnemyDamage(4, 3, 10);
            Assert.Equal(Code.EnemyAlreadyDefeated, after.Code);
            Assert.Equal(0, after.ExperienceAwarded);
            Assert.True(after.Defeated);
            Assert.Equal(40, authority.Player.Experience);
        }

        [Fact]
        public void KillExperienceCanRaiseSeveralLevelsAndCarriesTheRemainder()
        {
            var authority = NewAuthority();
            // One point of damage kills an enemy worth 300 experience.
            authority.RegisterEnemy(1, 1, 300);
            authority.ApplyEnemyDamage(1, 1, 1);
            RealmPlayerProgressionSnapshot player = authority.Player;
            Assert.Equal(3, player.Level); // 300 - 100 - 155 = 45
            Assert.Equal(45, player.Experience);
            // Each level costs 55 more than the last: 100, then 155, then 210 to go from level 3
            // to level 4.
            Assert.Equal(210, player.ExperienceForNextLevel);
        }

        [Fact]
        public void RequestIdsAreNeverReusedAcrossOperationsAndZeroIsRefused()
        {
            var authority = NewAuthority();
            // Enemy 9 does not exist yet, so request 5 is refused, but the id is still spent.
            Assert.Equal(Code.UnknownEnemy, authority.ApplyEnemyDamage(5, 9, 10).Code);
            // Registering the enemy afterwards does not free id 5.
            authority.RegisterEnemy(9, 10, 5);
            Assert.Equal(Code.DuplicateRequest, authority.ApplyEnemyDamage(5, 9, 10).Code);
            Assert.Equal(Code.DuplicateRequest, authority.LootEnemy(5, 9).Code);
            Assert.Equal(Code.DuplicateRequest, authority.Gather(5, 1, RealmGatherableKind.Heartwood, 1));
            Assert.Equal(Code.DuplicateRequest, authority.DepositCarriedGatherables(5, 1).Code);
            Assert.Equal(Code.DuplicateRequest, authority.CompleteQuest(5, 1001).Code);
            // Request id 0 is also refused as a duplicate, and nothing ends up carried.
            Assert.Equal(Code.DuplicateRequest, authority.Gather(0, 2, RealmGatherableKind.Heartwood, 1));
            Assert.Equal(0, authority.Player.CarriedTotal);
        }

        [Fact]
        public void LootIsGrantedOnceAndOnlyAfterDefeat()
        {
            var authority = NewAuthority();
            authority.RegisterEnemy(4, 10, 5);
            // Enemy 5 was never registered.
            Assert.Equal(Code.UnknownEnemy, authority.LootEnemy(1, 5).Code);
            Assert.Equal(Code.EnemyNotDefeated, authority.LootEnemy(2, 4).Code);
            // 10 damage kills enemy 4, which has 10 health.
            authority.ApplyEnemyDamage(3, 4, 10);
            int goldBefore = authority.Player.Gold;
            RealmLootResult loot = authority.LootEnemy(4, 4);
            Assert.Equal(Code.Accepted, loot.Code);
            // Gold and material amount vary from call to call, so only their ranges are checked,
            // and the material kind is read back from the result.
            Assert.InRange(loot.Gold, 8, 25);
            Assert.InRange(loot.GatherableAmount, 1, 3);
            Assert.Equal(goldBefore + loot.Gold, authority.Player.Gold);
            RealmPlayerProgressionSnapshot player = authority.Player;
            int carried = loot.Kind == RealmGatherableKind.Heartwood ? player.Heartwood
                : loot.Kind == RealmGatherableKind.MountainStone ? player.Stone : player.Crystal;
            Assert.Equal(loot.GatherableAmount, carried);
            Assert.Equal(loot.GatherableAmount, player.CarriedTotal);
            // A second loot of the same enemy is refused and grants no gold.
            RealmLootResult again = authority.LootEnemy(5, 4);
            Assert.Equal(Code.EnemyAlreadyLooted, again.Code);
            Assert.Equal(0, again.Gold);
            Assert.Equal(goldBefore + loot.Gold, authority.Player.Gold);
            // Registering again replaces the state: full health, not looted.
            authority.RegisterEnemy(4, 10, 5);
            Assert.Equal(Code.EnemyNotDefeated, authority.LootEnemy(6, 4).Code);
        }

        [Fact]
        public void EachGatherableIsCollectedOnceAndAlwaysCarriesSomething()
        {
            var authority = NewAuthority();
            // The first gather uses up node 10. The second request has a new id but is refused
            // because the node is already collected.
            Assert.Equal(Code.Accepted, authority.Gather(1, 10, RealmGatherableKind.MountainStone, 3));
            Assert.Equal(Code.GatherableAlreadyCollected, authority.Gather(2, 10, RealmGatherableKind.MountainStone, 3));
            // An amount of 0 still yields one crystal.
            Assert.Equal(Code.Accepted, authority.Gather(3, 11, RealmGatherableKind.ResonantCrystal, 0));
            Assert.Equal(3, authority.Player.Stone);
            Assert.Equal(1, authority.Player.Crystal);
        }

        [Fact]
        public void DepositMovesEverythingCarriedAndPaysPerItem()
        {
            var authority = NewAuthority();
            // With nothing carried, the deposit is refused. 77 and 78 are contributor ids, which
            // the goal counts.
            Assert.Equal(Code.NothingToDeposit, authority.DepositCarriedGatherables(1, 77).Code);
            authority.Gather(2, 1, RealmGatherableKind.MountainStone, 3);
            authority.Gather(3, 2, RealmGatherableKind.Heartwood, 2);
            // Five items pay 8 experience and 2 gold each, so 40 and 10.
            RealmContributionResult deposit = authority.DepositCarriedGatherables(4, 77);
            Assert.Equal(Code.Accepted, deposit.Code);
            Assert.Equal(5, deposit.ItemsAccepted);
            Assert.Equal(40, deposit.ExperienceAwarded);
            Assert.Equal(10, deposit.GoldAwarded);
            Assert.Equal(2, deposit.Goal.Heartwood);
            Assert.Equal(3, deposit.Goal.Stone);
            Assert.Equal(0, authority.Player.CarriedTotal);
            Assert.Equal(40, authority.Player.Experience);
            Assert.Equal(10, authority.Player.Gold);
            // 13 more items: 18 * 8 = 144 experience in all, so level 2 with 44 over.
            authority.Gather(5, 3, RealmGatherableKind.ResonantCrystal, 13);
            // 13 crystals add 104 experience and 26 gold, for 36 gold in all. The contributor is
            // still 77, so the count stays at 1.
            RealmContributionResult second = authority.DepositCarriedGatherables(6, 77);
            Assert.Equal(1, second.Goal.Contributors);
            Assert.Equal(13, second.Goal.Crystal);
            Assert.Equal(2, authority.Player.Level);
            Assert.Equal(44, authority.Player.Experience);
            Assert.Equal(36, authority.Player.Gold);
            authority.Gather(7, 4, RealmGatherableKind.Heartwood, 1);
            // A deposit by contributor 78 raises the count to 2.
            Assert.Equal(2, authority.DepositCarriedGatherables(8, 78).Goal.Contributors);
        }

        [Fact]
        public void OnlyQuest1001CompletesAndOnlyOnce()
        {
            var authority = NewAuthority();
            // Quest 1002 is refused as unknown.
            Assert.Equal(Code.UnknownQuest, authority.CompleteQuest(1, 1002).Code);
            RealmQuestResult quest = authority.CompleteQuest(2, 1001);
            Assert.Equal(Code.Accepted, quest.Code);
            // Completing the quest pays 75 experience and 25 gold.
            Assert.Equal(75, authority.Player.Experience);
            Assert.Equal(25, authority.Player.Gold);
            // A repeat completion is refused and pays nothing.
            Assert.Equal(Code.QuestAlreadyCompleted, authority.CompleteQuest(3, 1001).Code);
            Assert.Equal(75, authority.Player.Experience);
        }

        [Fact]
        public void GoalCompletesOnlyWhenEveryMaterialReachesItsClampedTarget()
        {
            // The targets of 0 heartwood and -3 stone are clamped. Five of each covers them here,
            // so only crystal, with a target of 2, holds the goal back.
            var authority = new LocalRealmCommunityAuthority(new RealmCommunityGoalConfig(0, -3, 2));
            Assert.False(authority.Goal.Complete);
            authority.Gather(1, 1, RealmGatherableKind.Heartwood, 5);
            authority.Gather(2, 2, RealmGatherableKind.MountainStone, 5);
            authority.Gather(3, 3, RealmGatherableKind.ResonantCrystal, 1);
            // One crystal out of the two needed is not enough.
            Assert.False(authority.DepositCarriedGatherables(4, 1).Goal.Complete);
            authority.Gather(5, 4, RealmGatherableKind.ResonantCrystal, 1);
            // The second deposit adds to the goal's running totals, bringing crystal to 2 and
            // completing the goal.
            Assert.True(authority.DepositCarriedGatherables(6, 1).Goal.Complete);
        }
    }
}
