/*
 * A ScriptableObject holding bow, drawn bow and arrow sprites, with a nock offset for each bow
 * pose and a constant resource path.
 */
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    public sealed class HuntingToolVisuals : ScriptableObject
    {
        public const string ResourcePath = "Characters/HuntingTools";
        public Sprite bow;
        public Sprite drawnBow;
        public Sprite arrow;
        public Vector2 bowNock;
        public Vector2 drawnBowNock;
    }
}
