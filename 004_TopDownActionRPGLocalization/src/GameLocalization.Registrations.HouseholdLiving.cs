/*
 * Fills the shared Entries table with localized text for village labor, the build dock, graded
 * professions, household living tiers, furniture and farm fields. Each Entry takes three
 * translations in a fixed order: Chinese, English, then Korean. Numbered placeholders such as {0}
 * are filled by callers, and each placeholder keeps the same meaning in all three languages.
 * RegisterHouseholdLiving is the entry point. It runs RegisterHouseholdTutorial, writes its own
 * keys, then calls RegisterManualHouseholds and finally RegisterGradedLabor. Several keys are
 * written by both methods, so this call order decides which text remains. Some keys copy the Entry
 * stored under another key, so they must run after that key is written.
 */
namespace TopDownActionRPG.Localization;

public static partial class GameLocalization
{
    /// <summary>
    /// Runs as the last step of RegisterHouseholdLiving, so its writes come after that method's
    /// own. It writes furniture.function, living.member_help, living.rules, living.clothing_on and
    /// both tutorial research keys again. With a dictionary-style indexer, these later values are
    /// the ones lookups return.
    /// </summary>
    private static void RegisterGradedLabor()
    {
        // {0} is a bare head count. The Korean text adds its own counter after the number, so
        // callers should pass only the number.
        Entries["village.field_workers"] =
            new Entry("其中正在劳作：{0} 人", "Actively working: {0}",
                      "현재 작업: {0}명");
        Entries["village.campfire"] = new Entry(
            "村庄篝火", "Village Campfire", "마을 모닥불");
        // All three versions have no placeholders, so this key can be shown without formatting
        // arguments.
        Entries["village.campfire_details"] =
            new Entry(
                "公共聚集点。空闲和晚间的居民会来这里休息交流，到各自的睡觉时间再步行回家。",
                "Residents gather here when idle and in the evening, then walk home at their individual bedtime.",
                "한가할 때와 저녁에 주민들이 모이고 각자의 취침 시간에 귀가합니다.");
        Entries["village.berries"] = new Entry(
            "野莓丛", "Wild Berries", "야생 딸기");
        Entries["village.gather_berries"] = new Entry(
            "采集野莓", "Gathering berries", "야생 딸기 채집");
        Entries["village.gathering"] = new Entry(
            "篝火休闲", "Resting at the campfire", "모닥불 휴식");
        // {0} is the strawberry yield, {1} a progress number that the text itself follows with a
        // percent sign, and {2} a trailing status string. For example, 6, 40 and "Waiting" gives a
        // last line of "Progress: 40% · Waiting". The embedded \n breaks split the card into three
        // lines in every language.
        Entries["village.berries_details"] =
            new Entry(
                "空闲居民自动采集，职业任务和家务优先。\n收获 {0} 份草莓，产生货堆后由搬运工入库。\n进度：{1}% · {2}",
                "Idle residents gather automatically; primary jobs and domestic chores take priority.\nYield: {0} strawberries, hauled from the resulting pile.\nProgress: {1}% · {2}",
                "직업과 가사를 우선하고 한가할 때 채집합니다.\n딸기 {0}개를 운반합니다.\n진행: {1}% · {2}");

        // Dock keys share the dock. prefix and are one-word button captions. dock.food is the only
        // one in this group that takes arguments.
        Entries["dock.build"] = new Entry("建筑", "Build", "건설");
        Entries["dock.work"] = new Entry("工作", "Work", "작업");
        Entries["dock.military"] = new Entry("战斗", "Combat", "전투");
        Entries["dock.orders"] = new Entry("指令", "Orders", "명령");
        Entries["dock.research"] = new Entry("科技", "Research", "연구");
        Entries["dock.stock"] = new Entry("库存", "Stocks", "재고");
        Entries["dock.trade"] = new Entry("贸易", "Trade", "무역");
        Entries["dock.immigration"] = new Entry(
            "移民", "Migration", "이민");
        Entries["dock.map"] = new Entry("世界", "World", "세계");
        Entries["dock.book"] = new Entry("手册", "Journal", "기록");
        Entries["dock.events"] = new Entry("事件", "Events", "사건");
        Entries["dock.demolish"] = new Entry(
            "拆除", "Demolish", "철거");
        Entries["dock.move"] = new Entry(
            "移动建筑", "Move building", "건물 이동");
        // {0} is the food in stock and {1} the daily need. Both are plain values placed side by
        // side, with no unit in the text.
        Entries["dock.food"] = new Entry(
            "食物 {0} · 日需 {1}", "Food {0} · Daily need {1}", "식량 {0} · 일일 필요 {1}");

        // {0} is the number of residents who qualify for the selected task.
        Entries["graded.qualified"] = new Entry(
            "可执行当前工作的合格居民：{0}", "Qualified workers for this task: {0}",
            "현재 작업 자격 보유 주민: {0}");
        // Only ranks 1 to 4 are defined here. A key built from any other rank number finds no
        // entry in this method.
        Entries["graded.rank_1"] = new Entry(
            "新手", "Novice", "초보");
        Entries["graded.rank_2"] = new Entry(
            "熟练", "Skilled", "숙련");
        Entries["graded.rank_3"] = new Entry(
            "精通", "Expert", "전문");
        Entries["graded.rank_4"] = new Entry(
            "大师", "Master", "대가");
        Entries["graded.gardener"] = new Entry(
            "园丁", "Gardener", "정원사");
        Entries["graded.horticulturist"] = new Entry(
            "园艺师", "Horticulturist", "원예사");
        // {0} is the required profession level as a bare number. The Chinese and Korean texts
        // attach the level word directly to it.
        Entries["graded.work_requirement"] =
            new Entry("需职业{0}级", "Profession level {0} required",
                      "직업 {0}등급 필요");
        // The English and Korean versions are condensed rather than line-for-line, but all three
        // keep the \n\n paragraph breaks between the tier rules. The Korean text labels tiers with
        // Roman numerals alone.
        Entries["growth.supply_guide"] =
            new Entry(
                "家庭只在你点击时升级。勾选「准备升级供给」，家务人员会为下一等级领取物资。\n\nⅠ→Ⅱ：近4日每天食物、饮水、住房、保暖和衣物充足，开放学者。\nⅡ→Ⅲ：两类主食各至少25%，肉类和蔬菜各至少25%；每3人一套家具。基础木工可制作家具。\nⅣ级：每户每4日读一册文化读物。三级学者在书房生产读物。\n\n比例按4日统计，连续断供4日降一级。职业能力随家庭等级变化，每种职业有自己的上限；没有个人熟练度。",
                "Upgrade households manually. Prepare upgrade supplies asks domestic workers to gather the next level's goods.\n\nI to II: 4 days of food, water, shelter, heat and clothing; unlocks scholars.\nII to III: two staple families, meat and vegetables each at 25%; one furniture set per 3 residents. Basic carpenters make furniture.\nTier IV: one cultural volume per household every four days. Level III scholars write volumes in studies.\n\nShares use 4 days; 4 consecutive shortage days cause downgrade. Household level sets capped profession ability, with no personal XP.",
                "승급은 수동입니다. 승급 준비를 켜면 가사 담당이 다음 등급 물자를 조달합니다.\n\nⅡ: 4일간 식량·물·주거·난방·의복 충족, 학자 해금.\nⅢ: 두 주식·고기·채소 각각 25%, 3명당 가구 1세트.\nⅣ: 기존 생활 조건을 충족하고 가구당 4일마다 문화 서적 1권을 읽습니다. Ⅲ 학자가 서재에서 집필합니다.\n\n4일 연속 부족 시 강등. 개인 경험치 없이 가구 등급이 직업 능력을 결정합니다.");
        Entries["growth.household_research_help"] =
            new Entry(
                "Ⅱ级家庭就可安排学者，建书房并研究基础冶铁。无需先升Ⅲ。家具和肉食用于下一步改善生活。",
                "Level II households can appoint scholars and research Basic Ironworking in a study. Furniture and meat improve the next living tier.",
                "Ⅱ 가구에서 학자를 배치하고 서재에서 기초 제철을 연구하세요. 가구와 고기는 다음 생활 등급에 사용합니다.");
        Entries["growth.household_level_two_help"] =
            new Entry(
                "稳定供应食物、水、衣物和保暖，保持配送道路畅通。近4日满足条件后，在住宅点击升级家庭。Ⅱ级可安排学者。",
                "Supply food, water, clothing and heat with clear delivery routes. After 4 qualifying days, click Upgrade at the home. Level II permits scholars.",
                "식량·물·의복·난방과 배송로를 확보하세요. 4일 충족 후 주택에서 승급, Ⅱ에서 학자 배치.");
        // Reuses the Entry stored under growth.household_research_help, so that key must already
        // be written when this line runs. These two tutorial keys are also given their own text in
        // RegisterHouseholdLiving. This method runs after that body, so this alias is the later
        // write.
        Entries["tutorial.brandt.research_intro"] =
            Entries["growth.household_research_help"];
        Entries["tutorial.military.research_01"] =
            Entries["growth.household_research_help"];
        Entries["workforce.assign"] =
            new Entry("分配职业", "Assign Jobs", "직업 배치");
        Entries["workforce.title"] =
            new Entry("职业与劳动力", "Professions and Workforce", "직업과 노동력");
        Entries["workforce.profession"] =
            new Entry("职业", "Profession", "직업");
        // Four counts in fixed order: all residents, domestic workers, external workforce and idle
        // residents. For example, 12, 3, 7 and 2 gives "Residents 12 · Domestic 3 · External
        // workforce 7 · Idle 2".
        Entries["workforce.summary"] =
            new Entry(
                "居民 {0} · 家务 {1} · 外出劳动力 {2} · 空闲 {3}",
                "Residents {0} · Domestic {1} · External workforce {2} · Idle {3}",
                "주민 {0} · 가사 {1} · 외부 노동력 {2} · 유휴 {3}");
        // A shorter two-count form of workforce.summary. {0} is residents and {1} is idle
        // residents, in the same order as in the full summary.
        Entries["workforce.compact"] =
            new Entry("居民 {0} · 空闲 {1}", "Residents {0} · Idle {1}", "주민 {0} · 유휴 {1}");
        // {0} is the household level, {1} the head count for that level and {2} the idle count.
        // The English text puts no unit after {1}, while Chinese and Korean add a person counter.
        Entries["workforce.header"] =
            new Entry("{0}级家庭  {1}人\n空闲 {2}", "Level {0} households  {1}\nIdle {2}",
                      "{0}등급 가구 {1}명\n유휴 {2}");
        // {0} is the minimum household level for the job and {1} the highest ability level that
        // job can reach.
        Entries["workforce.cap"] =
            new Entry(
                "{0}级家庭可从事；职业能力上限{1}级。更高级家庭仍可从事此职业，按上限计算能力。",
                "Available from household level {0}; profession cap {1}. Higher household levels can still take this job, with capped ability.",
                "가구 {0}등급부터 가능, 직업 상한 {1}. 상위 가구도 이 직업을 맡을 수 있습니다.");
        // {0} is the household level a locked job needs.
        Entries["workforce.lock"] =
            new Entry("需要{0}级家庭。", "Requires household level {0}.", "가구 {0}등급 필요.");
        // {0} is the household level of the column and {1} the ability level that residents from
        // it would work at.
        Entries["workforce.cell_hint"] =
            new Entry(
                "只分配{0}级家庭的空闲居民；职业能力{1}级。没有空闲时先从本列其他职业减员。",
                "Uses idle residents from level {0} households only; ability level {1}. Free a worker in this column first if none are idle.",
                "{0}등급 유휴 주민만 배치, 능력 {1}등급. 부족하면 이 열에서 먼저 해제하세요.");
        // Has no placeholders. It describes the per-column rule that workforce.cell_hint fills in
        // with numbers.
        Entries["workforce.help"] =
            new Entry(
                "每列按家庭等级分配；＋只使用本列空闲人力。家庭升降级时保留职业，并自动移入对应列。",
                "Each column uses household level. + uses idle workers in this column. Jobs follow households when their level changes.",
                "가구 등급별 배치. +는 해당 열의 유휴 주민만 사용합니다. 가구 등급 변경 시 직업 유지.");
        // Has no placeholders, so it can be shown as is whenever residents lose their job to a
        // downgrade.
        Entries["workforce.downgraded"] =
            new Entry(
                "有居民家庭等级低于职业门槛，已转为空闲；生产材料和研究进度保留。",
                "A resident fell below their job requirement and returned to idle. Production inputs and research progress are retained.",
                "직업 자격 미달 주민을 유휴로 전환했습니다. 재료와 연구 진행은 유지됩니다.");
        Entries["workforce.tools_locked"] =
            new Entry("未解锁", "Locked", "잠김");
        Entries["workforce.tools_off"] =
            new Entry("未启用", "Disabled", "비활성");
        // Copies growth.household_level_two_help, which is written earlier in this method. Moving
        // this line above that write would leave the source key unset when it is read.
        Entries["tasks.household_level_two_desc"] =
            Entries["growth.household_level_two_help"];
        // Copies growth.household_research_help, which is written earlier in this method.
        Entries["tasks.household_research_desc"] =
            Entries["growth.household_research_help"];
        Entries["growth.household_research_hint"] =
            new Entry(
                "Ⅱ级可安排学者；基础冶铁解锁炭窑和熔炉。",
                "Level II permits scholars; Basic Ironworking unlocks kilns and furnaces.",
                "Ⅱ에서 학자 배치, 기초 제철로 숯가마와 용광로 해금.");
        // The plank count and level numbers are written into the text, not passed as arguments. If
        // the recipe changes, this string has to be edited in all three languages.
        Entries["tasks.first_furniture_desc"] =
            new Entry(
                "木工从Ⅰ级开放；用4块木板制作一套家具，为Ⅲ级家庭做准备。",
                "Carpenters start at I. Make a furniture set from 4 planks to prepare for level III households.",
                "목수는 Ⅰ부터. 판자 4개로 가구를 만들어 Ⅲ 가구를 준비하세요.");
        // This is the later of the two living.clothing_on writes. It replaces the supply-target
        // wording set in the body of RegisterHouseholdLiving.
        Entries["living.clothing_on"] =
            new Entry(
                "供应等级Ⅱ及以上：家务人员领取衣物并更换磨损衣物。",
                "Supply level II and above: domestic workers collect garments and replace worn clothing.",
                "공급 Ⅱ 이상: 가사 담당이 의복을 조달하고 교체합니다.");
        Entries["workforce.tools_on"] =
            new Entry("已启用", "Enabled", "활성화");
        // graded.upkeep_window, graded.diet and graded.culture take no arguments. The 4-day window
        // and the 25% share are written into the text.
        Entries["graded.upkeep_window"] =
            new Entry(
                "近4日食物、水、住房、保暖和衣物稳定",
                "4 days of stable food, water, shelter, heat and clothing",
                "4일간 식량·물·주거·난방·의복 안정");
        Entries["graded.diet"] =
            new Entry(
                "近4日：两类主食、肉类及蔬菜各达到要求（至少25%）",
                "Last 4 days: two staple families, meat and vegetables each meet 25% shares",
                "최근 4일: 두 주식, 고기, 채소 각각 25%");
        Entries["graded.culture"] =
            new Entry(
                "最近4日消费1册文化读物（每户）",
                "One cultural volume consumed per household over the last 4 days",
                "최근 4일 가구당 문화 서적 1권 소비");
        // Also has no placeholders. The 4-day window and the one-level drop are fixed in the text.
        Entries["graded.current_note"] =
            new Entry(
                "饮食比例按近4日计算；断供连续4日会降一级。升级由你决定。",
                "Food shares use the last 4 days. Four consecutive shortage days lower one level. Upgrade when you choose.",
                "식단은 최근 4일 기준. 4일 연속 부족 시 한 등급 강등. 승급은 직접 선택.");
        // Reward lines are keyed by tier suffix 2 to 4. No reward key is defined for tier 1.
        Entries["graded.reward_2"] =
            new Entry(
                "Ⅱ级：职业能力升至Ⅱ，可编写杂志（需杂志出版科技）。",
                "II: profession ability rises to II; scholars can write magazines after Magazine Publishing.",
                "Ⅱ: 직업 능력 Ⅱ. 잡지 출판 연구 후 잡지 집필 가능.");
        Entries["graded.reward_3"] =
            new Entry(
                "Ⅲ级：可制作文化读物、执行高级研究和工艺。",
                "III: cultural volumes, advanced research and crafts.",
                "Ⅲ: 문화 서적과 고급 연구·제작.");
        Entries["graded.reward_4"] =
            new Entry(
                "Ⅳ级：高端职业能力达到Ⅳ，劳动效率最多提升35%。",
                "IV: advanced professions reach IV, with up to 35% labor efficiency bonus.",
                "Ⅳ: 고급 직업 능력 Ⅳ, 노동 효율 최대 35% 증가.");

        // culture.item names the product, and culture.recipe names the action that makes it.
        Entries["culture.item"] =
            new Entry(
                "文化读物", "Cultural Volume", "문화 서적");
        Entries["culture.recipe"] =
            new Entry(
                "编写文化读物", "Write Cultural Volume", "문화 서적 집필");
        // Replaces the member-help text written in RegisterHouseholdLiving, because this method
        // runs after that body.
        Entries["living.member_help"] = new Entry(
            "可在劳动力窗口调整各职业人数。Ⅰ级家庭就能安排学者。居民的职业能力随家庭等级提高，各职业有各自的上限。",
            "Use the workforce window to reassign residents. Even level I households can provide scholars. A resident’s skill rises with household level, up to the limit for that job.",
            "노동력 창에서 직업별 인원을 조정하세요. Ⅰ등급 가구에서도 학자를 배정할 수 있습니다. 숙련도는 가구 등급과 함께 오르며 직업마다 상한이 있습니다.");
        // Replaces the rules text written in RegisterHouseholdLiving. This version adds the tier
        // IV reading requirement.
        Entries["living.rules"] = new Entry(
            "Ⅰ级为起始等级。升Ⅱ级前，连续4天供足食物、水、住房、取暖和衣物。Ⅲ级还需要两类主食、肉菜和家具；Ⅳ级每户每4天还要读一册文化读物。达标后可手动升级，连续断供4天会降级。",
            "Households start at level I. To reach II, provide food, water, shelter, heat and clothing for four days. III also requires two staple foods, meat dishes and furniture. At IV each household reads one book every four days. Upgrade eligible households manually. Four consecutive days of shortages lower their level.",
            "가구는 Ⅰ등급에서 시작합니다. Ⅱ등급이 되려면 나흘간 식량과 물, 집, 난방, 옷이 충분해야 합니다. Ⅲ등급에는 두 종류의 주식과 고기 요리, 가구가 더 필요합니다. Ⅳ등급에는 가구마다 나흘에 교양서 한 권이 필요합니다. 조건을 채우면 직접 승급시키세요. 나흘 연속 공급이 부족하면 등급이 내려갑니다.");
        // Replaces the furniture.function text set in RegisterHouseholdLiving. This later version
        // says carpenters start at level I.
        Entries["furniture.function"] = new Entry(
            "4木板→1套家具，120木工劳动分钟。木工从Ⅰ级开放；Ⅲ级家庭每三人需要一套，家务人员搬回家使用。",
            "4 planks to one furniture set, 120 labor minutes. Carpenters start at I; level III households need one set per three residents, delivered home.",
            "판자 4개로 가구 1세트, 노동 120분. 목수는 Ⅰ부터. Ⅲ 가구 3명당 1세트.");
        Entries["tools.item"] = new Entry("工具", "Tools", "도구");

        // The field's selection card: {0} crop, {1} tilled and {2} all cells, {3} sown cells, {4}
        // the field's state, {5} its priority and {6} the farmers working it.
        Entries["farm.zone.details"] = new Entry(
            "作物：{0}\n已整地 {1}/{2} · 已播种 {3}\n{4} · 优先级：{5} · 农夫 {6}人",
            "Crop: {0}\nTilled {1}/{2} · Sown {3}\n{4} · Priority: {5} · Farmers: {6}",
            "작물: {0}\n정리 {1}/{2} · 파종 {3}\n{4} · 우선순위: {5} · 농부 {6}명");
        // These two state captions take no arguments. They are complete phrases in all three
        // languages.
        Entries["farm.zone.preparing"] = new Entry("整地中", "Preparing the soil", "땅 고르는 중");
        Entries["farm.zone.working"] = new Entry("耕作中", "Under cultivation", "경작 중");
        Entries["farm.zone.plan"] = new Entry("规划农田", "Plan field", "밭 계획");
        Entries["farm.zone.pause"] = new Entry("暂停耕作", "Pause farming", "농사 중지");
        Entries["farm.zone.resume"] = new Entry("继续耕作", "Resume farming", "농사 재개");
        Entries["farm.zone.remove"] = new Entry("移除农田", "Remove field", "밭 제거");
        // {0} yield, {1} produce, {2} growing days, {3} suggested farmers.
        Entries["farm.zone.forecast"] = new Entry(
            "预计每季收获 {0} 份{1} · 生长约 {2} 天 · 建议农夫 {3} 人",
            "Expected harvest: {0} {1} a season · about {2} days to grow · suggested farmers: {3}",
            "예상 수확: 계절마다 {1} {0}개 · 생장 약 {2}일 · 권장 농부 {3}명");
        // Takes no arguments, so it can be shown while no crop is chosen and the forecast values
        // do not exist.
        Entries["farm.zone.forecast_unavailable"] = new Entry(
            "选择作物后显示收成预估。", "Choose a crop to see the harvest forecast.", "작물을 고르면 수확 예상이 표시됩니다.");
        // {0} average growth in percent, {1} plots needing water, {2} plots ready, {3} produce
        // expected, {4} seeds missing for the planned cells.
        Entries["farm.season.details"] = new Entry(
            "平均生长 {0}% · 待浇水 {1} · 可收获 {2}\n预计收成 {3} · 缺少种子 {4}",
            "Average growth {0}% · Need water: {1} · Ready: {2}\nExpected produce: {3} · Seeds short: {4}",
            "평균 생장 {0}% · 물 필요 {1} · 수확 가능 {2}\n예상 수확물 {3} · 부족한 씨앗 {4}");
        // {0} is the name of the crop now growing.
        Entries["farm.season.planted"] = new Entry("田中作物：{0}", "Growing: {0}", "재배 중: {0}");
        Entries["farm.season.spring"] = new Entry(
            "春季：整地播种，并保持浇水。", "Spring: till and sow, then keep the crop watered.", "봄: 땅을 고르고 파종한 뒤 물을 계속 주세요.");
        // The spring, autumn-end, legacy and winter hints are plain sentences with no
        // placeholders.
        Entries["farm.season.rush"] = new Entry(
            "秋季将尽：入冬前收完作物，否则会枯萎。", "Autumn is ending: harvest before winter or the crop withers.", "가을이 끝나갑니다. 겨울 전에 거두지 않으면 작물이 시듭니다.");
        Entries["farm.season.legacy"] = new Entry(
            "旧存档的作物受保护，可留到今年秋收。", "Crops from an older save are protected until this year's harvest.", "이전 저장의 작물은 올해 수확까지 보호됩니다.");
        Entries["season.winter_hint"] = new Entry(
            "冬季：田地休耕，等待春季播种。", "Winter: the fields rest until spring sowing.", "겨울: 봄 파종까지 밭을 쉬게 합니다.");
        Entries["farm.plan.expand"] = new Entry("扩大农田", "Expand field", "밭 넓히기");
        Entries["farm.plan.shrink"] = new Entry("缩小农田", "Shrink field", "밭 줄이기");
        Entries["farm.plan.choose"] = new Entry("选择要种的作物", "Choose a crop to plant", "심을 작물을 고르세요");
        // {0} is the crop name and {1} its seed count in store. For example, "Barley" and 0 gives
        // "Barley (seeds: 0)".
        Entries["farm.plan.crop"] = new Entry("{0}（种子 {1}）", "{0} (seeds: {1})", "{0} (씨앗 {1})");
        Entries["farm.plan.no_seed"] = new Entry(
            "仓库里没有这种种子；收获会带回种子。", "No seeds of this crop in store; harvests bring seeds back.", "창고에 이 작물의 씨앗이 없습니다. 수확하면 씨앗이 돌아옵니다.");
        Entries["farm.plan.drag"] = new Entry(
            "按住左键拖动框选区域 · 右键或Esc取消", "Hold the left button and drag over the ground · Right-click or Esc cancels", "왼쪽 버튼을 누른 채 땅을 드래그 · 우클릭 또는 Esc로 취소");
        // {0} is the number of planned cells that were kept because they still hold crops.
        Entries["farm.plan.protected"] = new Entry(
            "{0}格仍有作物，已保留。", "{0} cells still hold crops and were kept.", "작물이 있는 {0}칸은 남겼습니다.");
        Entries["wild.retired_short"] = new Entry("已停用", "Retired", "폐지됨");
    }

    /// <summary>
    /// Registers household requirement and living text in a fixed order: the tutorial helper first,
    /// then this body, then RegisterManualHouseholds and RegisterGradedLabor. Keys that this body
    /// shares with RegisterGradedLabor end up with RegisterGradedLabor's text.
    /// </summary>
    private static void RegisterHouseholdLiving()
    {
        // Runs before every assignment in this body.
        RegisterHouseholdTutorial();
        // {0} is the days recorded so far and {1} the days required.
        Entries["requirements.history"] =
            new Entry("完整饮食记录  {0}/{1}天", "Full meal history  {0}/{1} days",
                      "전체 식사 기록  {0}/{1}일");
        Entries["requirements.meals"] =
            new Entry("每天足额供餐  {0}/{1}", "Full meals each day  {0}/{1}",
                      "기간 내 매일 충분한 식사  {0}/{1}");
        // {0} is a count checked against a fixed 2 in the text. A household with one staple family
        // at 30% and another at 10% would show 1/2.
        Entries["requirements.staples"] =
            new Entry("两类主食各占至少25%  {0}/2类", "Two staple families, each at least 25%  {0}/2",
                      "주식 두 종류 각 25% 이상  {0}/2");
        // housing, heat and clothes take no arguments. They read as pass-or-fail conditions.
        Entries["requirements.housing"] =
            new Entry("每天正常居住", "Suitable housing each day", "기간 내 매일 유효한 주거와 재택");
        Entries["requirements.heat"] =
            new Entry("每天满足供暖", "Heating covered each day", "기간 내 매일 난방 충족");
        Entries["requirements.clothes"] =
            new Entry("每天每人有衣物", "Clothing for everyone each day", "기간 내 매일 전원 의복 충족");
        // {0} is a bare percentage for the meat share, and the text adds the percent sign. The
        // vegetables key below works the same way.
        Entries["requirements.meat"] =
            new Entry("肉类占比至少25%  {0}%", "Meat share at least 25%  {0}%",
                      "고기 비율 25% 이상  {0}%");
        Entries["requirements.vegetables"] =
            new Entry("蔬菜占比至少25%  {0}%", "Vegetable share at least 25%  {0}%",
                      "채소 비율 25% 이상  {0}%");
        // {0} is the furniture sets on hand and {1} the sets required.
        Entries["requirements.furniture"] =
            new Entry("每天家具足额（现有 {0}/{1}）", "Furniture covered each day (now {0}/{1})",
                      "기간 내 매일 가구 충족 (현재 {0}/{1})");
        // {0} is the target level, {1} the consecutive qualifying days so far and {2} the days
        // required. For example, 3, 2 and 8 gives "Consecutive qualifying days for level 3  2/8".
        Entries["requirements.qualify"] =
            new Entry("升至{0}级连续达标  {1}/{2}天", "Consecutive qualifying days for level {0}  {1}/{2}",
                      "{0}등급 연속 충족  {1}/{2}일");
        Entries["requirements.household_note"] =
            new Entry("按最近4个已结算日判断，逐级晋升；断供宽限4日。",
                      "Uses the last 4 completed days. Levels advance one at a time; shortage grace is 4 days.",
                      "최근 완료된 4일 기준. 한 단계씩 승급하며 부족 유예는 4일입니다.");
        // {0} is the current promotion level and {1} the level required.
        Entries["requirements.unit_level"] =
            new Entry(
                "兵种晋升等级  {0}/{1}",
                "Promotion level  {0}/{1}",
                "병종 승급 레벨  {0}/{1}");
        // {0} is checked against a fixed 1 in the text, so it reads as met only once at least one
        // resident can be recruited.
        Entries["requirements.idle"] =
            new Entry(
                "可征召居民  {0}/1",
                "Available recruit  {0}/1",
                "모집 가능한 주민  {0}/1");
        Entries["household.delivery.housework"] =
            new Entry(
                "在家做饭、照料家庭", "Cooking and caring for the household",
                "집에서 요리와 가사");
        Entries["household.delivery.rest"] =
            new Entry(
                "回家休息", "Resting at home", "집에서 휴식");
        // {0} is the days left. The Korean text shortens the clause that limits this to the
        // original skilled role.
        Entries["living.legacy"] =
            new Entry("旧职业过渡余 {0} 日，仅保留原高级职业资格", "Legacy job grace: {0} days, original skilled role only",
                      "기존 전문 직업 유예 {0}일");
        Entries["furniture.item"] =
            new Entry("家庭家具", "Household Furniture", "가구 세트");
        Entries["furniture.workshop"] =
            new Entry("木工作坊", "Carpenter Workshop", "목공 작업장");
        Entries["furniture.recipe"] =
            new Entry("制作家庭家具", "Make Household Furniture", "가구 세트 제작");
        Entries["furniture.description"] =
            new Entry("制作供高级家庭使用的家具。", "Build furniture for advanced households.",
                      "고급 가구 생활을 위한 가구를 만듭니다.");
        // RegisterGradedLabor writes this key again later, so this text is replaced by the time
        // RegisterHouseholdLiving returns.
        Entries["furniture.function"] = new Entry(
            "4木板→1套家具，120木工劳动分钟。木工需要Ⅱ级家庭。家务人员搬回家后使用，Ⅲ级家庭每三人需要一套。",
            "4 planks to 1 furniture set, 120 carpenter labor minutes. Requires a level II household carpenter. Domestic workers deliver one set per three residents for level III.",
            "판자 4개로 가구 1세트, 목수 노동 120분. Ⅱ 가구 목수가 필요하며 가사 담당이 집으로 운반합니다. Ⅲ 가구는 3명당 1세트가 필요합니다.");
        Entries["living.paused"] = new Entry(
            "家庭生活等级不足，职业暂停", "Job paused: household living level too low",
            "가구 등급 부족으로 작업 중지");
        // RegisterGradedLabor later points this key at growth.household_research_help, so this
        // text does not remain after registration. The same applies to the military tutorial key
        // below.
        Entries["tutorial.brandt.research_intro"] = new Entry(
            "先把一户的供应目标设为Ⅱ：两类主食、衣物和稳定供水供暖。Ⅱ级家庭可安排木工制作家具；加入肉食与家具培养Ⅲ级家庭，才能安排学者研究。这条路线不需要先研究或买铁。",
            "Set a household target to II: two staple foods, clothing, water and heat. A level II carpenter makes furniture. Add meat and furniture to raise a level III household and appoint a scholar. No prior research or iron is needed.",
            "가구 목표를 Ⅱ로 설정하세요. 두 주식, 의복, 물과 난방이 필요합니다. Ⅱ 목수가 가구를 만들고 고기를 더해 Ⅲ로 올리면 학자를 배치할 수 있습니다. 선행 연구나 철은 필요 없습니다.");
        Entries["tutorial.military.research_01"] = new Entry(
            "先培养Ⅲ级家庭：稳定供应两类主食、肉食、衣物和家具，再建书房、分配学者。右上角的基础冶铁研究解锁炭窑和熔炉。Ⅱ级家庭可安排铁匠。",
            "First raise a level III household with diverse staples, meat, clothes and furniture. Build a study and appoint a scholar. Basic Ironworking unlocks kilns and furnaces; smiths require level II households.",
            "다양한 주식, 고기, 의복, 가구로 Ⅲ 가구를 만든 뒤 서재와 학자를 준비하세요. 기초 제철로 숯가마와 용광로를 해금합니다. 대장장이는 Ⅱ가 필요합니다.");
        Entries["living.supply_tab"] =
            new Entry("生活供应", "Living supplies", "생활 공급");
        Entries["living.jobs_tab"] =
            new Entry("成员工作", "Household jobs", "가구 직업");
        Entries["living.member_requirement"] =
            new Entry("需要家庭{0}级；本户当前{1}级。", "Requires household level {0}; this household is level {1}.",
                      "필요 가구 등급 {0}, 현재 등급 {1}.");
        Entries["living.domestic_reserved"] = new Entry(
            "本户家务人员负责取水、食物、燃料与家庭照料，不能安排外出职业。",
            "This resident handles water, food, fuel and domestic care and cannot take an external job.",
            "이 주민은 물·식량·연료와 가사를 담당하여 외부 직업을 맡을 수 없습니다.");
        // RegisterGradedLabor writes living.member_help again later, so this resident-selection
        // text is replaced.
        Entries["living.member_help"] = new Entry(
            "先选左侧成员，再点职业，即可给此人转职；不会调整其他居民。悬浮职业查看真实资格。\nⅡ级可任木工、铁匠，Ⅲ级可任学者。转职保留建筑生产与研究进度；暂停的原职业也可改派。",
            "Select a resident, then a job. Only this resident changes jobs. Hover over a job for actual eligibility.\nLevel II permits carpenters and smiths; III permits scholars. Production and research progress is kept. Paused specialists can be reassigned.",
            "주민을 선택한 뒤 직업을 누르면 해당 주민만 전직합니다. 직업 위에 마우스를 올려 자격을 확인하세요.\nⅡ는 목수·대장장이, Ⅲ는 학자입니다. 생산과 연구 진행도는 유지되며 중지된 전문가도 재배치할 수 있습니다.");
        Entries["living.title"] =
            new Entry("家庭生活", "Household living", "가구 생활");
        // Takes seven arguments: {0} current level, {1} target, {2} and {3} promotion days done
        // and required, {4} shortage days used against a fixed 4, and {5} and {6} furniture sets
        // held and needed. The Chinese and English summaries mention one set per three residents,
        // but {6} is still passed in.
        Entries["living.summary"] = new Entry(
            "生活等级 {0} · 目标 {1}\n晋级积累 {2}/{3}日 · 断供宽限 {4}/4日\n家具 {5}/{6}套（每三人一套）",
            "Level {0} · Target {1}\nPromotion {2}/{3}d · Shortage grace {4}/4d\nFurniture {5}/{6} sets (one per three residents)",
            "생활 등급 {0} · 목표 {1}\n승급 {2}/{3}일 · 공급 유예 {4}/4일\n가구 세트 {5}/{6} (3명당 1세트)");
        // {0} is complete days against a fixed 4, {1} and {2} rations given and needed, {3} a
        // preformatted staple list, {4} the meat percentage without its sign, and {5} the days
        // with housing, heat and clothes met against a fixed 4.
        Entries["living.diet"] =
            new Entry("完整日 {0}/4 · 口粮 {1}/{2}\n主食：{3}\n肉类 {4}% · 住房/供暖/衣物达标 {5}/4日",
                      "Complete days {0}/4 · Rations {1}/{2}\nStaples: {3}\nMeat {4}% · Home/heat/clothes satisfied {5}/4d",
                      "완료 일수 {0}/4 · 식량 {1}/{2}\n주식: {3}\n고기 {4}% · 주거/난방/의복 충족 {5}/4일");
        // Only the target-I wording stays in place. The living.clothing_on text written just after
        // it is replaced when RegisterGradedLabor runs.
        Entries["living.clothing_off"] =
            new Entry("供应目标Ⅰ：不领取新衣；已有和运送中的衣物保留。", "Target I: no new garment pickups; existing and in-transit clothes are kept.", "목표 Ⅰ: 새 의복을 수령하지 않습니다. 기존 및 운반 중 의복은 유지됩니다.");
        Entries["living.clothing_on"] =
            new Entry("供应目标Ⅱ/Ⅲ：家务人员按缺额领取衣物，并补充磨损后的替换。", "Target II/III: domestic workers collect missing garments and replace worn-out clothing.", "목표 Ⅱ/Ⅲ: 가사 담당자가 부족한 의복과 닳은 의복의 대체품을 수령합니다.");
        // RegisterGradedLabor writes living.rules again later, so this detailed two-tier rule text
        // is replaced.
        Entries["living.rules"] =
            new Entry("Ⅱ：近4日足额供餐，两类主食各占至少25%，供水、供暖和每人一件衣物达标；连续达标4日晋级。\nⅢ：另需肉类与蔬菜各占25%，家具每3人一套；连续达标8日晋级。\nⅡ可任铁匠、木工，Ⅲ可任学者。断供4日后降级并暂停高级职业，安排及进度保留。\n目标决定采购偏好，不会立即升级。容量与等级独立；加工同类食物不增加种类，混合干菜不计主食种类。",
                      "II: four days of full rations, two staple families each at least 25%, water, heat and a garment each. Qualify for 4 days.\nIII: also meat and vegetables each 25%, one furniture set per three residents. Qualify for 8 days.\nII permits smiths/carpenters; III permits scholars. Four shortage days cause downgrade and pause skilled jobs, preserving assignments and progress.\nTarget sets supply preferences. Capacity is independent. Processing does not create a food family; mixed dried vegetables are not a staple family.",
                      "Ⅱ: 4일 식량 충족, 두 주식 각각 25%, 물·난방·1인 1벌. 4일 연속 충족.\nⅢ: 고기·채소 각각 25%, 3명당 가구 1세트. 8일 연속 충족.\nⅡ 대장장이·목수, Ⅲ 학자. 공급 부족 4일 후 강등, 직업·진행도 유지.\n목표는 조달 선호도. 정원과 등급은 별개. 가공은 새 주식 종류가 아닙니다.");
        Entries["living.target"] =
            new Entry("供应目标 {0}", "Supply target {0}", "공급 목표 {0}");
        // {0} is working members, {1} paused members and {2} the household level the job needs.
        Entries["living.workforce"] =
            new Entry("工作 {0} · 待资格 {1} · 需家庭{2}级", "Active {0} · Paused {1} · Requires level {2}",
                      "작업 {0} · 대기 {1} · 필요 등급 {2}");
        Entries["village.carpenter"] =
            new Entry("木工", "Carpenter", "목수");
        Entries["resident.work.furniture"] =
            new Entry("制作家具", "Making furniture", "가구 제작");
        // Runs before RegisterGradedLabor, so RegisterGradedLabor can still replace any key that
        // both of them write.
        RegisterManualHouseholds();
        // Runs last, so its writes to any key shared with this method are the ones that remain.
        RegisterGradedLabor();
    }
}
