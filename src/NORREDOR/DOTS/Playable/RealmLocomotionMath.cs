/*
 * Stateless jump and slide formulas whose results depend only on their arguments. Negative inputs
 * are clamped to zero, and callers supply the clock values. The slide helpers split into a start
 * check, a speed that decays from the entry speed, and a heading that turns toward input.
 */
using UnityEngine;

namespace NORREDOR.DOTS.Playable
{
    /// <summary>
    /// Small movement primitives that are deliberately independent of the
    /// ThirdPersonController asset. Keeping them pure makes the launcher's
    /// feel testable in EditMode while the runtime controller remains compact.
    /// </summary>
    public static class RealmLocomotionMath
    {
        public static float CalculateJumpVelocity(
            float jumpHeight,
            float gravityMagnitude)
        {
            // From v² = 2gh, a height of 1.5 with gravity 12 gives sqrt(36) = 6. Gravity is
            // floored at 0.01, and a negative height gives 0.
            return Mathf.Sqrt(
                2f * Mathf.Max(0f, jumpHeight) *
                Mathf.Max(0.01f, gravityMagnitude));
        }

        public static bool CanConsumeBufferedJump(
            double now,
            double jumpRequestedAt,
            double lastGroundedAt,
            float jumpBufferSeconds,
            float coyoteTimeSeconds)
        {
            // Both windows must hold. At now 10.0, with a press at 9.9, last grounded at 9.95,
            // buffer 0.15 and coyote 0.1, the gaps 0.1 and 0.05 both pass.
            return now - jumpRequestedAt <= Mathf.Max(0f, jumpBufferSeconds) &&
                now - lastGroundedAt <= Mathf.Max(0f, coyoteTimeSeconds);
        }

        public static bool CanStartSlide(
            bool grounded,
            bool sprinting,
            float planarSpeed,
            float minimumSpeed,
            double now,
            double nextSlideAllowedAt)
        {
            return grounded && sprinting &&
                planarSpeed >= Mathf.Max(0f, minimumSpeed) &&
                now >= nextSlideAllowedAt;
        }

        public static float CalculateSlideSpeed(
            float entrySpeed,
            float deceleration,
            float elapsedSeconds)
        {
            // Linear decay floored at zero: entry 12 with deceleration 8 gives 4 after 1 s, and 0
            // rather than -4 after 2 s.
            return Mathf.Max(
                0f,
                Mathf.Max(0f, entrySpeed) -
                Mathf.Max(0f, deceleration) * Mathf.Max(0f, elapsedSeconds));
        }

        public static Vector3 SteerSlideDirection(
            Vector3 currentDirection,
            Vector3 desiredDirection,
            float steeringRate,
            float deltaTime)
        {
            currentDirection.y = 0f;
            desiredDirection.y = 0f;
            // A stopped heading adopts the desired one; if both are zero after flattening, the
            // result is the zero vector.
            if (currentDirection.sqrMagnitude <= 0.0001f)
            {
                currentDirection = desiredDirection;
            }

            if (desiredDirection.sqrMagnitude <= 0.0001f)
            {
                return currentDirection.normalized;
            }

            // The exponential blend keeps turning independent of frame rate: rate 5 over 0.02 s
            // turns about 9.5% of the way toward the desired heading.
            float blend = 1f - Mathf.Exp(
                -Mathf.Max(0f, steeringRate) * Mathf.Max(0f, deltaTime));
            return Vector3.Slerp(
                currentDirection.normalized,
                desiredDirection.normalized,
                blend).normalized;
        }
    }
}
