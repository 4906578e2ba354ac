/*
 * Places seed item pickups at random points in a rectangular settlement area. It keeps them apart
 * from each other and outside circular exclusion zones. Scatter runs on Start or from the context
 * menu: it rejection-samples positions from a seeded generator and gives each one an index-based
 * ID. It skips any ID the campaign session already records as collected. With the fixed seed the
 * same layout returns on each visit, minus the pickups already taken.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Loot;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class SettlementSeedScatter2D : MonoBehaviour
    {
        [SerializeField] private GameObject worldPickupPrefab;
        [SerializeField] private ItemDefinition seedItem;
        [SerializeField] private Vector2 areaMinimum = new Vector2(2f, 2f);
        [SerializeField] private Vector2 areaMaximum = new Vector2(37f, 21f);
        [SerializeField, Min(0)] private int pickupCount;
        [SerializeField, Min(0f)] private float minimumSpacing = 2.25f;
        [SerializeField] private SeedScatterExclusion[] exclusions = Array.Empty<SeedScatterExclusion>();
        [SerializeField] private string scatterId = "settlement_initial_seed_scatter";
        [SerializeField] private int fixedSeed = 17_041;
        [SerializeField] private bool randomizeEachVisit;

        public int PickupCount => pickupCount;

        /// <summary>
        /// Negative count and spacing become zero, and the corners are sorted per axis: (5,1) and
        /// (2,8) give an area from (2,1) to (5,8). It also switches to the fixed seed.
        /// </summary>
        public void Configure(
            GameObject pickupPrefab,
            ItemDefinition item,
            int count,
            Vector2 minimum,
            Vector2 maximum,
            float spacing,
            SeedScatterExclusion[] excludedAreas)
        {
            worldPickupPrefab = pickupPrefab;
            seedItem = item;
            pickupCount = Mathf.Max(0, count);
            areaMinimum = Vector2.Min(minimum, maximum);
            areaMaximum = Vector2.Max(minimum, maximum);
            minimumSpacing = Mathf.Max(0f, spacing);
            exclusions = excludedAreas ?? Array.Empty<SeedScatterExclusion>();
            randomizeEachVisit = false;
        }

        private void Start() => Scatter();

        [ContextMenu("Scatter Seeds")]
        public void Scatter()
        {
            if (pickupCount <= 0) return;
            if (worldPickupPrefab == null || seedItem == null)
            {
                Debug.LogWarning("Seed scatter is missing its pickup prefab or seed item.", this);
                return;
            }

            int seed = randomizeEachVisit
                ? Environment.TickCount ^ (int)DateTime.UtcNow.Ticks
                : fixedSeed;
            var random = new System.Random(seed);
            var accepted = new List<Vector2>(pickupCount);
            // Sampling stops after 40 tries per pickup, e.g. 400 tries for 10 pickups, so an area
            // too crowded to fit them all ends with fewer pickups and the warning below.
            int maximumAttempts = pickupCount * 40;
            for (int attempt = 0; attempt < maximumAttempts && accepted.Count < pickupCount; attempt++)
            {
                Vector2 candidate = new Vector2(
                    Mathf.Lerp(areaMinimum.x, areaMaximum.x, (float)random.NextDouble()),
                    Mathf.Lerp(areaMinimum.y, areaMaximum.y, (float)random.NextDouble()));
                if (!IsAllowed(candidate, accepted)) continue;
                accepted.Add(candidate);
            }

            // Amounts come from their own generator and are drawn before the collected check, so
            // each index keeps the same amount even when earlier pickups are skipped.
            var amountRandom = new System.Random(seed ^ 0x4A17C3);
            for (int i = 0; i < accepted.Count; i++)
            {
                string pickupId = BuildPickupId(i);
                // About one draw in four gives 2 seeds; the rest give 1.
                int amount = amountRandom.NextDouble() < 0.25 ? 2 : 1;
                if (CampaignSession.IsWorldPickupCollected(pickupId)) continue;

                GameObject instance = Instantiate(
                    worldPickupPrefab, accepted[i], Quaternion.identity, transform);
                instance.name = "Scattered " + seedItem.DisplayName + " " + (i + 1).ToString("00");
                WorldPickup2D pickup = instance.GetComponent<WorldPickup2D>();
                pickup.Configure(seedItem, amount);
                // The lambda captures this iteration's pickupId, so each pickup marks only its own
                // ID.
                pickup.Collected += _ => CampaignSession.MarkWorldPickupCollected(pickupId);
            }

            if (accepted.Count < pickupCount)
            {
                Debug.LogWarning(
                    $"Placed {accepted.Count} of {pickupCount} seed pickups. " +
                    "Increase the scatter area or reduce spacing.", this);
            }
        }

        private string BuildPickupId(int index)
        {
            // With the default scatterId, index 3 gives "settlement_initial_seed_scatter:03"; a
            // blank scatterId falls back to a generic prefix.
            string prefix = string.IsNullOrWhiteSpace(scatterId)
                ? "settlement_seed_scatter"
                : scatterId.Trim();
            return $"{prefix}:{index:00}";
        }

        /// <summary>
        /// Squared distances are compared with a strict less-than. A candidate exactly
        /// minimumSpacing from another point, or exactly on an exclusion's radius, is allowed, and
        /// a zero spacing or radius rejects nothing.
        /// </summary>
        private bool IsAllowed(Vector2 candidate, IReadOnlyList<Vector2> accepted)
        {
            foreach (Vector2 other in accepted)
            {
                if ((candidate - other).sqrMagnitude <
                    minimumSpacing * minimumSpacing) return false;
            }
            if (exclusions == null) return true;
            foreach (SeedScatterExclusion exclusion in exclusions)
            {
                if ((candidate - exclusion.center).sqrMagnitude <
                    exclusion.radius * exclusion.radius) return false;
            }
            return true;
        }
    }
}
