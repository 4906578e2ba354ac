/*
 * Lets a wind shader bend vegetation sprites by swapping each sprite for a cached copy whose
 * geometry is a grid of two columns by twelve rows, and by feeding the shader per-renderer shape
 * values. VegetationWind2D.Configure switches the renderer to the wind material the first time it
 * is called. After that, LateUpdate re-runs RefreshBounds whenever the shown sprite changes or a
 * farm plot's rooted state flips. Source maps a bent copy back to its original, so animated sprite
 * swaps and repeated refreshes start from the unbent sprite.
 */
using System.Collections.Generic;
using UnityEngine;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Presentation
{
    /// <summary>Builds and caches vertically subdivided copies of vegetation sprites so a wind
    /// shader can bend the part above a rooted zone.</summary>
    public static class VegetationBendMesh
    {
        /// <summary>
        /// Holds the bent copy for each source sprite; sources is the reverse map from each copy
        /// back to its source.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> meshes = new();
        private static readonly Dictionary<Sprite, Sprite> sources = new();
        public const int VerticalSegments = 12;
        /// <summary>Rounds a height up to the next vertical subdivision boundary of the sprite.</summary>
        public static float LockHeight(Sprite sprite, float desired) { var bounds = sprite.bounds; float segments = Mathf.Ceil((desired - bounds.min.y) / Mathf.Max(.01f, bounds.size.y) * VerticalSegments); return Mathf.Lerp(bounds.min.y, bounds.max.y, Mathf.Clamp01(segments / VerticalSegments)); }

        public static Sprite Source(Sprite sprite) => sprite != null && sources.TryGetValue(sprite, out var source) ? source : sprite;

        public static Sprite Get(Sprite sprite)
        {
            sprite = Source(sprite); if (sprite == null) return null;
            // A destroyed cached copy compares equal to null in Unity, so it is rebuilt.
            if (meshes.TryGetValue(sprite, out var cached) && cached != null) return cached;
            var mesh = Sprite.Create(sprite.texture, sprite.rect, sprite.pivot / sprite.rect.size, sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect, sprite.border);
            mesh.name = sprite.name; mesh.hideFlags = HideFlags.DontSave;
            // 13 rows of 3 vertices give 39 vertices; 12 rows of 2 cells, each split into two
            // triangles, give 144 indices.
            var vertices = new Vector2[(VerticalSegments + 1) * 3]; var triangles = new ushort[VerticalSegments * 2 * 6]; int index = 0;
            // Vertices are in the sprite rect's pixel space, from (0, 0) at the bottom-left to
            // (width, height).
            for (int row = 0; row <= VerticalSegments; row++) for (int column = 0; column <= 2; column++)
                    vertices[row * 3 + column] = new Vector2(sprite.rect.width * column / 2f, sprite.rect.height * row / VerticalSegments);
            for (int row = 0; row < VerticalSegments; row++) for (int column = 0; column < 2; column++)
                {
                    ushort lower0 = (ushort)(row * 3 + column), lower1 = (ushort)(lower0 + 1), upper0 = (ushort)(lower0 + 3), upper1 = (ushort)(upper0 + 1);
                    triangles[index++] = lower0; triangles[index++] = upper0; triangles[index++] = lower1;
                    triangles[index++] = lower1; triangles[index++] = upper0; triangles[index++] = upper1;
                }
            // Both maps are updated, so Source(mesh) returns the original and a later Get on the
            // bent copy returns that same copy.
            mesh.OverrideGeometry(vertices, triangles); meshes[sprite] = mesh; sources[mesh] = sprite; return mesh;
        }
    }

    [DisallowMultipleComponent]
    public sealed class VegetationWind2D : MonoBehaviour
    {
        private SpriteRenderer sprite; private Sprite previousSprite; private Material original, windMaterial; private MaterialPropertyBlock block;
        private float amplitude; private FarmPlot2D plot; private TreeResource2D tree; private bool wasRooted;

        /// <summary>The unbent source of the currently shown sprite.</summary>
        public Sprite SourceSprite => VegetationBendMesh.Source(sprite != null ? sprite.sprite : null);

        public void Configure(SpriteRenderer target, Material material, float strength)
        {
            // Later calls are ignored, so the original material captured here is never overwritten
            // by the wind material.
            if (sprite != null) return;
            plot = target.GetComponentInParent<FarmPlot2D>();
            tree = target.GetComponentInParent<TreeResource2D>();
            sprite = target; original = target.sharedMaterial; windMaterial = material; amplitude = strength;
            block = new MaterialPropertyBlock(); sprite.sharedMaterial = material; RefreshBounds();
        }

        /// <summary>
        /// previousSprite holds the bent copy, so the swap to it inside RefreshBounds does not
        /// retrigger a refresh next frame.
        /// </summary>
        private void LateUpdate() { if (sprite != null && (sprite.sprite != previousSprite || wasRooted != (plot == null || plot.GrowthStage > 0))) RefreshBounds(); }

        private void RefreshBounds()
        {
            // Anything outside a farm plot counts as rooted; a plot counts only once its growth
            // stage is above 0.
            wasRooted = plot == null || plot.GrowthStage > 0;
            var source = VegetationBendMesh.Source(sprite.sprite); if (source == null) return;
            sprite.sprite = VegetationBendMesh.Get(source); previousSprite = sprite.sprite;
            var bounds = source.bounds; float baseY = Mathf.Max(0, bounds.min.y);
            var definition = tree != null ? tree.Definition : null;
            // Example: with no plot, no definition and bounds y from 0 to 2, rootedY is .36 before
            // locking.
            float rootedY = baseY + (bounds.max.y - baseY) * (definition != null ? definition.FixedRootFraction : plot == null ? .18f : .25f);
            // Snapped up to a grid row; with bounds 0 to 2, .36 / 2 * 12 = 2.16 rounds up to 3
            // rows, giving .5.
            rootedY = VegetationBendMesh.LockHeight(source, rootedY);
            sprite.GetPropertyBlock(block);
            // x is the rooted height, y the reciprocal of the span above it (clamped against
            // division by zero), and z the amplitude, which is zero while unrooted.
            block.SetVector("_WindShape", new Vector4(rootedY, 1f / Mathf.Max(.01f, bounds.max.y - rootedY), wasRooted ? amplitude * (definition != null ? definition.WindMultiplier : 1) : 0, 0));
            block.SetVector("_SnowShape", new Vector4(wasRooted ? 2 : 0, bounds.min.y, 1f / Mathf.Max(.01f, bounds.size.y), definition != null ? definition.SnowCanopyStart : 0));
            sprite.SetPropertyBlock(block);
        }

        /// <summary>
        /// Restores the original material only if the wind material is still the one assigned.
        /// </summary>
        private void OnDisable() { if (sprite != null && sprite.sharedMaterial == windMaterial) sprite.sharedMaterial = original; }
        private void OnEnable() { if (sprite != null && windMaterial != null) sprite.sharedMaterial = windMaterial; }
    }
}
