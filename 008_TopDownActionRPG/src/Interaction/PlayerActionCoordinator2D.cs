/*
 * Holds a single interaction lock for the player object. An owner takes the lock with
 * TryBeginInteraction and must release it with EndInteraction. While the lock is held, combat is
 * reported as not allowed. Taking the lock also fails while any enabled component on the same
 * GameObject implements IPlayerInteractionBlocker and reports BlocksInteraction. Disabling this
 * component drops the lock.
 */
using UnityEngine;
using TopDownActionRPG.Interaction;

namespace TopDownActionRPG.Interaction
{
    [DisallowMultipleComponent]
    public sealed class PlayerActionCoordinator2D : MonoBehaviour
    {
        private Object interactionOwner;

        /// <summary>
        /// Unity's overloaded comparison makes a destroyed owner read as null, so the lock counts
        /// as released once its owner is destroyed.
        /// </summary>
        public bool IsInteractionActive => interactionOwner != null;
        public bool AllowsCombat => !IsInteractionActive;
        public bool CanStartInteraction => !IsInteractionActive && !HasInteractionBlocker();

        public bool TryBeginInteraction(Object owner)
        {
            // A second TryBeginInteraction fails while any owner holds the lock, even when it is
            // the same owner.
            if (owner == null || !CanStartInteraction)
            {
                return false;
            }

            interactionOwner = owner;
            return true;
        }

        // Ending must be tied to the owner that acquired the lock; otherwise an
        // old UI close event could release a different, newer interaction.
        public void EndInteraction(Object owner)
        {
            if (owner != null && interactionOwner == owner)
            {
                interactionOwner = null;
            }
        }

        private void OnDisable()
        {
            interactionOwner = null;
        }

        private bool HasInteractionBlocker()
        {
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                if (component != null && component.enabled
                    && component is IPlayerInteractionBlocker blocker
                    && blocker.BlocksInteraction)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
