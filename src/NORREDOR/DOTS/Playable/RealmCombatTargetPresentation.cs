/*
 * Builds and animates a purely visual combat target out of Unity primitives. Create makes the
 * GameObject and calls Build, which assembles a capsule body, a sphere core and two flat cylinder
 * rings, and makes two runtime materials for them. Present is fed position, health and a hit pulse
 * from outside; it moves, scales and tints the body at once, and stores the health ratio and
 * defeated flag that Update reads each frame. Update then spins the rings faster as health falls
 * and pulses the core, and stops all of this once the target is defeated. OnDestroy releases both
 * materials.
 */
using UnityEngine;

namespace NORREDOR.DOTS.Playable
{
    public sealed class RealmCombatTargetPresentation : MonoBehaviour
    {
        private Transform core;
        private Transform upperRing;
        private Transform lowerRing;
        private Material bodyMaterial;
        private Material coreMaterial;
        private bool defeated;
        private float healthRatio = 1f;

        /// <summary>
        /// Use this rather than a bare AddComponent: without Build the parts and materials are
        /// never made, so Present skips the tint and Update has nothing to animate.
        /// </summary>
        public static RealmCombatTargetPresentation Create()
        {
            var target = new GameObject(
                "Realm Combat Sentinel Presentation")
                .AddComponent<RealmCombatTargetPresentation>();
            target.Build();
            return target;
        }

        public void Present(
            Vector3 position,
            int health,
            int maximumHealth,
            bool isDefeated,
            float hitPulse)
        {
            // The pivot sits 0.65 units below the given position, and every part is placed upward
            // from that pivot.
            transform.position = position + Vector3.down * 0.65f;
            // A zero or negative maximum gives a ratio of 0 instead of dividing by zero. For
            // example, 30 of 120 health gives 0.25.
            healthRatio = maximumHealth > 0
                ? Mathf.Clamp01(health / (float)maximumHealth)
                : 0f;
            defeated = isDefeated;
            // A pulse of 0.09 gives 0.5 × 0.18, so the scale is 1.09. Pulses of 0.18 or more cap
            // at 1.18, and a zero or negative pulse leaves the scale at 1.
            float hitScale = 1f + Mathf.Clamp01(hitPulse / 0.18f) * 0.18f;
            transform.localScale = Vector3.one * (isDefeated ? 0.35f : hitScale);
            if (bodyMaterial != null)
            {
                // Only the base colour changes here; the emission colour set in CreateMaterial
                // stays as it was. At full health the tint equals the armour's starting colour.
                var color = isDefeated
                    ? new Color(0.12f, 0.025f, 0.05f)
                    : Color.Lerp(
                        new Color(1f, 0.18f, 0.03f),
                        new Color(1f, 0.72f, 0.08f),
                        healthRatio);
                SetMaterialColor(bodyMaterial, color);
            }
        }

        private void Build()
        {
            bodyMaterial = CreateMaterial("Realm Sentinel Armor", new Color(1f, 0.72f, 0.08f), 0.35f);
            coreMaterial = CreateMaterial("Realm Sentinel Core", new Color(0.08f, 0.85f, 1f), 2.8f);
            CreatePart(PrimitiveType.Capsule, "Sentinel Body", transform, Vector3.up * 1.2f,
                new Vector3(1.25f, 1.75f, 1.25f), bodyMaterial);
            core = CreatePart(PrimitiveType.Sphere, "Sentinel Core", transform, Vector3.up * 1.35f,
                Vector3.one * 0.72f, coreMaterial);
            upperRing = CreatePart(PrimitiveType.Cylinder, "Sentinel Upper Ring", transform,
                Vector3.up * 2.2f, new Vector3(1.45f, 0.05f, 1.45f), coreMaterial);
            lowerRing = CreatePart(PrimitiveType.Cylinder, "Sentinel Lower Ring", transform,
                Vector3.up * 0.35f, new Vector3(1.15f, 0.04f, 1.15f), coreMaterial);
        }

        private void OnDestroy()
        {
            // The two materials were made at runtime, so they go with the presentation.
            Destroy(bodyMaterial);
            Destroy(coreMaterial);
        }

        private void Update()
        {
            if (defeated)
            {
                return;
            }
            // This is 35 degrees per second at full health and 115 at zero health. The lower ring
            // turns the opposite way at 80% of that speed.
            float rotationRate = 35f + (1f - healthRatio) * 80f;
            if (upperRing != null)
            {
                // Unscaled time keeps the animation running even when Time.timeScale is 0.
                upperRing.Rotate(Vector3.up, rotationRate * Time.unscaledDeltaTime, Space.World);
            }
            if (lowerRing != null)
            {
                lowerRing.Rotate(Vector3.up, -rotationRate * 0.8f * Time.unscaledDeltaTime, Space.World);
            }
            if (core != null)
            {
                // Writing the core's scale every frame keeps it between 0.72 × 0.92 and 0.72 ×
                // 1.08. The 0.72 base must match the size set in Build.
                float pulse = 1f + Mathf.Sin(Time.unscaledTime * 5f) * 0.08f;
                core.localScale = Vector3.one * 0.72f * pulse;
            }
        }

        private static Transform CreatePart(
            PrimitiveType primitive,
            string name,
            Transform parent,
            Vector3 localPosition,
            Vector3 localScale,
            Material material)
        {
            var part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            // Primitives come with colliders. Removing them makes the parts visual only, though
            // Destroy takes effect at the end of the frame.
            var collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }
            // sharedMaterial puts the same instance on the core and both rings, so one change to
            // coreMaterial shows on all three.
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part.transform;
        }

        private static Material CreateMaterial(string name, Color color, float emission)
        {
            // The URP Lit shader is tried first, and Standard is the fallback when it is not
            // found.
            var material = new Material(
                Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Standard"))
            {
                name = name
            };
            SetMaterialColor(material, color);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is the base colour times the factor, so the core at 2.8 glows strongly
                // and the armour at 0.35 only faintly.
                material.SetColor("_EmissionColor", color * emission);
            }
            return material;
        }

        private static void SetMaterialColor(Material material, Color color)
        {
            // URP Lit takes its colour from _BaseColor. Other shaders get material.color instead.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            else
            {
                material.color = color;
            }
        }
    }
}
