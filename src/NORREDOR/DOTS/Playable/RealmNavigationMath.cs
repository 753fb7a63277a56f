using UnityEngine;

namespace NORREDOR.DOTS.Playable
{
    /// <summary>
    /// Navigation rules kept separate from PlayerInput so the small ship can
    /// be regression-tested without instantiating a physics character.
    /// </summary>
    public static class RealmNavigationMath
    {
        /// <summary>
        /// Only x and z are pulled back onto the circle; y is left unchanged.
        /// </summary>
        public static Vector3 ClampToRadius(Vector3 position, float radius)
        {
            Vector2 horizontal = new Vector2(position.x, position.z);
            if (horizontal.sqrMagnitude <= radius * radius)
            {
                return position;
            }

            horizontal = horizontal.normalized * radius;
            position.x = horizontal.x;
            position.z = horizontal.y;
            return position;
        }

        /// <summary>
        /// The excluded basin strip is tested first so it wins over the main 94-unit circle it
        /// overlaps.
        /// </summary>
        public static bool IsInsideEnclave(Vector3 position)
        {
            Vector2 horizontal = new Vector2(position.x, position.z);

            // Keep the launch ledge playable while preventing the adjacent
            // waterfall basin from extending into the cliff wall.
            if (position.z < -87f && position.z > -99f && Mathf.Abs(position.x) < 18f)
            {
                return false;
            }

            if (horizontal.sqrMagnitude <= 94f * 94f)
            {
                return true;
            }

            // Open custom route lane from the plateau to the mediation door.
            if (Mathf.Abs(position.x) <= 11.5f && position.z >= 78f && position.z <= 234f)
            {
                return true;
            }

            // Arc Node interior, which intentionally sits beyond the ordinary
            // local basin so the trial reads as a separate district.
            if (Vector2.Distance(horizontal, new Vector2(0f, 150f)) <= 23f)
            {
                return true;
            }

            // West and east inbound causeways cross the dark Arc Node edge.
            if (DistanceToSegment(
                    horizontal,
                    new Vector2(-8f, 151f),
                    new Vector2(-58f, 211f)) <= 10.5f)
            {
                return true;
            }

            if (DistanceToSegment(
                    horizontal,
                    new Vector2(9f, 154f),
                    new Vector2(59f, 216f)) <= 10.5f)
            {
                return true;
            }

            return DistanceToSegment(
                    horizontal,
                    new Vector2(0f, 164f),
                    new Vector2(0f, 234f)) <= 10.5f;
        }

        /// <summary>
        /// Rejects a step that would leave the area outright rather than sliding along the edge, so
        /// a blocked move keeps the previous position.
        /// </summary>
        public static Vector3 ConstrainToEnclave(
            Vector3 previous,
            Vector3 proposed)
        {
            return IsInsideEnclave(proposed) ? proposed : previous;
        }

        private static float DistanceToSegment(
            Vector2 point,
            Vector2 start,
            Vector2 end)
        {
            Vector2 segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            if (lengthSquared <= 0.0001f)
            {
                return Vector2.Distance(point, start);
            }

            // Progress is clamped to the segment, so points past either end measure to the nearest
            // endpoint; this makes each causeway a capsule of radius 10.5.
            float progress = Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSquared);
            return Vector2.Distance(point, start + segment * progress);
        }
    }
}
