/*
 * Makes the envoy a one-shot interactable. SetAvailable switches it on or off and shows or hides a
 * floating greeting label that is created on first use. GetInteraction gives the player interactor
 * a prompt only while the envoy is available. TryInteract uses up that availability, hides the
 * label and raises Interacted. Update adds a mouse path: a left click on the envoy's collider,
 * with the player within 1.5 units, calls the same TryInteract.
 */
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Localization;
using TMPro;
using UnityEngine;

namespace TopDownActionRPG.Story
{
    [DisallowMultipleComponent]
    public sealed class StoryEnvoyInteraction2D : MonoBehaviour, IInteractable2D
    {
        private bool available;
        private TMP_Text greeting;

        public event System.Action Interacted;

        public Transform InteractionTransform => transform;
        public int InteractionPriority => 100;

        /// <summary>
        /// The greeting label is created on the first call even when value is false, so later calls
        /// can toggle it directly.
        /// </summary>
        public void SetAvailable(bool value)
        {
            available = value;
            EnsureGreeting();
            greeting.gameObject.SetActive(value);
        }

        public InteractionOption GetInteraction(PlayerInteractor2D actor)
        {
            // When unavailable, returns a default option with no prompt text.
            return available
                ? new InteractionOption(GameLocalization.Get("envoy.greeting") + "   [E]", true)
                : default(InteractionOption);
        }

        public bool TryInteract(PlayerInteractor2D actor)
        {
            if (!available)
            {
                return false;
            }

            // Availability is cleared before Interacted is raised, so repeat attempts are
            // rejected. A handler that calls SetAvailable(true) still leaves the envoy available
            // afterwards.
            available = false;
            // The label exists only once SetAvailable has run, hence the null check.
            if (greeting != null)
            {
                greeting.gameObject.SetActive(false);
            }

            Interacted?.Invoke();
            return true;
        }

        private void EnsureGreeting()
        {
            if (greeting != null)
            {
                return;
            }

            GameObject label = new GameObject("Envoy Greeting");
            label.transform.SetParent(transform, false);
            // The label floats 2.1 units above the envoy and is scaled down to 0.15, with a 5 by
            // 1.5 rect.
            label.transform.localPosition = new Vector3(0f, 2.1f, 0f);
            label.transform.localScale = Vector3.one * 0.15f;
            TextMeshPro text = label.AddComponent<TextMeshPro>();
            text.text = GameLocalization.Get("envoy.greeting");
            text.fontSize = 24f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(1f, 0.88f, 0.42f);
            text.rectTransform.sizeDelta = new Vector2(5f, 1.5f);
            text.sortingOrder = 4000;
            greeting = text;
        }

        private void Update()
        {
            UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            if (!available || mouse?.leftButton.wasPressedThisFrame != true)
            {
                return;
            }

            Camera camera = Camera.main;
            Collider2D body = GetComponentInChildren<Collider2D>();
            PlayerInteractor2D actor = FindAnyObjectByType<PlayerInteractor2D>();
            // Requires a camera, a collider on this object or a child, and a player interactor
            // whose transform is within 1.5 units of the envoy.
            if (camera == null || body == null || actor == null || Vector2.Distance(actor.ActorTransform.position, transform.position) > 1.5f)
            {
                return;
            }
            Vector2 world = camera.ScreenToWorldPoint(mouse.position.ReadValue());
            if (body.OverlapPoint(world))
            {
                TryInteract(actor);
            }
        }
    }
}
