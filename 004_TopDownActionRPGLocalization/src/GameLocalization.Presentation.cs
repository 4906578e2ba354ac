/*
 * Fills the shared Entries table with the player-facing text for menus, saving, the start screen,
 * trade and warehouse help, battle and siege readouts, build labels, doors, expedition briefing,
 * the sandbox test panel and prototype unlock notes. Each key maps to one Entry built from three
 * literals, given in Chinese, English, Korean order judging by the text itself. Neither method
 * takes input or reads anything back; they only write keys into Entries, and when they run is
 * decided outside this file. Texts with numbered placeholders are templates, so whoever formats
 * them must supply every index the template uses.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Writes a fixed set of keys with no branches or conditions, grouped by dotted prefixes
        /// such as menu, save, start_menu, trade, battle, siege, briefing and sandbox. These full
        /// key strings are what lookups must use, so renaming a key here breaks every caller that
        /// still asks for the old name.
        /// </summary>
        private static void RegisterPresentation()
        {
            // Every Entry in this file passes its texts in the same order: Chinese, English,
            // Korean. Nothing checks that order, so swapping two arguments would silently show one
            // language's text when another is selected.
            Entries["menu.continue"] = new Entry("继续游戏", "Continue", "이어서 하기");
            Entries["menu.paused"] = new Entry("游戏已暂停", "Game paused", "일시 정지");
            Entries["menu.home"] = new Entry("返回主菜单", "Return to title", "메인 메뉴로");
            // A text that spans several source lines is still a single literal per language, so no
            // line break reaches the screen. Only the explicit \n escapes used further down split
            // a text into lines.
            Entries["menu.replace_auto"] = new Entry("开始新游戏会替换当前自动存档。三个手动存档都会保留。",
                "Starting a new game replaces your autosave. Your three manual saves are kept.",
                "새 게임을 시작하면 자동 저장을 덮어씁니다. 수동 저장 세 개는 그대로 유지됩니다.");
            Entries["menu.leave_save"] = new Entry("离开前会将当前进度写入自动存档。",
                "Your progress will be autosaved before you leave.",
                "떠나기 전에 현재 진행 상황을 자동 저장합니다.");
            // The next four texts cover two different ways out of a game. When saving is blocked,
            // leaving loses progress since the last save. When the autosave fails, the player can
            // go back or leave without saving.
            Entries["menu.save_unavailable"] = new Entry("此处暂时无法保存", "Saving unavailable here", "지금은 저장할 수 없습니다");
            Entries["menu.leave_unsaved"] = new Entry("此处无法保存。离开后将从上次存档继续。",
                "Saving is unavailable here. Leaving will discard progress since your last save.",
                "여기서는 저장할 수 없습니다. 떠나면 마지막 저장 이후의 진행 상황을 잃습니다.");
            Entries["menu.save_failed"] = new Entry("自动存档失败。可以返回重试，或放弃未保存的进度。",
                "Autosave failed. Go back to try again, or leave without saving.",
                "자동 저장에 실패했습니다. 돌아가서 다시 시도하거나 저장하지 않고 떠날 수 있습니다.");
            Entries["menu.leave_anyway"] = new Entry("放弃进度并离开", "Leave without saving", "저장하지 않고 떠나기");
            Entries["menu.save_hint"] = new Entry("选择一个手动存档位。覆盖已有存档需要再次确认。",
                "Choose a manual slot. Saving over an existing game requires confirmation.",
                "수동 저장 슬롯을 고르세요. 기존 저장을 덮어쓰려면 한 번 더 확인해야 합니다.");
            // The text asks the player to select Load a second time. Counting the two presses is
            // up to the menu that shows it; this entry only holds the wording.
            Entries["menu.confirm_load"] = new Entry("再次点击加载。上次保存后的进度将会丢失。",
                "Select Load again to discard unsaved progress and load this game.",
                "다시 불러오기를 누르면 저장하지 않은 진행 상황을 버리고 선택한 게임을 불러옵니다.");
            Entries["save.new_game"] = new Entry("新游戏", "New Game", "새 게임");
            // This text says no new game started when the autosave could not be replaced, which
            // fits the warning in menu.replace_auto that a new game overwrites the autosave.
            Entries["save.new_failed"] = new Entry("无法替换自动存档，新游戏未能开始。",
                "The autosave could not be replaced, so no new game was started.",
                "자동 저장을 교체하지 못해 새 게임을 시작하지 않았습니다.");
            Entries["save.load"] = new Entry("载入", "Load", "불러오기");
            Entries["save.autosave"] = new Entry("自动存档", "Autosave", "자동 저장");
            // {0} is the manual slot number, 1 to 3.
            Entries["save.manual_slot"] = new Entry("存档位 {0}", "Slot {0}", "슬롯 {0}");
            Entries["save.empty_slot"] = new Entry("空存档位", "Empty slot", "빈 슬롯");
            Entries["save.invalid"] = new Entry("存档已损坏，无法载入", "Damaged save, cannot be loaded", "손상된 저장이라 불러올 수 없습니다");
            Entries["start_menu.load_game"] = new Entry("载入游戏", "Load Game", "게임 불러오기");
            Entries["start_menu.load_game_hint"] = new Entry("选择一个存档，然后点击载入。",
                "Choose a save, then select Load.", "저장을 고른 뒤 불러오기를 누르세요.");
            Entries["start_menu.credits"] = new Entry("制作人员", "Credits", "만든 사람들");
            // The \n\n pair leaves an empty line before the closing thank-you line. That only
            // shows up if the text component that draws this string honours line breaks.
            Entries["start_menu.credits_body"] = new Entry("设计、程序与美术：开发团队\n使用 Unity 与 TextMeshPro 制作\n\n感谢游玩！",
                "Design, programming and art: the development team\nMade with Unity and TextMeshPro\n\nThank you for playing!",
                "기획, 프로그래밍, 아트: 개발팀\nUnity와 TextMeshPro로 제작\n\n플레이해 주셔서 감사합니다!");
            Entries["start_menu.quit"] = new Entry("退出游戏", "Quit", "게임 종료");
            Entries["start_menu.back"] = new Entry("返回", "Back", "뒤로");
            // The key names are plain text in every language.
            Entries["start_menu.controls_hint"] = new Entry("方向键 选择 · Enter 确认 · Esc 返回",
                "Arrow keys select · Enter confirms · Esc goes back", "방향키 선택 · Enter 확인 · Esc 뒤로");
            // Each language name is itself translated into the active language. For example, with
            // the Korean column active, language.korean reads 한국어 and language.chinese reads 중국어.
            // With the Chinese column active, language.english reads 英语.
            Entries["language.name"] = new Entry("语言", "Language", "언어");
            Entries["language.chinese"] = new Entry("中文", "Chinese", "중국어");
            Entries["language.english"] = new Entry("英语", "English", "영어");
            Entries["language.korean"] = new Entry("韩语", "Korean", "한국어");
            Entries["trade.reserve_help_title"] = new Entry("保留库存", "Stock to keep", "남겨 둘 재고");
            // The rule described here is a floor on stock. If the reserve is 5 and the village
            // holds 8, selling 4 would leave 4, which is below 5, so the text says that sale is
            // blocked.
            Entries["trade.reserve_help"] = new Entry("这是村庄要留下的最低数量。卖出后库存低于这个数，交易就无法成交。播种还会优先预留已规划农田所需的种子。",
                "The village keeps at least this many. A sale that would leave fewer is blocked. Seeds needed for planned fields are also set aside.",
                "마을에 남겨 둘 최소 수량입니다. 팔고 나서 이보다 적게 남으면 거래할 수 없습니다. 계획한 밭에 심을 씨앗도 따로 남겨 둡니다.");
            Entries["trade.family_help_title"] = new Entry("怎样看同类武器的价格", "Comparing weapon prices", "무기 가격 비교");
            // The averages this text promises are weighted by count. For example, if the merchant
            // carries 3 of one kind at 10 and 1 of another at 20, the shown buy average is (3×10 +
            // 1×20) / 4 = 12.5, not the plain mean of 15.
            Entries["trade.family_help"] = new Entry("买价是村庄向商人买入的价格，按商人携带的各款数量计算均价。卖价按村庄扣除保留库存后能卖的各款数量计算。点开类别可逐款交易。",
                "Buy prices are what you pay. The average is weighted by how many of each kind the merchant carries. Sell prices are weighted by what your village can spare above its reserves. Expand the group to trade a specific item.",
                "구매가는 마을이 상인에게 내는 값입니다. 평균 구매가는 상인이 가진 종류별 수량을, 평균 판매가는 마을에서 남겨 둘 재고를 뺀 수량을 기준으로 합니다. 항목을 펼쳐 원하는 종류를 거래하세요.");
            Entries["trade.quantity_help_title"] = new Entry("整批成交价", "Price for the whole order", "묶음 거래 가격");
            // The button total adds up each item's own price as the stock shifts. If three items
            // cost 10, 11 and 12 in turn, the button shows 33 rather than 3 × 10 = 30.
            Entries["trade.quantity_help"] = new Entry("每买卖一件，商队和村庄的库存都会变化。按钮上的金额是所选数量的总价，已经计入每一件带来的价格变化。",
                "Each item changes the stocks held by the village and the merchant. The button shows the total for the selected quantity, including those price changes.",
                "한 개씩 거래할 때마다 마을과 상인의 재고가 달라집니다. 버튼의 금액은 이 가격 변화를 반영한 전체 수량의 값입니다.");
            Entries["warehouse.price_help"] = new Entry("参考价取自商品目录。类别均价只按仓库中各款的数量计算，已配发给民兵的装备另列。商队到访时会根据库存重新报价。",
                "Base prices come from the goods catalog. The group average counts only items in storage. Equipment issued to militia is listed separately. A visiting merchant quotes according to current stocks.",
                "기준가는 상품 목록의 가격입니다. 평균은 창고에 있는 종류별 수량으로 계산하며 민병에게 지급한 장비는 따로 셉니다. 상인이 제시하는 값은 거래 당시 재고에 따라 달라집니다.");
            Entries["regional.quote_help_title"] = new Entry("当地市场报价", "Local market quotes", "현지 시장 가격");
            // The Chinese and Korean texts name the dash shown for a missing price as a horizontal
            // line, so all three describe the same symbol.
            Entries["regional.quote_help"] = new Entry("买价是从当地买货的单价，卖价是当地收货的单价。库存包含当地留用的物资。横线表示当前无货可卖，或当地没有收购需求。武器可点开查看各款库存。",
                "Buy is the price you pay here. Sell is what the market pays you. Stock includes supplies kept for local use. A dash means nothing is for sale or the market has no demand. Expand a weapon group to see its stock by kind.",
                "구매가는 이곳에서 살 때 내는 값이고 판매가는 팔 때 받는 값입니다. 재고에는 현지에서 쓸 물량도 들어 있습니다. 가로줄은 팔 물량이나 매입 수요가 없다는 뜻입니다. 무기 항목을 펼치면 종류별 재고를 볼 수 있습니다.");
            Entries["actor.bob"] = new Entry("鲍勃", "Bob", "밥");
            Entries["actor.jack"] = new Entry("杰克", "Jack", "잭");
            Entries["actor.mike"] = new Entry("麦克", "Mike", "마이크");
            Entries["actor.bruno"] = new Entry("布鲁诺", "Bruno", "브루노");
            Entries["actor.katy"] = new Entry("凯蒂", "Katy", "케이티");
            Entries["role.cook"] = new Entry("厨师", "Cook", "요리사");
            Entries["building.small_cottage"] = new Entry("小屋", "Cottage", "오두막");
            Entries["building.smithy_description"] = new Entry("用于加工武器和盔甲的生产建筑。",
                "Smiths make weapons and armor here.", "대장장이가 무기와 갑옷을 만드는 곳입니다.");
            Entries["building.pasture_description"] = new Entry("在围起的草地上立起标牌，将它划为牧场。",
                "Designates a fenced patch of grass as a pasture.",
                "울타리로 둘러싼 풀밭에 표지판을 세워 목초지로 지정합니다.");
            Entries["envoy.greeting"] = new Entry("喂！", "Hey!", "이봐!");
            Entries["squad.unselected"] = new Entry("未选择编队", "No squad selected", "선택한 부대 없음");
            Entries["squad.moving"] = new Entry("移动中", "Moving", "이동 중");
            Entries["squad.engaging"] = new Entry("区域接战", "Engaging in target area", "지정 구역에서 교전 중");
            Entries["squad.waiting"] = new Entry("待命", "Standing by", "대기 중");
            // The template takes three values. {1} is followed by a troop-count word in each
            // language (人, troops, 명), so it is expected to be a number, while {0} and {2} carry
            // no unit.
            Entries["squad.status"] = new Entry("{0} · {1}人 · {2}", "{0} · {1} troops · {2}", "{0} · {1}명 · {2}");
            Entries["squad.disabled"] = new Entry("未启用编队指挥", "Squad commands unavailable", "부대 지휘를 사용할 수 없습니다");
            Entries["battle.orders"] = new Entry("左键或数字键选队，右键移动或迎敌。",
                "Select a squad with a click or number key. Right-click to move or engage.",
                "클릭이나 숫자 키로 부대를 고르고 우클릭으로 이동하거나 교전하세요.");
            Entries["battle.controls"] = new Entry("Esc 取消选择 · G 切换墙体 · F3 调试 · R 重开",
                "Esc deselect · G toggle wall · F3 debug · R restart",
                "Esc 선택 해제 · G 벽 전환 · F3 디버그 · R 재시작");
            Entries["battle.expedition"] = new Entry("出征 · {0}", "Expedition · {0}", "원정 · {0}");
            Entries["battle.camp"] = new Entry("兽人营地", "Orc camp", "오크 야영지");
            Entries["battle.sandbox"] = new Entry("团队战斗演练", "Squad battle exercise", "부대 전투 훈련");
            // This template needs four arguments, used as two current/total pairs, for example
            // "Allies 7/10 · Enemies 3/12". Formatting it with string.Format and fewer than four
            // arguments throws a FormatException.
            Entries["battle.troops"] = new Entry("友军 {0}/{1} · 敌军 {2}/{3}",
                "Allies {0}/{1} · Enemies {2}/{3}", "아군 {0}/{1} · 적군 {2}/{3}");
            // The 0.0 format rounds to one decimal place. A value of 12.345 shows as "Battle time
            // 12.3s" in English and "战斗时间 12.3秒" in Chinese.
            Entries["battle.elapsed"] = new Entry("战斗时间 {0:0.0}秒", "Battle time {0:0.0}s", "전투 시간 {0:0.0}초");
            Entries["battle.report"] = new Entry("查看出征报告", "View expedition report", "원정 보고서 보기");
            Entries["battle.allies_win"] = new Entry("友军获胜", "Allied victory", "아군 승리");
            Entries["battle.enemies_win"] = new Entry("敌军获胜", "Enemy victory", "적군 승리");
            Entries["battle.draw"] = new Entry("平局", "Draw", "무승부");
            Entries["siege.pass_title"] = new Entry("林道攻城战", "Siege of the forest pass", "숲길 방어전");
            // {0} comes first, and {1}/{2} read as current and total wave. Passing 2 and 5 gives
            // "Wave 2/5" in English and "2/5차 공세" in Korean.
            Entries["siege.wave"] = new Entry("{0} · 第 {1}/{2} 波",
                "{0} · Wave {1}/{2}", "{0} · {1}/{2}차 공세");
            Entries["siege.strength"] = new Entry("守军 {0} · 敌军 {1}",
                "Defenders {0} · Attackers {1}", "수비군 {0} · 공격군 {1}");
            Entries["siege.line"] = new Entry("防线 {0}/{1} · 突破防线的敌军 {2}",
                "Defenses {0}/{1} · Enemies through {2}", "방어선 {0}/{1} · 돌파한 적 {2}명");
            // P0 multiplies by 100 and shows no decimals, so the caller must pass a fraction, not
            // a percentage. A condition of 0.756 shows as 76 with the culture's percent sign,
            // while passing 75.6 would show 7,560.
            Entries["siege.structures"] = new Entry("防御设施 {0} · 平均耐久 {1:P0}",
                "Defenses standing {0} · Average condition {1:P0}", "남은 방어 시설 {0} · 평균 내구도 {1:P0}");
            // These keys use PascalCase suffixes, unlike the snake_case used everywhere else. A
            // key built from these words must keep this exact spelling and casing to match.
            Entries["siege.phase.Defending"] = new Entry("守军接战", "Defending", "수비 중");
            Entries["siege.phase.PreparingNextWave"] = new Entry("下一波即将来袭",
                "Next wave approaching", "다음 공세 임박");
            Entries["siege.phase.AssaultingDefenses"] = new Entry("敌军正在冲击防线",
                "Defenses under attack", "방어선 공격받는 중");
            Entries["siege.phase.Victory"] = new Entry("守住了防线", "Defense held", "방어 성공");
            Entries["siege.phase.Defeat"] = new Entry("防线失守", "Defenses overrun", "방어선 함락");
            Entries["siege.leave"] = new Entry("按 Enter 或 E 返回村庄",
                "Press Enter or E to return to the village", "Enter 또는 E를 눌러 마을로 돌아가세요");
            Entries["battle.contact_time"] = new Entry("战斗 {0:0.0} 秒 · 接战 {1:0.0} 秒",
                "Battle {0:0.0}s · In contact {1:0.0}s", "전투 {0:0.0}초 · 교전 {1:0.0}초");
            Entries["battle.metrics_pair"] = new Entry("{0}：友军 {1} · 敌军 {2}",
                "{0}: allies {1} · enemies {2}", "{0}: 아군 {1} · 적군 {2}");
            Entries["battle.attackers"] = new Entry("正在攻击", "Attacking now", "공격 중");
            Entries["battle.dps"] = new Entry("每秒伤害", "Damage per second", "초당 피해");
            Entries["battle.targets"] = new Entry("每次命中的目标数", "Targets per hit", "명중당 대상 수");
            Entries["battle.multi_hit"] = new Entry("多目标命中率", "Multi-target hit rate", "다중 명중률");
            Entries["battle.blocks"] = new Entry("格挡", "Blocks", "방어 성공");
            Entries["battle.navigation"] = new Entry("寻路 {0} · 就位 {1} · 接战 {2} · 交战对数 {3}",
                "Pathfinding {0} · Positioning {1} · Engaged {2} · Engagements {3}",
                "길 찾기 {0} · 위치 조정 {1} · 교전 중 {2} · 교전 쌍 {3}");
            Entries["battle.pairs"] = new Entry("目标冲突 {0} 对", "Conflicting target pairs {0}", "공격 대상 충돌 {0}쌍");
            Entries["battle.slots"] = new Entry("已占攻击位 {0} · 位置冲突 {1}",
                "Attack positions taken {0} · Conflicts {1}", "점유한 공격 위치 {0} · 위치 충돌 {1}");
            Entries["battle.paths"] = new Entry("排队路线 {0} · 已完成 {1} · 失败 {2}",
                "Routes queued {0} · Completed {1} · Failed {2}", "경로 대기 {0} · 완료 {1} · 실패 {2}");
            // The 0.000 format keeps three decimal places, so a rebuild that took 0.12345 ms shows
            // as 0.123. {0} is a whole count of rebuilds.
            Entries["battle.routes_rebuilt"] = new Entry("重算路径场 {0} 次 · 最近 {1:0.000} 毫秒 · 平均 {2:0.000} 毫秒",
                "Flow field rebuilds {0} · Last {1:0.000} ms · Average {2:0.000} ms",
                "경로장 갱신 {0}회 · 최근 {1:0.000}밀리초 · 평균 {2:0.000}밀리초");
            Entries["battle.cells"] = new Entry("上次寻路检查 {0} 格", "Cells checked in last rebuild {0}", "최근 갱신에서 확인한 칸 {0}");
            Entries["battle.resolve"] = new Entry("霸体生效 {0} · 即将失衡 {1} · 霸体触发 {2} 次",
                "Braced {0} · Near stagger {1} · Brace activations {2}",
                "버티기 중 {0} · 휘청이기 직전 {1} · 버티기 발동 {2}회");
            Entries["battle.interrupts"] = new Entry("攻击被打断 {0} 次 · 霸体被击破 {1} 次",
                "Attacks interrupted {0} · Braces broken {1}", "공격 중단 {0}회 · 버티기 해제 {1}회");
            // The v is part of the template. The caller must pass the version without its own
            // leading v, or the label reads "vv1.2".
            Entries["build.version_label"] = new Entry("v{0} · {1} · 存档格式 {2}",
                "v{0} · {1} · Save format {2}", "v{0} · {1} · 저장 형식 {2}");
            Entries["build.editor_label"] = new Entry("编辑器", "Editor", "편집기");
            Entries["build.unpacked_label"] = new Entry("本地构建", "Local build", "로컬 빌드");
            // This text tells the player the original file is kept after a failed load. The text
            // only makes that statement; whether the file is actually kept depends on the code
            // that loads it.
            Entries["library.load_failed"] = new Entry("无法读取这份存档。原文件已保留，可选择其他存档重试。",
                "This save could not be loaded. The original is safe. Try another save.",
                "이 저장 파일을 불러올 수 없습니다. 원본은 보존됩니다. 다른 저장 파일을 선택해 보세요.");
            Entries["door.interact"] = new Entry("[E] 互动", "[E] Interact", "[E] 상호작용");
            Entries["door.enter"] = new Entry("[E] 进入", "[E] Enter", "[E] 들어가기");
            Entries["door.leave"] = new Entry("[E] 离开", "[E] Leave", "[E] 나가기");
            Entries["building.storehouse_deliveries"] = new Entry("搬运工会把地面上的物资送到这里。",
                "Haulers bring supplies here from the ground.", "운반꾼이 땅에 놓인 물자를 이곳으로 가져옵니다.");
            Entries["briefing.unit"] = new Entry("队员", "Squad member", "부대원");
            Entries["briefing.light"] = new Entry("轻伤 · {0}", "Lightly wounded · {0}", "경상 · {0}");
            Entries["briefing.level"] = new Entry("{0} · 等级 {1}", "{0} · Level {1}", "{0} · 레벨 {1}");
            Entries["briefing.ready"] = new Entry("已就绪 {0}/{1}人", "Troops ready: {0}/{1}", "출정 준비 {0}/{1}명");
            Entries["briefing.empty"] = new Entry("尚未选择士兵", "No troops selected", "선택한 병사가 없습니다");
            // Three counts: {0} is the total roster, {1} the deployed troops and {2} the reserve.
            // For example, 12, 8 and 4 gives "Troops 12 · Deployed 8 · Reserve 4".
            Entries["briefing.roster"] = new Entry("总人数 {0} · 出征 {1} · 预备 {2}",
                "Troops {0} · Deployed {1} · Reserve {2}", "총 {0}명 · 출정 {1}명 · 예비 {2}명");
            Entries["briefing.shown"] = new Entry("显示 {0} 人", "Showing {0}", "{0}명 표시");
            Entries["sandbox.tools"] = new Entry("测试工具 [F9]", "Test tools [F9]", "테스트 도구 [F9]");
            Entries["sandbox.title"] = new Entry("永久测试存档", "Persistent test save", "테스트 저장 파일");
            // The wording fixes two residents and one home per added household, which
            // sandbox.added repeats. If those numbers change, both texts must change with them.
            Entries["sandbox.level_help"] = new Entry("新家庭等级（每户两人，自带住房）", "New household level (two residents and a home)", "새 가구 등급 (두 명과 집 한 채)");
            Entries["sandbox.level"] = new Entry("{0}级", "Level {0}", "{0}등급");
            Entries["sandbox.add"] = new Entry("+{0}户", "+{0} families", "+{0}가구");
            Entries["sandbox.save"] = new Entry("立即保存", "Save now", "지금 저장");
            Entries["sandbox.hide"] = new Entry("收起面板", "Hide panel", "접기");
            Entries["sandbox.snow"] = new Entry("预览雪天", "Preview snow", "눈 미리보기");
            Entries["sandbox.weather"] = new Entry("恢复实际天气", "Restore weather", "원래 날씨");
            // The \n puts the live counts on the first line and the fixed note about supplies and
            // research on the second.
            Entries["sandbox.stats"] = new Entry("家庭 {0} · 居民 {1}\n仓库无限补给 · 科技已开放",
                "Households {0} · Residents {1}\nUnlimited supplies · All research unlocked", "가구 {0} · 주민 {1}\n무제한 물자 · 모든 기술 개방");
            Entries["sandbox.unavailable"] = new Entry("暂时无法添加家庭。", "Cannot add households yet.", "지금은 가구를 추가할 수 없습니다.");
            // no_room and no_residents both take the number of households added before the process
            // stopped. A value of 0 is possible and reads as "Added 0 households."
            Entries["sandbox.no_room"] = new Entry("没有足够的空地建房，已添加 {0} 户。",
                "Ran out of land for homes. Added {0} households.", "집을 지을 땅이 부족합니다. 추가한 가구는 {0}가구입니다.");
            Entries["sandbox.no_residents"] = new Entry("新居民未能入住，已添加 {0} 户。",
                "New residents could not move in. Added {0} households.", "새 주민이 입주하지 못했습니다. 추가한 가구는 {0}가구입니다.");
            // The Korean text places {1} before {0}. Numbered placeholders let each language
            // reorder the arguments while the caller passes them in one order. With 3 and 2 this
            // gives "Added 3 level 2 households" and "2등급 가구를 3가구 추가했습니다."
            Entries["sandbox.added"] = new Entry("已添加 {0} 户{1}级家庭，每户两人。",
                "Added {0} level {1} households with two residents each.", "{1}등급 가구를 {0}가구 추가했습니다. 가구마다 두 명이 입주했습니다.");
            Entries["sandbox.saved"] = new Entry("测试存档已保存", "Test game saved", "테스트 게임을 저장했습니다");
            Entries["sandbox.save_failed"] = new Entry("测试存档保存失败", "Could not save the test game", "테스트 게임을 저장하지 못했습니다");
            Entries["sandbox.auto"] = new Entry("自动保存", "Autosaving", "자동 저장");
            Entries["sandbox.manual"] = new Entry("手动保存", "Manual save", "수동 저장");
            Entries["sandbox.weather_restored"] = new Entry("已恢复实际天气", "Normal weather restored", "원래 날씨로 돌아왔습니다");
            Entries["sandbox.snow_preview"] = new Entry("正在预览雪天", "Showing snow preview", "눈 미리보기 중");
        }

        /// <summary>
        /// Holds the notes that compare normal unlock progress with prototype access. The override
        /// text states that earned progress is left unchanged, so these strings describe two
        /// separate states side by side.
        /// </summary>
        private static void RegisterPrototype()
        {
            Entries["prototype.earned"] = new Entry("正常进度：已解锁", "Normal progression: unlocked", "정상 진행: 해금됨");
            Entries["prototype.locked"] = new Entry("正常进度：尚未解锁", "Normal progression: not unlocked", "정상 진행: 미해금");
            Entries["prototype.override"] = new Entry("原型测试：已开放使用，真实解锁进度不变。",
                "Prototype testing: available; earned progression is unchanged.",
                "프로토타입 테스트: 사용 가능. 실제 진행도는 유지됩니다.");
            Entries["prototype.normal"] = new Entry("当前按正常解锁规则使用。", "Normal unlock rules are active.", "정상 해금 규칙 적용 중.");
            Entries["prototype.no_requirement"] = new Entry("解锁条件：无", "Unlock requirement: none", "해금 조건: 없음");
            // The empty Entry( line is only layout. All three arguments still follow in the usual
            // order on the lines below.
            Entries["prototype.seasonal"] = new Entry(
                "正常条件：完成粮食教程，进入季节经营阶段。来访仍按日期与实际条件安排。",
                "Normal requirement: finish the food tutorial and enter seasonal settlement play. Visits retain their schedules and practical conditions.",
                "정상 조건: 식량 튜토리얼 완료 후 계절 경영 단계 진입. 방문 일정과 실제 조건은 유지됩니다.");
            // {0} sits inside the first line and {1} after the \n, so the prerequisite list and
            // the actual completion status display on separate lines.
            Entries["prototype.project"] = new Entry(
                "正常条件：进入季节经营阶段，且完成前置研究：{0}。\n本项研究实际完成：{1}",
                "Normal requirements: seasonal settlement phase and prerequisite research: {0}.\nThis research actually completed: {1}",
                "정상 조건: 계절 경영 단계 진입 및 선행 연구: {0}.\n이 연구의 실제 완료: {1}");
            Entries["prototype.yes"] = new Entry("是", "Yes", "예");
            Entries["prototype.no"] = new Entry("否", "No", "아니요");
            // The template needs three values: {0} is the household level, and {1}/{2} are a
            // qualified/total count of residents. For example, 3, 4 and 10 gives "Requires
            // household level 3 ... 4/10".
            Entries["prototype.role"] = new Entry(
                "条件：家庭生活等级 {0}。符合条件的非家务居民 {1}/{2}；具体资格按居民所属家庭判断。",
                "Requires household level {0}. Naturally qualified non-domestic residents: {1}/{2}; qualification is individual.",
                "가구 생활 등급 {0} 필요. 실제 자격을 갖춘 비가사 주민: {1}/{2}. 자격은 개인별로 판단합니다.");
        }
    }
}
