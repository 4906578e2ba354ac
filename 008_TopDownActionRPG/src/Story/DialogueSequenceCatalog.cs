/*
 * Holds dialogue data as Unity assets. A catalog keeps an array of sequences, and each sequence
 * has an id and an ordered list of lines that pair a speaker id with a localization text key. Both
 * asset types can be filled in the inspector or through Configure at runtime. Configure turns null
 * arrays and strings into empty ones, so lookups and line lists never see null.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Story
{
    [CreateAssetMenu(menuName = "Top-Down RPG/Story/Dialogue Catalog", fileName = "DialogueCatalog")]
    public sealed class DialogueSequenceCatalog : ScriptableObject
    {
        [SerializeField] private DialogueSequenceDefinition[] sequences = Array.Empty<DialogueSequenceDefinition>();
        /// <summary>
        /// Scans the array in order and compares ids ordinally, so case matters and the first entry
        /// wins if two share an id. Null slots are skipped. A blank id or no match both return
        /// null.
        /// </summary>
        public DialogueSequenceDefinition Find(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId)) return null;
            foreach (DialogueSequenceDefinition sequence in sequences)
                if (sequence != null && string.Equals(sequence.SequenceId, sequenceId, StringComparison.Ordinal)) return sequence;
            return null;
        }

        public void Configure(DialogueSequenceDefinition[] configured) { sequences = configured ?? Array.Empty<DialogueSequenceDefinition>(); }
    }

    [Serializable]
    public struct DialogueLineDefinition
    {
        [SerializeField] private string speakerId; [SerializeField] private string textKey;
        public string SpeakerId => speakerId; public string TextKey => textKey;
        public DialogueLineDefinition(string speaker, string localizationKey) { speakerId = speaker ?? string.Empty; textKey = localizationKey ?? string.Empty; }
    }

    [CreateAssetMenu(menuName = "Top-Down RPG/Story/Dialogue Sequence", fileName = "DialogueSequence")]
    public sealed class DialogueSequenceDefinition : ScriptableObject
    {
        [SerializeField] private string sequenceId;
        [SerializeField] private DialogueLineDefinition[] lines = Array.Empty<DialogueLineDefinition>();
        public string SequenceId => sequenceId;
        public IReadOnlyList<DialogueLineDefinition> Lines => lines;
        public void Configure(string id, DialogueLineDefinition[] configuredLines) { sequenceId = id ?? string.Empty; lines = configuredLines ?? Array.Empty<DialogueLineDefinition>(); }
    }
}
