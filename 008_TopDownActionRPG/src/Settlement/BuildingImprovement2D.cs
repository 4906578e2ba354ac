/*
 * Manages a placed building's chain of improvement levels: it charges item costs to start an
 * upgrade, refunds them on cancel, and raises the level when the attached construction site
 * completes. Levels are a linked list of definitions that starts at the building definition's
 * improvement, and CompletedLevel counts how many of them are finished. After Restore rebuilds
 * state from saved values, BindRestoredSite must be called to hook the site again. State changes
 * refresh the exterior sprite and notify the placement service.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class BuildingImprovement2D : MonoBehaviour
    {
        /// <summary>
        /// Holds what was actually charged, so refunds and the cost display use these amounts
        /// rather than the current definition.
        /// </summary>
        List<CampaignItemState> paidCosts = new List<CampaignItemState>();
        public int CompletedLevel { get; private set; }
        public bool IsImproved { get { return CompletedLevel > 0; } }
        public bool IsUpgrading { get; private set; }

        /// <summary>
        /// Returns new item states, so callers cannot change the held list through the result.
        /// </summary>
        public List<CampaignItemState> CapturePaidCosts() { return paidCosts.Select(x => new CampaignItemState(x.itemId, x.quantity)).ToList(); }

        PlacedBuilding2D Building { get { return GetComponent<PlacedBuilding2D>(); } }
        BuildingImprovementDefinition AtLevel(int level)
        {
            BuildingImprovementDefinition current = Building.Definition.Improvement;
            // Follows next once per level and yields null if the chain is shorter, e.g. level 0
            // gives the first improvement and level 2 gives improvement.next.next.
            for (int i = 0; i < level && current != null; current = current.next, i++) ;
            return current;
        }
        public BuildingImprovementDefinition CompletedDefinition { get { return CompletedLevel <= 0 ? null : AtLevel(CompletedLevel - 1); } }
        public BuildingImprovementDefinition NextDefinition { get { return AtLevel(CompletedLevel); } }
        /// <summary>
        /// At the last level there is no next definition, so this falls back to the completed one
        /// and Details can still show its effect.
        /// </summary>
        public BuildingImprovementDefinition Definition { get { return NextDefinition ?? CompletedDefinition; } }
        public bool HasNext { get { return NextDefinition != null; } }
        public bool CanStart
        {
            get
            {
                return HasNext && !IsUpgrading && Building.IsOperational &&
                       GetComponent<DefenseStructure2D>()?.IsDestroyed != true && PrototypeAccess.ResearchAvailable(Definition.researchId);
            }
        }

        public bool TryStart(ItemInventory2D inventory)
        {
            if (!CanStart || inventory == null) return false;
            // Only costs are taken and nothing is given back. Complete is unsubscribed before it
            // is subscribed so that repeated starts cannot attach it twice.
            return inventory.TryExchange(Definition.costs, new ItemAmount[0], delegate
            {
                IsUpgrading = true;
                paidCosts = Definition.costs.Select(x => new CampaignItemState(x.item.ItemId, x.quantity)).ToList();
                ConstructionSite2D site = GetComponent<ConstructionSite2D>();
                if (site == null) site = gameObject.AddComponent<ConstructionSite2D>();
                site.Configure(Building, 0f, null, false, ConstructionWorkPriority.Normal);
                site.Completed -= Complete; site.Completed += Complete;
                Changed();
            });
        }

        public bool TryCancel(ItemInventory2D inventory)
        {
            if (!IsUpgrading || inventory == null) return false;
            ItemAmount[] refund = paidCosts.Select(x => new ItemAmount(CampaignSession.FindItemDefinition(x.itemId), x.quantity, 0)).ToArray();
            // If any saved item id no longer resolves, the cancel is refused instead of giving
            // back a partial refund.
            if (refund.Any(x => x.item == null)) return false;
            // Complete is detached before CompleteImmediately so that finishing the site on cancel
            // does not count as a completed level.
            return inventory.TryExchange(new ItemAmount[0], refund, delegate
            {
                IsUpgrading = false; paidCosts.Clear();
                ConstructionSite2D site = GetComponent<ConstructionSite2D>();
                site.Completed -= Complete; site.CompleteImmediately();
                Changed();
            });
        }

        public void Restore(bool improved, bool upgrading, List<CampaignItemState> savedCosts = null, int completedLevel = 0)
        {
            CompletedLevel = 0;
            // Merges the older boolean with the saved level, and the loop clamps to the chain
            // length: a saved level 5 with three definitions stops at 3.
            int target = System.Math.Max(completedLevel, improved ? 1 : 0);
            while (CompletedLevel < target && NextDefinition != null) CompletedLevel++;
            // An upgrade is kept only while a further level exists to upgrade into.
            IsUpgrading = upgrading && HasNext;
            // Saved costs are preferred, and without them the next definition's costs are assumed
            // to have been paid.
            paidCosts = !IsUpgrading ? new List<CampaignItemState>()
                : savedCosts != null ? savedCosts.Select(x => new CampaignItemState(x.itemId, x.quantity)).ToList()
                : Definition.costs.Select(x => new CampaignItemState(x.item.ItemId, x.quantity)).ToList();
            ApplyPresentation();
        }

        public void BindRestoredSite()
        {
            ConstructionSite2D site = GetComponent<ConstructionSite2D>();
            if (!IsUpgrading || site == null) return;
            site.Completed -= Complete; site.Completed += Complete;
            // A site that finished while this was not yet bound is completed here.
            if (site.IsComplete) Complete(site);
        }
        void Complete(ConstructionSite2D site)
        {
            // Guards against counting one site completion twice.
            if (!IsUpgrading) return;
            IsUpgrading = false;
            CompletedLevel++;
            paidCosts.Clear();
            ApplyPresentation();
            Changed();
        }
        internal void ApplyPresentation()
        {
            HousingAppearance2D housingAppearance;
            // A housing appearance that applies the exterior takes priority over the sprite swap
            // below.
            if (TryGetComponent(out housingAppearance) && housingAppearance.ApplyExterior(Building.InstanceId, CompletedLevel)) return;
            BuildingImprovementDefinition completed = CompletedDefinition;
            if (completed == null || completed.exterior == null) return;
            SpriteRenderer panel = GetComponentInChildren<SpriteRenderer>();
            if (panel == null) return;
            // Keeps the old sprite's width. With old width 2 and new width 4, the scale is halved.
            // The .01 floor avoids a division by zero.
            float size = panel.sprite != null ? panel.sprite.bounds.size.x : completed.exterior.bounds.size.x;
            panel.sprite = completed.exterior;
            panel.transform.localScale *= size / Mathf.Max(.01f, completed.exterior.bounds.size.x);
        }
        void Changed() { FindAnyObjectByType<BuildingPlacementService2D>()?.NotifyBuildingChanged(Building); }
        /// <summary>
        /// During an upgrade this shows the amounts paid; otherwise it shows the next level's
        /// costs.
        /// </summary>
        ItemAmount[] DisplayCosts { get { return IsUpgrading ? paidCosts.Select(x => new ItemAmount(CampaignSession.FindItemDefinition(x.itemId), x.quantity, 0)).ToArray() : Definition.costs; } }
        public string Details
        {
            get
            {
                // At the last level this shows the effect and a completion line; otherwise it adds
                // a cost checklist, labor minutes and an optional research row.
                return GameLocalization.Get(Definition.effectKey) + (!HasNext
                    ? "\n" + GameLocalization.Get("improvement.complete")
                    : "\n" + RequirementChecklist.Items(DisplayCosts, CampaignSession.GetItemCount, IsUpgrading) + "\n" +
                      GameLocalization.Format("research.labor", Definition.laborMinutes) +
                      (string.IsNullOrEmpty(Definition.researchId) ? "" : "\n" + RequirementChecklist.Row(
                          GameLocalization.Format("research.requires", GameLocalization.Get("research." + Definition.researchId)),
                          SettlementResearch.Has(Definition.researchId))));
            }
        }
    }
}
