/*
 * Fills the shared Entries table with Chinese, English and Korean text for three game areas: the
 * household growth tutorial with its resident mood panel, livestock pens and their caravan market,
 * and moving animals between pens. Each of the three private registration methods only writes
 * keyed entries, each built from three strings in the fixed order Chinese, English, Korean, and
 * none of them reads Entries or depends on another having run first. Keys are grouped by dotted
 * prefixes such as tasks., growth., mood., pasture., livestock., sheep., transfer. and
 * resident.work. Many texts carry numbered placeholders that callers fill when formatting. Numbers
 * written into the prose, such as 4 planks or 25% meat, are plain text, so changing one means
 * editing all three languages together.
 */
namespace TopDownActionRPG.Localization;

public static partial class GameLocalization
{
    /// <summary>
    /// Registers the four-step household tutorial (choose a target, reach level II, make furniture,
    /// research at level III) plus the resident mood panel texts. Being private static, it can only
    /// be called from inside GameLocalization, whose other partial files share the same Entries
    /// table.
    /// </summary>
    private static void RegisterHouseholdTutorial()
    {
        // Each tutorial step has a tasks.<step> title and a tasks.<step>_desc body, plus
        // growth.<step>_help and _complete entries further down for all four steps. There is a
        // _hint for three of them (none for household_level_two), while the objective keys use
        // their own shorter names, so renaming a step means tracking each of these by hand.
        Entries["tasks.household_target"] = new("选择第一户成长家庭", "Choose a Household", "성장할 첫 가구 선택");
        Entries["tasks.household_target_desc"] = new("点击已入住的住宅，在生活供应中选择目标Ⅱ。", "Open an occupied home and set its living supply target to II.", "입주한 주택의 생활 공급 목표를 Ⅱ로 설정하세요.");
        Entries["tasks.household_level_two"] = new("培养第一户Ⅱ级家庭", "Our First Level II Household", "첫 Ⅱ등급 가구 육성");
        Entries["tasks.household_level_two_desc"] = new("稳定供应两类主食和衣物。住宅的「供应指南」说明来源与晋级规则。", "Supply two staple foods and clothing. The home's Supply Guide explains sources and promotion.", "두 종류의 주식과 의복을 공급하세요. 주택의 공급 안내에서 획득 방법과 승급 규칙을 확인하세요.");
        Entries["tasks.first_furniture"] = new("准备第一套家具", "Our First Furniture Set", "첫 가구 세트 준비");
        // The furniture cost of 4 planks is literal text in every language; the same figure
        // reappears in household_level_two_help, first_furniture_help,
        // household_level_two_complete and growth.supply_guide, so a cost change touches all of
        // them.
        Entries["tasks.first_furniture_desc"] = new("安排Ⅱ级家庭成员做木工，在木工作坊用4块木板制作家具；也可向商队购买。", "A level II carpenter makes furniture from 4 planks. Caravan purchases also count.", "Ⅱ 가구의 목수를 배치해 목공 작업장에서 판자 4개로 가구를 만들거나 상단에서 구매하세요.");
        Entries["tasks.household_research"] = new("从家庭成长到研究", "From Household to Research", "가구 성장에서 연구로");
        Entries["tasks.household_research_desc"] = new("将目标设为Ⅲ，补充肉食、蔬菜和家具。培养学者，在书房研究基础冶铁。", "Set target III and improve supplies. Raise a scholar to research Basic Ironworking.", "목표 Ⅲ을 설정하고 고기, 채소, 가구를 공급하세요. 학자를 육성해 서재에서 기초 제철을 연구하세요.");
        // The target row counts households aiming at II or higher, which is a different figure
        // from the level rows below it, since a target alone grants no level (see
        // household_target_hint).
        Entries["growth.target_objective"] = new("目标Ⅱ及以上的家庭", "Households targeting II or higher", "목표 Ⅱ 이상 가구");
        Entries["growth.level_two_objective"] = new("实际达到Ⅱ级的家庭", "Households at level II or higher", "실제 Ⅱ등급 이상 가구");
        Entries["growth.level_three_objective"] = new("实际达到Ⅲ级的家庭", "Households at level III", "실제 Ⅲ등급 가구");
        // The count spans three places a furniture set can be, so a set still being carried counts
        // toward the step, matching the wording of first_furniture_help.
        Entries["growth.furniture_objective"] = new("家具（仓库、家中及配送中）", "Furniture (stored, at home or in delivery)", "가구 세트 (창고, 집, 배송 중)");
        Entries["growth.household_target_hint"] = new("目标只改变供应，不会立即升级。", "A supply target does not grant a level immediately.", "공급 목표를 바꿔도 즉시 승급하지 않습니다.");
        Entries["growth.first_furniture_hint"] = new("住宅→成员工作：选择非家务成员安排木工。", "Home > Household jobs: assign a non-domestic member as carpenter.", "주택 > 가구 직업: 가사 담당 외 구성원을 목수로 배치하세요.");
        Entries["growth.household_research_hint"] = new("Ⅲ级解锁学者；完成研究后再建熔炉。", "Level III enables scholars; research comes before the furnace.", "Ⅲ등급에서 학자 해금. 연구 후 용광로를 건설하세요.");
        // {0} and {1} are day counts, each shown against a literal 4, and the \n splits the status
        // from the instruction line; e.g. arguments 2 and 0 give "meal history 2/4d; qualifying
        // 0/4d" in English.
        Entries["growth.waiting"] = new("目标家庭：饮食记录 {0}/4日，连续达标 {1}/4日。\n关闭面板继续时间；可趁此准备木板。", "Target household: meal history {0}/4d; qualifying {1}/4d.\nClose the panel to resume time; prepare planks meanwhile.", "목표 가구: 식사 기록 {0}/4일, 연속 충족 {1}/4일.\n창을 닫아 시간을 진행하고 판자를 준비하세요.");
        Entries["growth.level_two_unlocked"] = new("已开放木工、铁匠资格，向布兰特汇报。", "Carpenter and blacksmith eligibility unlocked. Report to Brandt.", "목수와 대장장이 자격 해금. 브란트에게 보고하세요.");
        Entries["growth.household_target_help"] = new("先集中照顾一户。点击已入住的住宅，选择目标Ⅱ；「供应指南」可随时查看获取方法。设好后回来找我。", "Focus on one household. Open an occupied home and set target II; its Supply Guide is always available. Then report back.", "한 가구부터 돌보세요. 입주한 주택에서 목표 Ⅱ를 설정하고 보고하세요. 공급 안내는 언제든 볼 수 있습니다.");
        // The rule that processing the same crop adds no food type is repeated in
        // growth.supply_guide, so the two texts should change together.
        Entries["growth.household_level_two_help"] = new("农夫采集野生南瓜或其他种源，规划第二种主食；同一种食物加工后仍算同类。裁缝用亚麻或羊毛制衣。保持水井、仓库到家的路畅通。家务人员送达并实际供餐后才计入记录；关闭面板让时间继续。等待时可让伐木工在锯木坊备好4块木板。", "Gather another crop's wild seeds and plan a second staple; processing the same crop does not add a type. A tailor makes clothes from flax or wool. Keep paths from the well and warehouse open. Actual delivered meals count, not warehouse stock. Close the panel to resume time. Meanwhile, have a lumberjack prepare 4 planks at a sawmill.", "다른 야생 종자를 채집해 두 번째 주식을 재배하세요. 같은 작물의 가공품은 같은 종류입니다. 재단사는 아마나 양모로 의복을 만듭니다. 우물과 창고에서 집까지 길을 확보하세요. 실제 배송과 식사만 기록됩니다. 창을 닫고 기다리는 동안 벌목꾼이 제재소에서 판자 4개를 준비하게 하세요.");
        Entries["growth.first_furniture_help"] = new("在Ⅱ级住宅的「成员工作」中选一位非家务成员，安排木工。建木工作坊，开启家庭家具生产，库存目标设为1套；需要4块木板。家具入库即可汇报，运送中或已搬回家也算。商队购买同样有效。", "In a level II home's Household jobs tab, assign a non-domestic member as carpenter. Build a carpenter workshop and enable furniture with stock target 1; it costs 4 planks. Stored, carried or delivered furniture counts. Buying from a caravan also counts.", "Ⅱ 주택의 가구 직업에서 가사 담당 외 구성원을 목수로 배치하세요. 목공 작업장에 가구 생산을 켜고 재고 목표를 1로 설정하세요. 판자 4개가 필요합니다. 창고, 배송 중, 집의 가구 모두 인정되며 상단 구매도 가능합니다.");
        // The 25% meat and vegetable shares and one furniture set per three residents appear only
        // as prose; e.g. by this text a household of six residents would need two furniture sets.
        Entries["growth.household_research_help"] = new("把这户目标提高到Ⅲ，家务人员才会领取家具。保持两类主食、衣物和供暖，再供肉类与蔬菜各至少25%；每三人一套家具。达到Ⅲ后安排学者、建书房，在研究面板选择基础冶铁。完成后向我汇报，再找民兵准备装备。", "Set the household target to III so domestic workers collect furniture. Maintain two staples, clothing and heat; add at least 25% meat and 25% vegetables, with one furniture set per three residents. At level III assign a scholar, build a study and select Basic Ironworking. Report back before preparing military equipment.", "목표를 Ⅲ으로 올려 가구를 배송받으세요. 두 주식, 의복, 난방을 유지하고 고기와 채소를 각각 25% 이상, 3명당 가구 1세트를 공급하세요. Ⅲ에서 학자를 배치하고 서재를 지어 기초 제철을 연구한 뒤 보고하세요.");
        Entries["growth.household_target_complete"] = new("目标设好了。接下来落实食物和衣物，培养第一户Ⅱ级家庭。住宅里的供应指南会帮你逐项准备。", "The target is set. Now supply food and clothing to raise your first level II household. Use the home's Supply Guide to prepare.", "목표가 설정됐습니다. 식량과 의복을 공급해 첫 Ⅱ 가구를 육성하세요. 주택의 공급 안내를 참고하세요.");
        Entries["growth.household_level_two_complete"] = new("这户已经达到Ⅱ级！成员现在有资格做木工和铁匠了。先安排一位木工，用4块木板制作第一套家具。", "This household reached level II! Its members can become carpenters and blacksmiths. Assign a carpenter and make your first furniture set from 4 planks.", "Ⅱ등급에 도달했습니다! 구성원이 목수와 대장장이가 될 수 있습니다. 목수를 배치해 판자 4개로 첫 가구를 만드세요.");
        Entries["growth.first_furniture_complete"] = new("第一套家具准备好了。将供应目标设为Ⅲ，让家务人员把家具送回家，再改善饮食。家庭达到Ⅲ级后，就能培养学者研究基础冶铁。", "Your first furniture set is ready. Set target III to have it delivered home and improve the diet. Level III residents can become scholars and research Basic Ironworking.", "첫 가구가 준비됐습니다. 목표 Ⅲ을 설정해 집으로 배송하고 식단을 개선하세요. Ⅲ 가구에서 학자를 육성해 기초 제철을 연구할 수 있습니다.");
        // Last completion message of the chain; unlike the other _complete texts it names no next
        // household target and points to the militia instead.
        Entries["growth.household_research_complete"] = new("家庭成长带来了新的知识：基础冶铁已经完成，炭窑和熔炉开放。现在去找最初的民兵，开始准备部队装备。", "Household growth has brought new knowledge: Basic Ironworking is complete, unlocking kilns and furnaces. Find the founding militia fighter to prepare equipment.", "가구 성장으로 새로운 지식을 얻었습니다. 기초 제철이 완료되어 숯가마와 용광로가 해금됐습니다. 최초 민병을 찾아 장비를 준비하세요.");
        Entries["growth.guide_toggle"] = new("供应指南 / 返回进度", "Supply Guide / Back to Progress", "공급 안내 / 진행 상황");
        // Multi-paragraph guide built from \n line breaks and \n\n paragraph gaps; the English
        // version uses upper-case headings where the other two use plain lines. Its timing figures
        // (last 4 full days, 4 evaluations in a row, 8 for level III) should stay consistent with
        // the /4 counters in growth.waiting.
        Entries["growth.supply_guide"] = new("第一户Ⅱ级家庭\n选择目标Ⅱ，家务人员才会领取新衣。\n食物：农夫采集野生种源，种植第二种主食；同种作物加工不增加种类。\n衣物：裁缝用亚麻或羊毛制衣；也可向商队购买。\n配送：保持水井、仓库到住宅的道路畅通，食物与衣物必须实际送达。\n时间：每次日结检查近4个完整日，连续4次达标晋级；库存充足不会立即升级。\n关闭面板才能继续时间；等待时可在锯木坊准备4块木板。\n\nⅡ级回报：成员可任木工、铁匠。\n在「成员工作」安排非家务成员做木工；木工作坊用4木板制作1套家具。\n\n下一步：目标Ⅲ会领取家具；补足肉类、蔬菜各25%，维持供给，连续达标8日晋级。\nⅢ级回报：学者在书房研究基础冶铁，开放炭窑和熔炉。", "FIRST LEVEL II HOUSEHOLD\nSet target II so domestic workers collect new clothing.\nFood: gather wild seeds and grow a second staple; processing one crop adds no variety.\nClothing: a tailor uses flax or wool; caravans are another source.\nDelivery: keep paths from well and warehouse to home open. Supplies must arrive.\nTime: each evaluation checks the last 4 full days; pass 4 in a row. Stock alone is not enough.\nClose this panel to resume time; prepare 4 planks at a sawmill while waiting.\n\nLEVEL II: members qualify as carpenters and blacksmiths.\nAssign a non-domestic carpenter in Household jobs; a workshop makes furniture from 4 planks.\n\nNEXT: target III collects furniture. Add 25% meat and 25% vegetables; qualify for 8 consecutive evaluations.\nLEVEL III: scholars research Basic Ironworking in a study, unlocking kilns and furnaces.", "첫 Ⅱ등급 가구\n목표 Ⅱ를 설정하면 가사 담당이 새 의복을 수령합니다.\n식량: 야생 종자를 채집해 두 번째 주식을 재배하세요. 같은 작물의 가공품은 같은 종류입니다.\n의복: 재단사가 아마나 양모로 만듭니다. 상단 구매도 가능합니다.\n배송: 우물과 창고에서 집까지 길을 확보하세요. 실제 도착해야 합니다.\n시간: 4일 식사 기록을 쌓고 연속 4회 조건을 충족해야 합니다. 재고만으로 승급하지 않습니다.\n창을 닫아 시간을 진행하세요. 기다리는 동안 제재소에서 판자 4개를 준비하세요.\n\nⅡ 보상: 목수, 대장장이 자격.\n가구 직업에서 가사 담당 외 구성원을 목수로 배치하세요. 작업장에서 판자 4개로 가구를 만듭니다.\n\n다음: 목표 Ⅲ에서 가구를 배송합니다. 고기와 채소 각각 25%를 공급하고 연속 8회 충족하세요.\nⅢ 보상: 서재의 학자가 기초 제철을 연구해 숯가마와 용광로를 해금합니다.");
        // The resident mood panel. {0} of the baseline is the level mood drifts back to; the work
        // streak {0} is hours with one decimal.
        Entries["mood.baseline"] = new("基准心情 {0}", "Baseline {0}", "기준 기분 {0}");
        // Heading of the mood panel's conditions section, followed by the work streak, help and
        // history entries.
        Entries["mood.current_conditions"] = new("当前状况", "Current conditions", "현재 상태");
        // {0:0.0} is a custom numeric format, so a streak of 2 hours renders as 2.0; the caller
        // has to pass a number, because a string argument would ignore the format.
        Entries["mood.work_streak"] = new("连续工作 {0:0.0} 小时", "Continuous work: {0:0.0} h", "연속 작업 {0:0.0}시간");
        Entries["mood.recovery_help"] = new("心情会逐渐回到基准。用餐、睡眠、休息和愉快的交谈会提升心情；饥饿、口渴、寒冷、无家可归和长时间劳作会降低心情。", "Mood drifts back to the baseline. Meals, sleep, rest and good talks raise it; hunger, thirst, cold, homelessness and long work lower it.", "기분은 점차 기준으로 돌아갑니다. 식사, 수면, 휴식, 즐거운 대화는 기분을 높이고 배고픔, 목마름, 추위, 집 없음, 긴 노동은 낮춥니다.");
        Entries["mood.history"] = new("近期事件", "Recent events", "최근 사건");
        // Text for a history with nothing to list.
        Entries["mood.no_events"] = new("暂无事件。", "No events yet.", "아직 사건이 없습니다.");
        // {0} is the day, {1} the time as 00:00, {2} the event and {3} the signed change.
        Entries["mood.event_row"] = new("第{0}日 {1} · {2} · {3}", "Day {0} {1} · {2} · {3}", "{0}일차 {1} · {2} · {3}");
        // {0} is the household level whose expectations the mood is judged against.
        Entries["mood.expectation"] = new("按{0}级家庭的期望评价", "Judged by level {0} household expectations", "{0}등급 가구 기대치로 평가");
        // The mood.event.* keys end in PascalCase words instead of snake_case, so a caller
        // building the key from a name must reproduce that exact spelling; five event kinds are
        // registered in this method.
        Entries["mood.event.Meal"] = new("用餐", "Meal", "식사");
        Entries["mood.event.Conversation"] = new("交谈", "Conversation", "대화");
        Entries["mood.event.Sleep"] = new("睡了个好觉", "Slept well", "숙면");
        Entries["mood.event.InterruptedSleep"] = new("睡眠被打断", "Sleep interrupted", "수면 방해");
        Entries["mood.event.Achievement"] = new("完成了得意之作", "Work to be proud of", "자랑스러운 작업");
    }

    /// <summary>
    /// Registers pen shelters, livestock work labels, individual animal details, the setup
    /// checklist, the caravan livestock market and the sheep flock panel with its enclosure states.
    /// </summary>
    private static void RegisterLivestockMarket()
    {
        // The coop is chicken-only, while one barn serves a single chosen species per enclosure
        // among sheep, cattle and pigs.
        Entries["pasture.coop_name"] = new("鸡舍", "Chicken Coop", "닭장");
        Entries["pasture.barn_name"] = new("畜棚", "Livestock Barn", "가축 우리");
        Entries["pasture.shelter_description"] = new("建在封闭围场内，围场须有一扇可达的木门。", "Build inside a closed enclosure with a reachable gate.", "울타리가 닫혀 있고 출입문에 접근할 수 있는 우리 안에 지으세요.");
        Entries["pasture.coop_function"] = new("养鸡并收取鸡蛋。", "Raises chickens and provides a place to collect eggs.", "닭을 키우고 달걀을 모을 수 있습니다.");
        Entries["pasture.barn_function"] = new("每个围场可选养羊、牛或猪其中一种。", "Houses sheep, cattle or pigs. Choose one species for each enclosure.", "우리마다 양, 소, 돼지 중 한 종을 선택해 기릅니다.");
        Entries["pasture.blocked_shelter"] = new("木门通不到圈内的鸡舍或畜棚。请清出一条通路。", "The gate does not reach the coop or barn. Clear a path inside the enclosure.", "문에서 닭장이나 가축 우리에 갈 수 없습니다. 내부 통로를 비우세요.");
        // Labels for residents doing livestock work.
        Entries["resident.work.shear"] = new("剪羊毛", "Shearing", "양털 깎기");
        Entries["resident.work.milk"] = new("挤奶", "Milking", "착유");
        Entries["resident.work.eggs"] = new("收鸡蛋", "Collecting eggs", "달걀 수집");
        Entries["resident.work.pig_feed"] = new("送食育肥", "Delivering feed", "사료 배달");
        Entries["resident.work.feed_pickup"] = new("领取饲料", "Collecting feed", "사료 수령");
        Entries["resident.work.slaughter"] = new("处理家畜", "Butchering livestock", "가축 도축");
        Entries["resident.work.lead"] = new("带领转栏", "Leading livestock", "가축 이동");
        Entries["resident.work.animal_greet"] = new("接近家畜", "Approaching livestock", "가축에 접근");
        Entries["resident.work.animal_idle"] = new("自主活动", "Roaming", "자율 활동");
        // Sex labels for the individual animal panel; transfer.female and transfer.male hold
        // shorter Chinese forms of the same words.
        Entries["livestock.female"] = new("母畜", "Female", "암컷");
        Entries["livestock.male"] = new("公畜", "Male", "수컷");
        // Placeholders are out of textual order in every language: {5} (activity) is printed
        // before {3} (work) and {4} (products), so arguments must be passed by index meaning, not
        // display position.
        Entries["livestock.individual"] = new("日龄 {0} · {1}日成年 · {2}\n活动：{5}\n关联工作：{3}\n产物：{4}", "Age {0} days · Mature at {1} · {2}\nActivity: {5}\nWork: {3}\nProducts: {4}", "나이 {0}일 · {1}일에 성체 · {2}\n활동: {5}\n작업: {3}\n생산: {4}");
        // Ten activity states; as with mood events, the suffix is PascalCase and must match the
        // name the caller supplies.
        Entries["livestock.activity.Idle"] = new("停留", "Idle", "대기");
        Entries["livestock.activity.Walk"] = new("慢走", "Walking", "걷기");
        Entries["livestock.activity.Run"] = new("逃跑", "Fleeing", "도망");
        Entries["livestock.activity.Graze"] = new("进食", "Grazing / eating", "먹는 중");
        Entries["livestock.activity.Alert"] = new("警觉", "Alert", "경계");
        Entries["livestock.activity.Rest"] = new("休息", "Resting", "휴식");
        Entries["livestock.activity.Hurt"] = new("受惊", "Startled", "놀람");
        Entries["livestock.activity.Dead"] = new("倒地", "Dead", "죽음");
        Entries["livestock.activity.Tended"] = new("配合牧工", "Being tended", "돌봄 받는 중");
        Entries["livestock.activity.Follow"] = new("跟随牧工", "Following shepherd", "목축가 따라가기");
        // product_wait covers both animals still maturing and animals with no recurring product,
        // so it does not tell the two apart.
        Entries["livestock.product_ready"] = new("可收取", "Ready to collect", "수확 가능");
        Entries["livestock.product_wait"] = new("尚未成熟或没有定期产物", "Not ready or no recurring product", "아직 준비되지 않았거나 정기 생산물 없음");
        // {3} is printed before a literal percent sign, so it must already be on a 0–100 scale: a
        // current animal halfway done passes 50, not 0.5. {1}/{2} count whole animals of the batch
        // and {0} heads the line.
        Entries["livestock.batch_progress"] = new("当前{0}：已完成 {1}/{2} 只，本只 {3}%（现场掉落后搬运）", "{0}: {1}/{2} animals completed, current {3}% (ground output is hauled)", "{0}: {1}/{2}마리 완료, 현재 {3}% (생산물은 현장에서 운반)");
        // Setup checklist rows; setup_grass shows usable grass cells {0} against {1} for one male
        // and one female.
        Entries["livestock.setup_research"] = new("已研究「家畜饲养」", "Animal Husbandry researched", "가축 사육 연구 완료");
        Entries["livestock.setup_enclosure"] = new("围栏闭合，木门连接仓库与圈内", "Closed fence with an accessible gate to the warehouse", "울타리가 닫히고 문이 창고와 내부에 연결됨");
        Entries["livestock.setup_grass"] = new("可用草地 {0}/{1} 格（养一公一母）", "Usable grass {0}/{1} cells for a breeding pair", "암수 한 쌍의 풀밭 {0}/{1}칸");
        Entries["livestock.setup_animals"] = new("已有动物（在商队到访时购买）", "Animals present (buy from a visiting caravan)", "가축 보유 (방문 상단에서 구매)");
        Entries["livestock.setup_help"] = new("牛羊的栏内空间和牧草分开计算。圈内草不足时，可以开启圈外放牧并安排牧工。缺食会影响成长、产出和繁殖。", "Pen space and food are separate for sheep and cattle. Enable outside grazing and assign shepherds when grass is scarce. Underfeeding affects growth, output and breeding.", "양과 소의 공간과 먹이는 별도로 계산됩니다. 풀이 부족하면 외부 방목을 허용하고 목축가를 배정하세요. 먹이 부족은 성장, 생산, 번식에 영향을 줍니다.");
        // These three messages separate access problems: no finished warehouse to route to, a gate
        // whose outside cannot reach the warehouse, and a sign inside the pen cut off from the
        // gate.
        Entries["pasture.no_warehouse"] = new("需要一座已完工的仓库，以确认进出通路。", "Complete a warehouse to establish an access route.", "출입 경로를 확인하려면 창고를 완공하세요.");
        Entries["pasture.disconnected_gate"] = new("门内外可通行，但门外与仓库不连通；请清理障碍或换一侧开门。", "The gate is clear, but its outside is disconnected from the warehouse. Clear a route or move the gate.", "문 안팎은 통행 가능하지만 창고와 연결되지 않았습니다. 길을 뚫거나 문을 옮기세요.");
        Entries["pasture.blocked_sign"] = new("圈内指示牌与木门之间不通，请清理圈内障碍。", "The sign is disconnected from the gate; clear obstacles inside the pen.", "우리 안 표지판이 문과 연결되지 않았습니다. 내부 장애물을 치우세요.");
        Entries["livestock.market_title"] = new("商会购买牲畜", "Buy Livestock", "가축 구매");
        // Reasons a purchase is unavailable: no caravan, no fitting pen, that sex sold out, too
        // little space counting transfer reservations, or too few coins.
        Entries["livestock.market_absent"] = new("等待可交易的商队到访", "Wait for a trading caravan", "거래 가능한 상단을 기다리세요");
        Entries["livestock.market_pen"] = new("需要已完工、同物种且围栏有效的畜栏", "A completed, enclosed pen of this species is required", "같은 종의 완공된 유효한 우리가 필요합니다");
        Entries["livestock.market_sold_out"] = new("本趟商队该性别牲畜已售罄", "This caravan has sold out of that sex", "이번 상단의 해당 성별 가축이 품절되었습니다");
        Entries["livestock.market_space"] = new("畜栏空位不足（含转栏预留）", "Not enough pen space, including transfer reservations", "이동 예약을 포함해 우리 공간이 부족합니다");
        Entries["livestock.market_funds"] = new("金币不足，可先出售物资", "Not enough coins; sell goods first", "금화 부족: 먼저 물자를 판매하세요");
        // {0} and {1} fill the bracketed pair identifying the pen, {2}/{3} are animals held
        // against capacity and {4} is the free space left.
        Entries["livestock.market_target"] = new("收货畜栏（{0}, {1}） · 已养 {2}/{3} · 可用空位 {4}", "Destination ({0}, {1}) · Animals {2}/{3} · Free {4}", "도착 우리 ({0}, {1}) · 가축 {2}/{3} · 여유 {4}");
        // {0} and {1} are the adult females and males this caravan still offers.
        Entries["livestock.market_stock"] = new("本趟商队库存：成年母畜 {0} · 成年公畜 {1}", "Caravan stock: adult females {0} · adult males {1}", "상단 재고: 성체 암컷 {0} · 성체 수컷 {1}");
        // Each purchase button takes its coin price as {0}; the pair button shows one total price
        // for both animals.
        Entries["livestock.market_female"] = new("购买母畜 · {0}金币", "Buy female · {0} coins", "암컷 구매 · 금화 {0}");
        Entries["livestock.market_male"] = new("购买公畜 · {0}金币", "Buy male · {0} coins", "수컷 구매 · 금화 {0}");
        Entries["livestock.market_pair"] = new("一公一母 · {0}金币", "Buy pair · {0} coins", "암수 한 쌍 · 금화 {0}");
        // Two-line help: delivery goes straight into the chosen pen without using storage, and
        // only females give eggs or milk.
        Entries["livestock.market_help"] = new("商队到访时付款，直接交付到所选畜栏，不占仓库空间。\n鸡和牛只有母畜产蛋或奶；繁殖需要一公一母。", "Pay during a caravan visit for delivery into the selected pen. Animals do not enter storage.\nOnly hens and cows give eggs or milk. Breeding needs both sexes.", "상단 방문 중 결제하면 선택한 우리로 즉시 인도됩니다. 창고 공간은 사용하지 않습니다.\n알과 우유는 암컷만 생산하며 번식에는 암수가 필요합니다.");
        Entries["livestock.market_delivered"] = new("购买成功，牲畜已交付畜栏。", "Purchase complete. Animals delivered to the pen.", "구매 완료. 가축을 우리로 인도했습니다.");
        Entries["livestock.market_ready"] = new("可购买", "Available", "구매 가능");
        // Three lines, one per purchase option, each filled by its own argument.
        Entries["livestock.market_availability"] = new("母畜：{0}\n公畜：{1}\n一公一母：{2}", "Female: {0}\nMale: {1}\nPair: {2}", "암컷: {0}\n수컷: {1}\n암수 한 쌍: {2}");
        // Build instructions in two lines: enclosure and shelter first, then buying animals.
        Entries["pasture.build_steps"] = new("围好栅栏并留一扇可达的木门。圈内建鸡舍养鸡，或建畜棚养羊、牛、猪中的一种。\n商队到访时购买牲畜，之后可繁殖或转栏。", "Close the fence and leave a reachable gate. Build a coop for chickens, or a barn for one of sheep, cattle and pigs.\nBuy animals from visiting caravans, then breed or transfer them.", "울타리를 닫고 접근 가능한 문을 두세요. 닭장을 지어 닭을 기르거나 가축 우리에서 양, 소, 돼지 중 한 종을 기르세요.\n방문 상단에서 가축을 구매한 뒤 번식하거나 이동할 수 있습니다.");
        Entries["pasture.sign_function"] = new("管理栏内牲畜。草不够时，可安排牧工带牛羊出栏吃草。", "Manage livestock in an enclosed pen. Space determines housing; actual grazing determines food. Assign shepherds to graze outside when grass is scarce.", "닫힌 우리에서 가축을 관리합니다. 공간은 수용량, 실제 방목은 먹이를 결정합니다. 풀이 부족하면 목축가를 배정하세요.");
        // The sheep flock's panel texts and the enclosure states PastureEnclosure2D reports.
        Entries["sheep.title"] = new("羊群", "Sheep flock", "양 무리");
        Entries["sheep.claim"] = new("接收本地种羊两只（全局仅一次）", "Receive two local breeding sheep (once per campaign)", "번식용 양 두 마리 받기 (캠페인당 1회)");
        // {0} is the number of assigned shepherds.
        Entries["sheep.staff"] = new("牧工 {0} 人", "Shepherds: {0}", "목축가 {0}명");
        Entries["sheep.building"] = new("畜栏尚未完工。", "The pen is not finished yet.", "우리가 아직 완공되지 않았습니다.");
        Entries["sheep.cancel_slaughter"] = new("取消屠宰", "Cancel the slaughter", "도축 취소");
        // Sheep rules are literal numbers; e.g. a pen with one adult pair and one lamb needs 3 × 2
        // = 6 cells of pen space and eats 3 grass cells a day, and slaughtering all three yields 8
        // + 8 + 4 = 20 mutton.
        Entries["pasture.rules"] = new("围栏须闭合、有门且可达；每只羊含幼羊占2格栏内空间。\n每只羊每日吃1格草；幼羊4日成年。成年羊长毛3日后，由牧工剪下2份羊毛。\n一公一母6日产1只幼羊；满栏停止繁殖。\n屠宰：成年羊8份羊肉，幼羊4份。剪毛60劳动分钟，屠宰120。\n围栏损坏或超员时暂停成长和长毛，不补算。只有空栏且无预约时才能换养其他牲畜。", "Closed fence, reachable gate; 2 cells of pen space per sheep, including lambs.\nEach sheep grazes 1 grass cell a day; lambs mature in 4 days. Adults grow wool for 3 days, then a shepherd shears 2 wool.\nA pair breeds one lamb in 6 days with space.\nSlaughter: 8 mutton per adult, 4 per lamb. Shearing: 60 labor minutes; slaughter: 120.\nBroken or crowded pens pause growth and wool, without catch-up. Switch species only in empty, unreserved pens.", "닫힌 울타리와 통행 가능한 문, 양마다 우리 공간 2칸이 필요합니다.\n양은 하루에 풀 1칸을 먹고 새끼는 4일 후 성장합니다. 성체는 3일 동안 털이 자라면 목축가가 양털 2개를 깎습니다.\n암수 한 쌍은 빈자리가 있으면 6일마다 새끼 1마리를 낳습니다.\n도축: 성체 양고기 8, 새끼 4. 털 깎기 60분, 도축 120분.\n울타리가 망가지거나 과밀하면 성장과 털이 멈추며 보충되지 않습니다. 빈 우리에서만 종을 바꿀 수 있습니다.");
        Entries["pasture.open"] = new("围栏未闭合，牲畜会走失。请用栅栏围起草地。", "The fence is not closed. Enclose the ground with fences.", "울타리가 닫히지 않았습니다. 울타리로 땅을 둘러싸세요.");
        // The enclosure messages read as successive checks: no_gate says the fence is already
        // closed and blocked_gate presumes a gate exists, so each text fits only once the
        // conditions before it have passed.
        Entries["pasture.no_gate"] = new("围栏已闭合，但没有木门。请在栅栏上装一扇门。", "The fence is closed but has no gate. Set a pasture gate into it.", "울타리는 닫혔지만 문이 없습니다. 울타리에 문을 다세요.");
        Entries["pasture.blocked_gate"] = new("木门被堵住：门内外都须可以通行。", "The gate is blocked: both its sides must be walkable.", "문이 막혔습니다. 문 안팎이 모두 통행 가능해야 합니다.");
        // Shown when an older pen already manages the same enclosure, so one enclosure has only
        // one managing pen.
        Entries["pasture.duplicate"] = new("此围场已由另一座较早的畜舍管理。", "An older pen already manages this enclosure.", "더 오래된 우리가 이 울타리를 관리합니다.");
        Entries["pasture.no_grass"] = new("围场有效，但圈内没有草。", "The enclosure is sound but holds no grass.", "울타리는 유효하지만 풀이 없습니다.");
        Entries["pasture.valid"] = new("围场有效", "Enclosure ready", "울타리 유효");
        // Matches the rule text: growth, products and breeding pause rather than build up.
        Entries["pasture.overcrowded"] = new("畜栏超员：成长、产出和繁殖暂停。", "Overcrowded: growth, products and breeding are paused.", "과밀: 성장, 생산, 번식이 멈췄습니다.");
        Entries["pasture.paused"] = new("已暂停收取与屠宰", "Collection and slaughter paused", "수확과 도축 일시 정지");
        // Has no placeholder, so it names no amount of hay.
        Entries["pasture.recovery"] = new("旧畜栏的干草正在送回仓库。", "The old pen's hay is going back to the warehouse.", "옛 우리의 건초를 창고로 돌려보내는 중입니다.");
    }

    /// <summary>
    /// Registers the animal transfer panel: selection labels, per-animal travel states, the
    /// destination line and the confirm, queued and rejected results.
    /// </summary>
    private static void RegisterLivestockTransfers()
    {
        Entries["transfer.title"] = new("转移动物", "Transfer animals", "가축 이동");
        // States that a shepherd moves one animal at a time and that cancelling during travel
        // returns it to its source pen.
        Entries["transfer.help"] = new("选择羊和目标畜栏，牧民逐只牵引。途中取消会送回原栏。", "Select sheep and a destination. A shepherd leads one at a time. Cancel during travel to return it.", "양과 목적지를 선택하세요. 목자가 한 마리씩 인도합니다. 이동 중 취소하면 원래 우리로 돌아갑니다.");
        Entries["transfer.female"] = new("母", "Female", "암컷");
        Entries["transfer.male"] = new("公", "Male", "수컷");
        Entries["transfer.adult"] = new("成年", "Adult", "성체");
        Entries["transfer.young"] = new("幼年", "Young", "새끼");
        // Identical in all three languages, so the wording of each animal row comes entirely from
        // its three arguments.
        Entries["transfer.animal"] = new("{0} · {1} · {2}", "{0} · {1} · {2}", "{0} · {1} · {2}");
        // Per-animal transfer states: waiting for a shepherd, moving, returning after a cancel, or
        // destination blocked.
        Entries["transfer.waiting"] = new("等待牧民", "Waiting for shepherd", "목자 대기");
        Entries["transfer.moving"] = new("正在转移", "In transit", "이동 중");
        Entries["transfer.returning"] = new("送回原栏", "Returning", "돌아가는 중");
        Entries["transfer.blocked"] = new("目标受阻", "Destination blocked", "목적지 막힘");
        Entries["transfer.cancel"] = new("取消／送回", "Cancel / return", "취소 / 복귀");
        // {0} is the number of selected animals and {1} the page of the list.
        Entries["transfer.selected"] = new("已选 {0} 只 · 第 {1} 页", "Selected {0} · Page {1}", "선택 {0} · 페이지 {1}");
        // {0} names the destination, {1} and {2} fill the bracketed pair, and {3}/{4} is free
        // space against total; e.g. 4 and 10 show "Free 4/10".
        Entries["transfer.target"] = new("目标 {0}（{1}, {2}）空位 {3}/{4}", "To {0} ({1}, {2}) · Free {3}/{4}", "목적지 {0} ({1}, {2}) · 여유 {3}/{4}");
        Entries["transfer.no_target"] = new("没有其他可用畜栏", "No other pen available", "다른 우리 없음");
        // Confirming reserves destination capacity, which is why market_space counts transfer
        // reservations as taken.
        Entries["transfer.confirm_help"] = new("目标须封闭、有门、可达且空位足够。确认后预约容量。", "Destination needs a closed fence, gate, access and free beds. Confirm to reserve capacity.", "목적지에는 울타리, 문, 통로와 여유 공간이 필요합니다. 확인하면 공간을 예약합니다.");
        Entries["transfer.confirm"] = new("确认转栏", "Confirm transfer", "이동 확인");
        Entries["transfer.queued"] = new("已安排，关闭面板后牧民开始工作。", "Queued. Close this panel to let the shepherd work.", "예약됨. 창을 닫으면 목자가 작업합니다.");
        // Lists four possible causes in one message without saying which one applied.
        Entries["transfer.rejected"] = new("无法安排：检查空位、道路、动物选择或屠宰预约。", "Cannot queue: check space, access, sheep selection or slaughter orders.", "예약 불가: 공간, 통로, 양 선택 또는 도축 예약을 확인하세요.");
    }
}
