/*
 * Opens a chest once per local profile and keeps it open in later sessions. The static rules build
 * a PlayerPrefs key from the trimmed profile and chest IDs and test flat distance to the chest,
 * and the component uses both. Awake reads the stored flag. Update finds the player, opens the
 * chest on an E or gamepad west press within range, writes the flag and animates the lid. OnGUI
 * draws an open prompt or a collected notice.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NORREDOR.DOTS.Playable
{
    /// <summary>
    /// Lightweight presentation player for a local chest. The state is
    /// intentionally not mirrored into Continuity, Relic Vault, or marketplace
    /// systems; it only remembers that this local profile found the cache.
    /// </summary>
    public static class RealmLocalTreasureRules
    {
        public static string BuildPersistenceKey(string profileId, string chestId)
        {
            // Blank or whitespace-only IDs throw, so a chest with an empty serialized ID fails in
            // Awake; trimming means " abc " and "abc" map to the same key.
            if (string.IsNullOrWhiteSpace(profileId))
            {
                throw new System.ArgumentException("A local profile ID is required.", nameof(profileId));
            }

            if (string.IsNullOrWhiteSpace(chestId))
            {
                throw new System.ArgumentException("A chest ID is required.", nameof(chestId));
            }

            return $"nanores.local-treasure.v1.{profileId.Trim()}.{chestId.Trim()}";
        }

        public static bool IsWithinInteractionRange(
            Vector3 playerPosition,
            Vector3 chestPosition,
            float range)
        {
            // Height is ignored, so a player on a ledge above the chest still counts. The range is
            // floored at 0.1 and compared squared: range 3.2 gives 10.24, so a flat offset of (3,
            // 1), squared length 10, is in range.
            Vector3 offset = playerPosition - chestPosition;
            offset.y = 0f;
            return offset.sqrMagnitude <= Mathf.Max(0.1f, range) * Mathf.Max(0.1f, range);
        }
    }

    public sealed class RealmLocalTreasureChest : MonoBehaviour
    {
        [SerializeField] private string chestId = "enclave-waterfall-001";
        [SerializeField] private string localProfileId = "local-player";
        [SerializeField] private string collectibleName = "Echo of the Fallen River";
        [SerializeField, Min(0.5f)] private float interactionRange = 3.2f;
        [SerializeField] private Transform lid;
        [SerializeField] private Transform player;

        /// <summary>
        /// collected is restored from PlayerPrefs, while openedThisSession is set only when the
        /// chest is opened now and keeps the notice visible after walking away.
        /// </summary>
        private bool collected;
        private bool openedThisSession;
        private float lidBlend;

        public void Configure(Transform chestLid, string id, string collectible)
        {
            lid = chestLid;
            chestId = id;
            collectibleName = collectible;
            // Awake may already have read the state under the default ID; read it under this one.
            Awake();
        }

        public void ConfigurePlayer(Transform playerTransform)
        {
            player = playerTransform;
        }

        private void Awake()
        {
            collected = PlayerPrefs.GetInt(
                RealmLocalTreasureRules.BuildPersistenceKey(localProfileId, chestId),
                0) == 1;
            // A chest collected in an earlier session starts with its lid fully open instead of
            // animating.
            lidBlend = collected ? 1f : 0f;
        }

        private void Update()
        {
            if (player == null)
            {
                // Looked up by name every frame until found, so the chest works even if
                // ConfigurePlayer is never called.
                GameObject explorer = GameObject.Find("Realm Explorer");
                if (explorer != null)
                {
                    player = explorer.transform;
                }
            }

            // Once collected, nearby stays false, so a second press cannot write the key again.
            bool nearby = player != null &&
                !collected &&
                RealmLocalTreasureRules.IsWithinInteractionRange(
                    player.position,
                    transform.position,
                    interactionRange);

            Keyboard keyboard = Keyboard.current;
            Gamepad gamepad = Gamepad.current;
            if (nearby &&
                ((keyboard != null && keyboard.eKey.wasPressedThisFrame) ||
                 (gamepad != null && gamepad.buttonWest.wasPressedThisFrame)))
            {
                collected = true;
                openedThisSession = true;
                PlayerPrefs.SetInt(
                    RealmLocalTreasureRules.BuildPersistenceKey(localProfileId, chestId),
                    1);
                // Save flushes PlayerPrefs to disk at once instead of waiting for a normal quit.
                PlayerPrefs.Save();
            }

            float target = collected ? 1f : 0f;
            // Moves 1.6 per unscaled second, so opening takes 0.625 s and still plays while
            // timeScale is 0; SmoothStep eases the swing to -105 degrees about the lid's local X
            // axis.
            lidBlend = Mathf.MoveTowards(lidBlend, target, Time.unscaledDeltaTime * 1.6f);
            if (lid != null)
            {
                lid.localRotation = Quaternion.Euler(
                    Mathf.SmoothStep(0f, -105f, lidBlend),
                    0f,
                    0f);
            }
        }

        private void OnGUI()
        {
            if (player == null)
            {
                return;
            }

            bool nearby = RealmLocalTreasureRules.IsWithinInteractionRange(
                player.position,
                transform.position,
                interactionRange);
            // The panel shows while in range, or anywhere after opening in this session; a chest
            // collected in an earlier session shows its notice only in range.
            if (!nearby && !openedThisSession)
            {
                return;
            }

            // The panel is at most 520 px wide, keeps 20 px margins on narrow screens, and is
            // centred horizontally with its top 122 px above the bottom edge.
            float width = Mathf.Min(520f, Screen.width - 40f);
            Rect panel = new Rect((Screen.width - width) * 0.5f, Screen.height - 122f, width, 78f);
            GUI.Box(panel, string.Empty);
            if (!collected)
            {
                GUI.Label(
                    new Rect(panel.x + 18f, panel.y + 14f, panel.width - 36f, 48f),
                    "WATERFALL CACHE\nPress E or gamepad X/Square to open your personal chest.");
                return;
            }

            GUI.Label(
                new Rect(panel.x + 18f, panel.y + 14f, panel.width - 36f, 48f),
                $"PERSONAL DISCOVERY COLLECTED\n{collectibleName} | local exploration state only");
        }
    }
}
