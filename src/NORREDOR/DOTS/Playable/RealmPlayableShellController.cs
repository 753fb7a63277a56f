/*
 * Runs a playable character shell over an ECS world. It reads keyboard, mouse and gamepad input,
 * moves the player with buffered jumps, coyote time and sprint slides, and drives a camera that
 * blends between third and first person. It also runs a local combat loop: the player fires at one
 * target entity, and that target fires telegraphed pulses back. Update runs these steps in a fixed
 * order each frame. Shot outcomes come from an IRealmCombatAuthority, and SyncCombatTarget copies
 * them back into ECS components. A command-line argument switches on a scripted smoke run that
 * fires fixed shots, writes a JSON report and quits with a pass or fail exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NORREDOR.DOTS.Combat;
using NORREDOR.DOTS.Economy;
using NORREDOR.DOTS.Realm;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace NORREDOR.DOTS.Playable
{
    /// <summary>
    /// Awake adds a RealmCombatFeedbackPresenter if none is attached. A
    /// RealmCommunityWorldController on the same object is optional, and FireAtTarget looks it up
    /// again when it is missing.
    /// </summary>
    public sealed class RealmPlayableShellController : MonoBehaviour
    {
        /// <summary>
        /// These two fixed identifiers go into every award envelope that ApplyLocalArcadeHandoff
        /// builds, so each call submits the same award and ticket ids.
        /// </summary>
        private const string ArcadeAwardId = "ads003-hqa003-pass-award-0001";
        private const string ArcadeTicketId = "ads003-hqa003-pass-ticket-0001";
        /// <summary>
        /// Awake reads player for the starting yaw and ground height. A player assigned through
        /// Configure after Awake therefore keeps a yaw and ground height of 0.
        /// </summary>
        [SerializeField] private Transform player;
        [SerializeField] private Transform followCamera;
        /// <summary>
        /// If Validate fails in Awake, this is replaced by RealmCombatTuning.Default, so later
        /// reads of range, radius and damage use valid values.
        /// </summary>
        [SerializeField] private RealmCombatTuning combatTuning;
        /// <summary>
        /// When true, MovePlayer constrains each step with ConstrainToEnclave. When false, it
        /// clamps the position to a circle of radius realmRadius minus 2.
        /// </summary>
        [SerializeField] private bool enclaveBoundaryEnabled;
        /// <summary>
        /// With the defaults, the sprint target is 12 × 1.65 = 19.8 units/s. A slide needs at least
        /// 0.82 × 19.8 = 16.236 units/s to start, and it ends once its speed falls to 12 × 1.05 =
        /// 12.6.
        /// </summary>
        [SerializeField, Min(0.1f)] private float moveSpeed = 12f;
        [SerializeField, Min(1f)] private float sprintMultiplier = 1.65f;
        /// <summary>
        /// On the ground, acceleration applies when the target speed is above the current speed and
        /// deceleration applies otherwise. In the air, airControlAcceleration replaces both.
        /// </summary>
        [SerializeField, Min(0.1f)] private float acceleration = 52f;
        [SerializeField, Min(0.1f)] private float deceleration = 66f;
        [SerializeField, Min(0.1f)] private float airControlAcceleration = 18f;
        /// <summary>
        /// jumpHeight and gravityMagnitude give the take-off speed through CalculateJumpVelocity.
        /// While falling, gravity is multiplied by fallGravityMultiplier, so with the defaults it
        /// is 32 × 1.55 = 49.6 units/s².
        /// </summary>
        [SerializeField, Min(0.1f)] private float jumpHeight = 2.4f;
        [SerializeField, Min(0.1f)] private float gravityMagnitude = 32f;
        [SerializeField, Min(1f)] private float fallGravityMultiplier = 1.55f;
        /// <summary>
        /// Both windows are passed to CanConsumeBufferedJump together with the last press time and
        /// the last grounded time, in seconds of unscaled time.
        /// </summary>
        [SerializeField, Min(0f)] private float jumpBufferSeconds = 0.12f;
        [SerializeField, Min(0f)] private float coyoteTimeSeconds = 0.1f;
        [SerializeField, Min(0.1f)] private float slideDurationSeconds = 0.9f;
        [SerializeField, Min(0f)] private float slideCooldownSeconds = 0.35f;
        /// <summary>
        /// A slide starts at max(current speed, 12 × 1.65 × 1.08 = 21.384) with the defaults.
        /// CalculateSlideSpeed then slows it from that value.
        /// </summary>
        [SerializeField, Min(1f)] private float slideEntrySpeedMultiplier = 1.08f;
        [SerializeField, Min(0.1f)] private float slideDeceleration = 7.5f;
        [SerializeField, Min(0f)] private float slideSteeringRate = 3.2f;
        /// <summary>
        /// As slideCameraBlend reaches 1, the camera focus drops by up to 0.62 units and the field
        /// of view gains up to 6 degrees.
        /// </summary>
        [SerializeField, Min(0f)] private float slideCameraDrop = 0.62f;
        [SerializeField, Min(0f)] private float slideFieldOfViewBoost = 6f;
        /// <summary>
        /// The camera uses exponential smoothing with factor 1 − exp(−15·dt). At 60 fps that is
        /// about 0.22, so it covers roughly 22% of the remaining gap each frame.
        /// </summary>
        [SerializeField, Min(0.1f)] private float cameraFollowSpeed = 15f;
        /// <summary>
        /// aimDistance replaces explorationDistance while aiming, which pulls the third-person
        /// camera closer to the focus point.
        /// </summary>
        [SerializeField, Min(0.1f)] private float explorationDistance = 8.5f;
        [SerializeField, Min(0.1f)] private float aimDistance = 5.4f;
        [SerializeField] private float cameraHeight = 2.2f;
        [SerializeField] private float shoulderOffset = 0.85f;
        [SerializeField, Min(0.01f)] private float firstPersonCameraOffset = 0.08f;
        /// <summary>
        /// While aiming in third person, the target field of view is 72 − 7 = 65. First person
        /// blends toward 78.
        /// </summary>
        [SerializeField, Min(1f)] private float thirdPersonFieldOfView = 72f;
        [SerializeField, Min(1f)] private float firstPersonFieldOfView = 78f;
        [SerializeField, Min(0.1f)] private float cameraModeBlendSpeed = 8f;
        /// <summary>
        /// Mouse delta is scaled per frame with no delta-time factor. The gamepad stick is scaled
        /// by time: full deflection at 60 fps turns 130/60 ≈ 2.17 degrees per frame.
        /// </summary>
        [SerializeField, Min(0.01f)] private float mouseSensitivity = 0.12f;
        [SerializeField, Min(1f)] private float gamepadLookDegreesPerSecond = 130f;
        /// <summary>
        /// These set the enemy pulse: the gap between pulses, the warning time, the maximum
        /// distance from the target, the dodge radius around the locked point, and the damage.
        /// </summary>
        [SerializeField, Min(0.1f)] private float enemyAttackIntervalSeconds = 2.4f;
        [SerializeField, Min(0.1f)] private float enemyAttackTelegraphSeconds = 0.8f;
        [SerializeField, Min(0.1f)] private float enemyAttackRange = 60f;
        [SerializeField, Min(0.1f)] private float enemyPulseDodgeRadius = 1.5f;
        [SerializeField, Min(1f)] private int enemyPulseDamage = 15;
        /// <summary>
        /// The amount is raised to at least 1 before it is sent. The smoke check compares the
        /// projection total with this field as set.
        /// </summary>
        [SerializeField, Min(1)] private long localAwardAmountRaw = 250L;

        /// <summary>
        /// Holds the local award state. OnGUI and the smoke report read it through GetSnapshot.
        /// </summary>
        private readonly LocalSolarPlasmaProjection projection = new LocalSolarPlasmaProjection();
        /// <summary>
        /// Gains one entry per RecordCombatTelemetry call and is never cleared in this class. Only
        /// its count leaves the class, in the smoke report.
        /// </summary>
        private readonly List<CombatTelemetryEvent> combatTelemetry = new List<CombatTelemetryEvent>();
        /// <summary>
        /// EnsureRealmConfig caches the world, the config entity and the target entity. A default
        /// Entity fails Exists, so the lookup is retried every frame until it succeeds.
        /// </summary>
        private World runtimeWorld;
        private Entity configEntity;
        private Entity combatTargetEntity;
        /// <summary>
        /// Created in EnsureRealmConfig each time the target entity is found again. Most combat
        /// paths return early while it is null.
        /// </summary>
        private IRealmCombatAuthority combatAuthority;
        private RealmPopulationStats populationStats;
        private Vector3 movementVelocity;
        private Vector3 slideDirection;
        private float verticalVelocity;
        private float groundHeight;
        private float slideEntrySpeed;
        private float slideCameraBlend;
        /// <summary>
        /// Unscaled-time timestamps in seconds. Negative infinity means no buffered jump, no slide
        /// cooldown and no landing feedback at startup.
        /// </summary>
        private double slideStartedAt = double.NegativeInfinity;
        private double nextSlideAllowedAt = double.NegativeInfinity;
        private double jumpRequestedAt = double.NegativeInfinity;
        private double lastGroundedAt = double.NegativeInfinity;
        private double landingFeedbackUntil = double.NegativeInfinity;
        /// <summary>
        /// Stays at 250 until the config singleton is read. The movement clamp then uses max(1,
        /// radius − 2), which is 248 by default.
        /// </summary>
        private float realmRadius = 250f;
        private bool isSliding;
        private bool isGrounded = true;
        private float cameraYaw;
        /// <summary>
        /// Pitch is in degrees, and positive values look down. ReadAimInput clamps it to the range
        /// −22 to 58.
        /// </summary>
        private float cameraPitch = 12f;
        /// <summary>
        /// 0 means fully tight third person and 1 means fully first person. The camera position,
        /// rotation, field of view, weapon pose and player renderer visibility all read this value.
        /// </summary>
        private float cameraModeBlend;
        private RealmCameraMode cameraMode = RealmCameraMode.TightThirdPerson;
        private RealmCombatFeedbackPresenter feedbackPresenter;
        private RealmPlayerCombatState playerCombatState;
        private Camera viewCamera;
        private Renderer playerRenderer;
        private RealmCombatTargetPresentation targetPresentation;
        private RealmCommunityWorldController communityWorld;
        private Transform weaponRoot;
        private Transform weaponMuzzle;
        /// <summary>
        /// Enemy pulse state machine. nextEnemyAttackAt starts at 2, so no pulse can begin before 2
        /// seconds of unscaled time. Positive infinity in playerRespawnAt means no respawn is
        /// pending.
        /// </summary>
        private bool enemyAttackTelegraphActive;
        private Vector3 enemyLockedAimPosition;
        private double enemyAttackStartedAt;
        private double enemyAttackResolvesAt;
        private double nextEnemyAttackAt = 2d;
        private double playerRespawnAt = double.PositiveInfinity;
        /// <summary>
        /// Seconds counted down in UpdateTargetPresentation. They may go slightly negative, and
        /// every check treats a value of 0 or less as expired.
        /// </summary>
        private float targetFlashRemaining;
        private float targetPunchRemaining;
        private bool isAiming;
        private bool arcadeHandoffApplied;
        /// <summary>
        /// A non-empty path turns on smoke mode. In smoke mode the camera toggle, manual firing and
        /// enemy pulses are skipped, and authority time follows frame count.
        /// </summary>
        private string smokeOutputPath;
        private string statusMessage = "Import the accepted Arcade receipt, then acquire the target.";
        private string combatFeedback = "AUTHORITY: READY";
        private int smokeFrames;
        private int smokeShots;
        private bool smokeAwardApplied;
        /// <summary>
        /// Both increase once per FireAtTarget call that passes its guard. That includes shots that
        /// hit a community enemy and never reach the authority.
        /// </summary>
        private ulong fireSequence;
        private uint clientTick;
        /// <summary>
        /// acceptedHits counts both authority hits and community-enemy hits.
        /// </summary>
        private int acceptedHits;
        private int acceptedMisses;
        private int rejectedShots;
        private int targetDefeats;

        /// <summary>
        /// One telemetry record. Type is a free-form label, and TargetHealth holds player health
        /// for the pulse events.
        /// </summary>
        [Serializable]
        private sealed class CombatTelemetryEvent
        {
            public string Type;
            public int Frame;
            public ulong RequestSequence;
            public string DecisionCode;
            public int TargetHealth;
        }

        /// <summary>
        /// Serialized by JsonUtility.ToJson in UpdateSmoke, so each public field becomes a JSON key
        /// in the report.
        /// </summary>
        [Serializable]
        private sealed class SmokeResult
        {
            public string Project;
            public string Sprint;
            public int EntityCount;
            public long SolarPlasmaProjectionRaw;
            public int AppliedAwards;
            public int AcceptedHits;
            public int AcceptedMisses;
            public int RejectedShots;
            public int TargetDefeats;
            public int TargetHealth;
            public int CombatTelemetryEvents;
            public int SampleFrames;
            public string UnityVersion;
            public string GraphicsDeviceName;
            public string TimestampUtc;
        }

        /// <summary>
        /// Read-only locomotion state for other components. HorizontalSpeed ignores vertical
        /// velocity.
        /// </summary>
        public bool IsGrounded => isGrounded;
        public bool IsSliding => isSliding;
        public float VerticalVelocity => verticalVelocity;
        public float HorizontalSpeed => movementVelocity.magnitude;

        /// <summary>
        /// Only swaps the references. Awake's yaw, ground-height and camera lookups are not
        /// repeated, although the weapon rig is built lazily once a player exists.
        /// </summary>
        public void Configure(Transform playerTransform, Transform cameraTransform)
        {
            player = playerTransform;
            followCamera = cameraTransform;
        }

        /// <summary>
        /// Takes effect on the next MovePlayer call.
        /// </summary>
        public void ConfigureEnclaveBoundary(bool enabled)
        {
            enclaveBoundaryEnabled = enabled;
        }

        private void Awake()
        {
            // Keeps Update running while the window lacks focus.
            Application.runInBackground = true;
            // An argument such as "-nanores-playable-smoke=out/run.json" yields "out/run.json".
            // The match ignores case.
            smokeOutputPath = ReadArgument("-nanores-playable-smoke=");
            if (!combatTuning.Validate(out string tuningError)) combatTuning = RealmCombatTuning.Default;
            cameraYaw = player != null ? player.eulerAngles.y : 0f;
            groundHeight = player != null ? player.position.y : 0f;
            lastGroundedAt = Time.unscaledTimeAsDouble;
            // The player starts with 100 health, and OnGUI also shows 100 as the maximum when no
            // state exists.
            playerCombatState = new RealmPlayerCombatState(100);
            viewCamera = followCamera != null ? followCamera.GetComponent<Camera>() : null;
            feedbackPresenter = GetComponent<RealmCombatFeedbackPresenter>();
            if (feedbackPresenter == null) feedbackPresenter = gameObject.AddComponent<RealmCombatFeedbackPresenter>();
            feedbackPresenter.Initialize(followCamera);
            feedbackPresenter.SetPlayerHealth(playerCombatState.CurrentHealth, playerCombatState.MaximumHealth);
            communityWorld = GetComponent<RealmCommunityWorldController>();
            EnsureWeaponRig();
        }

        /// <summary>
        /// The order matters. Camera-mode input runs before aim input so forced first-person aiming
        /// applies in the same frame. Movement runs before the ECS view reference is written.
        /// Combat fires along the camera forward from the previous frame, because the camera is
        /// updated later in this sequence.
        /// </summary>
        private void Update()
        {
            EnsureRealmConfig();
            ReadCameraModeInput();
            ReadAimInput();
            MovePlayer();
            UpdateViewReference();
            UpdateCombat();
            UpdateEnemyAttack();
            UpdateTargetPresentation();
            UpdateFollowCamera();
            ReadPopulationStats();
            UpdateSmoke();
        }

        /// <summary>
        /// Finds the default injection world lazily and adopts each singleton only when exactly one
        /// entity matches. Zero or several matches leave the cached entity unset, and the search
        /// runs again next frame.
        /// </summary>
        private void EnsureRealmConfig()
        {
            if (runtimeWorld == null || !runtimeWorld.IsCreated) runtimeWorld = World.DefaultGameObjectInjectionWorld;
            if (runtimeWorld == null || !runtimeWorld.IsCreated) return;
            if (!runtimeWorld.EntityManager.Exists(configEntity))
            {
                using var query = runtimeWorld.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<RealmStressConfig>());
                if (query.CalculateEntityCount() == 1)
                {
                    configEntity = query.GetSingletonEntity();
                    // realmRadius is read once, when the config entity is first found, so later
                    // changes to RealmStressConfig.RealmRadius are not picked up.
                    realmRadius = query.GetSingleton<RealmStressConfig>().RealmRadius;
                }
            }

            if (!runtimeWorld.EntityManager.Exists(combatTargetEntity))
            {
                using var query = runtimeWorld.EntityManager.CreateEntityQuery(
                    ComponentType.ReadOnly<RealmCombatTarget>(),
                    ComponentType.ReadOnly<LocalTransform>());
                if (query.CalculateEntityCount() == 1)
                {
                    combatTargetEntity = query.GetSingletonEntity();
                    var source = query.GetSingleton<RealmCombatTarget>();
                    // Replaces any previous authority. Health and revision held by the old
                    // authority are not carried over to the new one.
                    combatAuthority = new LocalRealmCombatAuthority(source.TargetId, combatTuning);
                    EnsureCombatTargetPresentation();
                    SyncCombatTarget();
                }
            }
        }
        /// <summary>
        /// Sums the mouse and gamepad look deltas into yaw and pitch. Pitch subtracts the vertical
        /// delta: at pitch 12, a mouse delta of 100 × 0.12 gives 0, which is level.
        /// </summary>
        private void ReadAimInput()
        {
            var mouse = Mouse.current;
            var gamepad = Gamepad.current;
            Vector2 lookDelta = Vector2.zero;
            if (mouse != null)
            {
                lookDelta += mouse.delta.ReadValue() * mouseSensitivity;
                // The mouse sets isAiming fresh each frame, or it is set false with no mouse, and
                // the gamepad trigger can only add to it.
                isAiming = mouse.rightButton.isPressed;
            }
            else isAiming = false;
            if (gamepad != null)
            {
                lookDelta += gamepad.rightStick.ReadValue() * (gamepadLookDegreesPerSecond * Time.unscaledDeltaTime);
                isAiming |= gamepad.leftTrigger.isPressed;
            }
            // First person forces aiming, so firing is never blocked there and the player faces
            // along the camera.
            if (cameraMode == RealmCameraMode.FirstPerson) isAiming = true;
            cameraYaw += lookDelta.x;
            cameraPitch = Mathf.Clamp(cameraPitch - lookDelta.y, -22f, 58f);
        }

        private void ReadCameraModeInput()
        {
            // Smoke runs return here, so they stay in tight third person.
            if (!string.IsNullOrEmpty(smokeOutputPath)) return;
            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;
            bool togglePressed = (keyboard != null && keyboard.vKey.wasPressedThisFrame) ||
                                 (gamepad != null && gamepad.buttonNorth.wasPressedThisFrame);
            if (!togglePressed) return;
            cameraMode = RealmPlayerCombatState.Toggle(cameraMode);
            statusMessage = cameraMode == RealmCameraMode.FirstPerson
                ? "First Person mode active; press V or gamepad Y/Triangle to return to tight Third Person."
                : "Tight Third Person mode active; press V or gamepad Y/Triangle for First Person.";
            combatFeedback = "CAMERA MODE: " + (cameraMode == RealmCameraMode.FirstPerson ? "FIRST PERSON" : "TIGHT THIRD PERSON");
        }

        /// <summary>
        /// Integrates horizontal and vertical motion with unscaled time, applies the boundary,
        /// snaps to the flat ground height, and turns the player smoothly toward its facing.
        /// </summary>
        private void MovePlayer()
        {
            if (player == null) return;
            // A defeated player stands still with all velocity zeroed until UpdateEnemyAttack
            // respawns them.
            if (playerCombatState != null && playerCombatState.Defeated)
            {
                movementVelocity = Vector3.zero;
                verticalVelocity = 0f;
                isSliding = false;
                return;
            }
            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;
            Vector2 input = Vector2.zero;
            bool sprint = false;
            bool jumpPressed = false;
            bool slidePressed = false;

            if (keyboard != null)
            {
                if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) input.y += 1f;
                if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) input.y -= 1f;
                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) input.x -= 1f;
                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) input.x += 1f;
                sprint = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                jumpPressed = keyboard.spaceKey.wasPressedThisFrame;
                slidePressed = keyboard.cKey.wasPressedThisFrame || keyboard.leftCtrlKey.wasPressedThisFrame;
            }
            if (gamepad != null)
            {
                var stick = gamepad.leftStick.ReadValue();
                // The stick replaces keyboard input only when it is longer. A keyboard diagonal
                // has length √2, so it beats any stick until both are clamped.
                if (stick.sqrMagnitude > input.sqrMagnitude) input = stick;
                sprint |= gamepad.leftStickButton.isPressed;
                jumpPressed |= gamepad.buttonSouth.wasPressedThisFrame;
                slidePressed |= gamepad.buttonEast.wasPressedThisFrame;
            }

            double now = Time.unscaledTimeAsDouble;
            float deltaTime = Time.unscaledDeltaTime;
            bool wasGrounded = isGrounded;
            // The 0.015 tolerance absorbs float error. The check on verticalVelocity keeps a
            // rising player airborne even at ground height.
            isGrounded = player.position.y <= groundHeight + 0.015f && verticalVelocity <= 0f;
            if (isGrounded)
            {
                lastGroundedAt = now;
                if (verticalVelocity < 0f) verticalVelocity = 0f;
            }
            if (jumpPressed) jumpRequestedAt = now;
            // A keyboard diagonal (1, 1) becomes about (0.707, 0.707), so diagonal movement is no
            // faster.
            input = Vector2.ClampMagnitude(input, 1f);
            Quaternion cameraRotation = Quaternion.Euler(0f, cameraYaw, 0f);
            // Only yaw is used, so camera pitch never tilts movement into the ground or the air.
            Vector3 move = cameraRotation * new Vector3(input.x, 0f, input.y);
            bool moving = input.sqrMagnitude > 0.01f;
            bool sprinting = sprint && moving;

            if (RealmLocomotionMath.CanConsumeBufferedJump(now, jumpRequestedAt, lastGroundedAt,
                    jumpBufferSeconds, coyoteTimeSeconds))
            {
                verticalVelocity = RealmLocomotionMath.CalculateJumpVelocity(jumpHeight, gravityMagnitude);
                // Clearing the request means one press produces at most one jump, even while the
                // buffer window is still open.
                jumpRequestedAt = double.NegativeInfinity;
                isGrounded = false;
                if (isSliding)
                {
                    isSliding = false;
                    // A jump cancels a slide and starts the slide cooldown, just as a natural
                    // slide end does.
                    nextSlideAllowedAt = now + slideCooldownSeconds;
                }
                landingFeedbackUntil = double.NegativeInfinity;
            }

            float currentHorizontalSpeed = movementVelocity.magnitude;
            if (slidePressed && RealmLocomotionMath.CanStartSlide(isGrounded, sprinting,
                    currentHorizontalSpeed, moveSpeed * sprintMultiplier * 0.82f,
                    now, nextSlideAllowedAt))
            {
                isSliding = true;
                slideStartedAt = now;
                // The slide keeps the current direction of travel and falls back to the input
                // direction only when nearly stationary.
                slideDirection = currentHorizontalSpeed > 0.01f ? movementVelocity.normalized : move.normalized;
                slideEntrySpeed = Mathf.Max(currentHorizontalSpeed, moveSpeed * sprintMultiplier * slideEntrySpeedMultiplier);
            }

            if (isSliding)
            {
                slideDirection = RealmLocomotionMath.SteerSlideDirection(slideDirection, move,
                    slideSteeringRate, deltaTime);
                float elapsed = (float)(now - slideStartedAt);
                float slideSpeed = RealmLocomotionMath.CalculateSlideSpeed(slideEntrySpeed,
                    slideDeceleration, elapsed);
                movementVelocity = slideDirection * slideSpeed;
                // The slide ends when the player leaves the ground, when slideDurationSeconds
                // passes, or when speed falls to 1.05 × moveSpeed, whichever happens first.
                if (!isGrounded || elapsed >= slideDurationSeconds ||
                    slideSpeed <= moveSpeed * 1.05f)
                {
                    isSliding = false;
                    nextSlideAllowedAt = now + slideCooldownSeconds;
                }
            }
            else
            {
                float targetSpeed = moveSpeed * (sprinting ? sprintMultiplier : 1f);
                Vector3 targetVelocity = move * targetSpeed;
                // Example: accelerating from rest toward 12 at 52 units/s² adds about 0.87 per
                // frame at 60 fps, reaching full speed in about 14 frames.
                float rate = targetVelocity.sqrMagnitude > movementVelocity.sqrMagnitude ?
                    acceleration : deceleration;
                float appliedRate = isGrounded ? rate : airControlAcceleration;
                movementVelocity = Vector3.MoveTowards(movementVelocity, targetVelocity,
                    appliedRate * deltaTime);
            }

            // The scale uses the vertical velocity before this frame's gravity, so the heavier
            // fall gravity starts one frame after the apex.
            float gravityScale = verticalVelocity < 0f ? fallGravityMultiplier : 1f;
            if (!isGrounded)
            {
                verticalVelocity -= gravityMagnitude * gravityScale * deltaTime;
            }
            // Horizontal and vertical motion are integrated into a proposed position, which is
            // then constrained to the boundary.
            Vector3 position = player.position + movementVelocity * deltaTime;
            position.y += verticalVelocity * deltaTime;
            Vector3 constrained = enclaveBoundaryEnabled
                ? RealmNavigationMath.ConstrainToEnclave(player.position, position)
                : RealmNavigationMath.ClampToRadius(position, Mathf.Max(1f, realmRadius - 2f));
            // Snaps to ground height only while descending or still. A frame that just leaves the
            // ground is airborne only when it left through a jump, which is what turned isGrounded
            // false.
            if (constrained.y <= groundHeight && verticalVelocity <= 0f)
            {
                constrained.y = groundHeight;
                verticalVelocity = 0f;
                isGrounded = true;
                lastGroundedAt = now;
                if (!wasGrounded)
                {
                    // OnGUI shows LANDED for 0.42 seconds after touchdown from the air.
                    landingFeedbackUntil = now + 0.42f;
                }
            }
            player.position = constrained;
            // Aiming faces the camera yaw, otherwise the player faces the input direction. A slide
            // overrides both, and near-zero facing leaves the rotation unchanged.
            Vector3 facing = isAiming ? cameraRotation * Vector3.forward : move;
            if (isSliding) facing = slideDirection;
            if (facing.sqrMagnitude > 0.001f)
            {
                // The factor 1 − exp(−16·dt) is about 0.23 at 60 fps, which keeps the turn rate
                // similar across frame rates.
                player.rotation = Quaternion.Slerp(player.rotation, Quaternion.LookRotation(facing),
                    1f - Mathf.Exp(-16f * deltaTime));
            }
        }

        /// <summary>
        /// Writes the player position into the RealmStressConfig singleton each frame once the
        /// config entity is known.
        /// </summary>
        private void UpdateViewReference()
        {
            if (player == null || runtimeWorld == null || !runtimeWorld.IsCreated ||
                !runtimeWorld.EntityManager.Exists(configEntity))
            {
                return;
            }
            var config = runtimeWorld.EntityManager.GetComponentData<RealmStressConfig>(configEntity);
            config.ViewReferencePosition = player.position;
            runtimeWorld.EntityManager.SetComponentData(configEntity, config);
        }
        /// <summary>
        /// Places and orients the follow camera, blending third- and first-person poses by
        /// cameraModeBlend and adding slide drop, recoil and shake.
        /// </summary>
        private void UpdateFollowCamera()
        {
            if (player == null || followCamera == null) return;
            // The slide blend rises at 7.5/s and falls at 5.5/s: fully in after about 0.13 seconds
            // and fully out after about 0.18 seconds.
            slideCameraBlend = Mathf.MoveTowards(slideCameraBlend, isSliding ? 1f : 0f,
                (isSliding ? 7.5f : 5.5f) * Time.unscaledDeltaTime);
            float targetMode = cameraMode == RealmCameraMode.FirstPerson ? 1f : 0f;
            cameraModeBlend = Mathf.MoveTowards(cameraModeBlend, targetMode,
                cameraModeBlendSpeed * Time.unscaledDeltaTime);
            float recoilPitch = feedbackPresenter != null ? feedbackPresenter.RecoilPitch : 0f;
            // Recoil is subtracted from pitch, so a kick tilts the view upward.
            Quaternion cameraRotation = Quaternion.Euler(cameraPitch - recoilPitch, cameraYaw, 0f);
            Vector3 forward = cameraRotation * Vector3.forward;
            Vector3 right = cameraRotation * Vector3.right;
            Vector3 focus = player.position + Vector3.up * (cameraHeight - slideCameraDrop * slideCameraBlend);
            float distance = isAiming ? aimDistance : explorationDistance;
            // Example with defaults while not aiming: the camera sits 8.5 units behind the focus
            // and 0.85 to its right, with the focus 2.2 above the player.
            Vector3 thirdPersonPosition = focus - forward * distance + right * shoulderOffset;
            Vector3 firstPersonPosition = focus + forward * firstPersonCameraOffset;
            Vector3 desired = Vector3.Lerp(thirdPersonPosition, firstPersonPosition, cameraModeBlend);
            if (feedbackPresenter != null) desired += feedbackPresenter.CameraShakeOffset;
            followCamera.position = Vector3.Lerp(followCamera.position, desired,
                1f - Mathf.Exp(-cameraFollowSpeed * Time.unscaledDeltaTime));
            // Third person looks at a point 20 units ahead of the focus, which keeps the shoulder
            // offset aimed at the same spot. First person uses the raw camera rotation.
            Quaternion lookAtTarget = Quaternion.LookRotation((focus + forward * 20f - followCamera.position).normalized, Vector3.up);
            followCamera.rotation = Quaternion.Slerp(lookAtTarget, cameraRotation, cameraModeBlend);
            if (viewCamera == null) viewCamera = followCamera.GetComponent<Camera>();
            if (viewCamera != null)
            {
                // Example: third-person aiming targets 65. A full slide adds 6, giving 71, and the
                // camera eases toward that value at rate 10.
                float targetFov = Mathf.Lerp(isAiming ? thirdPersonFieldOfView - 7f : thirdPersonFieldOfView,
                    firstPersonFieldOfView, cameraModeBlend) +
                    slideFieldOfViewBoost * slideCameraBlend;
                viewCamera.fieldOfView = Mathf.Lerp(viewCamera.fieldOfView, targetFov,
                    1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
            }
            // The player's own mesh is hidden once the blend passes 0.88, so it is not drawn over
            // the first-person view.
            if (playerRenderer != null) playerRenderer.enabled = cameraModeBlend < 0.88f;
            UpdateWeaponPose(cameraRotation, forward, right);
        }

        /// <summary>
        /// Builds a two-cube weapon with a muzzle marker once a player exists. It is safe to call
        /// repeatedly because it returns as soon as the rig exists.
        /// </summary>
        private void EnsureWeaponRig()
        {
            if (weaponRoot != null || player == null) return;
            playerRenderer = player.GetComponentInChildren<Renderer>();
            // Falls back through the listed shaders in turn. If none is found, the cubes keep
            // their default material.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ??
                            Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            Material material = shader != null ? new Material(shader)
            {
                name = "Solar Pulse Runtime Weapon",
                hideFlags = HideFlags.DontSave
            } : null;
            if (material != null)
            {
                Color weaponColor = new Color(0.12f, 0.85f, 1f);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", weaponColor);
                if (material.HasProperty("_Color")) material.SetColor("_Color", weaponColor);
            }
            GameObject rig = new GameObject("Solar Pulse Weapon Rig");
            // The rig is parented to this controller rather than the player. UpdateWeaponPose sets
            // its world pose every frame.
            rig.transform.SetParent(transform, false);
            weaponRoot = rig.transform;
            CreateWeaponPart("Solar Pulse Body", new Vector3(0f, 0f, 0.08f), new Vector3(0.28f, 0.22f, 0.55f), material);
            CreateWeaponPart("Solar Pulse Barrel", new Vector3(0f, 0.03f, 0.52f), new Vector3(0.11f, 0.11f, 0.65f), material);
            GameObject muzzle = new GameObject("Solar Pulse Muzzle");
            muzzle.transform.SetParent(weaponRoot, false);
            // The barrel centre sits at z 0.52 with length 0.65, so its tip is at 0.845. The
            // muzzle at 0.87 sits just in front of it.
            muzzle.transform.localPosition = new Vector3(0f, 0.03f, 0.87f);
            weaponMuzzle = muzzle.transform;
        }

        /// <summary>
        /// Creates one cosmetic cube under weaponRoot. Its collider is destroyed so the cube takes
        /// no part in physics or raycasts.
        /// </summary>
        private void CreateWeaponPart(string name, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(weaponRoot, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            Collider collider = part.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Blends the weapon between a hip position beside the player and a position offset from
        /// the camera, using the camera rotation for both.
        /// </summary>
        private void UpdateWeaponPose(Quaternion cameraRotation, Vector3 forward, Vector3 right)
        {
            EnsureWeaponRig();
            if (weaponRoot == null || player == null || followCamera == null) return;
            Vector3 thirdPersonPosition = player.position + Vector3.up * 1.28f + player.right * 0.42f + player.forward * 0.40f;
            Vector3 firstPersonPosition = followCamera.position + right * 0.30f - cameraRotation * Vector3.up * 0.24f + forward * 0.52f;
            weaponRoot.position = Vector3.Lerp(thirdPersonPosition, firstPersonPosition, cameraModeBlend);
            weaponRoot.rotation = cameraRotation;
        }

        /// <summary>
        /// Lets the authority reset a defeated target on its clock, copies state into ECS, then
        /// handles manual fire. Fire input is ignored in smoke mode and blocked unless the player
        /// is aiming.
        /// </summary>
        private void UpdateCombat()
        {
            if (combatAuthority == null || !runtimeWorld.EntityManager.Exists(combatTargetEntity)) return;
            if (combatAuthority.TryReset(CurrentAuthorityTime()))
            {
                combatFeedback = "AUTHORITY: TARGET RESET";
                statusMessage = "Target reset; reacquire and fire.";
                RecordCombatTelemetry("target_reset", 0, default(RealmCombatDecisionCode),
                    combatAuthority.Target.CurrentHealth);
            }
            SyncCombatTarget();
            if (!string.IsNullOrEmpty(smokeOutputPath)) return;
            var mouse = Mouse.current;
            var gamepad = Gamepad.current;
            bool firePressed = (mouse != null && mouse.leftButton.wasPressedThisFrame) ||
                               (gamepad != null && gamepad.rightTrigger.wasPressedThisFrame);
            if (!firePressed) return;
            if (!isAiming)
            {
                statusMessage = "Hold right mouse or left trigger to aim before firing.";
                combatFeedback = "LOCAL: FIRE BLOCKED; AIM REQUIRED";
                return;
            }
            FireAtTarget(false);
        }

        /// <summary>
        /// Runs the enemy pulse cycle. A pulse starts when it is due and the player is in range,
        /// locks the player's position, telegraphs for a while, then resolves against the player's
        /// position at that later moment.
        /// </summary>
        private void UpdateEnemyAttack()
        {
            if (!string.IsNullOrEmpty(smokeOutputPath) || player == null || combatAuthority == null ||
                runtimeWorld == null || !runtimeWorld.IsCreated || !runtimeWorld.EntityManager.Exists(combatTargetEntity))
            {
                return;
            }
            double now = Time.unscaledTimeAsDouble;
            if (playerCombatState.Defeated)
            {
                if (feedbackPresenter != null) feedbackPresenter.EndEnemyTelegraph();
                enemyAttackTelegraphActive = false;
                if (now < playerRespawnAt) return;
                playerCombatState.Reset();
                // The respawn point keeps the current height and returns the player to the XZ
                // origin.
                player.position = new Vector3(0f, player.position.y, 0f);
                if (feedbackPresenter != null) feedbackPresenter.SetPlayerHealth(playerCombatState.CurrentHealth, playerCombatState.MaximumHealth);
                statusMessage = "Player integrity restored; target reacquired.";
                combatFeedback = "LOCAL COMBAT: PLAYER RESPAWNED";
                nextEnemyAttackAt = now + enemyAttackIntervalSeconds;
                playerRespawnAt = double.PositiveInfinity;
                return;
            }
            var target = combatAuthority.Target;
            if (target.Defeated)
            {
                if (feedbackPresenter != null) feedbackPresenter.EndEnemyTelegraph();
                enemyAttackTelegraphActive = false;
                nextEnemyAttackAt = now + enemyAttackIntervalSeconds;
                return;
            }
            Vector3 targetPosition = ReadTargetPosition();
            if (!enemyAttackTelegraphActive)
            {
                // The pulse waits until it is due and the player is within enemyAttackRange of the
                // target, 60 units by default.
                if (now < nextEnemyAttackAt || Vector3.Distance(player.position, targetPosition) > enemyAttackRange) return;
                enemyAttackTelegraphActive = true;
                // The impact point is frozen here, so moving farther than the dodge radius before
                // the pulse resolves is what avoids the hit.
                enemyLockedAimPosition = player.position;
                enemyAttackStartedAt = now;
                enemyAttackResolvesAt = now + enemyAttackTelegraphSeconds;
                statusMessage = "Incoming target pulse; move away from the locked impact point.";
                combatFeedback = "ENEMY: PULSE CHARGING";
                RecordCombatTelemetry("enemy_pulse_telegraph", 0, RealmCombatDecisionCode.AcceptedHit, playerCombatState.CurrentHealth);
            }
            double duration = Math.Max(0.01d, enemyAttackResolvesAt - enemyAttackStartedAt);
            // Example: 0.4 seconds into a 0.8-second telegraph gives progress 0.5. The 0.01 floor
            // avoids dividing by zero.
            float progress = Mathf.Clamp01((float)((now - enemyAttackStartedAt) / duration));
            if (feedbackPresenter != null)
            {
                feedbackPresenter.PresentEnemyTelegraph(
                    targetPosition + Vector3.up * 0.6f,
                    enemyLockedAimPosition,
                    progress);
            }
            if (now < enemyAttackResolvesAt) return;
            enemyAttackTelegraphActive = false;
            if (feedbackPresenter != null) feedbackPresenter.EndEnemyTelegraph();
            RealmEnemyPulseResult result = playerCombatState.ResolvePulse(enemyLockedAimPosition,
                player.position, enemyPulseDodgeRadius, enemyPulseDamage);
            if (result.Hit)
            {
                if (feedbackPresenter != null)
                {
                    feedbackPresenter.PresentPlayerDamage(targetPosition, result.Damage, result.Defeated);
                    feedbackPresenter.SetPlayerHealth(result.CurrentHealth, playerCombatState.MaximumHealth);
                }
                combatFeedback = result.Defeated ? "ENEMY: PLAYER DEFEATED" : "ENEMY HIT: -" + result.Damage;
                statusMessage = result.Defeated ? "Player integrity depleted; local respawn in 2 seconds." : "You were hit; move after the lock appears to dodge the next pulse.";
                // After a defeat, MovePlayer freezes the player and UpdateEnemyAttack respawns
                // them 2 seconds later.
                if (result.Defeated) playerRespawnAt = now + 2d;
                RecordCombatTelemetry("enemy_pulse_hit", 0, RealmCombatDecisionCode.AcceptedHit, result.CurrentHealth);
            }
            else
            {
                if (feedbackPresenter != null) feedbackPresenter.PresentDodge();
                combatFeedback = "ENEMY: PULSE DODGED";
                statusMessage = "Dodge confirmed; return fire while the target recovers.";
                RecordCombatTelemetry("enemy_pulse_dodged", 0, RealmCombatDecisionCode.AcceptedMiss, result.CurrentHealth);
            }
            nextEnemyAttackAt = now + enemyAttackIntervalSeconds;
        }

        /// <summary>
        /// Counts down the hit flash and punch timers, then copies their effect into ECS through
        /// SyncCombatTarget.
        /// </summary>
        private void UpdateTargetPresentation()
        {
            if (targetFlashRemaining > 0f) targetFlashRemaining -= Time.unscaledDeltaTime;
            if (targetPunchRemaining > 0f) targetPunchRemaining -= Time.unscaledDeltaTime;
            SyncCombatTarget();
        }

        /// <summary>
        /// Fires one shot from 1.4 units above the player. Smoke mode aims straight at the target,
        /// and interactive mode aims along the camera. A community-world hit ends the shot there;
        /// otherwise a local prediction draws the tracer and the authority decides the result.
        /// </summary>
        private void FireAtTarget(bool deterministicSmokeAim)
        {
            if (combatAuthority == null || player == null || followCamera == null ||
                runtimeWorld == null || !runtimeWorld.IsCreated || !runtimeWorld.EntityManager.Exists(combatTargetEntity))
            {
                return;
            }
            fireSequence++;
            clientTick++;
            Vector3 targetPosition = ReadTargetPosition();
            Vector3 origin = player.position + Vector3.up * 1.4f;
            Vector3 direction = deterministicSmokeAim
                ? (targetPosition - origin).normalized
                : followCamera.forward.normalized;
            if (!deterministicSmokeAim)
            {
                if (communityWorld == null) communityWorld = GetComponent<RealmCommunityWorldController>();
                if (communityWorld != null &&
                    communityWorld.TryFire(origin, direction, combatTuning.MaximumRange, out var communityHit))
                {
                    Vector3 muzzle = weaponMuzzle != null ? weaponMuzzle.position : origin;
                    if (feedbackPresenter != null)
                    {
                        feedbackPresenter.PresentWeaponFire(muzzle, communityHit.Position, true);
                        feedbackPresenter.PresentTargetHit(communityHit.Position, communityHit.Damage, communityHit.Defeated);
                        feedbackPresenter.SetTargetState(communityHit.Position, communityHit.Health, communityHit.MaximumHealth, communityHit.Defeated);
                    }
                    acceptedHits++;
                    if (communityHit.Defeated) targetDefeats++;
                    combatFeedback = communityHit.Defeated ? "LOCAL AUTHORITY: COMMUNITY ENEMY DEFEATED" : "LOCAL AUTHORITY: COMMUNITY ENEMY HIT -" + communityHit.Damage;
                    statusMessage = communityHit.Defeated ? "Enemy defeated; approach and press E to claim its loot." : "Hit confirmed on a community encounter enemy.";
                    RecordCombatTelemetry("community_enemy_hit", fireSequence, RealmCombatDecisionCode.AcceptedHit, communityHit.Health);
                    return;
                }
            }
            // The prediction only shapes the tracer and feedback text. The counters follow the
            // authority result applied below.
            bool predictedHit = LocalRealmCombatAuthority.TryRaySphereIntersection(origin, direction,
                targetPosition, combatTuning.TargetRadius, combatTuning.MaximumRange, out float predictedDistance);
            // A miss draws the tracer out to the maximum range along the shot direction.
            Vector3 predictedEnd = origin + direction * (predictedHit ? predictedDistance : combatTuning.MaximumRange);
            Vector3 muzzlePosition = weaponMuzzle != null ? weaponMuzzle.position : origin;
            if (!deterministicSmokeAim && feedbackPresenter != null) feedbackPresenter.PresentWeaponFire(muzzlePosition, predictedEnd, predictedHit);
            combatFeedback = predictedHit ? "LOCAL: PREDICTED HIT" : "LOCAL: PREDICTED MISS";
            RecordCombatTelemetry(predictedHit ? "predicted_hit" : "predicted_miss", fireSequence,
                predictedHit ? RealmCombatDecisionCode.AcceptedHit : RealmCombatDecisionCode.AcceptedMiss,
                combatAuthority.Target.CurrentHealth);

            // The request carries the sequence, tick, authority time and current geometry.
            // Obstruction is always reported as false here.
            var result = combatAuthority.Submit(new RealmFireRequest(
                playerId: 1, sequence: fireSequence, clientTick: clientTick,
                targetId: combatAuthority.Target.TargetId, authorityTimeSeconds: CurrentAuthorityTime(),
                origin: origin, direction: direction, playerReferencePosition: player.position,
                targetPosition: targetPosition, obstructed: false));
            ApplyCombatResult(result);
        }

        /// <summary>
        /// Turns an authority result into counters, text and hit timers. Rejections, misses and
        /// hits are counted separately, and every result is logged and synced.
        /// </summary>
        private void ApplyCombatResult(RealmFireResult result)
        {
            if (!result.Accepted)
            {
                rejectedShots++;
                combatFeedback = "AUTHORITY REJECTED: " + result.Code;
                statusMessage = "Shot rejected deterministically; see the authority reason.";
            }
            else if (!result.Hit)
            {
                acceptedMisses++;
                combatFeedback = "AUTHORITY: MISS CONFIRMED";
                statusMessage = "Miss confirmed; adjust the reticle and fire again.";
            }
            else
            {
                acceptedHits++;
                // A defeating hit gets longer flash and punch timers than a normal hit.
                targetFlashRemaining = result.Target.Defeated ? 0.35f : 0.16f;
                targetPunchRemaining = result.Target.Defeated ? 0.4f : 0.18f;
                combatFeedback = result.Target.Defeated ? "AUTHORITY: TARGET DEFEATED" : "AUTHORITY: HIT -" + result.Damage;
                statusMessage = result.Target.Defeated
                    ? "Combat loop complete; the Arcade reward remains visible and unchanged."
                    : "Hit confirmed; maintain aim and cadence.";
                if (result.Target.Defeated) targetDefeats++;
                if (string.IsNullOrEmpty(smokeOutputPath) && feedbackPresenter != null)
                {
                    feedbackPresenter.PresentTargetHit(ReadTargetPosition(), result.Damage, result.Target.Defeated);
                }
            }
            RecordCombatTelemetry("authority_result", result.RequestSequence, result.Code, result.Target.CurrentHealth);
            SyncCombatTarget();
        }

        /// <summary>
        /// Mirrors the authority's target snapshot into the ECS target, scale and colour components
        /// and into both presenters. It is called several times per frame and returns silently
        /// until the target exists.
        /// </summary>
        private void SyncCombatTarget()
        {
            if (combatAuthority == null || runtimeWorld == null || !runtimeWorld.IsCreated ||
                !runtimeWorld.EntityManager.Exists(combatTargetEntity))
            {
                return;
            }
            var snapshot = combatAuthority.Target;
            var em = runtimeWorld.EntityManager;
            em.SetComponentData(combatTargetEntity, new RealmCombatTarget
            {
                TargetId = snapshot.TargetId,
                MaxHealth = snapshot.MaxHealth,
                CurrentHealth = snapshot.CurrentHealth,
                Revision = snapshot.Revision,
                Defeated = snapshot.Defeated ? (byte)1 : (byte)0
            });
            LocalTransform transform = em.GetComponentData<LocalTransform>(combatTargetEntity);
            // Example: with 0.09 seconds of punch left, the ratio is 0.5, so the scale becomes 2.2
            // × (1 + sin(π/2) × 0.18) ≈ 2.60. A 0.4-second punch clamps to 1, where sin(π) = 0, so
            // it stays flat until the timer drops below 0.18.
            float punch = targetPunchRemaining > 0f
                ? 1f + Mathf.Sin(Mathf.Clamp01(targetPunchRemaining / 0.18f) * Mathf.PI) * 0.18f
                : 1f;
            transform.Scale = snapshot.Defeated ? 0.35f : 2.2f * punch;
            em.SetComponentData(combatTargetEntity, transform);
            if (em.HasComponent<RealmCombatTargetBaseColor>(combatTargetEntity))
            {
                // Defeated targets turn dark, a live flash shows white, and otherwise the target
                // is amber.
                float4 color = snapshot.Defeated ? new float4(0.22f, 0.05f, 0.14f, 1) :
                    targetFlashRemaining > 0f ? new float4(1, 1, 1, 1) : new float4(1, 0.72f, 0.08f, 1);
                em.SetComponentData(combatTargetEntity, new RealmCombatTargetBaseColor { Value = color });
            }
            if (targetPresentation != null)
            {
                targetPresentation.Present(ReadTargetPosition(), snapshot.CurrentHealth,
                    snapshot.MaxHealth, snapshot.Defeated, targetFlashRemaining);
            }
            if (feedbackPresenter != null)
            {
                feedbackPresenter.SetTargetState(ReadTargetPosition(), snapshot.CurrentHealth, snapshot.MaxHealth, snapshot.Defeated);
            }
        }

        /// <summary>
        /// Creates the target presentation once and turns off the entity's MaterialMeshInfo, so the
        /// ECS renderer skips its mesh.
        /// </summary>
        private void EnsureCombatTargetPresentation()
        {
            if (targetPresentation == null) targetPresentation = RealmCombatTargetPresentation.Create();
            if (runtimeWorld != null && runtimeWorld.IsCreated && runtimeWorld.EntityManager.Exists(combatTargetEntity) &&
                runtimeWorld.EntityManager.HasComponent<MaterialMeshInfo>(combatTargetEntity))
            {
                // The gameplay target must not draw as a white placeholder cube.
                runtimeWorld.EntityManager.SetComponentEnabled<MaterialMeshInfo>(combatTargetEntity, false);
            }
        }

        /// <summary>
        /// Has no checks, so callers must confirm that the world and target entity exist first.
        /// </summary>
        private Vector3 ReadTargetPosition()
        {
            return runtimeWorld.EntityManager.GetComponentData<LocalTransform>(combatTargetEntity).Position;
        }

        /// <summary>
        /// Creates and disposes a query every frame. It keeps the last value unless exactly one
        /// stats entity exists.
        /// </summary>
        private void ReadPopulationStats()
        {
            if (runtimeWorld == null || !runtimeWorld.IsCreated) return;
            var query = runtimeWorld.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<RealmPopulationStats>());
            try
            {
                if (query.CalculateEntityCount() == 1)
                    populationStats = query.GetSingleton<RealmPopulationStats>();
            }
            finally { query.Dispose(); }
        }

        /// <summary>
        /// Submits the fixed award envelope to the local projection. The imported flag is set only
        /// when the projection total equals the clamped amount, so a projection already holding
        /// other awards leaves it false.
        /// </summary>
        public LocalProjectionDecision ApplyLocalArcadeHandoff()
        {
            var decision = projection.Apply(new LocalSolarPlasmaAwardEnvelope(
                ArcadeAwardId, ArcadeTicketId,
                System.Math.Max(1L, localAwardAmountRaw),
                "arcade-ads-003-accepted-mmo-045a", "ads003-hqa003-pass-local", true));
            arcadeHandoffApplied = decision.Success &&
                decision.Snapshot.RawSolarPlasma == System.Math.Max(1L, localAwardAmountRaw);
            statusMessage = decision.Success
                ? "Accepted ADS-003 handoff projected locally; acquire the combat target."
                : "Arcade handoff rejected: " + decision.ErrorCode;
            return decision;
        }

        /// <summary>
        /// Same as ApplyLocalArcadeHandoff, under another name.
        /// </summary>
        public LocalProjectionDecision ApplyLocalDemoAward()
        {
            return ApplyLocalArcadeHandoff();
        }

        /// <summary>
        /// Draws the immediate-mode status panel. Without an authority, a default snapshot with
        /// TargetId 0 shows as LOADING.
        /// </summary>
        private void OnGUI()
        {
            var snapshot = projection.GetSnapshot();
            var target = combatAuthority != null ? combatAuthority.Target : new RealmCombatTargetSnapshot();
            var pos = player != null ? player.position : Vector3.zero;
            float width = Mathf.Min(460f, Screen.width * 0.52f);
            GUILayout.BeginArea(new Rect(12f, 20f, width, 580f), GUI.skin.box);
            GUILayout.Label("NANORES MMO: ENCLAVE RESTORATION | MMO-046A");
            GUILayout.Label("LOCAL SANDBOX; IN-PROCESS AUTHORITY; NON-CANONICAL ECONOMY");
            if (GraphicsSettings.currentRenderPipeline == null)
            {
                GUILayout.Label("RENDER BLOCKER: Run NanoRes > DOTS > Configure MMO URP Forward Plus");
            }
            GUILayout.Space(8f);
            GUILayout.Label("Position: " + pos.x.ToString("F1") + ", " + pos.z.ToString("F1"));
            GUILayout.Label("DOTS combat anchors: " + populationStats.Total +
                            " | Stress proxies: DISABLED");
            GUILayout.Space(8f);
            GUILayout.Label("Target: " + (target.TargetId == 0u ? "LOADING" :
                target.Defeated ? "DEFEATED" : "ACTIVE"));
            GUILayout.Label("Target health: " + target.CurrentHealth + " / " + target.MaxHealth);
            GUILayout.Label("Weapon: SOLAR PULSE | Damage: " + combatTuning.DamagePerHit +
                            " | Cadence: " + combatTuning.MinimumFireIntervalSeconds.ToString("F2") + "s");
            GUILayout.Label("Hits: " + acceptedHits + " | Misses: " + acceptedMisses +
                            " | Rejected: " + rejectedShots);
            GUILayout.Label("Player integrity: " + (playerCombatState != null ? playerCombatState.CurrentHealth : 0) + " / " + (playerCombatState != null ? playerCombatState.MaximumHealth : 100));
            GUILayout.Label("Camera: " + (cameraMode == RealmCameraMode.FirstPerson ? "FIRST PERSON" : "TIGHT THIRD PERSON"));
            string locomotionState = isSliding ? "SLIDING" : !isGrounded ?
                (verticalVelocity > 0f ? "JUMPING" : "FALLING") :
                Time.unscaledTimeAsDouble < landingFeedbackUntil ? "LANDED" : "GROUNDED";
            GUILayout.Label("Locomotion: " + locomotionState + " | Speed: " +
                            movementVelocity.magnitude.ToString("F1"));
            GUILayout.Label(combatFeedback);
            GUILayout.Space(8f);
            GUILayout.Label("ADS-003 Solar Plasma projection: " + snapshot.RawSolarPlasma);
            GUILayout.Label("Applied Arcade receipts: " + snapshot.AppliedAwards + " | Canonical: NO");
            bool previousGuiEnabled = GUI.enabled;
            // The import button is disabled after a successful import. The previous GUI.enabled
            // value is restored so later controls stay active.
            GUI.enabled = !arcadeHandoffApplied;
            if (GUILayout.Button(arcadeHandoffApplied ? "ADS-003 Receipt Imported" :
                                 "Import Accepted ADS-003 Receipt (+" + localAwardAmountRaw + ")"))
            {
                ApplyLocalArcadeHandoff();
            }
            GUI.enabled = previousGuiEnabled;
            GUILayout.Space(8f);
            GUILayout.Label("Move: WASD / left stick | Sprint: Shift / left-stick click");
            GUILayout.Label("Jump: Space / gamepad A or Cross | Slide while sprinting: C, Left Ctrl / B or Circle");
            GUILayout.Label("Aim: Right Mouse / left trigger | Fire: Left Mouse / right trigger");
            GUILayout.Label("Switch FPS/TPS: V / gamepad Y or Triangle");
            GUILayout.Label("Interact, loot, gather, contribute: E / gamepad X");
            GUILayout.Label("Enemy pulse: move after the warning beam locks to dodge");
            GUILayout.Label(statusMessage);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Smoke driver. It waits for population stats and an authority, imports the award once,
        /// then fires at frames 20, 40, 60, 80 and 100. At frame 300 it writes the report and
        /// quits.
        /// </summary>
        private void UpdateSmoke()
        {
            if (string.IsNullOrEmpty(smokeOutputPath) || populationStats.Total <= 0 || combatAuthority == null) return;
            if (!smokeAwardApplied)
            {
                smokeAwardApplied = true;
                ApplyLocalArcadeHandoff();
            }
            smokeFrames++;
            // The shot condition reads smokeShots before the increment: shot 0 needs frame 20,
            // shot 1 needs frame 40, and so on, up to five shots.
            if (smokeShots < 5 && smokeFrames >= 20 + smokeShots * 20)
            {
                smokeShots++;
                FireAtTarget(true);
            }
            if (smokeFrames < 300) return;

            var snapshot = projection.GetSnapshot();
            var result = new SmokeResult
            {
                Project = "MMO", Sprint = "MMO-045A",
                EntityCount = populationStats.Total,
                SolarPlasmaProjectionRaw = snapshot.RawSolarPlasma,
                AppliedAwards = snapshot.AppliedAwards,
                AcceptedHits = acceptedHits, AcceptedMisses = acceptedMisses,
                RejectedShots = rejectedShots, TargetDefeats = targetDefeats,
                TargetHealth = combatAuthority.Target.CurrentHealth,
                CombatTelemetryEvents = combatTelemetry.Count,
                SampleFrames = smokeFrames,
                UnityVersion = Application.unityVersion,
                GraphicsDeviceName = SystemInfo.graphicsDeviceName,
                TimestampUtc = DateTime.UtcNow.ToString("O")
            };
            string directory = Path.GetDirectoryName(smokeOutputPath);
            // Creates the report directory when the path has one. A bare file name is written to
            // the working directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(smokeOutputPath, JsonUtility.ToJson(result, true));
            // The run passes when there is exactly one stats entity, the projection equals the
            // configured award, one award was applied, at least five hits landed and at least one
            // defeat occurred.
            bool passed = result.EntityCount == 1 && result.SolarPlasmaProjectionRaw == localAwardAmountRaw &&
                          result.AppliedAwards == 1 && result.AcceptedHits >= 5 && result.TargetDefeats >= 1;
            Debug.Log("NANORES_MMO_045A_SMOKE_COMPLETE passed=" + passed +
                      " entities=" + result.EntityCount + " hits=" + result.AcceptedHits +
                      " defeats=" + result.TargetDefeats);
            Application.Quit(passed ? 0 : 1);
        }

        /// <summary>
        /// Example in smoke mode: shots at frames 20 and 40 are stamped 0.333 and 0.667 seconds, so
        /// the five shots are one third of a second apart.
        /// </summary>
        private double CurrentAuthorityTime()
        {
            // Smoke mode is frame-paced and intentionally independent of Unity's
            // realtime clock, so its five commands deterministically cross the
            // weapon cadence. Interactive gameplay still uses Time.
            return string.IsNullOrEmpty(smokeOutputPath)
                ? Time.unscaledTimeAsDouble
                : smokeFrames / 60d;
        }

        /// <summary>
        /// Stamps the event with Unity's frame count and stores the decision code as its enum name.
        /// </summary>
        private void RecordCombatTelemetry(string type, ulong requestSequence,
            RealmCombatDecisionCode code, int health)
        {
            combatTelemetry.Add(new CombatTelemetryEvent
            {
                Type = type,
                Frame = Time.frameCount,
                RequestSequence = requestSequence,
                DecisionCode = code.ToString(),
                TargetHealth = health
            });
        }

        /// <summary>
        /// Returns the rest of the first argument that starts with the prefix, ignoring case, or
        /// null if none does. An argument with nothing after "=" yields an empty string, which the
        /// smoke checks treat as off.
        /// </summary>
        private static string ReadArgument(string prefix)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return arguments[i].Substring(prefix.Length);
            }
            return null;
        }
    }
}
