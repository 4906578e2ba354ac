/*
 * Finds where a villager should stand and which way to face to work on a target: beside it for
 * side-on tool work, around a rectangle's border, or at an open point. Each candidate passes
 * through IsApproachable, which applies an optional caller predicate, then the navigation grid
 * when one is given, then a physics overlap test in which only villagers are not obstacles.
 * Resolvers return false with default out values when no candidate passes. All overlap queries
 * share one static results buffer.
 */
using System;
using UnityEngine;
using TopDownActionRPG.Combat;

namespace TopDownActionRPG.Settlement
{
    internal static class VillageWorkPoseUtility
    {
        private const float WorkerClearanceRadius = 0.26f;
        /// <summary>
        /// Holds at most 16 overlaps, so any collider beyond the sixteenth is not examined.
        /// </summary>
        private static readonly Collider2D[] ClearanceHits = new Collider2D[16];

        public static bool TryResolveSidePose(Vector2 target,
            Vector2 sideToolContactFromFeet, Vector2 footOffsetFromRoot,
            Vector2 workerPosition, DynamicNavigationGrid2D navigationGrid,
            int approachSearchRadiusCells, out Vector2 position,
            out Vector2 facing, Func<Vector2, bool> isAvailable = null)
        {
            // The contact x is made positive so both mirrored stand points have the same reach and
            // the same height; for target (5, 3), contact (0.4, 0.1) and foot offset (0, -0.2),
            // left is (4.6, 3.1) and right is (5.4, 3.1).
            Vector2 contact = new Vector2(Mathf.Abs(sideToolContactFromFeet.x),
                sideToolContactFromFeet.y);
            Vector2 left = target - contact - footOffsetFromRoot;
            Vector2 right = target + new Vector2(contact.x, -contact.y) -
                footOffsetFromRoot;
            bool leftOpen = IsApproachable(left, navigationGrid,
                approachSearchRadiusCells, isAvailable);
            bool rightOpen = IsApproachable(right, navigationGrid,
                approachSearchRadiusCells, isAvailable);
            if (!leftOpen && !rightOpen)
            {
                position = default;
                facing = default;
                return false;
            }

            // When true, the left point is used, facing right toward the target; that happens if
            // only the left is open, or both are and the left is no farther from the worker, so
            // ties go left.
            bool chooseRight = leftOpen && !rightOpen ||
                leftOpen && rightOpen && (left - workerPosition).sqrMagnitude <=
                    (right - workerPosition).sqrMagnitude;
            position = chooseRight ? left : right;
            facing = chooseRight ? Vector2.right : Vector2.left;
            return true;
        }

        public static bool TryResolveOppositeSidePose(Vector2 target,
            Vector2 sideToolContactFromFeet, Vector2 footOffsetFromRoot,
            Vector2 currentPose, DynamicNavigationGrid2D navigationGrid,
            int approachSearchRadiusCells, out Vector2 position,
            out Vector2 facing, Func<Vector2, bool> isAvailable = null)
        {
            Vector2 contact = new Vector2(Mathf.Abs(sideToolContactFromFeet.x),
                sideToolContactFromFeet.y);
            Vector2 left = target - contact - footOffsetFromRoot;
            Vector2 right = target + new Vector2(contact.x, -contact.y) -
                footOffsetFromRoot;
            bool leftOpen = IsApproachable(left, navigationGrid,
                approachSearchRadiusCells, isAvailable);
            bool rightOpen = IsApproachable(right, navigationGrid,
                approachSearchRadiusCells, isAvailable);
            if (!leftOpen && !rightOpen)
            {
                position = default;
                facing = default;
                return false;
            }

            // Picks the open side farther from the current pose, so a worker already on one side
            // switches to the other; equal distances go right.
            bool chooseRight = leftOpen && rightOpen
                ? (left - currentPose).sqrMagnitude >
                    (right - currentPose).sqrMagnitude
                : leftOpen;
            position = chooseRight ? left : right;
            facing = chooseRight ? Vector2.right : Vector2.left;
            // Position and facing are filled in even when this returns false because the chosen
            // point is within 0.2 units of the current pose.
            return (position - currentPose).sqrMagnitude > 0.04f;
        }

        public static bool TryResolvePerimeterPose(Vector2 center,
            Vector2 halfExtents, float clearance, float poseSpacing,
            Vector2 workerPosition, DynamicNavigationGrid2D navigationGrid,
            int approachSearchRadiusCells, out Vector2 position,
            out Vector2 facing, Func<Vector2, bool> isAvailable = null,
            Vector2? currentPose = null)
        {
            // Extents and clearance are floored at 0.1 and spacing at 0.45, so a degenerate
            // rectangle still yields a small ring of samples.
            float x = Mathf.Max(0.1f, halfExtents.x);
            float y = Mathf.Max(0.1f, halfExtents.y);
            float c = Mathf.Max(0.1f, clearance);
            float spacing = Mathf.Max(0.45f, poseSpacing);
            float left = center.x - x - c;
            float right = center.x + x + c;
            float bottom = center.y - y - c;
            float top = center.y + y + c;
            var candidates = new System.Collections.Generic.List<Vector2>();
            // Top and bottom rows span only the rectangle's own width and side columns its own
            // height, so the pushed-out corners are never sampled.
            AddEdgeSamples(candidates, new Vector2(center.x - x, bottom),
                new Vector2(center.x + x, bottom), spacing);
            AddEdgeSamples(candidates, new Vector2(center.x - x, top),
                new Vector2(center.x + x, top), spacing);
            AddEdgeSamples(candidates, new Vector2(left, center.y - y),
                new Vector2(left, center.y + y), spacing);
            AddEdgeSamples(candidates, new Vector2(right, center.y - y),
                new Vector2(right, center.y + y), spacing);

            bool found = false;
            float bestDistance = float.PositiveInfinity;
            position = default;
            facing = Vector2.down;
            foreach (Vector2 candidate in candidates)
            {
                // With a current pose, candidates closer than about 0.45 units to it (squared
                // distance 0.2) are skipped so the worker is moved somewhere new.
                if (currentPose.HasValue &&
                    (candidate - currentPose.Value).sqrMagnitude < 0.2f) continue;
                if (!IsApproachable(candidate, navigationGrid,
                        approachSearchRadiusCells, isAvailable)) continue;
                float distance = (candidate - workerPosition).sqrMagnitude;
                // Only a strictly nearer candidate replaces the best, so ties keep the first
                // sample in bottom, top, left, right order.
                if (found && distance >= bestDistance) continue;
                // This vector runs from the candidate to the center, so the worker faces the
                // object.
                Vector2 outward = center - candidate;
                found = true;
                bestDistance = distance;
                position = candidate;
                facing = outward.sqrMagnitude > 0.001f
                    ? outward.normalized : Vector2.down;
            }
            return found;
        }

        public static bool TryResolveOpenPoint(Vector2 center,
            Vector2 workerPosition, DynamicNavigationGrid2D navigationGrid,
            int approachSearchRadiusCells, out Vector2 position,
            out Vector2 facing, Func<Vector2, bool> isAvailable = null)
        {
            if (IsApproachable(center, navigationGrid, approachSearchRadiusCells,
                    isAvailable))
            {
                position = center;
                // Facing points from the center toward the worker and is not normalized here; a
                // worker standing on the center faces up.
                facing = workerPosition - center;
                if (facing.sqrMagnitude < 0.001f) facing = Vector2.up;
                return true;
            }
            // Falls back to a ring around a 0.4 by 0.4 box with 0.5 clearance and 0.65 spacing,
            // taking the point nearest the worker.
            return TryResolvePerimeterPose(center, new Vector2(0.2f, 0.2f),
                0.5f, 0.65f, workerPosition, navigationGrid,
                approachSearchRadiusCells, out position, out facing, isAvailable);
        }

        private static void AddEdgeSamples(
            System.Collections.Generic.ICollection<Vector2> candidates,
            Vector2 start, Vector2 end, float spacing)
        {
            float length = Vector2.Distance(start, end);
            // Count is the number of segments and both ends are added, so an edge of length 2 at
            // spacing 0.5 gives 5 points; a zero-length edge gives the same point twice.
            int count = Mathf.Max(1, Mathf.CeilToInt(length / spacing));
            for (int i = 0; i <= count; i++)
                candidates.Add(Vector2.Lerp(start, end, i / (float)count));
        }

        private static bool IsApproachable(Vector2 position,
            DynamicNavigationGrid2D navigationGrid, int searchRadiusCells,
            Func<Vector2, bool> isAvailable = null)
        {
            if (isAvailable != null && !isAvailable(position)) return false;
            if (navigationGrid == null) return IsPhysicallyClear(position);
            // The point must lie inside the grid, but only some walkable cell within the search
            // radius (at least 1) is required, not the point's own cell.
            return navigationGrid.TryWorldToIndex(position, out _) && navigationGrid.FindNearestWalkableIndex(position,
                       Mathf.Max(1, searchRadiusCells)) >= 0 && IsPhysicallyClear(position);
        }

        private static bool IsPhysicallyClear(Vector2 position)
        {
            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = ~0,
                useTriggers = false
            };
            // Every layer is tested within the worker clearance radius, with triggers ignored.
            int count = Physics2D.OverlapCircle(position, WorkerClearanceRadius,
                filter, ClearanceHits);
            for (int i = 0; i < count; i++)
            {
                Collider2D collider = ClearanceHits[i];
                ClearanceHits[i] = null;
                // Colliders on a villager navigation agent or anywhere beneath one do not block,
                // so workers can stand close to each other.
                if (collider != null && collider.GetComponentInParent<VillagerNavigationAgent2D>() == null) return false;
            }
            return true;
        }
    }
}
