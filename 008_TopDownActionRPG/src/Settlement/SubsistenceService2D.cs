/*
 * Places the campaign's hunting grounds around the settlement and spawns a wild-game object for
 * each one, then checks for seed grants once per second. Initialize first loads or creates the
 * saved SubsistenceState. It picks an anchor point and flood-fills the reachable navigation cells
 * from it. Any missing "hunting_ground_N" entry goes on the closest acceptable reachable cell to a
 * ring target. It reads CampaignSession.State.wildCropSources.nodes directly, so that list must
 * already exist, as WildCropSourceService2D.Initialize ensures. Every ground in the state, whether
 * loaded or new, then gets a HuntingGround2D child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;

namespace TopDownActionRPG.Settlement
{
    public sealed class SubsistenceService2D : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time at which Update next acts; it starts at zero, so the first frame after the
        /// session initializes runs the check.
        /// </summary>
        private float nextCheck;
        public void Initialize()
        {
            CampaignState saved = CampaignSession.State;
            // Creating the state in place stores it on the campaign, so grounds added below are
            // saved with it.
            SubsistenceState state = saved.subsistence ?? (saved.subsistence = new SubsistenceState());
            SubsistenceState.Normalize(state);
            var nav = FindAnyObjectByType<DynamicNavigationGrid2D>();
            var settlement = FindAnyObjectByType<SettlementBuildGrid2D>();
            VillageStorehouse2D store = FindAnyObjectByType<VillageStorehouse2D>();
            // Anchor precedence is the storehouse, then the active founding camp, then the centre
            // of the settlement bounds; the last case needs a settlement grid in the scene.
            Vector2 anchor = store == null ? (SettlementFoundingCamp.Active ? SettlementFoundingCamp.Position : settlement.WorldBounds.center) : (Vector2)store.transform.position;
            HashSet<int> reachable = WildCropSourceService2D.Reachable(nav, anchor);
            List<Vector2> occupied = CampaignSession.State.wildCropSources.nodes.Select(
                n => new Vector2(n.x, n.y)).ToList();
            int count = SubsistenceSettingsAsset.Rules.HuntingGroundCount;
            for (int i = 0; i < count; i++)
            {
                string id = "hunting_ground_" + i;
                // Saved ids are skipped so loaded grounds keep their positions; an id that found
                // no valid cell last time is retried here.
                if (state.grounds.Any(g => g.id == id)) continue;
                // Grounds share an angle in groups of three. With count 7, ringCount is 3, so i
                // 0-2 use angle 0, i 3-5 use 2π/3 and i 6 uses 4π/3, at radius 21, 22.5 or 24 by i
                // % 3.
                int ringCount = Math.Max(1, (count + 2) / 3);
                float ringAngle = (i / 3) * Mathf.PI * 2f / ringCount;
                Vector2 target = anchor + new Vector2(Mathf.Cos(ringAngle), Mathf.Sin(ringAngle)) * (21f + i % 3 * 1.5f);
                // Cells are tried nearest to the target first, with ties broken by index, so the
                // same map always yields the same placement; if every cell is rejected, no ground
                // is added for this id.
                foreach (int cell in reachable.OrderBy(c => (nav.GetCellCenter(c) - target).sqrMagnitude).ThenBy(c => c))
                {
                    Vector2 location = nav.GetCellCenter(cell);
                    // A cell is rejected if it is outside the settlement bounds, in water, under
                    // settlement influence, within 3 units of a berry node or earlier ground, on a
                    // grid occupant, or within 0.8 of a blocker or building collider.
                    if (!settlement.WorldBounds.Contains(location) ||
                        WaterFootprint.Contains(location) ||
                        HumanSettlementInfluence.Contains(location) ||
                        occupied.Any(v => Vector2.Distance(v, location) < 3f) ||
                        settlement.TryGetOccupantAtWorld(location, out _) ||
                        Physics2D.OverlapCircleAll(location, 0.8f)
                            .Any(c => c.GetComponentInParent<BuildPlacementBlocker2D>() != null || c.GetComponentInParent<PlacedBuilding2D>() != null))
                        continue;
                    state.grounds.Add(new HuntingGroundState { id = id, x = location.x, y = location.y });
                    // Recording the new location keeps later grounds in this loop 3 units away
                    // from it.
                    occupied.Add(location);
                    break;
                }
            }
            // Any missing link in this chain yields null, and the grounds are then configured with
            // a null sprite.
            LivestockPen2D prefab = FindAnyObjectByType<BuildingPlacementController2D>()?
                .FindDefinition("building_pasture_sign")?.Prefab?.GetComponent<LivestockPen2D>();
            foreach (HuntingGroundState ground in state.grounds)
            {
                GameObject instance = new GameObject("Wild game " + ground.id);
                instance.transform.SetParent(transform, false);
                var service = instance.AddComponent<HuntingGround2D>();
                service.Configure(ground, prefab == null ? null : prefab.pigSprite);
            }
        }

        private void Update()
        {
            // Runs at most once per real second regardless of time scale, and not before the
            // campaign session exists.
            if (Time.unscaledTime < nextCheck || !CampaignSession.IsInitialized) return;
            nextCheck = Time.unscaledTime + 1f;
            // The stockpile passed is null when no work board exists.
            ResearchProgression.TryGrantSeeds(FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile);
        }
    }
}
