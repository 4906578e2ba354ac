/*
 * Replaces a crop sprite with flax drawn from LineRenderers: five stems and five six-point flower
 * outlines, scaled by growth. Present hides the sprite and adds this component on demand. Draw
 * builds the renderers once, then redraws only when growth, dryness or sorting order change.
 * ApplyWind puts a shared material and per-plant wind values on every line, and once set it is
 * reapplied after each redraw.
 */
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    /// Procedural line-art flax: several slender stems and small blue starflowers from the source soil.
    public sealed class FlaxPlantVisual2D : MonoBehaviour
    {
        /// <summary>
        /// The arrays run in parallel, so index i holds a stem and the flower at its tip.
        /// </summary>
        private LineRenderer[] stems;
        private LineRenderer[] flowers;
        private Material material;
        /// <summary>
        /// Starting at -1 keeps the first Draw from being skipped, unless growth is itself -1.
        /// </summary>
        private float previousGrowth = -1f;
        private Material windMaterial;
        private MaterialPropertyBlock windProperties;
        private bool previousDry;
        private int previousSorting;

        public static void Present(SpriteRenderer source, bool flax, float growth, bool dry)
        {
            FlaxPlantVisual2D visual = source.GetComponent<FlaxPlantVisual2D>();
            // For non-flax, only the stems are hidden. The sprite's enabled state is left as it
            // is.
            if (!flax) { if (visual != null) { Transform stemTransform = visual.gameObject.transform.Find("Flax Stems"); if (stemTransform != null) { stemTransform.gameObject.SetActive(false); } } return; }
            if (visual == null) { visual = source.gameObject.AddComponent<FlaxPlantVisual2D>(); }
            visual.Draw(source, growth, dry);
            source.enabled = false;
        }

        private void Draw(SpriteRenderer source, float growth, bool dry)
        {
            if (stems == null)
            {
                material = new Material(Shader.Find("Sprites/Default"));
                Transform parent = new GameObject("Flax Stems").transform; parent.SetParent(transform, false);
                stems = new LineRenderer[5]; flowers = new LineRenderer[5];
                for (int i = 0; i < stems.Length; i++) { stems[i] = Line(parent, "Stem", 0.028f); flowers[i] = Line(parent, "Blue flower", 0.055f); }
            }
            // Reactivated on every call, since Present may have hidden it.
            stems[0].transform.parent.gameObject.SetActive(true);
            if (Mathf.Approximately(previousGrowth, growth) && previousDry == dry && previousSorting == source.sortingOrder) { return; }
            previousGrowth = growth; previousDry = dry; previousSorting = source.sortingOrder;
            // Clamped growth maps to a height from 0.15 to 0.62. For example, growth 0.5 gives
            // 0.385.
            float height = Mathf.Lerp(0.15f, 0.62f, Mathf.Clamp01(growth));
            for (int i = 0; i < stems.Length; i++)
            {
                // Stems stand at x of -0.24, -0.12, 0, 0.12 and 0.24. Odd stems are 78% tall, and
                // each tip leans outward 0.025 per step from the middle.
                float x = (i - 2) * 0.12f; float stemHeight = height * (i % 2 == 0 ? 1f : 0.78f);
                Vector3 tip = new Vector3(x + (i - 2) * 0.025f, stemHeight, 0f);
                // The path rises to 45%, juts to a point at 56% height and +0.065 x, returns, then
                // climbs to the tip, drawing one side spur.
                stems[i].positionCount = 5; stems[i].SetPositions(new[] { new Vector3(x, 0, 0), new Vector3(x, stemHeight * 0.45f, 0), new Vector3(x + 0.065f, stemHeight * 0.56f, 0), new Vector3(x, stemHeight * 0.45f, 0), tip });
                stems[i].startColor = stems[i].endColor = dry ? new Color(0.56f, 0.44f, 0.22f) : new Color(0.27f, 0.48f, 0.23f);
                // Flowers show only when the plant is not dry and growth is at least 0.6.
                flowers[i].enabled = !dry && growth >= 0.6f;
                flowers[i].positionCount = 6; flowers[i].loop = true;
                // Six points at 60° steps with radius 0.035, with loop closing the hexagon.
                for (int p = 0; p < 6; p++) { float a = p * Mathf.PI / 3f; flowers[i].SetPosition(p, tip + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.035f); }
                flowers[i].startColor = flowers[i].endColor = new Color(0.38f, 0.68f, 0.95f);
                // Flowers sit one sorting order above their stems, so they draw on top.
                stems[i].sortingLayerID = flowers[i].sortingLayerID = source.sortingLayerID; stems[i].sortingOrder = source.sortingOrder; flowers[i].sortingOrder = source.sortingOrder + 1;
            }
            if (windMaterial != null) { ApplyWind(windMaterial); }
        }

        /// Applies the shared wind material to every stem and flower.
        public void ApplyWind(Material shared)
        {
            if (stems == null) { return; }
            windMaterial = shared;
            if (windProperties == null) { windProperties = new MaterialPropertyBlock(); }
            // Derives height from the last drawn growth. For example, 0.385 gives _WindShape x
            // 0.0308 and y about 2.82.
            float height = Mathf.Lerp(0.15f, 0.62f, Mathf.Clamp01(previousGrowth));
            windProperties.SetVector("_WindShape", new Vector4(height * 0.08f, 1f / (height * 0.92f), 0.14f, 1f));
            windProperties.SetVector("_SnowShape", new Vector4(2f, 0f, 1f / Mathf.Lerp(0.15f, 0.62f, Mathf.Clamp01(previousGrowth)), 0));
            // The shared material replaces the per-instance one on each line.
            foreach (LineRenderer stem in stems) { Renderer renderer = stem; renderer.sharedMaterial = shared; renderer.SetPropertyBlock(windProperties); }
            foreach (LineRenderer flower in flowers) { Renderer renderer = flower; renderer.sharedMaterial = shared; renderer.SetPropertyBlock(windProperties); }
        }

        private LineRenderer Line(Transform parent, string name, float width)
        {
            // Local space makes the lines follow the plant's transform.
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>(); line.transform.SetParent(parent, false);
            line.useWorldSpace = false; line.sharedMaterial = material; line.startWidth = line.endWidth = width; return line;
        }

        /// <summary>
        /// The material is created per instance in Draw, so it is destroyed here.
        /// </summary>
        private void OnDestroy() { if (material != null) { Destroy(material); } }
    }
}
