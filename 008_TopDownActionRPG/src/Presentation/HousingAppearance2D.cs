/*
 * Picks a house facade from 24 exteriors, arranged as three completed levels of eight variants
 * each. A stable hash of the instance id chooses the variant, so the same house always gets the
 * same look. The same hash also sets the snow step at which the facade switches to the matching
 * snow exterior. RefreshSnow compares the weather's current step against that threshold, and
 * OnEnable reapplies it. ConfigureExteriors supplies the arrays; ApplyExterior returns false and
 * assigns nothing while the facade or a 24-entry tier array is missing. Doorway and Chimney are
 * returned in world space, while LevelMarker is returned in local space.
 */
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    [DisallowMultipleComponent]
    public sealed class HousingAppearance2D : MonoBehaviour
    {
        public static readonly Vector2 SpriteOffset = new Vector2(-0.125f, -1.1875f);
        public static readonly Vector2 ColliderSize = new Vector2(4.875f, 2f);
        public static readonly Vector2 ColliderOffset = new Vector2(0f, 0.55f);
        [SerializeField] private SpriteRenderer facade;
        [SerializeField] private Sprite[] tierExteriors;
        [SerializeField] private Sprite[] snowExteriors;
        [SerializeField] private Sprite[] windowMasks;
        [SerializeField] private Vector2 doorway = new Vector2(-1f, -2.35f);
        [SerializeField] private Vector2 chimney = new Vector2(1.875f, 4.1875f);
        [SerializeField] private Vector2 levelMarker = new Vector2(-1f, 1.5f);
        [SerializeField] private Vector4 snowRoof = new Vector4(.5f, .4375f, .4375f, 1f);
        [SerializeField] private Vector4 snowRoofExclusion = new Vector4(.75f, .6771f, .82143f, .90625f);
        private int exteriorIndex = -1;
        private int snowStep;
        public Sprite CurrentExterior => facade != null ? facade.sprite : null;
        public Sprite WindowMask { get; private set; }
        public Vector2 Doorway => transform.TransformPoint(doorway);
        public Vector2 Chimney => transform.TransformPoint(chimney);
        public Vector2 LevelMarker => levelMarker;
        /// <summary>
        /// Once an exterior has been assigned, this returns zero. Only houses without an exterior
        /// report the serialized roof rectangle.
        /// </summary>
        public Vector4 SnowRoof => exteriorIndex >= 0 ? Vector4.zero : snowRoof;
        public Vector4 SnowRoofExclusion => snowRoofExclusion;
        public bool ApplyExterior(string instanceId, int completedLevel)
        {
            if (facade == null || tierExteriors == null || tierExteriors.Length != 24) return false;
            // A completedLevel of 5 becomes 2, and -1 becomes 0.
            int level = Mathf.Clamp(completedLevel, 0, 2);
            uint hash = TopDownActionRPG.Settlement.PopulationRules.StableHash(instanceId);
            // For example, a hash of 1234567 gives variant 7. At level 1 the exterior index is 15.
            int stableVariant = (int)(hash % 8u);
            exteriorIndex = level * 8 + stableVariant;
            // The same hash of 1234567 shifted right by 6 is 19290, and 19290 % 4 is 2, so
            // snowStep is 3. snowStep always falls between 1 and 4.
            snowStep = 1 + (int)((hash >> 6) % 4u);
            RefreshSnow(SettlementWeather2D.Active?.HouseSnowStep ?? 0);
            // Shifting binds tighter than the bitwise and, so bit 1 of the variant picks mask 0 or
            // 1, and level 2 adds 2. Variant 7 at level 2 uses mask 3.
            WindowMask = windowMasks[(stableVariant >> 1 & 1) + (level == 2 ? 2 : 0)];
            int sourceY = level == 0 ? 67 : 71;
            // At level 0 the chimney becomes (-0.1875, 3.0) from SpriteOffset plus (-1, 67)/16.
            // Higher levels use 71 and give y 3.25.
            chimney = SpriteOffset + new Vector2(-1f, sourceY) / 16f;
            return true;
        }
        private void OnEnable() => RefreshSnow(SettlementWeather2D.Active?.HouseSnowStep ?? 0);
        internal void RefreshSnow(int accumulationStep)
        {
            // Does nothing until ApplyExterior has succeeded, so the facade sprite is left
            // unchanged.
            if (exteriorIndex < 0) return;
            // Step 0 always shows the plain exterior. Any step of 4 or more shows snow on every
            // assigned house.
            facade.sprite = accumulationStep >= snowStep ? snowExteriors[exteriorIndex] : tierExteriors[exteriorIndex];
        }
        public void ConfigureExteriors(SpriteRenderer visual, Sprite[] exteriors, Sprite[] winter, Sprite[] masks)
        {
            // Only the x values move here, to -1.375. The y values of the doorway and level marker
            // keep their current values.
            doorway.x = SpriteOffset.x + -1.25f; levelMarker.x = doorway.x;
            facade = visual; tierExteriors = exteriors; snowExteriors = winter; windowMasks = masks;
        }
        /// <summary>
        /// The chimney set here is overwritten by any later successful ApplyExterior.
        /// </summary>
        public void Configure(Vector2 doorPoint, Vector2 chimneyPoint, Vector2 markerPoint)
        { doorway = doorPoint; chimney = chimneyPoint; levelMarker = markerPoint; }
    }
}
