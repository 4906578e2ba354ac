/*
 * Handle to one attacker's reserved slot against a defender, created by EngagementSlotSystem2D. It
 * keeps no reservation state of its own: validity, mutual engagement and world position are all
 * asked of the owning slot system. A link therefore goes invalid as soon as the owner stops
 * reserving it or either unit dies.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    public sealed class EngagementLink2D
    {
        private readonly EngagementSlotSystem2D owner;

        internal EngagementLink2D(
            EngagementSlotSystem2D slotOwner,
            SimpleMeleeBrain2D attacker,
            SimpleMeleeBrain2D defender,
            EngagementSlotId slot)
        {
            owner = slotOwner;
            Attacker = attacker;
            Defender = defender;
            Slot = slot;
        }

        public SimpleMeleeBrain2D Attacker { get; }
        public SimpleMeleeBrain2D Defender { get; }
        public EngagementSlotId Slot { get; private set; }
        public bool IsValid =>
            owner != null &&
            owner.IsReserved(this) &&
            Attacker != null &&
            Defender != null &&
            Attacker.Defense != null &&
            Defender.Defense != null &&
            !Attacker.Defense.IsDead &&
            !Defender.Defense.IsDead;
        public bool IsMutual => IsValid && owner.IsMutuallyEngaged(this);
        public Vector2 WorldPosition =>
            owner != null ? owner.GetWorldPosition(this) : Vector2.zero;

        /// <summary>
        /// Passes the attacker, not this link, to the owner's Release.
        /// </summary>
        internal void Release()
        {
            owner?.Release(Attacker);
        }

        /// <summary>
        /// Internal setter so the slot system can move this link to another slot while keeping the
        /// same link object.
        /// </summary>
        internal void SetSlot(EngagementSlotId slot)
        {
            Slot = slot;
        }
    }
}
