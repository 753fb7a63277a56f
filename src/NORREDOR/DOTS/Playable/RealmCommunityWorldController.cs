/*
 * Builds and runs a small playable sandbox: on first use it creates a local community authority
 * plus enemies, gatherables, a contribution site and a hidden village from primitives, all
 * parented under one runtime root object. Each frame it animates enemies and gatherables,
 * refreshes the on-screen prompt, then reads the interact button; shooting comes from outside
 * through TryFire. Damage, looting, gathering, deposits and quests are decided by the authority,
 * each call carrying a fresh request id, and the local actor flags only copy accepted results. The
 * community goal can complete through a deposit or through an Arcade Solar Plasma contribution
 * event; either way the rubble gate is hidden and the village is shown. OnGUI draws progression,
 * carried materials and goal bars from authority snapshots.
 */
using System;
using System.Collections.Generic;
using NORREDOR.DOTS.Combat;
using NORREDOR.DOTS.Community;
using NORREDOR.Economy.Continuity;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NORREDOR.DOTS.Playable
{
    public sealed class RealmCommunityWorldController : MonoBehaviour
    {
        /// <summary>
        /// When null, UpdateInteractionPrompt and ReadInteractionInput return at once, so no prompt
        /// changes and no interaction happens until Configure or the inspector supplies it.
        /// </summary>
        [SerializeField] private Transform player;
        [SerializeField] private Transform viewCamera;
        /// <summary>
        /// Radius for loot and gather lookups; a candidate must be strictly closer than this to be
        /// picked.
        /// </summary>
        [SerializeField, Min(1f)] private float interactionDistance = 4.5f;
        /// <summary>
        /// Radius around the layout's ContributionPoint; a player exactly at this distance still
        /// counts as at the site, both for the prompt and for input.
        /// </summary>
        [SerializeField, Min(1f)] private float depositDistance = 6.5f;
        /// <summary>
        /// Requested damage per hit; the authority returns the damage actually applied, and that
        /// value is what gets displayed.
        /// </summary>
        [SerializeField, Min(1)] private int weaponDamage = 20;
        /// <summary>
        /// Minimum unscaled seconds between shots that hit a target; misses do not start the
        /// cooldown.
        /// </summary>
        [SerializeField, Min(0.05f)] private float fireCadenceSeconds = 0.3f;

        /// <summary>
        /// Scene-side mirror of one enemy; Id is the key shared with the authority, and Health and
        /// Defeated are copied from authority results rather than computed here.
        /// </summary>
        private sealed class EnemyActor
        {
            public uint Id;
            public int Archetype;
            public int Health;
            public int MaximumHealth;
            public bool Defeated;
            public bool Looted;
            /// <summary>
            /// Seconds of white tint left; counts down by unscaled delta each frame and is clamped
            /// at zero.
            /// </summary>
            public float HitFlash;
            /// <summary>
            /// Per-enemy offset (index times 0.83) that desynchronises patrol orbits and sets the
            /// yaw of the defeated pose.
            /// </summary>
            public float Phase;
            public float PatrolRadius;
            public Vector3 Spawn;
            public Transform Root;
            public Renderer[] Renderers;
        }

        /// <summary>
        /// Scene-side mirror of one resource node; Collected is set only after the authority
        /// accepts the gather, and the node is then deactivated.
        /// </summary>
        private sealed class GatherableActor
        {
            public uint Id;
            public RealmGatherableKind Kind;
            public int Amount;
            public Transform Root;
            public bool Collected;
        }

        private readonly List<EnemyActor> enemies = new List<EnemyActor>();
        private readonly List<GatherableActor> gatherables = new List<GatherableActor>();
        /// <summary>
        /// Indexed by enemy archetype 0 to 2, matching EnemyName and EnemyColor.
        /// </summary>
        private readonly Material[] enemyMaterials = new Material[3];
        /// <summary>
        /// Reused for every renderer so per-enemy tints do not modify the shared materials.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private IRealmCommunityAuthority authority;
        private Transform worldRoot;
        private Transform contributionBeacon;
        private GameObject villagePreview;
        private GameObject rubbleGate;
        private Material heartwoodMaterial;
        private Material stoneMaterial;
        private Material crystalMaterial;
        private Material beaconMaterial;
        private string interactionPrompt = "Explore the enclave and cave pathways.";
        private string eventMessage = "Community restoration authority ready.";
        /// <summary>
        /// Unscaled-time timestamp before which TryFire refuses to shoot.
        /// </summary>
        private double nextFireAt;
        /// <summary>
        /// NextRequestId increments before returning, so the first id issued is 1001.
        /// </summary>
        private ulong requestSequence = 1000UL;
        /// <summary>
        /// Guards InitializeWorld so the world is built once, whichever of Update, TryFire or Start
        /// calls it first.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Once true, later deposits no longer try to complete quest 1001.
        /// </summary>
        private bool firstContributionQuestCompleted;
        private ArcadeContinuityInventoryClient continuityClient;

        public IRealmCommunityAuthority Authority { get { return authority; } }
        /// <summary>
        /// Counts enemies not yet defeated by walking the whole list on each read.
        /// </summary>
        public int AliveEnemyCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < enemies.Count; i++) if (!enemies[i].Defeated) count++;
                return count;
            }
        }

        /// <summary>
        /// Only stores references; it does not build the world, so it may be called before or after
        /// Start.
        /// </summary>
        public void Configure(Transform playerTransform, Transform cameraTransform)
        {
            player = playerTransform;
            viewCamera = cameraTransform;
        }

        /// <summary>
        /// The world may already exist if TryFire ran earlier; the event subscription only happens
        /// when the continuity client sits on this same GameObject.
        /// </summary>
        private void Start()
        {
            InitializeWorld();
            continuityClient = GetComponent<ArcadeContinuityInventoryClient>();
            if (continuityClient != null) continuityClient.UtilityContributionCompleted += OnUtilityContributionCompleted;
        }

        /// <summary>
        /// Unsubscribes from the continuity event and destroys the runtime materials, which are
        /// created with HideAndDontSave and therefore are not cleaned up automatically.
        /// </summary>
        private void OnDestroy()
        {
            if (continuityClient != null) continuityClient.UtilityContributionCompleted -= OnUtilityContributionCompleted;
            for (int i = 0; i < enemyMaterials.Length; i++) DestroyRuntimeMaterial(enemyMaterials[i]);
            DestroyRuntimeMaterial(heartwoodMaterial);
            DestroyRuntimeMaterial(stoneMaterial);
            DestroyRuntimeMaterial(crystalMaterial);
            DestroyRuntimeMaterial(beaconMaterial);
        }

        /// <summary>
        /// Animation runs before the prompt and the prompt before input, so input acts on the same
        /// nearest-target choice the player was just shown; the InitializeWorld call is a cheap
        /// no-op after the first frame.
        /// </summary>
        private void Update()
        {
            InitializeWorld();
            UpdateEnemies();
            UpdateGatherables();
            UpdateInteractionPrompt();
            ReadInteractionInput();
        }

        /// <summary>
        /// Casts against a sphere of radius 1.35 placed 1.25 above each living enemy and keeps the
        /// closest hit; for example, hits at 8 and 5 with a range of 30 select the one at 5.
        /// Returns false while on cooldown, when nothing is hit, or when the authority rejects the
        /// damage.
        /// </summary>
        public bool TryFire(Vector3 origin, Vector3 direction, float maximumRange, out RealmCommunityHitPresentation presentation)
        {
            InitializeWorld();
            presentation = default(RealmCommunityHitPresentation);
            if (Time.unscaledTimeAsDouble < nextFireAt) return false;
            EnemyActor selected = null;
            // Starting at maximumRange means each accepted hit must be both inside range and
            // nearer than every earlier hit.
            float nearest = maximumRange;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyActor candidate = enemies[i];
                if (candidate.Defeated) continue;
                Vector3 center = candidate.Root.position + Vector3.up * 1.25f;
                float distance;
                if (LocalRealmCombatAuthority.TryRaySphereIntersection(origin, direction, center, 1.35f, maximumRange, out distance) && distance < nearest)
                {
                    selected = candidate;
                    nearest = distance;
                }
            }
            if (selected == null) return false;
            // The cooldown is spent before asking the authority, so a hit the authority rejects
            // still blocks firing for fireCadenceSeconds.
            nextFireAt = Time.unscaledTimeAsDouble + fireCadenceSeconds;
            RealmEnemyDamageResult result = authority.ApplyEnemyDamage(NextRequestId(), selected.Id, weaponDamage);
            if (!result.Accepted) return false;
            selected.Health = result.Health;
            selected.Defeated = result.Defeated;
            // A kill flashes for 0.5 seconds and a normal hit for 0.18; UpdateEnemyColor shows the
            // dark defeated colour instead once Defeated is set.
            selected.HitFlash = result.Defeated ? 0.5f : 0.18f;
            eventMessage = result.Defeated
                ? "Enemy defeated; approach the remains and press E to loot. +" + result.ExperienceAwarded + " XP"
                : "Enemy hit for " + result.Damage + "; " + result.Health + " health remains.";
            // The effect point uses the same 1.25 height offset as the hit sphere centre.
            presentation = new RealmCommunityHitPresentation(true, result.Defeated, result.Damage, result.Health, result.MaximumHealth, result.ExperienceAwarded, selected.Root.position + Vector3.up * 1.25f);
            return true;
        }

        /// <summary>
        /// Order matters: the authority must exist before CreateEnemies registers enemies with it,
        /// and the materials before any part that uses them. The rubble gate is looked up by name
        /// in the loaded scene; if no such object exists, goal completion simply skips hiding it.
        /// </summary>
        private void InitializeWorld()
        {
            if (initialized) return;
            // Set before building anything, so every later call returns immediately.
            initialized = true;
            propertyBlock = new MaterialPropertyBlock();
            authority = new LocalRealmCommunityAuthority(RealmCommunityGoalConfig.RubbleClearance);
            worldRoot = new GameObject("Community Restoration Runtime").transform;
            CreateMaterials();
            CreateEnemies();
            CreateGatherables();
            CreateContributionBeacon();
            CreateVillagePreview();
            rubbleGate = GameObject.Find("Fractured Avalanche Blockade");
        }

        private void CreateMaterials()
        {
            enemyMaterials[0] = CreateMaterial("Mire Stalker", new Color(0.28f, 0.68f, 0.19f), 0.20f);
            enemyMaterials[1] = CreateMaterial("Cave Ravager", new Color(0.78f, 0.24f, 0.08f), 0.12f);
            enemyMaterials[2] = CreateMaterial("Crystal Warden", new Color(0.18f, 0.58f, 0.92f), 0.75f);
            heartwoodMaterial = CreateMaterial("Heartwood", new Color(0.48f, 0.22f, 0.07f), 0f);
            stoneMaterial = CreateMaterial("Mountain Stone", new Color(0.35f, 0.38f, 0.42f), 0f);
            crystalMaterial = CreateMaterial("Resonant Crystal", new Color(0.12f, 0.86f, 0.95f), 1.1f);
            beaconMaterial = CreateMaterial("Community Contribution Beacon", new Color(1f, 0.68f, 0.12f), 1.4f);
        }

        /// <summary>
        /// Archetype cycles 0, 1, 2 with maximum health 80, 110 or 140 and a third registration
        /// value of 24, 33 or 42; patrol radius cycles through 1.8, 2.45, 3.1 and 3.75. For
        /// example, index 4 gives id 104, archetype 1, health 110 and radius 1.8.
        /// </summary>
        private void CreateEnemies()
        {
            IReadOnlyList<Vector3> spawns = RealmCommunityWorldLayout.EnemySpawns;
            for (int i = 0; i < spawns.Count; i++)
            {
                int archetype = i % 3;
                int maximum = 80 + archetype * 30;
                EnemyActor actor = new EnemyActor { Id = (uint)(100 + i), Archetype = archetype, Health = maximum, MaximumHealth = maximum, Phase = i * 0.83f, PatrolRadius = 1.8f + (i % 4) * 0.65f, Spawn = spawns[i] };
                authority.RegisterEnemy(actor.Id, maximum, 24 + archetype * 9);
                Renderer[] renderers;
                actor.Root = CreateEnemyPresentation(actor, enemyMaterials[archetype], out renderers);
                actor.Renderers = renderers;
                enemies.Add(actor);
            }
        }

        /// <summary>
        /// Builds the enemy's visual parts under a root placed at its spawn point, all sharing the
        /// archetype material, and returns their renderers for tinting; any archetype other than 0
        /// or 1 gets the warden shape.
        /// </summary>
        private Transform CreateEnemyPresentation(EnemyActor actor, Material material, out Renderer[] renderers)
        {
            Transform actorRoot = new GameObject("Enemy " + actor.Id + " " + EnemyName(actor.Archetype)).transform;
            actorRoot.SetParent(worldRoot, false);
            actorRoot.position = actor.Spawn;
            List<Renderer> parts = new List<Renderer>();
            if (actor.Archetype == 0)
            {
                parts.Add(CreatePart(PrimitiveType.Capsule, "Stalker Body", actorRoot, new Vector3(0f, 1.15f, 0f), new Vector3(0.8f, 1.25f, 0.8f), material));
                parts.Add(CreatePart(PrimitiveType.Sphere, "Stalker Eye", actorRoot, new Vector3(0f, 2.45f, 0.25f), Vector3.one * 0.48f, material));
                parts.Add(CreatePart(PrimitiveType.Cylinder, "Stalker Crest", actorRoot, new Vector3(0f, 2.9f, 0f), new Vector3(0.16f, 0.65f, 0.16f), material));
            }
            else if (actor.Archetype == 1)
            {
                parts.Add(CreatePart(PrimitiveType.Cube, "Ravager Torso", actorRoot, new Vector3(0f, 1.25f, 0f), new Vector3(1.45f, 1.5f, 0.9f), material));
                parts.Add(CreatePart(PrimitiveType.Sphere, "Ravager Head", actorRoot, new Vector3(0f, 2.45f, 0.18f), Vector3.one * 0.72f, material));
                parts.Add(CreatePart(PrimitiveType.Capsule, "Ravager Left Arm", actorRoot, new Vector3(-0.95f, 1.35f, 0f), new Vector3(0.42f, 0.9f, 0.42f), material));
                parts.Add(CreatePart(PrimitiveType.Capsule, "Ravager Right Arm", actorRoot, new Vector3(0.95f, 1.35f, 0f), new Vector3(0.42f, 0.9f, 0.42f), material));
            }
            else
            {
                parts.Add(CreatePart(PrimitiveType.Cylinder, "Warden Body", actorRoot, new Vector3(0f, 1.25f, 0f), new Vector3(0.75f, 1.35f, 0.75f), material));
                parts.Add(CreatePart(PrimitiveType.Sphere, "Warden Core", actorRoot, new Vector3(0f, 2.45f, 0f), Vector3.one * 0.64f, material));
                parts.Add(CreatePart(PrimitiveType.Cube, "Warden Halo", actorRoot, new Vector3(0f, 3.15f, 0f), new Vector3(0.18f, 1.05f, 0.18f), material));
                // The halo was added last, so it is the final list entry; tilting it 45 degrees
                // makes the cube read as a diamond.
                parts[parts.Count - 1].transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            }
            renderers = parts.ToArray();
            return actorRoot;
        }

        /// <summary>
        /// The kind comes from casting i modulo 3 to the enum, so kinds cycle in the enum's numeric
        /// order; stone yields 4, heartwood 3 and crystal 2 per node. Ids start at 500 so they
        /// differ from the enemy ids that start at 100.
        /// </summary>
        private void CreateGatherables()
        {
            IReadOnlyList<Vector3> points = RealmCommunityWorldLayout.BuildGatherableSpawns(46003, 30);
            for (int i = 0; i < points.Count; i++)
            {
                RealmGatherableKind kind = (RealmGatherableKind)(i % 3);
                int amount = kind == RealmGatherableKind.MountainStone ? 4 : (kind == RealmGatherableKind.Heartwood ? 3 : 2);
                GatherableActor actor = new GatherableActor { Id = (uint)(500 + i), Kind = kind, Amount = amount };
                actor.Root = new GameObject("Gatherable " + actor.Id + " " + GatherableName(kind)).transform;
                actor.Root.SetParent(worldRoot, false);
                actor.Root.position = points[i];
                Material material = GatherableMaterial(kind);
                if (kind == RealmGatherableKind.Heartwood)
                {
                    Renderer log = CreatePart(PrimitiveType.Cylinder, "Heartwood Bundle", actor.Root, Vector3.up * 0.45f, new Vector3(0.32f, 0.85f, 0.32f), material);
                    log.transform.localRotation = Quaternion.Euler(0f, 0f, 82f);
                }
                else if (kind == RealmGatherableKind.MountainStone)
                {
                    CreatePart(PrimitiveType.Sphere, "Mountain Stone Cluster", actor.Root, Vector3.up * 0.38f, new Vector3(0.95f, 0.58f, 0.78f), material);
                    CreatePart(PrimitiveType.Sphere, "Mountain Stone Chip", actor.Root, new Vector3(0.58f, 0.24f, 0.18f), new Vector3(0.48f, 0.36f, 0.42f), material);
                }
                else
                {
                    Renderer crystal = CreatePart(PrimitiveType.Cube, "Resonant Crystal", actor.Root, Vector3.up * 0.72f, new Vector3(0.52f, 1.30f, 0.52f), material);
                    crystal.transform.localRotation = Quaternion.Euler(0f, 30f, 45f);
                }
                gatherables.Add(actor);
            }
        }

        /// <summary>
        /// Builds a flat stone platform and a tall beacon at the contribution point; the beacon's
        /// transform is kept so UpdateGatherables can spin it.
        /// </summary>
        private void CreateContributionBeacon()
        {
            GameObject root = new GameObject("Community Goal Contribution Site");
            root.transform.SetParent(worldRoot, false);
            root.transform.position = RealmCommunityWorldLayout.ContributionPoint;
            CreatePart(PrimitiveType.Cylinder, "Contribution Platform", root.transform, Vector3.zero, new Vector3(4.2f, 0.16f, 4.2f), stoneMaterial);
            contributionBeacon = CreatePart(PrimitiveType.Cylinder, "Contribution Beacon", root.transform, Vector3.up * 1.75f, new Vector3(0.28f, 1.7f, 0.28f), beaconMaterial).transform;
        }

        /// <summary>
        /// Places five buildings at 72-degree steps on an ellipse with radii 17 in x and 12 in z
        /// around (0, 0, -36); for example building 2 sits at about (16.2, 0, 3.7) locally. Roof
        /// tilt alternates between 9 and -9 degrees. The whole group stays inactive until the
        /// community goal completes.
        /// </summary>
        private void CreateVillagePreview()
        {
            villagePreview = new GameObject("Community Village Foundation");
            villagePreview.transform.SetParent(worldRoot, false);
            villagePreview.transform.position = new Vector3(0f, 0f, -36f);
            for (int i = 0; i < 5; i++)
            {
                float angle = i / 5f * Mathf.PI * 2f;
                GameObject building = new GameObject("Village Building " + (i + 1));
                building.transform.SetParent(villagePreview.transform, false);
                building.transform.localPosition = new Vector3(Mathf.Sin(angle) * 17f, 0f, Mathf.Cos(angle) * 12f);
                CreatePart(PrimitiveType.Cube, "Timber Frame", building.transform, new Vector3(0f, 1.8f, 0f), new Vector3(5.5f, 3.6f, 4.5f), heartwoodMaterial);
                Renderer roof = CreatePart(PrimitiveType.Cube, "Stone Roof", building.transform, new Vector3(0f, 4.15f, 0f), new Vector3(6.2f, 0.55f, 5.2f), stoneMaterial);
                roof.transform.localRotation = Quaternion.Euler(0f, 0f, i % 2 == 0 ? 9f : -9f);
            }
            villagePreview.SetActive(false);
        }

        /// <summary>
        /// Uses unscaled time, so animation keeps running when Time.timeScale is zero.
        /// </summary>
        private void UpdateEnemies()
        {
            float clock = Time.unscaledTime;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyActor enemy = enemies[i];
                if (enemy.Defeated)
                {
                    // Defeated enemies ease toward a tipped-over pose and shrink toward 0.68
                    // scale, or 0.28 once looted, which shows at a glance what is left to loot.
                    enemy.Root.localRotation = Quaternion.Slerp(enemy.Root.localRotation, Quaternion.Euler(0f, enemy.Phase * 40f, 72f), Time.unscaledDeltaTime * 4f);
                    enemy.Root.localScale = Vector3.Lerp(enemy.Root.localScale, enemy.Looted ? Vector3.one * 0.28f : Vector3.one * 0.68f, Time.unscaledDeltaTime * 5f);
                }
                else
                {
                    // Different sine and cosine frequencies in x and z make the orbit drift rather
                    // than trace a fixed circle.
                    Vector3 orbit = new Vector3(Mathf.Sin(clock * 0.38f + enemy.Phase), 0f, Mathf.Cos(clock * 0.31f + enemy.Phase)) * enemy.PatrolRadius;
                    // The factor 1 - exp(-1.6 * dt) gives the same easing at any frame rate; at 60
                    // fps it moves about 2.6 percent of the remaining gap per frame.
                    enemy.Root.position = Vector3.Lerp(enemy.Root.position, enemy.Spawn + orbit, 1f - Mathf.Exp(-1.6f * Time.unscaledDeltaTime));
                    enemy.Root.Rotate(Vector3.up, (12f + enemy.Archetype * 7f) * Time.unscaledDeltaTime, Space.World);
                }
                enemy.HitFlash = Mathf.Max(0f, enemy.HitFlash - Time.unscaledDeltaTime);
                UpdateEnemyColor(enemy);
            }
        }

        private void UpdateEnemyColor(EnemyActor enemy)
        {
            // Priority is defeated dark colour, then white while flashing, then the archetype
            // colour.
            Color color = enemy.Defeated ? new Color(0.11f, 0.08f, 0.075f) : enemy.HitFlash > 0f ? Color.white : EnemyColor(enemy.Archetype);
            for (int i = 0; i < enemy.Renderers.Length; i++)
            {
                // Reading the existing block first keeps any other overrides on the renderer; both
                // colour names are set so the tint works with either the URP Lit or the Standard
                // shader.
                enemy.Renderers[i].GetPropertyBlock(propertyBlock);
                propertyBlock.SetColor("_BaseColor", color);
                propertyBlock.SetColor("_Color", color);
                enemy.Renderers[i].SetPropertyBlock(propertyBlock);
            }
        }

        /// <summary>
        /// Live nodes spin at 18 to 34 degrees per second depending on index modulo 5 and pulse
        /// their scale by plus or minus 4.5 percent, with the index offsetting the pulse phase.
        /// </summary>
        private void UpdateGatherables()
        {
            float clock = Time.unscaledTime;
            for (int i = 0; i < gatherables.Count; i++)
            {
                GatherableActor actor = gatherables[i];
                if (!actor.Collected)
                {
                    actor.Root.Rotate(Vector3.up, (18f + (i % 5) * 4f) * Time.unscaledDeltaTime, Space.World);
                    float scale = 1f + Mathf.Sin(clock * 2f + i) * 0.045f;
                    actor.Root.localScale = Vector3.one * scale;
                }
            }
            if (contributionBeacon != null) contributionBeacon.Rotate(Vector3.up, 42f * Time.unscaledDeltaTime, Space.World);
        }

        /// <summary>
        /// Priority is loot, then gather, then the contribution site, the same order
        /// ReadInteractionInput uses. At the site, carried materials take precedence; otherwise the
        /// Solar Plasma offer appears only when contribution is enabled and at least 50 units are
        /// available.
        /// </summary>
        private void UpdateInteractionPrompt()
        {
            if (player == null) return;
            EnemyActor lootable = FindLootableEnemy(interactionDistance);
            if (lootable != null) { interactionPrompt = "Press E to loot " + EnemyName(lootable.Archetype) + "."; return; }
            GatherableActor gatherable = FindGatherable(interactionDistance);
            if (gatherable != null) { interactionPrompt = "Press E to gather " + GatherableName(gatherable.Kind) + " x" + gatherable.Amount + "."; return; }
            if (Vector3.Distance(player.position, RealmCommunityWorldLayout.ContributionPoint) <= depositDistance)
            {
                if (authority.Player.CarriedTotal > 0) interactionPrompt = "Press E to contribute carried materials to the rubble-clearance goal.";
                else if (continuityClient != null && continuityClient.UtilityStatus != null && continuityClient.UtilityStatus.ContributionEnabled && continuityClient.UtilityStatus.AvailableUnits >= 50L)
                    interactionPrompt = "Press E to contribute 50 Arcade-earned Solar Plasma to power rubble clearance.";
                else interactionPrompt = "Community contribution site; gather materials or win Solar Plasma in the Arcade.";
            }
            else interactionPrompt = "Defeat enemies, gather cave materials, and deliver them to the rubble site.";
        }

        /// <summary>
        /// Triggered by the E key or the gamepad's west button; each branch returns after acting,
        /// so one press performs at most one action.
        /// </summary>
        private void ReadInteractionInput()
        {
            Keyboard keyboard = Keyboard.current;
            Gamepad gamepad = Gamepad.current;
            bool pressed = (keyboard != null && keyboard.eKey.wasPressedThisFrame) || (gamepad != null && gamepad.buttonWest.wasPressedThisFrame);
            if (!pressed || player == null) return;
            EnemyActor lootable = FindLootableEnemy(interactionDistance);
            if (lootable != null)
            {
                RealmLootResult loot = authority.LootEnemy(NextRequestId(), lootable.Id);
                // Looted stays false on rejection, so the enemy remains lootable and keeps the
                // larger defeated scale.
                if (loot.Accepted)
                {
                    lootable.Looted = true;
                    eventMessage = "Looted " + loot.Gold + " gold and " + loot.GatherableAmount + " " + GatherableName(loot.Kind) + ".";
                }
                return;
            }
            GatherableActor gatherable = FindGatherable(interactionDistance);
            if (gatherable != null)
            {
                if (authority.Gather(NextRequestId(), gatherable.Id, gatherable.Kind, gatherable.Amount) == RealmCommunityDecisionCode.Accepted)
                {
                    gatherable.Collected = true;
                    gatherable.Root.gameObject.SetActive(false);
                    eventMessage = "Gathered " + gatherable.Amount + " " + GatherableName(gatherable.Kind) + ". Deliver it to the rubble site.";
                }
                return;
            }
            // Away from the site, a press that found nothing to loot or gather does nothing.
            if (Vector3.Distance(player.position, RealmCommunityWorldLayout.ContributionPoint) > depositDistance) return;
            // With nothing carried, this spends 50 Solar Plasma without the status checks the
            // prompt applies; the message shown is whatever the client reports right away, and the
            // goal outcome arrives later through OnUtilityContributionCompleted.
            if (authority.Player.CarriedTotal == 0 && continuityClient != null)
            {
                continuityClient.ContributeSolarPlasma(50L);
                eventMessage = continuityClient.UtilityMessage;
                return;
            }
            // Reached when something is carried or when no continuity client exists; in the second
            // case the deposit is expected to be rejected and the fallback message is shown.
            RealmContributionResult contribution = authority.DepositCarriedGatherables(NextRequestId(), 1UL);
            if (!contribution.Accepted) { eventMessage = "No carried gatherables are available to contribute."; return; }
            eventMessage = "Community delivery accepted: " + contribution.ItemsAccepted + " items, +" + contribution.ExperienceAwarded + " XP, +" + contribution.GoldAwarded + " gold.";
            // The quest is tried after each accepted deposit until the authority accepts it once.
            if (!firstContributionQuestCompleted)
            {
                RealmQuestResult quest = authority.CompleteQuest(NextRequestId(), 1001U);
                if (quest.Accepted)
                {
                    firstContributionQuestCompleted = true;
                    eventMessage += " Quest complete: First Contribution, +" + quest.ExperienceAwarded + " XP, +" + quest.GoldAwarded + " gold.";
                }
            }
            // Goal completion replaces the delivery and quest text with the completion message.
            if (contribution.Goal.Complete)
            {
                if (rubbleGate != null) rubbleGate.SetActive(false);
                if (villagePreview != null) villagePreview.SetActive(true);
                eventMessage = "COMMUNITY GOAL COMPLETE: the rubble is cleared and the enclave village foundation is established.";
            }
        }

        /// <summary>
        /// Handles the continuity client's completion event: null receipts are ignored, progress is
        /// reported, and a completed goal triggers the same gate and village change as the deposit
        /// path.
        /// </summary>
        private void OnUtilityContributionCompleted(ArcadePlatformCommodityContributionReceipt receipt)
        {
            if (receipt == null) return;
            eventMessage = "ARCADE COMMODITY CONTRIBUTION: " + receipt.UnitsConsumed + " Solar Plasma powered rubble clearance. Community progress " + receipt.GoalContributedUnits + " / " + receipt.GoalTargetUnits + ".";
            if (!receipt.GoalComplete) return;
            if (rubbleGate != null) rubbleGate.SetActive(false);
            if (villagePreview != null) villagePreview.SetActive(true);
            eventMessage = "COMMUNITY POWER GOAL COMPLETE: the rubble passage is opening and the village foundation is active.";
        }

        /// <summary>
        /// Returns the nearest enemy that is defeated but not looted and strictly within range, or
        /// null; callers must have checked that player is set.
        /// </summary>
        private EnemyActor FindLootableEnemy(float range)
        {
            EnemyActor nearest = null;
            float best = range;
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyActor candidate = enemies[i];
                if (!candidate.Defeated || candidate.Looted) continue;
                float distance = Vector3.Distance(player.position, candidate.Root.position);
                if (distance < best) { best = distance; nearest = candidate; }
            }
            return nearest;
        }

        /// <summary>
        /// Same nearest-within-range search as FindLootableEnemy, over nodes not yet collected.
        /// </summary>
        private GatherableActor FindGatherable(float range)
        {
            GatherableActor nearest = null;
            float best = range;
            for (int i = 0; i < gatherables.Count; i++)
            {
                GatherableActor candidate = gatherables[i];
                if (candidate.Collected) continue;
                float distance = Vector3.Distance(player.position, candidate.Root.position);
                if (distance < best) { best = distance; nearest = candidate; }
            }
            return nearest;
        }

        /// <summary>
        /// Before initialization authority is null and nothing is drawn. The panel sits at the top
        /// right, 360 pixels wide or 40 percent of the screen if that is narrower; the local player
        /// snapshot hides the player transform field inside this method.
        /// </summary>
        private void OnGUI()
        {
            if (authority == null) return;
            RealmPlayerProgressionSnapshot player = authority.Player;
            RealmCommunityGoalSnapshot goal = authority.Goal;
            float width = Mathf.Min(360f, Screen.width * 0.40f);
            GUILayout.BeginArea(new Rect(Screen.width - width - 12f, 20f, width, 360f), GUI.skin.box);
            GUILayout.Label("ENCLAVE RESTORATION | LOCAL AUTHORITY SANDBOX");
            GUILayout.Label("Level " + player.Level + " | XP " + player.Experience + " / " + player.ExperienceForNextLevel + " | Gold " + player.Gold);
            GUILayout.Label("Enemies active: " + AliveEnemyCount + " / " + enemies.Count);
            GUILayout.Space(6f);
            GUILayout.Label("Carried: Heartwood " + player.Heartwood + " | Stone " + player.Stone + " | Crystal " + player.Crystal);
            GUILayout.Space(6f);
            GUILayout.Label("COMMUNITY GOAL: CLEAR THE SOUTHERN RUBBLE");
            DrawProgress("Heartwood", goal.Heartwood, goal.Config.RequiredHeartwood);
            DrawProgress("Mountain Stone", goal.Stone, goal.Config.RequiredStone);
            DrawProgress("Resonant Crystal", goal.Crystal, goal.Config.RequiredCrystal);
            GUILayout.Label("Contributors: " + goal.Contributors + " | Authority revision: " + goal.Revision);
            GUILayout.Space(8f);
            GUILayout.Label(interactionPrompt);
            GUILayout.Label(eventMessage);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws a label and a bar filled to current over required, clamped to 0..1; for example 12
        /// of 40 fills 30 percent, and a required value of zero draws an empty bar.
        /// </summary>
        private static void DrawProgress(string label, int current, int required)
        {
            GUILayout.Label(label + ": " + current + " / " + required);
            Rect rect = GUILayoutUtility.GetRect(1f, 10f, GUILayout.ExpandWidth(true));
            GUI.Box(rect, string.Empty);
            rect.width *= Mathf.Clamp01(required > 0 ? current / (float)required : 0f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(0.2f, 0.82f, 0.45f), 0f, 0f);
        }

        /// <summary>
        /// Each authority call gets a fresh id, even calls that end up rejected.
        /// </summary>
        private ulong NextRequestId() { requestSequence++; return requestSequence; }

        private Material GatherableMaterial(RealmGatherableKind kind)
        {
            if (kind == RealmGatherableKind.MountainStone) return stoneMaterial;
            if (kind == RealmGatherableKind.Heartwood) return heartwoodMaterial;
            return crystalMaterial;
        }

        private static string EnemyName(int archetype)
        {
            if (archetype == 0) return "Mire Stalker";
            if (archetype == 1) return "Cave Ravager";
            return "Crystal Warden";
        }

        private static string GatherableName(RealmGatherableKind kind)
        {
            if (kind == RealmGatherableKind.MountainStone) return "Mountain Stone";
            if (kind == RealmGatherableKind.Heartwood) return "Heartwood";
            return "Resonant Crystal";
        }

        private static Color EnemyColor(int archetype)
        {
            if (archetype == 0) return new Color(0.28f, 0.68f, 0.19f);
            if (archetype == 1) return new Color(0.78f, 0.24f, 0.08f);
            return new Color(0.18f, 0.58f, 0.92f);
        }

        /// <summary>
        /// Colliders are removed so the decorative primitives do not block movement or physics;
        /// TryFire hits enemies by sphere math instead. The material is assigned as shared, so
        /// every part using it stays tied to the one runtime material instance.
        /// </summary>
        private static Renderer CreatePart(PrimitiveType primitive, string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            Collider collider = part.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            Renderer renderer = part.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// Falls back to the Standard shader when URP Lit is not found and sets whichever colour
        /// property the shader has; emission is the base colour times the factor, and a factor of
        /// zero leaves emission off.
        /// </summary>
        private static Material CreateMaterial(string name, Color color, float emission)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material material = new Material(shader);
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (emission > 0f && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * emission);
            }
            material.enableInstancing = true;
            return material;
        }

        /// <summary>
        /// Tolerates materials that were never created.
        /// </summary>
        private static void DestroyRuntimeMaterial(Material material)
        {
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
