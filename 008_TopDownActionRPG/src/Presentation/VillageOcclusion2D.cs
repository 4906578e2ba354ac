/*
 * Each frame, and after scripts with lower execution order, this component sends reveal circles
 * around nearby actors to the shaders of building and tree sprites through a
 * MaterialPropertyBlock. Configure stores the commander and the main camera, creates the block and
 * runs Discover, which collects building surfaces, tree wind renderers and legacy actor renderers.
 * LateUpdate updates the surfaces unless a modal is open. It then zeroes the settings on renderers
 * touched last frame but not this frame, and swaps the two sets. Ink tests use cached
 * physics-shape outlines, and PickRear returns the rearmost operational building under a point.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    [DefaultExecutionOrder(500)]
    public sealed partial class VillageOcclusion2D : MonoBehaviour
    {
        /// <summary>
        /// The maximum number of reveal circles sent per renderer. It sizes the centers and
        /// distances arrays.
        /// </summary>
        private const int RevealCapacity = 16;
        private static readonly int Settings = Shader.PropertyToID("_VillageOcclusion");
        private static readonly int Centers = Shader.PropertyToID("_VillageRevealCenters");
        private static readonly int RearSprite = Shader.PropertyToID("_VillageRearSprite");
        private static readonly int RearRect = Shader.PropertyToID("_VillageRearUV");
        private static readonly int RearX = Shader.PropertyToID("_VillageRearLocalX");
        private static readonly int RearY = Shader.PropertyToID("_VillageRearLocalY");
        /// <summary>
        /// One occluding renderer with its owning building and that building's night light. Both
        /// are null for trees.
        /// </summary>
        private readonly struct Surface
        {
            public readonly SpriteRenderer Renderer;
            public readonly PlacedBuilding2D Building;
            public readonly BuildingNightLight2D NightLight;
            public Surface(SpriteRenderer renderer, PlacedBuilding2D building = null)
            {
                Renderer = renderer;
                Building = building;
                NightLight = building != null ? building.GetComponent<BuildingNightLight2D>() : null;
            }
        }
        private readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// A reusable buffer for GetComponentsInChildren, so Discover does not allocate a list per
        /// building.
        /// </summary>
        private readonly List<SpriteRenderer> childSprites = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> legacyActors = new List<SpriteRenderer>();
        private readonly struct Actor
        {
            public readonly Bounds Bounds;
            public readonly int Layer;
            public readonly int Order;
            /// <summary>
            /// xy holds the actor centre and z holds 1/radius². Bounds of 1×1.6 give radius
            /// 1.6×1.25 = 2.0, so z = 0.25.
            /// </summary>
            public readonly Vector4 Circle;
            public Actor(Bounds bounds, int layer, int order)
            {
                Bounds = bounds;
                Layer = layer;
                Order = order;
                // The radius is the longer side ×1.25, clamped to [0.65, 2.25], so tiny or huge
                // actors still get a usable circle.
                float radius = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.y) * 1.25f, 0.65f, 2.25f);
                Circle = new Vector4(bounds.center.x, bounds.center.y, 1f / (radius * radius), 0f);
            }
        }
        private readonly List<Actor> actors = new List<Actor>();
        /// <summary>
        /// Physics-shape outlines cached per sprite, filled on the first ink test of that sprite.
        /// </summary>
        private readonly Dictionary<Sprite, Vector2[][]> contours = new Dictionary<Sprite, Vector2[][]>();
        /// <summary>
        /// The camera frustum planes that AddActor tests actor bounds against.
        /// </summary>
        private readonly Plane[] view = new Plane[6];
        private readonly Vector4[] centers = new Vector4[RevealCapacity];
        private readonly float[] distances = new float[RevealCapacity];
        private MaterialPropertyBlock properties;
        private CommanderController2D commander;
        private Camera worldCamera;
        private float nextDiscovery;
        /// <summary>
        /// previous holds the renderers given occlusion values last frame, and applied holds those
        /// written this frame. The two sets are swapped each LateUpdate.
        /// </summary>
        private HashSet<SpriteRenderer> previous = new HashSet<SpriteRenderer>();
        private HashSet<SpriteRenderer> applied = new HashSet<SpriteRenderer>();
        public void Configure(CommanderController2D owner)
        {
            commander = owner;
            worldCamera = Camera.main;
            properties = new MaterialPropertyBlock();
            Discover();
        }
        internal static bool IsVisible(SpriteRenderer sprite) =>
            sprite != null && sprite.enabled && sprite.gameObject.activeInHierarchy && !sprite.forceRenderingOff
                && sprite.sprite != null && sprite.color.a > 0.01f;
        internal static bool IsBuildingSurface(SpriteRenderer sprite)
        {
            // A renderer counts as a building surface only if it is on the "Default" sorting layer
            // and carries a TopDownSpriteSorter.
            return sprite.sortingLayerName == "Default"
                && sprite.TryGetComponent<TopDownSpriteSorter>(out _);
        }
        internal static Bounds InkBounds(SpriteRenderer renderer)
        {
            Rect rect = SpriteSilhouette2D.Bounds(renderer.sprite);
            // Flipping mirrors the rect around the pivot: x from 0.2 to 1.0 becomes −1.0 to −0.2.
            if (renderer.flipX) rect.x = -rect.xMax;
            if (renderer.flipY) rect.y = -rect.yMax;
            Transform t = renderer.transform;
            // All four corners are transformed, so rotation and scale still yield a world box that
            // encloses the sprite's ink.
            Bounds bounds = new Bounds(t.TransformPoint(rect.min), Vector3.zero);
            bounds.Encapsulate(t.TransformPoint(rect.max));
            bounds.Encapsulate(t.TransformPoint(new Vector2(rect.xMin, rect.yMax)));
            bounds.Encapsulate(t.TransformPoint(new Vector2(rect.xMax, rect.yMin)));
            return bounds;
        }
        private static int Layer(SpriteRenderer renderer)
            => SortingLayer.GetLayerValueFromID(renderer.sortingLayerID);
        /// <summary>
        /// A higher sorting layer value wins. On the same layer, the higher order wins.
        /// </summary>
        private static bool InFront(int layer, int order, int otherLayer, int otherOrder)
            => layer > otherLayer || (layer == otherLayer && order > otherOrder);
        internal static bool OverlapsInPlane(Bounds a, Bounds b)
            => a.min.x < b.max.x && a.max.x > b.min.x && a.min.y < b.max.y && a.max.y > b.min.y;
        private void Discover()
        {
            // Sets the time, 0.75 unscaled seconds from now, at which discovery is due again.
            nextDiscovery = Time.unscaledTime + 0.75f;
            surfaces.Clear();
            foreach (PlacedBuilding2D building in SettlementSceneIndex.Buildings)
            {
                // Inactive children are excluded, so hidden building parts never become surfaces.
                building.GetComponentsInChildren(false, childSprites);
                foreach (SpriteRenderer renderer in childSprites)
                    if (IsBuildingSurface(renderer)) surfaces.Add(new Surface(renderer, building));
            }
            foreach (TreeResource2D tree in FindObjectsByType<TreeResource2D>(FindObjectsSortMode.None))
                if (tree.WindRenderer != null) surfaces.Add(new Surface(tree.WindRenderer));
            legacyActors.Clear();
            foreach (UnitMotor2D actor in FindObjectsByType<UnitMotor2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)) AddLegacyActor(actor);
            foreach (PlayerMovement2D actor in FindObjectsByType<PlayerMovement2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)) AddLegacyActor(actor);
        }
        private void AddLegacyActor(Component actor)
        {
            // An actor renderer is added only if it sits on the same object as the sorter, and it
            // is added only once even when found by both searches.
            if (actor.TryGetComponent(out TopDownSpriteSorter _) && actor.TryGetComponent(out SpriteRenderer renderer)
                && !legacyActors.Contains(renderer)) legacyActors.Add(renderer);
        }
        private void LateUpdate()
        {
            applied.Clear();

            // When this is skipped, nothing is added to applied, so the reset loop below turns
            // occlusion off on every renderer from last frame.
            if (commander != null && worldCamera != null && !commander.IsModalOpen)
                UpdateSurfaces();

            foreach (SpriteRenderer renderer in previous)
            {
                // Destroyed renderers are skipped, and renderers written this frame keep their new
                // values.
                if (renderer == null || applied.Contains(renderer)) continue;
                renderer.GetPropertyBlock(properties);
                // A zero settings vector means zero circles and no rear mapping.
                properties.SetVector(Settings, Vector4.zero);
                renderer.SetPropertyBlock(properties);
            }
            (previous, applied) = (applied, previous);
        }
        private void AddActor(Bounds bounds, int layer, int order)
        {
            // Only actors whose bounds intersect the camera frustum get a reveal circle.
            if (GeometryUtility.TestPlanesAABB(view, bounds))
                actors.Add(new Actor(bounds, layer, order));
        }
        private void Apply(SpriteRenderer renderer, int count, SpriteRenderer rear)
        {
            renderer.GetPropertyBlock(properties);
            // The whole 16-entry array is sent. The number of entries in use goes in settings.x.
            if (count > 0) properties.SetVectorArray(Centers, centers);
            // settings.y is 1 only when the rear sprite's UV mapping could be written.
            bool mapped = rear != null && SetRearMapping(rear);
            properties.SetVector(Settings, new Vector4(count, mapped ? 1 : 0, 0f, 0f));
            renderer.SetPropertyBlock(properties);
            applied.Add(renderer);
        }
        private bool SetRearMapping(SpriteRenderer rear)
        {
            Sprite sprite = rear.sprite;
            // Tightly packed or rotated atlas sprites are rejected because their textureRect
            // cannot describe their UVs as an axis-aligned rectangle.
            if (sprite.packed && (sprite.packingMode == SpritePackingMode.Tight || sprite.packingRotation != SpritePackingRotation.None)) return false;
            Rect rect = sprite.textureRect;
            // The pivot is converted from sprite space to an offset inside textureRect.
            Vector2 pivot = sprite.pivot - sprite.textureRectOffset;
            Matrix4x4 world = rear.transform.worldToLocalMatrix;
            Texture2D texture = sprite.texture;
            float xSign = rear.flipX ? -1f : 1f, ySign = rear.flipY ? -1f : 1f;
            // scaleX turns local units into fractions of the rect width, and a flip negates it.
            float scaleX = xSign * sprite.pixelsPerUnit / rect.width, scaleY = ySign * sprite.pixelsPerUnit / rect.height;
            float zw = rear.transform.position.z;
            // RearX and RearY are rows that map a world point, with z fixed to the rear sprite's
            // depth, to 0..1 across the rect. With 100 ppu, width 200 and pivot x 100, local x 0
            // maps to 0.5 and local x 1 maps to 1.0.
            properties.SetVector(RearX, new Vector4(world.m00 * scaleX, world.m01 * scaleX, (world.m03 + world.m02 * zw) * scaleX + pivot.x / rect.width, 0f));
            properties.SetVector(RearY, new Vector4(world.m10 * scaleY, world.m11 * scaleY, (world.m13 + world.m12 * zw) * scaleY + pivot.y / rect.height, 0f));
            // The rect is given in normalized texture coordinates, so the 0..1 rect UVs can be
            // placed inside the atlas.
            properties.SetVector(RearRect, new Vector4(rect.x / texture.width, rect.y / texture.height, rect.width / texture.width, rect.height / texture.height));
            properties.SetTexture(RearSprite, texture);
            return true;
        }
        private bool TouchesInk(SpriteRenderer surface, Bounds actor)
        {
            Bounds bounds = surface.bounds;
            // The probe region is the overlap of the surface and actor boxes in x and y. When they
            // do not overlap, min exceeds max and only the centre probe runs.
            Vector2 min = Vector2.Max((Vector2)bounds.min, (Vector2)actor.min);
            Vector2 max = Vector2.Min((Vector2)bounds.max, (Vector2)actor.max);
            Sprite sprite = VegetationBendMesh.Source(surface.sprite);
            // The centre is probed first as a cheap early accept.
            if (ContainsInk(surface, sprite, (min + max) * 0.5f)) return true;
            // The grid step is 1/16 unit, so a 1×0.5 overlap takes up to about 17×9 = 153 probes.
            const float step = 1f / 16f;
            for (float y = min.y; y <= max.y; y += step)
                for (float x = min.x; x <= max.x; x += step)
                    if (ContainsInk(surface, sprite, new Vector2(x, y))) return true;
            return false;
        }
        private bool ContainsInk(SpriteRenderer renderer, Sprite sprite, Vector2 world)
        {
            // The outlines are built once per sprite and reused on every later probe.
            if (!contours.TryGetValue(sprite, out Vector2[][] loops))
            {
                loops = new Vector2[sprite.GetPhysicsShapeCount()][];
                List<Vector2> points = new List<Vector2>();
                for (int shape = 0; shape < loops.Length; shape++)
                {
                    points.Clear();
                    sprite.GetPhysicsShape(shape, points);
                    loops[shape] = points.ToArray();
                }
                contours.Add(sprite, loops);
            }

            // The point is moved into the renderer's local space and flips are undone, so it
            // matches the unflipped outline.
            Vector2 local = renderer.transform.InverseTransformPoint(world);
            if (renderer.flipX) local.x = -local.x;
            if (renderer.flipY) local.y = -local.y;
            // A sprite without physics shapes falls back to its silhouette rectangle.
            if (loops.Length == 0) return SpriteSilhouette2D.Bounds(sprite).Contains(local);

            // Even-odd ray casting: convex or concave outlines.
            foreach (Vector2[] loop in loops)
            {
                bool inside = false;
                for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                {
                    Vector2 a = loop[i], b = loop[j];
                    // The straddle check guarantees that b.y ≠ a.y, so the intersection division
                    // is never by zero.
                    if ((a.y > local.y) != (b.y > local.y) && local.x < (b.x - a.x) * (local.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                }
                // The loops are tested independently, so a point inside any single loop counts as
                // ink.
                if (inside) return true;
            }
            return false;
        }
        public PlacedBuilding2D PickRear(Vector2 world)
        {
            PlacedBuilding2D result = null;
            // While result is null, the first candidate is accepted regardless of these sentinels.
            int bestLayer = int.MaxValue, bestOrder = int.MaxValue;
            foreach (Surface surface in surfaces)
            {
                SpriteRenderer renderer = surface.Renderer;
                // Trees, non-operational buildings, invisible renderers and points outside the ink
                // are skipped.
                if (surface.Building == null || !surface.Building.IsOperational || !IsVisible(renderer) || !ContainsInk(renderer, renderer.sprite, world)) continue;
                int layer = Layer(renderer), order = renderer.sortingOrder;
                // The candidate replaces the current pick when the pick is in front of it, so the
                // rearmost surface wins. A pick at order 5 is replaced by a candidate at order 3
                // on the same layer.
                if (result == null || InFront(bestLayer, bestOrder, layer, order))
                {
                    result = surface.Building;
                    bestLayer = layer;
                    bestOrder = order;
                }
            }
            return result;
        }
        private void OnDisable()
        {
            // Every renderer written last frame is reset, so none keeps occlusion values after
            // this component stops.
            foreach (SpriteRenderer renderer in previous)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(properties);
                properties.SetVector(Settings, Vector4.zero);
                renderer.SetPropertyBlock(properties);
            }
            previous.Clear();
            applied.Clear();
        }
    }
}
