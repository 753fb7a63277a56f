/*
 * Drives the playable scene through scripted input commands and checks the screen text, the shell
 * controller's state and scene objects after each step. Each test builds its own Game, which
 * starts a fresh host run with its own data folder, and then runs frames in order. Movement, aimed
 * combat, the enemy pulse, the receipt import, gathering for the community goal and the saved
 * chest state are each covered by one test. The class joins the "Player" collection, so its tests
 * run one at a time with the other scene tests.
 */
using NORREDOR.DOTS.Playable;
using UnityEngine;
using Xunit;

namespace Realm.Tests
{
    [Collection("Player")]
    public sealed class PlayableGameplayTests
    {
        [Fact]
        public void WalkSprintJumpSlideStopAtTheBoundaryAndToggleTheCamera()
        {
            // Without a data path the run gets a new temporary folder, so no saved state from
            // another test leaks in.
            var game = new Game("playable");
            game.Do("wait 2", "hold w 60", "wait 60");
            float walked = game.Player.position.z;
            // Sixty frames of holding w and sixty of waiting must move the explorer between 5 and
            // 12.1 forward, while the horizontal speed already sits at the walk value of about 12.
            Assert.InRange(walked, 5f, 12.1f);
            Assert.InRange(game.Shell.HorizontalSpeed, 11.9f, 12.1f);

            game.Do("hold w 60", "hold shift 60", "wait 50");
            // With shift held the speed must settle near 19.8, clearly above the walk band, before
            // the slide starts.
            Assert.InRange(game.Shell.HorizontalSpeed, 19.7f, 19.9f);
            game.Do("press c", "wait 3");
            Assert.True(game.Shell.IsSliding);
            game.Do("wait 120");
            // The slide must end by itself within 120 frames even though no key is released.
            Assert.False(game.Shell.IsSliding);

            game.Do("press space", "wait 10");
            Assert.False(game.Shell.IsGrounded);
            // Ten frames after the jump the explorer is airborne and above a height of 1, and 90
            // frames later it has landed back at height 0 to two decimals.
            Assert.True(game.Player.position.y > 1f);
            game.Do("wait 90");
            Assert.True(game.Shell.IsGrounded);
            Assert.Equal(0f, game.Player.position.y, 2);

            // South of the launch ledge lies the waterfall basin, outside the enclave.
            game.Teleport(new Vector3(0f, 0f, -80f));
            // Holding s for two seconds would carry the explorer well past the edge, so the
            // position is clamped at the boundary.
            game.Do("hold s 120", "wait 60");
            float stopped = game.Player.position.z;
            game.Do("wait 60");
            Assert.InRange(stopped, -87f, -85f);
            // The z value read after the clamp must not change over 60 more frames, so the
            // explorer is held still at the edge and not sliding along it.
            Assert.Equal(stopped, game.Player.position.z);

            game.Do("press v", "wait 1");
            game.Shows("Camera: FIRST PERSON");
            // Pressing v twice cycles from first person back to tight third person, so the toggle
            // has at least these two states.
            game.Do("press v", "wait 1");
            game.Shows("Camera: TIGHT THIRD PERSON");
        }

        [Fact]
        public void AimedShotsHitMissAndAreRefusedByCadenceTheTargetFallsAndResets()
        {
            var game = new Game("playable");
            game.Do("wait 2", "fire", "wait 1");
            // Fire is refused locally before aiming, and none of the three counters moves for a
            // refused shot.
            game.Shows("LOCAL: FIRE BLOCKED; AIM REQUIRED");
            game.Shows("Hits: 0 | Misses: 0 | Rejected: 0");

            // Level the camera, then aim at the target 28 ahead.
            game.Do("look 0 100", "aim 2000", "wait 2", "fire", "wait 1");
            game.Shows("Hits: 1 | Misses: 0 | Rejected: 0");
            game.Shows("TARGET 80 / 100");
            // One accepted hit takes 20 off the target, 100 to 80.
            game.Shows("-20");
            // A second shot one frame after the first is rejected by the authority for cadence and
            // counted as rejected, not as a miss.
            game.Do("fire", "wait 6");
            game.Shows("AUTHORITY REJECTED: RejectedCadence");
            game.Shows("Hits: 1 | Misses: 0 | Rejected: 1");
            // Four more shots 20 frames apart each land: 80 − 4 × 20 = 0, which defeats the
            // target.
            for (int shot = 0; shot < 4; shot++) game.Do("wait 20", "fire", "wait 1");
            game.Shows("AUTHORITY: TARGET DEFEATED");
            game.Shows("Target health: 0 / 100");
            game.Shows("TARGET DEFEATED");
            Transform sentinel = GameObject.Find("Realm Combat Sentinel Presentation").transform;
            Assert.Equal(0.35f, sentinel.localScale.x, 3);
            Assert.Equal(1.05f, sentinel.position.y, 3);
            // The defeated sentinel is shrunk to 0.35 and lowered to 1.05 while staying 28 ahead
            // on z.
            Assert.Equal(28f, sentinel.position.z, 3);

            // Within 200 frames the target's health returns to full and its scale comes back to at
            // least 1.
            Assert.True(game.Until("Target health: 100 / 100", 200));
            Assert.True(sentinel.localScale.x >= 1f);
            game.Do("look 0 -300", "wait 20", "fire", "wait 1");
            game.Shows("AUTHORITY: MISS CONFIRMED");
            // Looking far down makes the next shot miss, so the totals are 1 + 4 = 5 hits, 1 miss
            // and the earlier 1 rejection.
            game.Shows("Hits: 5 | Misses: 1 | Rejected: 1");
        }

        [Fact]
        public void EnemyPulseTelegraphsHitsStandingPlayerIsDodgedAndDefeatsThenRespawns()
        {
            var game = new Game("playable");
            // The enemy telegraphs a pulse before it fires, so the warning must appear first and
            // the hit for 15 follows it.
            Assert.True(game.Until("ENEMY: PULSE CHARGING", 300));
            game.Shows("INCOMING SOLAR PULSE; MOVE TO DODGE");
            Assert.True(game.Until("ENEMY HIT: -15", 60));
            game.Shows("PLAYER INTEGRITY 85 / 100");
            game.Shows("DAMAGE FROM TARGET");

            Assert.True(game.Until("ENEMY: PULSE CHARGING", 300));
            // Strafing with d for 30 frames during the charge moves the explorer out of the pulse,
            // and integrity stays at 85.
            game.Do("hold d 30", "wait 55");
            game.Shows("ENEMY: PULSE DODGED");
            game.Shows("DODGED");
            game.Shows("Player integrity: 85 / 100");

            Assert.True(game.Until("ENEMY: PLAYER DEFEATED", 1200));
            game.Shows("Player integrity: 0 / 100");
            // After defeat, integrity stays at 0 for 110 frames, and the respawn comes within 15
            // frames after that, back at full integrity and x = 0.
            game.Do("wait 110");
            game.Shows("Player integrity: 0 / 100");
            Assert.True(game.Until("LOCAL COMBAT: PLAYER RESPAWNED", 15));
            game.Shows("Player integrity: 100 / 100");
            Assert.Equal(0f, game.Player.position.x);
        }

        [Fact]
        public void ImportButtonProjectsTheReceiptOnceAndIsThenDisabled()
        {
            var game = new Game("playable");
            game.Do("wait 2", "button Import Accepted ADS-003 Receipt", "wait 2");
            game.Shows("ADS-003 Solar Plasma projection: 250");
            game.Shows("Applied Arcade receipts: 1 | Canonical: NO");
            game.Shows("ADS-003 Receipt Imported");
            // Pressing the renamed button and a button labelled only "Import" must not apply the
            // receipt again, and no rejection message may appear either.
            game.Do("button ADS-003 Receipt Imported", "wait 2", "button Import", "wait 2");
            game.Shows("Applied Arcade receipts: 1 | Canonical: NO");
            game.Shows("ADS-003 Receipt Imported");
            Assert.DoesNotContain("Arcade handoff rejected", game.Text);
        }

        [Fact]
        public void CommunityEnemyIsShotAndLootedGatheredMaterialsCompleteTheQuestOnceAndTheGoal()
        {
            var game = new Game("playable");
            game.Do("wait 2");
            // Before the goal is met the blockade stands and the village foundation does not
            // exist.
            Assert.NotNull(GameObject.Find("Fractured Avalanche Blockade"));
            Assert.Null(GameObject.Find("Community Village Foundation"));

            // First person aims straight along the view: enemy 100 patrols around (-45, 18), with
            // no other enemy behind it in range.
            game.Teleport(new Vector3(-45f, 0f, 10f));
            game.Do("press v", "look 0 100", "wait 2");
            // The shot loop stops as soon as the defeat text shows and gives up after 100 shots 20
            // frames apart.
            for (int shot = 0; shot < 100 && !game.Text.Contains("COMMUNITY ENEMY DEFEATED"); shot++) game.Do("fire", "wait 20");
            game.Shows("Enemies active: 17 / 18");
            game.Teleport(GameObject.Find("Enemy 100 Mire Stalker").transform.position);
            game.Do("press e", "wait 1");
            // Standing at the defeated enemy and pressing e loots it.
            game.Shows("Looted ");

            string[] kinds = { "Heartwood", "Mountain Stone", "Resonant Crystal" };
            for (int i = 0; i < 30; i++)
            {
                // Gatherables are named from 500 on, and their kinds cycle with i % 3, so items
                // 500, 501 and 502 give one of each kind.
                game.Teleport(GameObject.Find("Gatherable " + (500 + i) + " " + kinds[i % 3]).transform.position);
                game.Do("press e", "wait 1");
                game.Shows("Gathered ");
                // After the first three gathers, one of each kind, a delivery completes the First
                // Contribution quest early, while the goal itself stays unmet.
                if (i == 2)
                {
                    game.Teleport(RealmCommunityWorldLayout.ContributionPoint + Vector3.forward * 2f);
                    game.Do("press e", "wait 1");
                    game.Shows("Community delivery accepted");
                    game.Shows("Quest complete: First Contribution");
                }
            }
            // Thirty gathers alone do not clear the blockade; the goal completes only at the next
            // delivery.
            Assert.NotNull(GameObject.Find("Fractured Avalanche Blockade"));
            game.Teleport(RealmCommunityWorldLayout.ContributionPoint + Vector3.forward * 2f);
            game.Do("press e", "wait 1");
            game.Shows("COMMUNITY GOAL COMPLETE");
            // The final delivery must not show the quest completing a second time.
            Assert.DoesNotContain("Quest complete", game.Text);
            Assert.Null(GameObject.Find("Fractured Avalanche Blockade"));
            Assert.NotNull(GameObject.Find("Community Village Foundation"));
        }

        [Fact]
        public void WaterfallChestOpensWithENearbyAndLoadsOpenInTheNextRun()
        {
            string data = Game.NewDataPath();
            var game = new Game("playable", data);
            Transform lid = GameObject.Find("Waterfall Cache Lid").transform;
            // Pressing e at the spawn point, away from the chest, must not open it; the prompt
            // appears only after moving 2 units beside the chest.
            game.Do("wait 2", "press e", "wait 1");
            game.Teleport(RealmPlayableLauncher.WaterfallChestPosition + Vector3.right * 2f);
            game.Shows("WATERFALL CACHE");
            game.Do("press e", "wait 60");
            game.Shows("PERSONAL DISCOVERY COLLECTED");
            // Only the x component of the lid's quaternion is compared, against a lid rotated
            // −105° about x.
            Assert.Equal(Quaternion.Euler(-105f, 0f, 0f).x, lid.localRotation.x, 3);

            // A second run on the same data folder must load the chest already open.
            game = new Game("playable", data);
            game.Do("wait 1");
            Assert.Equal(Quaternion.Euler(-105f, 0f, 0f).x, GameObject.Find("Waterfall Cache Lid").transform.localRotation.x, 3);
            // A chest added at runtime, then configured, reads the state under its own ID.
            var cache = new GameObject("Runtime Cache").AddComponent<RealmLocalTreasureChest>();
            Transform cacheLid = new GameObject("Runtime Cache Lid").transform;
            cache.Configure(cacheLid, "enclave-cave-002", "Cave Echo");
            game.Do("wait 1");
            // A chest configured with a different ID stays closed, so the saved open state belongs
            // to the waterfall chest's ID and not to every chest.
            Assert.Equal(0f, cacheLid.localRotation.x, 3);
            game = new Game("playable");
            game.Do("wait 1");
            // A run on a fresh data folder shows the waterfall lid closed again.
            Assert.Equal(0f, GameObject.Find("Waterfall Cache Lid").transform.localRotation.x, 3);
        }
    }
}
