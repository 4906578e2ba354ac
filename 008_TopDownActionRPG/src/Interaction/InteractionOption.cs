/*
 * Immutable pair of the prompt text shown for an interaction and whether the interaction can be
 * performed; a null prompt becomes empty.
 */
using UnityEngine;
using TopDownActionRPG.Items;

namespace TopDownActionRPG.Interaction
{
    public readonly struct InteractionOption
    {
        public InteractionOption(string prompt, bool canInteract)
        {
            Prompt = prompt ?? string.Empty;
            CanInteract = canInteract;
        }

        public string Prompt { get; }
        public bool CanInteract { get; }
    }
}
