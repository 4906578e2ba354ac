/*
 * Groups equipment item IDs into weapon families and formats family headings and averages for
 * display; Average divides as decimal and drops a zero tenth, so 7 over 2 gives "3.5" and 6 over 3
 * gives "2".
 */
namespace TopDownActionRPG.Campaign
{
    /// <summary>剣・槍・斧・盾の装備IDを武器の家系へ対応づける分類器。</summary>
    public static class WeaponFamily
    {
        /// <summary>
        /// Matches exact IDs only; any unlisted ID, and null too, falls through to the discard arm
        /// and yields null.
        /// </summary>
        public static string Of(string itemId)
            => itemId switch
            {
                "equipment_sword_basic" or "equipment_sword_broad" or "equipment_greatsword_narrow" or "equipment_greatsword_broad" => "swords",
                "equipment_spear_basic" or "equipment_spear_fine" => "spears",
                "equipment_battle_axe" or "equipment_axe_hook" => "axes",
                "equipment_shield_iron" => "shields",
                _ => null
            };

        /// <summary>家系 → 展開の印つきの見出し。</summary>
        public static string Label(string family, bool expanded)
            => (expanded ? "- " : "+ ") + Localization.GameLocalization.Get("weapon.family." + family);

        /// <summary>平均値（小数一位）。標本ゼロは零割りを起こさずに欠損「–」で返す。</summary>
        public static string Average(long value, long count)
            => count == 0L ? "–" : ((decimal)value / count).ToString("0.#");
    }
}
