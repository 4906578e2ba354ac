/*
 * Assigns each melee attacker to one of six positions around its defender, in a left and a right
 * column of upper, middle and lower rows, so that several units can surround one target without
 * stacking. Reservations are kept twice: one link per attacker, and a six-entry slot array per
 * defender. TryReserve picks the nearest usable slot. ReconcileMutualPair moves two units that
 * target each other into mirrored slots. RefreshSpatialOccupancy takes a snapshot of which units
 * physically stand in each defender's slots, and IsSpatiallyAvailable reads that snapshot until
 * the next refresh, so a slot blocked by a bystander is skipped. Slot world positions are computed
 * on demand from the pair's attack distance and vertical tolerance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Runs this component's Unity event functions ahead of scripts that keep the default execution
    /// order of zero.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-80)]
    public sealed class EngagementSlotSystem2D : MonoBehaviour
    {
        /// <summary>
        /// Sizes every per-defender slot, occupant, count and distance array. GetSlotOffset and
        /// GetOppositeSlot each handle exactly six slot ids, so changing this value means changing
        /// them as well.
        /// </summary>
        private const int SlotCount = 6;
        /// <summary>
        /// Scales the shorter attack distance of a pair into the horizontal offset of a slot.
        /// Configure clamps it to the same range as this attribute.
        /// </summary>
        [SerializeField][Range(0.5f, 1f)] private float horizontalRangeMultiplier = 0.82f;
        [SerializeField][Min(0.25f)] private float minimumHorizontalDistance = 0.55f;
        [SerializeField][Min(0.1f)] private float verticalSlotSpacing = 0.42f;
        /// <summary>
        /// A unit standing within this distance of a slot's point counts as physically occupying
        /// that slot.
        /// </summary>
        [SerializeField][Min(0.1f)] private float spatialOccupancyCaptureRadius = 0.40f;
        /// <summary>
        /// Holds at most one link per attacker. IsReserved and ReleaseLink compare by reference
        /// against this entry, so a replaced link stops counting as reserved.
        /// </summary>
        private readonly Dictionary<SimpleMeleeBrain2D, EngagementLink2D> linksByAttacker = new();
        /// <summary>
        /// Indexed by the slot id cast to int. Entries can hold links that are no longer valid;
        /// these are cleared lazily by FindBestFreeSlot, RemoveInvalidOccupant or ReleaseLink.
        /// </summary>
        private readonly Dictionary<SimpleMeleeBrain2D, EngagementLink2D[]> slotsByDefender = new();
        /// <summary>
        /// Snapshot written only by RefreshSpatialOccupancy. A defender with no entry here is
        /// treated as having every slot physically free.
        /// </summary>
        private readonly Dictionary<SimpleMeleeBrain2D, SpatialOccupancySet> occupancyByDefender = new();
        /// <summary>
        /// These reused lists let code iterate over a copy while ReleaseLink removes entries from
        /// linksByAttacker, which would otherwise break enumeration of the dictionary.
        /// </summary>
        private readonly List<EngagementLink2D> releaseBuffer = new();
        private readonly List<EngagementLink2D> reconciliationBuffer = new();
        private readonly List<SimpleMeleeBrain2D> occupancyCandidates = new();
        public int ActiveLinkCount => linksByAttacker.Count;
        /// <summary>
        /// Each mismatched pair is counted once, not once per side.
        /// </summary>
        public int IncompatibleMutualPairCount => CountIncompatibleMutualPairs();
        /// <summary>
        /// Number of defender slots that had a nearest occupant at the last refresh.
        /// </summary>
        public int SpatiallyOccupiedSlotCount { get; private set; }
        public int SpatialOccupancyConflictCount => CountSpatialOccupancyConflicts();

        /// <summary>
        /// Per-slot record for one defender: the nearest unit standing in the slot, how many units
        /// stand in it, and the squared distance of that nearest unit.
        /// </summary>
        private sealed class SpatialOccupancySet
        {
            public readonly SimpleMeleeBrain2D[] Occupants = new SimpleMeleeBrain2D[SlotCount];
            public readonly int[] OccupantCounts = new int[SlotCount];
            public readonly float[] DistanceSquared = new float[SlotCount];

            /// <summary>
            /// Resets each distance to infinity so that any real candidate wins the first
            /// nearer-than comparison.
            /// </summary>
            public void Clear()
            {
                for (int i = 0; i < SlotCount; i++)
                {
                    Occupants[i] = null;
                    OccupantCounts[i] = 0;
                    DistanceSquared[i] = float.PositiveInfinity;
                }
            }
        }

        /// <summary>
        /// Applies the same lower bounds and range as the inspector attributes. The occupancy
        /// snapshot is not recomputed here, so the new capture radius affects only the next
        /// refresh.
        /// </summary>
        public void Configure(
            float rangeMultiplier,
            float minimumDistance,
            float verticalSpacing,
            float occupancyCaptureRadius = 0.40f)
        {
            horizontalRangeMultiplier = Mathf.Clamp(rangeMultiplier, 0.5f, 1f);
            minimumHorizontalDistance = Mathf.Max(0.25f, minimumDistance);
            verticalSlotSpacing = Mathf.Max(0.1f, verticalSpacing);
            spatialOccupancyCaptureRadius = Mathf.Max(0.1f, occupancyCaptureRadius);
        }

        /// <summary>
        /// Empties every existing occupancy set first, so defenders that are no longer alive keep
        /// an empty set rather than stale occupants. Then, for each alive defender, every nearby
        /// alive unit is classified into at most one of that defender's slots. With a null registry
        /// the method stops after clearing, and every slot then reads as free.
        /// </summary>
        public void RefreshSpatialOccupancy(CombatUnitRegistry2D registry)
        {
            SpatiallyOccupiedSlotCount = 0;
            foreach (SpatialOccupancySet occupancy in occupancyByDefender.Values)
            {
                occupancy.Clear();
            }

            if (registry == null)
            {
                return;
            }

            // One radius serves all defenders. It is an upper bound over every alive unit, so no
            // pair's slot can lie outside it.
            float searchRadius = ResolveMaximumOccupancySearchRadius(registry);
            foreach (SimpleMeleeBrain2D defender in registry.Units)
            {
                if (!IsAlive(defender))
                {
                    continue;
                }

                SpatialOccupancySet occupancy = GetOrCreateOccupancy(defender);
                // Nearby units are gathered into the shared candidate list. Each candidate is then
                // tested against this defender's slot geometry.
                registry.QueryNearby(defender.transform.position, searchRadius, occupancyCandidates);
                foreach (SimpleMeleeBrain2D candidate in occupancyCandidates)
                {
                    if (!IsAlive(candidate) ||
                        candidate == defender ||
                        !TryResolveOccupiedSlot(candidate, defender, out EngagementSlotId slot, out float distanceSquared))
                    {
                        continue;
                    }

                    // Every unit in the slot raises its count, but only the nearest is kept.
                    // Example: two units in one slot at squared distances 0.04 and 0.09 give a
                    // count of 2 and keep the first unit; IsSpatiallyAvailable then rejects that
                    // slot for both units, because the count exceeds one.
                    int index = (int)slot;
                    occupancy.OccupantCounts[index]++;
                    if (distanceSquared < occupancy.DistanceSquared[index])
                    {
                        occupancy.Occupants[index] = candidate;
                        occupancy.DistanceSquared[index] = distanceSquared;
                    }
                }

                // Adds one for each of this defender's slots that ended up with an occupant.
                for (int slotIndex = 0; slotIndex < SlotCount; slotIndex++)
                {
                    if (occupancy.Occupants[slotIndex] != null)
                    {
                        SpatiallyOccupiedSlotCount++;
                    }
                }
            }

            // Empties the shared list so it holds no unit references between refreshes.
            occupancyCandidates.Clear();
        }

        /// <summary>
        /// Fails when the pair cannot engage. If the attacker already holds a valid link to this
        /// defender, that link is reconciled and returned. A link to any other defender is released
        /// first, so an attacker never holds two reservations. On failure the link is null and any
        /// earlier reservation is already gone.
        /// </summary>
        public bool TryReserve(
            SimpleMeleeBrain2D attacker,
            SimpleMeleeBrain2D defender,
            out EngagementLink2D link)
        {
            link = null;
            if (!CanEngage(attacker, defender))
            {
                return false;
            }

            if (linksByAttacker.TryGetValue(attacker, out EngagementLink2D existing))
            {
                if (existing.IsValid && existing.Defender == defender)
                {
                    ReconcileMutualPair(existing);
                    ReconcileSingleReservation(existing);
                    link = existing;
                    return true;
                }

                // Also covers an invalid link to the same defender, which frees its old slot for
                // the search below.
                Release(attacker);
            }

            EngagementLink2D[] slots = GetOrCreateSlots(defender);
            int freeSlot = FindBestFreeSlot(attacker, defender, slots);
            if (freeSlot < 0)
            {
                return false;
            }

            // The slot array and the attacker dictionary are both updated, so IsReserved is true
            // for the new link from here on.
            link = new EngagementLink2D(this, attacker, defender, (EngagementSlotId)freeSlot);
            slots[freeSlot] = link;
            linksByAttacker.Add(attacker, link);
            // A one-sided link needs no single-reservation pass, because FindBestFreeSlot already
            // chose a physically free slot.
            ReconcileMutualPair(link);
            return true;
        }

        /// <summary>
        /// Reconciles from a copy because RemoveInvalidOccupant can release links and so change
        /// linksByAttacker during the loop. A mutual pair is visited from both sides; by the second
        /// visit it is already mirrored and returns early.
        /// </summary>
        public void ReconcileMutualPairs()
        {
            reconciliationBuffer.Clear();
            reconciliationBuffer.AddRange(linksByAttacker.Values);
            foreach (EngagementLink2D link in reconciliationBuffer)
            {
                if (link == null || !link.IsValid)
                {
                    continue;
                }

                ReconcileMutualPair(link);
                ReconcileSingleReservation(link);
            }

            reconciliationBuffer.Clear();
        }

        /// <summary>
        /// Counts valid links in the defender's slots, skipping the given attacker. This lets a
        /// caller ask how crowded a target would be without counting its own reservation. A
        /// defender with no slot array reports zero.
        /// </summary>
        public int GetReservationCount(
            SimpleMeleeBrain2D defender,
            SimpleMeleeBrain2D excludingAttacker = null)
        {
            if (defender == null || !slotsByDefender.TryGetValue(defender, out EngagementLink2D[] slots))
            {
                return 0;
            }

            int count = 0;
            foreach (EngagementLink2D link in slots)
            {
                if (link != null && link.IsValid && link.Attacker != excludingAttacker)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Read-only counterpart of TryReserve that applies no preference or distance scoring and
        /// leaves stale entries in place. It returns true if the attacker's current slot is still
        /// physically free, if the defender has no slot array yet, or if any empty, invalid or
        /// self-held slot is physically free.
        /// </summary>
        public bool HasAvailableSlot(SimpleMeleeBrain2D attacker, SimpleMeleeBrain2D defender)
        {
            if (!CanEngage(attacker, defender))
            {
                return false;
            }

            if (linksByAttacker.TryGetValue(attacker, out EngagementLink2D existing) &&
                existing.IsValid &&
                existing.Defender == defender &&
                IsSpatiallyAvailable(attacker, defender, existing.Slot))
            {
                return true;
            }

            if (!slotsByDefender.TryGetValue(defender, out EngagementLink2D[] slots))
            {
                // No reservation has ever been made against this defender, so the method returns
                // true before any physical check.
                return true;
            }

            for (int index = 0; index < slots.Length; index++)
            {
                EngagementLink2D link = slots[index];
                if ((link == null || !link.IsValid || link == existing) &&
                    IsSpatiallyAvailable(attacker, defender, (EngagementSlotId)index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the attacker holds no link.
        /// </summary>
        public void Release(SimpleMeleeBrain2D attacker)
        {
            if (attacker == null || !linksByAttacker.TryGetValue(attacker, out EngagementLink2D link))
            {
                return;
            }

            ReleaseLink(link);
        }

        /// <summary>
        /// Drops every link in which the unit is the attacker or the defender, then discards its
        /// slot array and occupancy set. RemoveSpatialOccupancyFor also empties all other
        /// defenders' occupancy, so until the next refresh every slot reads as physically free.
        /// </summary>
        public void ReleaseAllFor(SimpleMeleeBrain2D unit)
        {
            if (unit == null)
            {
                return;
            }

            releaseBuffer.Clear();
            foreach (EngagementLink2D link in linksByAttacker.Values)
            {
                if (link.Attacker == unit || link.Defender == unit)
                {
                    releaseBuffer.Add(link);
                }
            }

            foreach (EngagementLink2D link in releaseBuffer)
            {
                ReleaseLink(link);
            }

            releaseBuffer.Clear();
            slotsByDefender.Remove(unit);
            RemoveSpatialOccupancyFor(unit);
        }

        /// <summary>
        /// Releases each link through ReleaseLink so that its attacker gets ClearEngagement, then
        /// empties all state and buffers.
        /// </summary>
        public void Clear()
        {
            releaseBuffer.Clear();
            releaseBuffer.AddRange(linksByAttacker.Values);
            foreach (EngagementLink2D link in releaseBuffer)
            {
                ReleaseLink(link);
            }

            releaseBuffer.Clear();
            linksByAttacker.Clear();
            slotsByDefender.Clear();
            occupancyByDefender.Clear();
            occupancyCandidates.Clear();
            reconciliationBuffer.Clear();
            SpatiallyOccupiedSlotCount = 0;
        }

        /// <summary>
        /// True only while the link is still the attacker's current entry. A link that has been
        /// replaced or released returns false even if it lingers in a slot array.
        /// </summary>
        internal bool IsReserved(EngagementLink2D link)
        {
            return link != null &&
                   link.Attacker != null &&
                   linksByAttacker.TryGetValue(link.Attacker, out EngagementLink2D current) &&
                   current == link;
        }

        internal bool IsMutuallyEngaged(EngagementLink2D link)
        {
            return TryGetReverseLink(link, out _);
        }

        /// <summary>
        /// Returns zero when either unit is missing; otherwise returns the defender's current
        /// position plus the slot offset, so the point follows the defender. Example with defaults:
        /// attack distances 1.0 and 1.2 give a horizontal offset of max(0.55, 0.82) = 0.82;
        /// tolerances 0.5 and 0.8 give a vertical spacing of min(0.42, 0.36) = 0.36; RightUpper
        /// then lies at defender + (0.82, 0.36).
        /// </summary>
        internal Vector2 GetWorldPosition(EngagementLink2D link)
        {
            if (link?.Defender == null || link.Attacker == null)
            {
                return Vector2.zero;
            }

            ResolveSlotSpacing(link, out float horizontalDistance, out float usableVerticalSpacing);
            Vector2 offset = GetSlotOffset(
                link.Slot,
                horizontalDistance,
                usableVerticalSpacing);
            return (Vector2)link.Defender.transform.position + offset;
        }

        private void ResolveSlotSpacing(
            EngagementLink2D link,
            out float horizontalDistance,
            out float usableVerticalSpacing)
        {
            ResolvePairSpacing(
                link.Attacker,
                link.Defender,
                out horizontalDistance,
                out usableVerticalSpacing);
        }

        /// <summary>
        /// Releases all links when the component goes away, so no attacker is left holding a link
        /// to a destroyed system.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
        }

       /// <summary>
       /// Each removal is guarded by a reference check, so a stale link never removes a newer link
       /// that has since taken the same attacker entry or slot.
       /// </summary>
       private void ReleaseLink(EngagementLink2D link)
        {
            if (link == null)
            {
                return;
            }

            if (link.Attacker != null &&
                linksByAttacker.TryGetValue(link.Attacker, out EngagementLink2D current) &&
                current == link)
            {
                linksByAttacker.Remove(link.Attacker);
            }

            if (link.Defender != null && slotsByDefender.TryGetValue(link.Defender, out EngagementLink2D[] slots))
            {
                int slotIndex = (int)link.Slot;
                if (slotIndex >= 0 && slotIndex < slots.Length && slots[slotIndex] == link)
                {
                    slots[slotIndex] = null;
                }
            }

            // The attacker is notified even if the link was no longer registered in either
            // collection.
            link.Attacker?.ClearEngagement(link);
        }

        /// <summary>
        /// When A targets B and B targets A, both links should sit in mirrored slots
        /// (GetOppositeSlot). The method returns early if the current slots are already mirrored,
        /// meet any horizontal preference and are both free. Otherwise it scores all six mirrored
        /// slot pairs and moves both links to the best one.
        /// </summary>
        private void ReconcileMutualPair(EngagementLink2D link)
        {
            if (!TryGetReverseLink(link, out EngagementLink2D reverse))
            {
                return;
            }

            EngagementLink2D[] forwardSlots = GetOrCreateSlots(link.Defender);
            EngagementLink2D[] reverseSlots = GetOrCreateSlots(reverse.Defender);

            bool exactlyOpposite = GetOppositeSlot(link.Slot) == reverse.Slot;
            // The preference applies to the pair as soon as either attacker has it. Because only
            // the middle slots are horizontal and they mirror each other, satisfying it means
            // using LeftMiddle and RightMiddle.
            bool preferHorizontal =
                link.Attacker.PreferHorizontalEngagementSlots ||
                reverse.Attacker.PreferHorizontalEngagementSlots;
            bool forwardHorizontal = preferHorizontal && IsHorizontalSlot(link.Slot);
            bool reverseHorizontal = preferHorizontal && IsHorizontalSlot(reverse.Slot);
            if (exactlyOpposite &&
                (!preferHorizontal || (forwardHorizontal && reverseHorizontal)) &&
                CanOccupySlot(forwardSlots, link.Slot, link) &&
                CanOccupySlot(reverseSlots, reverse.Slot, reverse))
            {
                return;
            }

            int bestSlot = -1;
            int bestPreferencePenalty = int.MaxValue;
            float bestPositionPenalty = float.PositiveInfinity;
            Vector2 forwardAttackerPosition = link.Attacker.transform.position;
            Vector2 reverseAttackerPosition = reverse.Attacker.transform.position;

            // Scoring is lexicographic: the preference penalty comes first, then the sum of each
            // attacker's squared distance to its prospective slot. Each slot that changes adds
            // 0.05, which biases toward staying. Example: keeping costs 0.30, while a candidate
            // that moves both slots costs 0.28 + 0.10 = 0.38, so the current slots win.
            for (int index = 0; index < SlotCount; index++)
            {
                EngagementSlotId forwardCandidate = (EngagementSlotId)index;
                EngagementSlotId reverseCandidate = GetOppositeSlot(forwardCandidate);
                if (!CanOccupySlot(forwardSlots, forwardCandidate, link) ||
                    !CanOccupySlot(reverseSlots, reverseCandidate, reverse))
                {
                    continue;
                }

                Vector2 forwardPosition = GetProspectiveWorldPosition(
                    link.Attacker,
                    link.Defender,
                    forwardCandidate);
                Vector2 reversePosition = GetProspectiveWorldPosition(
                    reverse.Attacker,
                    reverse.Defender,
                    reverseCandidate);
                float positionPenalty =
                    (forwardAttackerPosition - forwardPosition).sqrMagnitude +
                    (reverseAttackerPosition - reversePosition).sqrMagnitude;
                if (forwardCandidate != link.Slot)
                {
                    positionPenalty += 0.05f;
                }
                if (reverseCandidate != reverse.Slot)
                {
                    positionPenalty += 0.05f;
                }

                // Only the forward candidate is tested, because the mirror of a horizontal slot is
                // always horizontal.
                int preferencePenalty =
                    preferHorizontal && !IsHorizontalSlot(forwardCandidate)
                        ? 1
                        : 0;
                if (preferencePenalty < bestPreferencePenalty ||
                    (preferencePenalty == bestPreferencePenalty && positionPenalty < bestPositionPenalty))
                {
                    bestPreferencePenalty = preferencePenalty;
                    bestPositionPenalty = positionPenalty;
                    bestSlot = index;
                }
            }

            // No mirrored pair has both slots usable, so both links keep their current slots.
            if (bestSlot < 0)
            {
                return;
            }

            EngagementSlotId forwardSlot = (EngagementSlotId)bestSlot;
            RelocateMutualPair(link, forwardSlot, reverse, GetOppositeSlot(forwardSlot));
        }

        /// <summary>
        /// First releases invalid links sitting in the target slots, then clears each link's old
        /// slot, and only then writes the new ones. When a new slot equals the old one, the clear
        /// followed by the write simply restores the entry.
        /// </summary>
        private void RelocateMutualPair(
            EngagementLink2D forward,
            EngagementSlotId forwardSlot,
            EngagementLink2D reverse,
            EngagementSlotId reverseSlot)
        {
            EngagementLink2D[] forwardSlots = GetOrCreateSlots(forward.Defender);
            EngagementLink2D[] reverseSlots = GetOrCreateSlots(reverse.Defender);

            // Goes through ReleaseLink, so a stale occupant also leaves linksByAttacker and its
            // attacker is notified.
            RemoveInvalidOccupant(forwardSlots, forwardSlot, forward);
            RemoveInvalidOccupant(reverseSlots, reverseSlot, reverse);
            ClearCurrentSlot(forwardSlots, forward);
            ClearCurrentSlot(reverseSlots, reverse);

            forward.SetSlot(forwardSlot);
            reverse.SetSlot(reverseSlot);
            forwardSlots[(int)forwardSlot] = forward;
            reverseSlots[(int)reverseSlot] = reverse;
        }

        /// <summary>
        /// Leaves empty slots, the expected link and any valid link untouched. Callers check
        /// CanOccupySlot or use FindBestFreeSlot first, so a valid other occupant is not expected
        /// here.
        /// </summary>
        private void RemoveInvalidOccupant(
            EngagementLink2D[] slots,
            EngagementSlotId slot,
            EngagementLink2D expectedLink)
        {
            EngagementLink2D occupant = slots[(int)slot];
            if (occupant == null ||
                occupant == expectedLink ||
                occupant.IsValid)
            {
                return;
            }

            ReleaseLink(occupant);
        }

        /// <summary>
        /// Clears the slot only if this link still holds it, so an entry that another link took
        /// over is left alone.
        /// </summary>
        private static void ClearCurrentSlot(
            EngagementLink2D[] slots,
            EngagementLink2D link)
        {
            int currentIndex = (int)link.Slot;
            if (currentIndex >= 0 &&
                currentIndex < slots.Length &&
                slots[currentIndex] == link)
            {
                slots[currentIndex] = null;
            }
        }

        /// <summary>
        /// A slot is usable when its array entry is empty, is this link, or holds an invalid link,
        /// and when the snapshot shows no other unit standing there. The attacker itself may be the
        /// single physical occupant.
        /// </summary>
        private bool CanOccupySlot(
            EngagementLink2D[] slots,
            EngagementSlotId slot,
            EngagementLink2D expectedLink)
        {
            EngagementLink2D occupant = slots[(int)slot];
            return (occupant == null ||
                    occupant == expectedLink ||
                    !occupant.IsValid) &&
                   IsSpatiallyAvailable(expectedLink.Attacker, expectedLink.Defender, slot);
        }

        /// <summary>
        /// Handles only one-sided valid links whose attacker is not yet in the Engaged state and
        /// whose slot is physically blocked. Such a link moves to the best other usable slot.
        /// Engaged attackers keep their slot, and mutual links are left to ReconcileMutualPair.
        /// </summary>
        private void ReconcileSingleReservation(EngagementLink2D link)
        {
            if (link == null ||
                !link.IsValid ||
                link.IsMutual ||
                link.Attacker.EngagementState == MeleeEngagementState.Engaged ||
                IsSpatiallyAvailable(link.Attacker, link.Defender, link.Slot))
            {
                return;
            }

            EngagementLink2D[] slots = GetOrCreateSlots(link.Defender);
            // Passing the link means its own array entry is not treated as a blocker. A result of
            // -1 leaves the link where it is.
            int replacement = FindBestFreeSlot(link.Attacker, link.Defender, slots, link);
            if (replacement < 0 || replacement == (int)link.Slot)
            {
                return;
            }

            EngagementSlotId replacementSlot = (EngagementSlotId)replacement;
            RemoveInvalidOccupant(slots, replacementSlot, link);
            ClearCurrentSlot(slots, link);
            link.SetSlot(replacementSlot);
            slots[replacement] = link;
        }

        /// <summary>
        /// The reverse link is the defender's own reservation, and it must be valid and aimed back
        /// at this link's attacker. This method does not check whether the forward link itself is
        /// valid.
        /// </summary>
        private bool TryGetReverseLink(EngagementLink2D link, out EngagementLink2D reverse)
        {
            reverse = null;
            return link != null &&
                   link.Attacker != null &&
                   link.Defender != null &&
                   linksByAttacker.TryGetValue(link.Defender, out reverse) &&
                   reverse != null &&
                   reverse.IsValid &&
                   reverse.Defender == link.Attacker;
        }

        /// <summary>
        /// Each mismatched pair is found once from each side. Example: A and B targeting each other
        /// in non-mirrored slots add 2, which becomes 1 after halving.
        /// </summary>
        private int CountIncompatibleMutualPairs()
        {
            int count = 0;
            foreach (EngagementLink2D link in linksByAttacker.Values)
            {
                if (TryGetReverseLink(link, out EngagementLink2D reverse) &&
                    GetOppositeSlot(link.Slot) != reverse.Slot)
                {
                    count++;
                }
            }

            return count / 2;
        }

        /// <summary>
        /// Arrays are created lazily and persist until ReleaseAllFor or Clear, even after all their
        /// links are released.
        /// </summary>
        private EngagementLink2D[] GetOrCreateSlots(SimpleMeleeBrain2D defender)
        {
            if (!slotsByDefender.TryGetValue(defender, out EngagementLink2D[] slots))
            {
                slots = new EngagementLink2D[SlotCount];
                slotsByDefender.Add(defender, slots);
            }

            return slots;
        }

        /// <summary>
        /// Skips slots held by another valid link. Invalid links held by others are nulled in the
        /// array only, without going through ReleaseLink. Among physically free slots, the lowest
        /// preference penalty wins, then the smallest squared distance. Example: for an attacker
        /// that prefers horizontal slots, RightMiddle at 0.3 beats RightUpper at 0.1. Returns -1
        /// when no slot qualifies.
        /// </summary>
        private int FindBestFreeSlot(
            SimpleMeleeBrain2D attacker,
            SimpleMeleeBrain2D defender,
            EngagementLink2D[] slots,
            EngagementLink2D expectedLink = null)
        {
            int best = -1;
            int bestPreferencePenalty = int.MaxValue;
            float bestDistance = float.PositiveInfinity;
            for (int index = 0; index < slots.Length; index++)
            {
                EngagementLink2D occupant = slots[index];
                if (occupant != null && occupant.IsValid && occupant != expectedLink)
                {
                    continue;
                }

                if (occupant != null && occupant != expectedLink && !occupant.IsValid)
                {
                    slots[index] = null;
                }

                EngagementSlotId slot = (EngagementSlotId)index;
                if (!IsSpatiallyAvailable(attacker, defender, slot))
                {
                    continue;
                }

                Vector2 slotPosition = GetProspectiveWorldPosition(attacker, defender, slot);
                float distance = ((Vector2)attacker.transform.position - slotPosition).sqrMagnitude;
                int preferencePenalty =
                    attacker.PreferHorizontalEngagementSlots && !IsHorizontalSlot(slot)
                        ? 1
                        : 0;
                if (preferencePenalty < bestPreferencePenalty ||
                    (preferencePenalty == bestPreferencePenalty && distance < bestDistance))
                {
                    bestPreferencePenalty = preferencePenalty;
                    bestDistance = distance;
                    best = index;
                }
            }

            return best;
        }

        /// <summary>
        /// Only the two middle slots count as horizontal.
        /// </summary>
        private static bool IsHorizontalSlot(EngagementSlotId slot)
        {
            return slot == EngagementSlotId.LeftMiddle ||
                   slot == EngagementSlotId.RightMiddle;
        }

        /// <summary>
        /// Uses the same spacing rule as GetWorldPosition, so a slot scored here lands where the
        /// reservation will later place the attacker.
        /// </summary>
        private Vector2 GetProspectiveWorldPosition(
            SimpleMeleeBrain2D attacker,
            SimpleMeleeBrain2D defender,
            EngagementSlotId slot)
        {
            ResolvePairSpacing(
                attacker,
                defender,
                out float horizontalDistance,
                out float usableVerticalSpacing);
            Vector2 offset = GetSlotOffset(
                slot,
                horizontalDistance,
                usableVerticalSpacing);

            return (Vector2)defender.transform.position + offset;
        }

        /// <summary>
        /// Symmetric in its two units, because both values use the smaller of their attack
        /// distances and vertical tolerances. A mutual pair therefore gets the same spacing in both
        /// directions. Horizontal distance never drops below the configured minimum, and vertical
        /// spacing never exceeds the configured spacing or 72% of the tolerance.
        /// </summary>
        private void ResolvePairSpacing(
            SimpleMeleeBrain2D first,
            SimpleMeleeBrain2D second,
            out float horizontalDistance,
            out float usableVerticalSpacing)
        {
            float attackDistance = Mathf.Min(first.AttackDistance, second.AttackDistance);
            float verticalTolerance = Mathf.Min(first.AttackVerticalTolerance, second.AttackVerticalTolerance);
            horizontalDistance = Mathf.Max(
                minimumHorizontalDistance,
                attackDistance * horizontalRangeMultiplier);
            usableVerticalSpacing = Mathf.Min(
                verticalSlotSpacing,
                verticalTolerance * 0.72f);
        }

        /// <summary>
        /// Clear is needed on creation: fresh arrays hold zero distances, which would make every
        /// candidate fail the nearer-than comparison.
        /// </summary>
        private SpatialOccupancySet GetOrCreateOccupancy(SimpleMeleeBrain2D defender)
        {
            if (!occupancyByDefender.TryGetValue(defender, out SpatialOccupancySet occupancy))
            {
                occupancy = new SpatialOccupancySet();
                occupancy.Clear();
                occupancyByDefender.Add(defender, occupancy);
            }

            return occupancy;
        }

        /// <summary>
        /// Picks the side from the sign of x and the row by comparing y with half the vertical
        /// spacing, then accepts only if the unit is within the capture radius of that slot's
        /// point. Example: spacing 0.36 gives a threshold of 0.18; an offset of (0.7, 0.25) maps to
        /// RightUpper at (0.82, 0.36); the squared distance is 0.0144 + 0.0121 = 0.0265, within
        /// 0.16.
        /// </summary>
        private bool TryResolveOccupiedSlot(
            SimpleMeleeBrain2D candidate,
            SimpleMeleeBrain2D defender,
            out EngagementSlotId slot,
            out float distanceSquared)
        {
            slot = EngagementSlotId.LeftMiddle;
            distanceSquared = float.PositiveInfinity;
            if (candidate == null ||
                defender == null ||
                candidate == defender)
            {
                return false;
            }

            ResolvePairSpacing(
                candidate,
                defender,
                out float horizontalDistance,
                out float usableVerticalSpacing);
            Vector2 relativePosition =
                (Vector2)candidate.transform.position -
                (Vector2)defender.transform.position;
            // When the units are almost vertically aligned, the side comes from comparing
            // RuntimeHelpers.GetHashCode of the two objects. That value is fixed for an object's
            // lifetime, so the pair does not alternate sides from frame to frame.
            bool rightSide = Mathf.Abs(relativePosition.x) > 0.001f
                ? relativePosition.x > 0f
                : RuntimeHelpers.GetHashCode(candidate) > RuntimeHelpers.GetHashCode(defender);
            float centerThreshold = usableVerticalSpacing * 0.5f;
            if (relativePosition.y > centerThreshold)
            {
                slot = rightSide
                    ? EngagementSlotId.RightUpper
                    : EngagementSlotId.LeftUpper;
            }
            else if (relativePosition.y < -centerThreshold)
            {
                slot = rightSide
                    ? EngagementSlotId.RightLower
                    : EngagementSlotId.LeftLower;
            }
            else
            {
                slot = rightSide
                    ? EngagementSlotId.RightMiddle
                    : EngagementSlotId.LeftMiddle;
            }

            Vector2 slotPosition = (Vector2)defender.transform.position +
                                   GetSlotOffset(
                                       slot,
                                       horizontalDistance,
                                       usableVerticalSpacing);
            distanceSquared =
                ((Vector2)candidate.transform.position - slotPosition).sqrMagnitude;
            // Re-applies the lower bound in case the field was set without going through
            // Configure.
            float radius = Mathf.Max(0.1f, spatialOccupancyCaptureRadius);
            return distanceSquared <= radius * radius;
        }

        /// <summary>
        /// A defender that has never been refreshed reports every slot as free. Otherwise a slot is
        /// free when nobody stands in it, or when the asking attacker is the only unit there. Two
        /// units, even if one is the attacker, block it.
        /// </summary>
        private bool IsSpatiallyAvailable(
            SimpleMeleeBrain2D attacker,
            SimpleMeleeBrain2D defender,
            EngagementSlotId slot)
        {
            if (defender == null ||
                !occupancyByDefender.TryGetValue(defender, out SpatialOccupancySet occupancy))
            {
                return true;
            }

            SimpleMeleeBrain2D occupant = occupancy.Occupants[(int)slot];
            int occupantCount = occupancy.OccupantCounts[(int)slot];
            return occupantCount <= 0 ||
                   (occupantCount == 1 && occupant == attacker);
        }

        /// <summary>
        /// Takes the largest spacing any alive unit could yield. Per-pair spacing uses the smaller
        /// unit's values, so this bounds the real spacing from above. Returns the diagonal to an
        /// upper or lower slot plus the capture radius. Example with defaults only: sqrt(0.55² +
        /// 0.42²) ≈ 0.69, plus 0.40 gives about 1.09.
        /// </summary>
        private float ResolveMaximumOccupancySearchRadius(CombatUnitRegistry2D registry)
        {
            float horizontalDistance = minimumHorizontalDistance;
            float usableVerticalSpacing = verticalSlotSpacing;
            foreach (SimpleMeleeBrain2D unit in registry.Units)
            {
                if (!IsAlive(unit))
                {
                    continue;
                }

                horizontalDistance = Mathf.Max(
                    horizontalDistance,
                    unit.AttackDistance * horizontalRangeMultiplier);
                usableVerticalSpacing = Mathf.Max(
                    usableVerticalSpacing,
                    Mathf.Min(verticalSlotSpacing, unit.AttackVerticalTolerance * 0.72f));
            }

            return new Vector2(horizontalDistance, usableVerticalSpacing).magnitude +
                   Mathf.Max(0.1f, spatialOccupancyCaptureRadius);
        }

        /// <summary>
        /// Counts valid links whose current slot, per the last snapshot, holds another unit or more
        /// than one unit.
        /// </summary>
        private int CountSpatialOccupancyConflicts()
        {
            int conflicts = 0;
            foreach (EngagementLink2D link in linksByAttacker.Values)
            {
                if (link != null &&
                    link.IsValid &&
                    !IsSpatiallyAvailable(link.Attacker, link.Defender, link.Slot))
                {
                    conflicts++;
                }
            }

            return conflicts;
        }

        /// <summary>
        /// Besides dropping the unit's own set, empties every other defender's set and resets the
        /// counter, leaving no stale occupant references until the next refresh.
        /// </summary>
        private void RemoveSpatialOccupancyFor(SimpleMeleeBrain2D unit)
        {
            occupancyByDefender.Remove(unit);
            foreach (SpatialOccupancySet occupancy in occupancyByDefender.Values)
            {
                occupancy.Clear();
            }

            SpatiallyOccupiedSlotCount = 0;
        }

        /// <summary>
        /// Left slots use negative x and upper slots positive y; the default arm covers RightLower.
        /// </summary>
        private static Vector2 GetSlotOffset(
            EngagementSlotId slot,
            float horizontalDistance,
            float verticalSpacing)
        {
            switch (slot)
            {
                case EngagementSlotId.LeftUpper:
                    return new Vector2(-horizontalDistance, verticalSpacing);
                case EngagementSlotId.LeftMiddle:
                    return new Vector2(-horizontalDistance, 0f);
                case EngagementSlotId.LeftLower:
                    return new Vector2(-horizontalDistance, -verticalSpacing);
                case EngagementSlotId.RightUpper:
                    return new Vector2(horizontalDistance, verticalSpacing);
                case EngagementSlotId.RightMiddle:
                    return new Vector2(horizontalDistance, 0f);
                default:
                    return new Vector2(horizontalDistance, -verticalSpacing);
            }
        }

        /// <summary>
        /// Mirrors both axes: LeftUpper pairs with RightLower, LeftLower with RightUpper, and the
        /// middle slots with each other.
        /// </summary>
        private static EngagementSlotId GetOppositeSlot(EngagementSlotId slot)
        {
            switch (slot)
            {
                case EngagementSlotId.LeftUpper:
                    return EngagementSlotId.RightLower;
                case EngagementSlotId.LeftMiddle:
                    return EngagementSlotId.RightMiddle;
                case EngagementSlotId.LeftLower:
                    return EngagementSlotId.RightUpper;
                case EngagementSlotId.RightUpper:
                    return EngagementSlotId.LeftLower;
                case EngagementSlotId.RightMiddle:
                    return EngagementSlotId.LeftMiddle;
                default:
                    return EngagementSlotId.LeftUpper;
            }
        }

        /// <summary>
        /// A unit counts as alive only if its component is active and enabled and its Defense
        /// exists and is not dead.
        /// </summary>
        private static bool IsAlive(SimpleMeleeBrain2D brain)
        {
            return brain != null &&
                   brain.isActiveAndEnabled &&
                   brain.Defense != null &&
                   !brain.Defense.IsDead;
        }

        /// <summary>
        /// Requires two distinct living units of different, non-neutral factions. Unlike IsAlive,
        /// it does not check whether the components are active and enabled.
        /// </summary>
        private static bool CanEngage(
            SimpleMeleeBrain2D attacker,
            SimpleMeleeBrain2D defender)
        {
            return attacker != null &&
                   defender != null &&
                   attacker != defender &&
                   attacker.Defense != null &&
                   defender.Defense != null &&
                   !attacker.Defense.IsDead &&
                   !defender.Defense.IsDead &&
                   attacker.Defense.Faction != CombatFaction.Neutral &&
                   defender.Defense.Faction != CombatFaction.Neutral &&
                   attacker.Defense.Faction != defender.Defense.Faction;
        }
    }
}
