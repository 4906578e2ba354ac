/*
 * Keeps one sprite object for each household lunch serving that lies on the ground. Each object is
 * keyed by a string made from the household id, the lunch day and the resident id. Update re-scans
 * every household every 0.2 seconds through Refresh. Refresh marks each grounded serving as seen,
 * creates or moves its sprite, and then destroys the sprites whose keys were not seen. While a
 * transfer motion started by Drop is unfinished, the grounded sprite stays hidden until that
 * motion reports Complete. Active points at the most recently awoken instance, and OnDestroy
 * clears it only if it still refers to this one.
 */
using System.Collections.Generic;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Presentation
{
    public sealed class HouseholdMealGround2D : MonoBehaviour
    {
        /// <summary>
        /// motion stays null unless Drop attached a transfer to this key. A null motion counts the
        /// same as a finished one.
        /// </summary>
        private sealed class Visual { public GameObject root; public SpriteRenderer image; public VillageItemTransferVisual2D motion; }
        private readonly Dictionary<string, Visual> visuals = new Dictionary<string, Visual>();
        /// <summary>
        /// Refresh clears and reuses these scratch collections on every pass. seen gathers this
        /// pass's keys, and removed gathers the stale ones.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>(); private readonly List<string> removed = new List<string>();
        private float nextDiscovery;
        public static HouseholdMealGround2D Active { get; private set; }
        private void Awake() => Active = this;
        private void OnDestroy() { if (Active == this) Active = null; }

        /// <summary>
        /// For example, household "h1" on lunch day 3 with resident "r7" gives "meal:h1:3:r7". A
        /// serving from another lunch day therefore gets a separate visual.
        /// </summary>
        public static string MealKey(VillageHouseholdState family, string id)
            => "meal:" + family.householdId + ":" + family.supplies.lunch.day + ":" + id;

        private void Update()
        {
            if (!CampaignSession.IsInitialized) return;
            // Unscaled time keeps the rescans running even when the time scale is zero.
            if (Time.unscaledTime >= nextDiscovery) { nextDiscovery = Time.unscaledTime + 0.2f; Refresh(); }
            // Visibility is checked every frame because a motion can complete between the
            // 0.2-second rescans.
            foreach (Visual visual in visuals.Values)
                visual.image.enabled = visual.motion == null || visual.motion.Complete;
        }

        public void Refresh()
        {
            if (!CampaignSession.IsInitialized) return;
            seen.Clear();
            foreach (VillageHouseholdState family in VillageHouseholds.All)
            {
                HouseholdLunchState lunch = family.supplies.lunch;
                // A household whose lunch is null is treated as having no servings.
                List<HouseholdLunchServing> servings = lunch?.servings ?? new List<HouseholdLunchServing>();
                foreach (HouseholdLunchServing serving in servings)
                {
                    if (!serving.onGround) continue;
                    // Every grounded serving in one household gets the dish sprite of that
                    // household's recipe.
                    Show(MealKey(family, serving.residentId), new Vector2(serving.x, serving.y), HouseholdMealArt.Dish(lunch.recipeId));
                }
            }
            removed.Clear();
            // Stale keys are collected first because removing entries from a Dictionary while
            // enumerating its Keys throws.
            foreach (string key in visuals.Keys) if (!seen.Contains(key)) removed.Add(key);
            foreach (string key in removed) { Destroy(visuals[key].root); visuals.Remove(key); }
        }

        private void Show(string key, Vector2 position, Sprite sprite)
        {
            seen.Add(key);
            if (!visuals.TryGetValue(key, out Visual visual))
            {
                // The local transform is kept here. The world position is set on every Show call
                // instead.
                GameObject root = new GameObject(key); root.transform.SetParent(transform, false);
                SpriteRenderer image = root.AddComponent<SpriteRenderer>();
                image.sharedMaterial = ArtResources.Load<Material>("Environment/SettlementLit");
                image.sortingLayerName = "Default"; root.AddComponent<TopDownSpriteSorter>().Configure(image);
                root.GetComponent<TopDownSpriteSorter>().SetRuntimeSortingOrderOffset(-2);
                visual = new Visual { root = root, image = image }; visuals[key] = visual;
            }
            visual.root.transform.position = position; visual.root.transform.localScale = Vector3.one;
            // A visual that already exists is moved to the new position and given the new sprite,
            // and its hidden state is kept while its motion runs.
            visual.image.sprite = sprite; visual.image.enabled = visual.motion == null || visual.motion.Complete;
        }

        /// <summary>
        /// Returns true when the key has no visual, has no motion, or its motion is complete.
        /// </summary>
        public bool Settled(string key) => !visuals.TryGetValue(key, out Visual visual) || visual.motion == null || visual.motion.Complete;
        public VillageItemTransferVisual2D Drop(string key, Sprite sprite, Vector2 from, Vector2 ground, Transform owner)
        {
            // Refresh runs first, so a serving just marked onGround already has a visual to attach
            // the motion to. If the key still has no visual, the motion plays but nothing is
            // hidden.
            Refresh();
            VillageItemTransferVisual2D motion = VillageItemTransferVisual2D.Play(sprite, from, ground, null, 0.42f, true, -1f, -1f, 0f, owner);
            if (visuals.TryGetValue(key, out Visual visual)) { visual.motion = motion; visual.image.enabled = false; }
            return motion;
        }
        public void PickUp(Sprite sprite, Vector2 ground, VillagerBrain2D worker, float duration = 0.27f)
        {
            RealtimeVillagerRig2D rig = worker.GetComponent<RealtimeVillagerRig2D>();
            // If the worker has no rig or actor, the cargo anchor argument is null.
            VillageItemTransferVisual2D motion = VillageItemTransferVisual2D.Play(sprite, ground, worker.transform.position,
                rig?.Actor?.CargoAnchor, duration, false, -1f, -1f, 0f, worker.transform);
            VillagerActionPresentation2D.For(worker).Track(motion);
            // Refresh runs after the motion starts, so a serving that is no longer onGround has
            // its sprite destroyed in the same call.
            Refresh();
        }
    }
}
