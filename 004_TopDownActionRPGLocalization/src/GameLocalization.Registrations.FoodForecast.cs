/*
 * Registers the food forecast panel texts: where food is held, the gatherers' target, the expiry
 * forecast and its help text. Every entry is a three-language Entry stored under its key in
 * Entries.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers the catalog entries for food forecasts, storage-location
        /// separation, cargo counting and forecast help text.
        /// </summary>
        private static void RegisterFoodForecast()
        {
            // Takes two arguments. The text itself tells the player these amounts are left out of
            // reserves.
            Entries["food.pending_supply"] =
                new Entry("地面待运 {0} · 搬运途中 {1}（尚未计入储备）", "Awaiting pickup {0} · In transit {1} (excluded from reserves)", "운반 대기 {0} · 운반 중 {1} (비축량에서 제외)");
            // Takes four arguments over two lines. food.locations below takes three and puts the
            // warehouse at {0}, so the two entries number their locations differently.
            Entries["food.item_locations"] =
                new Entry("家中 {0} · 家务携带 {1}\n地面待运 {2} · 搬运途中 {3}", "In homes {0} · Carried by household members {1}\nAwaiting pickup {2} · In transit {3}", "집에 보관 {0} · 가사 담당자가 운반 중 {1}\n운반 대기 {2} · 운반꾼이 운반 중 {3}");
            Entries["food.auto_target"] =
                new Entry("自动采集会把可用储粮补到约 {0} 天。已采收的食物优先运回。", "Gatherers aim to keep about {0} days of usable food. Haulers bring harvested food back first.", "채집 목표는 약 {0}일치 식량입니다. 이미 수확한 식량부터 창고로 운반합니다.");
            Entries["food.locations"] =
                new Entry("仓库 {0} · 家中 {1} · 家务携带 {2}", "Warehouse {0} · Homes {1} · Carried {2}", "창고 {0} · 가정 {1} · 운반 {2}");
            // Expects the estimated days in {0}, the target days in {1} and the gap in {2}. With
            // 5, 8 and 12, the English reads "Expiry estimate 5d / target 8d · Gap at least 12".
            Entries["food.forecast"] =
                new Entry("保鲜估算 {0}天 / 目标{1}天 · 缺口至少 {2}", "Expiry estimate {0}d / target {1}d · Gap at least {2}", "유통기한 추산 {0}일 / 목표 {1}일 · 부족 최소 {2}");
            Entries["food.forecast_title"] =
                new Entry("到下次秋收的储粮", "Food until the next autumn delivery", "다음 가을 입고까지의 식량");
            // Three paragraphs separated by \n, with no placeholders; it explains how the raw day
            // count and the expiry estimate differ.
            Entries["food.forecast_help"] =
                new Entry("账面天数只按库存除以日耗。保鲜估算则按当前人口、先吃临期食物逐日扣除口粮和腐坏，最多计算至下一次可靠秋收入库。\n仓库、家中和家务携带分别计数，携带中食物尚未送达。估算合并这些存粮，未计未来收获、生产和贸易。\n这是理想分配下的储粮上限，不保证每户送达，也不代表有水或满足高级家庭的饮食种类。缺口是需要补充的最低数量。教程保护期不预测腐坏。", "Raw days divide stock by daily use. The expiry estimate consumes earliest-expiring food first and deducts spoilage, up to the next reliable autumn delivery.\nWarehouse, home and domestic cargo stocks are counted separately; cargo has not arrived. The estimate pools existing stocks and excludes future harvests, production and trade.\nThis is an upper bound with ideal distribution, not a guarantee of delivery, water or a qualified household diet. The gap is a minimum replenishment need. Tutorial grace pauses expiry forecasts.", "단순 일수는 재고를 일일 소비량으로 나눈 값입니다. 유통기한 추산은 임박한 식량부터 소비하고 부패를 반영하며 다음 가을 입고까지만 계산합니다.\n창고, 가정, 가사 담당자의 운반 식량을 별도로 표시합니다. 운반분은 아직 도착하지 않았습니다. 추산은 현재 비축분을 합산하며 향후 수확, 생산, 무역은 제외합니다.\n이상적인 분배를 가정한 상한이며 배송, 물, 고급 가정의 식단을 보장하지 않습니다. 부족량은 최소 보충량입니다. 튜토리얼 보호 기간에는 부패를 예측하지 않습니다.");
        }
    }
}
