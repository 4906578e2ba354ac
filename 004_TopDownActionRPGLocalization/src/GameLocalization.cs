/*
 * Keeps the game's interface text in Chinese, English and Korean in one static dictionary, keyed
 * by dotted string ids such as "bandit.clear_eta". The static constructor creates that dictionary,
 * then calls the Register methods in a fixed sequence, and finally builds SourceKeys once every
 * key is in place. Each Register method writes one topic's keys into Entries, either directly or
 * through a small local helper, always passing the three strings in Chinese, English, Korean
 * order. currentLanguage is static state shared by the class's members and is never set during
 * initialization.
 */
using System;
using System.Collections.Generic;

namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Maps each full dotted key to its three-language Entry. The parameterless Dictionary
        /// constructor uses the default string comparer, which is ordinal and case-sensitive, so
        /// "clear_phase.Departing" and "clear_phase.departing" would be two separate keys.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries;
        /// <summary>
        /// Assigned once, by BuildSourceKeys, at the end of the static constructor. Being readonly
        /// only fixes the reference; it cannot be reassigned later.
        /// </summary>
        private static readonly Dictionary<string, string> SourceKeys;

        /// <summary>
        /// Not assigned in the static constructor, so it starts at default(GameLanguage) until
        /// something else sets it.
        /// </summary>
        private static GameLanguage currentLanguage;

        /// <summary>
        /// The runtime runs this once, before any static member is first used, so the table is
        /// complete before anything reads it. If any Register call throws, the type fails to
        /// initialize, and every later access raises TypeInitializationException.
        /// </summary>
        static GameLocalization()
        {
            // Must exist before the first Register call, because every registration writes into
            // Entries through the indexer and would otherwise hit a null reference.
            Entries = new Dictionary<string, Entry>();
            // A later registration replaces a key an earlier one set, so the order stays fixed.
            RegisterBandits();
            RegisterCaravans();
            RegisterCards();
            RegisterCattle();
            RegisterChickens();
            RegisterFactions();
            RegisterFoodForecast();
            RegisterHouseholdLiving();
            RegisterLivestockMarket();
            RegisterLivestockTransfers();
            RegisterLordship();
            RegisterMeatPreservation();
            RegisterOpening();
            RegisterPhysicalWork();
            RegisterPigs();
            RegisterPopulation();
            RegisterPresentation();
            RegisterPrototype();
            RegisterResearchProgression();
            RegisterResearchTree();
            RegisterSaveAndArrival();
            RegisterSlaughterPolicy();
            RegisterTroops();
            RegisterTurnCombat();
            RegisterVillageChatter();
            RegisterVillageGuide();
            RegisterVillageLife();
            RegisterWorldEvents();
            RegisterWorldMap();
            // Runs after all registrations, so anything it reads from Entries already includes
            // every key registered above.
            SourceKeys = BuildSourceKeys();
        }

        /// <summary>
        /// Registers the raid and camp-clearing texts. The first block goes through the Bandit
        /// helper. The rest are written straight into Entries with full keys, so this method also
        /// registers alert.*, troop.* and world.* keys alongside more bandit.* keys.
        /// </summary>
        private static void RegisterBandits()
        {
            // Prefixes the key with "bandit." and stores the three strings, so Bandit("clear_eta",
            // ...) lands at "bandit.clear_eta". Indexer assignment silently replaces an existing
            // key rather than throwing the way Add would.
            void Bandit(string key, string zh, string en, string ko)
            {
                Entries["bandit." + key] = new Entry(zh, en, ko);
            }
            Bandit("clear_begin", "出征清剿营地", "March to clear camp", "야영지 토벌에 나서기");
            Bandit("clear_enter", "进入营地战斗", "Enter camp battle", "야영지 전투 시작");
            Bandit("clear_cancel", "取消出征", "Cancel departure", "출정 취소");
            Bandit("clear_return", "返回村庄视角", "Return to village view", "마을로 돌아가기");
            Bandit("cleared_label", "已清除的营地", "Cleared camp", "토벌한 야영지");
            Bandit("cleared", "林间营地已清除，本轮不再派出抢掠队，也不会立即重建。", "Camp cleared. No further raids or automatic rebuilding this cycle.", "야영지를 소탕했습니다. 이번 주기에는 이곳에서 습격대가 다시 출발하지 않으며 야영지도 바로 재건되지 않습니다.");
            Bandit("clear_muster", "先在战斗页集结部队，等待全部领装完成。", "Muster troops in Combat and wait for equipment collection.", "전투 화면에서 병력을 소집하고 모두 장비를 받아 올 때까지 기다리세요.");
            Bandit("clear_busy", "来袭或其他出征尚未结束，暂不能清剿。", "Finish the active raid or expedition before marching.", "현재 진행 중인 습격이나 원정이 끝나야 토벌에 나설 수 있습니다.");
            // {1:00} applies the custom numeric format "00", so a minute value of 5 prints as
            // "05", while the hour in {0} stays unpadded. The values 2 and 5 give "ETA 2h 05m".
            Bandit("clear_eta", "剩余{0}小时{1:00}分", "ETA {0}h {1:00}m", "남은 시간 {0}시간 {1:00}분");
            Bandit("clear_result", "击败守军{0}人 · 追回物资{1}份", "Defenders defeated: {0} · Goods recovered: {1}", "수비병 {0}명 격파 · 물자 {1}개 회수");
            Bandit("clear_no_survivors", "部队无人幸存，战果已保存。无人携带的物资留在营地；返回村庄查看伤亡并重新安排生产。", "No troops survived; result saved. Unattended goods remain at the camp. Return to the village to review losses and reorganize work.", "살아 돌아온 병사가 없습니다. 전투 결과를 저장했습니다. 가져올 사람이 없는 물자는 야영지에 남습니다. 마을에서 피해를 확인하고 일손을 다시 배치하세요.");
            // The phase names are PascalCase words written into the key itself, so only the exact
            // casing "bandit.clear_phase.Departing" matches.
            Bandit("clear_phase.Departing", "部队正在前往村庄边缘；通路受阻时可取消出征", "Troops walking to the border; cancel if the route is blocked", "부대가 마을 외곽으로 이동 중입니다. 길이 막히면 출정을 취소할 수 있습니다.");
            Bandit("clear_phase.Outbound", "清剿部队行军中", "Camp expedition marching", "토벌대가 야영지로 행군 중입니다");
            Bandit("clear_phase.Arrived", "部队已到营地，点击进入战斗", "Troops at camp; enter the battle", "토벌대가 도착했습니다. 눌러서 전투를 시작하세요");
            Bandit("clear_phase.Fighting", "营地战斗中", "Camp battle in progress", "야영지에서 전투 중입니다");
            Bandit("clear_phase.Returning", "清剿部队返村途中", "Camp expedition returning", "토벌대가 마을로 돌아오는 중입니다");
            Bandit("clear_phase.Unloading", "部队已返村，正在放下追回的物资", "Troops home; unloading recovered goods", "토벌대가 돌아와 회수한 물자를 내리는 중입니다");
            Bandit("clear_phase.Completed", "出征结束，民兵归还装备后复工", "Expedition complete; militia return equipment and resume work", "토벌을 마쳤습니다. 민병은 장비를 반납한 뒤 일터로 돌아갑니다");
            Bandit("clear_controls", "清剿林间营地 · 右键移动，F布阵；WASD移动视角，滚轮缩放。战斗期间村庄日历暂停。", "Clear the camp. RMB move, F formation; WASD camera, wheel zoom. Village calendar pauses during battle.", "숲속 야영지를 소탕하세요. 우클릭으로 이동하고 F로 진형을 짭니다. WASD로 시점을 옮기고 휠로 확대하거나 축소하세요. 전투 중에는 마을 시간이 멈춥니다.");
            Bandit("clear_victory", "营地已清除。战果已保存；返回村庄后可继续经营并等待部队返程。", "Camp cleared; result saved. Return to village view and await the troops' journey home.", "야영지를 소탕하고 전투 결과를 저장했습니다. 마을로 돌아가 부대를 기다리는 동안 마을 일을 계속할 수 있습니다.");
            Bandit("clear_withdrawn", "本次清剿结束，营地仍有守军。幸存者沿原路返村，可在恢复后再次出征。", "Expedition ended; defenders remain. Survivors return along the original route; retry after recovery.", "토벌을 마쳤지만 수비병이 남아 있습니다. 생존자들은 왔던 길로 돌아갑니다. 전력을 회복하면 다시 출정할 수 있습니다.");
            // From here on, keys are written in full without the helper, so the "bandit." prefix
            // has to be typed by hand, as in bandit.camp below.
            Entries["alert.begin"] = new Entry("全村警戒", "Village alert", "마을 경계");
            Entries["alert.release"] = new Entry("解除警戒", "End alert", "경계 해제");
            Entries["alert.locate"] = new Entry("定位未避难者", "Locate unsheltered", "미대피 주민 위치");
            Entries["troop.equipping_count"] = new Entry("领装中 {0}人", "Equipping: {0}", "장비 수령 중 {0}명");
            // Takes three counts. With 5 sheltered out of 8 and 1 lacking a safe home, the English
            // reads "Sheltered 5/8 · No safe shelter: 1".
            Entries["alert.summary"] = new Entry("避难 {0}/{1} 人 · 尚无安全住房 {2} 人", "Sheltered {0}/{1} · No safe shelter: {2}", "대피 {0}/{1}명 · 안전한 주택 없음 {2}명");
            Entries["alert.evacuating"] = new Entry("警戒：前往住房避难", "Alert: seeking shelter", "경계: 주택으로 대피 중");
            Entries["alert.no_shelter"] = new Entry("警戒：寻找安全住房", "Alert: finding a safe home", "경계: 안전한 주택 탐색 중");
            Entries["bandit.camp"] = new Entry("林间强盗营地", "Woodland bandit camp", "숲속 도적 야영지");
            // {0} is the number left in camp and {1} the number dispatched. 7 and 4 read "Woodland
            // camp · 7 in camp · 4 dispatched".
            Entries["bandit.camp_details"] = new Entry("林间强盗营地 · 留守{0}人 · 已派出{1}人", "Woodland camp · {0} in camp · {1} dispatched", "숲속 야영지 · 주둔 {0}명 · 출동 {1}명");
            Entries["bandit.dormant"] = new Entry("暂无出动；村庄具备基础武装能力后可能受到袭扰。", "Inactive; basic military preparation can attract a first raid.", "현재 출동 없음. 기본 무장 준비 이후 첫 습격이 발생할 수 있습니다.");
            Entries["bandit.phase.Inbound"] = new Entry("抢掠队正在前往领地", "Raiders approaching the settlement", "습격대가 영지로 이동 중");
            Entries["bandit.phase.Arrived"] = new Entry("已到边界 · 打开战斗准备防卫", "At border · open Combat to defend", "경계 도착 · 전투 메뉴에서 방어 준비");
            Entries["bandit.phase.Fighting"] = new Entry("强盗已入村 · 警戒并集结防卫", "Raiders in village · alert and muster", "도적 침입 · 경계 및 소집");
            Entries["bandit.phase.Returning"] = new Entry("幸存强盗正在返营", "Surviving raiders returning", "생존 도적 귀환 중");
            Entries["bandit.result"] = new Entry("击败强盗 {0}人 · 被带走物资 {1}", "Raiders defeated: {0} · Goods lost: {1}", "격퇴한 도적 {0}명 · 약탈된 물자 {1}");
            Entries["bandit.phase.Resolved"] = new Entry("本次袭扰已结束", "First raid concluded", "첫 습격 종료");
            // The embedded \n splits the notice into two lines in every language. {0} is the head
            // count and {1} the hours, so 6 and 3 give "Bandits dispatched: 6" above "~3h to
            // arrive · locate".
            Entries["bandit.departure"] = new Entry("林间强盗出动：{0}人\n约{1}小时抵达 · 点击定位", "Bandits dispatched: {0}\n~{1}h to arrive · locate", "도적 {0}명 출동\n약 {1}시간 후 도착 · 위치");
            // Takes three values, against two in bandit.clear_eta: raiders, hours, and zero-padded
            // minutes. The values 4, 1 and 7 read "Raiders: 4" above "ETA 1h 07m".
            Entries["bandit.countdown"] = new Entry("强盗接近：{0}人\n{1}小时{2:00}分抵达", "Raiders: {0}\nETA {1}h {2:00}m", "도적 {0}명 접근\n{1}시간 {2:00}분 후 도착");
            Entries["bandit.notice_local"] = new Entry("强盗：{0}人\n{1}", "Raiders: {0}\n{1}", "도적 {0}명\n{1}");
            Entries["bandit.defend"] = new Entry("阻击强盗", "Defend village", "도적 저지");
            Entries["bandit.prepare"] = new Entry("强盗抵达后会自动入村。可提前全村警戒并集结部队；关闭面板后居民才会行动。入口受阻时保留原队伍并重试。", "Raiders enter automatically. Alert civilians and muster troops early; close this panel to resume. A blocked entry keeps the same party waiting.", "도적은 도착 후 자동 진입합니다. 미리 경계하고 소집하세요. 창을 닫아야 주민이 움직입니다. 입구가 막히면 같은 부대가 기다립니다.");
            Entries["bandit.not_arrived"] = new Entry("抢掠队尚未抵达。", "Raiders have not arrived.", "습격대가 아직 도착하지 않았습니다.");
            Entries["bandit.no_entry"] = new Entry("没有连通村庄的边缘入口；队伍保留在边界，通路恢复后可重试。", "No connected border entrance. The same party waits at the border; reopen a route and retry.", "마을과 연결된 경계 입구가 없습니다. 통로를 확보한 후 다시 시도하세요.");
            // Stored under the world. prefix although registered here. Because later registrations
            // overwrite, an entry with this same key in RegisterWorldMap, which runs later, would
            // replace this one.
            Entries["world.route_busy"] = new Entry("已有营地或在途队伍，不能重生成地图", "Camp or travelling party exists: map locked", "야영지 또는 이동 부대가 있어 지도 재생성 불가");
            Entries["world.map_locked"] = new Entry("地图已锁定", "Map locked", "지도 잠김");
        }

        /// <summary>
        /// Registers caravan, trade and immigration texts, plus one household text, through the
        /// Text helper. That helper adds no prefix, so each call spells out the whole key.
        /// </summary>
        private static void RegisterCaravans()
        {
            void Text(string key, string zh, string en, string ko)
            {
                Entries[key] = new Entry(zh, en, ko);
            }
            // Placeholders are filled by position, so at least five values ({0} to {4}) are
            // needed. If the string goes through string.Format with fewer, it throws
            // FormatException.
            Text("caravan.journey", "{0}商队 · {1} · {2}人\n预计还有{3}小时 · {4}", "{0} caravan · {1} · {2} people\nExpected in {3} hours · {4}", "{0} 상단 · {1} · {2}명\n도착까지 약 {3}시간 · {4}");
            Text("caravan.local_status", "{0}商队 · {1} · {2}人 · 计划离开：{3}小时后", "{0} caravan · {1} · {2} people · Departs in {3} h", "{0} 상단 · {1} · {2}명 · {3}시간 뒤 출발 예정");
            Text("caravan.notice_incoming", "{0}商队即将抵达\n还有{1}小时{2}分 · 查看路线", "{0} caravan approaching\n{1}h {2}m · Locate route", "{0} 상단이 오고 있습니다\n도착까지 {1}시간 {2}분 · 경로 보기");
            Text("caravan.notice_local", "{0}商队\n{1} · 点击查看", "{0} caravan\n{1} · Locate", "{0} 상단\n{1} · 위치 보기");
            // Like the bandit phase keys, the caravan.stage suffixes are PascalCase and have to
            // match exactly.
            Text("caravan.stage.WaitingForSite", "等待摆摊空地", "Waiting for a trading space", "장터를 펼칠 자리를 기다리는 중");
            Text("caravan.stage.WaitingForRoute", "商路不通，无法抵达", "No connected road; cannot arrive", "마을로 이어지는 길이 끊겼습니다");
            Text("caravan.stage.Entering", "正在入村", "Entering the village", "마을로 들어오는 중");
            Text("caravan.stage.Unloading", "正在卸货摆摊", "Unloading and setting up", "짐을 내리고 가판대를 펴는 중");
            Text("caravan.stage.Open", "正在营业", "Open for trade", "영업 중");
            // The opening hours are literal text in all three strings, not placeholders, so
            // changing them means editing every language.
            Text("caravan.stage.Resting", "休息中，营业时间08:00—20:00", "Resting; open 08:00–20:00", "휴식 중 · 영업시간 08:00~20:00");
            Text("caravan.stage.Packing", "正在收摊", "Packing up", "짐을 꾸리는 중");
            Text("caravan.stage.Exiting", "正在离村", "Leaving the village", "마을을 떠나는 중");
            Text("caravan.stage.Complete", "已经离开", "Departed", "출발함");
            Text("caravan.preview", "来访：商人、搬货随从、护卫 · 常见货物：{0}\n到场摆摊后交易，夜间休息。", "Merchant, porter, guard · Typical goods: {0}\nTrade after setup; closed at night.", "상인과 짐꾼, 호위병이 찾아옵니다. 주로 가져오는 물품은 {0}입니다.\n가판대를 펴면 거래할 수 있습니다. 밤에는 쉽니다.");
            Text("caravan.goods.river", "粮食、种子", "Food, seeds", "식량, 씨앗");
            Text("caravan.goods.highland", "矿石、金属、装备", "Ore, metal, equipment", "광석, 금속, 장비");
            Text("caravan.goods.town", "衣物、家具、日用品", "Clothing, furniture, supplies", "옷, 가구, 생활용품");
            Text("caravan.goods.itinerant", "食物、原料、日用品", "Food, materials, supplies", "식량, 원자재, 생활용품");
            Text("caravan.depart_soon", "即将收摊离开", "Departing soon", "곧 짐을 꾸려 떠납니다");
            // The trade panel and the caravan's status. trade.row is {0} the village holds, {1} the trader carries.
            Text("trade.locked", "还没有商队找到村子", "No caravan has found the village yet", "아직 마을을 찾은 상단이 없습니다");
            // {0} is a day number, so 12 reads "Next caravan expected on day 12".
            Text("trade.expected", "下一支商队预计第{0}天到达", "Next caravan expected on day {0}", "다음 상단은 {0}일째에 도착할 예정입니다");
            Text("trade.wallet", "金币 {0}", "Coins {0}", "금화 {0}");
            Text("trade.row", "村里 {0} · 商队 {1}", "Village {0} · Trader {1}", "마을 {0} · 상단 {1}");
            Text("trade.prices", "单价：买 {0} · 卖 {1}", "Each: buy {0} · sell {1}", "개당: 구매 {0} · 판매 {1}");
            Text("trade.quantity", "数量：{0}", "Quantity: {0}", "수량: {0}");
            Text("trade.reserve", "保留：{0}", "Keep: {0}", "남길 수량: {0}");
            Text("trade.buy", "买入 · {0}金币", "Buy · {0} coins", "구매 · 금화 {0}");
            Text("trade.sell", "卖出 · {0}金币", "Sell · {0} coins", "판매 · 금화 {0}");
            Text("trade.success", "成交。", "Trade done.", "거래했습니다.");
            Text("trade.failed", "无法成交：看看营业时间、金币、库存和保留数量。", "No deal: check opening hours, coins, stock and the amount kept.", "거래할 수 없습니다. 영업시간, 금화, 재고, 남길 수량을 확인하세요.");
            Text("trade.no_warehouse", "需要先建好仓库才能交易", "Trade needs a finished storehouse", "거래하려면 완성된 창고가 필요합니다");
            // trade.order: {0} of {1} for {2} coins and {3} {4}, by day {5}.
            Text("trade.optional_order", "可接订单", "Order on offer", "받을 수 있는 주문");
            Text("trade.active_order", "已接订单", "Accepted order", "받은 주문");
            Text("trade.no_order", "这次没有订单。", "No order this visit.", "이번 방문에는 주문이 없습니다.");
            // Positional placeholders let each language reorder its arguments. The Korean string
            // puts {1} before {0}, so the item name comes before the count, while the English
            // reads "Deliver {0} {1}".
            Text("trade.order", "交付{0}个{1}\n报酬：{2}金币和{3}个{4}\n期限：第{5}天", "Deliver {0} {1}\nReward: {2} coins and {3} {4}\nDue by day {5}", "{1} {0}개 납품\n보상: 금화 {2}, {4} {3}개\n기한: {5}일째");
            Text("trade.accept", "接下订单", "Accept order", "주문 받기");
            Text("trade.deliver", "交付订单", "Deliver order", "주문 납품");
            Text("trade.abandon", "放弃订单", "Abandon order", "주문 포기");
            Text("trade.order_ok", "订单已办妥。", "Order settled.", "주문을 처리했습니다.");
            Text("trade.abandoned", "已放弃订单。", "Order abandoned.", "주문을 포기했습니다.");
            // The immigration panel. immigration.group is {0} people bringing {1} carrots and {2} carrot seeds;
            // immigration.impact is residents {0} to {1}, beds {2}, unhoused {3}, daily food {4} to {5}, food {6},
            // lasting {7} days.
            Text("immigration.title", "移民", "Immigration", "이민");
            Text("immigration.locked", "还没有人申请迁入", "No one has applied to settle yet", "아직 이주를 신청한 사람이 없습니다");
            Text("immigration.next", "下一批申请者预计第{0}天到达", "Next applicants expected on day {0}", "다음 신청자는 {0}일째에 도착할 예정입니다");
            // The kind suffixes are all lower case with no separator, so the last one has to be
            // looked up as "reformedbandits", as one word.
            Text("immigration.kind.settlers", "拓荒者", "Settlers", "개척민");
            Text("immigration.kind.farmers", "农户", "Farmers", "농가");
            Text("immigration.kind.refugees", "难民", "Refugees", "피난민");
            Text("immigration.kind.reformedbandits", "改过的山贼", "Reformed bandits", "손을 씻은 도적");
            Text("immigration.group", "{0}人 · 随身带来{1}个胡萝卜和{2}份胡萝卜种子", "{0} people · bringing {1} carrots and {2} carrot seeds", "{0}명 · 당근 {1}개와 당근 씨앗 {2}개를 가져옵니다");
            Text("immigration.deadline", "他们会等到第{0}天。", "They wait until day {0}.", "{0}일째까지 기다립니다.");
            Text("immigration.tutorial_wait", "他们会一直等你决定。", "They wait until you decide.", "결정할 때까지 기다립니다.");
            Text("immigration.preview", "接收之后", "If admitted", "받아들이면");
            // Needs eight positional values, {0} through {7}. The \n separates the residents line
            // from the food line in every language.
            Text("immigration.impact", "居民 {0} → {1} · 床位 {2} · 无床 {3}\n每日口粮 {4} → {5} · 存粮 {6} · 可撑 {7} 天", "Residents {0} → {1} · Beds {2} · Without a bed {3}\nDaily food {4} → {5} · Food {6} · Lasts {7} days", "주민 {0} → {1} · 침대 {2} · 침대 없음 {3}\n하루 식량 {4} → {5} · 식량 {6} · {7}일분");
            Text("immigration.comfortable", "村子能从容接纳他们。", "The village can take them in comfortably.", "마을이 여유 있게 받아들일 수 있습니다.");
            Text("immigration.strained", "接收他们会让住房或口粮吃紧。", "Taking them in would strain housing or food.", "받아들이면 주거나 식량이 빠듯해집니다.");
            Text("immigration.cold", "家里缺少取暖的柴火。", "Homes are short of firewood.", "집에 땔감이 모자랍니다.");
            Text("immigration.accept", "批准迁入", "Admit", "이주 승인");
            Text("immigration.accept_risk", "仍然批准", "Admit anyway", "그래도 승인");
            Text("immigration.confirm_risk", "这户人家会让村子吃紧。再点一次即可仍然批准。", "This household would strain the village. Click again to admit them anyway.", "이 가구를 받으면 마을이 빠듯해집니다. 그래도 받으려면 한 번 더 누르세요.");
            Text("immigration.reject", "婉拒", "Turn away", "거절");
            Text("immigration.rejected", "已婉拒这户人家。", "The household was turned away.", "이 가구를 돌려보냈습니다.");
            Text("immigration.failed", "现在无法接收这户人家。", "The household cannot be admitted now.", "지금은 이 가구를 받을 수 없습니다.");
            // The two-day wait is literal text here. immigration.deadline and immigration.next
            // take the actual day numbers as {0}.
            Text("immigration.rules", "申请者在村外等两天。批准后他们从地图边缘走进村子；婉拒后离开。", "Applicants wait outside for two days. Admitted households walk in from the map edge; those turned away leave.", "신청자는 마을 밖에서 이틀 기다립니다. 승인하면 지도 가장자리에서 걸어 들어오고, 거절하면 떠납니다.");
            // Carries the household. prefix even though the caravan method registers it. Lookups
            // go by the key alone, not by the method that stored it.
            Text("household.need_empty_home", "需要一座能住下全家的空房子。", "An empty home for the whole household is needed.", "온 가족이 살 빈집이 필요합니다.");
        }

        /// <summary>
        /// Registers card-menu labels by writing full keys straight into Entries, with no local
        /// helper.
        /// </summary>
        private static void RegisterCards()
        {
            // {0} is the grade number: 2 gives "Level 2 residents" here, and "Lv. 2" through
            // cards.grade_short.
            Entries["cards.grade"] = new Entry("{0}级村民", "Level {0} residents", "{0}등급 주민");
            Entries["cards.grade_short"] = new Entry("{0}级", "Lv. {0}", "{0}등급");
            Entries["cards.assigned"] = new Entry("{0}人", "{0} assigned", "배정 {0}명");
            Entries["cards.idle"] = new Entry("空闲 {0}人", "{0} idle", "유휴 {0}명");
            Entries["cards.idle_title"] = new Entry("空闲村民", "Idle residents", "유휴 주민");
            Entries["cards.admin"] = new Entry("村务", "Village affairs", "마을 업무");
            Entries["cards.land"] = new Entry("领地", "Domain", "영지");
            Entries["cards.build_homes"] = new Entry("住宅", "Housing", "주택");
            Entries["cards.build_production"] = new Entry("生产", "Production", "생산");
            Entries["cards.build_farm"] = new Entry("农牧", "Farming", "농축산");
            Entries["cards.build_storage"] = new Entry("仓储", "Storage", "저장");
            Entries["cards.build_civil"] = new Entry("公共设施", "Services", "공공시설");
            Entries["cards.build_defense"] = new Entry("防御", "Defenses", "방어");
            Entries["cards.build_army"] = new Entry("军事设施", "Military", "군사시설");
            Entries["cards.build_roads"] = new Entry("道路", "Roads", "도로");
            Entries["cards.road_dirt"] = new Entry("土路", "Dirt road", "흙길");
            Entries["cards.road_stone"] = new Entry("石路", "Stone road", "돌길");
            Entries["cards.road_free"] = new Entry("免费铺设", "Free to lay", "무료 설치");
            Entries["cards.road_hint"] = new Entry("左键点击或拖框铺路 · 右键 / Esc 退出", "Click or drag to lay roads · Right-click / Esc exits", "클릭하거나 드래그해 도로 설치 · 우클릭 / Esc로 종료");
            // {0} is the number of tiles laid, so 12 reads "Laid 12 tiles".
            Entries["cards.road_laid"] = new Entry("已铺设 {0} 格", "Laid {0} tiles", "{0}칸 설치 완료");
            Entries["cards.road_no_change"] = new Entry("框内没有需要铺设的空地", "No eligible tiles to change", "설치할 수 있는 칸이 없습니다");
            Entries["cards.work_overview"] = new Entry("分工总览", "Work overview", "작업 현황");
            Entries["cards.research_overview"] = new Entry("科技总览", "Research tree", "기술 계통도");
            // The suffixes Food, Crafts and Society are capitalized inside the key, so a lookup
            // built from a lower-case word would miss them.
            Entries["cards.research_Food"] = new Entry("农业与食物", "Food & farming", "식량과 농업");
            Entries["cards.research_Crafts"] = new Entry("工艺与建造", "Crafts & building", "제작과 건축");
            Entries["cards.research_Society"] = new Entry("社会与军事", "Society & army", "사회와 군사");
            Entries["cards.place"] = new Entry("点击放置", "Place blueprint", "설계도 배치");
            Entries["cards.learned"] = new Entry("已解锁", "Learned", "해금됨");
            Entries["cards.prerequisite"] = new Entry("需要前置科技", "Prerequisites", "선행 기술 필요");
            Entries["cards.expand"] = new Entry("点击展开", "Expand", "펼치기");
            Entries["cards.open"] = new Entry("点击打开", "Open", "열기");
            Entries["cards.sway"] = new Entry("卡牌晃动", "Card sway", "카드 흔들기");
            Entries["cards.fast"] = new Entry("快速动画", "Fast motion", "빠른 동작");
            Entries["cards.return"] = new Entry("返回卡牌", "Return to cards", "카드로 복귀");
            Entries["cards.close"] = new Entry("收起卡牌", "Close cards", "카드 접기");
            Entries["cards.manage"] = new Entry("管理领地", "Manage", "영지 관리");
            Entries["cards.blueprint_hint"] = new Entry("左键确认 · 右键 / Esc 返回卡牌", "Left-click to confirm · Right-click / Esc returns", "좌클릭으로 확인 · 우클릭 / Esc로 복귀");
            Entries["cards.gate_hint"] = new Entry("R 切换横门 / 竖门", "R switches horizontal / vertical gate", "R로 가로 / 세로 문 전환");
            Entries["cards.seeds"] = new Entry("种子 {0}", "Seeds {0}", "씨앗 {0}");
            Entries["cards.field_hint"] = new Entry("选择作物后，拖动框选农田。规划不消耗种子，实际播种时才消耗。", "Choose a crop, then drag to plan its field. Seeds are used when sowing, not when planning.", "작물을 고른 뒤 드래그하여 밭을 계획하세요. 씨앗은 계획할 때가 아니라 파종할 때 사용합니다.");
        }

        /// <summary>
        /// Registers more than cattle texts. It also covers livestock choice labels, item names,
        /// food descriptions, warehouse panel texts and sheep pasture texts, all as full keys
        /// written directly into Entries.
        /// </summary>
        private static void RegisterCattle()
        {
            Entries["livestock.choose_sheep"] = new Entry("养羊 · 每日1格草", "Sheep · 1 grass cell/day", "양 · 하루 풀밭 1칸");
            // The three choice labels count space in different units: sheep and cattle in grass
            // cells per day, chickens in cells per bird. All of these figures are literal text.
            Entries["livestock.choose_chicken"] = new Entry("养鸡 · 2格/只", "Chickens · 2 cells each", "닭 · 마리당 2칸");
            Entries["livestock.choose_cow"] = new Entry("养牛 · 每日2格草", "Cattle · 2 grass cells/day", "소 · 하루 풀밭 2칸");
            Entries["cow.title"] = new Entry("牛群", "Cattle herd", "소 무리");
            Entries["cow.claim"] = new Entry("接收本地种牛两头（全局仅一次）", "Receive two local breeding cattle (once per campaign)", "번식용 소 두 마리 받기 (캠페인당 1회)");
            // Takes seven placeholders, {0} to {6}. The "/8" after {6} is literal, so a breeding
            // progress of 3 shows "Breeding 3/8 days", and the cycle length in the text changes
            // only by editing all three strings.
            Entries["cow.details"] = new Entry("牛群 {0}/{1}，现有草地 {2} 格\n成年 {3}，牛犊 {4}；待挤奶母牛 {5}\n繁殖 {6}/8 日；每日每头吃2格草", "Cattle {0}/{1}; grass remaining {2} cells\nAdults {3}; calves {4}; ready for milking {5}\nBreeding {6}/8 days; 2 grass cells per animal/day", "소 {0}/{1}, 남은 풀밭 {2}칸\n성체 {3}, 송아지 {4}, 착유 대기 {5}\n번식 {6}/8일, 하루 마리당 풀밭 2칸");
            // Every figure in this rules text (4 pen cells, 2 grass cells, 8 days, 16 beef and the
            // rest) is literal, with no placeholders. It stays as written whatever values the game
            // itself uses.
            Entries["cow.rules"] = new Entry("闭合围栏并有可达木门；每头牛占4格栏内空间，每天吃2格草，牛犊暂按同样需求。\n草被吃后变泥地，按四邻接草地恢复，约2—8日。允许圈外放牧后，每名牧工每次带2头牛，吃饱或傍晚回栏。\n吃饱才推进成长、产奶与繁殖。牛犊8日成年，成年母牛每2日产3牛奶，须牧工挤取；一公一母8日繁殖，满栏暂停繁殖。\n挤奶60、屠宰180劳动分钟。成年牛产16牛肉和2皮革，牛犊产6牛肉和1皮革；牛奶保鲜2日，牛肉3日。缺食暂停成长与产出，保留动物及已有产品。", "Close the enclosure and provide a reachable gate. Each animal, including calves, occupies 4 pen cells and eats 2 grass cells/day.\nGrazing exposes dirt; four-neighbour grass restores it in about 2–8 days. Allow outside grazing for groups of 2 cattle per shepherd, returning when fed or by evening.\nActual feeding advances growth, milk and breeding. Calves mature in 8 days; adult cows produce 3 milk every 2 days, collected by shepherds. A pair breeds in 8 days with space.\nMilking takes 60 labor minutes; slaughter 180. Adults yield 16 beef and 2 leather, calves 6 beef and 1 leather. Milk keeps 2 days and beef 3. Underfeeding pauses output while preserving animals and existing products.", "우리를 닫고 접근 가능한 문을 만드세요. 송아지를 포함한 소는 우리 4칸과 하루 풀밭 2칸이 필요합니다.\n먹힌 풀은 흙이 되고 상하좌우 풀에 따라 약 2~8일에 재생됩니다. 외부 방목 시 목축가 한 명이 소 2마리를 이끌고 배부르거나 저녁이면 귀환합니다.\n충분히 먹어야 성장, 우유, 번식이 진행됩니다. 송아지는 8일 후 성장하며 암소는 2일에 우유 3개를 생산합니다. 목축가가 착유합니다. 암수는 빈자리가 있으면 8일마다 번식합니다.\n착유 60분, 도축 180분. 성체는 고기 16개와 가죽 2개, 송아지는 고기 6개와 가죽 1개입니다. 우유 2일, 고기 3일 보관. 먹이 부족 시 생산은 중지되고 가축과 기존 생산물은 보존됩니다.");
            Entries["item.food_milk"] = new Entry("牛奶", "Milk", "우유");
            Entries["item.food_beef"] = new Entry("牛肉", "Beef", "쇠고기");
            Entries["item.resource_leather"] = new Entry("皮革", "Leather", "가죽");
            // Item names: an item definition's English display name is found here and shown in
            // the current language.
            Entries["item.resource_iron_ore"] = new Entry("铁矿石", "Iron Ore", "철광석");
            Entries["item.resource_hay"] = new Entry("干草", "Hay", "건초");
            Entries["item.resource_wood_plank"] = new Entry("木板", "Planks", "판자");
            Entries["item.material_iron_ingot"] = new Entry("铁锭", "Iron Ingot", "철괴");
            Entries["item.material_charcoal"] = new Entry("木炭", "Charcoal", "숯");
            Entries["item.food_mutton"] = new Entry("羊肉", "Mutton", "양고기");
            Entries["item.ration_dried_vegetables"] = new Entry("干菜", "Dried Vegetables", "말린 채소");
            Entries["item.carrot"] = new Entry("胡萝卜", "Carrot", "당근");
            Entries["item.cabbage"] = new Entry("卷心菜", "Cabbage", "양배추");
            Entries["item.pumpkin"] = new Entry("南瓜", "Pumpkin", "호박");
            Entries["item.radish"] = new Entry("萝卜", "Radish", "무");
            Entries["item.carrot_seed"] = new Entry("胡萝卜种子", "Carrot Seeds", "당근 씨앗");
            Entries["item.cabbage_seed"] = new Entry("卷心菜种子", "Cabbage Seeds", "양배추 씨앗");
            Entries["item.pumpkin_seed"] = new Entry("南瓜种子", "Pumpkin Seeds", "호박 씨앗");
            Entries["item.radish_seed"] = new Entry("萝卜种子", "Radish Seeds", "무 씨앗");
            Entries["item.flax_seed"] = new Entry("亚麻种子", "Flax Seeds", "아마 씨앗");
            Entries["item.meal_vegetable_stew"] = new Entry("蔬菜炖菜", "Vegetable Stew", "채소 스튜");
            Entries["item.meal_pumpkin_soup"] = new Entry("南瓜汤", "Pumpkin Soup", "호박 수프");
            Entries["item.meal_roasted_cauliflower"] = new Entry("烤花椰菜", "Roasted Cauliflower", "구운 콜리플라워");
            Entries["item.meal_strawberry_preserve"] = new Entry("草莓果酱", "Strawberry Preserve", "딸기잼");
            Entries["item.meal_garden_plate"] = new Entry("田园拼盘", "Garden Plate", "채소 모둠 접시");
            Entries["item.drink_strawberry_wine"] = new Entry("草莓酒", "Strawberry Wine", "딸기주");
            Entries["item.equipment_sword_basic"] = new Entry("铁剑", "Iron Sword", "철검");
            Entries["item.equipment_sword_broad"] = new Entry("阔剑", "Broadsword", "넓은 검");
            Entries["item.equipment_greatsword_narrow"] = new Entry("细刃大剑", "Narrow Greatsword", "좁은 대검");
            Entries["item.equipment_greatsword_broad"] = new Entry("阔刃大剑", "Broad Greatsword", "넓은 대검");
            Entries["item.equipment_axe_hook"] = new Entry("钩斧", "Hook Axe", "갈고리 도끼");
            Entries["item.equipment_battle_axe"] = new Entry("战斧", "Battle Axe", "전투 도끼");
            Entries["item.equipment_spear_basic"] = new Entry("长枪", "Spear", "창");
            Entries["item.equipment_spear_fine"] = new Entry("精制长枪", "Fine Spear", "고급 창");
            Entries["item.equipment_shield_iron"] = new Entry("铁盾", "Iron Shield", "철방패");
            Entries["item.equipment_armor_basic"] = new Entry("铁甲", "Iron Armor", "철갑옷");
            Entries["item.equipment_armor_leather"] = new Entry("皮甲", "Leather Armor", "가죽 갑옷");
            Entries["item.goods_basic_clothing"] = new Entry("基础衣物", "Basic Clothing", "기본 옷");
            Entries["item.goods_wool_clothing"] = new Entry("羊毛衣物", "Wool Clothing", "양모 옷");
            // Food texts shown for items in the warehouse and production panels.
            Entries["food.raw"] = new Entry("生食材：不经加工即可食用。", "Raw food, eaten as it is.", "날것 그대로 먹는 식재료입니다.");
            Entries["food.cooked"] = new Entry("熟食：烹制后食用，保存期短。", "Cooked food; keeps only briefly.", "조리한 음식으로 오래 보관할 수 없습니다.");
            Entries["food.preserved"] = new Entry("耐储食物：加工后可长期保存。", "Preserved food that keeps for a long time.", "오래 보관할 수 있게 가공한 음식입니다.");
            // {0} is a day count, so 5 gives "Keeps 5 days".
            Entries["food.shelf"] = new Entry("保质期 {0} 天", "Keeps {0} days", "보관 기한 {0}일");
            Entries["food.freshness"] = new Entry("最早一批还剩 {0} 天", "Oldest lot: {0} days left", "가장 오래된 묶음: {0}일 남음");
            Entries["food.grace"] = new Entry("开局宽限期内食物不会变质。", "Food does not spoil during the opening grace period.", "시작 유예 기간에는 식량이 상하지 않습니다.");
            // Takes two values, labor minutes first and then days. 90 and 3 read "Labor 90 min ·
            // Keeps 3 days".
            Entries["food.recipe_stats"] = new Entry("劳动 {0} 分钟 · 保质期 {1} 天", "Labor {0} min · Keeps {1} days", "노동 {0}분 · 보관 기한 {1}일");
            Entries["food.stock"] = new Entry("库存 {0}", "In stock: {0}", "재고 {0}");
            // The two-day window is literal text; only the two counts in {0} and {1} vary.
            Entries["food.reserve"] = new Entry("耐储存粮 {0} · 两日内到期 {1}", "Lasting reserve {0} · Expiring within 2 days {1}", "오래가는 비축 {0} · 이틀 안에 상함 {1}");
            Entries["food.spoiled"] = new Entry("今日变质 {0}", "Spoiled today: {0}", "오늘 상한 식량 {0}");
            // Warehouse panel texts.
            Entries["warehouse.title"] = new Entry("仓库", "Warehouse", "창고");
            // Holds the same three strings as warehouse.title but is a separate key, so the two
            // can be reworded independently.
            Entries["warehouse.hud_button"] = new Entry("仓库", "Warehouse", "창고");
            Entries["warehouse.category.all"] = new Entry("全部", "All", "전체");
            Entries["warehouse.category.food"] = new Entry("食物", "Food", "식량");
            Entries["warehouse.category.seeds"] = new Entry("种子", "Seeds", "씨앗");
            Entries["warehouse.category.materials"] = new Entry("材料", "Materials", "재료");
            Entries["warehouse.category.equipment"] = new Entry("装备", "Equipment", "장비");
            // {0} is the amount stored and {1} the limit, so 40 and 100 give "Stored 40/100".
            Entries["warehouse.capacity"] = new Entry("存量 {0}/{1}", "Stored {0}/{1}", "보관 {0}/{1}");
            Entries["warehouse.row_equipment"] = new Entry("{0} · 已配发 {1}", "{0} · issued {1}", "{0} · 지급 {1}");
            Entries["warehouse.select_item"] = new Entry("选择物品", "Select an item", "물품 선택");
            Entries["warehouse.select_item_hint"] = new Entry("点击左侧物品查看库存和说明。", "Click an item on the left to see its stock and details.", "왼쪽 물품을 누르면 재고와 설명을 볼 수 있습니다.");
            Entries["warehouse.item_details"] = new Entry("库存 {0} · 已配发 {1}\n存放上限 {2}\n类别：{3}", "In stock {0} · Issued {1}\nStorage limit {2}\nCategory: {3}", "재고 {0} · 지급 {1}\n보관 한도 {2}\n분류: {3}");
            Entries["warehouse.issue_standard"] = new Entry("配发标准", "Issue standard", "지급 기준");
            // These standard suffixes are lower case, unlike the PascalCase phase and stage keys,
            // so a lookup has to build them in lower case.
            Entries["warehouse.standard.minimum"] = new Entry("最低", "Minimum", "최소");
            Entries["warehouse.standard.standard"] = new Entry("标准", "Standard", "표준");
            Entries["warehouse.standard.full"] = new Entry("齐全", "Full", "완비");
            Entries["warehouse.auto_issue"] = new Entry("民兵按配发标准自动领取装备。", "Militia collect equipment automatically to the issue standard.", "민병은 지급 기준에 따라 장비를 자동으로 받습니다.");
            Entries["warehouse.issued"] = new Entry("已配发 {0} 件", "Issued {0} items", "{0}개 지급");
            Entries["warehouse.nothing_to_issue"] = new Entry("没有可配发的装备", "Nothing to issue", "지급할 장비 없음");
            Entries["warehouse.standard_applied"] = new Entry("配发标准：{0} · 调整 {1} 人", "Issue standard: {0} · {1} adjusted", "지급 기준: {0} · {1}명 조정");
            Entries["pasture.sign_desc"] = new Entry("在封闭草地内选择养羊、鸡或牛。", "Choose sheep, chickens or cattle in a fenced grass enclosure.", "울타리 안에서 양, 닭 또는 소를 선택합니다.");
            // Uses the same seven-slot layout as cow.details, but the literal cycle is "/6" and
            // the stated intake is 1 grass cell per animal.
            Entries["pasture.details"] = new Entry("羊群 {0}/{1}，现有草地 {2} 格\n成年 {3}，幼羊 {4}；待剪毛 {5}\n繁殖 {6}/6 日；每日每只吃1格草", "Sheep {0}/{1}; grass remaining {2} cells\nAdults {3}; lambs {4}; ready for shearing {5}\nBreeding {6}/6 days; 1 grass cell per animal/day", "양 {0}/{1}, 남은 풀밭 {2}칸\n성체 {3}, 새끼 {4}, 털 깎기 대기 {5}\n번식 {6}/6일, 하루 마리당 풀밭 1칸");
            Entries["pasture.gate_horizontal"] = new Entry("横门：连接左右栅栏，南北通行；R 切换方向", "Horizontal gate: fences east/west, passage north/south; R to turn", "가로문: 좌우 울타리 연결, 남북 통행. R로 전환");
            Entries["pasture.gate_vertical"] = new Entry("竖门：连接上下栅栏，东西通行；R 切换方向", "Vertical gate: fences north/south, passage east/west; R to turn", "세로문: 상하 울타리 연결, 동서 통행. R로 전환");
            Entries["pasture.gate_hinge"] = new Entry("F 翻转开门方向", "F to flip the swing", "F로 문 열림 방향 전환");
            Entries["pasture.gate_hinge_flipped"] = new Entry("开门方向已翻转，F 切回", "Swing reversed. F to restore", "열림 방향 전환됨. F로 복원");
            Entries["livestock.setup_space"] = new Entry("栏内可用空间 {0}/{1} 格（容纳一公一母）", "Pen space {0}/{1} cells for a breeding pair", "암수 한 쌍의 우리 공간 {0}/{1}칸");
            Entries["livestock.grazing"] = new Entry("栏内可用空间 {0} 格；今日采食 {1}/{2} 格\n昨日缺食 {3} 只；缺食暂停成长与产出", "Pen space {0} cells; eaten today {1}/{2} cells\nUnderfed yesterday: {3}; insufficient food pauses growth and output", "우리 공간 {0}칸, 오늘 섭취 {1}/{2}칸\n어제 먹이 부족 {3}마리, 부족하면 성장과 생산 중지");
            Entries["livestock.intake"] = new Entry("今日采食 {0}/{1} 格；连续缺食 {2} 日", "Eaten today {0}/{1} cells; underfed for {2} days", "오늘 섭취 {0}/{1}칸, 연속 먹이 부족 {2}일");
            // The figures of 4 sheep or 2 cattle per shepherd are literal text, repeated in
            // cow.rules; changing one leaves the other as it is.
            Entries["livestock.outdoor_on"] = new Entry("圈外放牧：允许 · 每名牧工带4只羊或2头牛", "Outside grazing: on · 4 sheep or 2 cattle per shepherd", "외부 방목: 허용 · 목축가당 양 4마리 또는 소 2마리");
            Entries["livestock.outdoor_off"] = new Entry("圈外放牧：关闭 · 已出圈的动物将由牧工带回", "Outside grazing: off · shepherds return any animals already outside", "외부 방목: 중지 · 밖에 있는 가축은 목축가가 귀환시킵니다");
            // Trip states are keyed by a numeric suffix from 0 to 3 rather than a name. A key
            // built from "livestock.trip_" plus any other index finds no entry among these.
            Entries["livestock.trip_0"] = new Entry("放牧：等待牧工集合", "Grazing: waiting for a shepherd to gather the group", "방목: 목축가 집결 대기");
            Entries["livestock.trip_1"] = new Entry("放牧：随牧工前往草区", "Grazing: following the shepherd to grass", "방목: 목축가를 따라 풀밭으로 이동");
            Entries["livestock.trip_2"] = new Entry("放牧：圈外采食，牧工看守", "Grazing: feeding outside under supervision", "방목: 외부에서 먹이를 먹는 중");
            Entries["livestock.trip_3"] = new Entry("放牧：待牧工带回栏内", "Grazing: returning with an available shepherd", "방목: 목축가와 우리로 귀환");
        }
    }
}
