/*
 * An interactable table that opens the settlement command table UI. If no UI is configured, Awake
 * looks one up, including inactive objects. The interaction is offered as available only when a UI
 * exists. TryInteract succeeds only if the UI's Open call accepts this table.
 */
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class ExpeditionCommandTable2D : MonoBehaviour, IInteractable2D
    {
        /// <summary>
        /// Default prompt source text, which is passed through source translation when shown.
        /// </summary>
        [SerializeField] private string prompt = "[E] 查看出征计划";
        [SerializeField] private int interactionPriority = 40;
        [SerializeField] private SettlementCommandTableUI commandTableUI;

        public Transform InteractionTransform => transform;
        public int InteractionPriority => interactionPriority;
        private void Awake()
        {
            if (commandTableUI == null) commandTableUI = FindAnyObjectByType<SettlementCommandTableUI>(FindObjectsInactive.Include);
        }

        public void Configure(SettlementCommandTableUI tableUI)
        {
            commandTableUI = tableUI;
        }

        /// <summary>
        /// A blank or whitespace value restores the default prompt.
        /// </summary>
        public void ConfigurePrompt(string value) => prompt = string.IsNullOrWhiteSpace(value) ? "[E] 查看出征计划" : value;

        public InteractionOption GetInteraction(PlayerInteractor2D interactor) => new InteractionOption(GameLocalization.TranslateSource(prompt), commandTableUI != null);

        public bool TryInteract(PlayerInteractor2D interactor) => commandTableUI != null && commandTableUI.Open(this);
    }
}
