/*
 * Fills the shared Entries table with user-facing text for real-time militia battles, household
 * tiers and births, workforce and training, equipment depots, hauling, and farm and well prompts.
 * Each key maps to an Entry built from three strings; the literals show they are Chinese, English
 * and Korean, in that order. RegisterPopulation is one part of the partial GameLocalization class.
 * It writes to Entries and reads it back once to alias one key to another, so that statement's
 * position matters. Many values are composite format strings with numbered placeholders that
 * callers fill, and each language uses the same indices.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Works as a straight run of indexer assignments with no branching, validation or return
        /// value. Keys are plain strings, so nothing here catches a caller's misspelled key or the
        /// same key being set by another registration method.
        /// </summary>
        private static void RegisterPopulation()
        {
            // The melee. keys serve the real-time battle panel: command labels, status lines,
            // outcome messages and the reasons a battle cannot start.
            Entries["melee.orders"] = new Entry("作战指令", "Combat orders", "전투 명령");
            Entries["melee.idle"] = new Entry("当前没有交战。底部“战斗”可管理民兵；测试存档可开始十对十演习。", "No active battle. Use Combat on the bottom bar for militia; test saves also offer 10 vs 10 practice.", "현재 전투가 없습니다. 하단 전투에서 민병을 관리하고 테스트 저장에서 10 대 10 연습을 시작하세요.");
            Entries["melee.engaged"] = new Entry("实景作战中", "In combat", "전투 중");
            // The melee.diagnostic keys name the 10 vs 10 practice mode. melee.diagnostic_only is
            // the text shown when that mode is refused outside test saves.
            Entries["melee.diagnostic"] = new Entry("十对十演习", "10 vs 10 practice", "10 대 10 연습");
            Entries["melee.select_all"] = new Entry("选择全队", "Select all", "전체 선택");
            Entries["melee.hold"] = new Entry("原地防守", "Hold position", "제자리 방어");
            Entries["melee.engage"] = new Entry("自由交战", "Engage", "교전");
            Entries["melee.retreat"] = new Entry("撤退集结", "Withdraw", "철수 집결");
            Entries["melee.pause"] = new Entry("暂停 / 继续", "Pause / resume", "일시정지 / 재개");
            Entries["melee.save"] = new Entry("保存当前战况", "Save battle", "전투 저장");
            Entries["melee.close"] = new Entry("结束演习 / 关闭", "End practice / close", "연습 종료 / 닫기");
            Entries["melee.saved"] = new Entry("战况已保存", "Battle saved", "전투 저장됨");
            Entries["melee.save_failed"] = new Entry("保存失败", "Save failed", "저장 실패");
            // Takes four arguments in index order: allies, enemies, units with blocked routes, and
            // wave number. With 8, 6, 1 and 2, the English reads "Allies 8 · Enemies 6 · Blocked
            // routes 1 · Wave 2". All three languages reference {0} to {3}, so callers must always
            // supply four values.
            Entries["melee.summary"] = new Entry("我方 {0} 人 · 敌方 {1} 人 · 寻路受阻 {2} 人 · 第 {3} 批敌人", "Allies {0} · Enemies {1} · Blocked routes {2} · Wave {3}", "아군 {0} · 적군 {1} · 경로 막힘 {2} · 제 {3} 파");
            Entries["melee.controls"] = new Entry("点击选择，Shift追加；右键集结。未单选时指挥全队。", "Click to select, Shift to add; right-click to move. No individual selection commands all.", "클릭 선택, Shift 추가; 우클릭 이동. 개별 선택이 없으면 전체 명령.");
            Entries["melee.victory"] = new Entry("战斗结束：敌人已被击退，幸存者恢复村庄行动。", "Victory. Survivors resume village duties.", "승리. 생존자가 마을 활동으로 복귀합니다.");
            Entries["melee.withdrawn"] = new Entry("战斗结束：部队已撤回或失去战斗能力。", "Battle ended: withdrawn or unable to fight.", "전투 종료: 철수 또는 전투 불능.");
            Entries["melee.diagnostic_finished"] = new Entry("演习单位已清理；未征召村民、未领用库存装备。", "Practice actors cleared; no residents enlisted or stored equipment issued.", "연습 유닛 정리 완료. 주민 징집이나 창고 장비 지급은 없습니다.");
            Entries["melee.result_rejected"] = new Entry("战果身份校验失败，保留现场等待处理。", "Result identity validation failed; encounter retained.", "결과 신원 검증 실패. 전투 상태를 보존합니다.");
            // The keys from melee.busy to melee.unsupported_weapon are refusal reasons. Each one
            // is a complete sentence with no placeholders, so it can be shown without formatting.
            Entries["melee.busy"] = new Entry("地图尚未就绪，或已有一场交战。", "Map not ready or another encounter is active.", "지도가 준비되지 않았거나 전투 중입니다.");
            Entries["melee.diagnostic_only"] = new Entry("演习仅在测试存档开放。", "Practice is available in test saves only.", "연습은 테스트 저장에서만 가능합니다.");
            Entries["melee.no_ground"] = new Entry("附近没有连通且空闲的集结位置。", "No connected, free deployment positions nearby.", "연결된 빈 집결 위치가 없습니다.");
            Entries["melee.no_defenders"] = new Entry("没有已领装、可出战的部队。", "No equipped troops ready to deploy.", "출전 가능한 무장 부대가 없습니다.");
            Entries["melee.unsupported_weapon"] = new Entry("当前实景战斗支持剑和长枪；其他兵器的旧单位保留原装备，暂不派入。", "This battle supports swords and spears. Other legacy weapons remain equipped but are not deployed here.", "현재 검과 창을 지원합니다. 다른 기존 무기는 보존하며 이 전투에는 배치하지 않습니다.");
            // {0} is the number of reserved beds. The text states that those expected children are
            // kept out of the population and food figures shown elsewhere.
            Entries["population.reserved_beds"] = new Entry("另有 {0} 个床位已为新生儿预约，尚不计入口粮和人口。", "Another {0} beds are reserved for expected children, who are not counted in population or food yet.", "태어날 아이를 위한 침상 {0}개가 예약되며 아직 인구와 식량에는 포함되지 않습니다.");
            Entries["workforce.help"] = new Entry("按家庭等级分配；＋使用本列空闲成人。暂离时显示「安排/到岗」，升降级保留职业。", "+ assigns idle adults in this level. Absent workers show assigned/present. Jobs follow household level.", "+는 해당 등급 유휴 성인을 배치합니다. 이탈 시 배정/출근 표시. 등급이 바뀌어도 직업 유지.");
            Entries["growth.household_research_help"] = new Entry("Ⅰ级家庭即可安排学者，在书房写报纸并研究基础科技。Ⅱ级可在解锁杂志出版后写杂志。", "Level I households can appoint scholars to write newspapers and unlock early technologies. Level II scholars can write magazines after Magazine Publishing.", "Ⅰ등급부터 학자를 배치해 신문으로 기초 기술을 연구합니다. Ⅱ등급은 잡지 출판 연구 후 잡지를 집필합니다.");
            Entries["growth.household_level_two_help"] = new Entry("Ⅰ级只需食物、饮水、住房和保暖，近4日稳定后可手动升Ⅱ。衣物从Ⅱ级开始需要；Ⅰ级已可安排学者。", "Level I needs food, water, shelter and warmth. After four stable days, upgrade manually to II. Clothing begins at II; scholars are available at I.", "Ⅰ등급은 식량, 물, 주거, 보온만 필요합니다. 4일 안정 후 Ⅱ로 수동 승급하며 의복은 Ⅱ부터 필요합니다. 학자는 Ⅰ부터 가능합니다.");
            Entries["growth.household_research_hint"] = new Entry("Ⅰ级即可安排学者写报纸；基础冶铁解锁炭窑和熔炉。", "Level I scholars write newspapers; Basic Ironworking unlocks kilns and furnaces.", "Ⅰ등급 학자가 신문을 집필합니다. 기초 제철은 숯가마와 용광로를 해금합니다.");
            // Multi-line guide split by \n, with a blank line between the tier list and the
            // upgrade and birth rules. The English and Korean shorten the birth paragraph. All
            // three keep the same figures: four days, mood 40, two adults, 25% shares, one
            // furniture set per three residents and one volume per four days. Keep these figures
            // matched across languages when editing.
            Entries["growth.supply_guide"] = new Entry("生育和升级都检查当前家庭等级的需求。\nⅠ：食物、饮水、住房、保暖，不要求衣物。\nⅡ：增加每人可用衣物。\nⅢ：增加两类主食、肉类和蔬菜各25%，每3人一套家具。\nⅣ：每户每4日读一册文化读物。\n\n升级：近4个已结算日满足当前等级需求，手动升一级；新需求在升级后开始。可自愿提前准备下一等级物资。\n生育：夜间满足当前需求，成人平均心情至少40、至少两名成人、有空床，并经过稳定生活与育儿间隔判定。\n连续4日缺供降一级。Ⅰ级学者可写报纸，Ⅱ级在科技解锁后可写杂志。", "Births and upgrades use current-tier needs.\nI: food, water, shelter and warmth; no clothing.\nII: adds usable clothing for everyone.\nIII: adds two staples, meat and vegetables at 25% each, plus furniture per three residents.\nIV: adds one cultural volume per household every four days.\n\nUpgrade manually after four completed days meeting the current tier; new needs start afterwards. Preparing future supplies is optional.\nBirths also need adult mood at least 40, two adults, a spare bed, stable nights and the birth interval. Four shortage days lower one level. Level I scholars write newspapers; II can write unlocked magazines.", "출생과 승급은 현재 가구 등급의 수요를 확인합니다.\nⅠ: 식량, 물, 주거, 보온. 의복 불필요.\nⅡ: 모든 구성원의 의복 추가.\nⅢ: 두 주식, 고기, 채소 각각 25%, 3명당 가구 1세트 추가.\nⅣ: 가구당 4일마다 문화 서적 1권 추가.\n\n현재 등급을 4일 충족 후 수동 승급합니다. 새 수요는 승급 후 시작하며 미리 준비할 수 있습니다.\n출생은 성인 기분 40 이상, 성인 2명, 빈 침상, 안정된 밤과 양육 간격도 필요합니다. 4일 부족 시 강등. Ⅰ 학자는 신문, Ⅱ는 해금된 잡지를 집필합니다.");
            // Reuses the Entry stored under growth.supply_guide at this point, so this line must
            // stay after that assignment. If the guide key is reassigned later, living.rules keeps
            // the value read here.
            Entries["living.rules"] = Entries["growth.supply_guide"];
            // {0} is the current level. With 2, the English reads "Current level 2 needs met over
            // four days".
            Entries["manual.upgrade_current"] = new Entry("近4日满足当前{0}级需求", "Current level {0} needs met over four days", "현재 {0}등급 수요를 4일 충족");
            // {0} is a level and {1} is free text. Given 3 and the living.needs_3 English, it
            // reads "After upgrading to 3: Adds diverse staples, meat, vegetables and furniture".
            Entries["manual.future"] = new Entry("升至{0}级后：{1}", "After upgrading to {0}: {1}", "{0}등급 승급 후: {1}");
            // The suffixes 1 to 4 follow the tier number. The first entry lists the base needs,
            // and each later entry phrases only what that tier adds.
            Entries["living.needs_1"] = new Entry("食物、饮水、住房、保暖", "Food, water, shelter and warmth", "식량, 물, 주거, 보온");
            Entries["living.needs_2"] = new Entry("新增每人可用衣物", "Adds usable clothing for everyone", "모든 구성원의 의복 추가");
            Entries["living.needs_3"] = new Entry("新增多样主食、肉菜及家具", "Adds diverse staples, meat, vegetables and furniture", "다양한 주식, 고기, 채소, 가구 추가");
            Entries["living.needs_4"] = new Entry("增加文化读物需求", "Adds cultural reading", "문화 서적 추가");
            Entries["time.night_speed"] = new Entry("夜间8倍速", "Night speed 8x", "야간 8배속");
            // The window from 21:00 to 07:00, the return to 4x and the shortcut 4 exist here only
            // as text. Changing those time rules would leave this wording out of date.
            Entries["time.night_speed_help"] = new Entry("仅21:00宵禁至次日07:00起床可用；白天禁用，起床时自动回到4倍速。快捷键4。", "Available only from 21:00 curfew to 07:00 wake-up; returns to 4x at dawn. Shortcut: 4.", "21:00 통금부터 07:00 기상까지 사용 가능하며 기상 시 4배속으로 돌아갑니다. 단축키 4.");
            Entries["training.building"] = new Entry("训练场", "Training Ground", "훈련장");
            Entries["training.building_desc"] = new Entry("供民兵分批练习的开放场地。", "An open yard for staggered militia practice.", "민병이 교대로 연습하는 열린 훈련장입니다.");
            // The capacity of four training places is stated only in this text.
            Entries["training.building_function"] = new Entry("可供4人训练。预备役从仓库领装，练完归还，再回去工作。", "Four training places. Reserves borrow actual weapons, walk here and return equipment after practice.", "훈련 자리 네 곳. 예비역이 실제 무기를 빌려 걸어와 훈련하고 반납 후 복귀합니다.");
            Entries["training.absent"] = new Entry("轮训暂离 {0}", "Away training {0}", "훈련 이탈 {0}");
            Entries["training.summary"] = new Entry("登记：剑盾 {0} · 长枪 {1}\u3000安全可征召 {2} · 已动员 {7}\n所选兵种仓库装备可供 {3} 人\u3000轮训暂离 {4} · 正在练习 {5} · 场地名额 {6}", "Registered: Sword/shield {0} · Spear {1} · Safe to muster {2} · Mobilized {7}\nStored kits for selected type: {3} · Away training {4} · Practicing {5} · Training places {6}", "등록: 검방패 {0} · 창 {1} · 안전 소집 {2} · 소집됨 {7}\n선택 병종 장비 {3} · 훈련 이탈 {4} · 연습 중 {5} · 훈련 자리 {6}");
            Entries["training.sword"] = new Entry("当前：剑盾（切换）", "Sword/shield (switch)", "검방패 (전환)");
            Entries["training.spear"] = new Entry("当前：长枪（切换）", "Spear (switch)", "창 (전환)");
            // The three training.need_ keys give successive reasons training cannot begin:
            // research, then the ground, then the weapon kits. Each says that residents keep their
            // jobs meanwhile.
            Entries["training.need_research"] = new Entry("训练尚未开放：研究「民兵训练」后建造训练场；登记不占用劳动力。", "Research Militia Training and build a ground; registration does not remove workers.", "민병 훈련을 연구하고 훈련장을 건설하세요. 등록은 노동력을 소모하지 않습니다.");
            Entries["training.need_ground"] = new Entry("等待建好训练场；居民继续原工作。", "Waiting for a completed training ground; residents keep working.", "완성된 훈련장 대기 중이며 본업을 계속합니다.");
            Entries["training.need_weapons"] = new Entry("仓库凑不齐所选兵种的装备。等候训练的居民先照常工作。", "No complete weapon kit for this type; queued residents keep working. Training uses real equipment.", "선택 병종 무기가 부족하여 본업을 계속합니다. 훈련에도 실제 장비가 필요합니다.");
            // States the schedule figures: two hours every four days, departures between 09:00 and
            // 17:00, a lunch pause, and timing only at the ground. These match the two-hour,
            // four-day figures repeated in population.reserve.
            Entries["training.schedule"] = new Entry("每4日轮训2小时，09:00—17:00错峰出发，午间暂停。只有到达训练位才计时。", "Two training hours every four days; staggered starts 09:00–17:00 with a lunch break. Only time at the ground counts.", "4일마다 2시간, 09~17시 분산 출발과 점심 휴식. 훈련장 도착 후에만 시간이 쌓입니다.");
            // Lists the recruitment protections: carers, children and expecting residents are
            // exempt. Each household keeps two members, one of them an adult carer.
            // population.emergency_on later relaxes the household-size part of this but not the
            // carer part.
            Entries["training.protection"] = new Entry("家务人员、儿童和孕期居民不参加征召。普通征召每户至少留2人，其中1名成人照护家庭。职业栏以「安排/到岗」显示暂离的人数。", "Carers, children and expecting residents are protected. Muster leaves two members and an adult carer. Job counts show assigned/present when absent.", "가사, 아동, 임신 주민 보호. 가구원 2명과 성인 돌봄자를 남깁니다. 직업 수는 배정/출근으로 표시합니다.");
            Entries["training.mobilized"] = new Entry("正在训练的民兵已带上装备，转入部队。", "Training militia mobilized with the same identity and equipment.", "훈련 중 민병을 같은 주민과 장비로 소집했습니다.");
            // {0} is a count of nights and {1} a percentage without its sign. With 5 and 20, the
            // English reads "5 recorded stable nights · Conception chance 20%".
            Entries["population.nights"] = new Entry("已记录连续安稳 {0} 晚 · 对应添丁机会 {1}%", "{0} recorded stable nights · Conception chance {1}%", "기록된 안정된 밤 {0}일 · 임신 확률 {1}%");
            // Two-line text, with mood threshold 40 as in the supply guide. The second line
            // separates supply-day history from the stable-night count.
            Entries["population.nights_pending"] = new Entry("居民入睡后，开始记录安稳夜数。家中需求须得到满足，成人平均心情至少40。\n下方的供给天数另记，不计作安稳夜数。", "Awaiting the first bedtime check: current-tier needs and adult average mood (at least 40).\nSupply history below is separate from recorded stable nights.", "첫 취침 확인 대기: 현재 등급 요구와 성인 평균 기분(40 이상)을 확인합니다.\n아래 공급 이력과 안정된 밤 기록은 별개입니다.");
            // {0} is a resident name, {1} the due day number and {2} the days remaining. With 42
            // and 3 for the last two, the English ends "Due day 42 (3 days) · One bed reserved".
            Entries["population.pregnancy"] = new Entry("{0} 已怀孕 · 预产第 {1} 日（还有 {2} 天）· 已预约1个床位", "{0} is expecting · Due day {1} ({2} days) · One bed reserved", "{0} 임신 중 · 예정일 {1}일 ({2}일 남음) · 침상 1개 예약");
            Entries["population.pregnancy_notice"] = new Entry("{0} 家庭添喜，预产第 {1} 日", "{0} is expecting, due day {1}", "{0} 임신 소식, 예정일 {1}일");
            // Each population.block. suffix names one birth condition: adults, care, full,
            // bereaved, cooldown, needs or mood. The needs and mood entries refer to the previous
            // night's check.
            Entries["population.block.adults"] = new Entry("需要至少两名已到村的成人。", "Needs two adults living in the village.", "마을에 도착한 성인 2명이 필요합니다.");
            Entries["population.block.care"] = new Entry("需要能留家照护的成人。", "Needs an available adult carer.", "돌봄 가능한 성인이 필요합니다.");
            Entries["population.block.full"] = new Entry("需要一个空余床位。", "Needs a spare bed.", "빈 침상 1개가 필요합니다.");
            Entries["population.block.bereaved"] = new Entry("家庭仍在伤痛期。", "The household is still grieving.", "가구가 애도 중입니다.");
            Entries["population.block.cooldown"] = new Entry("尚在育儿间隔中。", "Still in the birth interval.", "아직 양육 간격 중입니다.");
            Entries["population.block.needs"] = new Entry("昨晚未满足本户当前等级的需求；Ⅰ级不要求衣物。", "Last night's current-tier needs were not met; level I does not require clothing.", "지난밤 현재 가구 등급의 수요가 충족되지 않았습니다. Ⅰ등급은 의복이 필요 없습니다.");
            Entries["population.block.mood"] = new Entry("昨晚成人平均心情低于40。", "Adult mood averaged below 40 last night.", "지난밤 성인 평균 기분이 40 미만입니다.");
            // {0} is daily food, {1} the number of carers and {2} the number of external workers
            // the arriving household adds.
            Entries["population.immigrant_work"] = new Entry("日需食物 {0}；到村后增加 {1} 名家务、{2} 名对外劳动力。", "Needs {0} food/day; adds {1} carer and {2} external workers after arrival.", "하루 식량 {0}, 도착 후 가사 {1}명과 외부 노동자 {2}명이 늘어납니다.");
            Entries["population.transit"] = new Entry("在途 {0} 人：已计人口并预约住房，到村后才能工作或训练。", "{0} in transit: counted with housing reserved; work and training begin after arrival.", "이동 중 {0}명: 인구와 주거에 포함되며 도착 후 일과 훈련을 시작합니다.");
            // {2}, the in-transit count, is stated in all three languages to be already included
            // in the population total.
            Entries["population.workforce"] = new Entry("家务 {0} · 对外劳动力 {1} · 在途 {2}（已计入总人口）", "Carers {0} · External workforce {1} · In transit {2} (included)", "가사 {0} · 외부 노동력 {1} · 이동 중 {2} (인구에 포함)");
            Entries["workforce.domestic_help"] = new Entry("由家庭自动安排，人数不可增减。优先处理本户生活事务，空闲时搬运和采集。", "Assigned by households; counts are read-only. Care comes first, then public hauling and gathering.", "가구가 자동 배정합니다. 가사를 우선하고 여유 시간에 운반과 채집을 돕습니다.");
            // Takes five values: total, adults, children, unassigned and serving. The text does
            // not imply that the later fields sum to the first.
            Entries["population.summary"] = new Entry("人口 {0} · 成人 {1} · 儿童 {2} · 未分配 {3} · 服役 {4}", "Population {0} · Adults {1} · Children {2} · Unassigned {3} · Serving {4}", "인구 {0} · 성인 {1} · 아동 {2} · 미배정 {3} · 복무 {4}");
            // {2}/{3} shows occupancy over capacity. With 4 and 5, the English shows "Housing
            // 4/5". {4} is the recruitable count.
            Entries["population.family"] = new Entry("成人 {0} · 儿童 {1} · 居住 {2}/{3} · 可征召 {4}", "Adults {0} · Children {1} · Housing {2}/{3} · Recruitable {4}", "성인 {0} · 아동 {1} · 거주 {2}/{3} · 소집 가능 {4}");
            Entries["population.care"] = new Entry("儿童由村庄临时照护，等待有余力的家庭安置。", "Children receive village care while waiting for a household with room.", "아동은 여유 있는 가구로 옮길 때까지 마을의 돌봄을 받습니다.");
            Entries["population.isolated"] = new Entry("独居安置中：优先与另一位独居成人合户，等待期后可能离村。", "Resettlement: may join another lone adult, or leave after the waiting period.", "재정착 중: 다른 독거 성인과 합가하거나 대기 기간 후 떠납니다.");
            Entries["population.growing"] = new Entry("暂停添丁与征兵，等待儿童成长。", "Births and recruitment paused while children grow.", "아동이 성장할 때까지 출생과 징집이 중단됩니다.");
            Entries["population.full"] = new Entry("添丁条件：住房已满，需要扩容。", "Births paused: expand the full home.", "집이 가득 찼습니다. 출생을 위해 확장하세요.");
            Entries["population.bereaved"] = new Entry("家庭正在经历伤痛，暂不添丁。", "The household is grieving; births are paused.", "가족이 애도 중이며 출생이 중단됩니다.");
            Entries["population.cooldown"] = new Entry("育儿间隔中，暂不添丁。", "Birth interval: the household is raising its child.", "양육 간격 중으로 출생이 중단됩니다.");
            Entries["population.expected"] = new Entry("生活稳定，有机会迎来新成员。", "Conditions are stable; a new child may arrive.", "생활이 안정되어 새 아이가 태어날 수 있습니다.");
            Entries["population.unstable"] = new Entry("添丁需要：至少两名成人、空余床位及持续稳定的基础供给。", "Births need two adults, a spare bed and sustained basic supplies.", "출생에는 성인 2명, 빈 침상, 지속적인 기본 공급이 필요합니다.");
            // {0} is a name and {1} the days until adulthood. With 12 for {1}, it reads ":
            // adulthood in 12 days".
            Entries["population.matures"] = new Entry("{0}：距离成年还有 {1} 天", "{0}: adulthood in {1} days", "{0}: 성인까지 {1}일");
            Entries["population.member_number"] = new Entry("家庭成员{0}", "Household member {0}", "가구원 {0}");
            Entries["population.serving"] = new Entry("服役中", "Serving", "복무 중");
            Entries["population.serving_help"] = new Entry("服役期间暂停民用工作，解散或退役后回归劳动力。", "Civilian work is paused during service; demobilization returns the resident to the workforce.", "복무 중에는 민간 업무를 멈추며 복귀 후 노동력으로 돌아갑니다.");
            Entries["population.child_help"] = new Entry("儿童暂不分配职业，成年后加入本户劳动力。", "Children join this household's workforce when they become adults.", "아동은 성인이 되면 이 가구의 노동력에 합류합니다.");
            Entries["population.child"] = new Entry("儿童", "Child", "아동");
            Entries["population.training"] = new Entry("民兵训练", "Militia training", "민병 훈련");
            Entries["population.military"] = new Entry("民兵与人口", "Militia and population", "민병과 인구");
            // Three-line text. Only {0} (reserves) and {1} (recruitable now) are placeholders; the
            // two-hour, four-day figures are literal.
            Entries["population.reserve"] = new Entry("预备役 {0} · 当前可征召 {1}\n预备役平时继续原工作，每4日训练2小时。\n征召后每户至少留下两人，其中一名为可照护成人。", "Reserves {0} · Recruitable now {1}\nReserves keep their jobs and train 2 hours every 4 days.\nRecruitment leaves two members, including one adult carer.", "예비역 {0} · 현재 소집 가능 {1}\n평소 직업을 유지하며 4일마다 2시간 훈련합니다.\n돌봄 가능한 성인을 포함한 가구원 2명을 남깁니다.");
            Entries["population.reserve_add"] = new Entry("增加预备役", "Add reserve", "예비역 추가");
            Entries["population.reserve_remove"] = new Entry("减少预备役", "Remove reserve", "예비역 감소");
            Entries["population.mobilize"] = new Entry("征召一人", "Mobilize one", "1명 소집");
            Entries["population.demobilize"] = new Entry("解散一名民兵", "Return one militia", "민병 1명 복귀");
            // The depot. keys cover equipment handling at a warehouse. Some describe collecting
            // gear (to_issue, helmet, armor, weapons, ready) and some returning it (returning,
            // remove_helmet, remove_armor, return_weapons, return_armor). Others describe blocked
            // states: already_busy, storage_blocked and no_warehouse.
            Entries["depot.already_busy"] = new Entry("正在领取或归还装备。", "Already collecting or returning equipment.", "장비를 수령하거나 반납 중입니다.");
            Entries["depot.to_issue"] = new Entry("前往仓库领取装备", "Going to the warehouse for equipment", "창고로 장비 수령 이동 중");
            Entries["depot.returning"] = new Entry("前往仓库归还装备", "Returning equipment to the warehouse", "창고로 장비 반납 이동 중");
            Entries["depot.helmet"] = new Entry("戴上头盔", "Putting on a helmet", "투구 착용 중");
            Entries["depot.armor"] = new Entry("穿上盔甲", "Putting on armor", "갑옷 착용 중");
            Entries["depot.weapons"] = new Entry("领取武器", "Collecting weapons", "무기 수령 중");
            Entries["depot.return_weapons"] = new Entry("归还武器", "Returning weapons", "무기 반납 중");
            Entries["depot.remove_helmet"] = new Entry("摘下头盔", "Taking off a helmet", "투구 벗는 중");
            Entries["depot.remove_armor"] = new Entry("脱下盔甲", "Taking off armor", "갑옷 벗는 중");
            Entries["depot.return_armor"] = new Entry("放回防具", "Putting armor back", "방어구 반납 중");
            Entries["depot.ready"] = new Entry("整装完毕", "Equipped and ready", "출전 준비 완료");
            Entries["depot.storage_blocked"] = new Entry("等待仓库空位，装备仍由本人保管", "Waiting for storage space; equipment is still held", "창고 공간 대기 중, 장비는 보관 중");
            Entries["depot.no_warehouse"] = new Entry("需要一座可用的仓库来领取或归还装备", "An operational warehouse is needed to collect or return equipment", "장비를 수령하거나 반납하려면 이용 가능한 창고가 필요합니다.");
            // The English and Korean say that the original job comes back only if its slot is
            // unfilled. The Chinese states the other case: the resident becomes unassigned.
            Entries["population.military_help"] = new Entry("征召消耗兵种装备。解散归还装备，原岗位已补员则转为未分配；伤员须先恢复。", "Mobilization uses equipment. Demobilization returns equipment and the original job if its slot is unfilled; injuries must recover first.", "소집 시 장비가 필요합니다. 복귀하면 장비를 반납하고 빈 원래 자리로 돌아갑니다. 부상자는 먼저 회복해야 합니다.");
            // return_failed is the general refusal. return_injured and return_deployed name the
            // two specific causes.
            Entries["population.return_failed"] = new Entry("无法退役：请检查居民状态、装备记录与仓库空位。", "Cannot return: check resident state, equipment and storage space.", "복귀 불가: 주민 상태, 장비 기록, 창고 공간을 확인하세요.");
            Entries["population.return_injured"] = new Entry("伤员恢复后才能解散或退役。", "Injured soldiers must recover before returning to civilian work.", "부상자는 회복 후 민간 업무로 복귀할 수 있습니다.");
            Entries["population.return_deployed"] = new Entry("正在出征或防卫，结束后才能解散或退役。", "Finish the expedition or defense before returning to civilian work.", "원정이나 방어가 끝나야 민간 업무로 복귀할 수 있습니다.");
            Entries["population.emergency"] = new Entry("切换紧急征召", "Toggle emergency muster", "긴급 소집 전환");
            Entries["population.emergency_on"] = new Entry("紧急征召已开启：允许突破家庭人数保护，家务人员仍保留。", "Emergency muster bypasses household size protection; carers remain protected.", "긴급 소집: 가구 인원 보호를 해제하지만 가사 담당자는 남깁니다.");
            Entries["population.retire"] = new Entry("退役一名常备军", "Retire one regular", "상비군 1명 전역");
            // {0} adults and {1} children. {2} is the home size needed, which the text presents as
            // the household total: 2 and 1 would call for a home for 3.
            Entries["population.immigrant"] = new Entry("家庭构成：成人 {0}、儿童 {1}；需要一处容纳 {2} 人的住房。", "Household: {0} adults, {1} children; needs one home for {2} people.", "가구 구성: 성인 {0}, 아동 {1}. {2}명이 살 집 한 채가 필요합니다.");
            // The mood.event. keys end in a PascalCase suffix. Any code that builds these keys
            // from a name has to match that casing exactly.
            Entries["mood.event.Bereavement"] = new Entry("失去了家人", "Lost a family member", "가족을 잃음");
            Entries["mood.event.NewFamilyMember"] = new Entry("家庭迎来新成员", "A new child joined the family", "가족에게 새 아이가 태어남");
            // Describes a doubled carrying capacity for public hauling. The text notes that
            // throughput still depends on distance and available workers.
            Entries["research.improved_hauling_effect"] = new Entry("所有居民的公共搬运携带量翻倍。路越近、人手越足，搬得越快。", "Doubles public hauling capacity for all residents; throughput depends on distance and available workers.", "모든 주민의 공동 운반 적재량이 두 배가 됩니다. 운송량은 거리와 가용 인원에 따라 달라집니다.");
            Entries["company.no_idle"] = new Entry("没有符合家庭保护规则的可征召成人。", "No adult is eligible under household protection.", "가구 보호 규칙에 맞는 성인이 없습니다.");
            Entries["village.idle_help"] = new Entry("未分配居民自动参与公共搬运和采集。", "Unassigned residents help with public hauling and gathering.", "미배정 주민은 공동 운반과 채집을 돕습니다.");
            Entries["tooltip.idle_title"] = new Entry("未分配劳动力", "Unassigned workforce", "미배정 인력");
            Entries["tooltip.idle_body"] = new Entry("当前有 {0} 名未分配职业的成人，会自动参与公共搬运和采集。", "There are {0} adults without a profession. They help with public hauling and gathering.", "직업이 없는 성인 {0}명이 공동 운반과 채집을 돕습니다.");
            Entries["tooltip.idle_footer"] = new Entry("家务和儿童单独统计；居民暂时休息不会变成未分配人口。", "Domestic duties and children are counted separately; resting does not remove a profession.", "가사와 아동은 별도로 집계합니다. 휴식 중에도 직업은 유지됩니다.");
            Entries["tooltip.labor_hours"] = new Entry("主要工作时段：08:00—18:00；空闲时自动参与公共搬运。", "Primary work hours: 08:00–18:00; available residents help with hauling.", "주요 근무 시간: 08:00–18:00. 여유 시간에 공동 운반을 돕습니다.");
            Entries["logistics.no_haulers"] = new Entry("家务人员和空闲居民自动搬运，优先保障生活与主业。", "Carers and available residents haul after essential care and primary jobs.", "가사와 본업을 우선하며 여유 있는 주민이 자동 운반합니다.");
            Entries["building.storehouse.function"] = new Entry("家务人员与空闲居民把地面物资运到这里。", "Carers and available residents deliver ground supplies here.", "가사 담당자와 여유 있는 주민이 바닥 물자를 운반합니다.");
            // {0} is the stock listing, {1} the per-resource limit and {2} the count of waiting
            // piles. The value spans four lines, and the text states there is no total cap.
            Entries["logistics.storehouse_details"] = new Entry("共享库存：{0}\n每类物品上限 {1}，无总量限制。\n待搬运：{2}堆\n家务人员和空闲居民自动搬运。", "Shared stock: {0}\nLimit {1} per resource; no total cap.\nWaiting piles: {2}\nCarers and available residents haul automatically.", "공유 재고: {0}\n품목별 {1}개, 총량 제한 없음.\n운반 대기: {2}더미\n여유 있는 주민이 자동 운반합니다.");
            // The blank line (\n\n) separates the quantity from the status sentence.
            Entries["logistics.pile_details"] = new Entry("数量：{0}\n\n等待空闲居民运往仓库。", "Quantity: {0}\n\nWaiting for an available resident to haul it.", "수량: {0}\n\n여유 있는 주민의 운반을 기다립니다.");
            Entries["tooltip.no_hauler"] = new Entry("搬运由家务人员和空闲居民自动承担。", "Carers and available residents haul automatically.", "가사 담당자와 여유 있는 주민이 자동 운반합니다.");
            Entries["tooltip.hauler_body"] = new Entry("生产物资先留在地面，由家务人员或空闲居民自动运入仓库。", "Produced goods remain on the ground until carers or available residents haul them.", "생산물은 주민이 자동으로 창고에 운반할 때까지 바닥에 남습니다.");
            // Takes four counts: residents, domestic, assignable and unassigned.
            Entries["workforce.summary"] = new Entry("居民 {0} · 家务 {1} · 可分配 {2} · 未分配 {3}", "Residents {0} · Domestic {1} · Civilian workforce {2} · Unassigned {3}", "주민 {0} · 가사 {1} · 가용 인력 {2} · 미배정 {3}");
            // {0} is a household level, {1} an adult count and {2} the unassigned count on a
            // second line.
            Entries["workforce.header"] = new Entry("{0}级家庭  {1}名成人\n未分配 {2}", "Level {0} households: {1} adults\nUnassigned {2}", "{0}등급 가구 · 성인 {1}명\n미배정 {2}");
            // The farm plot and well prompts. {0} is the crop's name, or the seed's in need_seed.
            Entries["interaction.farm.untilled"] = new Entry("土地尚未翻耕", "The soil is not tilled", "땅이 아직 갈리지 않았습니다");
            // The farm.season. keys describe the plot's state (residue, growing, wrong season).
            // The interaction.farm. keys are prompts and refusals for hoeing, sowing, harvesting
            // and watering.
            Entries["farm.season.residue"] = new Entry("田里留有枯茬，需先清理", "Dead stalks remain; clear the field first", "마른 그루터기가 남아 먼저 정리해야 합니다");
            Entries["farm.season.wait"] = new Entry("作物正在生长", "The crop is growing", "작물이 자라는 중입니다");
            Entries["farm.season.no_sow"] = new Entry("只能在春季播种", "Sowing is only possible in spring", "파종은 봄에만 할 수 있습니다");
            Entries["interaction.farm.no_stamina_hoe"] = new Entry("体力不足，无法翻土", "Too tired to hoe", "기력이 부족해 땅을 갈 수 없습니다");
            Entries["interaction.farm.cannot_hoe"] = new Entry("现在无法翻土", "Cannot hoe right now", "지금은 땅을 갈 수 없습니다");
            // The "[E]" prefix is kept unchanged in all three languages. Only the surrounding
            // words and the position of {0} differ.
            Entries["interaction.farm.plant"] = new Entry("[E] 播种{0}", "[E] Sow {0}", "[E] {0} 파종");
            Entries["interaction.farm.need_seed"] = new Entry("需要{0}", "Needs {0}", "{0} 필요");
            Entries["hud.seed"] = new Entry("种子", "Seeds", "씨앗");
            Entries["interaction.farm.harvest"] = new Entry("[E] 收获{0}", "[E] Harvest {0}", "[E] {0} 수확");
            Entries["interaction.inventory_full"] = new Entry("背包已满", "Inventory full", "가방이 가득 찼습니다");
            // {0} is the crop name, placed before the verb in Chinese and Korean and at the start
            // in English.
            Entries["interaction.farm.watered_today"] = new Entry("{0}今天已浇过水", "{0} was watered today", "{0}에 오늘 이미 물을 줬습니다");
            // Directs the player to the well; interaction.fill_watering_can and
            // interaction.watering_can_full are the well-side prompts.
            Entries["interaction.farm.water_empty"] = new Entry("水壶空了，去井边装水", "The watering can is empty; fill it at the well", "물뿌리개가 비었습니다. 우물에서 채우세요");
            Entries["interaction.farm.no_stamina_water"] = new Entry("体力不足，无法浇水", "Too tired to water", "기력이 부족해 물을 줄 수 없습니다");
            Entries["interaction.farm.cannot_water"] = new Entry("现在无法浇水", "Cannot water right now", "지금은 물을 줄 수 없습니다");
            Entries["interaction.farm.water"] = new Entry("[E] 给{0}浇水", "[E] Water {0}", "[E] {0}에 물 주기");
            Entries["interaction.watering_can_full"] = new Entry("水壶已满", "The watering can is full", "물뿌리개가 가득 찼습니다");
            // The well's authored prompt is this Chinese text, translated by its source.
            Entries["interaction.fill_watering_can"] = new Entry("[E] 装满水壶", "[E] Fill the watering can", "[E] 물뿌리개 채우기");
        }
    }
}
