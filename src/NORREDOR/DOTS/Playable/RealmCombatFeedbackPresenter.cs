/*
 * Turns combat events into short-lived visuals, sound, gamepad rumble and an IMGUI HUD. Callers
 * push state through SetTargetState and SetPlayerHealth, and report one-off events through the
 * Present methods. Each Present method first calls EnsureResources, which builds the pooled lines,
 * spheres, audio source and generated clips on first use, then only arms timers and activates
 * pooled objects. Update counts those timers down in unscaled time, animates the objects and hides
 * them at zero, while OnGUI draws bars, reticle, labels and vignette from the same fields. Outside
 * code reads RecoilPitch and CameraShakeOffset to disturb the camera.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NORREDOR.DOTS.Playable
{
    public sealed class RealmCombatFeedbackPresenter : MonoBehaviour
    {
        /// <summary>
        /// Pool sizes for the ring buffers below; once every slot is busy, the oldest slot is
        /// overwritten rather than growing the pool.
        /// </summary>
        private const int TracerPoolSize = 10;
        private const int ImpactPoolSize = 10;
        private const int DamageLabelPoolSize = 8;

        /// <summary>
        /// Parallel to tracerTimes by index; a slot with time above zero is visible and still
        /// shrinking.
        /// </summary>
        private readonly LineRenderer[] tracers = new LineRenderer[TracerPoolSize];
        private readonly float[] tracerTimes = new float[TracerPoolSize];
        /// <summary>
        /// Impact pulses use parallel arrays indexed alike; impactDurations lets Update turn
        /// remaining time into a growth phase.
        /// </summary>
        private readonly Transform[] impactPulses = new Transform[ImpactPoolSize];
        private readonly Renderer[] impactRenderers = new Renderer[ImpactPoolSize];
        private readonly float[] impactTimes = new float[ImpactPoolSize];
        private readonly float[] impactDurations = new float[ImpactPoolSize];
        private readonly float[] impactSizes = new float[ImpactPoolSize];
        /// <summary>
        /// Structs, so every slot starts with Remaining 0 and counts as free.
        /// </summary>
        private readonly DamageLabel[] damageLabels = new DamageLabel[DamageLabelPoolSize];
        /// <summary>
        /// One block is cleared and refilled for each impact, so each sphere gets its own color
        /// while all keep sharing impactMaterial.
        /// </summary>
        private readonly MaterialPropertyBlock impactPropertyBlock = new MaterialPropertyBlock();

        private Transform viewCamera;
        private LineRenderer enemyTelegraph;
        private Transform muzzleFlash;
        private Renderer muzzleFlashRenderer;
        private Material tracerMaterial;
        private Material impactMaterial;
        private Material dangerMaterial;
        private AudioSource audioSource;
        private AudioClip fireClip;
        private AudioClip hitClip;
        private AudioClip defeatClip;
        private AudioClip playerDamageClip;
        private AudioClip dodgeClip;

        /// <summary>
        /// Stays at 100 of 100 until SetPlayerHealth is called.
        /// </summary>
        private int playerHealth = 100;
        private int playerMaxHealth = 100;
        private Vector3 targetPosition;
        private int targetHealth;
        private int targetMaxHealth;
        private bool targetDefeated;
        private bool enemyIncoming;

        /// <summary>
        /// Each timer holds seconds left; zero or below means the effect is off.
        /// </summary>
        private float muzzleFlashTime;
        private float hitMarkerTime;
        private float damageVignetteTime;
        private float damageDirectionTime;
        private float dodgeTime;
        private float recoilPitch;
        private float cameraShakeTime;
        private float cameraShakeMagnitude;
        private float hapticTime;

        private GUIStyle centeredStyle;
        /// <summary>
        /// Each cursor is the next slot to overwrite in its pool.
        /// </summary>
        private int tracerCursor;
        private int impactCursor;
        private int damageLabelCursor;

        /// <summary>
        /// Rises 1.15 per shot, capped at 4.2, and Update pulls it to 0 at 12 per second, so a full
        /// 4.2 clears in 0.35 s.
        /// </summary>
        public float RecoilPitch { get { return recoilPitch; } }
        /// <summary>
        /// Recomputed every Update; zero whenever no shake is running.
        /// </summary>
        public Vector3 CameraShakeOffset { get; private set; }

        /// <summary>
        /// Without a camera, OnGUI skips the target bar and floating labels, and the incoming
        /// tracer collapses onto its source.
        /// </summary>
        public void Initialize(Transform cameraTransform)
        {
            viewCamera = cameraTransform;
        }

        /// <summary>
        /// Only stores a snapshot; OnGUI draws it and PresentPlayerDamage uses the position as its
        /// label anchor.
        /// </summary>
        public void SetTargetState(Vector3 position, int currentHealth, int maximumHealth, bool defeated)
        {
            targetPosition = position;
            targetHealth = currentHealth;
            targetMaxHealth = maximumHealth;
            targetDefeated = defeated;
        }

        public void SetPlayerHealth(int currentHealth, int maximumHealth)
        {
            playerHealth = currentHealth;
            playerMaxHealth = maximumHealth;
        }

        /// <summary>
        /// A predicted hit gets a brighter cyan tracer. Rapid shots raise recoil 1.15, 2.3, 3.45,
        /// then stop at 4.2.
        /// </summary>
        public void PresentWeaponFire(Vector3 muzzlePosition, Vector3 endPosition, bool predictedHit)
        {
            // muzzleFlash, the tracer pool and audioSource are null until this runs, so it must
            // come first.
            EnsureResources();
            ShowTracer(muzzlePosition, endPosition, predictedHit ? new Color(0.25f, 1.0f, 1.0f) : new Color(0.55f, 0.8f, 1.0f));
            muzzleFlash.position = muzzlePosition;
            muzzleFlash.gameObject.SetActive(true);
            muzzleFlashTime = 0.07f;
            recoilPitch = Mathf.Min(4.2f, recoilPitch + 1.15f);
            Shake(0.055f, 0.08f);
            audioSource.PlayOneShot(fireClip, 0.68f);
            SetHaptics(0.08f, 0.12f, 0.07f);
        }

        /// <summary>
        /// The defeated flag switches every value to the larger case: bigger gold impact, DEFEATED
        /// text, longer hit marker, stronger shake and rumble.
        /// </summary>
        public void PresentTargetHit(Vector3 position, int damage, bool defeated)
        {
            EnsureResources();
            ShowImpact(position, defeated ? 1.3f : 0.68f, defeated ? new Color(1f, 0.75f, 0.15f) : Color.white);
            AddDamageLabel(position + Vector3.up * 1.45f, defeated ? "DEFEATED" : "-" + damage, defeated ? new Color(1f, 0.75f, 0.15f) : Color.white);
            hitMarkerTime = defeated ? 0.32f : 0.16f;
            Shake(defeated ? 0.13f : 0.075f, defeated ? 0.2f : 0.1f);
            audioSource.PlayOneShot(defeated ? defeatClip : hitClip, defeated ? 0.9f : 0.7f);
            SetHaptics(defeated ? 0.32f : 0.12f, defeated ? 0.5f : 0.24f, defeated ? 0.18f : 0.08f);
        }

        /// <summary>
        /// progress runs from 0 to 1; Mathf.Lerp clamps it, so values outside that range hold the
        /// end width and color. The banner set by enemyIncoming stays up until EndEnemyTelegraph.
        /// </summary>
        public void PresentEnemyTelegraph(Vector3 origin, Vector3 lockedAimPosition, float progress)
        {
            EnsureResources();
            enemyIncoming = true;
            enemyTelegraph.gameObject.SetActive(true);
            enemyTelegraph.SetPosition(0, origin);
            // Aim point raised 1.1 units before the line is drawn to it.
            enemyTelegraph.SetPosition(1, lockedAimPosition + Vector3.up * 1.1f);
            enemyTelegraph.startWidth = Mathf.Lerp(0.025f, 0.14f, progress);
            enemyTelegraph.endWidth = Mathf.Lerp(0.01f, 0.07f, progress);
            Color color = Color.Lerp(new Color(1f, 0.75f, 0.05f), new Color(1f, 0.08f, 0.02f), progress);
            enemyTelegraph.startColor = color;
            enemyTelegraph.endColor = color;
        }

        /// <summary>
        /// Checks for null because this can run before EnsureResources has made the telegraph line.
        /// </summary>
        public void EndEnemyTelegraph()
        {
            enemyIncoming = false;
            if (enemyTelegraph != null)
            {
                enemyTelegraph.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The label is anchored above the stored target position, not above the player, and the
        /// red tracer runs from the source to the camera.
        /// </summary>
        public void PresentPlayerDamage(Vector3 sourcePosition, int damage, bool defeated)
        {
            EnsureResources();
            damageVignetteTime = defeated ? 0.8f : 0.45f;
            damageDirectionTime = 0.8f;
            AddDamageLabel(targetPosition + Vector3.up * 2.25f, "ENEMY HIT " + damage, new Color(1f, 0.25f, 0.15f));
            ShowTracer(sourcePosition, viewCamera != null ? viewCamera.position : sourcePosition, new Color(1f, 0.12f, 0.04f));
            Shake(defeated ? 0.28f : 0.2f, defeated ? 0.42f : 0.28f);
            audioSource.PlayOneShot(playerDamageClip, defeated ? 1f : 0.78f);
            SetHaptics(defeated ? 0.65f : 0.42f, defeated ? 0.42f : 0.25f, defeated ? 0.4f : 0.22f);
        }

        public void PresentDodge()
        {
            EnsureResources();
            dodgeTime = 0.55f;
            audioSource.PlayOneShot(dodgeClip, 0.55f);
        }

        /// <summary>
        /// All countdowns use unscaled time, so the feedback keeps playing and expiring while
        /// Time.timeScale is 0.
        /// </summary>
        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            recoilPitch = Mathf.MoveTowards(recoilPitch, 0f, 12f * dt);
            hitMarkerTime = Mathf.Max(0f, hitMarkerTime - dt);
            damageVignetteTime = Mathf.Max(0f, damageVignetteTime - dt);
            damageDirectionTime = Mathf.Max(0f, damageDirectionTime - dt);
            dodgeTime = Mathf.Max(0f, dodgeTime - dt);

            // Scale shrinks from 0.36 to 0.08 over 0.07 s; halfway, at 0.035 s left, it is 0.22.
            if (muzzleFlashTime > 0f)
            {
                muzzleFlashTime -= dt;
                float phase = Mathf.Clamp01(muzzleFlashTime / 0.07f);
                muzzleFlash.localScale = Vector3.one * Mathf.Lerp(0.08f, 0.36f, phase);
                if (muzzleFlashTime <= 0f)
                {
                    muzzleFlash.gameObject.SetActive(false);
                }
            }

            // Slots whose time is spent are skipped, which also covers empty slots before
            // EnsureResources has filled the array.
            for (int index = 0; index < tracers.Length; index++)
            {
                if (tracerTimes[index] <= 0f)
                {
                    continue;
                }

                tracerTimes[index] -= dt;
                // Width fades linearly with time left: at 0.055 s of 0.11 s both widths are half
                // their start values.
                float alpha = Mathf.Clamp01(tracerTimes[index] / 0.11f);
                tracers[index].startWidth = 0.035f * alpha;
                tracers[index].endWidth = 0.012f * alpha;
                if (tracerTimes[index] <= 0f)
                {
                    tracers[index].gameObject.SetActive(false);
                }
            }

            for (int index = 0; index < impactPulses.Length; index++)
            {
                if (impactTimes[index] <= 0f)
                {
                    continue;
                }

                impactTimes[index] -= dt;
                // Phase rises from 0 to 1, so the sphere grows; a 1.3 impact at half time is 1.3 ×
                // Lerp(0.2, 1, 0.5) = 0.78.
                float phase = 1f - Mathf.Clamp01(impactTimes[index] / impactDurations[index]);
                impactPulses[index].localScale = Vector3.one * impactSizes[index] * Mathf.Lerp(0.2f, 1f, phase);
                if (impactTimes[index] <= 0f)
                {
                    impactPulses[index].gameObject.SetActive(false);
                }
            }

            for (int index = 0; index < damageLabels.Length; index++)
            {
                if (damageLabels[index].Remaining <= 0f)
                {
                    continue;
                }

                // Indexes the array directly because DamageLabel is a struct; changing a local
                // copy would not persist. Over its 0.7 s a label rises 0.56 units.
                damageLabels[index].Remaining -= dt;
                damageLabels[index].Position += Vector3.up * dt * 0.8f;
            }

            if (cameraShakeTime > 0f)
            {
                cameraShakeTime -= dt;
                // Strength fades over the last 0.25 s, so a short shake starts reduced: 0.08 s
                // gives a factor of 0.32.
                float magnitude = cameraShakeMagnitude * Mathf.Clamp01(cameraShakeTime / 0.25f);
                CameraShakeOffset = UnityEngine.Random.insideUnitSphere * magnitude;
            }
            else
            {
                CameraShakeOffset = Vector3.zero;
                // Clearing the magnitude lets the next Shake start from the new value instead of
                // keeping an old peak through Mathf.Max.
                cameraShakeMagnitude = 0f;
            }

            // Rumble keeps the last speeds until the timer runs out, then ResetHaptics stops the
            // motors.
            if (hapticTime > 0f)
            {
                hapticTime -= dt;
                if (hapticTime <= 0f && Gamepad.current != null)
                {
                    Gamepad.current.ResetHaptics();
                }
            }
        }

        /// <summary>
        /// IMGUI can call this several times per frame for different events; it only reads state,
        /// and later draws land on top.
        /// </summary>
        private void OnGUI()
        {
            Camera cameraComponent = viewCamera != null ? viewCamera.GetComponent<Camera>() : null;
            DrawPlayerHealth();
            DrawReticle();
            DrawTargetHealth(cameraComponent);
            DrawDamageLabels(cameraComponent);
            DrawDamageVignette();
            if (enemyIncoming)
            {
                DrawCenteredLabel(Screen.height * 0.22f, "INCOMING SOLAR PULSE; MOVE TO DODGE", new Color(1f, 0.25f, 0.08f));
            }
            if (damageDirectionTime > 0f)
            {
                DrawCenteredLabel(Screen.height * 0.29f, "DAMAGE FROM TARGET", new Color(1f, 0.2f, 0.12f));
            }
            if (dodgeTime > 0f)
            {
                DrawCenteredLabel(Screen.height * 0.29f, "DODGED", new Color(0.25f, 1f, 1f));
            }
        }

        /// <summary>
        /// A maximum of zero or less gives an empty bar instead of dividing by zero. At 40 of 100
        /// the fill is 302 × 0.4 = 120.8 px and its color is 40% of the way from red to cyan.
        /// </summary>
        private void DrawPlayerHealth()
        {
            float width = 310f;
            float x = (Screen.width - width) * 0.5f;
            float fraction = playerMaxHealth > 0 ? Mathf.Clamp01((float)playerHealth / playerMaxHealth) : 0f;
            GUI.Box(new Rect(x, 20f, width, 28f), string.Empty);
            DrawSolidRect(new Rect(x + 4f, 24f, (width - 8f) * fraction, 20f), Color.Lerp(new Color(0.95f, 0.1f, 0.06f), new Color(0.12f, 0.9f, 0.85f), fraction));
            GUI.Label(new Rect(x, 22f, width, 24f), "PLAYER INTEGRITY " + playerHealth + " / " + playerMaxHealth, CenteredStyle(14, Color.white));
        }

        private void DrawReticle()
        {
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // Recoil pushes the four ticks outward: at the 4.2 cap the gap is 8 + 12.6 = 20.6 px.
            float spread = 8f + recoilPitch * 3f;
            DrawSolidRect(new Rect(center.x - 1f, center.y - spread - 8f, 2f, 8f), Color.white);
            DrawSolidRect(new Rect(center.x - 1f, center.y + spread, 2f, 8f), Color.white);
            DrawSolidRect(new Rect(center.x - spread - 8f, center.y - 1f, 8f, 2f), Color.white);
            DrawSolidRect(new Rect(center.x + spread, center.y - 1f, 8f, 2f), Color.white);
            DrawSolidRect(new Rect(center.x - 2f, center.y - 2f, 4f, 4f), new Color(0.2f, 1f, 1f));

            if (hitMarkerTime <= 0f)
            {
                return;
            }

            // Two thin bars turned ±45° form an X; a defeated target makes it longer and gold.
            float markerSize = targetDefeated ? 21f : 15f;
            DrawRotatedRect(center, new Vector2(2f, markerSize), 45f, targetDefeated ? new Color(1f, 0.75f, 0.1f) : Color.white);
            DrawRotatedRect(center, new Vector2(2f, markerSize), -45f, targetDefeated ? new Color(1f, 0.75f, 0.1f) : Color.white);
        }

        /// <summary>
        /// Skipped without a camera or a positive maximum, which also keeps the division below
        /// safe.
        /// </summary>
        private void DrawTargetHealth(Camera cameraComponent)
        {
            if (cameraComponent == null || targetMaxHealth <= 0)
            {
                return;
            }

            Vector3 screen = cameraComponent.WorldToScreenPoint(targetPosition + Vector3.up * 2.45f);
            // A depth of zero or less means the point is behind the camera, where the projected x
            // and y are meaningless.
            if (screen.z <= 0f)
            {
                return;
            }

            float width = 190f;
            float x = screen.x - width * 0.5f;
            // Screen space counts y up from the bottom while GUI counts down from the top, hence
            // the flip.
            float y = Screen.height - screen.y;
            float fraction = Mathf.Clamp01((float)targetHealth / targetMaxHealth);
            GUI.Box(new Rect(x, y, width, 34f), string.Empty);
            DrawSolidRect(new Rect(x + 4f, y + 17f, (width - 8f) * fraction, 12f), targetDefeated ? new Color(0.25f, 0.12f, 0.2f) : new Color(1f, 0.55f, 0.05f));
            GUI.Label(new Rect(x, y, width, 18f), targetDefeated ? "TARGET DEFEATED" : "TARGET " + targetHealth + " / " + targetMaxHealth, CenteredStyle(12, Color.white));
        }

        private void DrawDamageLabels(Camera cameraComponent)
        {
            if (cameraComponent == null)
            {
                return;
            }

            for (int index = 0; index < damageLabels.Length; index++)
            {
                DamageLabel label = damageLabels[index];
                if (label.Remaining <= 0f)
                {
                    continue;
                }

                Vector3 screen = cameraComponent.WorldToScreenPoint(label.Position);
                if (screen.z <= 0f)
                {
                    continue;
                }

                // Labels fade over their whole 0.7 s lifetime, so one with 0.35 s left is drawn at
                // half opacity.
                float alpha = Mathf.Clamp01(label.Remaining / 0.7f);
                Color color = label.Color;
                color.a = alpha;
                GUI.Label(new Rect(screen.x - 80f, Screen.height - screen.y - 14f, 160f, 28f), label.Text, CenteredStyle(18, color));
            }
        }

        private void DrawDamageVignette()
        {
            if (damageVignetteTime <= 0f)
            {
                return;
            }

            // Opacity is scaled to a 0.45 s window and capped at 0.42; a defeat's 0.8 s timer
            // holds full strength for its first 0.35 s. With 0.225 s left, alpha is 0.21 and the
            // band is Lerp(45, 110, 0.5) = 77.5 px.
            float alpha = Mathf.Clamp01(damageVignetteTime / 0.45f) * 0.42f;
            Color color = new Color(0.85f, 0.02f, 0.01f, alpha);
            float band = Mathf.Lerp(45f, 110f, alpha / 0.42f);
            DrawSolidRect(new Rect(0f, 0f, Screen.width, band), color);
            DrawSolidRect(new Rect(0f, Screen.height - band, Screen.width, band), color);
            DrawSolidRect(new Rect(0f, 0f, band, Screen.height), color);
            DrawSolidRect(new Rect(Screen.width - band, 0f, band, Screen.height), color);
        }

        /// <summary>
        /// tracerMaterial stands in for the whole set: once it exists, every pooled object and clip
        /// is assumed built.
        /// </summary>
        private void EnsureResources()
        {
            if (tracerMaterial != null)
            {
                return;
            }

            // Tries the URP unlit shader, then built-in unlit, then Standard; with none of them no
            // material can be made, so it throws.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null)
            {
                throw new System.InvalidOperationException("No feedback-compatible shader is available.");
            }

            tracerMaterial = NewMaterial(shader, "MMO Runtime Tracer", new Color(0.2f, 1f, 1f));
            impactMaterial = NewMaterial(shader, "MMO Runtime Impact", new Color(1f, 0.72f, 0.08f));
            dangerMaterial = NewMaterial(shader, "MMO Runtime Danger", new Color(1f, 0.08f, 0.02f));

            // Pooled objects are parented to this component's transform, so destroying its
            // GameObject also destroys them.
            for (int index = 0; index < tracers.Length; index++)
            {
                GameObject lineObject = new GameObject("Solar Pulse Tracer " + index);
                lineObject.transform.SetParent(transform, false);
                tracers[index] = ConfigureLine(lineObject, tracerMaterial);
                lineObject.SetActive(false);
            }

            GameObject telegraphObject = new GameObject("Enemy Solar Pulse Telegraph");
            telegraphObject.transform.SetParent(transform, false);
            enemyTelegraph = ConfigureLine(telegraphObject, dangerMaterial);
            telegraphObject.SetActive(false);

            for (int index = 0; index < impactPulses.Length; index++)
            {
                GameObject pulseObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                pulseObject.name = "Solar Pulse Impact " + index;
                pulseObject.transform.SetParent(transform, false);
                // Primitives come with a collider; removing it keeps the purely visual spheres out
                // of physics.
                DestroyCollider(pulseObject.GetComponent<Collider>());
                impactPulses[index] = pulseObject.transform;
                impactRenderers[index] = pulseObject.GetComponent<Renderer>();
                impactRenderers[index].sharedMaterial = impactMaterial;
                pulseObject.SetActive(false);
            }

            GameObject flashObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            flashObject.name = "Solar Pulse Muzzle Flash";
            flashObject.transform.SetParent(transform, false);
            DestroyCollider(flashObject.GetComponent<Collider>());
            muzzleFlash = flashObject.transform;
            muzzleFlashRenderer = flashObject.GetComponent<Renderer>();
            muzzleFlashRenderer.sharedMaterial = impactMaterial;
            flashObject.SetActive(false);

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Spatial blend 0 plays every clip as flat 2D sound, whatever the listener's position.
            audioSource.spatialBlend = 0f;
            fireClip = CreateTone("Solar Pulse Fire", 115f, 0.11f, 0.34f, true);
            hitClip = CreateTone("Solar Pulse Hit", 620f, 0.09f, 0.24f, false);
            defeatClip = CreateTone("Target Defeat", 220f, 0.28f, 0.34f, false);
            playerDamageClip = CreateTone("Player Damage", 78f, 0.24f, 0.5f, true);
            dodgeClip = CreateTone("Pulse Dodge", 880f, 0.1f, 0.16f, false);
        }

        /// <summary>
        /// Reuses the slot at the cursor even if its tracer is still fading. The end color keeps
        /// RGB but drops alpha to 0.12, so the line thins out toward its far point.
        /// </summary>
        private void ShowTracer(Vector3 start, Vector3 end, Color color)
        {
            LineRenderer tracer = tracers[tracerCursor];
            tracerTimes[tracerCursor] = 0.11f;
            tracerCursor = (tracerCursor + 1) % tracers.Length;
            tracer.startColor = color;
            tracer.endColor = new Color(color.r, color.g, color.b, 0.12f);
            tracer.startWidth = 0.035f;
            tracer.endWidth = 0.012f;
            tracer.SetPosition(0, start);
            tracer.SetPosition(1, end);
            tracer.gameObject.SetActive(true);
        }

        private void ShowImpact(Vector3 position, float size, Color color)
        {
            int index = impactCursor;
            impactCursor = (impactCursor + 1) % impactPulses.Length;
            impactTimes[index] = 0.18f;
            impactDurations[index] = 0.18f;
            impactSizes[index] = size;
            impactPulses[index].position = position;
            impactPulses[index].localScale = Vector3.one * 0.1f;
            impactPropertyBlock.Clear();
            // Both names are set because URP shaders read _BaseColor and built-in shaders read
            // _Color.
            impactPropertyBlock.SetColor("_BaseColor", color);
            impactPropertyBlock.SetColor("_Color", color);
            impactRenderers[index].SetPropertyBlock(impactPropertyBlock);
            impactPulses[index].gameObject.SetActive(true);
        }

        /// <summary>
        /// With all eight slots busy, the oldest label is replaced.
        /// </summary>
        private void AddDamageLabel(Vector3 position, string text, Color color)
        {
            damageLabels[damageLabelCursor] = new DamageLabel
            {
                Position = position,
                Text = text,
                Color = color,
                Remaining = 0.7f
            };
            damageLabelCursor = (damageLabelCursor + 1) % damageLabels.Length;
        }

        /// <summary>
        /// Shakes combine by maximum, not by sum: firing (0.055, 0.08) during a hit shake (0.075,
        /// 0.1) leaves the hit values in place.
        /// </summary>
        private void Shake(float magnitude, float duration)
        {
            cameraShakeMagnitude = Mathf.Max(cameraShakeMagnitude, magnitude);
            cameraShakeTime = Mathf.Max(cameraShakeTime, duration);
        }

        /// <summary>
        /// The latest call's motor speeds replace earlier ones, but the duration only ever extends.
        /// With no gamepad connected nothing happens.
        /// </summary>
        private void SetHaptics(float low, float high, float duration)
        {
            Gamepad gamepad = Gamepad.current;
            if (gamepad == null)
            {
                return;
            }

            gamepad.SetMotorSpeeds(low, high);
            hapticTime = Mathf.Max(hapticTime, duration);
        }

        /// <summary>
        /// Stops any rumble still running so the motors don't keep spinning after this component is
        /// off.
        /// </summary>
        private void OnDisable()
        {
            if (Gamepad.current != null)
            {
                Gamepad.current.ResetHaptics();
            }
        }

        /// <summary>
        /// Two world-space points with View alignment, so the strip always faces the camera;
        /// shadows are off for these effect lines.
        /// </summary>
        private static LineRenderer ConfigureLine(GameObject owner, Material material)
        {
            LineRenderer line = owner.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.numCapVertices = 3;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static Material NewMaterial(Shader shader, string name, Color color)
        {
            // DontSave keeps these runtime materials out of saved scenes.
            Material material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.DontSave
            };
            // Sets whichever color property the chosen shader has, covering both URP and built-in
            // names.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            return material;
        }

        /// <summary>
        /// Play mode uses deferred Destroy; edit mode needs DestroyImmediate, since Destroy is not
        /// allowed outside play mode.
        /// </summary>
        private static void DestroyCollider(Collider collider)
        {
            if (collider == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(collider);
            }
            else
            {
                DestroyImmediate(collider);
            }
        }

        /// <summary>
        /// Makes a mono clip at 22050 Hz with ceil(rate × duration) samples, e.g. 0.11 s gives
        /// 2426. Each sample is a sine, optionally plus noise, under a squared falling envelope
        /// that fades to silence at the end, scaled by gain.
        /// </summary>
        private static AudioClip CreateTone(string name, float frequency, float duration, float gain, bool noise)
        {
            const int rate = 22050;
            int samples = Mathf.CeilToInt(rate * duration);
            float[] data = new float[samples];
            // The noise generator is seeded from the clip name's hash code.
            System.Random random = new System.Random(name.GetHashCode());
            for (int index = 0; index < samples; index++)
            {
                float p = (float)index / samples;
                float envelope = (1f - p) * (1f - p);
                float sine = Mathf.Sin(2f * Mathf.PI * frequency * index / rate);
                float grain = noise ? (float)(random.NextDouble() * 2.0 - 1.0) * 0.32f : 0f;
                data[index] = (sine + grain) * envelope * gain;
            }
            AudioClip clip = AudioClip.Create(name, samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Tints Unity's white texture through GUI.color, then restores the previous color so later
        /// GUI calls are not tinted.
        /// </summary>
        private static void DrawSolidRect(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Rotates the GUI matrix around the given center for one draw, then restores it so nothing
        /// else is rotated.
        /// </summary>
        private static void DrawRotatedRect(Vector2 center, Vector2 size, float angle, Color color)
        {
            Matrix4x4 previous = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, center);
            DrawSolidRect(new Rect(center.x - size.x * 0.5f, center.y - size.y * 0.5f, size.x, size.y), color);
            GUI.matrix = previous;
        }

        /// <summary>
        /// One style is shared and changed on every call; this works because each GUI.Label uses it
        /// at once. GUI.skin is only valid inside OnGUI.
        /// </summary>
        private GUIStyle CenteredStyle(int size, Color color)
        {
            if (centeredStyle == null)
            {
                centeredStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
            }
            centeredStyle.fontSize = size;
            centeredStyle.normal.textColor = color;
            return centeredStyle;
        }

        /// <summary>
        /// A 520 px wide row centered horizontally at the given height.
        /// </summary>
        private void DrawCenteredLabel(float y, string text, Color color)
        {
            GUI.Label(new Rect(Screen.width * 0.5f - 260f, y, 520f, 34f), text, CenteredStyle(18, color));
        }

        /// <summary>
        /// One floating text entry; Remaining above zero marks it live, and Update moves it upward.
        /// </summary>
        private struct DamageLabel
        {
            public Vector3 Position;
            public string Text;
            public Color Color;
            public float Remaining;
        }
    }
}
