/*
 * Builds mirrored sprite copies for residents, operational buildings other than farm plots, and
 * trees that stand near water cells, and repositions them every LateUpdate. Initialize must run
 * first: it creates the shared reflection material from WaterSurface2D's mask and the grid's
 * extent, and LateUpdate does nothing until that material exists. Every 1.5 unscaled seconds Scan
 * adds entries for newly qualifying actors and destroys those that no longer qualify. Each frame,
 * every copy is flipped about its actor's pivot height and sorted just above the water chunks on
 * the Ground layer.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TopDownActionRPG.Settlement
{
    [DefaultExecutionOrder(450)]
    public sealed class WaterReflections2D : MonoBehaviour
    {
        private sealed class Mirror
        {
            public Component actor;
            public TopDownSpriteSorter sorter;
            public GameObject root;
            public SpriteRenderer[] sources;
            public SpriteRenderer[] copies;
        }
        /// <summary>
        /// Keyed by entity id. Each entry owns its root GameObject, and the root is destroyed when
        /// a later scan no longer wants that id.
        /// </summary>
        private readonly Dictionary<EntityId, Mirror> mirrors = new Dictionary<EntityId, Mirror>();
        private MaterialPropertyBlock properties;
        private Material material;
        private SettlementBuildGrid2D grid;
        private WaterField field;
        private WaterSurface2D surface;
        /// <summary>
        /// Starts at zero, so the first LateUpdate after Initialize scans at once.
        /// </summary>
        private float nextScan;

        public int ActorCount => mirrors.Count;

        public void Initialize(SettlementBuildGrid2D buildGrid, WaterField waterField, WaterSurface2D waterSurface)
        {
            grid = buildGrid;
            field = waterField;
            surface = waterSurface;
            properties = new MaterialPropertyBlock();
            Shader shader = ArtResources.Load<Shader>("Settlement/Water/PixelWaterReflection");
            if (shader == null) throw new System.InvalidOperationException("Pixel water reflection shader is missing.");
            material = new Material(shader) { name = "Shared Water Reflections" };
            material.SetTexture("_WaterMask", surface.ReflectionMask);
            material.SetVector("_MapOrigin", grid.WorldOrigin);
            material.SetVector("_MapSize", (Vector2)grid.GridSize * grid.CellSize);
            // With 32 pixels per cell and a cell size of 0.5, this gives 64 shader pixels per
            // world unit.
            material.SetFloat("_PixelScale", WaterSurface2D.PixelsPerCell / grid.CellSize);
        }

        void LateUpdate()
        {
            if (material == null) return;
            // Uses unscaled time, so scanning keeps its pace while the game's time scale is zero.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 1.5f; Scan(); }
            // Reflect the settlement's time presentation: water animates only while time passes,
            // and its ambient light matches the tilemap's day/night level.
            material.SetFloat("_WaterTime", surface.AnimationTime);
            material.SetColor("_Ambient", surface.Ambient);
            foreach (var entry in mirrors.Values)
            {
                // A destroyed or inactive actor only hides its mirror root here; the entry itself
                // goes away on the next scan.
                bool active = entry.actor != null && entry.actor.gameObject.activeInHierarchy;
                entry.root.SetActive(active);
                if (!active) continue;
                Vector3 pivot = entry.sorter != null ? entry.sorter.SortPosition : entry.actor.transform.position;
                float mirrorLine = pivot.y;
                // Holds the lowest sorting order among the live sources and becomes the base for
                // the copies' relative order.
                int originalBottom = int.MaxValue;
                foreach (var original in entry.sources) if (original != null) originalBottom = Mathf.Min(originalBottom, original.sortingOrder);
                for (int sourceIndex = 0; sourceIndex < entry.sources.Length; sourceIndex++)
                {
                    SpriteRenderer source = entry.sources[sourceIndex], copy = entry.copies[sourceIndex];
                    bool visible = source != null && source.enabled && source.gameObject.activeInHierarchy && !source.forceRenderingOff && source.color.a > 0.01f;
                    copy.enabled = visible;
                    if (!visible) continue;
                    Vector3 sourcePosition = source.transform.position;
                    // Every sprite of the actor is reflected beneath the actor's shared pivot,
                    // while its ordering always originates from this sprite.
                    copy.transform.position = new Vector3(sourcePosition.x, 2f * mirrorLine - sourcePosition.y, sourcePosition.z);
                    // A vertical flip reverses the apparent turn, so the Z rotation is negated.
                    copy.transform.rotation = Quaternion.Euler(0f, 0f, -source.transform.eulerAngles.z);
                    Vector3 scale = source.transform.lossyScale;
                    // The Y scale is negated to flip the sprite. A source that is already flipY
                    // keeps a positive Y scale, because the two flips cancel. The sprite flags are
                    // then cleared, since the transform now carries both flips.
                    copy.transform.localScale = new Vector3(source.flipX ? -scale.x : scale.x, source.flipY ? scale.y : -scale.y, scale.z);
                    copy.sprite = source.sprite; copy.flipX = copy.flipY = false; copy.drawMode = source.drawMode; copy.size = source.size;
                    // The offset from the lowest source is clamped to 0..6. A source at order 105
                    // with a bottom of 100 therefore gets -9963, which keeps every copy above the
                    // water chunks drawn at -9970.
                    copy.sortingOrder = -9968 + Mathf.Clamp(source.sortingOrder - originalBottom, 0, 6); copy.color = Color.white;
                    // A single property block is shared by all copies, so it is cleared before
                    // each one to avoid carrying over another sprite's values.
                    properties.Clear();
                    properties.SetFloat("_MirrorLine", mirrorLine);
                    // The tint dims the source colour per channel and keeps 28 percent of its
                    // alpha.
                    properties.SetColor("_MirrorTint", new Color(source.color.r * 0.72f, source.color.g * 0.87f, source.color.b * 0.86f, source.color.a * .28f));
                    copy.SetPropertyBlock(properties);
                }
            }
        }

        private void Scan()
        {
            // Collects the ids that qualify in this scan. Any mirror whose id is missing from the
            // set is destroyed below.
            HashSet<EntityId> wanted = new HashSet<EntityId>();
            foreach (VillageResident2D resident in SettlementSceneIndex.Residents)
                Consider(resident, wanted);
            foreach (PlacedBuilding2D building in SettlementSceneIndex.Buildings)
                if (building.IsOperational && building.Definition.BuildingId != "building_farm_plot") Consider(building, wanted);
            foreach (TreeResource2D tree in Object.FindObjectsByType<TreeResource2D>())
                Consider(tree, wanted);
            // Materialized with ToArray so entries can be removed from the dictionary inside the
            // loop.
            foreach (EntityId id in mirrors.Keys.Where(id => !wanted.Contains(id)).ToArray())
            { Destroy(mirrors[id].root); mirrors.Remove(id); }
        }

        private void Consider(Component actor, HashSet<EntityId> wanted)
        {
            if (!actor.gameObject.activeInHierarchy) return;
            // With no water cells nothing qualifies, so the removal step clears every existing
            // mirror.
            if (field.Cells.Count == 0) return;
            var sorter = actor.GetComponent<TopDownSpriteSorter>();
            // Converts the pivot into fractional grid-cell coordinates.
            Vector2 footprint = ((sorter != null ? sorter.SortPosition : actor.transform.position) - (Vector3)grid.WorldOrigin) / grid.CellSize;
            bool near = false;
            // Looks for water in a window of 11 columns and rows -7 to +1 around the pivot, most
            // of it below the actor. A footprint of (10.4, 20.7) checks x 5..15 and y 13..21.
            for (int y = -7; y <= 1 && !near; y++)
                for (int x = -5; x <= 5; x++)
                    if (field.Cells.Contains(Vector2Int.FloorToInt(footprint) + new Vector2Int(x, y))) { near = true; break; }
            if (!near) return;
            // The id is marked wanted before the existing-entry check so that existing mirrors
            // survive the scan. An actor with no qualifying renderers is still marked wanted but
            // gets no entry, so it is examined again on each scan.
            EntityId id = actor.GetEntityId(); wanted.Add(id); if (mirrors.ContainsKey(id)) return;
            // Includes inactive children so that sprites enabled later already have copies.
            // Ground-layer renderers and renderers whose names contain "shadow" are skipped. The
            // source list is fixed once the entry is created.
            SpriteRenderer[] sources = actor.GetComponentsInChildren<SpriteRenderer>(true).Where(r =>
                r.sortingLayerName != "Ground" && r.name.IndexOf("shadow", System.StringComparison.OrdinalIgnoreCase) < 0).ToArray();
            if (sources.Length == 0) return;
            Mirror entry = new Mirror { actor = actor, sorter = sorter, sources = sources, copies = new SpriteRenderer[sources.Length], root = new GameObject("Water Mirror " + actor.name) };
            entry.root.transform.SetParent(transform, false);
            for (int sourceIndex = 0; sourceIndex < sources.Length; sourceIndex++)
            {
                var child = new GameObject("Mirror " + sources[sourceIndex].name);
                child.transform.SetParent(entry.root.transform, false);
                var mirrored = child.AddComponent<SpriteRenderer>();
                // Copies use the shared reflection material on the Ground layer. Their positions
                // and property blocks are set in LateUpdate.
                mirrored.sharedMaterial = material; mirrored.sortingLayerName = "Ground";
                entry.copies[sourceIndex] = mirrored;
            }
            mirrors.Add(id, entry);
        }

        /// <summary>
        /// The material created in Initialize belongs to this component and is destroyed with it.
        /// </summary>
        void OnDestroy() { if (material != null) Destroy(material); }
    }
}
