/*
 * Builds the two scenes from code alone. LoadPlayable creates a one-agent DOTS anchor and the
 * enclave, then a capsule player and a camera. Next comes a shell whose controllers, inventory
 * client and HUD all hang off one object and receive the player and camera transforms. It ends
 * with a waterfall chest with a lid and a blockade cube placed from the community contribution
 * point. LoadProfile creates a single stress-profiling object with large counts and a local
 * profile runner. Every mesh is empty and every material uses the URP Lit shader.
 */
using NORREDOR.DOTS.Realm;
using NORREDOR.Economy.Continuity;
using UnityEngine;

namespace NORREDOR.DOTS.Playable
{
    /// <summary>
    /// Builds in code the two scenes that the editor tooling would have saved. Each object is
    /// created inactive, configured through its components' own Configure methods and only then
    /// activated, so Awake already sees the configuration.
    /// </summary>
    public static class RealmPlayableLauncher
    {
        private const string LocalInventoryEndpoint = "http://127.0.0.1:17843/arcade-platform/v2/player-inventory";

        /// <summary>The waterfall chest stands beside the basin, inside the enclave boundary.</summary>
        public static readonly Vector3 WaterfallChestPosition = new Vector3(24f, 0f, -84f);

        public static void LoadPlayable()
        {
            // One agent and no projectiles or resources: the single DOTS combat anchor.
            RealmDotsStressAuthoring anchor = Inactive("Realm DOTS Combat Anchor").AddComponent<RealmDotsStressAuthoring>();
            // Empty meshes and fresh materials fill the mesh and material slots, so no geometry is
            // loaded for the anchor.
            anchor.ConfigurePlayable(1, 0, 0, new Mesh(), new Mesh(), NewMaterial(), NewMaterial(), NewMaterial(), NewMaterial());
            anchor.gameObject.SetActive(true);

            RealmEnclaveAuthoring enclave = Inactive("Realm Enclave").AddComponent<RealmEnclaveAuthoring>();
            enclave.Configure(RealmEnvironmentQuality.NativeGrassPatchCount, 96, new Mesh(), new Mesh(), NewMaterial(), NewMaterial());
            enclave.gameObject.SetActive(true);

            // CreatePrimitive gives an already active object with a mesh and collider, so the
            // player is live at once rather than following the inactive-then-configure pattern.
            GameObject player = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            player.name = "Realm Explorer";
            GameObject camera = Inactive("Main Camera");
            camera.AddComponent<Camera>();
            camera.SetActive(true);

            GameObject shell = Inactive("Realm Playable Shell");
            var controller = shell.AddComponent<RealmPlayableShellController>();
            controller.Configure(player.transform, camera.transform);
            controller.ConfigureEnclaveBoundary(true);
            shell.AddComponent<RealmCommunityWorldController>().Configure(player.transform, camera.transform);
            shell.AddComponent<ArcadeContinuityInventoryClient>().ConfigureLocalReadSession(LocalInventoryEndpoint, "");
            shell.AddComponent<ArcadeContinuityInventoryHud>();
            // Activating only after all four components are added means each one's Awake runs with
            // its Configure call done and its siblings already present.
            shell.SetActive(true);

            GameObject chestObject = Inactive("Waterfall Cache");
            chestObject.transform.position = WaterfallChestPosition;
            GameObject lid = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lid.name = "Waterfall Cache Lid";
            // Passing false keeps local coordinates, so the lid sits 0.9 above the root, at world
            // (24, 0.9, -84). It stays inactive in the hierarchy until the chest root is
            // activated.
            lid.transform.SetParent(chestObject.transform, false);
            lid.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            var chest = chestObject.AddComponent<RealmLocalTreasureChest>();
            chest.Configure(lid.transform, "enclave-waterfall-001", "Echo of the Fallen River");
            chest.ConfigurePlayer(player.transform);
            chestObject.SetActive(true);

            // The blockade carries no component and is active immediately. Its 4-unit height
            // centred 2 above the offset point puts its base level with the contribution point.
            GameObject blockade = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blockade.name = "Fractured Avalanche Blockade";
            blockade.transform.position = RealmCommunityWorldLayout.ContributionPoint + new Vector3(0f, 2f, -6f);
            blockade.transform.localScale = new Vector3(14f, 4f, 3f);
        }

        public static void LoadProfile()
        {
            GameObject profile = Inactive("Realm DOTS Profile");
            // Same argument shape as ConfigurePlayable above, but with large counts.
            profile.AddComponent<RealmDotsStressAuthoring>().ConfigureProfile(
                8000, 1000, 1000, new Mesh(), new Mesh(), NewMaterial(), NewMaterial(), NewMaterial(), NewMaterial());
            // The runner is added before activation, so it wakes together with the stress
            // authoring.
            profile.AddComponent<RealmLocalProfileRunner>();
            profile.SetActive(true);
        }

        private static GameObject Inactive(string name)
        {
            var created = new GameObject(name);
            // A new GameObject starts active, so it is switched off before any component is added;
            // Awake on those components is then held back until SetActive(true).
            created.SetActive(false);
            return created;
        }

        /// <summary>
        /// Each call makes a separate Material, so the anchor's four material slots get four
        /// distinct instances.
        /// </summary>
        private static Material NewMaterial() => new Material(Shader.Find("Universal Render Pipeline/Lit"));
    }
}
