/*
 * Maps a building sprite's name to a fixed Vector4. Names with no match, and a null sprite, give
 * Vector4.zero.
 */
using UnityEngine;
namespace TopDownActionRPG.Presentation
{
    public static class BuildingSnowRoof
    {
        public static Vector4 Profile(Sprite sprite)
        {
            var n = sprite ? sprite.name : "";
            // Checked before the broader "Cottage_" prefix, so these sprites get zero.
            if (n.StartsWith("Cottage_L")) return Vector4.zero;
            if (n.StartsWith("WoodenCottage") || n.StartsWith("StoneHouse") || n.StartsWith("LimestoneHouse")) return new Vector4(.5f, .4375f, .4375f, 1);
            if (n.StartsWith("Cottage_")) return new Vector4(.5f, .34f, .34f, 1);
            if (n.Contains("Storehouse")) return new Vector4(.5f, .66f, .49f, 1);
            if (n == "LivestockBarn") return new Vector4(.5f, .62f, .38f, 1);
            if (n == "ChickenCoop") return new Vector4(.5f, .54f, .35f, 1);
            return Vector4.zero;
        }
    }
}
