/*
 * Holds the terrain sprite sets and the cloud-shadow shader as an asset made from the editor's
 * Create menu. Each array property returns an empty array instead of null, so readers can loop
 * without checking; the two dual-grid sets start with 16 slots.
 */
using UnityEngine;

namespace TopDownActionRPG.World
{
    [CreateAssetMenu(
        fileName = "TerrainVisualPalette",
        menuName = "Top-Down RPG/World/Terrain Visual Palette")]
    public sealed class TerrainVisualPalette : ScriptableObject
    {
        [SerializeField] private Sprite[] dirtGround = System.Array.Empty<Sprite>();

        [SerializeField] private Sprite[] greenGrassDualGrid = new Sprite[16];
        [SerializeField] private Sprite[] snowDualGrid = new Sprite[16];
        [SerializeField] private Sprite[] flowerDecorations = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] grassDecorations = System.Array.Empty<Sprite>();

        [SerializeField] private Shader cloudShadowShader;

        /// <summary>
        /// A field left null in serialized data still reads as an empty array here.
        /// </summary>
        public Sprite[] DirtGround => dirtGround ?? System.Array.Empty<Sprite>();
        public Sprite[] GreenGrassDualGrid => greenGrassDualGrid ?? System.Array.Empty<Sprite>();
        public Sprite[] SnowDualGrid => snowDualGrid ?? System.Array.Empty<Sprite>();
        public Sprite[] FlowerDecorations => flowerDecorations ?? System.Array.Empty<Sprite>();
        public Sprite[] GrassDecorations => grassDecorations ?? System.Array.Empty<Sprite>();
        public Shader CloudShadowShader => cloudShadowShader;
    }
}
