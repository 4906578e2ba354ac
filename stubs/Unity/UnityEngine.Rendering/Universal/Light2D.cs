// Stand-in for the Universal Render Pipeline's Light2D: keeps the light's values; nothing is lit.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Light2D : MonoBehaviour
    {
        public enum LightType { Sprite = 2, Global = 4 }
        public enum OverlapOperation { Additive = 0 }

        public LightType lightType { get; set; } = (LightType)3; // Point, the package's default
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int blendStyleIndex { get; set; }
        public OverlapOperation overlapOperation { get; set; }
        public Sprite lightCookieSprite { get; set; }
        // A new light lights every sorting layer.
        public int[] targetSortingLayers { get; set; } = SortingLayer.layerIDs;
    }
}
