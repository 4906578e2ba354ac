using System;

namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers research, foraging, hunting, household-progression, task and tutorial texts in
        /// Chinese, English and Korean. Every write goes through the Entries indexer. A key that is
        /// registered again replaces the earlier text instead of failing, so whichever registration
        /// runs last for a key decides what is shown.
        /// </summary>
        private static void RegisterResearchProgression()
        {
            // Argument order is Chinese, English, Korean. Assigning through the indexer overwrites
            // any entry already stored under the key, so a mistyped duplicate key silently
            // replaces another text.
            void Text(string key, string zh, string en, string ko)
            {
                Entries[key] = new Entry(zh, en, ko);
            }

            // The parameter order differs from Text: Chinese name, English name, Chinese effect,
            // English effect, then Korean name and Korean effect. Both Korean strings come last,
            // so swapping the effect and Korean arguments still compiles but puts text under the
            // wrong language.
            void Tech(
                string id,
                string zh,
                string en,
                string effect,
                string english,
                string koreanName,
                string koreanEffect)
            {
                // Each call writes two keys. For id "trapping" these are "research.trapping" for
                // the name and "research.trapping_effect" for the effect. Because of this, no tech
                // id may equal another id followed by "_effect", or one tech's name would
                // overwrite the other's effect.
                Text("research." + id, zh, en, koreanName);
                Text("research." + id + "_effect", effect, english, koreanEffect);
            }

            // These general keys are registered alongside the research texts. They follow the same
            // overwrite rule, so if another registration for the same key runs later, its text
            // replaces these.
            Text("item.food_berries", "莓果", "Berries", "산딸기");
            Text("commander.order.gather", "采集", "Gather", "채집");
            Text("haul.waiting_access", "等待搬运通道", "Waiting for delivery access", "운반 경로 대기");
            Text("haul.waiting_storage", "等待仓库空间", "Waiting for storage space", "창고 공간 대기");
            // Branch and category keys end in capitalized names such as "Military" and "Food",
            // unlike the lowercase tech ids. Keep the exact spelling when adding a branch, because
            // the key is a plain string.
            Text("research.branch.Military", "民兵与武备", "Militia and Equipment", "민병과 군비");

            Tech(
                "militia_training",
                "民兵训练",
                "Militia Training",
                "解锁训练场。预备役从仓库领装，每4天轮训2小时，到训练场后开始计时。",
                "Unlock training grounds. Reserves collect equipment from storage and train for two hours every four days. Training time starts at the grounds.",
                "민병 훈련",
                "훈련장을 지을 수 있습니다. 예비병은 창고에서 장비를 받아 4일마다 두 시간씩 훈련합니다. 훈련 시간은 훈련장에 도착한 뒤부터 계산합니다.");

            Tech(
                "weapon_making",
                "武器制造",
                "Weapon Making",
                "解锁铁匠铺的剑、斧、长矛和盾牌配方。需要基础冶铁与木材加工；Ⅰ级铁匠即可制造。",
                "Unlock sword, axe, spear and shield recipes at the smithy. Requires ironworking and woodworking; level I smiths can craft them.",
                "무기 제작",
                "기초 제철과 목재 가공을 익히면 Ⅰ등급 대장장이가 대장간에서 검, 도끼, 창, 방패를 만들 수 있습니다.");

            Tech(
                "armor_making",
                "盔甲制造",
                "Armor Making",
                "解锁皮甲与铁甲制造，由Ⅱ级铁匠制作。防具是可选增强，不是民兵参战的前提。",
                "Unlock leather and iron armor for level II smiths. Armor is optional for militia.",
                "갑옷 제작",
                "Ⅱ등급 대장장이가 가죽 갑옷과 철갑옷을 만들 수 있습니다. 민병은 갑옷이 없어도 참전할 수 있습니다.");

            Text("research.category.Food", "食物生产", "Food Production", "식량 생산");
            Text("research.category.Crafts", "生产工艺", "Crafts and Construction", "생산 기술");
            Text("research.category.Society", "文化与生活", "Culture and Community", "문화와 생활");

            Text("research.branch.Foraging", "采集", "Foraging", "채집");
            Text("research.branch.Hunting", "狩猎", "Hunting", "사냥");
            Text("research.branch.Preservation", "食物保存", "Preservation", "식량 보존");
            Text("research.branch.Husbandry", "畜牧", "Husbandry", "축산");
            Text("research.branch.Woodwork", "木工", "Woodworking", "목공");
            Text("research.branch.Textiles", "制衣", "Clothing", "의복");
            Text("research.branch.Construction", "建筑", "Construction", "건축");
            Text("research.branch.Literature", "文学与阅读", "Literature", "문학과 독서");
            Text("research.branch.Community", "公共生活", "Community", "공공생활");
            Text("research.branch.Scholarship", "出版与研究", "Publishing and Research", "출판과 연구");

            Tech(
                "herbal_lore",
                "植物辨识",
                "Plant Identification",
                "莓果采集所需劳动减少10%。无需研究也能采集莓果。",
                "Reduce berry gathering labor by 10%. Basic gathering needs no research.",
                "식물 식별",
                "산딸기를 따는 데 드는 노동량이 10% 줄어듭니다. 연구 전에도 산딸기를 딸 수 있습니다.");

            Tech(
                "foraging_methods",
                "采集改良",
                "Foraging Methods",
                "莓果每批增加1份；不加快季节刷新。",
                "Gather one extra portion per berry patch; seasonal refresh is unchanged.",
                "채집 기술",
                "산딸기 한 곳에서 한 번에 1개 더 수확합니다. 다시 열리는 시기는 같습니다.");

            // {0} and {1} are handling minutes before and after the gear, filled in by the caller
            // rather than written as digits. All three languages must keep both indexes in the
            // same before/after order, or the reduction reads backwards.
            Tech(
                "trapping",
                "陷阱制作",
                "Trapping",
                "猎人可用1木材制作猎具，将一次猎物处理时间从{0}降至{1}分钟。没有木材也能照常狩猎。",
                "Spend one wood preparing hunting gear to reduce carcass handling from {0} to {1} labor minutes. Hunters still shoot the animal; hunting remains available without wood.",
                "덫 제작",
                "사냥꾼이 목재 1개로 사냥 도구를 준비하면 사냥감 손질 시간이 {0}분에서 {1}분으로 줄어듭니다. 목재가 없어도 사냥할 수 있습니다.");

            // Four placeholders: {0} and {1} are the current game and leather, {2} and {3} the
            // improved amounts. The Korean text gives game and leather for each pair in the same
            // index order as the other two, so a reorder must be made in all three strings.
            Tech(
                "hunting_gear",
                "猎具改良",
                "Improved Hunting Gear",
                "每次狩猎产出由{0}野味、{1}皮革提高至{2}野味、{3}皮革。铁制工具配发后还可提高猎人劳动效率。",
                "Increase each hunt from {0} game and {1} leather to {2} game and {3} leather. Equipped iron tools also improve labor efficiency.",
                "사냥 도구 개량",
                "사냥 한 번에 얻는 사냥 고기와 가죽이 각각 {0}개와 {1}개에서 {2}개와 {3}개로 늘어납니다. 철제 도구를 지급하면 작업 효율도 오릅니다.");

            // The twelve seeds and the retry when storage is full are written as literals, not
            // placeholders. If the granted amount changes in game data, all three strings need
            // editing by hand. The same applies to every fixed number in these effect texts.
            Tech(
                "basic_farming",
                "基础耕作",
                "Basic Farming",
                "解锁农田规划与基础作物。首次完成获得12份胡萝卜种子；库存满时稍后补发。无年份限制。",
                "Unlock fields and basic crops. Grants twelve carrot seeds once, retried if storage is full. No calendar requirement.",
                "기초 경작",
                "밭을 만들고 기본 작물을 심을 수 있습니다. 처음 연구를 마치면 당근 씨앗 12개를 받습니다. 창고가 가득 차면 자리가 날 때 지급합니다.");

            // The bonus is stated as about 15% of base maximum yield with a floor of one. For
            // example, a base maximum of 4 gives 0.6, which is raised to 1, while a base maximum
            // of 20 gives 3.
            Tech(
                "seed_selection",
                "种子选育",
                "Seed Selection",
                "作物收成增加基础最高产量的约15%，至少增加1份。不会改变生长时间或返还种子数量。",
                "Increase crop yield by about 15% of base maximum yield, at least one. Growth and returned seeds remain unchanged.",
                "종자 선별",
                "수확량이 기본 최대 수확량의 약 15%만큼, 최소 1개 늘어납니다. 자라는 시간과 돌려받는 씨앗 수는 같습니다.");

            Tech(
                "gardening",
                "园艺栽培",
                "Horticulture",
                "解锁南瓜和亚麻种植；已有高级农民等级要求继续生效。",
                "Unlock pumpkin and flax cultivation. Existing profession grade requirements still apply.",
                "원예",
                "호박과 아마를 재배할 수 있습니다. 작물별 농부 등급 조건도 충족해야 합니다.");

            Tech(
                "animal_husbandry",
                "家畜饲养",
                "Animal Husbandry",
                "解锁牧场门和指示牌。闭合围栏、留出足够草地，商队到访时购买羊、鸡、牛或猪；无年份限制。",
                "Unlock pasture gates and signs. Enclose enough grass and buy sheep, chickens, cows or pigs from a visiting caravan. No calendar requirement.",
                "가축 사육",
                "목초지 문과 표지판을 설치할 수 있습니다. 풀밭을 울타리로 둘러싸고 상단에서 양, 닭, 소, 돼지를 구입하세요.");

            Tech(
                "animal_breeding",
                "畜群繁育",
                "Animal Breeding",
                "满足饲养、成年配对和容量条件时，繁育周期缩短1天，最短1天。",
                "Reduce breeding intervals by one day, minimum one, while care, adult pairs and spare capacity remain required.",
                "가축 번식",
                "먹이가 충분하고 성체 한 쌍과 빈자리가 있으면 번식 주기가 하루 줄어듭니다. 가장 짧은 주기는 하루입니다.");

            Tech(
                "wood_processing",
                "木材加工",
                "Wood Processing",
                "解锁锯木场和木板配方，为家具、运输和工具制造提供部件。",
                "Unlock sawmills and plank production for furniture, transport and tool making.",
                "목재 가공",
                "제재소에서 판자를 만들 수 있습니다. 판자는 가구와 운송 장비, 도구 제작에 쓰입니다.");

            Tech(
                "furniture_making",
                "家具制作",
                "Furniture Making",
                "解锁家庭家具配方，满足家庭进阶和公共阅读的需要。",
                "Unlock household furniture and the foundation for public reading.",
                "가구 제작",
                "가정용 가구를 만들 수 있습니다. 가구는 가구 등급 상승과 공동 독서에 필요합니다.");

            Tech(
                "fine_woodwork",
                "精细木工",
                "Fine Woodworking",
                "家具制作劳动效率提高20%，并作为高级货运的前置。",
                "Improve furniture labor efficiency by 20% and enable advanced transport research.",
                "정밀 목공",
                "가구를 만드는 작업 효율이 20% 오릅니다. 고급 운송 기술을 연구하는 데도 필요합니다.");

            Tech(
                "basic_ironworking",
                "基础冶铁",
                "Basic Ironworking",
                "解锁炭窑、熔炉和铁锭配方。采矿不需要先研究冶铁。",
                "Unlock charcoal kilns, furnaces and iron smelting; mining itself remains available.",
                "기초 제철",
                "숯가마와 용광로를 짓고 철괴를 만들 수 있습니다. 광석은 연구 전에도 캘 수 있습니다.");

            Tech(
                "iron_tools",
                "铁制工具",
                "Iron Tools",
                "解锁铁制工具。配发后，农民、伐木工、矿工、木工、裁缝和猎人的相关劳动效率提高25%。",
                "Unlock iron tool production. Equipped farmers, lumberjacks, miners, carpenters, tailors and hunters gain 25% relevant labor efficiency.",
                "철제 도구",
                "철제 도구를 만들 수 있습니다. 도구를 지급받은 농부, 벌목꾼, 광부, 목수, 재봉사, 사냥꾼의 해당 작업 효율이 25% 오릅니다.");

            // The two-leather starting recipe is also quoted in the household help and supply
            // guide texts below. Changing that cost means editing those strings as well.
            Tech(
                "hide_working",
                "皮毛加工",
                "Hide Working",
                "解锁改良皮衣配方：1皮革制成1基础衣物。未研究时仍可用2皮革缝制衣物。",
                "Unlock one leather per basic garment instead of the initial two-leather recipe.",
                "가죽 가공",
                "기본 옷 한 벌에 필요한 가죽이 2개에서 1개로 줄어듭니다.");

            Tech(
                "wool_weaving",
                "羊毛纺织",
                "Wool Weaving",
                "解锁羊毛制衣配方，让畜牧原料形成稳定的家庭衣物供应。",
                "Unlock wool clothing production from livestock materials.",
                "양모 직조",
                "가축에게서 얻은 양모로 옷을 만들 수 있습니다.");

            // A literal recipe of 1 wool and 90 labor minutes, stated in all three languages. Keep
            // it matching the recipe data.
            Tech(
                "fine_tailoring",
                "精细裁缝",
                "Fine Tailoring",
                "制衣劳动效率提高20%，并解锁Ⅲ级裁缝以1羊毛、90劳动分钟制作1衣物的配方。",
                "Improve clothing labor efficiency by 20% and unlock a grade III recipe making one garment from one wool in 90 labor minutes.",
                "정밀 재봉",
                "옷 만드는 효율이 20% 오릅니다. Ⅲ등급 재봉사는 양모 1개로 90분 동안 옷 한 벌을 만들 수 있습니다.");

            Tech(
                "warm_homes",
                "住房保温",
                "Home Insulation",
                "解锁木屋保温升级；另行施工后床位增加，取暖消耗降低。",
                "Unlock cottage improvements, increasing beds and reducing heating costs after construction.",
                "주택 단열",
                "목조 주택을 단열할 수 있습니다. 공사를 마치면 침상이 늘어나고 난방 연료가 덜 듭니다.");

            // The capacity is 5 without research and 10 after this tech. The next tech states 15,
            // which is three times the base of 5, not 10 plus 5. Both texts quote base 5, so
            // changing the base capacity means updating both.
            Tech(
                "improved_hauling",
                "运输改良",
                "Improved Hauling",
                "新一趟搬运的容量由基础5提高至10，不改变已携带货物。",
                "Double base hauling capacity from five to ten on newly assigned loads.",
                "운반 개선",
                "한 번에 운반하는 기본 수량이 5개에서 10개로 늘어납니다. 다음 짐부터 적용됩니다.");

            Tech(
                "advanced_logistics",
                "货运组织",
                "Freight Organization",
                "新一趟搬运容量提高至基础值的3倍（5→15），需要木工、运输和论文相关前置。",
                "Triple base hauling capacity from five to fifteen; requires woodworking, transport and academic prerequisites.",
                "화물 운송",
                "한 번에 운반하는 기본 수량이 5개에서 15개로 늘어납니다. 목공, 운반, 논문 관련 선행 연구가 필요합니다.");

            Tech(
                "publishing",
                "杂志出版",
                "Magazine Publishing",
                "解锁Ⅱ级学者的杂志配方。报纸是书房自带的基础产品。",
                "Unlock magazine writing for level II scholars. Newspaper writing is available initially.",
                "잡지 출판",
                "Ⅱ등급 학자가 잡지를 쓸 수 있습니다. 신문은 연구 전에도 서재에서 쓸 수 있습니다.");

            Tech(
                "research_methods",
                "研究方法",
                "Research Methods",
                "书籍编写效率提高15%。",
                "Book writing is 15% faster.",
                "연구 방법",
                "책을 쓰는 작업 효율이 15% 오릅니다.");

            Tech(
                "academic_methods",
                "论文撰写",
                "Thesis Writing",
                "解锁Ⅳ级学者的论文配方。无需先研究小说。",
                "Unlock thesis writing for level IV scholars without requiring novels.",
                "논문 집필",
                "Ⅳ등급 학자가 논문을 쓸 수 있습니다. 소설 집필을 먼저 연구할 필요는 없습니다.");

            Tech(
                "literary_studies",
                "小说创作",
                "Novel Writing",
                "解锁Ⅲ级学者的小说配方，通向公共阅读等文化发展。",
                "Unlock novel writing for level III scholars and cultural development.",
                "소설 집필",
                "Ⅲ등급 학자가 소설을 쓸 수 있습니다. 이후 공동 독서를 연구할 수 있습니다.");

            // A literal recipe of 1 wood and 120 labor minutes, stated in all three languages.
            Tech(
                "public_reading",
                "公共阅读",
                "Public Reading",
                "解锁编印文化读物：1木材、120劳动分钟制成1文化读物。原有文化读物配方保持开放，家庭进阶不强制研究小说。",
                "Unlock printing one cultural volume from one wood in 120 labor minutes. Basic volumes remain available without novel research.",
                "공동 독서",
                "목재 1개로 120분 동안 교양서 한 권을 인쇄할 수 있습니다. 기존 집필 방식도 계속 사용할 수 있습니다. 가구 등급을 올리는 데 소설 연구는 필요하지 않습니다.");

            Text("village.gatherer", "采集工", "Gatherer", "채집가");
            Text("village.hunter", "猎人", "Hunter", "사냥꾼");
            Text("subsistence.hunting_ground", "野生猎物", "Hunting Ground", "야생 사냥감");
            // The single placeholder is wrapped by fixed text in each language. The English and
            // Korean forms put the word before {0}, while the Chinese form attaches it directly
            // without a space.
            Text("subsistence.patch_title", "野生{0}", "Wild {0}", "야생 {0}");
            Text(
                "subsistence.marked",
                "已标记；空闲成人会优先采集，不受储粮目标限制。",
                "Marked; idle adults prioritize gathering even with sufficient reserves.",
                "지정됨. 식량이 충분해도 한가한 성인이 우선 채집합니다.");
            // Placeholders {0} to {4} appear in every language. {2} is followed by a literal
            // percent sign, so the value passed must already be on a 0–100 scale; a fraction such
            // as 0.5 would display as "0.5%". The \n breaks split the panel into four lines in
            // each language.
            Text(
                "subsistence.foraging_details",
                "食物：{0} · 每季一批 {1} 份\n采集进度 {2}%\n{3}\n需要 {4} 分钟采集，另计往返与搬运。每季刷新一批，剩余不叠加，冬季也可采集。家务人员优先照顾家庭，余暇按需采集；其他空闲居民也可帮忙。",
                "Food: {0}; one batch of {1} each season\nLabor: {2}%\n{3}\n{4} minutes plus travel and hauling. Refills once per season, including winter; missed batches never stack. Household care comes first, then foraging when reserves are low. Other idle residents may help.",
                "식량: {0} · 계절마다 {1}개 한 묶음\n채집 진행 {2}%\n{3}\n채집 {4}분과 이동·운반 시간이 필요합니다. 겨울을 포함해 매 계절 한 번 회복하며 누적되지 않습니다. 가사를 우선하며 식량이 부족하면 채집하고, 다른 한가한 주민도 돕습니다.");
            Text(
                "subsistence.next_season",
                "本季已采完，下季刷新一批。",
                "Harvested this season; refills next season.",
                "이번 계절 수확 완료. 다음 계절에 회복합니다.");
            Text(
                "subsistence.winter_closed",
                "冬季无可采收食物；依靠储粮和狩猎，春季恢复采集。",
                "No winter harvest. Use stored food and hunting; gathering resumes in spring.",
                "겨울에는 수확할 수 없습니다. 저장 식량과 사냥을 이용하세요. 봄에 채집을 재개합니다.");
            Text(
                "subsistence.recovery_days",
                "还需 {0} 天恢复",
                "Recovers in {0} days",
                "회복까지 {0}일");
            Text(
                "progression.plants_locked",
                "需要研究「野菜辨识」。",
                "Research Edible Plants first.",
                "먼저 식용 식물 식별을 연구하세요.");
            Text("village.gather_berries", "采集食物", "Foraging", "식량 채집");
            // {3} is shown with a trailing percent sign, so it expects a 0–100 value. {2} is the
            // remaining recovery days, while {4} is the full recovery period after a hunt. Keep
            // both in the same positions in all three strings.
            Text(
                "subsistence.hunting_details",
                "分配猎人可自动狩猎，全年可用。\n每次产出：野味 {0}、皮革 {1}\n猎物恢复还需 {2} 天 · 劳动进度 {3}%\n每次狩猎后{4}天恢复，不累积产出。冬季可补充食物，但仍需储粮。",
                "Assign hunters to hunt year-round.\nYield: {0} game, {1} leather\nRecovery: {2} days; labor: {3}%\nRecovers in {4} days without stacked yields. Winter hunting supplements stored food.",
                "사냥꾼은 일 년 내내 사냥합니다.\n생산: 고기 {0}, 가죽 {1}\n회복까지 {2}일 · 진행 {3}%\n사냥 후 {4}일 뒤 회복하며 누적되지 않습니다. 겨울에도 저장 식량이 필요합니다.");
            Text(
                "progression.farming_locked",
                "需要研究「基础耕作」。",
                "Research Basic Farming first.",
                "기초 경작 연구가 필요합니다.");
            Text(
                "progression.husbandry_locked",
                "需要研究「家畜饲养」。",
                "Research Animal Husbandry first.",
                "가축 사육 연구가 필요합니다.");
            Text(
                "subsistence.foraged",
                "采集野生食物",
                "Gather wild food",
                "야생 식량 채집");
            Text(
                "subsistence.hunted",
                "狩猎获得食物",
                "Hunt wild game",
                "사냥으로 식량 확보");
            Text("subsistence.gatherers", "分配采集工", "Assign gatherers", "채집가 배정");
            Text("subsistence.hunters", "分配猎人", "Assign hunters", "사냥꾼 배정");
            Text("progression.wild_game", "野味", "Wild Game", "사냥 고기");
            Text("progression.smoked_game", "烟熏野味", "Smoked Game", "훈제 사냥 고기");
            Text("progression.cheese", "奶酪", "Cheese", "치즈");
            Text("progression.hide_clothing", "缝制皮衣", "Make Hide Clothing", "가죽옷 짓기");
            Text("progression.worked_hide_clothing", "改良皮衣", "Tailor Hide Clothing", "가죽옷 개량");
            Text("progression.fine_clothing", "精细制衣", "Tailor Fine Clothing", "고급 옷 짓기");
            Text("progression.dry_game", "风干野味", "Dry Game", "사냥 고기 말리기");
            Text("progression.smoke_game", "烟熏野味制作", "Smoke Game", "사냥 고기 훈제하기");
            Text("progression.make_cheese", "制作奶酪", "Make Cheese", "치즈 만들기");
            Text("progression.public_volumes", "编印文化读物", "Print Cultural Volumes", "교양서 인쇄");
            Text("resident.work.hunting", "狩猎", "Hunting", "사냥");
            Text("resident.work.butcher", "处理猎物", "Preparing game", "사냥감 손질");
            // {5} comes first in the text but has the highest index, so the arguments are ordered
            // by index, not by where they appear. {0} is shown out of a literal 100, and {3} is a
            // percentage on a 0–100 scale.
            Text(
                "subsistence.hunting_live",
                "{5} · 生命 {0}/100\n产出：野味 {1}、皮革 {2}\n猎物处理：{3}% · 恢复还需 {4} 天\n猎人处理好肉和皮革后，需搬回仓库。",
                "{5} · Health {0}/100\nYield: {1} game, {2} leather\nButchering: {3}% · Recovery: {4} days\nMeat and hides must be hauled to storage after butchering.",
                "{5} · 체력 {0}/100\n생산: 고기 {1}, 가죽 {2}\n손질: {3}% · 회복 {4}일\n손질한 고기와 가죽은 창고로 운반해야 합니다.");
            Text(
                "subsistence.living",
                "活动中",
                "Alive",
                "활동 중");
            Text(
                "subsistence.carcass",
                "等待处理的猎物",
                "Carcass awaiting preparation",
                "손질 대기 중");
            Text(
                "subsistence.recovering",
                "栖息地恢复中",
                "Habitat recovering",
                "서식지 회복 중");
            Text(
                "growth.household_level_two_help",
                "安排采集工收集两类野生主食，猎人提供皮毛；裁缝可用2皮革制作基础衣物，无需先发展农业和畜牧。保持供水、供暖和配送道路畅通，实际供餐后才计入家庭记录。",
                "Gather two wild staple types and obtain leather from hunters. Tailors can make basic clothing from two leather before farming or husbandry. Keep water, heating and deliveries available; actual meals count.",
                "채집가는 야생 주식을 모으고 사냥꾼은 가죽을 구합니다. 재봉사는 가죽 2개로 기본 옷 한 벌을 만듭니다. 농사나 목축을 먼저 시작할 필요는 없습니다. 물과 연료가 집까지 닿도록 길을 열어 두세요. 실제로 차린 식사만 가구 기록에 반영됩니다.");
            Text(
                "growth.level_two_unlocked",
                "Ⅱ级学者可编写杂志；Ⅰ级学者已可编写报纸并研究基础科技。",
                "Level II scholars can write magazines. Level I scholars can already write newspapers and research basic technologies.",
                "Ⅰ등급 학자는 신문을 쓰고 기초 기술을 연구합니다. Ⅱ등급부터 잡지도 쓸 수 있습니다.");
            Text(
                "growth.household_level_two_complete",
                "家庭已达到Ⅱ级。学者从Ⅰ级就能编写报纸；Ⅱ级学者在研究杂志出版后可编写杂志，进一步研究家具制作等技术。农业和畜牧也由关键科技开放。",
                "The household reached level II. Level I scholars already write newspapers; level II scholars can write magazines after researching Magazine Publishing, leading to Furniture Making. Farming and husbandry unlock through technology.",
                "가구가 Ⅱ등급이 되었습니다. 잡지 출판을 연구하면 Ⅱ등급 학자가 잡지를 써서 가구 제작 등 다음 연구를 진행할 수 있습니다. 농사와 목축도 연구를 통해 열립니다.");
            Text(
                "growth.first_furniture_help",
                "先用Ⅱ级学者研究木材加工和杂志出版，再研究家具制作。安排木工在工作坊以木板制作家具；商队购买家具也有效。",
                "Use level II scholars to research Wood Processing, Magazine Publishing and Furniture Making, then have carpenters produce furniture from planks. Purchased furniture also counts.",
                "Ⅱ등급 학자에게 목재 가공과 잡지 출판을 연구시킨 뒤 가구 제작을 연구하세요. 목수가 작업장에서 판자로 가구를 만들 수 있습니다. 상단에서 사 와도 됩니다.");
            Text(
                "growth.first_furniture_complete",
                "家具准备好了。将家庭供应目标设为Ⅲ，让家务人员送回家具，并持续供应多样主食、肉类、衣物和供暖。学者从Ⅰ级起就能工作，不需要等到Ⅲ级。",
                "Furniture is ready. Set household supply target III and maintain diverse staples, meat, clothing and heating. Scholars can already work at level I.",
                "가구가 준비되었습니다. 가구 공급 목표를 Ⅲ등급으로 정하면 가사를 맡은 주민이 가구를 집으로 옮깁니다. 여러 주식과 고기, 옷, 땔감을 꾸준히 공급하세요. 학자는 Ⅰ등급부터 배정할 수 있습니다.");
            Text(
                "growth.household_research_help",
                "安排Ⅰ级及以上家庭的居民成为学者，在书房编写报纸并研究基础冶铁。完成研究后再建设炭窑和熔炉。",
                "Assign level I or higher residents as scholars, write newspapers and research Basic Ironworking before building kilns and furnaces.",
                "Ⅰ등급 이상 가구의 주민을 학자로 배정하세요. 서재에서 신문을 쓰고 기초 제철을 연구한 뒤 숯가마와 용광로를 지으세요.");
            Text(
                "growth.household_research_hint",
                "Ⅰ级起可安排学者，研究后再建冶炼设施。",
                "Scholars start at level I; research unlocks smelting facilities.",
                "학자는 Ⅰ등급부터 배정할 수 있습니다. 제련 시설은 기초 제철 연구를 마친 뒤 지으세요.");
            // A multi-line guide. A blank line, made by two \n in a row, separates the supply
            // section from the progression section in every language, so edits must keep that
            // separator.
            Text(
                "growth.supply_guide",
                "早期生活供应\n食物：家务人员和其他空闲成人采集莓果；猎人提供肉类和皮毛。\n衣物：裁缝用皮革制作基础衣物，农业与畜牧并非前置。\n配送：保持水井、仓库与住宅之间道路畅通。实际供餐和穿衣才计入家庭记录。\n\nⅠ级：可安排学者写报纸，研究基础科技。Ⅱ级学者可写杂志。\n家具：木材加工→杂志出版→家具制作，或从商队购买。\nⅢ级：多样饮食、肉类和家具支持生活进阶。\n农业：研究基础耕作后开放农田并领取初始种子。\n畜牧：研究家畜饲养后开放圈养与首批家畜。\n所有产业由科技开放，无固定年份要求。",
                "Early supplies\nHousehold carers gather berries in their spare time; hunters provide meat and leather. Tailors make basic clothing from leather before farming or livestock. Keep delivery routes open; actual meals and clothing count.\n\nAt level I, assign scholars and write newspapers; level II unlocks magazine writing. Wood Processing, magazines and Furniture Making lead to furniture. Research Basic Farming for fields and starter seeds, or Animal Husbandry for livestock. No fixed calendar year is required.",
                "초반 생활 물자\n식량: 가사를 맡은 주민과 한가한 성인은 산딸기를 따고, 사냥꾼은 고기와 가죽을 구합니다.\n옷: 재봉사는 가죽으로 옷을 만듭니다.\n운반: 우물과 창고, 집 사이의 길을 열어 두세요. 실제 식사와 옷 지급이 가구 기록에 반영됩니다.\n\nⅠ등급 학자는 신문을 쓰고 기초 기술을 연구합니다. Ⅱ등급부터 잡지를 쓸 수 있습니다.\n가구: 목재 가공과 잡지 출판을 거쳐 가구 제작을 연구하거나 상단에서 구입하세요.\nⅢ등급 가구에는 여러 주식과 고기, 가구가 필요합니다.\n기초 경작을 연구하면 밭과 첫 씨앗이, 가축 사육을 연구하면 목초지와 가축 거래가 열립니다. 연도 제한은 없습니다.");
            Text(
                "tasks.progression_food",
                "建立采猎供应",
                "Establish Foraging and Hunting",
                "채집과 사냥으로 식량 확보");
            Text(
                "tasks.progression_food_desc",
                "采集野生食物、狩猎，安排搬运与住房。农田和家畜由后续科技解锁，不需要先播种。",
                "Gather and hunt food, assign hauling and provide housing. Farming and livestock are unlocked through research.",
                "야생 식량을 채집하고 사냥하세요. 운반할 일손과 주민이 살 집도 마련하세요. 농사와 목축은 이후 연구로 시작할 수 있습니다.");
            Text(
                "tasks.progression_roles",
                "安排采猎分工",
                "Assign Subsistence Work",
                "채집가와 사냥꾼 배정");
            Text(
                "tasks.progression_roles_desc",
                "在工作窗口各分配一名采集工和猎人，先靠野外食物建立供应。",
                "Assign a gatherer and a hunter in the work window to establish wild food supplies.",
                "작업 창에서 채집가와 사냥꾼을 한 명씩 배정해 식량을 마련하세요.");
            // These older task keys are filled from entries read back after the Text calls above.
            // They must stay below those calls, because the reads depend on the progression keys
            // already being set. They also copy the stored value at this moment: a later Text call
            // for "tasks.progression_roles" stores a new Entry and would not change
            // "tasks.prepare_fields".
            Entries["tasks.prepare_fields"] = Entries["tasks.progression_roles"];
            Entries["tasks.prepare_fields_desc"] = Entries["tasks.progression_roles_desc"];
            // Same rule as the two lines above. "tasks.secure_food" takes whatever
            // "tasks.progression_food" holds at this point, so any later re-registration of the
            // source key has to be repeated here.
            Entries["tasks.secure_food"] = Entries["tasks.progression_food"];
            Entries["tasks.secure_food_desc"] = Entries["tasks.progression_food_desc"];
            // Tutorial keys are grouped by speaker and step, with a numbered suffix for each line.
            // Adding a line means registering a new suffix here in all three languages.
            Text(
                "tutorial.brandt.basics_offer_02",
                "从底部打开工作窗口，先分配采集工、猎人、伐木工和矿工。农民在研究基础耕作后再安排。",
                "Open Work below and assign gatherers, hunters, lumberjacks and miners. Farmers become available after Basic Farming.",
                "아래 작업 창에서 채집가, 사냥꾼, 벌목꾼, 광부부터 배정하세요. 기초 경작을 연구하면 농부도 배정할 수 있습니다.");
            Text(
                "tutorial.brandt.after_stone_01",
                "木材和矿石的工作目标已经安排好了。接下来建立采猎分工。",
                "Timber and stone work is designated. Next, establish foraging and hunting.",
                "나무와 돌을 구할 곳을 정했으니, 이제 채집과 사냥을 맡아 줄 사람을 골라 봅시다.");
            Text(
                "tutorial.brandt.after_stone_02",
                "分配一位猎人。附近有可恢复的野生猎物，猎人会自动寻找猎场，搬运工负责把肉和皮毛运回仓库。",
                "Assign a hunter. Hunters seek nearby recovering game; haulers bring meat and leather back to storage.",
                "사냥꾼을 한 명 배정하세요. 주변에 사냥감이 돌아오는 사냥터가 있습니다. 사냥꾼이 사냥하면 운반꾼이 고기와 가죽을 창고로 가져옵니다.");
            Text(
                "tutorial.brandt.fields_offer",
                "先分配采集工和猎人。采集点和猎场会逐步恢复，农田以后通过科技解锁。",
                "Assign gatherers and hunters. Wild food recovers over time; fields unlock through research later.",
                "채집가와 사냥꾼부터 배정하세요. 채집지와 사냥터는 시간이 지나면 회복됩니다. 밭은 나중에 연구를 마치고 만들 수 있습니다.");
            Text(
                "tutorial.brandt.food_offer_01",
                "先靠采集和狩猎建立食物供应。安排采集工和猎人，他们会寻找可用的采集点和猎物。",
                "Begin with foraging and hunting. Assign gatherers and hunters to work available wild food sources.",
                "먼저 채집가와 사냥꾼을 배정해 봅시다. 먹을 것을 딸 곳과 사냥감을 스스로 찾아갑니다.");
            Text(
                "tutorial.brandt.food_offer_02",
                "再分配搬运工、安排住房。采猎产物要运回仓库，皮毛还可以交给裁缝制作基础衣物。",
                "Assign hauling and provide housing. Wild products must reach storage; leather can supply basic clothing.",
                "이제 운반할 사람과 살 집을 마련하세요. 식량은 창고로 옮기고 가죽은 재봉사에게 보내 옷을 지을 수 있습니다.");
            // The four-day season is a literal in all three languages and is not filled from game
            // data.
            Text(
                "tutorial.brandt.food_offer_03",
                "每季四天。农业和畜牧取决于科技进度，没有必须等到某一年的限制。先积攒食物并安排保存加工。",
                "Each season lasts four days. Farming and husbandry depend on research, without fixed year requirements. Build food reserves and preservation first.",
                "한 계절은 나흘입니다. 농사와 목축은 연구를 마치면 바로 시작할 수 있어요. 먼저 먹을 것을 모으고 오래 보관할 방법을 마련합시다.");
            Text(
                "tutorial.brandt.food_complete_01",
                "采猎供应已经起步。现在开始春一；准备食物储备，之后可按需要研究基础耕作和家畜饲养。",
                "Wild food supplies are established. Spring begins; build reserves and research farming or husbandry when ready.",
                "채집과 사냥으로 식량을 마련했군요. 이제 봄 첫날입니다. 식량을 비축하면서 필요할 때 기초 경작과 가축 사육을 연구하세요.");
        }
    }
}
