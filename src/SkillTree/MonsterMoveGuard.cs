/*
 * Uses physics casts to keep scripted moves of creatures and the player out of solid geometry.
 * ResolveDestination shortens a move to the first solid hit found by ClearDistance. It then tries
 * shrinking distances, and TryPlace snaps each to the ground and checks it for room.
 * ResolveFlyingDestination only shortens the move and does no ground snapping. ClampPlayerStep
 * checks one player step with IsStepBlocked and can lower a rising step to fit under a ceiling.
 */
namespace JaldaRel.SkillTree
{
    using UnityEngine;

    internal static class MonsterMoveGuard
    {
        private const float CastRadius = 0.3f;
        private const float StopMargin = 0.3f;
        private const float MaxSnapDeltaY = 3f;
        private const float SmallObstacleHeight = 1f;
        private const float PlayerHeadroom = 1.9f;

        /// <summary>
        /// The masks differ per query: blocking casts include blocker but not terrain, the ceiling
        /// check includes terrain, and ground snapping uses terrain, static_solid and piece.
        /// </summary>
        private static readonly int BlockMask = LayerMask.GetMask("piece", "Default", "static_solid", "blocker");
        private static readonly int CeilingMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "piece");
        private static readonly float[] CastHeights = { 0.6f, 1.4f };
        private static readonly int PlayerCeilingMask = LayerMask.GetMask("static_solid", "Default", "Default_small", "piece");

        internal static Vector3 ResolveDestination(Vector3 start, Vector3 desired, bool ignoreSmall = false)
        {
            Vector3 offset = desired - start;
            float distance = offset.magnitude;
            // Moves under 0.01 return start, which also avoids dividing by a near-zero length
            // below.
            if (distance < 0.01f)
                return start;

            Vector3 direction = offset / distance;
            distance = Mathf.Min(distance, ClearDistance(start, direction, distance, ignoreSmall));
            // Tries 100%, 75%, 50% and 25% of the clear distance, so a clear distance of 8 gives
            // 8, 6, 4 and 2. If no spot fits, the creature stays at start.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float stepDistance = distance * (1f - attempt * 0.25f);
                if (TryPlace(start + direction * stepDistance, start.y, out Vector3 placed, ignoreSmall))
                    return placed;
            }
            return start;
        }

        internal static Vector3 ResolveFlyingDestination(Vector3 start, Vector3 desired)
        {
            Vector3 offset = desired - start;
            float distance = offset.magnitude;
            if (distance < 0.01f)
                return start;

            Vector3 direction = offset / distance;
            return start + direction * Mathf.Min(distance, ClearDistance(start, direction, distance, false));
        }

        internal static bool IsStepBlocked(Vector3 from, Vector3 to, bool ignoreSmall = false)
        {
            Vector3 offset = to - from;
            float distance = offset.magnitude;
            if (distance < 0.001f)
                return false;
            // A step counts as blocked only when its clear distance falls more than 0.01 short of
            // its length.
            return ClearDistance(from, offset / distance, distance, ignoreSmall) < distance - 0.01f;
        }

        internal static Vector3 ClampPlayerStep(Vector3 prev, Vector3 next, out bool ceilingHit, out bool horizBlocked)
        {
            ceilingHit = false;
            horizBlocked = false;
            // The horizontal part is tested at the previous height with small obstacles ignored,
            // and a blocked step returns prev unchanged.
            if (IsStepBlocked(prev, new Vector3(next.x, prev.y, next.z), true))
            {
                horizBlocked = true;
                return prev;
            }

            float rise = next.y - prev.y;
            if (rise > 0.001f)
            {
                Vector3 probe = new Vector3(next.x, prev.y + 0.2f, next.z);
                if (Physics.Raycast(probe, Vector3.up, out RaycastHit hit, rise + PlayerHeadroom, PlayerCeilingMask, QueryTriggerInteraction.Ignore))
                {
                    // For example, a ceiling hit at y 12 gives maxY 10.1, so a next.y of 10.5
                    // becomes 10.1, but it is never lowered below prev.y.
                    float maxY = hit.point.y - PlayerHeadroom;
                    if (next.y > maxY)
                    {
                        next.y = Mathf.Max(prev.y, maxY);
                        ceilingHit = true;
                    }
                }
            }
            return next;
        }

        /// <summary>
        /// A 0.3 radius sphere cast and a ray run at each of the two heights, and the smallest stop
        /// distance from any solid hit wins.
        /// </summary>
        private static float ClearDistance(Vector3 start, Vector3 dir, float maxDist, bool ignoreSmall = false)
        {
            float clear = maxDist;
            foreach (float height in CastHeights)
            {
                Vector3 origin = start + Vector3.up * height;
                foreach (RaycastHit hit in Physics.SphereCastAll(origin, CastRadius, dir, maxDist, BlockMask, QueryTriggerInteraction.Ignore))
                    clear = Mathf.Min(clear, HitDistanceIfSolid(hit, ignoreSmall));
                foreach (RaycastHit hit in Physics.RaycastAll(origin, dir, maxDist, BlockMask, QueryTriggerInteraction.Ignore))
                    clear = Mathf.Min(clear, HitDistanceIfSolid(hit, ignoreSmall));
            }
            return clear;
        }

        /// <summary>
        /// Characters, a null collider, and small obstacles when ignoreSmall is set return
        /// float.MaxValue, so they never shorten the clearance. Other hits stop StopMargin short,
        /// with a floor of 0.
        /// </summary>
        private static float HitDistanceIfSolid(RaycastHit hit, bool ignoreSmall)
        {
            if (hit.collider == null
                || hit.collider.GetComponentInParent<Character>() != null
                || (ignoreSmall && IsSmallObstacle(hit.collider)))
                return float.MaxValue;
            return Mathf.Max(0f, hit.distance - StopMargin);
        }

        private static bool IsSmallObstacle(Collider col) => col.bounds.size.y < SmallObstacleHeight;

        private static bool TryPlace(Vector3 pos, float refY, out Vector3 placed, bool ignoreSmall = false)
        {
            placed = pos;
            // Snapping runs only if nothing is within 3 units above pos+0.5 and ground lies within
            // 10 units below pos+2.5. Otherwise pos is checked unchanged.
            if (!Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.up, 3f, CeilingMask, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(pos + Vector3.up * 2.5f, Vector3.down, out RaycastHit ground, 10f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                // Ground more than 3 units from refY rejects the spot, so a start at y 5 fails on
                // ground at y 9.
                if (Mathf.Abs(ground.point.y - refY) > MaxSnapDeltaY)
                    return false;
                placed = new Vector3(pos.x, ground.point.y + 0.1f, pos.z);
            }

            Vector3 bottom = placed + Vector3.up * 0.5f;
            Vector3 top = placed + Vector3.up * 1.4f;
            // The body check is a 0.25 radius capsule from 0.5 to 1.4 above the spot. With
            // ignoreSmall set, only an overlapping collider at least 1 unit tall fails it.
            if (!ignoreSmall)
                return !Physics.CheckCapsule(bottom, top, 0.25f, BlockMask, QueryTriggerInteraction.Ignore);

            foreach (Collider overlap in Physics.OverlapCapsule(bottom, top, 0.25f, BlockMask, QueryTriggerInteraction.Ignore))
            {
                if (!IsSmallObstacle(overlap))
                    return false;
            }
            return true;
        }
    }
}
