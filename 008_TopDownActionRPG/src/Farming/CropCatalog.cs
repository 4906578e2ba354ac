/*
 * Serves the crop list authored on this asset, skipping null entries when listing items or finding
 * a crop. Load fetches the asset once through ArtResources and keeps it in a static field for
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    [CreateAssetMenu(fileName = "CropCatalog", menuName = "Top-Down RPG/Farming/Crop Catalog")]
    public sealed class CropCatalog : ScriptableObject
    {
        private const string ResourcesPath = "Farming/CropCatalog";
        private static CropCatalog cached;
        [SerializeField] private CropDefinition[] crops = Array.Empty<CropDefinition>();

        public IReadOnlyList<CropDefinition> Crops => crops ?? Array.Empty<CropDefinition>();
        public IEnumerable<ItemDefinition> Items => Crops.Where(crop => crop != null)
            .SelectMany(crop => new[] { crop.SeedItem, crop.ProduceItem })
            .Where(item => item != null)
            .Distinct();
        /// <summary>
        /// Returns the first match, so a duplicate id hides later crops; returns null when none
        /// match.
        /// </summary>
        public CropDefinition Find(string cropId) => Crops.FirstOrDefault(crop =>
            crop != null && crop.CropId == cropId);

        public static CropCatalog Load()
        {
            if (cached != null)
            {
                return cached;
            }

            // A null load result is not cached, so the next call tries again.
            return cached = ArtResources.Load<CropCatalog>(ResourcesPath);
        }
    }
}
