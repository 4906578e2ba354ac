/*
 * Draws four looping smoke puffs above the home of each household whose domestic resident is
 * preparing lunch. Every two unscaled seconds it rebuilds a cache of operational buildings with
 * housing capacity. Each frame it hides all puffs, then positions and re-enables the puffs for
 * households whose cook and home are both found. Puff sprites are created once per household and
 * kept for later frames.
 */
using System.Collections.Generic; using TopDownActionRPG.Campaign; using TopDownActionRPG.Settlement; using UnityEngine;
namespace TopDownActionRPG.Presentation
{
    public sealed class HouseholdCookingVisuals2D : MonoBehaviour
    {
        private readonly Dictionary<string, SpriteRenderer[]> puffs = new();
        private readonly Dictionary<string, PlacedBuilding2D> homes = new();
        private SettlementClock2D clock; private float activeSeconds, nextDiscovery;
        private void Start() { clock = FindAnyObjectByType<SettlementClock2D>(); }
        private void Update()
        {
            if (!clock || !CampaignSession.IsInitialized) return;
            // The animation clock advances only while game time runs. Each frame adds at most 0.1
            // s, so a long hitch does not make the puffs jump.
            if (clock.TimePasses && clock.InternalTimeScale > 0f && Time.timeScale > 0f) activeSeconds += Mathf.Min(Time.unscaledDeltaTime, .1f);
            if (Time.unscaledTime >= nextDiscovery)
            {
                nextDiscovery = Time.unscaledTime + 2f; homes.Clear();
                foreach (var building in SettlementSceneIndex.Buildings) if (building.HousingCapacity > 0 && building.IsOperational) homes[building.InstanceId] = building;
            }
            foreach (var pair in puffs) foreach (var sprite in pair.Value) sprite.enabled = false;
            foreach (var s in VillageHouseholds.All)
            {
                var cook = VillageLifeController2D.Active?.FindResident(s.domesticResidentId); if (!cook || !cook.IsPreparingLunch) continue;
                if (!homes.TryGetValue(s.homeBuildingInstanceId ?? "", out var building)) continue;
                if (!puffs.TryGetValue(s.householdId, out var smokePuffs))
                {
                    smokePuffs = new SpriteRenderer[4]; puffs[s.householdId] = smokePuffs;
                    for (var i = 0; i < smokePuffs.Length; i++) { var go = new GameObject("Cooking smoke " + s.householdId + " " + i); go.transform.SetParent(transform, false); smokePuffs[i] = go.AddComponent<SpriteRenderer>(); smokePuffs[i].sprite = HouseholdMealArt.Smoke; smokePuffs[i].sortingOrder = 200; }
                }
                // Falls back to a 3 by 4 box around the building's position when the building has
                // no sprite.
                var renderer = building.GetComponentInChildren<SpriteRenderer>(); var bounds = renderer ? renderer.bounds : new Bounds(building.transform.position, new Vector3(3, 4));
                var origin = new Vector2(bounds.center.x - bounds.size.x * .16f, bounds.max.y - bounds.size.y * .12f);
                // A housing appearance's chimney point overrides the origin computed from the
                // bounds.
                if (building.TryGetComponent(out HousingAppearance2D housing)) origin = housing.Chimney;
                // Computed per household and per day, so different households' puffs run out of
                // step.
                var offset = HouseholdLunch.Hash(s.householdId, clock.CurrentDay, 47) % 1000 / 100f;
                for (var i = 0; i < smokePuffs.Length; i++)
                {
                    // Each puff cycles every 3.7 s, staggered by 0.8 s, and hides once its age
                    // reaches 3. Its alpha, sin(age/3·π)·0.3, peaks at 0.3 at age 1.5, while its
                    // scale grows from 0.6 to 1.2.
                    var age = Mathf.Repeat(activeSeconds + offset + i * .8f, 3.7f);
                    smokePuffs[i].enabled = age < 3; smokePuffs[i].transform.position = origin + new Vector2(Mathf.Sin(age * 1.3f + offset) * .12f, age * .28f);
                    smokePuffs[i].transform.localScale = Vector3.one * (.6f + age * .2f);
                    smokePuffs[i].color = new Color(.77f, .76f, .71f, Mathf.Sin(Mathf.Clamp01(age / 3f) * Mathf.PI) * .3f);
                }
            }
        }
    }
}
