/*
 * Fills the shared Entries table with Chinese, English and Korean texts for the opening tutorial,
 * the village commander view with its resident and household cards, and the pig herd. Each
 * registration method creates a new Entry from three strings, always in the order Chinese,
 * English, Korean, and stores it under a string key. RegisterOpening sends its keys through two
 * local helpers that add the "opening." prefix and pair each step title with its body. The other
 * two methods write full keys directly. None of the methods reads anything back, and placeholders
 * such as {0} stay in the text for whatever formats it later.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers every text of the opening tutorial. All keys start with "opening.", so each
        /// call names only the suffix. For example, S("welcome", ...) writes
        /// opening.step.welcome.title and opening.step.welcome.body, and E("supplies", ...) writes
        /// opening.supplies. Every figure in these strings is typed in as a literal and nothing
        /// here reads it from game data. A changed cost or count must therefore be edited in all
        /// three languages, and in every other text below that repeats it.
        /// </summary>
        private static void RegisterOpening()
        {
            // This is the only place in the method that adds the "opening." prefix. Every
            // registration in RegisterOpening, including those made through S, passes through
            // here, so changing the prefix here renames all of these keys together.
            void E(string id, string zh, string en, string ko)
            {
                Entries["opening." + id] = new Entry(zh, en, ko);
            }

            // Takes the title in three languages, then the body in three languages, and writes
            // both keys under one id, so a step cannot get a title without a body. Each group of
            // three follows zh, en, ko order. Swapping two arguments would store text under the
            // wrong language without any error.
            void S(string id, string zh, string en, string ko,
                string bodyZh, string bodyEn, string bodyKo)
            {
                E("step." + id + ".title", zh, en, ko);
                E("step." + id + ".body", bodyZh, bodyEn, bodyKo);
            }

            // The twelve people in this step are the nine adults and three children counted in
            // topic.families.body. The 4x build speed here is the same multiplier shown through
            // {0} of construction_speed.
            S("welcome", "三户人家的新家", "A home for three families", "세 가구의 새 터전",
                "三户共12人来到这里，暂时没有房屋。物资堆在空地。首座仓库、三栋木屋和首口井享受4倍施工，安置后恢复正常。先安排工作，再放置蓝图。点击开始，时间继续。",
                "Twelve people arrive without homes. Supplies lie on the ground. The first warehouse, three cottages and first well build at 4x speed; later construction is normal. Assign workers and place blueprints. Begin to resume time.",
                "12명이 집 없이 도착했습니다. 물자는 땅에 놓여 있습니다. 첫 창고, 집 세 채와 첫 우물의 시공 속도는 4배이며 이후에는 정상 속도로 돌아갑니다. 일꾼과 청사진을 배치하세요. 시작을 누르면 시간이 흐릅니다.");
            // The six workers are nine adults minus the three domestic workers, one for each
            // four-person family. The suggested split also adds up to six: 2 builders + 1
            // lumberjack + 1 miner + 1 hunter + 1 left idle for hauling.
            S("opening_work", "安排第一批工作", "Assign the first workers", "첫 일꾼 배정",
                "9名成人中，3人照顾家庭，另有6人可分配工作。建议2名建筑工、伐木工和矿工各1名、1名猎人，留1人搬运。用指令标记树木和石料。",
                "Three adults care for their families, leaving six workers. Try two builders, one lumberjack, one miner and one hunter; leave one idle for hauling. Mark trees and stone in Orders.",
                "가사 담당을 제외한 6명 중 건축공 2명, 벌목꾼·광부·사냥꾼 각 1명을 배정하고 운반할 1명을 남겨두세요. 명령에서 나무와 돌을 지정하세요.");
            // The warehouse cost of 12 wood and 4 stone is repeated in topic.building.body and in
            // the total quoted by opening_settle.
            S("opening_store", "先把仓库建起来", "Build a warehouse", "창고 건설",
                "仓库需要12木材、4石料。建筑工会从物资堆取料，送到工地后施工。仓库完工后，空闲村民会把地上剩余的物资搬进去。",
                "A warehouse costs 12 wood and 4 stone. Builders collect and deliver materials before construction. Once it opens, idle villagers carry remaining goods inside.",
                "창고에는 목재 12개와 돌 4개가 필요합니다. 건축공이 자재를 현장으로 옮긴 뒤 건설합니다. 완공되면 쉬는 주민들이 남은 물품을 창고로 옮깁니다.");
            // The cottage cost of 20 wood and 8 stone and the three-day homelessness grace period
            // are also stated in topic.families.body and topic.building.body.
            S("opening_home", "第一户人家住下来", "A first home", "첫 집 마련",
                "木屋住4人，需要20木材、8石料。建好后，一户人家会入住，家务人员也会把临时存粮带回家。前3天暂不因露宿扣心情，但吃饭和饮水仍然需要物资。",
                "A four-person cottage costs 20 wood and 8 stone. A family moves in with its camp pantry. Homelessness has a three-day grace period; food and water are still required.",
                "4인용 목조 주택은 목재 20개와 돌 8개가 필요합니다. 한 가구가 식량을 가지고 입주합니다. 노숙 불이익은 3일간 유예되지만 식량과 물은 계속 필요합니다.");
            // Tracing the totals: 12 (warehouse) + 3 × 20 (cottages) + 6 (well) = 78 wood, and 4 +
            // 3 × 8 + 8 = 36 stone. The starting piles hold 48 wood and 24 stone, so the full set
            // is 30 wood and 12 stone short. That shortfall is why this step tells the player to
            // log more.
            S("opening_settle", "让三户都有家和水", "Homes and water for everyone", "모두의 집과 물",
                "再建两间住宅和井。三间房、仓库和井共需78木材、36石料，临时饮水只有36份。继续标记成熟的树木。缺木材时可把一名建筑工调去伐木，保留猎人供粮。",
                "Add two homes and a well (78 wood, 36 stone for all five buildings). Camp water: 36. Keep a hunter for food; if timber is short, move one builder to logging and mark more mature trees.",
                "집 두 채와 우물을 더 지으세요. 다섯 건물의 총비용은 목재 78, 돌 36이며 임시 식수는 36입니다. 사냥꾼은 유지하고 목재가 부족하면 건축공 한 명을 벌목에 배정해 자란 나무를 더 지정하세요.");
            // Daily food of 21 is 9 adults × 2 + 3 children × 1. The 63 dried meat divided by 21
            // gives the three days quoted here and in topic.food.body.
            S("opening_food", "让新食物送回来", "Bring fresh food back", "새 식량 운반",
                "12人每天需要21份食物，初始干肉只有3天的量。安排猎人狩猎，或标记莓果让村民采集。把收获送到仓库或家中。",
                "Twelve residents need 21 food each day; dried meat lasts three days. Assign a hunter or mark berries for gathering. Deliver the harvest to the warehouse or a family pantry.",
                "12명의 하루 식량은 21이며 초기 말린 고기는 3일분입니다. 사냥꾼을 배정하거나 열매를 채집하도록 지정하세요. 수확물을 창고나 가정에 운반하세요.");
            // The twelve seeds and the minimum of four plots here must agree with
            // fact.field_planted, topic.research.body and opening_stable. The arrows in the menu
            // path are part of the text in every language.
            S("opening_field", "种下第一片农田", "Sow the first field", "첫 밭 파종",
                "基础耕作已经掌握。从建筑→农田→胡萝卜规划至少4格农田，再安排农夫播种。地上的12份种子要先搬入仓库，农夫才能领取。",
                "Basic farming is already known. Choose Build → Fields → Carrot, plan at least four plots and assign a farmer. Haul the 12 carrot seeds into the warehouse first.",
                "기초 농업은 이미 익혔습니다. 건설 → 밭 → 당근에서 밭을 4칸 이상 지정하고 농부를 배정하세요. 씨앗 12개를 먼저 창고로 옮기세요.");
            // This step restates the goals written below as fact.* keys: homes, the well, four
            // sown plots, delivered food and stable reserves. Editing one without the others
            // leaves the texts disagreeing.
            S("opening_stable", "先把日子过稳", "Establish a steady supply", "안정된 생활",
                "连续两天满足食物、饮水和燃料需求，送回至少两天的新食物，再留足两天口粮和燃料。三户都有家、水井可用且4格农田已播种后，就可以考虑接纳下一户。",
                "Meet food, water and fuel needs for two full days, deliver two days of new food, and keep two days of food and fuel in reserve. With three homes, a well and four sown plots, consider another family.",
                "이틀간 식량·물·연료 수요를 충족하고 이틀분의 새 식량을 운반하세요. 세 가구의 집, 우물, 파종된 밭 4칸과 이틀분 식량·연료를 확보하면 새 가구를 맞이할 수 있습니다.");

            // This is not a step, so it is written through E and stored as opening.supplies. It
            // takes four values across two lines: {0} ground food, {1} stored food, {2} camp water
            // and {3} daily food. The \n break is present in all three languages.
            E("supplies", "地面食物 {0} · 仓内食物 {1}\n临时饮水 {2} · 每日需食 {3}",
                "Ground food {0} · Stored food {1}\nCamp water {2} · Daily food {3}",
                "지상 식량 {0} · 창고 식량 {1}\n임시 식수 {2} · 하루 식량 {3}");
            // Each milestone label is stored as opening.fact.<name>. All are short phrases with no
            // placeholder.
            E("fact.storehouse_built", "建成仓库", "Complete a warehouse", "창고 완공");
            E("fact.first_home", "安顿第一户人家", "House the first family", "첫 가구 입주");
            E("fact.founders_housed", "三户人家都有住房", "House all three families", "세 가구 입주");
            E("fact.well_built", "建成水井", "Complete a well", "우물 완공");
            E("fact.food_delivered", "把新采集的食物运回来", "Deliver newly gathered food", "새 식량 운반");
            E("fact.field_planted", "至少4格农田已播种", "Sow at least four plots", "밭 4칸 이상 파종");
            E("fact.founding_stable", "生活和储备已稳定", "Establish stable supplies", "안정된 생활과 비축");
            // Action labels stored as opening.action.* for the warehouse, the well and field
            // planning, which are the things the steps ask for besides the cottages.
            E("action.build_storehouse", "建造仓库", "Build a warehouse", "창고 건설");
            E("action.build_well", "建造水井", "Build a well", "우물 건설");
            E("action.farm", "规划农田", "Plan a field", "밭 지정");
            // hud_food takes its values in the order stored, ground, daily need, while supplies
            // puts ground food first. Whoever fills these two keys must pass the values in each
            // key's own order.
            E("hud_food", "储粮 {0} · 地上 {1} · 日需 {2}",
                "Stored food {0} · Ground {1} · Daily need {2}",
                "비축 식량 {0} · 지상 {1} · 하루 필요 {2}");
            // Its only value, {0}, is the amount of food on the ground. The text names both ways
            // it can leave the ground: collection by domestic workers, or hauling to the
            // warehouse.
            E("ground_food_detail", "地上有 {0} 份食物，可由家务人员领取或搬入仓库。",
                "{0} food is on the ground for domestic workers to collect or villagers to haul to the warehouse.",
                "지상 식량 {0}개는 가사 담당이 가져가거나 주민이 창고로 옮길 수 있습니다.");
            // Three construction-material states: waiting at a pile for pickup, being carried, and
            // the village lacking enough material.
            E("waiting_materials", "等待搬运建材", "Materials waiting for pickup", "건축 자재 운반 대기");
            E("materials_in_transit", "建材正在送往工地", "Materials on the way", "건축 자재 운반 중");
            E("materials_short", "村内建材不足", "Village short of materials", "마을 건축 자재 부족");
            // {0} names the material, {1}/{2} is the amount on site over the amount needed, {3} is
            // the amount en route and {4} is the shortfall. All three languages keep this same
            // placeholder order.
            E("material_progress", "{0} 到场 {1}/{2} · 在途 {3} · 缺 {4}",
                "{0} on site {1}/{2} · en route {3} · short {4}",
                "{0} 현장 {1}/{2} · 운반 중 {3} · 부족 {4}");
            // {0} is the speed multiplier, which the welcome step gives as 4x. The text in
            // brackets makes clear that material hauling is not sped up.
            E("construction_speed", "开局施工 ×{0}（运料按正常速度）",
                "Opening construction ×{0} (normal hauling)",
                "초기 시공 ×{0} (운반은 정상 속도)");
            // A resident status, although its key sits under the opening prefix rather than
            // resident.status.
            E("status.collecting", "领取地面物资", "Collecting ground supplies", "지상 물자 수령 중");

            // The help-topic bodies below are stored as opening.topic.<name>.body. The English and
            // Korean versions are condensed. For example, neither repeats the Chinese line leaving
            // the choice to accept immigrants to the player, so the three are not
            // sentence-for-sentence matches.
            E("topic.families.body",
                "开局三户共12人：9成人、3儿童。每户4人，各有1名家务人员，家庭身份在入住前就已确定。新木屋住4人，改善后5人，再扩建后6人；房屋不会自动生成人口。前3天露宿不扣心情，之后恢复正常。家务人员在营地领取食物和有限饮水，入住时把存粮带走。儿童不工作、不征召。新增移民为4／5／6人家庭，是否接纳由你决定。",
                "Three families start with 12 residents: nine adults and three children. Each four-person family has a domestic worker and keeps its identity before and after moving in. Cottages hold four, then five and six after improvements. Houses do not create residents. Homelessness has a three-day grace period. Domestic workers bring their camp pantry home. Children cannot work or enlist. Later immigrant families contain four, five or six people.",
                "세 가구 12명(성인 9, 어린이 3)으로 시작합니다. 각 4인 가구에 가사 담당 1명이 있으며 입주 전후에도 가족 구성이 유지됩니다. 집은 4인용이며 개선하면 5인, 확장하면 6인용입니다. 집이 주민을 자동으로 만들지 않습니다. 노숙 불이익은 3일간 유예됩니다. 어린이는 일하거나 입대하지 않습니다. 이후 이민 가구는 4·5·6명입니다.");
            // Repeats the 9 − 3 = 6 worker count and the same 2/1/1/1/1 split given in
            // opening_work.
            E("topic.labor.body",
                "9名成人中，3人负责家务，6人可分配职业。点击工作卡牌，再用等级卡牌旁的加减号分配。开局可安排2建筑工、1伐木工、1矿工、1猎人，留下1人搬运。未分配村民和做完本职工作的村民会协助搬运、采集。建筑工先取料、运到工地，再施工；缺料时不会凭空增加进度。农田开始后可以把1名建筑工转为农夫。",
                "Three adults manage households and six can take professions. Use the plus and minus signs beside grade cards in Work. Try two builders, a lumberjack, a miner and a hunter, leaving one idle. Idle villagers and specialists without primary work help haul and gather. Builders collect materials and deliver them before doing construction labour. Later, move one builder into farming.",
                "성인 3명은 가사, 6명은 직업을 맡을 수 있습니다. 작업의 등급 카드 옆 더하기·빼기로 배정하세요. 건축공 2명, 벌목꾼·광부·사냥꾼 각 1명과 운반할 1명을 남겨두는 구성을 권합니다. 본업이 없는 주민은 운반과 채집을 돕습니다. 건축공이 자재를 현장에 옮긴 뒤 시공합니다. 이후 건축공 한 명을 농부로 바꿀 수 있습니다.");
            // Gives the 2-per-adult and 1-per-child rates behind the daily 21, the 63 dried meat
            // lasting three days, and the 36 camp water. All of these figures also appear in the
            // step bodies.
            E("topic.food.body",
                "成人每天吃2份，儿童1份，开局日需21份。63份干肉约为3天的基础口粮，午饭演出不另扣一份。采集莓果和狩猎可以接续供粮；地上食物必须实际搬到仓库或家中，才算可用储粮。家务人员取粮、取水和备饭。临时饮水只有36单位，水井建好后转为实际往返取水。新局当天也需要正常吃饭。",
                "Adults need two food per day and children one: 21 total at the start. The 63 dried meat provides three days of basic rations. Lunch presentation adds no extra food charge. Gather berries and hunt for more. Food must reach a warehouse or pantry before it counts as usable reserves. Domestic workers collect food and water. Camp water is limited to 36; a completed well replaces it through real collection trips. Food is required from day one.",
                "성인은 하루 식량 2, 어린이는 1로 초기 하루 수요는 21입니다. 말린 고기 63은 3일분이며 점심 연출에 추가 식량은 들지 않습니다. 채집·사냥한 식량은 창고나 가정으로 실제 운반해야 비축에 포함됩니다. 가사 담당이 식량과 물을 가져옵니다. 임시 식수는 36뿐이며 우물 완공 후 직접 물을 길어옵니다. 첫날부터 식량이 필요합니다.");
            // The starting piles listed here (48 wood, 24 stone, 63 dried meat, 12 carrot seeds)
            // are the base amounts that the food and building texts divide or compare against.
            E("topic.logistics.body",
                "初始木材48、石料24、干肉63、胡萝卜种子12，全部堆在空地，不在公共库存中。建筑工可以直接领取地面建材，家务人员可以直接领取地面食物。仓库建好后，空闲村民会把剩余物资搬进去。材料从地面、搬运中到工地只转移一次；取消蓝图会退回实际送达的材料。途中保存后读档，尚在搬运的建材会留在保存位置，等待重新搬运。",
                "Starting goods are real ground piles: 48 wood, 24 stone, 63 dried meat and 12 carrot seeds. Builders collect ground materials and domestic workers collect ground food. Once the warehouse opens, idle villagers store the remainder. Materials transfer between piles, carried loads and site receipts without duplication. Cancelling a blueprint returns delivered materials. After loading, construction materials that were in transit wait at their saved position for collection.",
                "목재 48, 돌 24, 말린 고기 63, 당근 씨앗 12가 실제 지상 더미로 놓입니다. 건축공은 자재를, 가사 담당은 식량을 직접 가져갑니다. 창고 완공 후 남은 물품을 입고합니다. 자재는 더미·운반 중·현장 사이에서 한 번씩만 이동합니다. 청사진 취소 시 전달한 자재를 돌려줍니다. 불러오기 후 운반 중이던 건축 자재는 저장 위치에서 다시 운반을 기다립니다.");
            // These per-building costs add up to the quoted totals: 12 + 20 + 20 + 20 + 6 = 78
            // wood and 4 + 8 + 8 + 8 + 8 = 36 stone. Labour time is 240 minutes each for the
            // warehouse and the well, and 480 for a cottage.
            E("topic.building.body",
                "开局没有永久建筑。建议先仓库、第一间木屋和水井，再补另外两间房。仓库花12木4石、240劳动分钟；木屋20木8石、480分钟；水井6木8石、240分钟。所有蓝图都可以直接规划，不受教程先后限制。三屋加仓库、水井总计78木36石，必须补采。建材先运到工地，收齐后才开始施工。房屋落成后按家庭入住。",
                "Start with no permanent buildings. Try a warehouse, first cottage and well, then two more homes. Warehouse: 12 wood, 4 stone, 240 labour minutes. Cottage: 20 wood, 8 stone, 480 minutes. Well: 6 wood, 8 stone, 240 minutes. Tutorials do not lock blueprint order. The full set needs 78 wood and 36 stone, so gather more. Materials must arrive before labour starts. Completed houses admit whole families.",
                "영구 건물 없이 시작합니다. 창고, 첫 집과 우물, 나머지 집 두 채 순서를 권합니다. 창고는 목재 12·돌 4·노동 240분, 집은 20·8·480분, 우물은 6·8·240분입니다. 청사진 순서는 자유입니다. 전체 목재 78·돌 36이 필요합니다. 자재를 현장에 모은 후 시공하며 가구 단위로 입주합니다.");
            // Mentions the same twelve one-time carrot seeds and Build → Fields path as
            // opening_field. It also separates technology from household living standards and
            // housing capacity.
            E("topic.research.body",
                "新局已掌握基础耕作，开局12份胡萝卜种子只发一次。通过建筑→农田→作物规划地块，实际播种才扣种子。其他科技仍需正常研究：建设书房、安排学者、准备所需书籍，再从科技卡牌选择。科技、家庭生活等级和住宅床位是不同的进度。",
                "New settlements already know basic farming. The 12 starting carrot seeds are issued once. Plan fields through Build → Fields → Crop; sowing consumes seeds. Other technologies still require normal research: build a study, assign scholars, obtain books and use the research cards. Technology, household living standards and housing capacity progress separately.",
                "새 정착지는 기초 농업을 익혔으며 당근 씨앗 12개를 한 번 받습니다. 건설 → 밭 → 작물에서 지정하고 실제 파종 시 씨앗이 소모됩니다. 다른 기술은 서재, 학자와 책을 준비해 연구 카드에서 해금합니다. 기술·가구 생활 등급·주택 정원은 별개입니다.");
            // The seven-day delay before raids exists here only as text in the three languages.
            E("topic.military.body",
                "新局前7天不生成普通自动袭击，期限按日历计算，收起教程也不会延长。主动出战仍可进行。平时巡逻与训练使用即时行动，只有正式交战才切换自动回合战斗，并冻结村庄生活时间；战斗结束后恢复。",
                "Ordinary automatic raids wait until after day seven. The calendar deadline does not change when the guide closes. Voluntary battles remain available. Patrol and training stay in real time. Formal battles use automatic turns and freeze village time until combat ends.",
                "일반 자동 습격은 7일 후부터 발생하며 안내를 닫아도 기한은 늘어나지 않습니다. 자발적인 전투는 가능합니다. 순찰과 훈련은 실시간이며 정식 전투만 자동 턴 방식으로 전환되고 마을 시간이 멈춥니다.");
        }

        /// <summary>
        /// Registers texts for the commander view, resident and household cards, mood, seasons,
        /// world interaction prompts and saving. Unlike RegisterOpening it has no helper. Every key
        /// is written in full, so each key is exactly the string a lookup must use, with no prefix
        /// added.
        /// </summary>
        private static void RegisterPhysicalWork()
        {
            // These two statuses share the resident.status prefix with the longer status list
            // further down.
            Entries["resident.status.path_wait"] = new Entry("等待路线", "Waiting for a route", "경로 대기 중");
            Entries["resident.status.ambient"] = new Entry("日常活动", "Daily activities", "일상 활동");

            // The commander's village view: the selection card, the clock, the tool line and the
            // work orders. {0} of commander.clock is the day and {1} the time of day.
            Entries["commander.title"] = new Entry("领地", "Settlement", "영지");
            Entries["commander.clock"] = new Entry("第{0}天 {1}", "Day {0} {1}", "{0}일차 {1}");
            Entries["commander.interact"] = new Entry("查看", "Open", "열기");
            Entries["commander.book"] = new Entry("手册", "Journal", "기록");
            Entries["commander.build"] = new Entry("建造", "Build", "건설");
            Entries["commander.next_day"] = new Entry("下一天", "Next day", "다음 날");
            Entries["commander.selection_help"] = new Entry("左键选择村民、建筑或资源，右键取消选择。",
                "Left-click a villager, building or resource; right-click clears the selection.",
                "왼쪽 클릭으로 주민, 건물, 자원을 선택하고 오른쪽 클릭으로 선택을 해제합니다.");
            Entries["commander.resource.details"] = new Entry("当前指令：{0}", "Current order: {0}", "현재 명령: {0}");
            Entries["commander.tool.active"] = new Entry("指令：{0}", "Order: {0}", "명령: {0}");
            Entries["commander.tool.exit"] = new Entry("退出", "Exit", "종료");
            Entries["commander.tool.hint"] = new Entry("拖动框选目标；按住Shift可连续框选，右键或Esc结束。",
                "Drag a box over the targets; hold Shift to keep marking, right-click or Esc to stop.",
                "드래그해 대상을 지정하세요. Shift를 누르면 계속 지정하고, 오른쪽 클릭이나 Esc로 끝냅니다.");
            // Order names for the marking tool. clear_short and clear_vegetation are a short and a
            // long label for clearing. commander.order.none is the wording used when there is no
            // order.
            Entries["commander.order.fell"] = new Entry("伐木", "Fell", "벌목");
            Entries["commander.order.clear_short"] = new Entry("清理", "Clear", "정리");
            Entries["commander.order.clear_vegetation"] = new Entry("清理植被", "Clear vegetation", "초목 정리");
            Entries["commander.order.mine"] = new Entry("采石", "Mine", "채석");
            Entries["commander.order.cancel"] = new Entry("取消指令", "Cancel orders", "명령 취소");
            Entries["commander.order.none"] = new Entry("无", "None", "없음");
            // Keys under other prefixes registered here. common.day_format has the same day
            // wording as the first part of commander.clock.
            Entries["common.cancel"] = new Entry("取消", "Cancel", "취소");
            Entries["common.day_format"] = new Entry("第{0}天", "Day {0}", "{0}일차");
            Entries["common.unknown"] = new Entry("未知", "Unknown", "알 수 없음");
            Entries["farm.zone.title"] = new Entry("农田", "Field", "밭");
            Entries["logistics.storehouse"] = new Entry("仓库", "Storehouse", "창고");
            Entries["logistics.ground_supplies"] = new Entry("地上的物资", "Supplies on the ground", "바닥의 물자");
            Entries["story.speaker.brandt"] = new Entry("布兰特", "Brandt", "브란트");
            Entries["story.speaker.founder_militia"] = new Entry("民兵队长", "Militia captain", "민병대장");
            Entries["story.speaker.orc_envoy"] = new Entry("兽人使者", "Orc envoy", "오크 사절");

            // A resident's card: {0} role, {1} status, {2} home.
            Entries["resident.details"] = new Entry("职业：{0}\n状态：{1}\n住所：{2}", "Role: {0}\nStatus: {1}\nHome: {2}",
                "직업: {0}\n상태: {1}\n거처: {2}");
            // Home values in three languages. The Chinese for none is a fuller phrase than the
            // English and Korean single words.
            Entries["resident.home.assigned"] = new Entry("已分配", "Assigned", "배정됨");
            Entries["resident.home.none"] = new Entry("无处安身", "None", "없음");
            // resident.role.idle, resident.status.idle and village.none are separate keys. In
            // Korean, the role and profession forms read 무직 while the status form reads 대기 중, so
            // swapping one for another changes the displayed text.
            Entries["resident.role.idle"] = new Entry("空闲", "Idle", "무직");
            Entries["resident.badge.going"] = new Entry("前往：{0}", "Going: {0}", "이동: {0}");
            // The same pattern in all three languages. It only joins two pieces of already
            // translated text with a middle dot.
            Entries["resident.status.with_work"] = new Entry("{0} · {1}", "{0} · {1}", "{0} · {1}");
            Entries["resident.status.idle"] = new Entry("空闲", "Idle", "대기 중");
            Entries["resident.status.unassigned"] = new Entry("未分配工作", "No job assigned", "작업 미배정");
            Entries["resident.status.travelling"] = new Entry("前往工作地点", "On the way to work", "작업 장소로 이동 중");
            Entries["resident.status.working"] = new Entry("工作中", "Working", "작업 중");
            Entries["resident.status.wandering"] = new Entry("四处走动", "Wandering", "돌아다니는 중");
            Entries["resident.status.resting"] = new Entry("在家休息", "Resting at home", "집에서 휴식 중");
            Entries["resident.status.to_home"] = new Entry("回家", "Heading home", "귀가 중");
            Entries["resident.status.evening"] = new Entry("傍晚散步", "Evening stroll", "저녁 산책");
            // Work activity labels, stored as resident.work.<activity>. resident.work.mine and
            // commander.order.mine share the Chinese 采石 but use different English words.
            Entries["resident.work.build"] = new Entry("建造", "Building", "건설");
            Entries["resident.work.chop"] = new Entry("伐木", "Chopping wood", "벌목");
            Entries["resident.work.clothing"] = new Entry("缝制衣物", "Making clothes", "옷 만들기");
            Entries["resident.work.cook"] = new Entry("做饭", "Cooking", "요리");
            Entries["resident.work.forge"] = new Entry("锻造", "Forging", "단조");
            Entries["resident.work.harvest"] = new Entry("收获", "Harvesting", "수확");
            Entries["resident.work.haul"] = new Entry("搬运", "Hauling", "운반");
            Entries["resident.work.mine"] = new Entry("采石", "Mining", "채석");
            Entries["resident.work.plant"] = new Entry("播种", "Sowing", "파종");
            Entries["resident.work.plant_tree"] = new Entry("种树", "Planting trees", "나무 심기");
            Entries["resident.work.research"] = new Entry("研究", "Research", "연구");
            Entries["resident.work.saw"] = new Entry("锯木", "Sawing", "제재");
            Entries["resident.work.seeds"] = new Entry("采集食物", "Gathering food", "식량 채집");
            Entries["resident.work.smelt"] = new Entry("冶炼", "Smelting", "제련");
            Entries["resident.work.till"] = new Entry("翻土", "Tilling", "밭 갈기");
            Entries["resident.work.water"] = new Entry("浇水", "Watering", "물 주기");
            // Profession names stored as village.*. village.none is the idle entry among them.
            Entries["village.farmer"] = new Entry("农夫", "Farmer", "농부");
            Entries["village.lumberjack"] = new Entry("伐木工", "Lumberjack", "벌목꾼");
            Entries["village.miner"] = new Entry("矿工", "Miner", "광부");
            Entries["village.blacksmith"] = new Entry("铁匠", "Blacksmith", "대장장이");
            Entries["village.builder"] = new Entry("建筑工", "Builder", "건축가");
            Entries["village.hauler"] = new Entry("搬运工", "Hauler", "운반꾼");
            Entries["village.scholar"] = new Entry("学者", "Scholar", "학자");
            Entries["village.tailor"] = new Entry("裁缝", "Tailor", "재단사");
            Entries["village.cook"] = new Entry("厨师", "Cook", "요리사");
            Entries["village.shepherd"] = new Entry("牧羊人", "Shepherd", "목동");
            Entries["village.healer"] = new Entry("医者", "Healer", "치료사");
            Entries["village.priest"] = new Entry("神父", "Priest", "사제");
            Entries["village.warrior"] = new Entry("民兵", "Militia", "민병");
            Entries["village.adventurer"] = new Entry("冒险者", "Adventurer", "모험가");
            Entries["village.none"] = new Entry("空闲", "Idle", "무직");

            // A home's card: {0} members of {1} beds; one row a member ({0} number, {1} name,
            // {2} role); the household's food, water and wood at home and on the way.
            Entries["household.members"] = new Entry("住户 {0}/{1}", "Residents {0}/{1}", "거주자 {0}/{1}");
            // The same layout in all three languages, so only the number, name and role values
            // change between languages.
            Entries["household.member"] = new Entry("{0}. {1} · {2}", "{0}. {1} · {2}", "{0}. {1} · {2}");
            Entries["household.empty"] = new Entry("暂无住户", "No one lives here yet", "아직 거주자가 없습니다");
            Entries["household.stores"] = new Entry("家中：食物 {0} · 水 {1} · 木柴 {2}", "At home: food {0} · water {1} · firewood {2}",
                "집: 식량 {0} · 물 {1} · 장작 {2}");
            Entries["household.cargo"] = new Entry("途中：食物 {0} · 水 {1} · 木柴 {2}", "On the way: food {0} · water {1} · firewood {2}",
                "운반 중: 식량 {0} · 물 {1} · 장작 {2}");
            Entries["household.domestic"] = new Entry("操持家务", "Household care", "가사");
            // {0} is a count of soldiers, shown apart from the member count in household.members.
            Entries["household.military_lodging"] = new Entry("另有军人寄宿 {0} 人", "Soldiers lodging: {0}", "숙영 중인 병사 {0}명");
            // Delivery states for a household: supplies in hand, the fetching and carrying legs of
            // a trip, blocked or missing targets, relocation and waiting.
            Entries["household.delivery.idle"] = new Entry("家中物资充足", "Household supplies in hand", "가정 물자 충분");
            Entries["household.delivery.water"] = new Entry("打水回家", "Fetching water", "물 길어 오는 중");
            Entries["household.delivery.warehouse"] = new Entry("从仓库取物资", "Fetching supplies from the store", "창고에서 물자 가져오는 중");
            Entries["household.delivery.home"] = new Entry("把物资送回家", "Carrying supplies home", "물자를 집으로 운반 중");
            Entries["household.delivery.blocked"] = new Entry("去路不通", "The way is blocked", "길이 막혔습니다");
            Entries["household.delivery.no_home"] = new Entry("没有住所可送", "No home to supply", "물자를 보낼 집이 없습니다");
            Entries["household.delivery.no_stock"] = new Entry("仓库里没有所需物资", "The store lacks what the home needs", "창고에 필요한 물자가 없습니다");
            Entries["household.delivery.no_water"] = new Entry("附近没有水源", "No water source within reach", "닿을 수 있는 수원이 없습니다");
            Entries["household.delivery.relocating"] = new Entry("搬运家中物资到新家", "Moving stores to the new home", "새 집으로 물자 옮기는 중");
            Entries["household.delivery.waiting_place"] = new Entry("等待空位", "Waiting for room", "자리 대기 중");
            // {0} members clothed of {1}; {2} days the most worn clothes last; {3} spare; {4} on the way.
            Entries["clothing.household"] = new Entry("衣物：{0}/{1}人有衣可穿 · 最短余{2}天 · 备用{3} · 途中{4}",
                "Clothes: {0}/{1} clothed · shortest {2} days left · spare {3} · on the way {4}",
                "의복: {0}/{1}명 착용 · 최소 {2}일 남음 · 여분 {3} · 운반 중 {4}");

            // {0} mood value, {1} mood band, {2} work efficiency percent.
            Entries["mood.title"] = new Entry("心情", "Mood", "기분");
            Entries["mood.summary"] = new Entry("心情 {0} · {1} · 效率 {2}%", "Mood {0} · {1} · efficiency {2}%", "기분 {0} · {1} · 효율 {2}%");
            // Mood bands from worst to best. The key suffixes are capitalized, unlike the
            // lowercase suffixes elsewhere in this method, so whatever builds these keys has to
            // produce the same capitalization.
            Entries["mood.band.Miserable"] = new Entry("痛苦", "Miserable", "비참");
            Entries["mood.band.Low"] = new Entry("低落", "Low", "저조");
            Entries["mood.band.Normal"] = new Entry("平常", "Normal", "보통");
            Entries["mood.band.Good"] = new Entry("愉快", "Good", "좋음");
            Entries["mood.band.Excellent"] = new Entry("极好", "Excellent", "최고");
            // Mood conditions, also with capitalized suffixes. mood.conditions_good is the single
            // text for all needs met.
            Entries["mood.condition.Hungry"] = new Entry("饥饿", "Hungry", "배고픔");
            Entries["mood.condition.Thirsty"] = new Entry("口渴", "Thirsty", "목마름");
            Entries["mood.condition.Cold"] = new Entry("寒冷", "Cold", "추위");
            Entries["mood.condition.Unclothed"] = new Entry("缺衣", "Without clothes", "옷 없음");
            Entries["mood.condition.Homeless"] = new Entry("无家可归", "Homeless", "집 없음");
            Entries["mood.condition.MissingComfort"] = new Entry("缺少舒适", "Lacking comfort", "편의 부족");
            Entries["mood.conditions_good"] = new Entry("一切安好", "All needs met", "모든 필요 충족");

            // {0} season name, {1} day of the season, {2} days a season.
            Entries["season.date"] = new Entry("{0} {1}/{2}", "{0} {1}/{2}", "{0} {1}/{2}");
            // Season names. season.grace is an extra settling-in label stored beside the four
            // seasons.
            Entries["season.spring"] = new Entry("春", "Spring", "봄");
            Entries["season.summer"] = new Entry("夏", "Summer", "여름");
            Entries["season.autumn"] = new Entry("秋", "Autumn", "가을");
            Entries["season.winter"] = new Entry("冬", "Winter", "겨울");
            Entries["season.grace"] = new Entry("安顿期", "Settling in", "정착기");

            // The prompts the player sees beside a tree, a stone or an item on the ground. {0}
            // names it; chop_progress adds {1} swings done of {2}.
            Entries["interaction.tree.not_ready"] = new Entry("树还没长成", "The tree is not grown yet", "나무가 아직 다 자라지 않았습니다");
            // Four separate refusal texts for chopping: reserved, inventory_full, cannot_chop and
            // no_stamina. Mining has the same four below, so a new refusal reason needs a pair of
            // keys.
            Entries["interaction.tree.reserved"] = new Entry("有人正在砍这棵树", "Someone is already chopping this tree", "누군가 이미 이 나무를 베고 있습니다");
            Entries["interaction.tree.inventory_full"] = new Entry("背包装不下木材", "No room for the wood", "목재를 담을 자리가 없습니다");
            Entries["interaction.tree.cannot_chop"] = new Entry("现在无法砍树", "Cannot chop right now", "지금은 나무를 벨 수 없습니다");
            Entries["interaction.tree.no_stamina"] = new Entry("体力不足，无法砍树", "Too tired to chop", "기력이 부족해 나무를 벨 수 없습니다");
            // The literal [E] is part of the prompt in every language.
            Entries["interaction.tree.chop"] = new Entry("[E] 砍伐{0}", "[E] Chop {0}", "[E] {0} 베기");
            Entries["interaction.tree.chop_progress"] = new Entry("[E] 砍伐{0}（{1}/{2}）", "[E] Chop {0} ({1}/{2})", "[E] {0} 베기 ({1}/{2})");
            Entries["interaction.mine.unavailable"] = new Entry("这里无法采石", "Nothing to mine here", "여기서는 채석할 수 없습니다");
            Entries["interaction.mine.reserved"] = new Entry("有人正在采这块石头", "Someone is already mining this", "누군가 이미 채석하고 있습니다");
            Entries["interaction.mine.inventory_full"] = new Entry("背包装不下石料", "No room for the stone", "석재를 담을 자리가 없습니다");
            Entries["interaction.mine.cannot_mine"] = new Entry("现在无法采石", "Cannot mine right now", "지금은 채석할 수 없습니다");
            Entries["interaction.mine.no_stamina"] = new Entry("体力不足，无法采石", "Too tired to mine", "기력이 부족해 채석할 수 없습니다");
            Entries["interaction.mine.action"] = new Entry("[E] 开采{0}", "[E] Mine {0}", "[E] {0} 채석");
            // The Korean text writes 을(를) because the right particle depends on the final sound of
            // whatever word fills {0}, and the text cannot know that word in advance.
            Entries["interaction.pickup_full"] = new Entry("装不下{0}", "No room for {0}", "{0}을(를) 담을 자리가 없습니다");

            // The pause menu's save button and the save library's result; {0} is the slot.
            Entries["save.current_game"] = new Entry("保存游戏", "Save game", "게임 저장");
            Entries["save.saved"] = new Entry("已保存到存档位 {0}", "Saved to slot {0}", "슬롯 {0}에 저장했습니다");
            // This text points to the log and takes no placeholder.
            Entries["save.failed_console"] = new Entry("保存失败，详情见日志", "Saving failed; see the log", "저장 실패, 로그를 확인하세요");
        }

        /// <summary>
        /// Registers the pig-herd texts: the pasture picker label, the one-time claim, the feeding
        /// toggle, the herd card, the rules text and the pork item. Like RegisterPhysicalWork, it
        /// writes full keys into Entries.
        /// </summary>
        private static void RegisterPigs()
        {
            // The six grass cells per pig here match the first rule in pig.rules.
            Entries["livestock.choose_pig"] = new Entry(
                "养猪 · 6格/只", "Pigs · 6 cells each", "돼지 · 마리당 6칸");
            Entries["pig.title"] = new Entry("猪群", "Pig herd", "돼지 무리");
            // The English and Korean say once per campaign; the Chinese says once globally.
            Entries["pig.claim"] = new Entry(
                "接收本地种猪两只（全局仅一次）", "Receive two local breeding pigs (once per campaign)",
                "번식용 돼지 두 마리 받기 (캠페인당 1회)");
            // feed_on and feed_off are the two labels of one toggle, and each says what clicking
            // will do. Turning feeding off stops new trips, but feed already taken is still
            // delivered.
            Entries["pig.feed_on"] = new Entry(
                "额外育肥：开启（点击关闭，已取饲料继续送达）",
                "Extra feeding: ON (disable new trips; paid cargo still delivered)",
                "추가 급식: 켜짐 (끄면 새 운반 중지, 기존 사료는 배송)");
            Entries["pig.feed_off"] = new Entry(
                "额外育肥：关闭（点击开启，使用农业余粮）",
                "Extra feeding: OFF (enable to use surplus crops)",
                "추가 급식: 꺼짐 (잉여 작물 사용 켜기)");
            // {0} is the number of feed portions in transit and {1} is the number of pigs already
            // fattened.
            Entries["pig.feeding"] = new Entry("在途饲料 {0} 份；已育肥 {1} 只",
                "Feed in transit {0}; fattened pigs {1}", "운반 사료 {0}, 살찐 돼지 {1}");
            // {0}/{1} is the herd count over its limit, {2} the usable grass cells, {3} the
            // adults, {4} the piglets and {6} the breeding progress out of a fixed 4 days. The \n
            // splits the card into two lines.
            Entries["pig.details"] = new Entry(
                "猪群 {0}/{1}，有效草地 {2} 格\n成年 {3}，幼猪 {4}；繁殖 {6}/4 日",
                "Pigs {0}/{1}; usable grass {2} cells\nAdults {3}; piglets {4}; breeding {6}/4 days",
                "돼지 {0}/{1}, 유효 풀밭 {2}칸\n성체 {3}, 새끼 {4}, 번식 {6}/4일");
            // Five rule paragraphs separated by \n in each language. Worked numbers: an adult
            // slaughters for 10 pork, and fattening adds 4 once, giving 14. A piglet gives 3. Each
            // feeding costs 2 fresh crops and 30 labour minutes, and slaughter takes 120 minutes.
            // The English and Korean versions drop some Chinese clauses, such as no catch-up
            // production after a pen is repaired.
            Entries["pig.rules"] = new Entry("每只猪需6格草地，自行觅食，幼猪6日成年；公母配对4日产1幼猪，满栏停止。\n可选育肥：牧工取2份新鲜作物送入栏，喂养30劳动分钟，每只每天最多一次。幼猪额外成长2日；成年猪增加4猪肉，仅育肥一次。\n只用生鲜蔬菜作物，仓库必须剩两天全村口粮。缺粮或无牧工仍可正常养猪；转栏或待宰猪不喂。\n屠宰120劳动分钟：成年10猪肉（育肥后14），幼猪3。猪肉保鲜3日，可食用或交易。\n破栏、超员暂停成长繁殖，修复不补产；已取饲料停用后继续配送，运输中会腐坏。",
                "Each pig needs 6 grass cells and forages itself. Piglets mature in 6 days; a pair breeds in 4 days with space.\nOptional feed: a shepherd carries 2 fresh crops and spends 30 labor minutes, once per animal per day. Piglets gain 2 growth days; adults gain 4 meat once.\nOnly raw vegetable crops; leave two days of village rations in storage. Feeding is optional; no feeding animals reserved for transfer or slaughter.\nSlaughter: 120 minutes, 10 pork per adult (14 fattened), 3 per piglet. Pork keeps 3 days and is edible/tradable.\nBroken or crowded pens pause progress. Paid feed is still delivered after disabling; cargo can spoil.",
                "돼지마다 풀밭 6칸에서 스스로 먹이를 찾습니다. 새끼는 6일 후 성장하며 암수는 여유 공간에서 4일마다 번식합니다.\n선택 급식: 목동이 신선한 작물 2개를 운반하여 30분 작업합니다. 하루 한 번, 새끼는 성장 2일 추가, 성체는 한 번만 고기 4개 추가.\n생채소만 사용하며 창고에 마을 식량 2일분을 남깁니다. 급식은 선택 사항입니다. 이동과 도축 예약 개체는 제외합니다.\n도축 120분: 성체 고기 10개(살찐 돼지 14개), 새끼 3개. 고기는 3일 보관하며 식용과 거래가 가능합니다.\n파손과 과밀 시 성장이 중지됩니다. 이미 꺼낸 사료는 끈 뒤에도 배송하며 부패할 수 있습니다.");
            // Item name for the pork that slaughter produces in pig.rules.
            Entries["item.food_pork"] = new Entry("猪肉", "Pork", "돼지고기");
            // The pasture sign lists four animals. Of these, only pigs get a chooser label in this
            // method, livestock.choose_pig.
            Entries["pasture.sign_desc"] = new Entry(
                "在封闭草地内选择养羊、鸡、牛或猪。",
                "Choose sheep, chickens, cattle or pigs in a fenced pasture.",
                "울타리 안에서 양, 닭, 소 또는 돼지를 선택합니다.");
        }
    }
}
