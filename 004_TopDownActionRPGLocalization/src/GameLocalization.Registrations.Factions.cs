/*
 * Registers the texts for neighbouring factions, their relation states, their goods specialties
 * and caravan orders in the shared Entries catalog. Each key gets one Entry built from three
 * translations, in Chinese, English, Korean order judging by content.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers the catalog entries for neighbor factions and their caravan
        /// orders.
        /// </summary>
        private static void RegisterFactions()
        {
            // There are four faction name keys. Only river, highland and town have a matching
            // faction.goods entry below; itinerant has none.
            Entries["faction.itinerant"] =
                new Entry("中立行商", "Independent traders", "독립 행상");
            Entries["faction.river"] =
                new Entry("河谷聚落", "River settlement", "강 계곡 마을");
            Entries["faction.highland"] =
                new Entry("高地领地", "Highland domain", "고지 영지");
            Entries["faction.town"] =
                new Entry("商路城镇", "Trade-route town", "교역로 도시");
            Entries["faction.tab"] =
                new Entry("周边势力", "Neighbors", "주변 세력");
            Entries["faction.back"] =
                new Entry("返回贸易", "Back to trade", "교역으로");
            // These are the relation state labels. faction.unknown reads as "not contacted" rather
            // than as a fourth attitude.
            Entries["faction.neutral"] =
                new Entry("中立", "Neutral", "중립");
            Entries["faction.friendly"] =
                new Entry("友善", "Friendly", "우호");
            Entries["faction.hostile"] =
                new Entry("敌对", "Hostile", "적대");
            Entries["faction.unknown"] =
                new Entry("尚未接触", "Not contacted", "미접촉");
            // Takes two composite-format arguments, and {0} and {1} appear in the same order in
            // all three languages.
            Entries["faction.relation"] =
                new Entry("{0} · 关系 {1}", "{0} · Relation {1}", "{0} · 관계 {1}");
            Entries["faction.goods.river"] =
                new Entry("货源偏好：食物和种子，基础库存翻倍。", "Specialties: food and seeds, twice the base stock.", "특산품: 식량과 씨앗, 기본 재고의 두 배.");
            Entries["faction.goods.highland"] =
                new Entry("货源偏好：石料、铁和装备，基础库存翻倍。", "Specialties: stone, iron and equipment, twice the base stock.", "특산품: 석재, 철과 장비, 기본 재고의 두 배.");
            Entries["faction.goods.town"] =
                new Entry("货源偏好：衣物和家具，基础库存翻倍。", "Specialties: clothing and furniture, twice the base stock.", "특산품: 의복과 가구, 기본 재고의 두 배.");
            // The +8 here is typed into the string, and so is the +8 in faction.order and
            // faction.rules. Changing the reward therefore means editing all three entries.
            Entries["faction.fulfilled"] =
                new Entry("订单履约 +8", "Order fulfilled +8", "주문 이행 +8");
            // The Korean text puts the day number before its unit ({0}일), so word order differs
            // while argument order stays the same. With 12 and a reason text, the English reads
            // "Latest change: day 12 ·" followed by that text.
            Entries["faction.changed"] =
                new Entry("最近变化：第 {0} 天 · {1}", "Latest change: day {0} · {1}", "최근 변화: {0}일 · {1}");
            Entries["faction.no_change"] =
                new Entry("尚无关系变化记录。", "No relationship changes yet.", "관계 변화 기록 없음.");
            // Plain text with four lines per language and no placeholders. The 6-day interval, the
            // 2-day stay and the relation 30 threshold are all fixed numbers inside the string.
            Entries["faction.rules"] =
                new Entry(
                    "每6天一支商队，停留2天；行商与三个势力轮流来访。\n完成势力订单 +8，普通买卖不加关系；可交给任意商队代收。\n关系达到30为友善，后续来访各货品额外增加一半基础库存。\n可选订单过期或放弃不扣关系；目前没有宣战、结盟或通行系统。",
                    "One caravan every 6 days, staying 2 days; independent traders and neighbors take turns.\nFaction orders give +8; ordinary trade gives none. Any caravan can receive orders.\nAt relation 30, friendship adds half the base stock to future visits.\nOptional orders have no failure penalty. War, alliances and transit are not implemented.",
                    "6일마다 상단이 와서 2일 머물며 행상과 세 세력이 번갈아 방문합니다.\n세력 주문 이행 +8, 일반 교역은 변화 없음. 어느 상단에도 납품할 수 있습니다.\n관계 30부터 우호: 다음 방문에 각 상품 기본 재고의 절반을 추가합니다.\n선택 주문 실패 시 감점 없음. 전쟁, 동맹, 통행은 아직 없습니다.");
            Entries["faction.order"] =
                new Entry("{0} · 履约 +8关系", "{0} · +8 relation", "{0} · 관계 +8");
        }
    }
}
