/*
 * An interactable water source that refills the player's water container. Both methods look up the
 * container capability from the interactor. With no container, no interaction is offered. With a
 * full container, a localized "full" message is shown as unavailable and interacting fails.
 * Otherwise the translated refill prompt is offered, and interacting refills the container.
 */
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class WaterSource2D : MonoBehaviour, IInteractable2D
    {
        [SerializeField] private string refillPrompt = "[E] 装满水壶";
        [SerializeField] private int interactionPriority = 5;

        public Transform InteractionTransform => transform;
        public int InteractionPriority => interactionPriority;

        public InteractionOption GetInteraction(PlayerInteractor2D interactor)
        {
            WaterContainer2D container = interactor.GetCapability<WaterContainer2D>();
            if (container == null) return default;

            return container.IsFull
                ? new InteractionOption(GameLocalization.Get("interaction.watering_can_full"), false)
                : new InteractionOption(GameLocalization.TranslateSource(refillPrompt), true);
        }

        public bool TryInteract(PlayerInteractor2D interactor)
        {
            WaterContainer2D container = interactor.GetCapability<WaterContainer2D>();
            if (container == null || container.IsFull) return false;

            container.Refill();
            return true;
        }

        /// <summary>
        /// Values are stored exactly as given; a blank prompt gets no fallback text.
        /// </summary>
        public void Configure(string prompt, int priority)
        {
            refillPrompt = prompt;
            interactionPriority = priority;
        }
    }
}
