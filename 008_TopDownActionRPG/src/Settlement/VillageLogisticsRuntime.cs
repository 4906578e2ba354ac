/*
 * Keeps the settlement's registry of ground item piles and decides whether haulers may deliver
 * them into the shared inventory. New drops either merge into a nearby matching pile or become new
 * pile objects. After each change the service re-spreads pile labels around the affected spot.
 * Merging and label offsets are refused across water or an operational building, tested by
 * sampling and a physics linecast. Piles are saved through `CapturePiles` and rebuilt once in
 * `Start` from campaign state. The service adds itself after scene loads that contain an
 * `ExpeditionService`, and it finds, waits for or creates the storehouse whose position receives
 * deliveries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Food;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Running at order -40 puts this component's Awake, Start and Update ahead of scripts at the
    /// default order 0.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    [DisallowMultipleComponent]
    public sealed class VillageLogisticsService2D : MonoBehaviour
    {
        /// <summary>
        /// A pile merges into another only within this distance, compared squared (0.85² = 0.7225),
        /// with the boundary included.
        /// </summary>
        public const float MergeRadius = 0.85f;

        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private VillageStorehouse2D storehouse;

        /// <summary>
        /// Entries can become destroyed objects, so readers skip nulls and `CapturePiles` prunes
        /// them.
        /// </summary>
        private readonly List<GroundItemPile2D> piles = new();
        /// <summary>
        /// This buffer is reused for every linecast in `CanMergeAcross`, and a completely filled
        /// buffer is treated as blocked because further hits may have been cut off.
        /// </summary>
        private readonly RaycastHit2D[] mergeHits = new RaycastHit2D[24];
        private HaulDispatch dispatch;
        public int StoredQuantity => inventory != null ? inventory.TotalQuantity : 0;
        /// <summary>
        /// Because this is unbounded, the capacity term in `CanDeliver` and
        /// `GetDeliverableQuantity` never limits anything, and the storehouse's `Capacity` is not
        /// read here.
        /// </summary>
        public int FreeCapacity => int.MaxValue;
        /// <summary>
        /// A storehouse with no `PlacedBuilding2D` above it counts as operational through the `??
        /// true`.
        /// </summary>
        public bool HasOperationalStorehouse =>
            storehouse != null && storehouse.isActiveAndEnabled && (storehouse.GetComponentInParent<PlacedBuilding2D>()?.IsOperational ?? true);
        /// <summary>
        /// While the founding camp's temporary storage is on, deliveries go to the camp position.
        /// Otherwise they go to the storehouse's delivery point, or to this object's own position
        /// when there is no storehouse.
        /// </summary>
        public Vector2 DeliveryPosition => !SettlementFoundingCamp.TemporaryStorage
            ? (storehouse != null ? storehouse.DeliveryPosition : (Vector2)transform.position)
            : SettlementFoundingCamp.Position;
        public IReadOnlyList<GroundItemPile2D> Piles => piles;
        public int GroundFoodQuantity
        {
            get
            {
                // The property returns 0 when the food catalog cannot be loaded. Otherwise it
                // counts only piles that are not being carried, have not expired and hold catalog
                // food.
                var catalog = FoodCatalog.Load();
                if (catalog == null) return 0;
                var result = 0;
                foreach (var pile in piles)
                {
                    if (pile == null || pile.CarriedQuantity != 0 || FoodStorage.Expired(pile.ExpiresOnDay) ||
                        !catalog.Contains(pile.Item)) continue;
                    result += pile.Quantity;
                }
                return result;
            }
        }
        /// <summary>
        /// The dispatch is created on first access and bound to whichever inventory has been
        /// resolved by then.
        /// </summary>
        public HaulDispatch Dispatch => dispatch ?? (dispatch = new HaulDispatch(this, inventory));

        /// <summary>
        /// This runs before the first scene loads, and removing the handler before adding it keeps
        /// exactly one subscription if the hook runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RegisterSceneHook()
        {
            SceneManager.sceneLoaded -= EnsureForSettlement;
            SceneManager.sceneLoaded += EnsureForSettlement;
        }

        /// <summary>
        /// The service is added only when the loaded scene has an `ExpeditionService` and no
        /// existing service. It is hosted on "Settlement Services" if that object exists, otherwise
        /// on the expedition's object.
        /// </summary>
        private static void EnsureForSettlement(Scene _, LoadSceneMode __)
        {
            var expedition = Object.FindAnyObjectByType<ExpeditionService>();
            if (expedition == null || Object.FindAnyObjectByType<VillageLogisticsService2D>() != null) return;
            var services = GameObject.Find("Settlement Services") ?? expedition.gameObject;
            services.AddComponent<VillageLogisticsService2D>();
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void Start()
        {
            // References are resolved again here to pick up objects created after this component's
            // Awake.
            ResolveReferences();
            EnsureStorehouse();
            // Restore is skipped when piles already exist, so saved piles are rebuilt only once.
            RestorePiles(CampaignSession.Settlement.groundItemPiles);
            // Ground food that spoiled before this scene started is removed, and its quantity is
            // added to today's spoiled count.
            FoodStorage.State.spoiledToday += RemoveSpoiledFood();
            // This flag becomes true only after saved piles are rebuilt, letting other code wait
            // for a complete pile list.
            HasRestored = true;
        }

        public bool HasRestored { get; private set; }

        public bool CanDeliver(ItemDefinition item, int quantity)
        {
            // During the founding camp every delivery is refused until an operational storehouse
            // exists.
            if (SettlementFoundingCamp.Active && !HasOperationalStorehouse) return false;
            return item != null && quantity > 0 && inventory != null && quantity <= FreeCapacity && inventory.CanAdd(item, quantity);
        }

        /// <summary>
        /// Largest part of an available pile that can be delivered by the hauler in one safe action.
        /// Callers must partially transfer this amount and leave the remainder on the ground.
        /// </summary>
        public int GetDeliverableQuantity(ItemDefinition item, int availableQuantity,
            int carryingCapacity = int.MaxValue, GroundItemPile2D owner = null)
        {
            if (SettlementFoundingCamp.Active && !HasOperationalStorehouse) return 0;
            if (item == null || inventory == null || availableQuantity <= 0 || carryingCapacity <= 0) return 0;
            // The result is the smallest of the four limits. For example, with 12 available, a
            // carrying capacity of 5 and 8 free in the dispatch, it returns 5.
            var dispatchFree = Dispatch.FreeFor(item, owner);
            return Mathf.Min(availableQuantity, carryingCapacity, FreeCapacity, dispatchFree);
        }

        /// <summary>
        /// Expired food is refused before capacity is checked. An accepted item enters the
        /// inventory as one `ItemAmount` that keeps its expiry.
        /// </summary>
        public bool TryDeliver(ItemDefinition item, int quantity, int expiresOnDay = 0) =>
            !FoodStorage.Expired(expiresOnDay) && CanDeliver(item, quantity) &&
            inventory.TryExchange(null, new[] { new ItemAmount(item, quantity, expiresOnDay) }, null);

        public int RemoveSpoiledFood()
        {
            var spoiled = 0;
            // The matching piles are copied to an array first because `RemovePile` modifies
            // `piles` during the loop. The method returns the total quantity removed.
            foreach (var pile in piles.Where(x => x != null && FoodStorage.Expired(x.ExpiresOnDay)).ToArray())
            {
                spoiled += pile.Quantity;
                RemovePile(pile);
            }
            return spoiled;
        }

        public bool TryCreatePile(ItemDefinition item, int quantity, Vector2 position, string stableId = null, int harvestedFoodQuantity = 0,
            int expiresOnDay = 0, bool animateMerge = true, Vector2? dropOrigin = null)
        {
            // An expiry of 0 or less is replaced by a fresh one from `FoodStorage.NewExpiry`. A
            // drop with a `dropOrigin` never merges; it always gets its own pile so the drop
            // animation has an object to play on.
            if (item == null || quantity <= 0) return false;
            if (expiresOnDay <= 0) expiresOnDay = FoodStorage.NewExpiry(item);
            var mergeTarget = dropOrigin.HasValue ? null : FindMergeTarget(item, quantity, position, expiresOnDay);
            if (mergeTarget != null)
            {
                // On a merge no new object is created; the target absorbs the quantity and the
                // harvested-food count.
                mergeTarget.AddQuantity(quantity, animateMerge);
                mergeTarget.AddHarvestedFood(harvestedFoodQuantity);
                if (animateMerge) mergeTarget.PlayMerge(position);
                return true;
            }

            var go = new GameObject($"Ground {item.DisplayName} x{quantity}"); go.transform.position = position;
            var pile = go.AddComponent<GroundItemPile2D>();
            pile.Configure(stableId, item, quantity, this, workBoard, expiresOnDay);
            pile.AddHarvestedFood(harvestedFoodQuantity);
            piles.Add(pile);
            // The pile set has changed, so dispatch data is invalidated and labels around the new
            // pile are laid out again.
            Dispatch.Invalidate();
            RefreshLabelLanes(position);
            if (dropOrigin.HasValue) pile.PlayDrop(dropOrigin.Value);
            return true;
        }

        /// <summary>
        /// This picks the nearest pile that can merge, has room, holds the same item with the exact
        /// same expiry and is reachable without crossing water or a building. On equal distances
        /// the later candidate in the list wins.
        /// </summary>
        private GroundItemPile2D FindMergeTarget(ItemDefinition item, int quantity, Vector2 position, int expiresOnDay,
            GroundItemPile2D except = null)
        {
            GroundItemPile2D bestPile = null;
            var bestDistanceSqr = MergeRadius * MergeRadius;
            foreach (var candidate in piles)
            {
                if (candidate == null || candidate == except || !candidate.CanMerge ||
                    !candidate.CanAddQuantity(quantity) || candidate.Item != item ||
                    candidate.ExpiresOnDay != expiresOnDay) continue;
                var distanceSqr = ((Vector2)candidate.transform.position - position).sqrMagnitude;
                if (distanceSqr > bestDistanceSqr ||
                    !CanMergeAcross(position, candidate.transform.position)) continue;
                bestDistanceSqr = distanceSqr;
                bestPile = candidate;
            }
            return bestPile;
        }

        internal void MergeReleasedPile(GroundItemPile2D source)
        {
            // `this == null` catches a service that Unity has already destroyed while the C#
            // reference still exists.
            if (this == null || !isActiveAndEnabled || source == null || !source.isActiveAndEnabled || !source.CanMerge) return;
            // The source is passed as `except` so it cannot choose itself. With no target, only
            // the label layout is refreshed.
            var target = FindMergeTarget(source.Item, source.Quantity, source.transform.position, source.ExpiresOnDay, source);
            if (target == null) { RefreshLabelLanes(source.transform.position); return; }
            var state = source.CaptureState();
            target.AddQuantity(state.quantity, true);
            // The target also takes the source's dispatch delay before the source is destroyed.
            target.InheritDispatchDelay(source);
            target.AddHarvestedFood(state.harvestedFoodQuantity);
            target.PlayMerge(source.VisualPosition);
            RemovePile(source);
        }

        internal void RefreshLabelLanes(Vector2 center)
        {
            var lane = 0;
            // At most 32 uncarried piles within 1.6 units of the centre (2.56 is 1.6²) are used,
            // ordered by `PileId` so the layout does not depend on list order.
            var visible = piles.Where(p => p != null && p.CarriedQuantity == 0 &&
                ((Vector2)p.transform.position - center).sqrMagnitude <= 2.56f)
                .OrderBy(p => p.PileId, StringComparer.Ordinal).Take(32).ToArray();
            var bases = visible.Select(p => (Vector2)p.transform.position).ToArray();
            const float separation = 0.8f;
            // Eight relaxation passes push apart any pair closer than 0.8, each pile moving half
            // the gap. For example, piles 0.2 apart each move 0.3 and end 0.8 apart. Coincident
            // piles are pushed along +x.
            for (var pass = 0; pass < 8; pass++)
                for (var left = 0; left < visible.Length; left++)
                    for (var right = left + 1; right < visible.Length; right++)
                    {
                        var delta = bases[right] - bases[left];
                        var distance = delta.magnitude;
                        if (distance >= separation) continue;
                        var push = (distance > 0.001f ? delta / distance : Vector2.right) * ((separation - distance) * 0.5f);
                        bases[left] -= push;
                        bases[right] += push;
                    }
            for (var i = 0; i < visible.Length; i++)
            {
                var basePosition = (Vector2)visible[i].transform.position;
                // An offset is capped at 0.65 and dropped to zero if moving the visual would cross
                // water or a building. Piles within 0.4 of the centre (0.16 = 0.4²) get lanes 0,
                // 1, 2… in `PileId` order; all others get lane 0.
                var offset = Vector2.ClampMagnitude(bases[i] - basePosition, 0.65f);
                visible[i].SetVisualOffset(CanMergeAcross(basePosition, basePosition + offset) ? offset : Vector2.zero);
                visible[i].SetLabelLane((basePosition - center).sqrMagnitude <= 0.16f ? lane++ : 0);
            }
        }

        internal bool CanMergeAcross(Vector2 from, Vector2 to)
        {
            // Five points at t = 0, 0.25, 0.5, 0.75 and 1 are tested against water before any
            // physics query runs.
            for (var sample = 0; sample <= 4; sample++)
                if (WaterFootprint.Contains(Vector2.Lerp(from, to, sample / 4f))) return false;
            var delta = from - to;
            if (delta.sqrMagnitude < 0.0001f) return true;
            // A raycast omits targets that already intersect its origin, whereas
            // a zero-length linecast reports that blocking collider normally.
            var count = Physics2D.Linecast(from, to,
                new ContactFilter2D { useTriggers = false }, mergeHits);
            // Only colliders under an operational `PlacedBuilding2D` block; other solid colliders
            // on the path are ignored.
            if (count == mergeHits.Length) return false;
            for (var i = 0; i < count; i++)
            {
                var foundation = mergeHits[i].collider.GetComponentInParent<PlacedBuilding2D>();
                if (foundation != null && foundation.IsOperational) return false;
            }
            return true;
        }

        public bool TryCreatePiles(IReadOnlyList<ItemAmount> outputs, Vector2 position, bool harvestedFood = false,
            Vector2? dropOrigin = null)
        {
            // All outputs are validated first, so one invalid entry creates no piles at all.
            if (outputs == null || outputs.Any(output => output.item == null || output.quantity <= 0)) return false;
            foreach (var output in outputs)
                TryCreatePile(output.item, output.quantity,
                    position + Random.insideUnitCircle * 0.18f,
                    harvestedFoodQuantity: harvestedFood && (FoodCatalog.Load()?.Contains(output.item) ?? false)
                        ? output.quantity
                        : 0, expiresOnDay: output.expiresOnDay, dropOrigin: dropOrigin);
            return true;
        }

        public void RemovePile(GroundItemPile2D pile)
        {
            if (pile == null) return;
            // The pile is taken out of the list before labels are refreshed, so it is excluded
            // from the new layout. It is deactivated immediately because Destroy only takes effect
            // at the end of the frame.
            piles.Remove(pile);
            Dispatch.Invalidate();
            RefreshLabelLanes(pile.transform.position);
            pile.gameObject.SetActive(false);
            Destroy(pile.gameObject);
        }

        public List<GroundItemPileState> CapturePiles()
        {
            // Destroyed entries are pruned here, and only piles with an item and a positive
            // quantity are saved.
            piles.RemoveAll(pile => pile == null);
            return piles.Where(pile => pile.Item != null && pile.Quantity > 0)
                .Select(pile => pile.CaptureState()).ToList();
        }

        private void RestorePiles(IReadOnlyList<GroundItemPileState> states)
        {
            // The lookup combines campaign-known items with metalworking items, and for duplicate
            // ids the first entry wins. States with an unknown id or a non-positive quantity are
            // skipped. Restored piles can still merge with each other when they are close enough
            // and share an expiry.
            if (states == null || states.Count == 0 || piles.Count > 0) return;
            var campaign = inventory != null ? inventory.GetComponent<CampaignInventoryBinding2D>() : null;
            var knownItems = (IEnumerable<ItemDefinition>)(campaign?.KnownItems ?? Array.Empty<ItemDefinition>());
            var metalworking = MetalworkingCatalog.Load();
            if (metalworking != null) knownItems = knownItems.Concat(metalworking.Items);
            var lookup = knownItems.Where(item => item != null && !string.IsNullOrWhiteSpace(item.ItemId))
                .GroupBy(item => item.ItemId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            foreach (var state in states)
                if (state != null && state.quantity > 0 && lookup.TryGetValue(state.itemId, out var item))
                    TryCreatePile(item, state.quantity, new Vector2(state.x, state.y), state.pileId, state.harvestedFoodQuantity,
                        state.expiresOnDay, animateMerge: false);
        }

        private void ResolveReferences()
        {
            if (inventory == null) inventory = Object.FindAnyObjectByType<ItemInventory2D>();
            if (workBoard == null) workBoard = Object.FindAnyObjectByType<VillageWorkBoard2D>();
        }

        private void EnsureStorehouse()
        {
            // During the founding camp only an active, operational storehouse is accepted, which
            // may leave this null. No storehouse is created in that case.
            if (SettlementFoundingCamp.Active)
            {
                storehouse = Object.FindObjectsByType<VillageStorehouse2D>()
                    .FirstOrDefault(s => s.isActiveAndEnabled && s.GetComponentInParent<PlacedBuilding2D>()?.IsOperational == true);
                return;
            }
            if (storehouse == null) storehouse = Object.FindAnyObjectByType<VillageStorehouse2D>();
            if (storehouse != null) return;
            var grid = Object.FindAnyObjectByType<DynamicNavigationGrid2D>();
            // Outside the camp, a storehouse is created at this fixed spot if none exists anywhere
            // in the scene.
            storehouse = VillageStorehouse2D.CreateRuntime(new Vector2(51f, 33f), grid);
        }

        private void Update()
        {
            // While the camp is active, the search repeats every frame until an active storehouse
            // is found, so one finished later gets picked up.
            if (SettlementFoundingCamp.Active && (storehouse == null || !storehouse.isActiveAndEnabled))
                EnsureStorehouse();
        }
    }

    /// <summary>
    /// The storehouse supplies a delivery position and sets itself up as a solid,
    /// placement-blocking navigation obstacle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VillageStorehouse2D : MonoBehaviour
    {
        private static readonly Vector2 DefaultColliderSize = new(3.2f, 1.05f);
        private static readonly Vector2 DefaultColliderOffset = new(0f, 0.52f);

        [SerializeField, Min(1)] private int capacity = 250;
        [SerializeField] private Transform deliveryPoint;

        /// <summary>
        /// The capacity is clamped to at least 1 even if the serialized value was set lower.
        /// </summary>
        public int Capacity => Mathf.Max(1, capacity);
        /// <summary>
        /// Without a delivery point, the position falls back to 1.15 below the transform, the same
        /// local offset that `EnsureDeliveryPoint` uses.
        /// </summary>
        public Vector2 DeliveryPosition => deliveryPoint != null
            ? (Vector2)deliveryPoint.position
            : (Vector2)transform.position + Vector2.down * 1.15f;

        public void Configure(int storageCapacity, DynamicNavigationGrid2D navigationGrid)
        {
            capacity = Mathf.Max(1, storageCapacity);
            EnsureDeliveryPoint();
            var collider = GetComponent<BoxCollider2D>();
            // An existing `BoxCollider2D` keeps its size; only a newly added one receives the
            // defaults.
            if (collider == null)
            {
                collider = gameObject.AddComponent<BoxCollider2D>();
                collider.size = DefaultColliderSize;
                collider.offset = DefaultColliderOffset;
            }
            // The collider is forced solid because `CanMergeAcross` linecasts ignore triggers. The
            // navigation obstacle is sized from this collider.
            collider.isTrigger = false;
            if (GetComponent<BuildPlacementBlocker2D>() == null) gameObject.AddComponent<BuildPlacementBlocker2D>();

            var obstacle = GetComponent<NavigationObstacle2D>();
            if (obstacle == null) obstacle = gameObject.AddComponent<NavigationObstacle2D>();
            obstacle.Configure(navigationGrid, collider.size);
        }

        public static VillageStorehouse2D CreateRuntime(Vector2 position, DynamicNavigationGrid2D navigationGrid)
        {
            // This builds a sprite with a sort anchor 0.35 above the root, then configures a
            // capacity of 250.
            var root = new GameObject("Village Storehouse") { transform = { position = position } };
            var renderer = root.AddComponent<SpriteRenderer>();
            renderer.sprite = ArtResources.Load<Sprite>("Settlement/VillageStorehouse");
            var anchor = new GameObject("Sort Anchor").transform;
            anchor.SetParent(root.transform, false);
            anchor.localPosition = new Vector3(0f, 0.35f, 0f);
            root.AddComponent<TopDownSpriteSorter>().Configure(renderer, anchor);

            var storehouse = root.AddComponent<VillageStorehouse2D>();
            storehouse.Configure(250, navigationGrid);
            return storehouse;
        }

        private void EnsureDeliveryPoint()
        {
            // The child point is created only once and then reused.
            if (deliveryPoint != null) return;
            deliveryPoint = new GameObject("Delivery Point").transform;
            deliveryPoint.SetParent(transform, false);
            deliveryPoint.localPosition = new Vector3(0f, -1.15f, 0f);
        }
    }
}
