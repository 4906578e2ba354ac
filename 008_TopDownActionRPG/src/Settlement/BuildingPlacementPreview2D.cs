/*
 * Draws the build cursor: a tinted sprite of the selected building with a rectangle outlining its
 * footprint, plus a separate rectangle marking the area where building is allowed. All renderers
 * are created once, the first time Show or ShowBuildArea runs, and reused after that. Show places
 * the preview root at the cursor, picks the sprite, resizes the footprint outline from the grid's
 * cell size and tints everything green or red. Hide hides only the cursor preview, while HideAll
 * also hides the build-area outline, which lives on its own object.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Renders a tinted preview sprite and a translucent outline of a building's footprint at the build cursor,
    /// plus an optional outline of the buildable area.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuildingPlacementPreview2D : MonoBehaviour
    {
        /// <summary>
        /// Needed to size the footprint outline and to resolve gate artwork; while it is null the
        /// outline keeps its last corners and gates use their plain closed sprite.
        /// </summary>
        [SerializeField] private SettlementBuildGrid2D buildGrid;

        private GameObject previewRoot;
        private SpriteRenderer previewRenderer;
        private LineRenderer footprintOutline;
        private LineRenderer buildAreaOutline;
        /// <summary>
        /// One material created in EnsureCreated and shared by both line renderers, so it is
        /// destroyed only once, in OnDestroy.
        /// </summary>
        private Material outlineMaterial;

        /// <summary>Points the preview's outline sizing at the same grid the player builds on.</summary>
        public void Configure(SettlementBuildGrid2D grid)
        {
            buildGrid = grid;
        }

        public void Show(BuildingDefinition definition, Vector2 center, bool isValid, bool verticalGate = false,
            bool flippedGate = false, Sprite existingExterior = null)
        {
            // Runs before the null check so that Hide below always has a preview root to
            // deactivate.
            EnsureCreated();
            if (definition == null)
            {
                Hide();
                return;
            }

            previewRoot.SetActive(true);
            previewRoot.transform.position = center;
            // Gates preview the actual closed artwork so players can tell which kind of gate they
            // are placing before committing. Other buildings show the existing exterior or their
            // preview sprite.
            LivestockGate2D gate = definition.Prefab != null ? definition.Prefab.GetComponent<LivestockGate2D>() : null;
            // With a grid, the gate sprite is passed through GateSpriteConnections.Resolve, using
            // the one-cell anchor the cursor snaps to, so the preview can match its neighbours.
            // Without a grid the raw closed sprite is used. For other buildings an existing
            // exterior sprite takes priority over the definition's preview sprite.
            previewRenderer.sprite = gate != null
                ? (buildGrid != null ? GateSpriteConnections.Resolve(gate.ClosedSprite(verticalGate, flippedGate),
                    buildGrid, buildGrid.SnapAnchor(center, Vector2Int.one), verticalGate) : gate.ClosedSprite(verticalGate, flippedGate))
                : existingExterior ?? definition.PreviewSprite;
            previewRenderer.transform.localPosition = definition.PreviewOffset;

            UpdateOutline(definition.Footprint);
            ApplyColor(isValid);
        }

        public void Hide()
        {
            if (previewRoot != null)
            {
                previewRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Use this when building mode ends; Hide alone leaves the build-area outline visible,
        /// because that outline is not parented under the preview root.
        /// </summary>
        public void HideAll()
        {
            Hide();
            if (buildAreaOutline != null)
            {
                buildAreaOutline.gameObject.SetActive(false);
            }
        }

        /// <summary>Draws a thin marker for the rectangle the player may build within, so the build area is visible while choosing where to place a building.</summary>
        public void ShowBuildArea(Rect worldBounds)
        {
            EnsureCreated();
            buildAreaOutline.gameObject.SetActive(true);
            // This outline uses world-space points, so its transform is reset to keep the corners
            // exactly at the given bounds.
            buildAreaOutline.transform.position = Vector3.zero;
            buildAreaOutline.SetPosition(0, new Vector3(worldBounds.xMin, worldBounds.yMin));
            buildAreaOutline.SetPosition(1, new Vector3(worldBounds.xMin, worldBounds.yMax));
            buildAreaOutline.SetPosition(2, new Vector3(worldBounds.xMax, worldBounds.yMax));
            buildAreaOutline.SetPosition(3, new Vector3(worldBounds.xMax, worldBounds.yMin));
        }

        /// <summary>
        /// The build-area object is a child of this component's transform and is destroyed along
        /// with it, so only the material and the preview root need explicit cleanup here.
        /// </summary>
        private void OnDestroy()
        {
            if (outlineMaterial != null)
            {
                Destroy(outlineMaterial);
            }
            if (previewRoot != null)
            {
                Destroy(previewRoot);
            }
        }

        private void EnsureCreated()
        {
            if (previewRoot != null)
            {
                return;
            }

            // The preview root is parented to this object, so the sprite and footprint outline
            // move and hide together.
            previewRoot = new GameObject("Building Placement Preview");
            previewRoot.transform.SetParent(transform, false);

            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(previewRoot.transform, false);
            previewRenderer = visual.AddComponent<SpriteRenderer>();
            // Sorting orders layer the build-area outline (19999) below the sprite (20000) and the
            // footprint outline (20001) above both.
            previewRenderer.sortingOrder = 20000;

            footprintOutline = previewRoot.AddComponent<LineRenderer>();
            // Local-space points let the outline follow the preview root, so only its corners
            // change with the footprint and never with the cursor.
            footprintOutline.useWorldSpace = false;
            footprintOutline.loop = true;
            footprintOutline.positionCount = 4;
            footprintOutline.widthMultiplier = 0.045f;
            footprintOutline.numCornerVertices = 0;
            footprintOutline.numCapVertices = 0;
            outlineMaterial = new Material(Shader.Find("Sprites/Default"));
            footprintOutline.material = outlineMaterial;
            footprintOutline.sortingOrder = 20001;

            GameObject buildArea = new GameObject("Buildable Area Outline");
            buildArea.transform.SetParent(transform, false);
            buildAreaOutline = buildArea.AddComponent<LineRenderer>();
            buildAreaOutline.useWorldSpace = true;
            buildAreaOutline.loop = true;
            buildAreaOutline.positionCount = 4;
            buildAreaOutline.widthMultiplier = 0.08f;
            buildAreaOutline.numCornerVertices = 0;
            buildAreaOutline.numCapVertices = 0;
            buildAreaOutline.material = outlineMaterial;
            buildAreaOutline.sortingOrder = 19999;
            Color areaColor = new Color(0.25f, 0.95f, 0.48f, 0.82f);
            buildAreaOutline.startColor = areaColor;
            buildAreaOutline.endColor = areaColor;
            buildAreaOutline.gameObject.SetActive(false);
        }

        private void UpdateOutline(Vector2Int footprint)
        {
            if (footprintOutline == null || buildGrid == null)
            {
                return;
            }

            // Half extents in world units: a 2×3 footprint with CellSize 1 puts the corners at
            // (±1, ±1.5) around the root's position.
            Vector2 size = new Vector2(footprint.x * buildGrid.CellSize * 0.5f, footprint.y * buildGrid.CellSize * 0.5f);
            footprintOutline.SetPosition(0, new Vector3(-size.x, -size.y));
            footprintOutline.SetPosition(1, new Vector3(-size.x, size.y));
            footprintOutline.SetPosition(2, new Vector3(size.x, size.y));
            footprintOutline.SetPosition(3, new Vector3(size.x, -size.y));
        }

        private void ApplyColor(bool isValid)
        {
            // Both tints keep alpha 0.62 so the ground stays visible under the sprite; the outline
            // reuses the hue at alpha 0.95 so it stands out more.
            Color fill = isValid
                ? new Color(0.35f, 1f, 0.45f, 0.62f)
                : new Color(1f, 0.28f, 0.25f, 0.62f);
            previewRenderer.color = fill;
            Color outline = fill;
            outline.a = 0.95f;
            footprintOutline.startColor = outline;
            footprintOutline.endColor = outline;
        }
    }
}
