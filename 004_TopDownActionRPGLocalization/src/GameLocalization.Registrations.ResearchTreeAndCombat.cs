/*
 * Registers the game's display texts in Chinese, English and Korean under string keys in the
 * shared Entries table of the partial GameLocalization class. The groups are research and books,
 * the save library and immigration, livestock slaughter, troop command, turn combat and orc-camp
 * expeditions. Every Entry is built with its texts in the same order: Chinese, English, Korean.
 * RegisterTurnCombat ends by calling RegisterExpeditions, so the expedition, unit, squad and
 * tutorial texts are added only when turn-combat registration runs. Many texts carry
 * composite-format placeholders such as {0}, and the three languages of one entry use the same
 * indices, so one argument list fills whichever language is shown.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Adds the research panel's labels, five branch names, the technology names with their
        /// effect lines, status words and the book-writing texts. Each technology has a name key
        /// and a matching key with an _effect suffix, such as research.publishing and
        /// research.publishing_effect.
        /// </summary>
        private static void RegisterResearchTree()
        {
            // The help line and the unlock button both describe spending books, with no waiting
            // time.
            Entries["research.instant_help"] = new Entry("书籍足够即可解锁，无需额外研究时间。", "Spend books to unlock immediately. No additional research time.", "서적을 소비해 즉시 해금합니다. 추가 연구 시간은 없습니다.");
            // Research unlocks immediately once enough books are available.
            Entries["research.start"] = new Entry("解锁科技（消耗书籍）", "Unlock (spend books)", "기술 해금 (서적 소비)");
            // Button label for getting back materials from the older research system.
            Entries["research.legacy_refund"] = new Entry("退还旧研究材料", "Recover legacy materials", "이전 연구 재료 반환");
            Entries["research.tree"] = new Entry("科技树", "Technology Tree", "기술 계통도");
            // The middle dots only separate three hints inside one string. The controls themselves
            // are handled elsewhere.
            Entries["research.tree_help"] = new Entry("拖动查看分支 · 滚轮移动 · 点击节点查看详情", "Drag to pan · Scroll to move · Select a technology", "드래그 이동 · 휠 스크롤 · 기술 선택");
            // Shown when test access is on. Its text says prerequisites are bypassed but only
            // research actually finished counts as completed.
            Entries["research.prototype_hint"] = new Entry("测试权限开启：可绕过前置，完成记录仍按实际研究保存。", "Test access bypasses prerequisites; only finished research is saved as completed.", "테스트 권한은 선행을 우회하며 실제 완료한 연구만 기록됩니다.");
            // Branch names are stored under research.branch. followed by the branch's name, five
            // in all: Scholarship, Agriculture, Industry, Logistics and Community.
            Entries["research.branch.Scholarship"] = new Entry("学术与出版", "Scholarship", "학문·출판");
            Entries["research.branch.Agriculture"] = new Entry("农业", "Agriculture", "농업");
            Entries["research.branch.Industry"] = new Entry("工艺与冶金", "Industry", "공예·제철");
            Entries["research.branch.Logistics"] = new Entry("运输", "Logistics", "운송");
            Entries["research.branch.Community"] = new Entry("居住与生活", "Community", "주거·생활");
            Entries["research.publishing"] = new Entry("出版与编目", "Publishing", "출판·분류");
            // Scholar levels appear as the Roman-numeral characters Ⅱ, Ⅲ and Ⅳ in Chinese and
            // Korean, and as "level II" style words in English. Editing a level means editing all
            // three texts.
            Entries["research.publishing_effect"] = new Entry("解锁书房的杂志编写配方。Ⅱ级学者可编写。", "Unlock magazine writing in studies for level II scholars.", "서재에서 Ⅱ 학자의 잡지 집필 해금.");
            Entries["research.literary_studies"] = new Entry("文学编纂", "Literary Studies", "문학 편찬");
            Entries["research.literary_studies_effect"] = new Entry("解锁Ⅲ级学者的小说配方。原有文化读物仍供家庭使用。", "Unlock novel writing for level III scholars. Existing cultural volumes retain their household use.", "Ⅲ 학자의 소설 집필 해금. 기존 문화 서적의 가구 용도는 유지.");
            Entries["research.academic_methods"] = new Entry("学术方法", "Academic Methods", "학술 방법");
            Entries["research.academic_methods_effect"] = new Entry("解锁论文撰写配方，需要Ⅳ级学者。", "Unlock thesis writing for level IV scholars.", "Ⅳ 학자의 논문 집필 해금.");
            Entries["research.advanced_logistics"] = new Entry("科学运输", "Advanced Logistics", "과학적 운송");
            // The capacity numbers are written into the text itself: 3 × 5 = 15. Nothing here
            // reads the real hauling values, so if the base capacity or multiplier changes, all
            // three strings must be updated by hand.
            Entries["research.advanced_logistics_effect"] = new Entry("搬运单趟容量提升至基础值的3倍（基础5→15），从新一趟运输生效。", "Triple base hauling capacity (5 to 15), applied to newly assigned loads.", "다음 운반부터 운반량을 기본의 3배로 향상 (5→15).");

            // Headings for a selected technology's detail view: prerequisites, required books and
            // effects.
            Entries["research.prerequisites"] = new Entry("前置科技", "Prerequisites", "선행 기술");
            Entries["research.materials"] = new Entry("所需书籍", "Required books", "필요 서적");
            Entries["research.effects"] = new Entry("解锁与效果", "Unlocks and effects", "해금·효과");
            // Status words for a technology: ready, researching, missing books, locked
            // prerequisites and another project busy. None takes a placeholder.
            Entries["research.ready"] = new Entry("可以解锁", "Available to unlock", "해금 가능");
            Entries["research.active"] = new Entry("研究中", "Researching", "연구 중");
            Entries["research.missing_materials"] = new Entry("书籍不足", "Missing books", "서적 부족");
            Entries["research.blocked"] = new Entry("前置未完成", "Prerequisites locked", "선행 미완료");
            Entries["research.busy"] = new Entry("已有研究项目", "Another project is active", "다른 연구 진행 중");
            // Shown in place of a prerequisite list when a technology has none.
            Entries["research.no_prerequisites"] = new Entry("基础科技，无前置要求", "Foundational technology", "기초 기술");

            // Labels and help texts for the book-ordering section. The study must be built first,
            // as book_entry_help says.
            Entries["research.books"] = new Entry("编写书籍", "Write books", "서적 집필");
            Entries["research.book_stock"] = new Entry("书籍库存", "Book stock", "서적 재고");
            Entries["research.books_help"] = new Entry("学者在书房按数量编写书籍；消耗所需书籍即可立即解锁科技。", "Scholars write the ordered books in a study. Spend the required books to unlock technology immediately.", "학자는 서재에서 주문 수량만큼 집필합니다. 필요한 서적을 소비해 기술을 즉시 해금합니다.");
            Entries["research.book_entry_help"] = new Entry("先建成书房，再在这里安排书籍生产订单。", "Build a study, then schedule book production here.", "서재 건설 후 서적 생산을 주문하세요.");
            Entries["research.reset_view"] = new Entry("重置视图", "Reset view", "보기 초기화");
            // Four book kinds, each with a plain name and a matching write_ button label.
            // Magazine, novel and thesis match the three technology effect lines above; none of
            // the technologies registered here mentions the newspaper.
            Entries["books.newspaper"] = new Entry("报纸", "Newspaper", "신문");
            Entries["books.magazine"] = new Entry("杂志", "Magazine", "잡지");
            Entries["books.novel"] = new Entry("小说", "Novel", "소설");
            Entries["books.thesis"] = new Entry("论文", "Thesis", "논문");
            Entries["books.write_newspaper"] = new Entry("编写报纸", "Write Newspaper", "신문 집필");
            Entries["books.write_magazine"] = new Entry("编写杂志", "Write Magazine", "잡지 집필");
            Entries["books.write_novel"] = new Entry("编写小说", "Write Novel", "소설 집필");
            Entries["books.write_thesis"] = new Entry("撰写论文", "Write Thesis", "논문 집필");
        }

        /// <summary>
        /// Adds the save library texts and the immigration and arrival messages. Here keys are
        /// passed whole through a local helper, with no prefix added.
        /// </summary>
        private static void RegisterSaveAndArrival()
        {
            // Local shorthand that stores one entry under exactly the key it is given, with the
            // three texts in Chinese, English, Korean order.
            void Text(string key, string zh, string en, string ko)
            {
                Entries[key] = new Entry(zh, en, ko);
            }

            // Category and demo names for the save library's tabs and entries.
            Text("library.title", "存档管理", "Save Library", "저장 관리");
            Text("library.browse", "浏览全部存档", "Browse All Saves", "모든 저장 보기");
            Text("library.current", "当前存档", "Current Saves", "현재 저장");
            Text("library.history", "历史存档", "Earlier Versions", "이전 버전");
            Text("library.test", "测试存档", "Test Saves", "테스트 저장");
            Text("library.legacy", "旧版存档", "Legacy Saves", "구버전 저장");
            Text("library.sandbox", "无限资源测试", "Unlimited Sandbox", "무제한 테스트");
            Text("library.village_demo", "村庄生活演示", "Village Life Demo", "마을 생활 시연");
            Text("library.water_demo", "水体演示", "Water Demo", "물 시연");
            Text("library.population_demo", "人口测试", "Population Test", "인구 테스트");
            Text("library.character_demo", "角色动作演示", "Character Motion Demo", "캐릭터 동작 시연");
            Text("library.close", "关闭", "Close", "닫기");
            // {0} is the day count and {1} follows a literal "v", so it receives the version
            // without the letter. For example, day 12 produces "Day 12 · v…" in English and "第12天
            // · v…" in Chinese.
            Text("library.summary", "第{0}天 · v{1} · {2}", "Day {0} · v{1} · {2}", "{0}일째 · v{1} · {2}");
            // The \n escapes split the details into three lines. Chinese and Korean add a word for
            // "version" before the v, where English shows only v{1}. Line three puts {2} after
            // "Saved", so it is the save moment.
            Text("library.details", "第{0}天\n版本 v{1}\n保存于 {2}", "Day {0}\nv{1}\nSaved {2}", "{0}일째\n버전 v{1}\n저장한 시각 {2}");
            Text("library.none", "这一类还没有存档。", "No saves in this category.", "이 분류에 저장이 없습니다.");
            Text("library.target", "目标槽位", "Destination Slot", "대상 슬롯");
            Text("library.save_target", "保存到槽位 {0}", "Save to Slot {0}", "슬롯 {0}에 저장");
            Text("library.import_load", "复制并载入", "Copy and Load", "복사 후 불러오기");
            // {0} is the slot number, repeated in each language's sentence.
            Text("library.overwrite", "槽位{0}已有存档。再次点击确认覆盖；可先改选其他槽位。", "Slot {0} is occupied. Click again to overwrite, or select another slot.", "슬롯 {0}에 저장된 게임이 있습니다. 다시 누르면 덮어씁니다. 다른 슬롯을 고를 수도 있습니다.");
            // Help texts for the current, imported and test-save cases. They describe loading
            // directly, copying into a chosen slot, and test mode staying with the copy.
            Text("library.current_help", "可以直接载入。手动保存使用下方目标槽位。", "Load directly, or choose a destination slot below for manual saving.", "이 저장 파일은 바로 불러올 수 있습니다. 수동으로 저장하려면 아래에서 슬롯을 고르세요.");
            Text("library.import_help", "选择下方槽位，复制后载入。原存档保留，不会被迁移或测试覆盖。", "Choose a slot below to copy and load. The original remains untouched.", "아래에서 슬롯을 고르면 저장 파일을 그곳에 복사해 불러옵니다. 원본은 보존됩니다.");
            Text("library.test_help", "该存档将以无限资源测试模式运行，可使用测试工具增加家庭。测试模式随副本保存。", "Runs in unlimited sandbox mode with household tools. The copy remembers its test mode.", "무제한 자원 모드로 열립니다. 테스트 도구로 가구를 추가할 수 있으며, 복사본에도 이 모드가 유지됩니다.");
            Text("library.hint", "历史和测试存档会复制到选定槽位，保留原件。", "Earlier and test saves are copied to the chosen slot; originals are preserved.", "이전 버전과 테스트 저장 파일은 선택한 슬롯에 복사됩니다. 원본은 보존됩니다.");
            // The slot range 1 to 3 is written literally in all three texts. A change in the
            // number of slots means editing these strings.
            Text("library.invalid_import", "请选择其他来源的存档，以及1至3号目标槽位。", "Choose an external save and a destination slot from 1 to 3.", "가져올 저장 파일을 고른 뒤 복사할 슬롯을 1~3번 중에서 선택하세요.");

            // Two lines separated by \n: the request with its head count {0}, then the prompt to
            // click.
            Text("arrival.application", "移民申请 · {0}人\n点击决定是否接纳", "Immigration request · {0}\nClick to review", "이주 신청 · {0}명\n눌러서 수락 여부를 결정하세요");
            Text("arrival.count", "正在入村：{0}人", "Arriving: {0} residents", "입촌 중: {0}명");
            Text("arrival.walking", "正在入村", "Arriving in the village", "입촌 중");
            // Shown when no walkable route joins the village to the map edge. It says the
            // household cannot be admitted yet.
            Text("arrival.no_route", "暂时无法接纳：村庄与地图边缘之间没有可通行路线。", "Cannot admit yet: no walkable route connects the village to the map edge.", "마을 외곽에서 안으로 들어오는 길이 막혀 있어 아직 이주민을 받을 수 없습니다.");
            // The immigration messages use an immigration. prefix, separate from the arrival.
            // labels above. {0} in waiting is the household size.
            Text("immigration.waiting", "有一户家庭申请迁入，共{0}人，尚未进入村庄。", "A household of {0} requests admission. They have not entered the village.", "{0}명으로 이루어진 가구가 마을 밖에서 이주 승인을 기다리고 있습니다.");
            Text("immigration.focus", "查看入村家庭", "Locate Arriving Family", "입촌 가구 보기");
            Text("immigration.accepted", "已批准迁入。新家庭正从地图边缘入村，到达后开始正常生活。", "Admission approved. The household enters from the map edge and settles after arrival.", "이주를 승인했습니다. 새 식구들은 마을 외곽에서 걸어 들어와 도착하면 생활을 시작합니다.");
            Text("immigration.no_applicants", "目前没有等待批准的迁入申请。", "No immigration requests await approval.", "현재 승인을 기다리는 이주 신청이 없습니다.");
        }

        /// <summary>
        /// Adds the automatic slaughter toggle labels and their help text.
        /// </summary>
        private static void RegisterSlaughterPolicy()
        {
            // The OFF and ON labels differ only in the state word. Both take the number of animals
            // to keep as {0}; with 4, the ON label reads "Auto slaughter: ON · Keep 4".
            Entries["livestock.auto_off"] = new Entry("自动屠宰：关 · 保留 {0} 头", "Auto slaughter: OFF · Keep {0}", "자동 도축: 꺼짐 · {0}마리 유지");
            Entries["livestock.auto_on"] = new Entry("自动屠宰：开 · 保留 {0} 头", "Auto slaughter: ON · Keep {0}", "자동 도축: 켜짐 · {0}마리 유지");
            // The help text lists the slaughter rules, such as keeping one adult of each sex and
            // skipping animals being fed. These are words only; nothing in this method enforces
            // them.
            Entries["livestock.auto_help"] = new Entry("仅屠宰超过保留数量的成年牲畜，至少留下成年公母各一头。转栏期间等待，避开育肥中的牲畜。需要牧民劳动；关闭会取消未完成的自动屠宰。手动屠宰不受此保护。", "Cull surplus adults, keeping at least one adult of each sex. Wait during transfers and skip feeding recipients. Requires shepherd labor. Turning off cancels unfinished automatic slaughter. Manual slaughter has no breeding-pair protection.", "유지 수를 넘는 성체만 도축하며 성체 암수 한 쌍을 남깁니다. 이동 중에는 대기하고 사료 운반 대상을 제외합니다. 목동 작업이 필요합니다. 끄면 진행 중인 자동 도축이 취소됩니다. 수동 도축에는 번식 보호가 없습니다.");
        }

        /// <summary>
        /// Adds troop muster and formation texts, the melee control hint, two panel labels and the
        /// enlistment messages under the company. prefix.
        /// </summary>
        private static void RegisterTroops()
        {
            Entries["troop.muster"] = new Entry("集结部队", "Muster troops", "부대 집결");
            Entries["troop.disband"] = new Entry("解散部队", "Disband troops", "부대 해산");
            // The F hotkey is part of the label text, as it is in melee.controls below. A
            // rebinding needs the strings edited too.
            Entries["troop.formation"] = new Entry("组成阵型 · F", "Formation · F", "진형 · F");
            // {0} is the number of troops ready and {1} the number still collecting equipment at
            // the warehouse.
            Entries["troop.assembling"] = new Entry("部队指挥 · 已就绪{0}人 · 仓库领装{1}人", "Troop command · {0} ready · {1} collecting equipment", "부대 지휘 · 준비 {0}명 · 장비 수령 {1}명");
            // Two prompts for placing a formation: the first left click picks the center, the
            // second picks the facing.
            Entries["troop.pick_center"] = new Entry("阵型：左键选择阵型中心；右键或 Esc 取消。", "Formation: left-click its center; right-click or Esc cancels.", "진형 중심을 좌클릭하세요. 우클릭 또는 Esc로 취소.");
            Entries["troop.pick_facing"] = new Entry("阵型：再左键指定正面朝向，盾剑兵在前、长枪在后。", "Left-click the facing direction: swords/shields in front, spears behind.", "정면 방향을 좌클릭하세요. 검과 방패가 앞, 창이 뒤에 섭니다.");
            Entries["troop.no_troops"] = new Entry("暂无可集结部队；请登记民兵并准备装备。受伤或出征人员不会被强行召回。", "No troops available. Register reserves and prepare equipment; injured or away units remain unavailable.", "집결 가능한 부대가 없습니다. 예비군과 장비를 준비하세요. 부상자나 원정군은 제외됩니다.");
            Entries["troop.equipping"] = new Entry("部队仍在仓库领装，完成后即可迎战。", "Troops are still collecting equipment; defend when ready.", "부대가 장비를 수령 중입니다. 준비가 끝나면 방어할 수 있습니다.");
            // disband_retreat is the message while troops withdraw. disbanded is the message once
            // they are released.
            Entries["troop.disband_retreat"] = new Entry("部队正在撤回，脱离战斗后民兵归还装备；伤员恢复后归还。", "Withdrawing. Militia return equipment after leaving combat; wounded militia return after recovery.", "철수 중입니다. 민병은 전투 이탈 후 장비를 반납하며 부상자는 회복 후 반납합니다.");
            Entries["troop.disbanded"] = new Entry("部队已解散；民兵返库复工，常规士兵恢复日常行动。", "Troops released: militia return equipment and work; regulars resume their routine.", "부대 해산: 민병은 장비 반납 후 복귀하고 정규군은 일상 임무로 돌아갑니다.");
            Entries["melee.controls"] = new Entry("左键点选或框选，Shift追加；右键移动，金色椭圆显示目标站位；F布阵。", "Click or drag to select; Shift adds. Right-click moves; gold ellipses mark destinations. F forms ranks.", "클릭/드래그 선택, Shift 추가. 우클릭 이동, 금색 타원은 목적지. F로 진형 배치.");
            // The militia panel's close button and the enlistment answers it shows; the warehouse's
            // button to the trade panel.
            Entries["research.close"] = new Entry("关闭", "Close", "닫기");
            // The key's prefix does not tie it to this method. Entries are found by their full key
            // wherever they are registered.
            Entries["trade.title"] = new Entry("贸易", "Trade", "무역");
            // {0} is the kit still missing from the storehouse, e.g. "1 BASIC SWORD + 1 IRON SHIELD".
            Entries["company.need_cost"] = new Entry("仓库装备不足：需要 {0}", "Not enough stored equipment: needs {0}", "창고 장비 부족: {0} 필요");
            // Messages for why enlistment cannot go ahead, followed by the ready and success
            // messages.
            Entries["company.housing_shortage"] = new Entry("住房不足，暂时无法征召。", "Housing is short; no one can be enlisted.", "주택이 부족해 징집할 수 없습니다.");
            Entries["company.enlist_failed"] = new Entry("征召失败：没有符合条件的居民。", "Enlistment failed: no eligible resident.", "징집 실패: 조건에 맞는 주민이 없습니다.");
            Entries["company.no_recruit_config"] = new Entry("尚未设置可征召的兵种。", "No recruit type is set up.", "징집할 병종이 설정되지 않았습니다.");
            Entries["company.can_enlist"] = new Entry("可以征召。", "Ready to enlist.", "징집할 수 있습니다.");
            // {0} is the new soldier's callsign.
            Entries["company.enlisted"] = new Entry("{0} 已入伍。", "{0} has enlisted.", "{0} 입대했습니다.");
        }

        /// <summary>
        /// Adds the turn-battle controls and combat log lines, then registers the expedition texts.
        /// </summary>
        private static void RegisterTurnCombat()
        {
            // Local shorthand that puts "turn." in front of the key. E("next", …) is stored as
            // turn.next.
            void E(string id, string zh, string en, string ko) { Entries["turn." + id] = new Entry(zh, en, ko); }
            // Pairs of button labels: next round and continue round, then start and stop auto
            // rounds.
            E("next", "下一回合 · 空格", "Next round · Space", "다음 라운드 · Space");
            E("continue", "继续本回合", "Continue round", "라운드 계속");
            E("auto", "自动推进", "Auto rounds", "자동 진행");
            E("auto_stop", "停止自动推进", "Stop auto", "자동 중지");
            // Pause and resume both name the P key, matching the controls hint below.
            E("pause", "暂停 · P", "Pause · P", "일시정지 · P");
            E("resume", "继续 · P", "Resume · P", "계속 · P");
            E("speed", "速度 ×1 / ×2", "Speed ×1 / ×2", "속도 ×1 / ×2");
            // {0} is the round number, {1} the allies and {2} the enemies. With 3, 5, 2 the
            // English line reads "Turn battle · Round 3 · Allies 5 / Enemies 2".
            E("summary", "回合战斗 · 第 {0} 回合 · 我军 {1} / 敌军 {2}", "Turn battle · Round {0} · Allies {1} / Enemies {2}", "턴 전투 · {0} 라운드 · 아군 {1} / 적군 {2}");
            E("controls", "空格推进回合，P暂停。战斗期间村庄时间暂停。", "Space advances, P pauses; village time is frozen", "Space 진행, P 일시정지 · 마을 시간 정지");
            // Fighter names built from a number, such as "Ally 1" or "Enemy 2". The result fits
            // into the {0} and {1} slots of the log lines below.
            E("ally", "友军{0}", "Ally {0}", "아군 {0}");
            E("enemy", "敌军{0}", "Enemy {0}", "적군 {0}");
            // Attacker and target sit on either side of the arrow, {2} is damage and {3} is the
            // amount blocked. With "Ally 1", "Enemy 2", 7, 3 the line reads "Ally 1 → Enemy 2 ·
            // damage 7 / blocked 3".
            E("attack", "{0} → {1} · 伤害 {2} / 格挡 {3}", "{0} → {1} · damage {2} / blocked {3}", "{0} → {1} · 피해 {2} / 방어 {3}");
            // Like attack, except {1} is the number of foes hit rather than a name.
            E("sweep", "{0} 横扫 {1} 人 · 伤害 {2} / 格挡 {3}", "{0} sweeps {1} foes · damage {2} / blocked {3}", "{0} 휩쓸기 {1}명 · 피해 {2} / 방어 {3}");
            E("sweep_hint", "头顶金色标记：横扫就绪；灰色：恢复中", "Gold marker: sweep ready · Gray: recovering", "금색 표시: 휩쓸기 준비 · 회색: 회복 중");
            // Single-fighter log lines that take only the fighter's name as {0}.
            E("move", "{0} 前进一格", "{0} advances one cell", "{0} 한 칸 이동");
            E("guard", "{0} 原地戒备", "{0} waits and guards", "{0} 대기 및 방어");
            E("escape", "{0} 脱离战斗", "{0} leaves combat", "{0} 전투 이탈");
            E("begin_now", "立即开战", "Begin battle now", "즉시 전투 시작");
            E("shelter", "战时避难中", "Battle shelter", "전시 대피 중");
            // Four counts: {0}/{1} residents sheltered out of all residents, and {2}/{3} soldiers
            // formed up. For example "Preparing · Sheltered 8/10 · Formed 4/6".
            E("preparing", "战前准备 · 已避难 {0}/{1} · 已列阵 {2}/{3}", "Preparing · Sheltered {0}/{1} · Formed {2}/{3}", "전투 준비 · 대피 {0}/{1} · 정렬 {2}/{3}");
            E("preparing_help", "居民回屋、士兵列阵后就绪。可调整阵型，也可立即开战。", "Shelter and form up to get ready; adjust formation or begin now", "대피와 정렬 후 준비 완료 · 진형 조정 또는 즉시 시작");
            E("await_contact", "已列阵，等待敌军接近。", "Formed up; turn combat begins when enemies approach", "정렬 완료 · 적 접근 시 턴 전투 시작");
            // The expedition texts are registered only through this call, so they are present only
            // once turn-combat registration runs.
            RegisterExpeditions();
        }

        /// <summary>
        /// The orc-camp expeditions: the command table, the battle's squads, tutorial, retreat and
        /// result panels. Camp names and threat labels are the source texts the camp assets hold.
        /// </summary>
        private static void RegisterExpeditions()
        {
            // Local shorthand that puts "expedition." in front of the key. X("camp.river_outpost",
            // …) is stored as expedition.camp.river_outpost.
            void X(string key, string zh, string en, string ko) { Entries["expedition." + key] = new Entry(zh, en, ko); }
            X("camp.river_outpost", "河畔前哨", "River Outpost", "강변 전초기지");
            X("camp.ashen_camp", "灰烬营地", "Ashen Camp", "잿빛 야영지");
            X("camp.warlord_hold", "督军要塞", "Warlord Hold", "군벌 요새");
            // Threat labels keyed by level 1 to 3, written with Roman numerals in every language.
            X("threat.1", "威胁 I", "THREAT I", "위협 I");
            X("threat.2", "威胁 II", "THREAT II", "위협 II");
            X("threat.3", "威胁 III", "THREAT III", "위협 III");
            // The blocked_ reasons and target_locked each explain one case in which the squad
            // cannot depart.
            X("blocked_housing", "住房不足，先安顿好村民再出征。", "Housing shortage: house the villagers before marching out.", "주거가 부족합니다. 주민을 먼저 수용한 뒤 출정하세요.");
            X("blocked_siege", "围攻将至，部队必须留守村庄。", "A siege is due; the troops must hold the village.", "포위가 임박해 부대가 마을을 지켜야 합니다.");
            X("target_locked", "尚未探明此营地，先攻下前一处营地。", "This camp is not yet scouted; clear the previous camp first.", "아직 정찰되지 않은 야영지입니다. 이전 야영지를 먼저 토벌하세요.");
            X("blocked_squad", "出征队伍中没有可出战的成员。", "No squad member is fit to deploy.", "출전 가능한 원정대원이 없습니다.");
            // {0} is the battle scene's name.
            X("blocked_scene", "战斗场景 {0} 无法载入。", "The battle scene {0} cannot be loaded.", "전투 장면 {0}을(를) 불러올 수 없습니다.");
            X("blocked_active", "另一支出征队伍尚未归来。", "Another expedition has not returned yet.", "다른 원정대가 아직 돌아오지 않았습니다.");
            X("blocked_rally", "部队正在集结出发。", "The squad is already gathering to depart.", "원정대가 이미 출발을 위해 집결 중입니다.");
            // Title, map labels and the siege rule shown in the expedition command panel.
            X("title", "出征令", "Expedition Orders", "원정 명령");
            X("border_road", "西境商道 · 兽人营地沿路分布", "The western road · orc camps along the way", "서쪽 길 · 길을 따라 늘어선 오크 야영지");
            X("village_name", "我们的村庄", "Our village", "우리 마을");
            // {0} numbers the camp markers from 1.
            X("camp_number", "营地 {0}", "Camp {0}", "야영지 {0}");
            // Names the two camps whose clearing brings a siege, as text only. The matching
            // siege_effect_ lines below state the same facts per camp.
            X("siege_rules", "攻下灰烬营地或督军要塞会招致兽人围攻村庄，出征归来当天即到。", "Clearing the Ashen Camp or the Warlord Hold provokes an orc siege on the day the squad returns.", "잿빛 야영지나 군벌 요새를 토벌하면 원정대가 돌아오는 날 오크가 마을을 포위합니다.");
            X("choose_target", "选择目标营地", "Choose a target camp", "목표 야영지 선택");
            X("map_hint", "点击地图上的营地查看情报，再派出小队。", "Click a camp on the map for its intelligence, then send the squad.", "지도의 야영지를 눌러 정보를 확인한 뒤 원정대를 보내세요.");
            // Squad and departure labels. depart and raid_again are alternate button texts, and
            // depart_blocked replaces them when departure is not possible.
            X("squad", "出征小队", "Expedition squad", "원정대");
            X("no_unit", "没有可出征的成员。", "No members can deploy.", "출전할 수 있는 대원이 없습니다.");
            X("default_consequence", "出征期间村庄照常运转。", "The village carries on while the squad is away.", "원정 중에도 마을은 평소대로 돌아갑니다.");
            X("depart", "出发", "Depart", "출발");
            X("raid_again", "再次出征", "Raid again", "다시 출정");
            X("depart_blocked", "暂不能出发", "Cannot depart", "출발 불가");
            X("unknown_camp", "未知营地", "Unknown camp", "알 수 없는 야영지");
            X("unknown_intel", "没有关于此营地的情报。", "No intelligence on this camp.", "이 야영지에 대한 정보가 없습니다.");
            X("no_report", "没有侦察报告。", "No scouting report.", "정찰 보고가 없습니다.");
            // {0} threat label, {1} camp status, {2} days away, {3} expected enemies.
            X("selected_details", "{0} · {1}\n往返 {2} 天 · 约 {3} 名敌人", "{0} · {1}\n{2} day(s) away · about {3} enemies", "{0} · {1}\n왕복 {2}일 · 적 약 {3}명");
            // {0} members chosen of at most {1}.
            X("squad_count", "出征小队 {0}/{1}", "Expedition squad {0}/{1}", "원정대 {0}/{1}");
            // Short requirement and reward lines used in the camp details.
            X("choose_first", "请先在地图上选择营地。", "Choose a camp on the map first.", "먼저 지도에서 야영지를 선택하세요.");
            X("prerequisite", "需先攻下前一处营地", "Requires the previous camp cleared", "이전 야영지 토벌 필요");
            X("kill_experience", "击败敌人获得经验", "Defeated enemies give experience", "적을 쓰러뜨리면 경험치 획득");
            // One siege line per camp: the outpost brings none, the Ashen Camp brings a siege, and
            // the Warlord Hold brings the final siege.
            X("siege_effect_outpost_persistent", "攻下前哨不会招致围攻。", "Clearing the outpost provokes no siege.", "전초기지 토벌은 포위를 부르지 않습니다.");
            X("siege_effect_ashen_persistent", "攻下灰烬营地会招致一次围攻。", "Clearing the Ashen Camp provokes a siege.", "잿빛 야영지 토벌은 포위를 부릅니다.");
            X("siege_effect_warlord_persistent", "攻下督军要塞会招致最终围攻。", "Clearing the Warlord Hold provokes the final siege.", "군벌 요새 토벌은 최후의 포위를 부릅니다.");
            // Lines about raiding a cleared camp again and about keeping spoils after a defeat.
            X("repeat_available", "已攻下，可再次出征搜刮。", "Cleared; it can be raided again for supplies.", "토벌 완료. 보급품을 위해 다시 습격할 수 있습니다.");
            X("kill_loot_kept", "战败时保留已缴获的战利品。", "Spoils taken from kills are kept even in defeat.", "패배해도 처치로 얻은 전리품은 유지됩니다.");
            // {0} threat label, {1} expected enemies, {2} days away, {3} the requirement line.
            X("camp_tooltip", "{0} · 约 {1} 名敌人 · 往返 {2} 天\n{3}", "{0} · about {1} enemies · {2} day(s) away\n{3}", "{0} · 적 약 {1}명 · 왕복 {2}일\n{3}");
            // Label for the squad now assigned to the expedition.
            X("current_squad", "当前出征小队", "Current squad", "현재 원정대");
            // {0} members of at most {1}, {2} of them wounded.
            X("squad_tooltip", "成员 {0}/{1} · 伤员 {2}", "Members {0}/{1} · wounded {2}", "대원 {0}/{1} · 부상 {2}");
            // {0} is the number of members who cannot deploy at the moment.
            X("blocked_members", "{0} 名成员暂不能出战。", "{0} member(s) cannot deploy now.", "대원 {0}명이 지금 출전할 수 없습니다.");
            X("adjust_squad", "在指挥册的部队页调整小队。", "Adjust the squad on the command book's troop page.", "지휘서의 부대 페이지에서 원정대를 조정하세요.");
            // {0} receives the name of the target camp.
            X("depart_title", "出征 {0}", "March on {0}", "{0} 출정");
            // {0} departure day, {1} return day, {2} days away.
            X("depart_days", "第 {0} 天出发，第 {1} 天归来（{2} 天）", "Leaves on day {0}, returns on day {1} ({2} day(s))", "{0}일째 출발, {1}일째 귀환 ({2}일)");
            // One of these two lines is shown depending on whether a victory at the chosen camp
            // brings a siege.
            X("siege_warning", "胜利后兽人将围攻村庄。", "Victory will bring an orc siege on the village.", "승리하면 오크가 마을을 포위합니다.");
            X("no_siege_on_return", "归来时不会遭到围攻。", "No siege awaits the return.", "귀환 시 포위는 없습니다.");
            X("choose_for_duration", "选择营地以查看出征时长。", "Choose a camp to see how long the expedition takes.", "야영지를 선택하면 원정 기간이 표시됩니다.");
            // {0} days away, {1} the return day.
            X("consequence_siege", "出征 {0} 天，第 {1} 天归来，随后遭到围攻。", "{0} day(s) away, back on day {1}, then a siege.", "{0}일 원정, {1}일째 귀환 후 포위.");
            // Same as consequence_siege without the siege clause. Both take {0} days away and {1}
            // the return day; with 4 and 9 the English reads "4 day(s) away, back on day 9."
            X("consequence", "出征 {0} 天，第 {1} 天归来。", "{0} day(s) away, back on day {1}.", "{0}일 원정, {1}일째 귀환.");
            // {0} callsign, {1} level, {2} unit type.
            X("unit_line", "{0} · {1}级 {2}", "{0} · Lv.{1} {2}", "{0} · Lv.{1} {2}");
            // Camp status words, matching the {1} slot of selected_details.
            X("status_available", "可出征", "Available", "출정 가능");
            X("status_cleared", "已攻下", "Cleared", "토벌 완료");
            X("status_locked", "未探明", "Unscouted", "미정찰");
            // The retreat confirmation dialog: title, body, confirm and cancel buttons.
            X("retreat.title", "撤退？", "Retreat?", "후퇴할까요?");
            X("retreat.body", "小队将放弃战斗返回村庄，本场战斗记为失败，已缴获的战利品保留。", "The squad abandons the fight and returns home. The battle counts as a defeat; spoils already taken are kept.", "원정대가 전투를 포기하고 마을로 돌아갑니다. 패배로 기록되며 이미 얻은 전리품은 유지됩니다.");
            X("retreat.confirm", "撤退", "Retreat", "후퇴");
            X("retreat.cancel", "继续战斗", "Keep fighting", "계속 싸우기");
            // Result panel headings for victory and defeat, and the supplies section.
            X("result.victory", "营地已攻下", "Camp cleared", "야영지 토벌");
            X("result.defeat", "出征失败", "Expedition failed", "원정 실패");
            X("result.supplies", "带回物资", "Supplies brought back", "가져온 물자");
            X("result.no_supplies", "没有带回物资。", "No supplies brought back.", "가져온 물자가 없습니다.");
            // {0} enemies defeated in all: {1} regular, {2} elite, {3} warlords.
            X("result.defeated", "击败 {0} 名敌人（普通 {1} · 精英 {2} · 督军 {3}）", "Defeated {0} enemies (regular {1} · elite {2} · warlord {3})", "적 {0}명 처치 (일반 {1} · 정예 {2} · 군벌 {3})");
            // {0} survivors out of {1} who deployed.
            X("result.survivors", "生还 {0}/{1}", "Survivors {0}/{1}", "생존 {0}/{1}");
            // {0} is the battle's length in seconds.
            X("result.duration", "战斗时长 {0:0} 秒", "Battle time {0:0} s", "전투 시간 {0:0}초");
            // {0} experience, shared by {1} awards among {2} members fit to receive it.
            X("result.experience", "经验 +{0} · {1} 人获得 · {2} 人未重伤", "Experience +{0} · {1} awarded · {2} not badly wounded", "경험치 +{0} · {1}명 획득 · 중상 아님 {2}명");
            // Result panel texts for a defeat with spoils, the return button, and the running
            // spoils and summary shown during battle.
            X("result.defeat_loot_kept", "战败，但已缴获的战利品已带回。", "Defeated, but the spoils already taken come home.", "패배했지만 이미 얻은 전리품은 가져옵니다.");
            X("result.return", "返回村庄", "Return to the village", "마을로 돌아가기");
            X("result.live_spoils", "战利品", "Spoils", "전리품");
            // {0} enemies defeated so far, {1} experience earned.
            X("result.live_summary", "已击败 {0} · 经验 {1}", "Defeated {0} · experience {1}", "처치 {0} · 경험치 {1}");

            // The company's unit types, as the unit archetype assets name them.
            Entries["unit.soldier"] = new Entry("士兵", "Soldier", "병사");
            // Unit type names, plus the campaign name for the western border.
            Entries["unit.spear_militia"] = new Entry("长枪民兵", "Spear Militia", "창 민병");
            Entries["unit.knight"] = new Entry("骑士", "Knight", "기사");
            Entries["unit.armored_axeman"] = new Entry("装甲斧兵", "Armored Axeman", "중갑 도끼병");
            Entries["campaign.western_border"] = new Entry("西部边境", "The Western March", "서부 변경");
            // company.unit holds the same texts as unit.soldier but is a separate key. Changing
            // one does not change the other.
            Entries["company.unit"] = new Entry("士兵", "Soldier", "병사");
            // Squad labels for the battle. combat.squad.number takes the squad's number as {0}, so
            // "Squad 2" in English and "2분대" in Korean.
            Entries["combat.squad.expedition"] = new Entry("出征小队", "Expedition squad", "원정대");
            Entries["combat.squad.reserve"] = new Entry("预备队", "Reserve", "예비대");
            Entries["combat.squad.number"] = new Entry("第 {0} 队", "Squad {0}", "{0}분대");
            Entries["combat.squad.moving"] = new Entry("移动中", "Moving", "이동 중");
            Entries["combat.squad.attacking"] = new Entry("进攻中", "Attacking", "공격 중");
            Entries["combat.squad.selected"] = new Entry("已选中", "Selected", "선택됨");
            Entries["combat.squad.click_select"] = new Entry("点击选择", "Click to select", "클릭해 선택");
            Entries["combat.squad.no_available"] = new Entry("没有可指挥的小队", "No squad to command", "지휘할 분대가 없습니다");
            // Tutorial steps for the first expedition, then two button labels for moving on and
            // closing it.
            Entries["tutorial.combat.title"] = new Entry("指挥教程", "Command tutorial", "지휘 튜토리얼");
            Entries["tutorial.combat.intro"] = new Entry("这是你的第一次出征。你不亲自上阵，而是指挥小队作战。", "This is your first expedition. You do not fight yourself: you command the squad.", "첫 원정입니다. 직접 싸우지 않고 원정대를 지휘합니다.");
            Entries["tutorial.combat.camera"] = new Entry("用 WASD 或方向键移动镜头。", "Move the view with WASD or the arrow keys.", "WASD나 방향키로 시점을 옮기세요.");
            Entries["tutorial.combat.select"] = new Entry("左键点选士兵，或按数字键选择小队。", "Left-click a soldier, or press a number key for a squad.", "병사를 좌클릭하거나 숫자 키로 분대를 선택하세요.");
            Entries["tutorial.combat.command"] = new Entry("右键地面移动，右键敌人进攻。", "Right-click the ground to move, right-click an enemy to attack.", "땅을 우클릭해 이동하고, 적을 우클릭해 공격하세요.");
            Entries["tutorial.combat.retreat"] = new Entry("要撤退，把小队带到地图边缘并停住：战斗记为失败，但已缴获的战利品保留。", "To retreat, lead the squad to the map's edge and hold still: it counts as a defeat, but spoils already taken are kept.", "후퇴하려면 원정대를 지도 가장자리로 이끌고 멈추세요. 패배로 기록되지만 이미 얻은 전리품은 유지됩니다.");
            Entries["tutorial.combat.continue"] = new Entry("继续", "Continue", "계속");
            Entries["tutorial.combat.understood"] = new Entry("明白了", "Understood", "알겠습니다");
        }
    }
}
