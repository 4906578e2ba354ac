/*
 * Fills the shared Entries table with Chinese, English and Korean texts: the village walkthrough
 * and its handbook topics, the command book's labels, the runtime tooltip and overview strings,
 * and the story dialogue. Each call stores one Entry holding the three translations, always in zh,
 * en, ko order, under a dotted string key. Four local helpers build the keys. E adds the "guide."
 * prefix, S and T each write a heading-and-body pair under a step or topic segment, and K stores
 * its key exactly as given. Nothing is read or returned, so the only effect is the writes, and a
 * lookup for any of these keys finds nothing until this method has run.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Runs as one straight sequence of calls with no branching, so it writes the same set of
        /// keys on every run. It is private and static, so only code inside GameLocalization can
        /// invoke it. It touches no state other than Entries. A local function in C# can be called
        /// before its declaration, so where each helper sits inside the body does not affect which
        /// keys exist.
        /// </summary>
        private static void RegisterVillageGuide()
        {
            // Every guide label passes through here: the id gets the "guide." prefix and the three
            // texts are wrapped in one Entry. E("start", ...) is stored under "guide.start". The
            // write goes through the indexer, not an Add call, so if Entries is a standard
            // dictionary a key registered twice keeps the later texts instead of throwing.
            void E(string id, string zh, string en, string ko) { Entries["guide." + id] = new Entry(zh, en, ko); }
            // Stores a walkthrough step as two entries that share an id: the heading under
            // step.<id>.title and the card text under step.<id>.body. S("welcome", ...) therefore
            // writes guide.step.welcome.title and guide.step.welcome.body. The first three text
            // arguments are the heading and the last three are the body, each in zh, en, ko order.
            // Swapping the groups would put body text where a heading is read.
            void S(string id, string zh, string en, string ko, string bodyZh, string bodyEn, string bodyKo)
            { E("step." + id + ".title", zh, en, ko); E("step." + id + ".body", bodyZh, bodyEn, bodyKo); }
            // Topics differ from steps in one detail: the heading key has no .title suffix.
            // T("controls", ...) writes guide.topic.controls and guide.topic.controls.body, so a
            // reader that appends .title to a topic key finds nothing. Steps and topics sit under
            // separate step. and topic. segments, which lets both use the same id without a
            // collision, as logistics and research do below.
            void T(string id, string zh, string en, string ko, string bodyZh, string bodyEn, string bodyKo)
            { E("topic." + id, zh, en, ko); E("topic." + id + ".body", bodyZh, bodyEn, bodyKo); }
            // The fixed guide labels come first and end up as guide.<id>. For example, "title"
            // becomes guide.title and "next" becomes guide.next. None of these collide with the K
            // keys further down, because K adds no prefix and E always does.
            E("title", "新手指南", "Village Guide", "마을 안내");
            E("action.construction", "查看施工", "View construction", "건설 확인");
            // Has three placeholders split over two lines by the \n escape: {0} and {1} on the
            // first line and {2} on the second. The percent sign is literal, so {1} is shown
            // exactly as passed. Arguments "Study", 40 and a status line give "Study ·
            // construction 40%" above that line, while a fraction such as 0.4 would read 0.4%. If
            // filled with string.Format, passing fewer than three arguments throws a
            // FormatException.
            E("construction_progress", "{0} · 施工 {1}%\n{2}", "{0} · construction {1}%\n{2}", "{0} · 건설 {1}%\n{2}");
            E("inspect_construction", "点选蓝图可查看施工与人员", "Select the blueprint to inspect work and builders", "청사진을 선택해 작업과 인원을 확인하세요");
            E("need_builder", "请在工作栏安排建筑工", "Assign a builder in Work", "작업에서 건축가를 배정하세요");
            // All three languages keep {0} before {1} around the middle dot, so callers pass the
            // same argument order whatever the language. Arguments 2 and "Newspaper" read
            // "Remaining 2 · Newspaper".
            E("book_work", "待完成 {0} · {1}", "Remaining {0} · {1}", "남은 수량 {0} · {1}");
            E("materials_needed", "等待建材入库", "Waiting for stored building materials", "건축 자재 입고 대기");
            E("place_blueprint", "材料齐备，可以放置蓝图", "Materials ready; place the blueprint", "자재 준비 완료 · 청사진을 놓으세요");
            // Renders as a fraction. Arguments 3 and 10 give "Build a small village · 3/10" in
            // English and the same figures in the other two languages, because the placeholder
            // indices, not the wording, fix which value goes where.
            E("progress", "建立小村子 · {0}/{1}", "Build a small village · {0}/{1}", "작은 마을 만들기 · {0}/{1}");
            // The walkthrough's navigation labels: begin, next, finish, skip, end, resume, restart
            // and close. None has a placeholder. The close label carries its Esc hint inside the
            // text of every language, so the key named there is part of the translation rather
            // than something formatting adds.
            E("start", "开始", "Begin", "시작");
            E("next", "下一步", "Next", "다음");
            E("finish", "完成入门", "Finish", "완료");
            E("skip", "略过此步", "Skip step", "단계 건너뛰기");
            E("dismiss", "结束引导", "End guide", "안내 종료");
            E("resume", "继续入门引导", "Resume walkthrough", "입문 안내 계속");
            E("restart", "重新查看入门", "Restart walkthrough", "입문 안내 다시 보기");
            E("close", "返回村庄 · Esc", "Back to village · Esc", "마을로 · Esc");
            E("completed", "入门完成 · 手册", "Guide complete · Help", "입문 완료 · 도움말");
            // Shares its wording with the saving topic's body below, which points readers to the
            // same Save / Load control. Renaming one without the other leaves the handbook naming
            // a control that no longer matches.
            E("save", "保存 / 读取", "Save / Load", "저장 / 불러오기");
            // {0} is the food held and {1} the daily need in every language. Arguments 40 and 21
            // read "Food 40 · Daily need 21".
            E("food_count", "食物 {0} · 每日需要 {1}", "Food {0} · Daily need {1}", "식량 {0} · 하루 필요량 {1}");
            // Uses the same fraction pattern as progress. Arguments 1 and 3 give "Basic farming:
            // newspapers 1/3".
            E("book_count", "基础耕作：报纸 {0}/{1}", "Basic farming: newspapers {0}/{1}", "기초 농사: 신문 {0}/{1}");
            // The action.* labels are separate guide.action.<name> entries. action.construction is
            // registered further up with the same prefix, so the group is not contiguous in the
            // listing even though the keys share a namespace.
            E("action.home", "查看住宅", "Inspect a home", "주택 살펴보기");
            E("action.work", "打开工作", "Open jobs", "직업 열기");
            E("action.orders", "打开指令", "Open orders", "명령 열기");
            E("action.stock", "打开库存", "Open stock", "재고 열기");
            E("action.build_study", "建造书房", "Build a study", "서재 건설");
            E("action.study", "查看书房", "Inspect study", "서재 살펴보기");
            E("action.research", "打开基础耕作", "Open basic farming", "기초 농사 열기");
            E("action.build_home", "建造住宅", "Build a home", "주택 건설");
            // The fact.* keys are fixed checklist lines with no placeholders, so each appears
            // exactly as written. The Chinese texts for the job facts state "at least 1" while the
            // English and Korean only say "assign", so an edit that depends on the exact
            // requirement has to check all three columns.
            E("fact.camera_move", "移动一次视角", "Move the camera", "시점 이동");
            E("fact.camera_zoom", "滚轮调整视野", "Zoom with the wheel", "휠로 확대/축소");
            E("fact.select_home", "查看一栋住宅", "Select a home", "주택 선택");
            E("fact.select_villager", "查看一名居民", "Select a resident", "주민 선택");
            E("fact.lumberjack", "安排至少1名伐木工", "Assign a lumberjack", "벌목꾼 배정");
            E("fact.miner", "安排至少1名矿工", "Assign a miner", "광부 배정");
            E("fact.builder", "安排至少1名建筑工", "Assign a builder", "건축공 배정");
            E("fact.hunter", "安排至少1名猎人", "Assign a hunter", "사냥꾼 배정");
            // The three mark_* facts name the three designation kinds that the gather step body
            // describes: felling, mining and gathering. Each has its own key, so adding a fourth
            // kind means adding a new fact key rather than changing the wording of one of these.
            E("fact.mark_trees", "标记需要砍伐的树", "Mark trees for felling", "벌목할 나무 지정");
            E("fact.mark_stone", "标记需要开采的矿石", "Mark a mineral deposit", "채굴할 광물 지정");
            E("fact.mark_berries", "标记需要采集的莓果", "Mark berries for gathering", "채집할 열매 지정");
            E("fact.open_stock", "打开库存查看物资", "Open the stock window", "재고 창 열기");
            E("fact.study_built", "建成一栋书房", "Complete a study", "서재 완공");
            E("fact.scholar", "安排至少1名学者", "Assign a scholar", "학자 배정");
            // Two separate keys: paper_ordered covers requesting or holding newspapers, and
            // paper_ready covers holding the full number required. The code below keeps them
            // apart, so they can be shown as different checklist lines.
            E("fact.paper_ordered", "安排报纸编写或备有报纸", "Request or obtain newspapers", "신문 주문 또는 확보");
            E("fact.paper_ready", "备齐基础耕作需要的报纸", "Have the required newspapers", "필요한 신문 확보");
            E("fact.farming_unlocked", "解锁基础耕作", "Unlock basic farming", "기초 농사 해금");
            E("fact.spare_home", "留出一栋可入住的空住宅", "Have an unoccupied home", "입주 가능한 빈집 확보");
            // The two-day threshold is written out in all three languages. The village step body
            // and the food topic repeat it in their own words, so changing the number means
            // editing several entries.
            E("fact.food_reserve", "当前至少有两天食物", "Have at least two days of food", "현재 이틀치 식량 확보");
            // Step texts are registered in the walkthrough's reading order, from welcome through
            // village, but the keys carry no index. Any sequence has to come from whatever walks
            // the ids, not from the order of these writes. The English body is longer than the
            // Chinese and adds sentences of its own, so the three columns are not line-for-line
            // translations.
            S("welcome", "先把村子安顿好", "Settle your village", "마을 정착", "先安排人手，备好食物和建材，再建书房、研究科技。游戏已暂停，点击开始就能继续。指南可以随时收起或跳过，也能从手册接着看。", "Arrange workers, gather food and materials, then build a study, unlock technology and leave room for newcomers. The opening is paused until you begin. The guide gives no rewards and locks no features; collapse, skip or resume it whenever you like.", "일손을 배정하고 식량과 자재를 모은 뒤 서재, 기술, 새집을 준비하세요. 시작을 누를 때까지 시간이 멈춥니다. 보상이나 기능 제한은 없으며 언제든 접거나 건너뛰고 다시 볼 수 있습니다.");
            // Key names such as WASD, Space and Esc appear as literal text in each language.
            // Rebinding a control would not change these strings.
            S("camera", "认识你的村庄", "Look around", "마을 둘러보기", "WASD或方向键移动视角，中键拖动画面，滚轮缩放。左键点一栋住宅，右侧就能查看住户。空格暂停，右键或Esc取消操作。", "Move with WASD or arrow keys and zoom with the wheel; middle-drag also pans. Left-click a home to inspect its family on the right. Space pauses. Right-click or Esc cancels the current action. Collapse this card to clear the view.", "WASD/방향키로 이동하고 휠로 확대하세요. 가운데 버튼 드래그도 가능합니다. 주택을 클릭해 오른쪽에서 가구를 확인하세요. Space는 일시 정지, 우클릭/Esc는 작업 취소입니다. 안내를 접으면 화면이 넓어집니다.");
            // The grade mark in the Chinese and Korean bodies is the single Roman numeral
            // character Ⅰ, while the English writes "grade I" with a Latin letter. A search for
            // one form will not find the other.
            S("workers", "安排人手", "Arrange the first jobs", "첫 직업 배정", "打开底部「工作」，在Ⅰ级栏为伐木工、矿工、建筑工和猎人各安排1人。每户的家务人员由家庭自动安排，儿童不干活。剩下的成人可以留作学者，或增派猎人。", "Open Jobs and assign one grade I lumberjack, miner, builder and hunter. Domestic workers handle family chores, gathering and hauling; their numbers are automatic. Children do not work. Keep another adult for a scholar or extra hunter later.", "직업 창의 Ⅰ등급에서 벌목꾼, 광부, 건축공, 사냥꾼을 한 명씩 배정하세요. 가사 담당은 집안일, 채집, 운반을 맡으며 수동 조절하지 않습니다. 아이는 일하지 않습니다. 남은 성인은 학자나 추가 사냥꾼으로 쓸 수 있습니다.");
            // All three bodies say wood is needed for heating and writing books. That sentence
            // ties this step to the study and books steps that follow, and to the food topic's
            // advice to keep heating fuel.
            S("gather", "标记工作地点", "Mark work areas", "작업 장소 지정", "打开「指令」，用砍伐、采矿、采集框选附近的成熟树木、石矿和莓果。木柴还要供暖、写书，可以多标几棵树。猎人会自己寻找猎物。前期靠采猎就能维持口粮。", "Use Fell, Mine and Gather to mark a small stand of mature trees, stone deposits and berries. Keep wood flowing for heating and books, rather than marking just one tree. Jobs need targets; hunters find prey themselves. Gather and hunt for early food; farming can wait.", "벌목, 채굴, 채집으로 가까운 성목 여러 그루와 돌 광맥, 열매를 지정하세요. 난방과 집필에도 목재가 필요하니 한 그루만 지정하고 끝내지 마세요. 직업만으로 대상이 지정되지는 않습니다. 사냥꾼은 먹이를 찾으며 초기에는 채집과 사냥으로 먹을 수 있습니다.");
            // This id also appears as a topic further down. The two never collide because S writes
            // under guide.step.logistics and T under guide.topic.logistics, each with its own
            // body.
            S("logistics", "把物资搬回仓库", "Drops must be hauled", "운반과 재고", "打开「库存」，再点一名居民看看他在做什么。地上的木材、矿石、肉和皮革要先运回仓库，才能用于生产和施工。家务人员与其他空闲成人会帮忙搬运。", "Open Stock, then select a resident to inspect their action. Logs, minerals, meat and hides on the ground must be hauled before construction or production can use them. Domestic and idle residents haul; piles merge and carriers take only what they can carry.", "재고를 열고 주민을 선택해 행동을 확인하세요. 바닥의 목재, 광물, 고기와 가죽은 창고로 옮겨야 건설과 생산에 씁니다. 가사 담당과 유휴 주민이 운반합니다. 같은 물자는 합쳐지고 운반자는 들 수 있는 만큼 가져갑니다.");
            S("study", "建一栋书房", "Build a study", "서재 건설", "从建筑栏选一栋书房，留好入口和工位前的通路，放下蓝图。建材入库后，建筑工就会开工。完工后在「工作」安排1名Ⅰ级学者，便能写报纸。", "Choose Study under Build and place its blueprint with clear access to the entrance and workstation. Builders perform construction using stored materials. After completion, assign a grade I scholar in Jobs. Grade I families can already write newspapers.", "건설에서 서재를 골라 입구와 작업 공간의 통로를 남기고 청사진을 놓으세요. 건축공은 창고 자재로 공사합니다. 완공 후 Ⅰ등급 학자를 배정하세요. Ⅰ등급 가구도 신문을 쓸 수 있습니다.");
            // The 8x speed mentioned here also appears in the controls and saving topics. The
            // three texts describe the same limit, so they have to be edited together.
            S("books", "让学者写报纸", "Write newspapers", "신문 집필", "点选书房，在报纸卡片上用＋安排下方所需的数量。每次写1份，做完订单就停；－可减少尚未开工的数量。学者会停下来吃饭、休息，夜里可用8倍速等到天亮。", "Select the study and use + on the newspaper card to request the amount shown below. Each job makes one; remaining quantity falls when stored, then stops at zero. Minus cancels only unstarted work. Scholars must arrive and take meal/rest breaks. Use 8x during curfew to wait for morning.", "서재의 신문 카드에서 +로 아래 필요 수량을 주문하세요. 한 번에 한 부를 쓰고 입고 시 남은 수량이 줄며 0이 되면 멈춥니다. -는 시작 전 작업만 취소합니다. 학자는 현장에서 일하고 식사와 휴식을 합니다. 야간에는 8배속을 쓸 수 있습니다.");
            // This id also appears as a topic. guide.step.research.title and guide.topic.research
            // are distinct keys, so each entry can say something different about the same feature.
            S("research", "解锁第一项科技", "Spend books on technology", "서적으로 기술 해금", "打开「科技」，选择「基础耕作」，备齐报纸后点击解锁。科技随即生效。此后可以安排农民种田，采集和狩猎也能继续。", "Open Technology, select Basic Farming and check its prerequisites and newspaper cost before unlocking. Books are consumed and the technology takes effect immediately, with no second timer. Farming is now an option; keep hunting and gathering until you are ready to assign farmers.", "기술에서 기초 농사를 선택하고 선행 조건과 신문 비용을 확인해 해금하세요. 서적은 소모되며 추가 대기 없이 즉시 적용됩니다. 당장 농사로 전환할 필요는 없습니다. 준비될 때까지 채집과 사냥을 유지하세요.");
            // The rule that each household needs its own home is repeated in the families and
            // building topics. The three entries are independent, so a change to one does not
            // carry over to the others.
            S("housing", "给新家庭留一栋房子", "Prepare another home", "새 가구의 집 준비", "再建一栋空住宅，留给新来的家庭。每户需要自己的住处。接收移民前，看看有没有空房，余粮能否多养几口人。", "Complete an unoccupied home for a future household. Total spare beds are not enough: immigrants usually arrive as a family and need their own home. Before accepting them, check the extra food demand and housing pressure.", "새 가구를 위해 입주 가능한 빈집 한 채를 마련하세요. 전체 빈 침대 수만 보지 마세요. 이민자는 보통 가족 단위로 오며 별도의 집이 필요합니다. 수용 전 식량 수요와 주거 부담을 확인하세요.");
            // The closing step. Its body points to F1, which matches the controls and saving
            // topics, and its first sentence repeats the two-day food threshold from
            // fact.food_reserve.
            S("village", "接下来由你安排", "Your village is running", "마을이 움직입니다", "备好至少两天口粮，看看各家的供应和居民心情，再决定要扩农田、做衣服，还是养牲畜、备武器。以后遇到不明白的地方，按F1打开手册即可。", "Keep at least two days of food, inspect household supplies and check residents' moods. Expand farming, clothing, livestock and defense when needed; avoid expanding everything at once. The Handbook or F1 explains each system. Finishing grants no resources and triggers no battle.", "이틀치 이상의 식량을 유지하고 가구 공급과 주민 기분을 확인하세요. 필요에 따라 농사, 의복, 가축, 방어를 발전시키고 한꺼번에 확장하지 마세요. 하단 수첩/F1에서 모든 시스템을 확인할 수 있습니다. 완료 보상이나 강제 전투는 없습니다.");
            // Each topic body uses \n\n, which the compiler turns into real line breaks, to split
            // the text into paragraphs. Controls has two such breaks and so shows three paragraphs
            // in each language. Some texts stay translations paragraph by paragraph while
            // differing in wording, for example the way the zoom to the world map is described.
            T("controls", "视角与时间", "Camera and time", "시점과 시간", "WASD或方向键移动视角，中键拖动，滚轮缩放。缩到最远后继续滚动，会打开大地图；也可点击底部「世界」。\n\n左键选择单位或建筑，右键或Esc取消操作。空格暂停；1、2、3键切换1、2、4倍速。21:00至次日07:00可按4使用8倍速，天亮后自动回到4倍速。\n\n普通详情页和生产卡片保持时间流动，部分管理窗口会暂停时间。F1打开或关闭手册。引导可随时收起、跳过或结束，之后从手册继续。", "WASD/arrows pan, middle-drag moves the view and the wheel zooms. Scrolling beyond the regional limit passes through a buffer before opening the world map; World also opens it.\n\nLeft-click selects. Right-click/Esc cancels tools. Space pauses; 1/2/3 choose 1x/2x/4x. 8x is available only during curfew. Ordinary selection and production cards do not pause, while some management windows do.\n\nUse the bottom dock for village management. F1 opens/closes this Handbook. Collapse, skip or end the walkthrough whenever needed; resume it here.", "WASD/방향키와 가운데 드래그로 시점을 옮기고 휠로 확대합니다. 지역 확대 한계 이후 완충 구간을 지나 세계 지도로 이동합니다. 하단 세계에서도 열 수 있습니다.\n\n좌클릭은 선택, 우클릭/Esc는 도구 취소입니다. Space는 정지, 1/2/3은 1/2/4배속입니다. 8배속은 야간에만 사용합니다. 일반 정보와 생산 카드는 시간을 멈추지 않지만 일부 관리 창은 멈춥니다.\n\n하단 메뉴로 마을을 관리하고 F1로 수첩을 여닫으세요. 안내는 언제든 접거나 건너뛰고 종료할 수 있으며 여기서 계속할 수 있습니다.");
            // The starting population written here (four households, ten adults, one child) is the
            // basis for the figure in the food topic. At two rations per adult and one per child,
            // 10 × 2 + 1 × 1 = 21, which is the daily need that topic states.
            T("families", "家庭与人口", "Families and population", "가구와 인구", "开局有四户，共十名成人、一名儿童。每户住一栋房，并自动安排家务人员。其余成人可分配职业；儿童需要口粮，长大后才能工作。\n\n住宅详情列出各家的生活需求和升级条件。Ⅰ级需要食物、水、住房和供暖，Ⅱ级起需要衣物。满足条件后，由你点击升级。家庭等级越高，生活需求和职业能力也越高。\n\n家里有两名成人和空床、供应稳定、成人平均心情至少40时，才有机会怀孕。安稳日子过得越久，机会越大。", "A household occupies its own home and automatically assigns domestic work. A new village has four households, ten adults and one child. Children consume food but provide no labor. Domestic counts are automatic; other available adults fill jobs.\n\nOpen Family Life in a home's details to see current needs and upgrade conditions. Grade I needs food, water, housing and heat; clothing begins at grade II. You choose when to upgrade. Higher grades bring higher needs and professional capability.\n\nPregnancy requires at least two adults, a spare bed, stable current-grade supplies and adults who are not in low spirits. Chances grow with consecutive settled nights, rather than every family giving birth on a fixed day. Children join the workforce only after growing up.", "한 가구는 별도의 집을 쓰며 가사 담당이 자동 배정됩니다. 새 마을은 네 가구, 성인 열 명, 아이 한 명으로 시작합니다. 아이는 먹지만 일하지 않습니다. 가사 인원은 자동이고 남은 성인을 직업에 배정합니다.\n\n주택의 가구 생활에서 현재 필요와 승급 조건을 보세요. Ⅰ등급은 식량, 물, 주거, 난방이 필요하고 의복은 Ⅱ등급부터입니다. 승급은 직접 선택하며 등급이 높아지면 수요와 직업 능력도 높아집니다.\n\n성인 두 명 이상, 빈 침대, 안정된 공급과 낮지 않은 성인 기분이 있어야 임신 기회가 생깁니다. 안정된 밤이 이어지면 확률이 높아지며 정해진 날에 모두 출산하지 않습니다. 아이는 성장 후 일을 합니다.");
            T("labor", "职业与家务", "Jobs and domestic work", "직업과 가사", "「工作」按家庭等级列出人手。＋安排一人，－撤回一人。居民能做哪些工作、达到什么等级，可在职业说明中查看。\n\n前期可安排伐木工、矿工、建筑工各1人，猎人1至2人，再留1名Ⅰ级学者写报纸。农民、牧工需要先解锁相应科技。\n\n家务人员负责做饭、送餐、取水和补充家用物资，有空也会采集、搬运。其他居民先做本职工作，空闲时才帮忙。手头的公共任务告一段落后，他们会回去上工。", "Jobs groups available workers by household grade. + assigns an adult and - releases one; there is no individual skill roster to memorize. Household grade determines capability, with a separate cap for each profession. Hover for details.\n\nStart with a lumberjack, miner, builder, one or two hunters, then a grade I scholar. Farming and husbandry require their technologies. Avoid assigning workers before useful work exists.\n\nDomestic residents cook, deliver meals and supply families, and also gather and haul. Assigned professionals prioritize available primary work and help with public work when free. Public jobs run in meaningful stretches rather than interrupting everyone for each new log.", "직업 창은 가구 등급별 일손을 표시합니다. +로 성인을 배정하고 -로 해제합니다. 개인 숙련도를 외울 필요는 없습니다. 가구 등급이 능력을 정하고 직업마다 상한이 있습니다.\n\n초기에는 벌목꾼, 광부, 건축공 각 한 명과 사냥꾼 한두 명, 이후 Ⅰ등급 학자를 배정하세요. 농사와 목축에는 기술이 필요합니다. 할 일 없는 직업에 미리 배정하지 마세요.\n\n가사 담당은 요리, 식사 배달, 가구 보급과 채집, 운반을 합니다. 전문가는 본업이 있으면 우선하고 한가할 때 공공 작업을 돕습니다. 나무 한 개마다 모두 작업을 중단하지 않습니다.");
            // The figure 21 is only consistent while the families topic keeps ten adults and one
            // child. Changing the starting population in one text without recomputing the other
            // leaves them in disagreement. The daily-need figure in guide.food_count is filled in
            // through a placeholder instead, so it does not have this problem.
            T("food", "食物与采猎", "Food and hunting", "식량과 사냥", "成人每天吃2份，儿童1份，分餐消耗。开局每天需要21份口粮。顶部显示可用食物和每日需求；仓库和各家储粮分开计算。\n\n标记莓果后，家务人员和空闲成人会去采集，莓果每季恢复。猎人会寻找、射杀并处理猎物，肉和皮革需要搬回仓库。\n\n仓库中可查看食物品质和保质期。干燥、烟熏能延长保存时间，但加工仍要消耗原料。冬季到来前，记得备好口粮和木柴。", "Adults consume two food per day and children one, across meals. The top bar shows available food and daily need; family supplies are not the same as warehouse stock. A new village needs 21 per day, changing with population.\n\nDesignate nearby berries; they can recover each season. Domestic and idle residents gather them. Hunters locate, shoot and butcher prey, but meat and hides still need hauling. Do not wait for technology while living only on starting food.\n\nProcessing consumes ingredients rather than creating free food. Foods differ in quality and shelf life; check Stock. Drying and smoking help winter storage. Build a surplus before admitting more people, and reserve winter heating fuel.", "성인은 하루 식량 두 개, 아이는 한 개를 식사 때 소비합니다. 상단은 사용 가능한 식량과 일일 수요이며 가구 비축과 창고 재고는 다릅니다. 새 마을은 하루 21개가 필요합니다.\n\n가까운 열매를 지정하면 가사 담당과 유휴 주민이 채집하고 계절마다 회복됩니다. 사냥꾼은 먹이를 찾아 사격하고 도축하지만 고기와 가죽은 운반해야 합니다. 초기 비축만 먹으며 기술을 기다리지 마세요.\n\n가공은 원료를 소비합니다. 식량마다 품질과 보관 기간이 다르므로 재고를 확인하세요. 건조와 훈제는 겨울 준비에 도움이 됩니다. 인구 수용 전 여유 식량과 겨울 연료를 마련하세요.");
            // The pile example is arithmetic the text relies on: a stack of eight, a carrier
            // taking five, and three left behind, since 8 − 5 = 3. The Korean body keeps the x8
            // notation and the remaining three, so an edited example needs matching numbers in
            // every language.
            T("logistics", "掉落物与库存", "Drops and storage", "바닥 물자와 창고", "木材、矿石、肉和皮革先落在地上，搬回仓库后才能使用。同类物品会堆在一起；例如一堆有8件，居民一次带走5件，就还剩3件。\n\n家务人员和空闲成人会搬运。有物资一直没人搬时，看看是否还有空闲人手，以及仓库、工地和物资之间能否通行。\n\n送到家中、正在搬运或已经穿戴的物品，均从仓库数量中扣除。生产卡片显示的是仓库现存量。", "Logs, minerals and hunting materials drop on the ground first. They become usable warehouse stock only after hauling. Nearby matching items merge; x8 means eight units. A carrier taking five leaves three in the same pile.\n\nDomestic and idle residents haul; there is no separate hauling profession. Construction and production demand influence public-work allocation. If supplies wait too long, check available labor and routes between the pile, storage and construction.\n\nItems supplied to homes, carried in transit or equipped by residents leave the warehouse count. Production cards show stored items, not everything owned throughout the village.", "목재, 광물, 사냥 재료는 먼저 땅에 떨어지고 운반 후 창고 재고가 됩니다. 같은 물자는 합쳐집니다. x8에서 다섯 개를 가져가면 같은 더미에 세 개가 남습니다.\n\n별도 운반 직업 없이 가사 담당과 유휴 주민이 운반합니다. 공사와 생산 수요가 배정에 영향을 줍니다. 오래 방치되면 여유 일손과 물자, 창고, 공사장 사이의 통로를 확인하세요.\n\n가구에 보급했거나 운반 중이거나 착용한 물자는 창고 수량에서 빠집니다. 생산 카드는 마을 전체 소유량이 아니라 창고 재고를 표시합니다.");
            // The 15% walking bonus is stated for both dirt and stone roads in all three bodies. A
            // different figure per road type would need rewording in every language, not just a
            // changed number.
            T("building", "蓝图、施工与道路", "Building and paths", "건설과 길", "在建筑栏查看造价、占地、科技和建筑工等级，选好位置后放置蓝图。建材入库、建筑工到场后才开始施工。暂停施工会保留已有进度。\n\n入口、工位和主要通路要留出空间。居民站在场地上不妨碍规划，但建筑、水体等障碍会限制放置。围墙完工后也要留门通行。\n\n每户单独居住。打开「建筑 → 道路」，选土路或石路，点击或拖框即可免费铺设。居民在两种道路上都快 15%，也能走过普通地面。", "Choose a building and check its cost, footprint, technology and builder grade before placing a blueprint. A blueprint needs stored materials and actual builder work; pausing preserves progress.\n\nKeep entrances, workstations and routes clear. Residents standing on a site do not block blueprint planning, but buildings, water and other solid obstacles still matter. Avoid enclosing workers behind new barriers.\n\nHomes house separate households. Open Building → Roads, then click or drag to lay dirt or stone roads for free. Both roads let residents walk 15% faster, and ordinary ground remains walkable.", "건설에서 비용, 크기, 기술과 건축공 등급을 확인하고 청사진을 놓으세요. 청사진에는 창고 자재와 실제 노동이 필요하며 중지해도 진행도가 남습니다.\n\n입구, 작업 공간과 통로를 비워 두세요. 주민이 서 있어도 청사진을 놓을 수 있지만 건물, 물, 고정 장애물은 고려해야 합니다. 새 벽으로 주민을 가두지 마세요.\n\n집은 가구별로 사용합니다. 건설 → 도로에서 흙길이나 돌길을 선택하고 클릭하거나 드래그해 무료로 설치하세요. 두 도로 모두 이동 속도가 15% 빠르며 일반 지면도 걸을 수 있습니다.");
            // The three paragraphs cover how orders work, when materials are charged, and which
            // workers are needed. The English and Korean add that one clothing item can come from
            // different recipes, which the Chinese leaves out.
            T("production", "生产订单与工人", "Production orders", "생산 주문", "点选书房、铁匠铺或裁缝铺，右侧会列出配方、待做数量、成本和库存。＋增加1件，－取消1件尚未开工的任务。做完订单就停，库存用掉后需重新下单。\n\n每件开工时扣除它的材料，已开工的物品继续制作。暂停建筑会保留材料和进度。多个配方轮流制作，每次1件；缺料或缺少合格工人时会先做别的配方。\n\n工人需要相应职业和等级，并能走到工位。熔炉、炭窑自行计时，无需安排工人。建筑状态栏会说明正在等待什么。", "Select a study, smithy or tailor to see remaining quantity, cost and stored stock. + requests one product; - cancels one unstarted job. Each job makes one item and stops when the order is finished. Consumption does not automatically restock it.\n\nMaterials are charged per item when work begins, not for the entire order. Minus cannot erase paid work; building pause retains materials and labor. Products rotate after each item, skipping jobs missing materials or qualified workers.\n\nWorkers need the right profession, grade and reachable workstation. Timed furnaces and charcoal kilns do not need workers. Read the status and hover details for delays. Different recipes can make the same clothing from different ingredients.", "서재, 대장간, 재봉소를 선택하면 남은 수량, 비용, 창고 재고를 봅니다. +는 제품 하나를 주문하고 -는 시작 전 작업 하나를 취소합니다. 한 번에 하나를 만들며 주문 완료 후 멈춥니다. 소비해도 자동 보충하지 않습니다.\n\n재료는 개별 작업 시작 시 차감합니다. -는 지불한 작업을 지우지 못하고 건물 중지는 재료와 노동을 보존합니다. 제품 하나를 마칠 때 교대하며 재료나 적격 작업자가 없으면 건너뜁니다.\n\n작업자는 직업, 등급과 통로 조건을 충족해야 합니다. 용광로와 숯가마는 작업자 없이 시간이 지나 생산합니다. 대기 이유는 상태와 도움말을 보세요. 같은 의복도 원료가 다른 조리법이 있습니다.");
            // The technology step and this topic both say that unlocking takes effect at once.
            // Both also say that books are spent from stock.
            T("research", "书籍与科技树", "Books and technology", "서적과 기술", "Ⅰ级学者可在书房写报纸；更高等级可写杂志、小说和论文，其中一些还需要先解锁科技。书籍写好后存进仓库，用来解锁研究。\n\n科技树的连线表示前置条件。悬停可查看用途、前置和书籍成本；备齐书籍后点击解锁，便会生效。\n\n「基础耕作」开放农业，相应畜牧科技开放家畜饲养。发展顺序由你决定。无法解锁时，先查看缺少哪项前置或书籍，再到书房补上订单。", "Grade I scholars write newspapers; higher grades can write magazines, novels and theses, with appropriate technologies. Books are physical inventory items that accumulate and are spent.\n\nThe tree groups food production, crafts and village life. Hover nodes for effects, prerequisites and book costs; connections show dependencies. Some technologies improve several industries. Unlocking spends books immediately with no extra research timer.\n\nBasic Farming and husbandry technologies open their industries when researched, not automatically in a particular year. If blocked, inspect study orders, scholar grade, materials and prerequisites.", "Ⅰ등급 학자는 신문을 쓰고 높은 등급은 기술 조건에 따라 잡지, 소설, 논문을 씁니다. 서적은 쌓아 두고 소비하는 실제 재고입니다.\n\n기술은 식량 생산, 생산 공예, 마을 생활로 나뉩니다. 노드에 마우스를 올려 효과, 선행과 비용을 보세요. 연결은 선행 관계이며 여러 산업에 영향을 주는 기술도 있습니다. 해금 시 서적을 소비하고 추가 시간은 들지 않습니다.\n\n농사와 목축은 특정 연도가 아니라 연구 시점에 열립니다. 막히면 서재 주문, 학자 등급, 자재와 선행을 확인하세요.");
            // The seven-day season is written in words in English and as the numeral 7 in Chinese
            // and Korean. Searching for the number alone will not find the English entry.
            T("farming", "农业与季节", "Farming and seasons", "농사와 계절", "研究「基础耕作」后，从「指令」划出农田，选择有种子且已解锁的作物，再安排农民。\n\n点选农田可查看作物、阶段和工作状态。缺种子、道路不通或季节不合适，都会耽误耕种。农民也要走路、吃饭和休息，扩大农田前先看看人手是否够用。\n\n每季7天。各种作物的种植和收获要求见农田详情。种田以后，采集和狩猎仍可补充食物。", "Research Basic Farming, plan fields through Orders, choose an unlocked crop with available seeds and assign farmers. Fields need actual work; planning land alone does not produce a harvest.\n\nSelect a field to inspect crop stage, workers and status. Check seeds, access and season. Assigned farmers and workers currently on site are different counts because residents travel, eat and rest. Expand only as far as labor can support.\n\nSeasons last seven days. Consult field details for crop and harvest rules, and prepare farming and reserves before wild food runs short. Hunting and gathering remain useful after farming is unlocked.", "기초 농사를 연구하고 명령에서 밭을 계획한 뒤 해금된 씨앗 있는 작물을 선택하고 농부를 배정하세요. 땅을 지정하는 것만으로 수확하지 않으며 실제 노동이 필요합니다.\n\n밭에서 성장 단계, 작업자와 상태를 확인하세요. 씨앗, 통로와 계절을 살피세요. 배정 인원과 현장 인원은 이동, 식사, 휴식 때문에 다릅니다. 감당할 수 있는 면적만 넓히세요.\n\n계절은 7일입니다. 작물과 수확 규칙은 밭 정보를 보고 야생 식량이 줄기 전에 준비하세요. 농업 이후에도 사냥과 채집은 유용합니다.");
            // The grass figures (one cell a day for sheep, two for cattle) and the group sizes per
            // trip (four sheep or two cattle) appear in all three languages and must stay equal
            // across them.
            T("livestock", "畜栏与放牧", "Pastures and livestock", "목장과 가축", "研究畜牧后，用木栅栏、石墙等围出封闭区域，留一扇可达的木门。圈内建鸡舍养鸡，或建畜棚养羊、牛、猪中的一种。建门时按R切换横竖方向。围栏需完工才算封闭。\n\n点选鸡舍或畜棚可查看容量、草地和牲畜。羊每天吃1格草，牛吃2格；吃过的地方变为泥地，周围有草时会慢慢长回来。栏内空间足够，草也可能不够吃。\n\n允许圈外放牧并安排牧工后，每人一次带4只羊或2头牛出圈，傍晚带回。照料、采集产物、繁殖和屠宰在畜栏管理中设置。牲畜迟迟不出栏时，先查看木门、通路和牧工是否可用。", "Research husbandry, enclose an area with fences or walls, and leave a reachable wooden gate. Build a coop inside for chickens, or a barn for sheep, cattle or pigs. Press R to switch the gate's orientation. Fences must be finished to enclose a pen.\n\nSelect the coop or barn to inspect space, grass and animals. Sheep eat one grass cell a day; cattle eat two. Grazed ground turns to dirt and regrows when grass is nearby. A spacious pen can still run short of grass.\n\nAllow outside grazing and assign a shepherd. Each trip takes four sheep or two cattle, returning by evening. Manage care, products, breeding and slaughter at the pen. If animals stay inside, check the gate, routes and available shepherds.", "목축을 연구한 뒤 울타리나 벽으로 땅을 둘러싸고 드나들 수 있는 나무문을 놓으세요. 안쪽에 닭장을 지어 닭을 기르거나 가축 우리에서 양, 소, 돼지 중 한 종을 기르세요. R로 문 방향을 바꿉니다. 울타리가 완공되어야 우리가 닫힌 것으로 인정됩니다.\n\n닭장이나 가축 우리에서 공간, 풀밭과 가축을 확인하세요. 양은 하루 풀밭 한 칸, 소는 두 칸을 먹습니다. 먹힌 자리는 흙이 되며 주변에 풀이 있으면 다시 자랍니다. 우리에 자리가 남아도 풀은 부족할 수 있습니다.\n\n외부 방목을 허용하고 목축가를 배정하면 한 번에 양 네 마리 또는 소 두 마리를 데리고 나가 저녁에 돌아옵니다. 돌보기, 생산물, 번식과 도축은 목장 관리에서 정합니다. 가축이 나가지 않으면 문, 길과 목축가를 확인하세요.");
            // The mood bands are plain text listing five ranges: 0–20 halves efficiency, 20–40
            // cuts it by 10%, 40–60 is normal, 60–80 adds 20% and 80–100 adds 50%. A mood of 70
            // therefore reads as +20%. The boundaries 20, 40, 60 and 80 each appear in two ranges,
            // so the text does not say which side a boundary value falls on.
            T("mood", "需求、心情与效率", "Needs and mood", "필요와 기분", "点选居民，打开「心情与经历」，可查看饭菜、劳动、聊天和缺少物资带来的影响。每个人的心情各不相同，并会慢慢回到自身的基准水平。\n\n心情40至60时效率正常；20至40时降低10%，0至20时减半；60至80时提高20%，80至100时提高50%。心情也影响聊天结果，心情差时更容易闹不愉快。\n\n家庭等级越高，对伙食和生活用品的要求越多。升级前，可以先看看家里是否供得上。", "Each resident has individual mood and event history. Select a resident and open Mood and Experiences to understand meals, work, socializing and shortages.\n\nMood 40-60 gives normal efficiency; 20-40 reduces it by 10%, and 0-20 halves it. Mood 60-80 increases it by 20%, and 80-100 by 50%. Low moods also make bad social outcomes more likely.\n\nMood gradually moves toward its baseline, while supplies, actions and household grade shape experiences. Higher-grade families expect more. Maintain food, water, heat and required household goods before upgrading again.", "주민마다 기분과 사건 기록이 있습니다. 주민을 선택하고 기분과 경험을 열어 식사, 노동, 대화와 공급 부족의 영향을 보세요.\n\n기분 40~60은 기본 효율, 20~40은 10% 감소, 0~20은 절반입니다. 60~80은 20% 증가, 80~100은 50% 증가합니다. 낮은 기분은 나쁜 대화 결과도 늘립니다.\n\n기분은 기준점으로 서서히 돌아가지만 보급, 행동, 가구 등급이 경험에 영향을 줍니다. 높은 가구 등급은 더 많은 것을 원하므로 식량, 물, 난방과 생활품을 유지한 뒤 승급하세요.");
            // The three paragraphs cover immigration, caravans, and the world and events views.
            // The English and Korean name the countdown and the trading site, while the Chinese
            // describes the same two steps more briefly.
            T("trade", "移民、商队与世界", "Immigration and trade", "이민과 교역", "移民先来申请，接收后才会从村庄边缘入村。在移民窗口查看每户的人数、儿童、住房和口粮需求，决定现在接收还是再等一等。\n\n商队在大地图上旅行，临近村庄时显示到达时间。抵达并安顿后，可在营业期间打开「贸易」买卖物资。\n\n「世界」中可查看村庄、其他势力、商队和强盗营地。「事件」保留申请、来访和威胁消息，关掉通知后也能回去查看。", "Immigrants apply first and walk in from the edge only after acceptance. Inspect family size, children, housing and food forecasts. Refusing or waiting is valid; applicants are not yet available workers.\n\nCaravans travel from other factions on the world map and show an arrival countdown when near. Their entourage enters the village and finds a trading site. Use Trade while they are open; a permanent shop is not always available.\n\nWorld shows your settlement, visitors, factions and bandit camps. Events retains applications, visits and threat messages. Dismissing a notification does not erase the underlying event.", "이민자는 먼저 신청하고 수락한 뒤 지도 가장자리에서 걸어옵니다. 가구 인원, 아이, 주택과 식량 예측을 확인하세요. 거절하거나 기다려도 됩니다. 신청자는 아직 일손이 아닙니다.\n\n상단은 다른 세력에서 세계 지도를 여행하며 가까워지면 도착 시간이 표시됩니다. 일행과 마을에 와서 교역 장소를 찾습니다. 영업 중 교역 메뉴를 쓰며 상시 상점이 있는 것은 아닙니다.\n\n세계에서 거점, 방문자, 세력과 도적 야영지를 봅니다. 사건에는 신청, 방문, 위협이 남습니다. 알림을 닫아도 실제 사건이 사라지지 않습니다.");
            // The militia cycle written here (collect equipment when mustered, return it when
            // disbanded) ties in with the command book's reserve and expedition tooltips. Those
            // texts are separate keys and do not reference this one.
            T("military", "民兵、装备与警戒", "Militia and defense", "민병대와 방어", "研究军事科技后，准备训练场、可征召的居民和仓库中的装备。集结时，民兵会到仓库领装；解散后归还装备，回去工作。每户也需要留人照料家庭。\n\n从「战斗」集结部队后，左键点选或框选士兵，右键移动。地面的椭圆表示目标站位；可让盾兵在前、长枪在后，再按提示选择朝向。平时巡逻、训练和集结照常进行。\n\n村庄开战前，居民先回屋避难，士兵列阵。正式交战后按空格推进回合，也可自动推进；战斗期间村庄时间暂停，战后恢复。打完后清点伤亡和装备，搬回战利品，再解除警戒。", "Research military technology and prepare training grounds, eligible residents and stored equipment. Militia collect equipment when mustered, then return it and resume work when disbanded. Leave enough people to care for each household.\n\nMuster through Battle. Left-click or drag to select soldiers and right-click to move. Ground ovals show destination positions; put shields ahead of spears and choose a facing. Patrols, training and mustering remain in real time.\n\nBefore a village battle, civilians take shelter and soldiers form up. During combat, press Space to advance rounds or enable automatic rounds. Village time pauses until the battle ends. Check casualties and equipment, haul the loot and stand down the alert afterwards.", "군사 기술을 연구하고 훈련장, 소집할 주민과 창고 장비를 준비하세요. 민병대는 집결할 때 장비를 받고, 해산하면 반납한 뒤 본업으로 돌아갑니다. 가구를 돌볼 사람도 남겨 두세요.\n\n전투 메뉴에서 집결한 뒤 좌클릭이나 드래그로 병사를 선택하고 우클릭으로 이동합니다. 바닥의 타원은 도착할 자리를 표시합니다. 방패병을 앞에, 창병을 뒤에 두고 방향을 정하세요. 순찰, 훈련과 집결은 실시간으로 진행됩니다.\n\n마을 전투 전에는 주민이 대피하고 병사가 진형을 갖춥니다. 교전이 시작되면 Space로 라운드를 넘기거나 자동 진행을 켤 수 있습니다. 전투 중 마을 시간은 멈추고 끝나면 다시 흐릅니다. 피해와 장비를 확인하고 전리품을 옮긴 뒤 경계를 해제하세요.");
            // The last topic. Its first paragraph describes the same Save / Load control as
            // guide.save, and its closing paragraph repeats the curfew speed rule from the
            // controls topic.
            T("saving", "存档与常见问题", "Saving and troubleshooting", "저장과 문제 해결", "手册底部的「保存/读取」可管理存档。「继续游戏」读取最近的进度，手动存档可另留一份。指南的进度和收起状态也会保存。\n\n居民不工作时，先看看是否暂停、休息或吃饭，再检查职业等级、采集标记或生产订单、仓库材料，以及通往工位的路。建筑和畜栏的状态栏会显示等待原因。\n\n宵禁期间可用8倍速，天亮后回到4倍速。指南可随时收起或结束，之后按F1从手册继续。", "Use Save / Load at the bottom of this Handbook to manage saves. Manual saves preserve milestones; Continue normally loads recent progress. Walkthrough position, collapse and dismissal are saved with the village. Loading or resuming the guide never resets the world.\n\nWhen a resident is idle, check pause/rest, profession and grade, designated targets or orders, materials actually stored, and reachable routes. Building and pen status messages are more reliable than animation alone.\n\nUse 8x during curfew and normal speeds by day. Collapse or end the walkthrough whenever you prefer, and resume it from this Handbook without interrupting your village.", "이 수첩 하단의 저장/불러오기로 저장을 관리합니다. 수동 저장은 단계별 기록을 남기고 계속하기는 보통 최근 진행을 읽습니다. 안내 단계, 접기와 종료 상태도 마을과 함께 저장됩니다. 안내를 계속해도 세계는 초기화되지 않습니다.\n\n주민이 일하지 않으면 정지/휴식, 직업과 등급, 지정 대상이나 주문, 실제 입고 자재, 통로 순으로 확인하세요. 애니메이션보다 건물과 목장의 상태 설명을 보세요.\n\n야간 통금에는 8배속을 쓸 수 있습니다. 안내는 언제든 접거나 종료하고 이 수첩에서 계속할 수 있으며 마을 운영에는 영향을 주지 않습니다.");

            // The command book's texts, written to Entries under their full keys. The book's fixed
            // labels are Chinese source text in the authored tree; an entry whose Chinese matches a
            // label gives it a binding that follows the language, so those keys ("book.*") are
            // read by their text only.
            void K(string key, string zh, string en, string ko) { Entries[key] = new Entry(zh, en, ko); }
            // Six tab labels, which match the 1-6 shortcut in book.footer below: overview,
            // company, village, records, saves and settings. Because these book.* entries are
            // matched to the authored labels by their Chinese text, editing the zh column here
            // without the label in the tree leaves that label without a binding.
            K("book.tab.overview", "总览", "Overview", "개요");
            K("book.tab.company", "部队", "Troops", "부대");
            K("book.tab.village", "村庄", "Village", "마을");
            K("book.tab.records", "记录", "Records", "기록");
            K("book.tab.saves", "存档", "Saves", "저장");
            K("book.tab.settings", "设置", "Settings", "설정");
            // The runs of spaces between the two halves are part of the text and are stored as
            // they are. Trimming them joins the close hint and the page hint into one phrase.
            K("book.footer", "TAB 关闭     1-6 / 点击侧签切换页面", "TAB close     1-6 / click a side tab to turn the page", "TAB 닫기     1-6 / 옆 탭을 눌러 페이지 넘기기");
            K("book.overview.title", "村庄总览", "Village overview", "마을 개요");
            // A proper name given a translated form in each language rather than a single
            // spelling, so which name is shown follows the language setting.
            K("book.overview.name", "灰柳前哨站", "Greywillow Outpost", "회색버들 전초기지");
            K("book.overview.population", "人口", "Population", "인구");
            // A fixed weather word with no placeholder. A different weather would need another
            // key.
            K("book.overview.weather", "晴朗", "Clear", "맑음");
            K("book.overview.resources", "资源", "Resources", "자원");
            K("book.overview.status", "当前状态", "Current status", "현재 상황");
            K("book.company.record", "成员档案", "Member record", "대원 기록");
            K("book.company.training", "已解锁训练", "Unlocked training", "해금된 훈련");
            // Has the same three texts as ui.village_labor further down. The two are separate
            // keys, so changing one leaves the other as it is.
            K("book.village.labor", "村庄劳力", "Village labour", "마을 노동력");
            K("book.village.work_status", "工作状态", "Work status", "작업 현황");
            K("book.village.recruit", "招募", "Recruit", "모집");
            K("book.records.chronicle", "村庄纪事", "Village chronicle", "마을 연대기");
            K("book.records.life", "村庄生活", "Village life", "마을 생활");
            K("book.records.development", "发展记录", "Development record", "발전 기록");
            // Two keys with the same Chinese text would both match the same authored label. This
            // note and records.chronicle below have different prefixes, and only the book.* ones
            // are read by their text.
            K("book.records.note", "生产、建设和研究可直接安排。出征结果将在队伍归来后记录。",
                "Production, building and research can be ordered directly. Expedition results are recorded once the party returns.",
                "생산, 건설, 연구는 바로 지시할 수 있습니다. 원정 결과는 부대가 돌아온 뒤 기록됩니다.");
            K("book.saves.subtitle", "自动存档与手动存档", "Autosave and manual saves", "자동 저장과 수동 저장");
            K("book.saves.details", "详情", "Details", "상세");
            // A statement about autosave timing. tooltip.date_body repeats it, so a change to the
            // timing rule means editing both entries.
            K("book.saves.hint", "自动档每天开始时覆盖；手动档可随时保存或读取。",
                "The autosave is overwritten at the start of each day; manual slots save or load at any time.",
                "자동 저장은 매일 아침 덮어씁니다. 수동 슬롯은 언제든 저장하고 불러올 수 있습니다.");
            K("book.settings.choose", "选择设置分类", "Choose a category", "분류 선택");
            K("book.settings.details", "设置详情", "Setting details", "설정 상세");
            K("book.settings.defaults", "恢复默认", "Restore defaults", "기본값 복원");
            K("book.settings.back", "返回游戏", "Back to game", "게임으로 돌아가기");
            // Three rows of key bindings separated by \n, with runs of spaces between each action
            // and its key. The padding is literal characters, so reflowing the string changes the
            // layout. The bindings named here (E, SPACE, TAB, B, N, M) are text only and do not
            // follow any rebinding.
            K("book.settings.controls", "移动  WASD    互动  E\n翻滚  SPACE   指挥书  TAB\n建造  B       拆除  N       移动建筑  M",
                "Move  WASD    Interact  E\nRoll  SPACE   Command book  TAB\nBuild  B       Demolish  N       Move building  M",
                "이동  WASD    상호작용  E\n구르기  SPACE   지휘서  TAB\n건설  B       철거  N       건물 이동  M");
            K("book.campaign.orders", "出征命令", "Expedition orders", "원정 명령");
            K("book.campaign.choose", "为当前出征队选择目标。", "Choose a target for the current expedition squad.", "현재 원정대의 목표를 고르세요.");
            K("book.campaign.table", "战役桌", "Campaign table", "작전 탁자");
            K("book.campaign.scouts", "侦察报告", "Scout report", "정찰 보고");
            // Two \n\n breaks leave a blank line before the final instruction. The count of three
            // camps is fixed text, not a placeholder, and matches the three map labels and camp
            // names below.
            K("book.campaign.scout_report", "侦察兵发现了三处兽人营地。\n每处目标驻有不同规模的守军。\n\n打开地图，选择本次出征目标。",
                "Scouts have found three orc camps.\nEach target holds a garrison of a different size.\n\nOpen the map and choose this expedition's target.",
                "정찰병이 오크 야영지 세 곳을 찾았습니다.\n목표마다 수비대의 규모가 다릅니다.\n\n지도를 열어 이번 원정의 목표를 고르세요.");
            K("book.campaign.open_map", "打开战役地图", "Open the campaign map", "작전 지도 열기");
            K("book.campaign.open_hint", "点击  /  按 E", "Click  /  press E", "클릭  /  E 키");
            // Short labels for the three map markers. The two camp names further down are full
            // names, so the map and the list can show a marker's short label beside its longer
            // title.
            K("book.campaign.map_river", "河畔", "Riverside", "강변");
            K("book.campaign.map_ashen", "灰烬", "Ashen", "잿빛");
            K("book.campaign.map_hold", "据点", "Hold", "요새");
            K("book.campaign.river_outpost", "河畔哨站", "River Outpost", "강변 전초기지");
            K("book.campaign.warlord_hold", "兽人领主据点", "Warlord Hold", "군벌 요새");
            K("book.campaign.command", "命令", "Orders", "명령");
            // The \n splits the hint into two lines in every language. A one-line layout would
            // need the escape removed from all three columns.
            K("book.campaign.command_hint", "点击地图标记或营地条目\n即可开始出征", "Click a map marker or a camp entry\nto march out", "지도 표시나 야영지 항목을 눌러\n원정을 시작하세요");

            // Texts the book's pages, its tooltips and the company manager fill in at runtime.
            K("common.on", "开", "On", "켬");
            // Paired with common.on, which sits just above. Neither has a placeholder, so both
            // read the same wherever they are shown.
            K("common.off", "关", "Off", "끔");
            K("ui.locked", "未解锁", "Locked", "잠김");
            K("ui.empty_storage", "空储位", "Empty slot", "빈 칸");
            K("ui.enemy_siege", "敌军攻城", "Enemy siege", "적의 포위 공격");
            K("ui.village_labor", "村庄劳力", "Village labour", "마을 노동력");
            // {0} is the enemy count, and a pipe separates it from the status in all three
            // languages. An argument of 12 reads "Available | 12 enemies" or "Cleared | 12
            // enemies".
            K("campaign.status_available", "可出征 | {0} 名敌军", "Available | {0} enemies", "출정 가능 | 적 {0}명");
            K("campaign.status_cleared", "已清除 | {0} 名敌军", "Cleared | {0} enemies", "토벌 완료 | 적 {0}명");
            // The three texts are identical, so the language choice makes no difference for this
            // key. Whatever is passed as {0} and {1} appears unchanged on either side of the pipe.
            K("overview.season_weather", "{0}  |  {1}", "{0}  |  {1}", "{0}  |  {1}");
            // The two-space gaps around the pipe are literal and match the other overview.*
            // counters. Arguments 11 and 12 read "Villagers  11  |  beds 12".
            K("overview.population_housing_count", "村民  {0}  |  床位 {1}", "Villagers  {0}  |  beds {1}", "주민  {0}  |  침상 {1}");
            K("overview.idle_count", "空闲  {0}", "Idle  {0}", "유휴  {0}");
            K("overview.company_count", "部队  {0}", "Troops  {0}", "부대  {0}");
            K("overview.wounded_count", "伤员  {0}", "Wounded  {0}", "부상자  {0}");
            K("overview.food", "食物", "Food", "식량");
            K("overview.food_count", "食物  {0}", "Food  {0}", "식량  {0}");
            K("overview.gold_count", "金币  {0}", "Gold  {0}", "금화  {0}");
            K("overview.important", "重要提醒", "Important", "중요 알림");
            // Reads as a page counter. Arguments 2 and 5 give "Important  2/5", while
            // overview.important without numbers covers the single-page case.
            K("overview.important_pages", "重要提醒  {0}/{1}", "Important  {0}/{1}", "중요 알림  {0}/{1}");
            K("overview.no_report", "暂无紧急报告", "No urgent reports", "긴급 보고 없음");
            // {0} is the day number and {1} the days remaining. Day 12 with 3 left reads "Next
            // siege  day 12  |  3 days left". The Korean puts each number before its counter word,
            // and the indices keep the arguments in the same order.
            K("overview.next_siege", "下次攻城  第 {0} 天  |  剩余 {1} 天", "Next siege  day {0}  |  {1} days left", "다음 포위  {0}일차  |  {1}일 남음");
            K("overview.siege_imminent", "攻城就在今天（第 {0} 天）", "Siege today (day {0})", "오늘 포위 공격 ({0}일차)");
            K("overview.no_siege_scheduled", "暂无攻城计划", "No siege scheduled", "예정된 포위 없음");
            K("overview.siege_ended", "攻城威胁已解除", "The siege threat is over", "포위 위협이 사라졌습니다");
            // Three keys cover homes destroyed with people homeless, homes only, and homeless
            // only, so none of the texts needs conditional wording. The combined one takes two
            // arguments, and the others take one each.
            K("overview.alert_homes_destroyed_homeless", "{0} 栋住宅被毁，{1} 人无处安身", "{0} homes destroyed, {1} people without shelter", "집 {0}채 파괴, {1}명이 머물 곳 없음");
            K("overview.alert_homes_destroyed", "{0} 栋住宅被毁", "{0} homes destroyed", "집 {0}채 파괴");
            K("overview.alert_homeless", "{0} 人无处安身", "{0} people without a home", "{0}명이 집 없음");
            // {0} is food held and {1} the daily need, the same order as tooltip.food_body.
            // Arguments 8 and 21 read "Food short: 8 held, 21 needed a day".
            K("overview.alert_food_shortage", "食物不足：现有 {0}，每日需要 {1}", "Food short: {0} held, {1} needed a day", "식량 부족: 보유 {0}, 하루 필요 {1}");
            K("overview.alert_siege_today", "今天敌军攻城", "The enemy attacks today", "오늘 적이 공격합니다");
            K("overview.alert_siege_tomorrow", "明天敌军攻城", "The enemy attacks tomorrow", "내일 적이 공격합니다");
            K("overview.alert_severe_wounded", "{0} 名重伤员无法出征", "{0} severely wounded cannot march", "중상자 {0}명은 출정할 수 없음");
            K("overview.alert_light_wounded", "{0} 名轻伤员正在恢复", "{0} lightly wounded recovering", "경상자 {0}명 회복 중");
            // Three counts in one line: members, deployed and wounded. Arguments 9, 5 and 1 read
            // "9 members  |  5 deployed  |  1 wounded".
            K("company.summary", "{0} 名成员  |  出征 {1}  |  伤员 {2}", "{0} members  |  {1} deployed  |  {2} wounded", "대원 {0}명  |  출정 {1}  |  부상 {2}");
            K("company.expedition", "出征队伍", "Expedition squad", "원정대");
            // Shows the squad size against its limit. Arguments 5 and 6 read "Expedition squad  5
            // / 6". reserve_count just below joins its two values with spaces only.
            K("company.expedition_count", "出征队伍  {0} / {1}", "Expedition squad  {0} / {1}", "원정대  {0} / {1}");
            K("company.reserve", "预备队伍", "Reserve", "예비대");
            K("company.reserve_count", "预备队伍  {0}  {1}", "Reserve  {0}  {1}", "예비대  {0}  {1}");
            // The zh and ko texts use an en dash and a slash, while the English says "of".
            // Arguments 1, 8 and 20 read "1–8 of 20" in English and "1–8 / 20" in the other two.
            K("company.scroll_range", "{0}–{1} / {2}", "{0}–{1} of {2}", "{0}–{1} / {2}");
            K("company.expedition_short", "出征", "Expedition", "원정");
            K("company.reserve_short", "预备", "Reserve", "예비");
            K("company.instructions", "点击查看详情；拖到上栏编入出征队，拖到下栏移至预备队。",
                "Click for details; drag to the upper box to join the expedition, to the lower box for the reserve.",
                "눌러서 상세를 보고, 위 칸으로 끌면 원정대, 아래 칸으로 끌면 예비대가 됩니다.");
            // Ends in an ellipsis character: two ideographic-width ellipses in Chinese and a
            // single one in English and Korean. An argument of "Recruit" reads "Moving Recruit…".
            K("company.dragging", "正在调动 {0}……", "Moving {0}…", "{0} 이동 중…");
            K("company.cancelled", "已取消调动", "Move cancelled", "이동 취소");
            K("company.no_selection", "未选择成员", "No member selected", "선택한 대원 없음");
            K("company.no_promotion", "暂无可转职的方向", "No promotion available", "전직할 수 없음");
            K("company.no_targets", "此兵种没有转职方向", "This unit has no promotion", "이 병종은 전직이 없습니다");
            K("company.promotion_unavailable", "无法读取转职信息", "Promotion details unavailable", "전직 정보를 읽을 수 없음");
            K("company.training_unavailable", "无法读取训练信息", "Training details unavailable", "훈련 정보를 읽을 수 없음");
            // The target level 2 is fixed text, and only the experience still needed is a
            // placeholder. An argument of 15 reads "15 more experience to reach level 2".
            K("company.promotion_progress", "再获得 {0} 经验即可升到 2 级", "{0} more experience to reach level 2", "2레벨까지 경험치 {0} 남음");
            K("company.level_value", "等级 {0}", "Level {0}", "레벨 {0}");
            K("company.max_level", "经验 {0}  |  已达最高等级", "Experience {0}  |  highest level", "경험치 {0}  |  최고 레벨");
            // Arguments 30, 50 and 3 read "Experience 30 / 50  |  to level 3". Unlike
            // promotion_progress just above, this key takes the target level as {2}.
            K("company.xp_progress", "经验 {0} / {1}  |  距 {2} 级", "Experience {0} / {1}  |  to level {2}", "경험치 {0} / {1}  |  {2}레벨까지");
            K("company.attack", "攻击 {0}", "Attack {0}", "공격 {0}");
            // The three block states are separate keys: learned, needs a shield and locked. None
            // takes a placeholder.
            K("company.block_unlocked", "格挡：已掌握", "Block: learned", "방어: 습득");
            K("company.block_needs_shield", "格挡：需要盾牌", "Block: needs a shield", "방어: 방패 필요");
            K("company.block_locked", "格挡：尚未解锁", "Block: locked", "방어: 잠김");
            // {0} is a count and {1} the item list. The Chinese and Korean use a full-width colon.
            // Arguments 2 and "Spear, Shield" read "Equipment (2): Spear, Shield".
            K("company.equipment_summary", "装备 {0} 件：{1}", "Equipment ({0}): {1}", "장비 {0}개: {1}");
            K("company.no_equipment", "无", "None", "없음");
            K("company.equipment_cost", "{0}：需要 {1}", "{0}: needs {1}", "{0}: {1} 필요");
            K("company.normal", "状态良好", "Healthy", "양호");
            K("company.normal_health", "状态良好，可以出征", "Healthy and fit to march", "양호, 출정 가능");
            K("company.light_injury", "轻伤", "Lightly wounded", "경상");
            K("company.severe_injury", "重伤", "Severely wounded", "중상");
            // {0} is a health percentage and {1} a day count. The percent sign is literal, so 75
            // and 2 read "Lightly wounded  |  75% health in battle  |  well in 2 days".
            K("company.light_health", "轻伤  |  出战体力 {0}%  |  {1} 天后痊愈", "Lightly wounded  |  {0}% health in battle  |  well in {1} days", "경상  |  전투 체력 {0}%  |  {1}일 뒤 회복");
            // Takes only the day count. The "cannot march" part is fixed text.
            K("company.severe_health", "重伤  |  不能出征  |  {0} 天后好转", "Severely wounded  |  cannot march  |  better in {0} days", "중상  |  출정 불가  |  {0}일 뒤 호전");
            K("company.recruit", "新兵", "Recruit", "신병");
            K("company.recruitment_heading", "招募", "Enlistment", "모집");
            K("company.service_unavailable", "部队管理暂不可用", "Troop management is unavailable", "부대 관리를 쓸 수 없음");
            K("company.select_member", "请先选择一名成员", "Select a member first", "먼저 대원을 고르세요");
            // tooltip.severe_no_squad further down carries the same Chinese under a different key
            // with shorter English. Changing one does not update the other.
            K("company.severe_no_deploy", "重伤员不能编入出征队", "The severely wounded cannot join the expedition", "중상자는 원정대에 넣을 수 없습니다");
            K("company.squad_full", "出征队伍已满", "The expedition squad is full", "원정대가 가득 찼습니다");
            K("company.adjust_failed", "调整失败", "Could not move the member", "이동하지 못했습니다");
            // Four result messages for a member being moved: to the expedition, to the reserve,
            // already in the expedition, already in the reserve. None has a placeholder.
            K("company.to_expedition", "已编入出征队", "Moved to the expedition squad", "원정대로 편성했습니다");
            K("company.to_reserve", "已移至预备队", "Moved to the reserve", "예비대로 옮겼습니다");
            K("company.still_expedition", "已经在出征队中", "Already in the expedition squad", "이미 원정대에 있습니다");
            K("company.still_reserve", "已经在预备队中", "Already in the reserve", "이미 예비대에 있습니다");
            K("company.promotion_locked", "尚未达到转职等级", "Promotion level not reached", "전직 레벨에 이르지 못했습니다");
            K("company.promotion_failed", "转职失败", "Promotion failed", "전직 실패");
            // The Korean "(으)로" covers both particle forms because {0} is inserted as is and the
            // particle cannot follow the last sound of the inserted name.
            K("company.promoted", "已转职为{0}", "Promoted to {0}", "{0}(으)로 전직했습니다");
            // Arguments 4, 6 and 2 read "Assigned  4 / 6  |  domestic 2".
            K("household.assigned", "已分配  {0} / {1}  |  家务 {2}", "Assigned  {0} / {1}  |  domestic {2}", "배정  {0} / {1}  |  가사 {2}");
            // Three placeholders. Arguments 1, 11 and 12 read "Idle 1  |  housing 11 / 12".
            K("village.idle_housing", "空闲 {0}  |  住房 {1} / {2}", "Idle {0}  |  housing {1} / {2}", "유휴 {0}  |  주거 {1} / {2}");
            // The *_duties texts are fixed one-line descriptions, one per job, with no
            // placeholders. The hauler line further down has no matching tooltip.*_body or
            // tooltip.no_* key.
            K("village.farmer_duties", "翻地、播种、浇水和收获", "Tills, sows, waters and harvests", "밭 갈기, 파종, 물 주기, 수확");
            K("village.lumberjack_duties", "砍伐标记的树木并补种", "Fells marked trees and replants", "지정한 나무를 베고 다시 심음");
            K("village.miner_duties", "开采标记的石料和矿石", "Mines marked stone and ore", "지정한 돌과 광석 채굴");
            K("village.blacksmith_duties", "在铁匠铺打造装备", "Forges equipment at the smithy", "대장간에서 장비 제작");
            K("village.builder_duties", "搬运建材并建造蓝图", "Carries materials and raises blueprints", "자재를 옮기고 청사진을 건설");
            K("village.scholar_duties", "在书房编写书籍", "Writes books in the study", "서재에서 책 집필");
            K("village.hauler_duties", "把地上的物资搬进仓库", "Carries goods from the ground into the store", "바닥의 물자를 창고로 운반");
            K("village.working", "{0} 人工作中", "{0} working", "{0}명 작업 중");
            K("village.can_assign", "可以安排空闲村民", "Idle villagers can be assigned", "유휴 주민을 배정할 수 있음");
            K("village.no_idle", "没有空闲村民", "No idle villagers", "유휴 주민 없음");
            // Same meaning as overview.food but lowercase in English, so the word can sit
            // mid-sentence. Keeping separate keys lets each be cased differently.
            K("village.food", "食物", "food", "식량");
            K("village.recruit", "接纳移民", "Take in settlers", "이주민 받기");
            K("immigration.review", "移民申请在移民窗口审核", "Settlers' requests are reviewed in Immigration", "이주 신청은 이민 창에서 심사합니다");
            K("production.book_entry", "生产订单", "Production orders", "생산 주문");
            K("research.title", "科技", "Technology", "기술");
            K("research.shift", "学者在书房写书，书籍用于解锁科技。", "Scholars write books in a study; books unlock technology.", "학자는 서재에서 책을 쓰고, 책으로 기술을 해금합니다.");
            K("records.chronicle", "村庄纪事", "Village chronicle", "마을 연대기");
            // Four placeholders over two lines: day, population, wins and losses. Arguments 5, 11,
            // 2 and 0 read "Day 5  |  population 11" over "Expeditions won 2  |  lost 0".
            K("records.totals", "第 {0} 天  |  人口 {1}\n出征胜利 {2}  |  失利 {3}", "Day {0}  |  population {1}\nExpeditions won {2}  |  lost {3}", "{0}일차  |  인구 {1}\n원정 승리 {2}  |  패배 {3}");
            K("records.expedition_active", "有一支队伍正在出征", "A party is on an expedition", "원정 중인 부대가 있습니다");
            K("records.expedition_none", "目前没有进行中的远征", "No expedition under way", "진행 중인 원정 없음");
            // Two placeholders on two lines. Arguments 1 and 3 read "Camps cleared 1" over
            // "Technologies unlocked 3".
            K("records.development_totals", "已清除营地 {0}\n已解锁科技 {1}", "Camps cleared {0}\nTechnologies unlocked {1}", "토벌한 야영지 {0}\n해금한 기술 {1}");
            K("records.free_development", "村庄的发展由你决定。", "How the village grows is up to you.", "마을의 발전은 당신에게 달렸습니다.");
            // Four category names (display, graphics, audio, controls), followed by the individual
            // setting labels. None has a placeholder.
            K("settings.display", "显示", "Display", "화면");
            K("settings.graphics", "画面", "Graphics", "그래픽");
            K("settings.audio", "音频", "Audio", "소리");
            K("settings.controls", "操作", "Controls", "조작");
            K("settings.fullscreen", "全屏模式", "Full screen", "전체 화면");
            K("settings.resolution", "当前分辨率", "Resolution", "해상도");
            K("settings.quality", "画面质量", "Quality", "품질");
            K("settings.vsync", "垂直同步", "Vertical sync", "수직 동기화");
            K("settings.master_volume", "主音量", "Master volume", "전체 음량");
            K("settings.mute", "静音", "Mute", "음소거");
            K("settings.autosave", "设置会自动保存。", "Settings are saved automatically.", "설정은 자동으로 저장됩니다.");
            // Both adjusting and updated take a single {0}. The Chinese and Korean put it after a
            // colon, the Chinese one full-width.
            K("settings.adjusting", "正在调整：{0}", "Adjusting: {0}", "조정 중: {0}");
            K("settings.updated", "已更新：{0}", "Updated: {0}", "변경됨: {0}");
            K("settings.volume_updated", "音量已更新", "Volume updated", "음량을 바꿨습니다");
            K("settings.muted", "已静音", "Sound muted", "음소거했습니다");
            K("settings.unmuted", "已取消静音", "Sound on", "소리를 켰습니다");
            K("settings.restored", "已恢复默认设置", "Defaults restored", "기본값을 복원했습니다");
            K("language.changed", "语言已切换", "Language changed", "언어를 바꿨습니다");
            // Shares its timing statement with book.saves.hint above.
            K("tooltip.date_body", "每天清晨结算口粮、饮水和燃料，自动存档也在此时写入。", "Each morning food, water and fuel are settled and the autosave is written.", "매일 아침 식량, 물, 연료를 정산하고 자동 저장합니다.");
            K("tooltip.next_siege", "下次攻城：第 {0} 天", "Next siege: day {0}", "다음 포위: {0}일차");
            K("tooltip.population_title", "人口与住房", "Population and housing", "인구와 주거");
            // {0} is the people needing housing and {1} the places. Arguments 11 and 12 read "11
            // people need housing; there are 12 places."
            K("tooltip.population_body", "需要住房 {0} 人，现有床位 {1}。", "{0} people need housing; there are {1} places.", "주거가 필요한 사람 {0}명, 자리 {1}개.");
            K("tooltip.housing_free", "空余床位 {0}", "{0} places free", "빈자리 {0}");
            K("tooltip.housing_shortage", "住房不足，露宿的人心情会变差", "Housing is short; those sleeping out grow unhappy", "주거 부족: 노숙하는 사람의 기분이 나빠집니다");
            K("tooltip.roster_title", "部队", "Troops", "부대");
            // Arguments 9 and 7 read "9 members, 7 fit to march." roster_footer takes the
            // expedition cap on its own as {0}.
            K("tooltip.roster_body", "成员 {0} 人，其中 {1} 人可以出征。", "{0} members, {1} fit to march.", "대원 {0}명 중 {1}명 출정 가능.");
            K("tooltip.roster_footer", "每次出征最多 {0} 人", "At most {0} march on an expedition", "원정에는 최대 {0}명");
            K("tooltip.wounded_title", "伤员", "Wounded", "부상자");
            K("tooltip.wounded_body", "轻伤 {0} 人，重伤 {1} 人。", "{0} lightly wounded, {1} severely wounded.", "경상 {0}명, 중상 {1}명.");
            // Fixed text with no placeholder. The extra ration it describes is stated in numbers
            // only through tooltip.injured_ration below.
            K("tooltip.wounded_footer", "伤员每天多吃一份口粮；缺粮时不会恢复。", "The wounded eat one extra ration a day and do not heal without food.", "부상자는 하루 한 끼를 더 먹고, 식량이 없으면 회복하지 않습니다.");
            // The largest format in the group: five placeholders over three lines, {0} to {4}. If
            // filled with string.Format, it needs at least five arguments. {2} ends the first line
            // and {4} stands alone on the last, so either can take a whole sentence or an empty
            // string.
            K("tooltip.food_body", "现有食物 {0}，每日需要 {1}。{2}\n招募花费 {3} 食物。\n{4}", "Food held {0}, needed a day {1}. {2}\nEnlisting costs {3} food.\n{4}", "보유 식량 {0}, 하루 필요 {1}. {2}\n모집 비용 식량 {3}.\n{4}");
            // One placeholder. An argument of 3 reads "Lasts 3 days."
            K("tooltip.food_days", "可维持 {0} 天。", "Lasts {0} days.", "{0}일 버팁니다.");
            // The same "{0} {1}" in all languages, so only the arguments differ between languages.
            K("tooltip.food_stock_entry", "{0} {1}", "{0} {1}", "{0} {1}");
            K("tooltip.food_shortage_active", "正在缺粮：村民心情和工作都会受影响", "Food shortage: mood and work suffer", "식량 부족: 기분과 작업이 나빠집니다");
            // States the shortage rule in words. The threshold is a day's need and not a fixed
            // number.
            K("tooltip.food_shortage_rule", "食物不够一天的需要时就会缺粮", "A shortage starts when food falls below a day's need", "하루치보다 식량이 적으면 부족이 시작됩니다");
            // {0} is the day and {1} the days left. Arguments 12 and 3 read "The orcs attack on
            // day 12, 3 days from now."
            K("tooltip.siege_upcoming", "兽人将在第 {0} 天攻城，还剩 {1} 天。", "The orcs attack on day {0}, {1} days from now.", "오크가 {0}일차에 공격합니다. {1}일 남음.");
            K("tooltip.siege_now", "兽人今天攻城！", "The orcs attack today!", "오늘 오크가 공격합니다!");
            K("tooltip.siege_footer", "攻城前备好防线和民兵", "Ready the defences and militia before the siege", "포위 전에 방어선과 민병대를 준비하세요");
            // The Korean places {1} before {0} to fit its word order. Because the indices are
            // fixed, arguments 4 and 11 still read as four of eleven assigned in every language.
            K("tooltip.labor_body", "已分配 {0} / {1} 名村民。", "{0} of {1} villagers assigned.", "주민 {1}명 중 {0}명 배정.");
            // Three placeholders. Arguments 2, 6 and "trees" read "2 working, daily quota 6
            // trees".
            K("tooltip.job_output", "{0} 人工作，每日额度 {1} {2}", "{0} working, daily quota {1} {2}", "{0}명 작업, 하루 할당 {1} {2}");
            // The next three keys are bare counting words with no placeholder. The Chinese and
            // Korean forms (项, 棵, 그루, 번) are measure words that read correctly only after a
            // number.
            K("tooltip.farm_tasks", "项农活", "field tasks", "가지 농사일");
            K("tooltip.trees", "棵树", "trees", "그루");
            K("tooltip.mining_actions", "次开采", "mining strikes", "번 채굴");
            // Two counts. Arguments 2 and 5 read "2 hauling, 5 piles waiting on the ground".
            K("tooltip.hauler_format", "{0} 人搬运，地上还有 {1} 堆物资", "{0} hauling, {1} piles waiting on the ground", "{0}명 운반 중, 바닥에 {1}더미 대기");
            // The *_body descriptions and the no_* notices are registered as parallel sets
            // covering farmer, lumberjack, miner, blacksmith and builder. A new job needs one key
            // in each set.
            K("tooltip.farmer_body", "农夫在农田翻地、播种、浇水和收获。", "Farmers till, sow, water and harvest the fields.", "농부는 밭을 갈고 씨를 뿌리고 물을 주고 수확합니다.");
            K("tooltip.lumber_body", "伐木工砍伐标记的成熟树木。", "Lumberjacks fell the mature trees you mark.", "벌목꾼은 지정한 다 자란 나무를 벱니다.");
            K("tooltip.miner_body", "矿工开采标记的石料和矿石。", "Miners work the stone and ore you mark.", "광부는 지정한 돌과 광석을 캡니다.");
            K("tooltip.blacksmith_body", "铁匠用铁锭打造武器和护甲。", "Blacksmiths forge weapons and armour from iron.", "대장장이는 철로 무기와 갑옷을 만듭니다.");
            K("tooltip.builder_body", "建筑工把建材送到蓝图并完成施工。", "Builders bring materials to blueprints and raise them.", "건축공은 자재를 청사진으로 옮겨 건물을 세웁니다.");
            K("tooltip.no_farmer", "还没有农夫", "No farmers yet", "아직 농부가 없습니다");
            K("tooltip.no_lumber", "还没有伐木工", "No lumberjacks yet", "아직 벌목꾼이 없습니다");
            K("tooltip.no_miner", "还没有矿工", "No miners yet", "아직 광부가 없습니다");
            K("tooltip.no_blacksmith", "还没有铁匠", "No blacksmiths yet", "아직 대장장이가 없습니다");
            K("tooltip.no_builder", "还没有建筑工", "No builders yet", "아직 건축공이 없습니다");
            K("tooltip.villager_work", "村民工作", "Villager work", "주민 작업");
            K("tooltip.no_job_info", "没有这项工作的说明", "No details for this job", "이 작업의 설명이 없습니다");
            K("tooltip.recruit_unavailable", "这里不能接纳移民", "Settlers cannot be taken in here", "여기서는 이주민을 받을 수 없습니다");
            // {0} is the item noun and {1} the count, and the three languages order them
            // differently: the Chinese puts the count before the noun with a measure word, while
            // the Korean puts the noun first. Arguments "food" and 5, with an empty {2}, read
            // "Taking in a settler costs 5 food."
            K("tooltip.recruit_body", "接纳一名移民需要 {1} 份{0}。\n{2}", "Taking in a settler costs {1} {0}.\n{2}", "이주민 한 명에 {0} {1}개가 듭니다.\n{2}");
            K("tooltip.current_owned", "现有 {0}", "Held {0}", "보유 {0}");
            K("tooltip.expedition_body", "拖入此栏的成员会随下一次出征出发。", "Members dragged here march on the next expedition.", "여기로 끈 대원은 다음 원정에 나섭니다.");
            K("tooltip.severe_no_squad", "重伤员不能编入出征队", "The severely wounded cannot join", "중상자는 편성할 수 없습니다");
            K("tooltip.reserve_body", "预备队留守村庄，攻城时参与防守。", "The reserve stays home and defends the village in a siege.", "예비대는 마을에 남아 포위 때 방어합니다.");
            K("tooltip.scroll_more", "滚动鼠标滚轮查看更多", "Scroll the wheel to see more", "휠을 굴려 더 보기");
            K("tooltip.empty_expedition", "空出征席位", "Empty expedition place", "빈 원정 자리");
            K("tooltip.empty_expedition_body", "从预备队拖一名成员到这里。", "Drag a member here from the reserve.", "예비대에서 대원을 여기로 끌어오세요.");
            K("tooltip.empty_reserve_body", "这一栏暂时空着。", "This row is empty for now.", "이 줄은 지금 비어 있습니다.");
            K("tooltip.enlist_title", "招募士兵", "Enlist a soldier", "병사 모집");
            // Fixed text. The idle count that goes with it comes through tooltip.idle_current, and
            // the case with nobody idle through enlist_no_idle.
            K("tooltip.enlist_body", "用一名空闲村民和所需装备组建一名士兵。", "Turns an idle villager and the needed equipment into a soldier.", "유휴 주민 한 명과 필요한 장비로 병사를 만듭니다.");
            K("tooltip.idle_current", "当前空闲 {0} 人", "{0} idle now", "현재 유휴 {0}명");
            K("tooltip.enlist_no_idle", "没有空闲村民可以招募", "No idle villager to enlist", "모집할 유휴 주민이 없습니다");
            K("tooltip.promotion_title", "转职", "Promotion", "전직");
            K("tooltip.promotion_body", "达到等级后，用所需装备把成员转为更强的兵种。", "At the required level, equipment turns a member into a stronger unit.", "필요한 레벨이 되면 장비로 대원을 더 강한 병종으로 바꿉니다.");
            K("tooltip.promotion_demo", "每个兵种的转职方向不同", "Each unit has its own promotions", "병종마다 전직 방향이 다릅니다");
            // Five placeholders on three lines, with {2}: {3} as a label and value pair. Arguments
            // "Spearman", 2, "Attack", 5 and a status give "Spearman  |  level 2", then "Attack:
            // 5", then the status.
            K("tooltip.unit_summary", "{0}  |  等级 {1}\n{2}：{3}\n{4}", "{0}  |  level {1}\n{2}: {3}\n{4}", "{0}  |  레벨 {1}\n{2}: {3}\n{4}");
            K("tooltip.healthy_consequence", "可以全力出战", "Fights at full strength", "온전한 힘으로 싸웁니다");
            // A literal percent sign follows {0}. An argument of 75 reads "Fights at 75% health".
            K("tooltip.light_consequence", "以 {0}% 体力出战", "Fights at {0}% health", "체력 {0}%로 싸웁니다");
            K("tooltip.severe_consequence", "不能出征", "Cannot march", "출정할 수 없습니다");
            K("tooltip.light_recovery", "{0} 天后痊愈", "Well in {0} days", "{0}일 뒤 회복");
            K("tooltip.severe_recovery", "{0} 天后转为轻伤", "Lightly wounded in {0} days", "{0}일 뒤 경상으로 호전");
            K("tooltip.normal_ration", "每天吃 {0} 份口粮", "Eats {0} rations a day", "하루 {0}끼를 먹습니다");
            // Two counts. Arguments 2 and 1 read "Eats 2 rations a day, plus 1 to heal", a total
            // of 3.
            K("tooltip.injured_ration", "每天吃 {0} 份口粮，另加 {1} 份养伤", "Eats {0} rations a day, plus {1} to heal", "하루 {0}끼에 회복용 {1}끼를 더 먹습니다");
            K("tooltip.no_food_recovery", "缺粮时伤员不会恢复", "The wounded do not heal without food", "식량이 없으면 부상자가 회복하지 않습니다");
            K("tooltip.empty_item_body", "这个储位还没有指定物品。", "No item is kept in this slot.", "이 칸에는 지정한 물품이 없습니다.");
            // One placeholder. An argument of 14 reads "In store 14".
            K("tooltip.item_count", "库存 {0}", "In store {0}", "보관 {0}");
            // The item_* texts describe categories rather than single items. item_unknown gives a
            // general sentence for items outside the named categories.
            K("tooltip.item_food_crop", "可以食用的作物，也能留作口粮。", "A crop that can be eaten or kept as rations.", "먹거나 식량으로 둘 수 있는 작물입니다.");
            K("tooltip.item_seed", "种在农田里的种子。", "Seed for sowing in a field.", "밭에 뿌리는 씨앗입니다.");
            K("tooltip.item_wood", "建造和取暖用的木材。", "Timber for building and heating.", "건설과 난방에 쓰는 목재입니다.");
            K("tooltip.item_stone", "建造用的石料。", "Stone for building.", "건설에 쓰는 돌입니다.");
            K("tooltip.item_metalworking", "冶铁和锻造的材料。", "Material for smelting and smithing.", "제련과 단조에 쓰는 재료입니다.");
            K("tooltip.item_weapons", "部队使用的武器。", "A weapon for the troops.", "부대가 쓰는 무기입니다.");
            K("tooltip.item_armor", "部队使用的护甲。", "Armour for the troops.", "부대가 쓰는 갑옷입니다.");
            K("tooltip.item_unknown", "村庄储存的物品。", "An item kept in the village.", "마을에 보관된 물품입니다.");

            // The story dialogue: its button, the speakers the village's sequences name, the
            // commander's talk with Brandt and the militia captain, and the sequences the story
            // director plays in the village after a camp falls or before a siege.
            K("story.continue", "继续", "Continue", "계속");
            // Speaker names used as headings for dialogue lines. The militia speaker used in the
            // sequences below has no speaker key in this listing.
            K("story.speaker.armored_orc", "装甲兽人", "Armoured orc", "갑옷 오크");
            K("story.speaker.orc_warlord", "兽人督军", "Orc warlord", "오크 군벌");
            // The two commander.talk lines stand alone, outside the numbered story.* sequences.
            K("commander.talk.brandt", "先让各家吃饱、住下，其余的事自然会跟上。", "Feed and house the families first; the rest will follow.", "먼저 가구들을 먹이고 재우세요. 나머지는 따라옵니다.");
            K("commander.talk.founder_militia", "民兵随时待命。要出征时，下令就是。", "The militia stands ready. Give the word when we march.", "민병대는 준비되어 있습니다. 출정할 때 명령만 내리세요.");
            // Each line of a sequence is its own key, named by scene, speaker and a number. The
            // numbers are only text in the key, so nothing here sets the order of lines between
            // different speakers.
            K("story.defiance.brandt_01", "营地被攻下的消息会传到别的部落，他们不会善罢甘休。", "Word of the fallen camp will reach the other tribes. They will not let it pass.", "야영지가 무너졌다는 소식이 다른 부족에게 닿을 겁니다. 그냥 넘어가지 않겠지요.");
            K("story.defiance.militia_01", "那就让他们来。我们已经证明兽人也会被打败。", "Then let them come. We have shown the orcs can be beaten.", "오라고 하세요. 오크도 질 수 있다는 걸 보여 줬습니다.");
            // The outpost scene alternates between the orc and the militia, with orc lines _01 and
            // _02 and a militia _01 between them. An added line needs a new key, since an existing
            // number would overwrite.
            K("story.outpost.orc_01", "一座哨站算什么？灰烬营地的兵比你们杀的多十倍。", "One outpost? The Ashen Camp has ten warriors for every one you killed.", "전초기지 하나가 대수냐? 잿빛 야영지에는 너희가 죽인 수의 열 배가 있다.");
            K("story.outpost.militia_01", "灰烬营地在哪儿？", "Where is this Ashen Camp?", "잿빛 야영지는 어디 있지?");
            K("story.outpost.orc_02", "往东，过了烧焦的林子。去那儿，你们也会化成灰。", "East, past the burnt woods. Go there and you will burn too.", "동쪽, 불탄 숲 너머다. 가 보면 너희도 재가 될 거다.");
            // Two lines naming the camp and the hold. They use the same Ashen and hold names as
            // the map labels and camp entries in the command book.
            K("story.ashen.militia_01", "灰烬营地听命于一名督军，命令都来自山里的要塞。", "The Ashen Camp answered to a warlord; its orders came from a hold in the hills.", "잿빛 야영지는 군벌을 따랐습니다. 명령은 언덕의 요새에서 왔습니다.");
            K("story.ashen.brandt_01", "那要塞就是根子。让部队休整，准备好了再打。", "Then the hold is the root of it. Rest the troops and strike when we are ready.", "그 요새가 뿌리군요. 부대를 쉬게 하고 준비되면 칩시다.");
            // Three lines from three speakers, each numbered _01 because the numbering restarts
            // for each speaker.
            K("story.warlord.orc_01", "这还没完，小村子！我会带着所有部落回来！", "This is not the end, little village! I will return with every tribe behind me!", "이걸로 끝이 아니다, 작은 마을아! 모든 부족을 이끌고 돌아오겠다!");
            K("story.warlord.militia_01", "他逃了！随他去，要塞已经是我们的了。", "He is running! Let him go, the hold is ours.", "도망칩니다! 보내 주죠. 요새는 우리 것입니다.");
            K("story.warlord.brandt_01", "他会带着怒火回来。加固城墙，最后一战还在后头。", "He will come back angry. Strengthen the walls; the last fight is still ahead.", "분노해서 돌아올 겁니다. 성벽을 보강하세요. 마지막 싸움이 남았습니다.");
            // The siege scene: an envoy's demand followed by two replies. None has a placeholder,
            // so the texts are the same whatever the siege day.
            K("story.siege.envoy_01", "人类！首领要你们进贡。交了贡品，你们的墙还能立着。", "Humans! The chief wants tribute. Pay, and your walls stay standing.", "인간들! 족장이 공물을 원한다. 바치면 너희 성벽은 무사할 것이다.");
            K("story.siege.brandt_01", "我们掂量一下能拿出多少。回去告诉你们首领，他会得到答复。", "We will weigh what we can spare. Tell your chief he will have our answer.", "내줄 수 있는 만큼 따져 보겠다. 족장에게 답을 주겠다고 전해라.");
            K("story.siege.militia_01", "不管怎么决定，民兵都会守在墙上。", "Whatever we decide, the militia will be on the wall.", "무엇을 정하든 민병대는 성벽을 지킬 겁니다.");
        }
    }
}
