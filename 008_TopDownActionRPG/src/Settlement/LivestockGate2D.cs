/*
 * Turns a placed building into a gate whose solid box collider blocks movement while closed and is
 * switched off while open. Each frame Update sizes the collider from the gate's orientation,
 * re-evaluates the open state every 0.2 seconds of unscaled time, and then picks the leaf sprite.
 * The gate opens for a nearby villager or a following pen animal, and stays open while a moving
 * body is still in the doorway. It stays closed until its building is registered and operational.
 */
using TopDownActionRPG.Buildings.Fences;
using UnityEngine;
using UnityEngine.Rendering;

namespace TopDownActionRPG.Settlement
{
    // A traversable entrance for fenced livestock yards. It opens for
    // arriving villagers or guided animals and blocks passage otherwise.
    [RequireComponent(typeof(BoxCollider2D))]
    public sealed class LivestockGate2D : MonoBehaviour
    {
        public Transform leaf;
        /// <summary>
        /// Horizontal gates use the first entry as the closed sprite and the last as the open
        /// sprite; verticalFrames follows the same rule.
        /// </summary>
        public Sprite[] frames;
        public Sprite[] verticalFrames;
        [SerializeField] private Sprite flippedHorizontalOpen;
        [SerializeField] private Sprite flippedVerticalClosed;
        [SerializeField] private Sprite flippedVerticalOpen;
        /// <summary>
        /// Reused overlap buffer, so DoorwayOccupied inspects at most eight colliders.
        /// </summary>
        private readonly Collider2D[] doorway = new Collider2D[8];
        private SpriteRenderer visual;
        private SettlementBuildGrid2D grid;
        private PlacedBuilding2D building;
        private BoxCollider2D barrier;
        private float nextRefresh;
        private bool open;
        /// <summary>
        /// Whether the building was finished on the previous Update; false forces an immediate
        /// open-state check.
        /// </summary>
        private bool operational;
        /// <summary>
        /// True when the z rotation lies within 45 degrees of 90 or 270, e.g. 80 or 260 degrees; 30
        /// degrees counts as horizontal.
        /// </summary>
        public bool Vertical => Mathf.Abs(Mathf.Abs(Mathf.DeltaAngle(0f, transform.eulerAngles.z)) - 90f) < 45f;
        /// <summary>
        /// Rotations strictly between 135 and 315 degrees, so 180 and 270 count as flipped while 0
        /// and 90 do not.
        /// </summary>
        public bool Flipped => transform.eulerAngles.z > 135f && transform.eulerAngles.z < 315f;
        public int CurrentFrame => open ? 1 : 0;
        public Sprite ClosedSprite(bool vertical, bool flipped = false) => Frame(vertical, flipped, false);
        /// <summary>
        /// Falls back to the unflipped first or last frame when no flipped sprite is assigned, so a
        /// flipped closed horizontal gate always uses frames[0]. Returns null when the chosen array
        /// is empty.
        /// </summary>
        private Sprite Frame(bool vertical, bool flipped, bool opened)
        {
            var source = vertical ? verticalFrames : frames;
            if (source == null || source.Length == 0) return null;
            if (flipped)
            {
                var flippedVariant = vertical
                    ? opened ? flippedVerticalOpen : flippedVerticalClosed
                    : opened ? flippedHorizontalOpen : null;
                if (flippedVariant != null) return flippedVariant;
            }
            return opened ? source[^1] : source[0];
        }
        /// <summary>
        /// Orients a gate across the fence line by counting fence or connectable-barrier neighbours
        /// above and below against those left and right. One fence above and none beside gives 1
        /// &gt; 0, so vertical; a tie, including no neighbours at all, gives horizontal.
        /// </summary>
        public static bool InferVertical(SettlementBuildGrid2D grid, Vector2Int anchor)
        {
            bool Fence(Vector2Int at) => grid != null && grid.TryGetOccupant(at, out var occupant) &&
                                             (PastureEnclosure2D.IsSolidBoundary(occupant) ||
                                              occupant.GetComponent<ConnectableBarrier2D>() != null);
            var upDown = (Fence(anchor + Vector2Int.up) ? 1 : 0) + (Fence(anchor + Vector2Int.down) ? 1 : 0);
            var leftRight = (Fence(anchor + Vector2Int.left) ? 1 : 0) + (Fence(anchor + Vector2Int.right) ? 1 : 0);
            return upDown > leftRight;
        }
        // A gate connects along its own axis: a vertical gate to cells in its
        // column, a horizontal gate to cells in its row.
        public bool ConnectsTo(Vector2Int offset) => Vertical ? offset.x == 0 : offset.y == 0;
        private void Awake()
        {
            building = GetComponent<PlacedBuilding2D>();
            barrier = GetComponent<BoxCollider2D>();
            // The collider must be solid so that a closed gate physically stops bodies.
            barrier.isTrigger = false;
        }
        /// <summary>
        /// Treats the footprint as an ellipse with the given half-axes: radius (0.5, 0.25) and a
        /// gap of (0.3, 0.1) to the collider bounds gives 0.36 + 0.16 = 0.52 &lt; 1, so it blocks.
        /// A point inside the bounds has zero gap and always blocks; an open or unfinished gate
        /// never does.
        /// </summary>
        internal bool BlocksFootprint(Vector2 point, Vector2 radius)
        {
            if (!barrier.enabled || !isActiveAndEnabled) return false;
            var closest = (Vector2)barrier.bounds.ClosestPoint(point);
            var delta = point - closest;
            return new Vector2(delta.x / radius.x, delta.y / radius.y).sqrMagnitude < 1f;
        }

        /// <summary>
        /// Queries the barrier's rotated box while ignoring triggers; any collider on a non-static
        /// rigidbody counts as something standing in the doorway.
        /// </summary>
        private bool DoorwayOccupied()
        {
            var count = Physics2D.OverlapBox(
                barrier.transform.TransformPoint(barrier.offset),
                barrier.size,
                transform.eulerAngles.z,
                new ContactFilter2D { useTriggers = false },
                doorway);
            for (var i = 0; i < count; i++)
            {
                var body = doorway[i].attachedRigidbody;
                if (body != null && body.bodyType != RigidbodyType2D.Static) return true;
            }
            return false;
        }

        /// <summary>
        /// World-space drop of the collider below the pivot. A registered horizontal gate whose
        /// side neighbours are only empty cells or small wooden fences, with at least one fence
        /// present, sits half as low at -0.0625; every other case uses -0.125.
        /// </summary>
        private float GroundOffset()
        {
            bool IsSmallWood(PlacedBuilding2D fence) => fence != null &&
                fence.Definition.BuildingId == "building_wooden_fence";
            if (Vertical || grid == null || building == null || !building.IsRegistered) return -0.125f;
            grid.TryGetOccupant(building.Anchor + Vector2Int.left, out var left);
            grid.TryGetOccupant(building.Anchor + Vector2Int.right, out var right);
            if ((left == null || IsSmallWood(left)) && (right == null || IsSmallWood(right)) && (left != null || right != null))
                return -0.0625f;
            return -0.125f;
        }
        private void Update()
        {
            if (grid == null) grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            var finished = building != null && building.IsRegistered && building.IsOperational;
            // Collider size in local units: 1.375 by 0.1875 for vertical gates, 1.0625 by 0.25 for
            // horizontal ones.
            var span = Vertical ? new Vector2(22f / 16f, 3f / 16f) : new Vector2(17f / 16f, 4f / 16f);
            // Converts a world-down shift into the gate's rotated local space.
            var center = (Vector2)(transform.InverseTransformVector(new Vector3(0f, GroundOffset())));
            // Assigned only on change so the collider is not rewritten every frame.
            if (barrier.size != span) barrier.size = span;
            if (barrier.offset != center) barrier.offset = center;
            if (!finished)
            {
                open = false;
            }
            else if (!operational || Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + .2f;
                // A gate that is already open, or that has just become operational, stays open
                // while a moving body remains in the doorway; otherwise it closes unless the
                // checks below reopen it.
                open = (open || !operational) && DoorwayOccupied();
                foreach (var villager in FindObjectsByType<VillagerBrain2D>())
                {
                    if (!villager.isActiveAndEnabled) continue;
                    var bodyOffset = villager.GetComponent<VillagerNavigationAgent2D>()?.NavigationBodyOffset ?? Vector2.zero;
                    // 2.25 is 1.5 squared, so a villager whose navigation body lies within 1.5
                    // units opens the gate.
                    if ((((Vector2)villager.transform.position + bodyOffset) - (Vector2)transform.position).sqrMagnitude < 2.25f)
                    {
                        open = true;
                        break;
                    }
                }

                if (!open)
                    foreach (var animal in FindObjectsByType<AnimalBody2D>())
                    {
                        // Only animals of a ready pen that are currently following a guide can
                        // open it.
                        if (animal.Owner is not LivestockPen2D pen || pen == null || !pen.Ready) continue;
                        var agent = pen.Agent(animal.AnimalId);
                        if (agent == null || !agent.Following) continue;
                        if (((Vector2)animal.transform.position - (Vector2)transform.position).sqrMagnitude < 2.25f)
                        {
                            open = true;
                            break;
                        }
                    }
            }
            // Recorded after the check so that the next frame knows whether the gate was already
            // operational.
            operational = finished;
            var barrierEnabled = finished && !open;
            if (barrier.enabled != barrierEnabled) barrier.enabled = barrierEnabled;
            if (leaf == null) return;
            if (visual == null) visual = leaf.GetComponent<SpriteRenderer>();
            if (visual == null) return;
            // Reset each frame so the leaf sprite stays upright whatever the gate's rotation.
            leaf.rotation = Quaternion.identity;
            visual.sortingOrder = 301;
            var sprite = Frame(Vertical, Flipped, open);
            // On registered gates, neighbouring grid cells can adjust the chosen sprite.
            visual.sprite = building != null && building.IsRegistered
                ? GateSpriteConnections.Resolve(sprite, grid, building.Anchor, Vertical)
                : sprite;
        }
    }
}
