/*
 * Holds the editable look of a world-space health bar: its sprite, its tiled size, its offset from
 * the unit, two tints and a base sorting order, which the bar component reads when it builds its
 * renderers.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat.UI
{
    [CreateAssetMenu(
        fileName = "CombatHealthBarStyle",
        menuName = "Top-Down RPG/Combat/Health Bar Style")]
    public sealed class CombatHealthBarStyle : ScriptableObject
    {
        [SerializeField]
        private Sprite barSprite;

        [SerializeField]
        private Vector2 barSize = new Vector2(0.8f, 0.2f);

        [SerializeField]
        private Vector2 worldOffset = new Vector2(0f, 1.05f);

        [SerializeField]
        private Color backgroundTint = new Color(0.16f, 0.09f, 0.08f, 0.82f);

        [SerializeField]
        private Color fillTint = Color.white;

        [SerializeField]
        private int sortingOrder = 940;

        public Sprite BarSprite => barSprite;

        public Vector2 BarSize => barSize;

        public Vector2 WorldOffset => worldOffset;

        public Color BackgroundTint => backgroundTint;

        public Color FillTint => fillTint;

        public int SortingOrder => sortingOrder;

        public void Configure(Sprite sprite, Vector2 size, Vector2 offset)
        {
            barSprite = sprite;
            // Each axis has a lower limit of 0.2 by 0.04, so a requested size of (0.1, 0.5) is
            // stored as (0.2, 0.5); the sprite and offset are stored as given.
            barSize = new Vector2(
                Mathf.Max(0.2f, size.x),
                Mathf.Max(0.04f, size.y));
            worldOffset = offset;
        }
    }
}
