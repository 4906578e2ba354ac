/*
 * Fills the shared Entries table with display text for village daily life, diplomatic and guild
 * requests, and the regional and world maps, one key per string. Every Entry receives its text in
 * the same order: Chinese first, English second, Korean third. The three private registration
 * methods only write into Entries and return nothing, so whatever calls them decides when this
 * text becomes available. RegisterVillageLife uses Add while the other two assign through the
 * indexer. With a standard Dictionary, Add rejects a key that is already present, while indexer
 * assignment silently replaces the earlier text, so call order matters if a key ever repeats.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Text.RegularExpressions;
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers the lunch and leisure activity labels with Add. A second call, or any earlier
        /// registration of one of these keys, would fail at that Add rather than overwrite. Each
        /// key appears once within this method.
        /// </summary>
        private static void RegisterVillageLife()
        {
            Entries.Add("life.fetching_lunch",new Entry("回家取午饭","Getting lunch at home","집에서 점심 받기"));
            Entries.Add("life.packing_bowl",new Entry("收起自己的餐碗","Packing away own bowl","자기 식기 챙기기"));
            // This production key is registered here, beside the lunch activities, and not with
            // the other production text. It is the message shown while workers take their meal
            // break.
            Entries.Add("production.status_meal",new Entry("工人正在用餐，之后继续生产。","Workers are taking a meal break; production will resume.","작업자가 식사 중입니다. 이후 생산을 계속합니다."));
            // Several Add calls share one line. Each is still a separate registration, and a
            // duplicate in any of them stops the rest of the line from running.
            Entries.Add("life.collecting_dishes",new Entry("收拾午餐餐具","Collecting lunch bowls","점심 그릇 수거"));Entries.Add("life.returning_dishes",new Entry("把餐具带回家","Returning lunch bowls home","그릇을 집으로 운반"));
            Entries.Add("life.cooking",new Entry("在家准备午餐","Preparing family lunch","가족 점심 준비 중"));Entries.Add("life.delivering",new Entry("给家人送饭","Delivering family lunch","가족에게 점심 배달 중"));Entries.Add("life.receiving",new Entry("接过家人的午餐","Receiving family lunch","가족 점심 받는 중"));Entries.Add("life.eating",new Entry("吃午饭","Eating lunch","점심 식사 중"));
            Entries.Add("life.strolling",new Entry("在村中结伴散步","Strolling through the village","마을 산책 중"));Entries.Add("life.home_leisure",new Entry("在家附近休息聊天","Resting near home","집 근처에서 쉬는 중"));
        }
        /// <summary>
        /// Registers diplomacy and guild-request text by indexer assignment. Running it again
        /// simply rewrites the same keys with the same text. Many strings contain numbered
        /// placeholders. A translation must keep every index its caller supplies, even where word
        /// order differs between languages.
        /// </summary>
        private static void RegisterWorldEvents()
        {
            // {0} is the coin amount, and {1}/{2} pairs the amount that can be delivered with the
            // amount requested. For example, passing 120, 3 and 5 gives "Coins 120 · Available
            // 3/5".
            Entries["diplomacy.available"]=new Entry("金币 {0} · 可交付 {1}/{2}","Coins {0} · Available {1}/{2}","금화 {0} · 납품 가능 {1}/{2}");
            Entries["diplomacy.aid"]=new Entry("物资援助请求","Material aid request","물자 지원 요청");
            Entries["diplomacy.contract"]=new Entry("正式供货合同","Binding supply contract","정식 공급 계약");
            Entries["diplomacy.council"]=new Entry("{0} · 据点代表","{0} · Settlement council","{0} · 정착지 대표");
            // Uses eight placeholders, {0} to {7}, and \n breaks the text into six lines. {6} has
            // a literal "+" in front of it but {7} has no sign, so the caller must pass the loss
            // with its own sign. Passing 8 and -5 gives "relations +8" and "relations -5". All
            // three languages use the same indices in the same roles.
            Entries["diplomacy.terms"]=new Entry("需求：{0} {1}\n答复至第{2}天；交付至第{3}天。\n接受时扣押金 {4}。\n履约：报酬 {5}，返还押金，关系 +{6}。\n接受后放弃或超期：押金没收，关系 {7}。\n未接受前拒绝或忽略：无惩罚。","Need: {0} {1}\nReply by day {2}; deliver by day {3}.\nDeposit on acceptance: {4}.\nFulfill: {5} coins, deposit returned, relations +{6}.\nAbandon or miss delivery: deposit lost, relations {7}.\nDecline/ignore before accepting: no penalty.","필요: {0} {1}\n응답 {2}일 / 납품 {3}일까지.\n수락 보증금: {4}.\n완료: {5} 금화, 보증금 반환, 관계 +{6}.\n포기·기한 초과: 보증금 몰수, 관계 {7}.\n수락 전 거절·무응답: 불이익 없음.");
            Entries["diplomacy.delivery"]=new Entry("任意商队到仓库后可代收；不会动用保留库存。","Any merchant at the warehouse can relay delivery; reserves are protected.","창고에 도착한 상단이 대리 수령합니다. 비축량은 보호됩니다.");
            Entries["diplomacy.sign"]=new Entry("确认承诺 · 押金 {0}","Commit · Deposit {0}","확약 · 보증금 {0}");
            Entries["diplomacy.abandon"]=new Entry("放弃承诺（按违约处理）","Abandon (breach terms)","확약 포기 (위약 처리)");
            // This status is set apart from the other events.status keys further down. The table
            // is keyed only by string, so its position in the method has no effect on lookups.
            Entries["events.status.breached"]=new Entry("已违约","Breached","위약");
            Entries["diplomacy.outcome"]=new Entry("{0} · 关系 {1} · 没收押金 {2}","{0} · Relations {1} · Deposit lost {2}","{0} · 관계 {1} · 몰수 보증금 {2}");
            Entries["diplomacy.result"]=new Entry("外交请求已结算","Diplomatic request resolved","외교 요청 처리됨");
            Entries["diplomacy.breached"]=new Entry("未履行物资承诺","Unfulfilled material commitment","물자 확약 불이행");
            Entries["diplomacy.aided"]=new Entry("履行物资援助","Material aid delivered","물자 지원 이행");
            Entries["diplomacy.fulfilled"]=new Entry("履行正式供货合同","Binding supply contract fulfilled","정식 공급 계약 이행");
            Entries["events.title"]=new Entry("世界来信","World messages","세계 소식");
            Entries["events.request"]=new Entry("商会贸易请求","Guild trade request","상인 조합 거래 요청");
            Entries["events.hud"]=new Entry("世界来信 · {0}","Messages · {0}","소식 · {0}");
            Entries["events.empty"]=new Entry("暂时没有来信","No messages yet","아직 소식 없음");
            Entries["events.source"]=new Entry("{0} · 商业协会","{0} · Merchants Guild","{0} · 상인 조합");
            // The relation bonus appears as literal "+8" in all three languages rather than as a
            // placeholder. If the game's value changes, each string has to be edited by hand. {0}
            // is the name that receives the bonus.
            Entries["events.rules"]=new Entry("协会代办，履约使{0}关系 +8。\n可选委托，拒绝或过期不扣关系。\n交货须等商人到仓库；保留库存不交付。","Guild commission: fulfillment grants +8 relations with {0}.\nOptional: declining or expiry has no penalty.\nDeliver when a merchant reaches the warehouse; reserves are protected.","조합 위탁: 완료 시 {0} 관계 +8.\n선택 의뢰: 거절·만료 불이익 없음.\n상인이 창고에 도착하면 납품. 비축량은 보호됩니다.");
            Entries["events.decline"]=new Entry("拒绝请求","Decline request","요청 거절");
            Entries["events.close_card"]=new Entry("关闭详情 · 留在地图","Close details · Stay on map","상세 닫기 · 지도 유지");
            Entries["events.new"]=new Entry("新的外部请求","New external request","새 외부 요청");
            Entries["events.due"]=new Entry("委托即将到期","Order due soon","의뢰 기한 임박");
            Entries["events.locate"]=new Entry("点击查看来源","Click to locate","클릭하여 위치 확인");
            // Registers the status labels for each stage of a request, from offered through
            // accepted to a final outcome. Callers look each one up by its events.status suffix.
            Entries["events.status.offered"]=new Entry("待答复","Awaiting response","응답 대기");Entries["events.status.accepted"]=new Entry("已接受 · 待交付","Accepted · Awaiting delivery","수락 · 납품 대기");Entries["events.status.fulfilled"]=new Entry("已完成 · 报酬已结算","Fulfilled · Reward paid","완료 · 보상 지급됨");Entries["events.status.declined"]=new Entry("已拒绝 · 无惩罚","Declined · No penalty","거절 · 불이익 없음");Entries["events.status.abandoned"]=new Entry("已放弃 · 无惩罚","Abandoned · No penalty","포기 · 불이익 없음");Entries["events.status.expired"]=new Entry("已过期 · 无惩罚","Expired · No penalty","만료 · 불이익 없음");Entries["events.status.withdrawn"]=new Entry("商队已离开 · 请求撤回","Caravan departed · Request withdrawn","상단 출발 · 요청 철회");
        }
        /// <summary>
        /// Registers the labels for both maps: regions, places, goods, weapon families, weather,
        /// and the army and caravan notices. Like RegisterWorldEvents, it overwrites rather than
        /// rejects keys that already exist.
        /// </summary>
        private static void RegisterWorldMap()
        {
            Entries["regional.regions"]=new Entry("地区","Regions","지역");
            // District keys are separate from place keys that share a suffix. For example,
            // regional.district.castle shows "Stonecrown", while regional.place.castle shows
            // "Stonecrown Keep".
            Entries["regional.district.harbor"]=new Entry("潮汐同盟","Tide League","조수 동맹");Entries["regional.district.castle"]=new Entry("石冠领","Stonecrown","돌왕관령");Entries["regional.district.northcastle"]=new Entry("北岭领","Northridge","북릉령");Entries["regional.district.steppe-market"]=new Entry("逐风城邦","Windward Cities","바람의 도시국가");Entries["regional.district.sand-market"]=new Entry("黄砂领","Yellow Sands","황사령");
            Entries["regional.controls"]=new Entry("点击建筑查看市场，选择地区定位首府。WASD 或中键拖动地图，滚轮缩放。","Select a landmark for its market or a region for its capital. Pan with WASD or middle drag, zoom with the wheel.","건물을 눌러 시장을 보거나 지역을 눌러 수도로 이동하세요. WASD 또는 가운데 끌기로 이동하고 휠로 확대하세요.");
            Entries["regional.legend"]=new Entry("◆ 玩家村庄\u3000● 贸易入口\u3000金色车标为在途货车","◆ Home    ● Trade gateways    Gold markers show wagons in transit","◆ 내 마을\u3000● 교역 거점\u3000금색 표식은 이동 중인 수레");
            // The placeholders carry .NET format specifiers that must stay unchanged in every
            // language. With composite formatting, {3:0.0} renders 3.46 as "3.5", {4:0%} renders
            // 0.75 as "75%", and {0:0} rounds 12.6 to "13".
            Entries["regional.account"]=new Entry("居民 {0:0} · 钱箱 {1:0}\n驻军 {2:0} · 存粮 {3:0.0} 天\n取暖 {4:0%} · 地区第 {5} 天","Residents {0:0} · Coins {1:0}\nGarrison {2:0} · Food {3:0.0} days\nHeating {4:0%} · Region day {5}","주민 {0:0} · 자금 {1:0}\n주둔군 {2:0} · 식량 {3:0.0}일\n난방 {4:0%} · 지역 {5}일");
            Entries["weapon.family.swords"]=new Entry("剑","Swords","검");Entries["weapon.family.spears"]=new Entry("长矛","Spears","창");Entries["weapon.family.axes"]=new Entry("斧","Axes","도끼");Entries["weapon.family.shields"]=new Entry("盾牌","Shields","방패");
            Entries["warehouse.reference_price"]=new Entry("参考价 {0}","Base price {0}","기준가 {0}");Entries["warehouse.mean_price"]=new Entry("平均参考价 {0}","Avg. base price {0}","평균 기준가 {0}");Entries["trade.mean_prices"]=new Entry("平均买价 {0} · 平均卖价 {1}","Avg. buy {0} · Avg. sell {1}","평균 구매가 {0} · 평균 판매가 {1}");Entries["trade.unit_pair"]=new Entry("买 / 卖 {0} / {1}","Buy / sell {0} / {1}","구매 / 판매 {0} / {1}");
            // The <pos=156> and <pos=203> markers are identical in every language. This keeps the
            // goods, stock and price headers on the same column positions whatever language is
            // shown.
            Entries["regional.goods"]=new Entry("商品<pos=156>库存<pos=203>买价 / 卖价","Goods<pos=156>Stock<pos=203>Buy / Sell","상품<pos=156>재고<pos=203>구매 / 판매");
            // Callers must use the place key exactly as written. The displayed name does not
            // follow from the key's suffix, so a new place needs its own entry here.
            Entries["regional.crossing"]=new Entry("道路与渡口","Road crossing","도로 교차점");Entries["regional.place.home"]=new Entry("河湾村","Riverbend","강굽이 마을");Entries["regional.place.town"]=new Entry("白桦镇","Birch Town","자작나무 마을");Entries["regional.place.harbor"]=new Entry("潮汐城","Tideport","밀물항");Entries["regional.place.brook"]=new Entry("溪谷村","Brookvale","시냇골");
            Entries["regional.place.bridge"]=new Entry("石桥路口","Stone Bridge","돌다리");Entries["regional.place.inn"]=new Entry("鹿角驿站","Stag Inn","사슴뿔 여관");Entries["regional.place.winery"]=new Entry("晴坡酒庄","Sunhill Winery","양지 포도원");Entries["regional.place.mine"]=new Entry("灰岩矿场","Greyrock Mine","회암 광산");
            Entries["regional.place.fishery"]=new Entry("苇湾渔场","Reed Bay Fishery","갈대만 어장");Entries["regional.place.gate"]=new Entry("鹰隘","Eagle Pass","독수리 고개");Entries["regional.place.castle"]=new Entry("石冠堡","Stonecrown Keep","돌왕관 성");Entries["regional.place.freefolk"]=new Entry("鹿鸣林居","Deerwood","사슴숲");
            Entries["regional.place.camp"]=new Entry("黑松营地","Blackpine Camp","검은솔 야영지");Entries["regional.place.camp2"]=new Entry("断崖旧寨","Broken Cliff Camp","절벽 산채");Entries["regional.place.lumber"]=new Entry("松坡伐木营地","Pinehill Timber Camp","솔언덕 벌목장");Entries["regional.place.quarry"]=new Entry("山麓采石场","Foothill Quarry","산기슭 채석장");
            Entries["regional.place.ferry"]=new Entry("河口渡口","Estuary Ferry","하구 나루");Entries["regional.place.border"]=new Entry("边境集市","Border Market","국경 장터");Entries["regional.place.outpost"]=new Entry("长风哨所","Longwind Watch","긴바람 초소");Entries["regional.place.northcastle"]=new Entry("北岭堡","Northridge Keep","북릉성");
            // regional.place.mill shows "Portside Village" and regional.place.weaver shows "Birch
            // Market". The text always comes from this entry, not from the key's wording.
            Entries["regional.place.mill"]=new Entry("港畔河村","Portside Village","항구 강마을");Entries["regional.place.pasture"]=new Entry("高地牧场","Highland Pasture","고원 목장");Entries["regional.place.weaver"]=new Entry("白桦集镇","Birch Market","자작나무 장터");Entries["regional.place.salt"]=new Entry("沿海盐场","Coastal Saltworks","해안 염전");
            Entries["regional.place.northinn"]=new Entry("林间驿站","Woodland Inn","숲속 여관");Entries["regional.place.abbey"]=new Entry("山间修道院","Mountain Abbey","산중 수도원");Entries["regional.place.gull"]=new Entry("鸥湾渔村","Gull Bay","갈매기만 어촌");Entries["regional.place.brine"]=new Entry("白盐滩","White Salt Flats","흰소금벌");
            Entries["regional.place.reed-inn"]=new Entry("芦汀林站","Reedbank Station","갈대숲 역참");Entries["regional.place.shell"]=new Entry("贝沙渔场","Shellfish Cove","조개만 어장");
            Entries["regional.place.south-port"]=new Entry("夕潮港","Evening Tide Port","저녁물결항");Entries["regional.place.tidal-weaver"]=new Entry("西汀镇","Westbank Town","서안 마을");Entries["regional.place.pine"]=new Entry("寒松伐木场","Frostpine Timber Camp","한솔 벌목장");
            Entries["regional.place.snow-quarry"]=new Entry("白崖采石场","Whitecliff Quarry","흰벼랑 채석장");Entries["regional.place.winter-inn"]=new Entry("雪线驿站","Snowline Inn","설선 역참");Entries["regional.place.frost-ore"]=new Entry("霜脊矿场","Frostridge Mine","서리능선 광산");
            // Suffixes such as steppe-market also appear under regional.district. These entries
            // hold the city names, while the district entries hold the names of the wider regions.
            Entries["regional.place.north-farm"]=new Entry("雪原农庄","Snowfield Farm","설원 농장");Entries["regional.place.east-herd"]=new Entry("长风牧场","Longwind Pasture","긴바람 목장");Entries["regional.place.grass-farm"]=new Entry("金穗农庄","Golden Wheat Farm","금이삭 농장");Entries["regional.place.steppe-market"]=new Entry("逐风城","Windward City","바람의 도시");Entries["regional.place.woolfold"]=new Entry("骏原牧场","Greenmane Pasture","준마 목장");
            Entries["regional.place.ford-farm"]=new Entry("绿堤农庄","Greenbank Farm","초록둑 농장");Entries["regional.place.lower-mill"]=new Entry("南堤农庄","Southbank Farm","남쪽 둑 농장");Entries["regional.place.birch-foundry"]=new Entry("石径镇","Stonepath Town","돌길 마을");
            Entries["regional.place.palm"]=new Entry("棕泉棉庄","Palm Spring Cotton Farm","종려샘 목화밭");Entries["regional.place.sand-market"]=new Entry("黄砂城","Yellow Sands","황사성");Entries["regional.place.south-farm"]=new Entry("泉渠农庄","Spring Canal Farm","샘수로 농장");Entries["regional.place.dune-inn"]=new Entry("南路驿站","Southroad Inn","남로 역참");Entries["regional.place.south-cotton"]=new Entry("南泉棉庄","Southspring Cotton Farm","남천 목화밭");
            Entries["regional.place.east-cotton"]=new Entry("东井棉庄","Eastwell Cotton Farm","동정 목화밭");Entries["regional.place.date-grove"]=new Entry("枣泉村","Date Spring Village","대추샘 마을");
            Entries["regional.place.rock-salt"]=new Entry("白岩盐井","Whiterock Salt Mine","백암 소금광산");Entries["regional.place.north-hunt"]=new Entry("寒林猎场","Coldwood Hunting Grounds","한림 사냥터");Entries["regional.place.river-fish"]=new Entry("清河渔村","Clearwater Fishery","맑은강 어촌");Entries["regional.place.coast-farm"]=new Entry("海岬农庄","Cape Farm","곶 농장");Entries["regional.place.estuary-bridge"]=new Entry("潮口桥","Tidemouth Bridge","조구교");
            // Goods keys name each good's display label. A good whose key has no entry here has no
            // registered label.
            Entries["regional.good.grain"]=new Entry("小麦","Wheat","밀");Entries["regional.good.fish"]=new Entry("鲜鱼","Fish","생선");Entries["regional.good.wood"]=new Entry("木材","Wood","목재");Entries["regional.good.stone"]=new Entry("石材","Stone","석재");Entries["regional.good.ore"]=new Entry("铁矿","Iron ore","철광석");Entries["regional.good.tools"]=new Entry("工具","Tools","도구");Entries["regional.good.cloth"]=new Entry("布料","Cloth","직물");Entries["regional.good.wine"]=new Entry("葡萄酒","Wine","포도주");Entries["regional.good.crafts"]=new Entry("手工品","Crafts","공예품");Entries["regional.good.gear"]=new Entry("铁甲","Iron armor","철갑옷");
            // Unlike the hyphenated place keys, leatherArmor uses mixed case, so callers must
            // match its exact spelling and capitalization.
            Entries["regional.good.meat"]=new Entry("肉类","Meat","고기");Entries["regional.good.wool"]=new Entry("羊毛","Wool","양모");Entries["regional.good.salt"]=new Entry("盐","Salt","소금");Entries["regional.good.cotton"]=new Entry("棉花","Cotton","목화");Entries["regional.good.flax"]=new Entry("亚麻","Flax","아마");Entries["regional.good.leather"]=new Entry("皮革","Leather","가죽");Entries["regional.good.shoes"]=new Entry("鞋靴","Footwear","신발");Entries["regional.good.leatherArmor"]=new Entry("皮甲","Leather armor","가죽 갑옷");Entries["regional.good.cheese"]=new Entry("奶酪","Cheese","치즈");Entries["regional.good.dates"]=new Entry("枣干","Dates","대추야자");Entries["regional.good.pottery"]=new Entry("陶器","Pottery","도기");Entries["regional.good.weapons"]=new Entry("武器","Weapons","무기");
            // The player-facing text states that weather has no effect on irrigation or travel
            // speed.
            Entries["weather.visual_only"]=new Entry("当前天气仅影响视听，不会给农田补水或改变运输速度。","Weather currently affects presentation only; it does not irrigate fields or change travel speed.","현재 날씨는 시청각 효과만 있으며 농지 관개나 이동 속도에 영향을 주지 않습니다.");
            Entries["weather.clear"]=new Entry("晴","Clear","맑음");Entries["weather.overcast"]=new Entry("阴","Overcast","흐림");Entries["weather.windy"]=new Entry("大风","Windy","강풍");Entries["weather.rain"]=new Entry("雨","Rain","비");Entries["weather.heavy_rain"]=new Entry("大雨","Heavy rain","폭우");Entries["weather.snow"]=new Entry("雪","Snow","눈");
            Entries["weather.effects"]=new Entry("天气效果","Weather effects","날씨 효과");Entries["weather.volume"]=new Entry("环境音量（点击循环）","Environment volume (cycle)","환경 음량 (순환)");Entries["environment.clouds"]=new Entry("晴天云影","Cloud shadows","구름 그림자");
            // The \n splits the notice into two lines. The second line prompts the player to
            // locate the army.
            Entries["world.army_notice"]=new Entry("兽人来袭\n查看行军位置","Orc retaliation\nLocate army","오크 습격\n군대 위치 보기");
            // {0} is the remaining travel time in hours and is inserted as given. For example,
            // passing 6 gives "about 6 hours".
            Entries["world.army"]=new Entry("兽人报复军 · 约{0}小时抵达\n来自兽人集结点。","Orc retaliation · about {0} hours\nFrom the orc assembly point.","오크 보복군 · 약 {0}시간\n오크 집결지 출발.");
            Entries["world.army_arrived"]=new Entry("兽人报复军已抵达 · 返回领地处理攻城","Orc army arrived · return to the settlement for the siege","오크 군대 도착 · 영지에서 공성 대응");
            Entries["world.army_source"]=new Entry("兽人集结点 · 报复军来源","Orc assembly point · retaliation source","오크 집결지 · 보복군 출발지");
            // This message goes with the case where a caravan or army is active and the map cannot
            // be regenerated.
            Entries["world.route_busy"]=new Entry("存在商队或来袭军队，不能重生成","Caravan or army active: map locked","상단 또는 군대 활동 중: 지도 잠김");
            Entries["world.no_route"]=new Entry("无陆路，沿用现有贸易入口","No land route; legacy trade entrance","육로 없음; 기존 교역 입구");
            Entries["world.land_route"]=new Entry("陆路通商","Connected by road","육로 연결");
            // The Korean clock text puts the day number before "일", while Chinese wraps it in
            // "第…天". The same {0} and {1} therefore appear in a different order of words around
            // them. world.caravan_eta takes three values: origin, direction and hours.
            Entries["world.clock"]=new Entry("第{0}天 {1}","Day {0} {1}","{0}일 {1}");Entries["world.inbound"]=new Entry("前往领地","Inbound","오는 중");Entries["world.returning"]=new Entry("返回据点","Returning","귀환 중");Entries["world.caravan_eta"]=new Entry("{0}商队 · {1} · 约{2}小时","{0} caravan · {1} · about {2} hours","{0} 상단 · {1} · 약 {2}시간");
            Entries["world.title"]=new Entry("世界地图","World map","세계 지도");Entries["world.seed"]=new Entry("地图种子：{0}","Map seed: {0}","지도 시드: {0}");
            Entries["world.random"]=new Entry("随机地图（测试）","Random map (test)","무작위 지도 (테스트)");Entries["world.close"]=new Entry("关闭 · M / Esc","Close · M / Esc","닫기 · M / Esc");Entries["world.home"]=new Entry("返回领地","Return to settlement","영지로 돌아가기");Entries["world.settlement"]=new Entry("我的领地","Your settlement","내 영지");
            Entries["world.legend"]=new Entry("海洋 · 湖泊 · 河流 · 林地 · 平原 · 山地    ◆ 我的领地    ● 周边势力","Sea · Lakes · Rivers · Forests · Plains · Mountains    ◆ Your settlement    ● Neighbors","바다 · 호수 · 강 · 숲 · 평원 · 산지    ◆ 내 영지    ● 주변 세력");
            // Both control texts contain a \n that splits them into two lines. The first line
            // covers pan, zoom and return; the second explains what randomizing the map keeps and
            // what it changes.
            Entries["world.controls"]=new Entry("WASD / 中键拖动：移动    滚轮：缩放，至尽头后继续滚动切图    点击领地标记：返回\n随机按钮仅重建大地图地貌；保留本地建设和外交关系。地图内可调节时间速度。","WASD / MMB: pan · Wheel: zoom; keep scrolling at the limit to switch maps · Home marker: return\nRandomize changes regional geography only; settlement and relations remain. Time controls remain available.","WASD / 휠 드래그: 이동 · 스크롤: 확대/축소, 한계에서 계속 스크롤하면 지도 전환 · 영지 표식: 복귀\n무작위 생성은 지역 지형만 변경합니다. 건설과 관계는 유지됩니다. 지도에서 시간 배속을 조절할 수 있습니다.");
        }
    }
}
