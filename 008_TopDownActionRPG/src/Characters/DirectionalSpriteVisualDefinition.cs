/*
 * Holds eight inspector-assigned sprite lists, idle and run for four directions, and hands them
 * out as two four-entry arrays. DirectionalSpriteAnimator indexes these arrays by its facing enum,
 * so the order inside each factory method must stay Down, Left, Right, Up.
 */
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    /// <summary>
    /// List source frames in Down, Left, Right, Up order.
    /// </summary>
    [CreateAssetMenu(
        fileName = "DirectionalSpriteVisuals",
        menuName = "Top-Down RPG/Characters/Directional Sprite Visuals")]
    public sealed class DirectionalSpriteVisualDefinition : ScriptableObject
    {
        [SerializeField] private Sprite[] idleDown = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] idleLeft = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] idleRight = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] idleUp = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] runDown = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] runLeft = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] runRight = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] runUp = System.Array.Empty<Sprite>();

        /// <summary>
        /// Null fields become empty arrays, so consumers can read Length without null checks; the
        /// non-null inner arrays are the serialized fields themselves.
        /// </summary>
        public Sprite[][] CreateIdleFrameSet()
        {
            return new[] { idleDown ?? System.Array.Empty<Sprite>(), idleLeft ?? System.Array.Empty<Sprite>(), idleRight ?? System.Array.Empty<Sprite>(), idleUp ?? System.Array.Empty<Sprite>() };
        }

        public Sprite[][] CreateRunFrameSet()
        {
            return new[] { runDown ?? System.Array.Empty<Sprite>(), runLeft ?? System.Array.Empty<Sprite>(), runRight ?? System.Array.Empty<Sprite>(), runUp ?? System.Array.Empty<Sprite>() };
        }
    }
}
