/*
 * Fills the shared localization table with Chinese, English and Korean text for the lord's edicts,
 * home cooking, village court cases, the siege screen, manual household upgrades, the
 * water-painting tool and dried-meat recipes. Each registration method writes entries into Entries
 * under dotted string keys, and each new Entry takes the three languages in the order Chinese,
 * English, Korean. Many strings are composite-format templates whose placeholders the calling code
 * fills, so each language version of a key uses the same placeholder indices. A few keys are
 * aliases that copy another key's entry when their line runs, so the source key must be written
 * earlier.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers the lordship panel texts through the local helper, which adds the "lordship."
        /// prefix. The mood-event key and the siege keys do not take that prefix, so they are
        /// assigned directly. None of these keys reads another key, so the order of the calls here
        /// does not matter.
        /// </summary>
        private static void RegisterLordship()
        {
            // Local helper that builds the key by prepending "lordship." to the id, so E("title",
            // ...) stores its text under "lordship.title". Any key that must not carry that prefix
            // has to be assigned straight into Entries, as the next statement does.
            void E(string id, string zh, string en, string ko)
            {
                Entries["lordship." + id] = new Entry(zh, en, ko);
            }
            // Set directly because its key sits under "mood.event" rather than "lordship.".
            Entries["mood.event.Judgment"] = new Entry("领主裁决",
                "Lord's judgment", "영주 판결");
            E("no_pantry", "当事家庭没有能收粮的住处。", "A household has no pantry to receive food", "식량을 받을 가정 저장 공간이 없습니다");
            E("title", "领主事务", "Lordship", "영주 업무");
            E("laws", "法令", "Edicts", "칙령");
            E("cooking", "家常菜谱", "Home cooking", "가정 요리");
            E("court", "村民纠纷", "Court", "주민 재판");
            // {0} is filled first and {1} is the household number. With a name and 3, the English
            // reads "<name> (household 3)" and the Korean "<name> (3번 가구)".
            E("party_name", "{0}（第{1}户）", "{0} (household {1})",
                "{0} ({1}번 가구)");
            E("unavailable", "暂不可用", "Unavailable", "지금 실행할 수 없습니다");
            E("locked", "这项法令还不能更换。",
                "The current edict is still within its minimum term",
                "현재 칙령의 최소 시행 기간 중입니다");
            E("no_food", "村库食物不足", "Not enough public food",
                "공공 식량이 부족합니다");
            E("parties_gone", "当事人已离村或去世，此事不再处理。",
                "A party is no longer in the village; case dismissed",
                "당사자가 마을에 없어 사건이 취소되었습니다");
            E("queued", "已更新法令安排", "Edict schedule updated",
                "칙령 일정이 변경되었습니다");
            E("active", "现行", "Active", "시행 중");
            // {0} is the day the queued edict takes effect, so 12 gives "Starts on day 12" and "第
            // 12 天生效".
            E("pending", "第 {0} 天生效", "Starts on day {0}",
                "{0}일에 시행");
            E("enact", "颁布", "Enact", "제정");
            E("cancel_pending", "取消变更", "Cancel change", "변경 취소");
            // {0} is the number of minimum-term days left, so 3 ends the English with "Minimum
            // term remaining: 3 days." The + joins the two literals into one string before any
            // formatting, so where the text is split does not affect the placeholder.
            E("law_rules",
                "每组只能选一项，次日生效。还需执行 {0} 天才能更换。",
                "One edict per group; changes start tomorrow. "
                + "Minimum term remaining: {0} days.",
                "그룹별 칙령은 하나만 적용되며 내일 시행됩니다. 최소 기간 {0}일 남음.");
            // {0} is the count of households that received aid today, so 4 gives "Supported 4
            // households today."
            E("aid_today",
                "今日已补助 {0} 户。全村口粮不足时暂停补助。",
                "Supported {0} households today. Grants pause when "
                + "basic rations are short.",
                "오늘 {0}가구 지원. 기본 배급이 부족하면 지원을 중단합니다.");
            E("home_meal", "家常饭", "Home meal", "가정식");
            // {0} is the dish quality on a scale that tops out at 3, so quality 2 renders as "Dish
            // quality 2/3".
            E("dish_quality",
                "品质 {0}/3。吃完后的心情变化，还要看家庭等级和近期伙食。",
                "Dish quality {0}/3; meal mood depends on household "
                + "level and recent diet.",
                "요리 품질 {0}/3. 식사 기분은 가구 수준과 최근 식단에 따라 달라집니다.");
            E("cooking_rules",
                "各家用当天的口粮做饭，开火后菜式固定。今日菜肴：",
                "Dishes use already-paid family rations. No second food "
                + "bill; the recipe locks when cooking starts. Today's "
                + "meals:",
                "이미 지급한 가정 배급으로 요리를 결정합니다. 추가 차감 없이 조리 시작 시 식단을 고정합니다. 오늘의 식사:");
            E("current", "待裁决", "Pending", "대기 중");
            E("history", "裁决记录", "History", "재판 기록");
            E("no_case", "眼下没有要裁决的事。",
                "No village cases await judgment.",
                "판결을 기다리는 마을 사건이 없습니다.");
            // Five-slot history line. {0} is the day number. The embedded \n puts "{2} / {3} ·
            // {4}" on a second line in each language, so any change to the layout has to be made
            // in all three strings.
            E("record", "第 {0} 天 · {1}\n{2} / {3} · {4}",
                "Day {0} · {1}\n{2} / {3} · {4}",
                "{0}일 · {1}\n{2} / {3} · {4}");
            E("resolved", "已作出裁决", "Judgment carried out",
                "판결이 집행되었습니다");
            // {1}, {2} and {3} use the three-section custom numeric format +0;-0;0, which picks a
            // section by sign: 4 shows as "+4", -2 as "-2" and 0 as "0". This way gains carry an
            // explicit plus sign. {0} has a literal minus in front of it, so the food cost must be
            // passed as a positive amount: 2 reads "Public food -2", while -2 would print "--2".
            E("effects",
                "村库食物 -{0} · 甲方心情 {1:+0;-0;0} · "
                + "乙方心情 {2:+0;-0;0} · 两户关系 {3:+0;-0;0}",
                "Public food -{0} (to their homes) · A mood {1:+0;-0;0} · "
                + "B mood {2:+0;-0;0} · relationship {3:+0;-0;0}",
                "공공 식량 -{0} (가정에 지급) · 갑 기분 {1:+0;-0;0} · "
                + "을 기분 {2:+0;-0;0} · 관계 {3:+0;-0;0}");
            E("new_case", "村民有事请你裁决", "Villagers seek judgment",
                "주민이 판결을 요청합니다");
            // The edict ids further down begin with these group names (work, training, family),
            // and the law_rules text allows one edict per group.
            E("group.work", "工作安排", "Work schedule", "근무 일정");
            E("group.training", "民兵训练", "Militia training", "민병대 훈련");
            E("group.family", "家庭扶助", "Family support", "가정 지원");
            // Each edict has a name key plus a description key formed by appending "_desc" to the
            // same id, for example "lordship.law.work_overtime" and
            // "lordship.law.work_overtime_desc". Recipes and choices below follow the same
            // pairing.
            E("law.work_standard", "正常作息", "Standard hours", "표준 근무");
            E("law.work_standard_desc", "照常开工、收工。",
                "Keep the usual working hours.",
                "평소대로 일하고 퇴근합니다.");
            E("law.work_overtime", "延长劳动", "Overtime", "연장 근무");
            // The two-hour shift is fixed wording in each language, not a placeholder. If the
            // schedule changes, all three strings here and in work_shortday_desc must be edited by
            // hand.
            E("law.work_overtime_desc",
                "每天晚收工2小时。干活更久、休息更少，心情也更容易变差。",
                "Work two hours later each day, leaving less rest and "
                + "more strain.",
                "매일 두 시간 늦게 퇴근합니다. 휴식이 줄고 기분이 나빠지기 쉽습니다.");
            E("law.work_shortday", "提早休息", "Shorter workday",
                "단축 근무");
            E("law.work_shortday_desc",
                "每天提前2小时收工，留更多时间休息。",
                "Finish two hours earlier; less production and more "
                + "time to recover mood.",
                "매일 두 시간 일찍 퇴근하여 생산량 대신 휴식 시간을 늘립니다.");
            E("law.training_standard", "常规训练", "Standard training",
                "기본 훈련");
            // Standard training is worded as a 4-day interval with 2-hour sessions. The intensive
            // description keeps that interval and raises the session to 4 hours, so the two texts
            // must stay consistent with each other.
            E("law.training_standard_desc", "每4天轮训一次，每次2小时。",
                "Train for two hours every four days.",
                "4일마다 두 시간씩 훈련합니다.");
            E("law.training_intensive", "强化训练",
                "Intensive training", "강화 훈련");
            E("law.training_intensive_desc",
                "每次训练4小时，间隔不变。训练更久，也会更晚回去干活。",
                "Train for four hours each session, at the usual "
                + "interval. More practice means more time away from "
                + "work.",
                "훈련 주기는 그대로 두고 한 번에 네 시간씩 훈련합니다. "
                + "더 연습하는 만큼 본업 복귀도 늦어집니다.");
            E("law.family_none", "常规家庭供给",
                "Standard family provision", "일반 가정 배급");
            E("law.family_none_desc",
                "照常领取口粮，不另发育儿补助。",
                "Use existing rations and family conditions without "
                + "an extra grant.",
                "추가 지원 없이 기존 배급과 가정 조건을 적용합니다.");
            E("law.family_support", "生育与育儿扶助",
                "Family growth support", "출산 및 양육 지원");
            // "5 percentage points" is an additive rise: a 10% conception chance becomes 15%, not
            // 10.5%. The Chinese also says grants pause when village rations run short, which
            // lordship.aid_today repeats.
            E("law.family_support_desc",
                "每天给符合条件的家庭多发1份食物。当天领到补助的"
                + "家庭，受孕机会增加5个百分点；仍需空床、供给稳定、"
                + "心情达标。全村口粮不足时暂停。",
                "After basic rations, grant one food per eligible "
                + "household daily. Funded families gain 5 percentage "
                + "points of conception chance, subject to beds, stable "
                + "needs and mood.",
                "기본 배급 충족 후 해당 가구에 매일 식량 하나를 지원합니다. "
                + "지원받은 가구의 임신 확률이 5%p 증가하며 침대, "
                + "안정된 공급과 기분 조건을 유지합니다.");
            // Recipe descriptions state ingredient shares as fractions. With 8 ingredients, "at
            // least half" here means 4 or more strawberries and pumpkins combined.
            E("recipe.root", "家常浓汤", "Homestyle soup", "가정 수프");
            E("recipe.root_desc",
                "以草莓或南瓜为主的浓汤。两者合计至少占食材的一半。",
                "A soup based on strawberries or pumpkin. Together "
                + "they must make up at least half the ingredients.",
                "딸기나 호박을 주재료로 끓인 수프입니다. 두 재료를 합쳐 전체의 절반 이상이어야 합니다.");
            E("recipe.garden", "田园蔬菜汤",
                "Garden soup", "채소 수프");
            // Again with 8 ingredients, three quarters means at least 6 of these four vegetables
            // and fruits combined, drawn from at least two kinds.
            E("recipe.garden_desc",
                "草莓、南瓜、胡萝卜、花椰菜中至少有两种，合计占"
                + "食材的四分之三以上。",
                "Use at least two of strawberries, pumpkin, carrots "
                + "and cauliflower. Together they must make up at least "
                + "three quarters of the ingredients.",
                "딸기, 호박, 당근, 콜리플라워 중 두 종류 이상을 쓰며, 합쳐서 전체 재료의 4분의 3 이상이어야 합니다.");
            E("recipe.milk", "奶香菜泥", "Creamy vegetable mash",
                "우유 채소 퓌레");
            // With 8 ingredients this needs at least 2 milk and at least 4 strawberries and
            // pumpkin, which leaves up to 2 for anything else.
            E("recipe.milk_desc",
                "牛奶拌进煮软的瓜果。牛奶至少占四分之一，草莓、"
                + "南瓜合计至少占一半。",
                "Milk stirred into softened fruit and pumpkin. Use at "
                + "least one quarter milk, and at least one half "
                + "strawberries and pumpkin combined.",
                "무르게 익힌 과일과 호박에 우유를 섞습니다. 우유가 4분의 1 이상, "
                + "딸기와 호박을 합쳐 절반 이상이어야 합니다.");
            E("recipe.meat", "肉蔬炖锅", "Meat and vegetable stew",
                "고기 채소 스튜");
            E("recipe.meat_desc",
                "肉类至少占四分之一；草莓、南瓜、胡萝卜、花椰菜合计"
                + "至少占四分之一。",
                "Use at least one quarter meat, and at least one quarter "
                + "strawberries, pumpkin, carrots and cauliflower "
                + "combined.",
                "고기를 4분의 1 이상 쓰고, 딸기·호박·당근·콜리플라워를 합쳐 4분의 1 이상 넣습니다.");
            // Each case has a title key and a _body template. In the body, {0} and {1} are parties
            // A and B, each on its own labelled line before the story text.
            E("case.food", "口粮分配争执", "Ration dispute", "배급 분쟁");
            E("case.food_body",
                "甲方：{0}\n乙方：{1}\n两户都来求粮，各说自家更缺。"
                + "谁也不肯先退一步，只好请你来分。",
                "A: {0}\nB: {1}\nBoth households ask for food, each "
                + "claiming to need it more. Neither will give way. "
                + "They have come to you to settle it.",
                "갑: {0}\n을: {1}\n두 집 모두 자기네 식량이 더 부족하다며 지원을 청합니다. 어느 쪽도 양보하지 않아 영주를 찾아왔습니다.");
            E("case.noise", "夜间喧闹争执", "Noise dispute",
                "야간 소음 분쟁");
            E("case.noise_body",
                "甲方：{0}\n乙方：{1}\n甲方抱怨邻居入夜后还吵得人睡不着，"
                + "乙方却说不过是一家人说说话。两户为此争了起来。",
                "A: {0}\nB: {1}\nA says the neighbours keep them awake "
                + "after dark. B says it is only the family talking. The "
                + "argument has reached your door.",
                "갑: {0}\n을: {1}\n갑은 밤에 이웃이 시끄러워 잠을 못 잔다고 합니다. "
                + "을은 가족끼리 이야기를 나눴을 뿐이라며 맞섭니다.");
            E("case.work", "加班法令的请愿", "Overtime petition",
                "연장 근무 청원");
            E("case.work_body",
                "甲方：{0}\n乙方：{1}\n甲方说加班后连歇口气的工夫都没有，"
                + "想恢复往常的作息。乙方却怕活做不完，主张继续加班。",
                "A: {0}\nB: {1}\nA asks for the old working hours back, "
                + "saying overtime leaves no time to rest. B fears the "
                + "work will go unfinished and wants to keep the longer "
                + "hours.",
                "갑: {0}\n을: {1}\n갑은 연장 근무로 쉴 틈이 없다며 예전 근무 시간으로 "
                + "돌아가자고 합니다. 을은 일을 다 끝내지 못할까 걱정하며 연장 근무를 계속하자고 합니다.");
            // Choice keys use the same name and _desc pairing. Their wording refers to parties A
            // and B, matching the labels in the case bodies.
            E("choice.aid_both", "两户各补助一份食物",
                "Grant each household one food", "각 가구 식량 하나 지원");
            E("choice.aid_both_desc", "从村库拨粮，两户各领一份。",
                "Pay from public supplies.",
                "공공 비축분으로 지급합니다.");
            E("choice.favor_a", "优先补助甲方",
                "Prioritize A", "갑을 우선 지원");
            E("choice.favor_a_desc", "先给甲方一份，乙方这次不领。",
                "Grant A one food; B receives no extra grant.",
                "갑에게 식량 하나를 지급하며 을은 추가 지원을 받지 않습니다.");
            E("choice.mediate", "劝两户各让一步",
                "Ask both to compromise", "쌍방 타협 요청");
            E("choice.mediate_desc",
                "不发补助。两户都有些不满，但彼此的怨气会少些。",
                "Both are displeased, but tensions ease; no extra supplies.",
                "양측 모두 불쾌하지만 관계가 완화되며 추가 물자는 없습니다.");
            E("choice.warn_b", "要求乙方减少夜间喧闹",
                "Warn B about night noise", "을에게 소음 주의");
            E("choice.warn_b_desc",
                "请乙方夜里轻声些，甲方总算能安心了。",
                "Support A's complaint; B feels blamed.",
                "갑의 항의를 인정하며 을은 비난받았다고 느낍니다.");
            E("choice.support_b", "认可乙方的解释",
                "Accept B's explanation", "을의 설명 수용");
            E("choice.support_b_desc",
                "认定这点声响尚可接受，不要求乙方改变。",
                "A's complaint is not upheld.",
                "갑의 항의는 받아들여지지 않습니다.");
            E("choice.end_overtime", "次日恢复正常作息",
                "Restore standard hours tomorrow", "내일 표준 근무 복귀");
            // The Chinese states a 3-day minimum term while the English and Korean do not give the
            // number. No placeholder carries it, so a different term means editing the text.
            E("choice.end_overtime_desc", "现行法令须先执行满3天。",
                "Queue the edict change, subject to its minimum term.",
                "최소 시행 기간을 지킨 뒤 칙령 변경을 예약합니다.");
            // Food amounts in the choice texts are fixed wording: two food here, one per household
            // for aid_both, and one for A alone under favor_a.
            E("choice.food_support", "补助甲方家庭两份食物",
                "Grant A's household two food", "갑 가구 식량 두 개 지원");
            E("choice.food_support_desc",
                "继续加班，从村库拨两份食物给甲方。",
                "Keep current work hours and fund food support.",
                "근무 시간을 유지하며 공공 비축 식량으로 지원합니다.");
            E("choice.maintain", "维持加班安排", "Maintain overtime",
                "연장 근무 유지");
            E("choice.maintain_desc", "继续加班，先把眼前的活做完。",
                "Keep the immediate production priority.",
                "당장의 생산을 우선합니다.");
            // The village's defence against a scheduled siege, set directly so the keys keep their
            // "siege." prefix. The preparation title takes the day, the threat summary the number
            // of waves and one of the threat texts, the tribute explanation the food in store and
            // the least the orcs accept.
            Entries["siege.preparation_title"] = new Entry("第{0}天：兽人兵临村下", "Day {0}: the orcs besiege the village", "{0}일: 오크가 마을을 포위했습니다");
            // The English threat texts below begin in lower case because they are inserted after
            // "Scouts count {0} waves: ". With 3 waves and the raiders text, the line reads
            // "Scouts count 3 waves: orc raiders only."
            Entries["siege.threat_summary"] = new Entry("斥候回报：敌军分{0}波来袭，{1}", "Scouts count {0} waves: {1}", "정찰병 보고: 적이 {0}차례에 걸쳐 옵니다. {1}");
            Entries["siege.threat_raiders"] = new Entry("只有兽人掠夺者。", "orc raiders only.", "오크 약탈자뿐입니다.");
            Entries["siege.threat_outpost"] = new Entry("前哨的掠夺者，由一名重甲守卫率领。", "outpost raiders led by an armoured guard.", "중갑 경비병이 이끄는 전초기지 약탈자들입니다.");
            Entries["siege.threat_elites"] = new Entry("后几波有重甲守卫压阵。", "raiders, with armoured guards in the later waves.", "후속 공격에 중갑 경비병이 섞여 있습니다.");
            Entries["siege.threat_warlord"] = new Entry("最后一波由兽人督军亲自率领。", "the warlord himself leads the last wave.", "마지막 공격은 오크 군주가 직접 이끕니다.");
            // {0} is the whole food stock and {1} the least the orcs accept. Tribute hands over
            // the entire stock, so with 12 in store and a minimum of 5 the text offers all 12.
            Entries["siege.tribute_explanation"] = new Entry("纳贡：交出仓中全部{0}份食物（至少{1}份），兽人便会退去。也可以派守军出战，保卫家园。", "Tribute: hand over all {0} food in store (at least {1}) and the orcs withdraw. Or send the garrison out to defend the homes.", "공물: 창고의 식량 {0}개를 모두 바치면(최소 {1}개) 오크가 물러갑니다. 아니면 수비대를 내보내 집을 지키세요.");
            Entries["siege.tribute_refused"] = new Entry("兽人督军拒绝任何贡品，村子只能迎战。", "The warlord refuses any tribute. The village must fight.", "오크 군주는 어떤 공물도 거부합니다. 마을은 싸워야 합니다.");
            Entries["siege.tribute_unavailable"] = new Entry("只能在开战前纳贡。", "Tribute can only be paid before the battle.", "공물은 전투 전에만 바칠 수 있습니다.");
            Entries["siege.tribute_need_food"] = new Entry("兽人至少要{0}份食物。", "The orcs want at least {0} food.", "오크는 최소 {0}개의 식량을 요구합니다.");
            Entries["siege.tribute_stock_changed"] = new Entry("库存刚有变动，请再试一次。", "The food stock changed; try again.", "식량 재고가 바뀌었습니다. 다시 시도하세요.");
            Entries["siege.tribute_failed"] = new Entry("纳贡未能记录，食物已退回。", "The tribute could not be recorded; the food was returned.", "공물을 기록하지 못해 식량을 돌려받았습니다.");
            // {0} is the amount of food actually handed over.
            Entries["siege.tribute_result"] = new Entry("交出{0}份食物。兽人收下贡品，撤走了。", "{0} food handed over. The orcs take the tribute and withdraw.", "식량 {0}개를 바쳤습니다. 오크가 공물을 받고 물러갔습니다.");
            Entries["siege.no_habitable_homes"] = new Entry("村里已没有可守的住宅，不战而败。", "No home stands to defend. The village falls without a fight.", "지킬 집이 남아 있지 않아 싸움 없이 패배했습니다.");
            Entries["siege.result_title"] = new Entry("围攻结束", "The siege is over", "포위전 종료");
            // Victory has two result texts: this one says the orcs will return, while
            // result_final_victory says the village is safe for good.
            Entries["siege.result_victory_persistent"] = new Entry("击退了这次进攻。兽人还会重整旗鼓，再来进犯。", "The assault is beaten back. The orcs will gather their strength and come again.", "공격을 물리쳤습니다. 오크는 다시 세력을 모아 쳐들어올 것입니다.");
            Entries["siege.result_final_victory"] = new Entry("督军的大军溃败，村子终于安全了。", "The warlord's host is broken. The village is safe at last.", "군주의 군대가 무너졌습니다. 마침내 마을이 안전해졌습니다.");
            Entries["siege.result_defeat"] = new Entry("防守失败。兽人洗劫了村子，本轮清剿的营地也须重新攻打。", "The defence failed. The orcs plundered the village, and this cycle's cleared camps must be taken again.", "방어에 실패했습니다. 오크가 마을을 약탈했고, 이번 주기에 소탕한 야영지를 다시 공략해야 합니다.");
            Entries["siege.begin_defense"] = new Entry("迎战", "Defend the village", "방어 시작");
            Entries["siege.pay_all_food"] = new Entry("交出全部食物纳贡", "Pay all food as tribute", "식량 전부 공물로 바치기");
            Entries["siege.return_village"] = new Entry("返回村庄", "Return to the village", "마을로 돌아가기");
            Entries["siege.view_village"] = new Entry("查看村庄", "View the village", "마을 둘러보기");
        }

        /// <summary>
        /// Registers text for the water-painting tool and for households that the player upgrades
        /// by hand, then adds alias keys that reuse earlier entries. Each alias line reads its
        /// source key at the moment it runs, so the source must be assigned above it in this
        /// method.
        /// </summary>
        private static void RegisterManualHouseholds()
        {
            Entries["water.open"] = new Entry("水域 / 挖水道", "Water / Dig channels", "수역 / 수로 파기");
            Entries["water.close"] = new Entry("退出水道工具", "Close water tool", "수로 도구 닫기");
            // water.dig and water.fill label the two states of one toggle, and each names the mode
            // currently selected.
            Entries["water.dig"] = new Entry("当前：挖水道（点击切换）", "Dig (click to switch)", "파기 (클릭 전환)");
            Entries["water.fill"] = new Entry("当前：回填（点击切换）", "Fill (click to switch)", "메우기 (클릭 전환)");
            Entries["water.help"] = new Entry("按住左键涂绘水域；右键退出。\n切换回填可恢复陆地。\n水域阻挡行走和建造。", "Hold left click to paint water. Right click to exit.\nSwitch to Fill to restore land.\nWater blocks movement and building.", "좌클릭을 누른 채 수역을 그립니다. 우클릭으로 종료.\n메우기로 전환하면 육지로 복원됩니다.\n수역은 이동과 건설을 막습니다.");
            Entries["water.changed"] = new Entry("水域已更新", "Water updated", "수역 변경됨");
            Entries["water.blocked"] = new Entry("此处无法操作：检查边界、建筑和单位。", "Blocked: check bounds, buildings and units.", "불가: 경계, 건물, 유닛을 확인하세요.");
            // {0} is the household level and {1} the supply happiness out of 100. {2} is the
            // number of consecutive shortage days so far, and {3} the further shortage days before
            // a downgrade.
            Entries["manual.summary"] = new Entry("家庭等级 {0} · 供给幸福度 {1}/100\n连续缺供 {2}日 · 再缺供 {3}日降一级", "Household level {0} · Supply happiness {1}/100\nShortage: {2} days · Downgrade in {3} more shortage days", "가구 등급 {0} · 공급 행복도 {1}/100\n연속 부족 {2}일 · 추가 {3}일 부족 시 한 단계 하락");
            Entries["manual.current"] = new Entry("当前等级的维持需求", "Current upkeep needs", "현재 등급 유지 조건");
            Entries["manual.basic"] = new Entry("足额食物和水、正常住房、供暖", "Full food and water, suitable home and heat", "충분한 식량과 물, 정상 주거와 난방");
            Entries["manual.diet_two"] = new Entry("两类主食各占至少25%", "Two staples, each at least 25%", "주식 두 종류 각각 25% 이상");
            Entries["manual.diet_three"] = new Entry("肉类、蔬菜各占至少25%", "Meat and vegetables, each at least 25%", "고기와 채소 각각 25% 이상");
            Entries["manual.clothing"] = new Entry("每人都有可用衣物", "Usable clothing for every member", "모든 구성원에게 사용 가능한 의복");
            Entries["manual.furniture"] = new Entry("家具足额，每3人1套", "One furniture set per three members", "구성원 3명당 가구 1세트");
            // {0} is the number of delivered sets and {1} the number required. Under the stated
            // rule of one set per three members, a six-member home needs 2 sets.
            Entries["manual.furniture_stock"] = new Entry("已到家家具 {0}/{1}套", "Delivered furniture {0}/{1}", "집에 도착한 가구 {0}/{1}");
            Entries["manual.current_note"] = new Entry("维持情况按最近已结算日显示；Ⅰ级不会再降级。", "Upkeep shows the last completed day; level I cannot downgrade.", "유지는 최근 완료일 기준. Ⅰ등급은 더 내려가지 않습니다.");
            // {0} is the target level of the next upgrade.
            Entries["manual.next"] = new Entry("升至{0}级：以下条件达标后，点击升级", "Level {0}: meet these needs, then click Upgrade", "{0}등급: 조건 충족 후 승급 클릭");
            Entries["manual.food_two"] = new Entry("近4日基础供给稳定，两类主食各占25%", "4 stable days; two staples each at least 25%", "최근 4일 기본 공급 안정, 두 주식 각각 25%");
            Entries["manual.food_three"] = new Entry("近4日基础供给稳定，两类主食、肉菜达标", "4 stable days; two staples, meat and vegetables", "최근 4일 기본 공급 안정, 두 주식과 고기·채소 충족");
            Entries["manual.reward_two"] = new Entry("升级收益：本户成员获得木工、铁匠资格。", "Benefit: this household qualifies for carpenter and blacksmith jobs.", "혜택: 이 가구 구성원의 목수·대장장이 자격.");
            Entries["manual.reward_three"] = new Entry("升级收益：本户成员获得学者资格。", "Benefit: this household qualifies for scholar jobs.", "혜택: 이 가구 구성원의 학자 자격.");
            Entries["manual.cost"] = new Entry("升级后需持续满足新需求；缺供降低幸福度，连续4日缺供降一级。", "New needs continue after upgrading. Shortages reduce happiness; 4 consecutive shortage days lower one level.", "승급 후 새 수요를 유지해야 합니다. 부족 시 행복도 감소, 연속 4일 부족 시 한 단계 하락.");
            Entries["manual.upgrade"] = new Entry("升级家庭", "Upgrade household", "가구 승급");
            Entries["manual.max"] = new Entry("已达最高等级", "Maximum level", "최고 등급");
            Entries["manual.prepare_off"] = new Entry("准备升级物资：关", "Prepare upgrade supplies: OFF", "승급 물자 준비: 끔");
            Entries["manual.prepare_on"] = new Entry("准备升级物资：开", "Prepare upgrade supplies: ON", "승급 물자 준비: 켬");
            // Long guide text whose paragraphs are separated by blank lines (\n\n). The
            // living.rules alias at the end of this method copies this entry, so editing this text
            // changes both keys.
            Entries["growth.supply_guide"] = new Entry("家庭不会自动升级。条件达标后，可选择点击「升级家庭」，也可以保持当前等级。\n\n打开「准备升级物资」，家务人员会按下一级需求准备饮食、衣物和家具；准备本身不会提高生活期待。关闭后仍维持当前等级的日常供应。\n\nⅠ→Ⅱ：近4个完整日足额食物、水、住房和供暖；两类主食各占25%；每人有可用衣物。Ⅱ级开放木工、铁匠。\nⅡ→Ⅲ：同一4日窗口再满足肉、菜各25%；家具已到家，每3人1套。Ⅲ级开放学者。没有额外的4日或8日等待。\n\n农夫采集种源、种第二种主食；裁缝用亚麻或羊毛制衣。木工用4块木板制作家具，商队采购也可。保持仓库、水井到家的路畅通。\n\n升级后每日按当前等级检查生活需求。缺供幸福度每日-20，达标每日+10；连续4日缺供降一级，最低Ⅰ级。高级职业仍受实际等级限制。\n关闭面板继续时间；准备期间可以先做木板和规划作坊。", "Households never upgrade automatically. Meet the needs and click Upgrade, or keep the current level.\n\nPrepare upgrade supplies lets domestic workers stock food, clothing and furniture for the next level. Preparation alone does not raise expectations. Turning it off keeps current-level upkeep.\n\nI to II: 4 full days of food, water, housing and heat; two staples each at least 25%; usable clothing for all. Unlocks carpenters and smiths.\nII to III: the same 4-day window also needs 25% meat and vegetables; delivered furniture, one set per 3 members. Unlocks scholars. No extra 4/8-day wait.\n\nFarmers gather seeds and grow another staple; tailors use flax or wool. Carpenters turn 4 planks into furniture; imports also count. Keep well and warehouse routes open.\n\nUpkeep uses the current level each day. Shortage: happiness -20; satisfied: +10. Four consecutive shortage days lower one level, minimum I. Skilled jobs still require the actual level.\nClose this panel to resume time; prepare planks and workshops while waiting.", "가구는 자동 승급하지 않습니다. 조건 충족 후 승급을 클릭하거나 현재 등급을 유지하세요.\n\n승급 물자 준비를 켜면 가사 담당이 다음 등급의 식단, 의복, 가구를 준비합니다. 준비만으로 생활 기대가 오르지 않습니다. 끄면 현재 등급 공급을 유지합니다.\n\nⅠ→Ⅱ: 4일간 식량, 물, 주거, 난방 충족. 두 주식 각각 25%, 전원 의복. 목수와 대장장이 해금.\nⅡ→Ⅲ: 같은 4일간 고기와 채소 각각 25%, 집에 3명당 가구 1세트. 학자 해금. 추가 4일/8일 대기는 없습니다.\n\n농부는 종자를 채집하고 다른 주식을 재배합니다. 재단사는 아마나 양모로 의복을 만듭니다. 목수는 판자 4개로 가구를 만듭니다. 구매도 가능하며 우물과 창고 길을 확보하세요.\n\n현재 등급을 매일 평가합니다. 부족 시 행복도 -20, 충족 시 +10. 연속 4일 부족 시 한 단계 하락, 최저 Ⅰ. 전문직은 실제 등급이 필요합니다.\n창을 닫아 시간을 진행하고 판자와 작업장을 준비하세요.");
            // Source for the growth.household_target_help alias a few lines down, so it must stay
            // above that line.
            Entries["tasks.household_target_desc"] = new Entry("点击已入住住宅，打开「准备升级物资」。", "Open an occupied home and enable Prepare upgrade supplies.", "입주한 주택에서 승급 물자 준비를 켜세요.");
            Entries["growth.target_objective"] = new Entry("已准备升级或达到Ⅱ级的家庭", "Households preparing an upgrade or already level II", "승급 준비 중이거나 Ⅱ 이상 가구");
            Entries["growth.household_target_hint"] = new Entry("准备不会自动升级，也不会提高幸福度要求。", "Preparation never upgrades or raises expectations by itself.", "준비만으로 승급하거나 생활 기대가 오르지 않습니다.");
            // Copies whatever entry the tasks key holds when this line runs. Moving it above the
            // tasks line, or reassigning the tasks key afterwards, would leave the two keys out of
            // step.
            Entries["growth.household_target_help"] = Entries["tasks.household_target_desc"];
            Entries["growth.household_target_complete"] = new Entry("准备已开启。稳定供给，条件达标后在住宅里点击「升级家庭」。", "Preparation is enabled. Stabilize supplies, then click Upgrade household when ready.", "준비를 켰습니다. 공급을 안정시키고 조건 충족 후 가구 승급을 클릭하세요.");
            Entries["manual.ready"] = new Entry("条件已满足：回住宅点击「升级家庭」。", "Ready: open the home and click Upgrade household.", "준비 완료: 주택에서 가구 승급을 클릭하세요.");
            // {0} is the number of recorded days out of the four needed, so 2 gives "History
            // 2/4d."
            Entries["growth.waiting"] = new Entry("已记录 {0}/4日。\n打开住宅查看缺项与供应指南。", "History {0}/4d.\nOpen the home to check missing needs and the Supply Guide.", "기록 {0}/4일.\n주택에서 부족한 조건과 공급 안내를 확인하세요.");
            Entries["growth.household_level_two_help"] = new Entry("农夫准备两类主食，裁缝用亚麻或羊毛制衣。保持配送道路畅通。近4日供给稳定、衣物到家后，在住宅点击「升级家庭」。准备期间可先在锯木坊做4块木板。", "Grow two staple crops and make flax or wool clothing. Keep delivery paths open. After 4 stable days and clothing delivery, click Upgrade at the home. Prepare 4 sawmill planks while waiting.", "두 주식을 재배하고 아마나 양모 의복을 준비하세요. 배송로를 확보하고 4일 안정 공급과 의복 도착 후 주택에서 승급하세요. 기다리는 동안 판자 4개를 만드세요.");
            // Source for three aliases further down: growth.first_furniture_complete and two
            // tutorial keys. All of them show this same text.
            Entries["growth.household_research_help"] = new Entry("在Ⅱ级住宅开启升级准备。供给肉菜和家具，达标后手动升至Ⅲ，再建书房、安排学者研究基础冶铁。", "Enable preparation at a level II home. Supply meat, vegetables and furniture, click Upgrade to III, then build a study and assign a scholar to Basic Ironworking.", "Ⅱ 주택에서 준비를 켜세요. 고기, 채소, 가구를 공급하고 수동으로 Ⅲ 승급 후 서재와 학자를 준비해 기초 제철을 연구하세요.");
            Entries["tasks.household_research_desc"] = new Entry("准备肉菜与家具，手动升至Ⅲ，再安排学者研究基础冶铁。", "Supply meat and furniture. Upgrade to III, then research Basic Ironworking.", "고기와 가구 준비, Ⅲ 수동 승급 후 기초 제철 연구.");
            Entries["growth.household_research_hint"] = new Entry("条件达标后手动升至Ⅲ，再安排学者。", "Upgrade to III when ready, then appoint a scholar.", "조건 충족 후 Ⅲ 승급, 학자 배치.");
            // To give any of these three keys its own wording, replace its alias line with a new
            // Entry. Changing the source text would change all of them together.
            Entries["growth.first_furniture_complete"] = Entries["growth.household_research_help"];
            Entries["tutorial.brandt.research_intro"] = Entries["growth.household_research_help"];
            Entries["tutorial.military.research_01"] = Entries["growth.household_research_help"];
            // Ties the living rules key to the supply guide entry registered earlier in this
            // method, after which both keys carry the same text.
            Entries["living.rules"] = Entries["growth.supply_guide"];
        }

        /// <summary>
        /// Registers the dried-meat item name, one drying recipe per meat (mutton, chicken, beef,
        /// pork) and a note on preserved meat.
        /// </summary>
        private static void RegisterMeatPreservation()
        {
            Entries["item.ration_dried_meat"] = new Entry("风干肉", "Dried Meat", "말린 고기");
            Entries["recipe.dry_mutton"] = new Entry("风干羊肉", "Dry Mutton", "양고기 말리기");
            Entries["recipe.dry_chicken"] = new Entry("风干鸡肉", "Dry Chicken", "닭고기 말리기");
            Entries["recipe.dry_beef"] = new Entry("风干牛肉", "Dry Beef", "소고기 말리기");
            Entries["recipe.dry_pork"] = new Entry("风干猪肉", "Dry Pork", "돼지고기 말리기");
            // The note says drying keeps the food quantity unchanged yet still counts as meat in a
            // household's diet. This ties it to the 25% meat share in manual.diet_three.
            Entries["food.preserved_meat"] = new Entry("耐储肉食：不增加食物数量，计入家庭肉类饮食。", "Preserves meat without increasing food yield. Counts toward household meat intake.", "수량을 늘리지 않고 고기를 보존합니다. 가정의 육류 섭취로 인정됩니다.");
        }
    }
}
