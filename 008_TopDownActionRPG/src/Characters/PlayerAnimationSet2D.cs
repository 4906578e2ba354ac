/*
 * Defines player animation data. Each PlayerDirectionalAnimation2D holds down, right and up clips
 * with a rate, an impact frame and a loop flag, and PlayerAnimationSet2D groups one of them for
 * each action. Callers pick an action with Get and a clip for a facing vector with Resolve; left
 * facings get the right clip, and mirroring is left to the renderer. IsComplete reports whether
 * every action has enough frames in all three directions.
 */
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    [System.Serializable]
    public sealed class PlayerDirectionalAnimation2D
    {
        [SerializeField] private Sprite[] down = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] right = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] up = System.Array.Empty<Sprite>();
        [SerializeField, Min(1f)] private float framesPerSecond = 10f;
        [SerializeField, Min(0)] private int impactFrame;
        [SerializeField] private bool loop;

        /// <summary>
        /// Floored at one so that its reciprocal, used as seconds per frame, stays finite.
        /// </summary>
        public float FramesPerSecond => Mathf.Max(1f, framesPerSecond);
        public int ImpactFrame => impactFrame;
        public bool Loop => loop;

        /// <summary>
        /// A minimum below one is treated as one, so every direction needs at least one frame.
        /// </summary>
        public bool HasDirectionalFrames(int minimumCount)
        {
            var expected = Mathf.Max(1, minimumCount);
            return down != null && down.Length >= expected &&
                   right != null && right.Length >= expected &&
                   up != null && up.Length >= expected;
        }

        /// <summary>
        /// Ties go to the side clip, so exact diagonals such as (-0.707, 0.707) and the zero vector
        /// both return right.
        /// </summary>
        public Sprite[] Resolve(Vector2 facing)
        {
            if (Mathf.Abs(facing.x) >= Mathf.Abs(facing.y))
            {
                return right;
            }

            // Any positive y selects up; zero or negative y selects down.
            return facing.y > 0f ? up : down;
        }

        public void Configure(Sprite[] downFrames, Sprite[] rightFrames, Sprite[] upFrames, float fps, int eventFrame, bool shouldLoop)
        {
            down = downFrames ?? System.Array.Empty<Sprite>();
            right = rightFrames ?? System.Array.Empty<Sprite>();
            up = upFrames ?? System.Array.Empty<Sprite>();
            framesPerSecond = Mathf.Max(1f, fps);
            impactFrame = Mathf.Max(0, eventFrame);
            loop = shouldLoop;
        }
    }

    [CreateAssetMenu(fileName = "PlayerAnimationSet", menuName = "Top-Down RPG/Characters/Player Animation Set")]
    public sealed class PlayerAnimationSet2D : ScriptableObject
    {
        [SerializeField] private PlayerDirectionalAnimation2D idle = new PlayerDirectionalAnimation2D();
        [SerializeField] private PlayerDirectionalAnimation2D walk = new PlayerDirectionalAnimation2D();
        [SerializeField] private PlayerDirectionalAnimation2D roll = new PlayerDirectionalAnimation2D();
        [SerializeField] private PlayerDirectionalAnimation2D chop = new PlayerDirectionalAnimation2D();
        [SerializeField] private PlayerDirectionalAnimation2D mine = new PlayerDirectionalAnimation2D();
        [SerializeField] private PlayerDirectionalAnimation2D hoe = new PlayerDirectionalAnimation2D();
        [SerializeField] private PlayerDirectionalAnimation2D water = new PlayerDirectionalAnimation2D();

        /// <summary>
        /// Roll needs eight frames per direction; every other action needs six.
        /// </summary>
        public bool IsComplete =>
            idle != null && idle.HasDirectionalFrames(6) &&
            walk != null && walk.HasDirectionalFrames(6) &&
            roll != null && roll.HasDirectionalFrames(8) &&
            chop != null && chop.HasDirectionalFrames(6) &&
            mine != null && mine.HasDirectionalFrames(6) &&
            hoe != null && hoe.HasDirectionalFrames(6) &&
            water != null && water.HasDirectionalFrames(6);

        /// <summary>
        /// Values not listed fall back to the idle animation.
        /// </summary>
        public PlayerDirectionalAnimation2D Get(PlayerAnimationAction action)
        {
            return action switch
            {
                PlayerAnimationAction.Idle => idle,
                PlayerAnimationAction.Walk => walk,
                PlayerAnimationAction.Roll => roll,
                PlayerAnimationAction.Chop => chop,
                PlayerAnimationAction.Mine => mine,
                PlayerAnimationAction.Hoe => hoe,
                PlayerAnimationAction.Water => water,
                _ => idle
            };
        }

        /// <summary>
        /// Null arguments are replaced with empty animations, so each field ends up non-null and
        /// Get never hands back null for a listed action.
        /// </summary>
        public void Configure(
            PlayerDirectionalAnimation2D idleAnimation,
            PlayerDirectionalAnimation2D walkAnimation,
            PlayerDirectionalAnimation2D rollAnimation,
            PlayerDirectionalAnimation2D chopAnimation,
            PlayerDirectionalAnimation2D mineAnimation,
            PlayerDirectionalAnimation2D hoeAnimation,
            PlayerDirectionalAnimation2D waterAnimation)
        {
            idle = idleAnimation ?? new PlayerDirectionalAnimation2D();
            walk = walkAnimation ?? new PlayerDirectionalAnimation2D();
            roll = rollAnimation ?? new PlayerDirectionalAnimation2D();
            chop = chopAnimation ?? new PlayerDirectionalAnimation2D();
            mine = mineAnimation ?? new PlayerDirectionalAnimation2D();
            hoe = hoeAnimation ?? new PlayerDirectionalAnimation2D();
            water = waterAnimation ?? new PlayerDirectionalAnimation2D();
        }
    }
}
