/*
 * Declares the 2D interaction contracts: an interactable exposes its transform, a priority, the
 * option it offers and an attempt method, and separate small interfaces add highlighting, pointer
 * hit tests and blocking.
 */
using UnityEngine;

namespace TopDownActionRPG.Interaction
{
    public interface IInteractable2D
    {
        Transform InteractionTransform { get; }
        int InteractionPriority { get; }

        InteractionOption GetInteraction(PlayerInteractor2D interactor);
        bool TryInteract(PlayerInteractor2D interactor);

    }
    public interface IInteractionHighlight2D { void SetInteractionHighlighted(bool highlighted); }
    public interface IInteractionPointerTarget2D { bool ContainsInteractionPoint(Vector2 worldPosition); }
    public interface IPlayerInteractionBlocker { bool BlocksInteraction { get; } }
}
