/*
 * Describes one production facility: its id, a localized name, the worker role, a cap on
 * concurrent workers and the recipes it runs. The getters normalise the stored data. A null id
 * becomes empty, and a blank display name falls back to the asset name before translation. The
 * worker cap is at least 1, and a null recipe array is read as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Production;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>First-class place where workers execute one or more recipes.</summary>
    [CreateAssetMenu(fileName = "ProductionFacility", menuName = "Top-Down RPG/Settlement/Production Facility")]
    public sealed class ProductionFacilityDefinition : ScriptableObject
    {
        [SerializeField] private string facilityId;
        [SerializeField] private string displayName;
        [SerializeField] private VillageLaborRole workerRole = VillageLaborRole.Builder;
        [SerializeField, Min(1)] private int maxConcurrentWorkers = 1;
        [SerializeField] private ProductionRecipeDefinition[] recipes = Array.Empty<ProductionRecipeDefinition>();

        public string FacilityId => facilityId ?? string.Empty;
        public string DisplayName => GameLocalization.TranslateSource(string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public VillageLaborRole WorkerRole => workerRole;
        /// <summary>
        /// The Min attribute only limits inspector editing, so a stored 0 is still read here as 1.
        /// </summary>
        public int MaxConcurrentWorkers => Mathf.Max(1,maxConcurrentWorkers);
        public IReadOnlyList<ProductionRecipeDefinition> Recipes => recipes ?? Array.Empty<ProductionRecipeDefinition>();
        /// <summary>
        /// True only when at least one recipe is ActiveWork and its Contributors flags include
        /// Villager. A facility whose recipes are all Timed never asks for workers.
        /// </summary>
        public bool RequiresWorkers => Recipes.Any(recipe => recipe!=null&&recipe.ProcessKind==ProductionProcessKind.ActiveWork&&(recipe.Contributors&WorkContributorKind.Villager)!=0);
        /// <summary>
        /// Membership is checked by object reference, not by RecipeId, so a different asset with
        /// the same id is not supported.
        /// </summary>
        public bool Supports(ProductionRecipeDefinition recipe) => recipe != null && Recipes.Contains(recipe);
    }
}
