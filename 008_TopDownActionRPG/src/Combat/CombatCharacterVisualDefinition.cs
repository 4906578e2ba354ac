/*
 * Stores keyed clips of sprite frames in a ScriptableObject asset created from the editor menu,
 * and returns a clip's frames by key.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Groups prepared character clips by key.
    /// </summary>
    [CreateAssetMenu(fileName = "CombatCharacterVisuals", menuName = "Top-Down RPG/Combat/Character Visuals")]
    public sealed class CombatCharacterVisualDefinition : ScriptableObject
    {
        [SerializeField] private CombatSpriteClip[] clips = System.Array.Empty<CombatSpriteClip>();

        public System.Collections.Generic.IReadOnlyList<CombatSpriteClip> Clips => clips;

        /// <summary>
        /// Matches keys ignoring case and returns the first matching clip's frames; a blank key, no
        /// clips or no match all give an empty array.
        /// </summary>
        public Sprite[] GetFrames(string clipKey)
        {
            if (string.IsNullOrWhiteSpace(clipKey) || clips == null)
            {
                return System.Array.Empty<Sprite>();
            }

            foreach (CombatSpriteClip clip in clips)
            {
                if (clip != null
                    && string.Equals(clip.Key, clipKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    return clip.Frames;
                }
            }

            return System.Array.Empty<Sprite>();
        }
    }

    [System.Serializable]
    public sealed class CombatSpriteClip
    {
        [SerializeField] private string key;
        [SerializeField] private Sprite[] frames = System.Array.Empty<Sprite>();

        /// <summary>
        /// Null arguments become an empty key and an empty frame array, and Frames also never
        /// returns null.
        /// </summary>
        public CombatSpriteClip(string clipKey, Sprite[] clipFrames)
        {
            key = clipKey ?? string.Empty;
            frames = clipFrames ?? System.Array.Empty<Sprite>();
        }

        public string Key => key;
        public Sprite[] Frames => frames ?? System.Array.Empty<Sprite>();
    }
}
