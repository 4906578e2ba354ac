/*
 * Fills the shared localization table with Chinese, English and Korean texts for early food
 * gathering and hunting, the research tree and its technology effects, village buildings, the
 * build, move and demolish tools, construction sites, the production inspector and job tooltips.
 * Every string goes through the local Text helper, which stores one Entry per key in zh, en, ko
 * order. The local Tech helper turns one technology id into a name key and an effect key. Four
 * older task keys are pointed at entries written just above them, so those lines depend on running
 * after their sources.
 */
using System;

namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Has no return value and no parameters; its only effect is writing keys into Entries.
        /// Every write assigns through the indexer rather than calling an Add method. Within this
        /// method no key is written twice, so no text here overrides an earlier one. The order of
        /// calls matters in one place only: the alias block near the end of the food texts reads
        /// keys set a few calls before it.
        /// </summary>
        private static void RegisterResearchProgression()
        {
            // All three arguments are plain strings, so swapping two of them still compiles but
            // puts text into the wrong language slot. The order is always Chinese, English,
            // Korean, and it is passed straight into the Entry constructor in that order. Null or
            // empty arguments are not checked here and go through exactly as given.
            void Text(string key, string zh, string en, string ko)
            {
                // Builds a fresh Entry on every call. A later call with the same key would store a
                // new object under that key. It would not change anything that had already read
                // the old one, such as the alias keys further down.
                Entries[key] = new Entry(zh, en, ko);
            }

            // Takes seven strings in this order: id, Chinese name, English name, Chinese effect,
            // English effect, Korean name, Korean effect. Unlike Text, the two Korean strings come
            // last, after both effect texts. Mixing up the fourth and sixth arguments puts an
            // effect sentence in the name slot.
            void Tech(
                string id,
                string zh,
                string en,
                string effect,
                string english,
                string koreanName,
                string koreanEffect)
            {
                // The name key is the id behind a fixed prefix. For example, militia_training
                // becomes research.militia_training. The branch and category keys below share the
                // same prefix, so a technology id beginning with branch. or category. would land
                // on one of those keys.
                Text("research." + id, zh, en, koreanName);
                // The effect key appends _effect to the name key. For example, militia_training
                // yields research.militia_training_effect. An id that itself ends in _effect would
                // write its name onto another technology's effect key, so ids must avoid that
                // suffix.
                Text("research." + id + "_effect", effect, english, koreanEffect);
            }

            // Item, order and hauling texts that the subsistence and military entries sit beside.
            // The two haul.waiting keys show states where a carried load cannot yet be delivered.
            Text("item.food_berries", "莓果", "Berries", "산딸기");
            Text("commander.order.gather", "采集", "Gather", "채집");
            Text("haul.waiting_access", "等待搬运通道", "Waiting for delivery access", "운반 경로 대기");
            Text("haul.waiting_storage", "等待仓库空间", "Waiting for storage space", "창고 공간 대기");
            // Branch keys follow the pattern research.branch. plus a capitalised word. Military is
            // registered here and ten more follow below, giving eleven branch keys in this method.
            Text("research.branch.Military", "民兵与武备", "Militia and Equipment", "민병과 군비");

            // The training interval (every four days) and duration (two hours) are written as
            // literal numbers in all three effect texts. No placeholders are used, so a change to
            // those rules means editing the Chinese, English and Korean strings by hand.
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

            // States grade II smiths for armor. Only the Chinese and Korean texts say that militia
            // can fight without armor. The English one only says armor is optional.
            Tech(
                "armor_making",
                "盔甲制造",
                "Armor Making",
                "解锁皮甲与铁甲制造，由Ⅱ级铁匠制作。防具是可选增强，不是民兵参战的前提。",
                "Unlock leather and iron armor for level II smiths. Armor is optional for militia.",
                "갑옷 제작",
                "Ⅱ등급 대장장이가 가죽 갑옷과 철갑옷을 만들 수 있습니다. 민병은 갑옷이 없어도 참전할 수 있습니다.");

            // Three category keys, Food, Crafts and Society. The display names are longer than the
            // key words; for example, Crafts shows as Crafts and Construction in English.
            Text("research.category.Food", "食物生产", "Food Production", "식량 생산");
            Text("research.category.Crafts", "生产工艺", "Crafts and Construction", "생산 기술");
            Text("research.category.Society", "文化与生活", "Culture and Community", "문화와 생활");

            // The remaining branch keys. Each key word is fixed while its display text can change
            // freely; for example, Woodwork displays as Woodworking, and Textiles as Clothing.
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

            // The id herbal_lore differs from every display name, Plant Identification among them.
            // Lookups use the id, so renaming the technology only means changing the three name
            // strings.
            Tech(
                "herbal_lore",
                "植物辨识",
                "Plant Identification",
                "莓果采集所需劳动减少10%。无需研究也能采集莓果。",
                "Reduce berry gathering labor by 10%. Basic gathering needs no research.",
                "식물 식별",
                "산딸기를 따는 데 드는 노동량이 10% 줄어듭니다. 연구 전에도 산딸기를 딸 수 있습니다.");

            // The English and Korean effect texts say the seasonal refill timing is unchanged.
            // Only the per-batch amount goes up by one portion.
            Tech(
                "foraging_methods",
                "采集改良",
                "Foraging Methods",
                "莓果每批增加1份；不加快季节刷新。",
                "Gather one extra portion per berry patch; seasonal refresh is unchanged.",
                "채집 기술",
                "산딸기 한 곳에서 한 번에 1개 더 수확합니다. 다시 열리는 시기는 같습니다.");

            // {0} and {1} are the old and new handling minutes, supplied by the caller in that
            // order. For example, values 60 and 30 give the English effect "from 60 to 30 labor
            // minutes". All three languages use both indices.
            Tech(
                "trapping",
                "陷阱制作",
                "Trapping",
                "猎人可用1木材制作猎具，将一次猎物处理时间从{0}降至{1}分钟。没有木材也能照常狩猎。",
                "Spend one wood preparing hunting gear to reduce carcass handling from {0} to {1} labor minutes. Hunters still shoot the animal; hunting remains available without wood.",
                "덫 제작",
                "사냥꾼이 목재 1개로 사냥 도구를 준비하면 사냥감 손질 시간이 {0}분에서 {1}분으로 줄어듭니다. 목재가 없어도 사냥할 수 있습니다.");

            // Four placeholders: {0} and {1} are the game and leather before the upgrade, {2} and
            // {3} after it. For example, 2, 1, 3 and 2 read "from 2 game and 1 leather to 3 game
            // and 2 leather". The Korean text keeps the same index order.
            Tech(
                "hunting_gear",
                "猎具改良",
                "Improved Hunting Gear",
                "每次狩猎产出由{0}野味、{1}皮革提高至{2}野味、{3}皮革。铁制工具配发后还可提高猎人劳动效率。",
                "Increase each hunt from {0} game and {1} leather to {2} game and {3} leather. Equipped iron tools also improve labor efficiency.",
                "사냥 도구 개량",
                "사냥 한 번에 얻는 사냥 고기와 가죽이 각각 {0}개와 {1}개에서 {2}개와 {3}개로 늘어납니다. 철제 도구를 지급하면 작업 효율도 오릅니다.");

            // The twelve carrot seeds are a literal number in every language. The texts promise a
            // retry when storage is full, and the English and Chinese add that there is no
            // calendar requirement.
            Tech(
                "basic_farming",
                "基础耕作",
                "Basic Farming",
                "解锁农田规划与基础作物。首次完成获得12份胡萝卜种子；库存满时稍后补发。无年份限制。",
                "Unlock fields and basic crops. Grants twelve carrot seeds once, retried if storage is full. No calendar requirement.",
                "기초 경작",
                "밭을 만들고 기본 작물을 심을 수 있습니다. 처음 연구를 마치면 당근 씨앗 12개를 받습니다. 창고가 가득 차면 자리가 날 때 지급합니다.");

            // The stated rule is roughly 15% of the base maximum yield, with a floor of one. For
            // example, a base maximum of 20 gains 3 portions, while a base of 4 would gain 0.6, so
            // the stated floor of one applies.
            Tech(
                "seed_selection",
                "种子选育",
                "Seed Selection",
                "作物收成增加基础最高产量的约15%，至少增加1份。不会改变生长时间或返还种子数量。",
                "Increase crop yield by about 15% of base maximum yield, at least one. Growth and returned seeds remain unchanged.",
                "종자 선별",
                "수확량이 기본 최대 수확량의 약 15%만큼, 최소 1개 늘어납니다. 자라는 시간과 돌려받는 씨앗 수는 같습니다.");

            // Only pumpkin and flax are named. The texts add that existing farmer grade
            // requirements still apply after the research.
            Tech(
                "gardening",
                "园艺栽培",
                "Horticulture",
                "解锁南瓜和亚麻种植；已有高级农民等级要求继续生效。",
                "Unlock pumpkin and flax cultivation. Existing profession grade requirements still apply.",
                "원예",
                "호박과 아마를 재배할 수 있습니다. 작물별 농부 등급 조건도 충족해야 합니다.");

            // Lists four animal kinds bought from a visiting caravan. The Korean effect drops the
            // sentence about there being no calendar requirement that the other two carry.
            Tech(
                "animal_husbandry",
                "家畜饲养",
                "Animal Husbandry",
                "解锁牧场门和指示牌。闭合围栏、留出足够草地，商队到访时购买羊、鸡、牛或猪；无年份限制。",
                "Unlock pasture gates and signs. Enclose enough grass and buy sheep, chickens, cows or pigs from a visiting caravan. No calendar requirement.",
                "가축 사육",
                "목초지 문과 표지판을 설치할 수 있습니다. 풀밭을 울타리로 둘러싸고 상단에서 양, 닭, 소, 돼지를 구입하세요.");

            // The interval shortens by one day but never below one. For example, a three-day
            // interval becomes two, and a one-day interval stays at one.
            Tech(
                "animal_breeding",
                "畜群繁育",
                "Animal Breeding",
                "满足饲养、成年配对和容量条件时，繁育周期缩短1天，最短1天。",
                "Reduce breeding intervals by one day, minimum one, while care, adult pairs and spare capacity remain required.",
                "가축 번식",
                "먹이가 충분하고 성체 한 쌍과 빈자리가 있으면 번식 주기가 하루 줄어듭니다. 가장 짧은 주기는 하루입니다.");

            // Sawmill and plank production; the texts name furniture, transport and tools as what
            // planks feed into.
            Tech(
                "wood_processing",
                "木材加工",
                "Wood Processing",
                "解锁锯木场和木板配方，为家具、运输和工具制造提供部件。",
                "Unlock sawmills and plank production for furniture, transport and tool making.",
                "목재 가공",
                "제재소에서 판자를 만들 수 있습니다. 판자는 가구와 운송 장비, 도구 제작에 쓰입니다.");

            // Chinese and Korean tie furniture to household level-up and public reading. The
            // English mentions only public reading.
            Tech(
                "furniture_making",
                "家具制作",
                "Furniture Making",
                "解锁家庭家具配方，满足家庭进阶和公共阅读的需要。",
                "Unlock household furniture and the foundation for public reading.",
                "가구 제작",
                "가정용 가구를 만들 수 있습니다. 가구는 가구 등급 상승과 공동 독서에 필요합니다.");

            // The 20% efficiency figure is literal. The texts also describe this technology as a
            // prerequisite for advanced transport research, which matches the requirement listed
            // in the advanced_logistics effect text.
            Tech(
                "fine_woodwork",
                "精细木工",
                "Fine Woodworking",
                "家具制作劳动效率提高20%，并作为高级货运的前置。",
                "Improve furniture labor efficiency by 20% and enable advanced transport research.",
                "정밀 목공",
                "가구를 만드는 작업 효율이 20% 오릅니다. 고급 운송 기술을 연구하는 데도 필요합니다.");

            // Unlocks kilns, furnaces and iron smelting. The texts state that mining needs no
            // research, matching the growth and tutorial hints below that put ironworking research
            // before building kilns and furnaces.
            Tech(
                "basic_ironworking",
                "基础冶铁",
                "Basic Ironworking",
                "解锁炭窑、熔炉和铁锭配方。采矿不需要先研究冶铁。",
                "Unlock charcoal kilns, furnaces and iron smelting; mining itself remains available.",
                "기초 제철",
                "숯가마와 용광로를 짓고 철괴를 만들 수 있습니다. 광석은 연구 전에도 캘 수 있습니다.");

            // Six professions are named in all three languages with a literal 25%. If the tool
            // rule covers another profession, each list needs the same edit.
            Tech(
                "iron_tools",
                "铁制工具",
                "Iron Tools",
                "解锁铁制工具。配发后，农民、伐木工、矿工、木工、裁缝和猎人的相关劳动效率提高25%。",
                "Unlock iron tool production. Equipped farmers, lumberjacks, miners, carpenters, tailors and hunters gain 25% relevant labor efficiency.",
                "철제 도구",
                "철제 도구를 만들 수 있습니다. 도구를 지급받은 농부, 벌목꾼, 광부, 목수, 재봉사, 사냥꾼의 해당 작업 효율이 25% 오릅니다.");

            // Chinese states both recipes: one leather for the improved one, and two leather
            // without the research. English and Korean only describe the change from two leather
            // to one.
            Tech(
                "hide_working",
                "皮毛加工",
                "Hide Working",
                "解锁改良皮衣配方：1皮革制成1基础衣物。未研究时仍可用2皮革缝制衣物。",
                "Unlock one leather per basic garment instead of the initial two-leather recipe.",
                "가죽 가공",
                "기본 옷 한 벌에 필요한 가죽이 2개에서 1개로 줄어듭니다.");

            // Wool clothing from livestock materials, so this effect only matters once husbandry
            // has supplied wool.
            Tech(
                "wool_weaving",
                "羊毛纺织",
                "Wool Weaving",
                "解锁羊毛制衣配方，让畜牧原料形成稳定的家庭衣物供应。",
                "Unlock wool clothing production from livestock materials.",
                "양모 직조",
                "가축에게서 얻은 양모로 옷을 만들 수 있습니다.");

            // Two effects in one text: 20% clothing efficiency, and a grade III recipe of one wool
            // to one garment in 90 labor minutes.
            Tech(
                "fine_tailoring",
                "精细裁缝",
                "Fine Tailoring",
                "制衣劳动效率提高20%，并解锁Ⅲ级裁缝以1羊毛、90劳动分钟制作1衣物的配方。",
                "Improve clothing labor efficiency by 20% and unlock a grade III recipe making one garment from one wool in 90 labor minutes.",
                "정밀 재봉",
                "옷 만드는 효율이 20% 오릅니다. Ⅲ등급 재봉사는 양모 1개로 90분 동안 옷 한 벌을 만들 수 있습니다.");

            // The texts say the improvement still needs separate construction. The bed and fuel
            // figures live in the improvement keys further down.
            Tech(
                "warm_homes",
                "住房保温",
                "Home Insulation",
                "解锁木屋保温升级；另行施工后床位增加，取暖消耗降低。",
                "Unlock cottage improvements, increasing beds and reducing heating costs after construction.",
                "주택 단열",
                "목조 주택을 단열할 수 있습니다. 공사를 마치면 침상이 늘어나고 난방 연료가 덜 듭니다.");

            // Both numbers are measured from the base of five. Five to ten is a doubling, and it
            // applies only to newly assigned loads, not ones already carried.
            Tech(
                "improved_hauling",
                "运输改良",
                "Improved Hauling",
                "新一趟搬运的容量由基础5提高至10，不改变已携带货物。",
                "Double base hauling capacity from five to ten on newly assigned loads.",
                "운반 개선",
                "한 번에 운반하는 기본 수량이 5개에서 10개로 늘어납니다. 다음 짐부터 적용됩니다.");

            // Also measured from base five, not from the improved_hauling value: 5 × 3 = 15. The
            // prerequisites are listed by topic (woodworking, transport, academic), not by
            // technology name.
            Tech(
                "advanced_logistics",
                "货运组织",
                "Freight Organization",
                "新一趟搬运容量提高至基础值的3倍（5→15），需要木工、运输和论文相关前置。",
                "Triple base hauling capacity from five to fifteen; requires woodworking, transport and academic prerequisites.",
                "화물 운송",
                "한 번에 운반하는 기본 수량이 5개에서 15개로 늘어납니다. 목공, 운반, 논문 관련 선행 연구가 필요합니다.");

            // Scholar grades run through four effect texts: newspapers from the start, magazines
            // at II (this one), novels at III and theses at IV.
            Tech(
                "publishing",
                "杂志出版",
                "Magazine Publishing",
                "解锁Ⅱ级学者的杂志配方。报纸是书房自带的基础产品。",
                "Unlock magazine writing for level II scholars. Newspaper writing is available initially.",
                "잡지 출판",
                "Ⅱ등급 학자가 잡지를 쓸 수 있습니다. 신문은 연구 전에도 서재에서 쓸 수 있습니다.");

            // The only technology effect here given as a single short sentence with one literal
            // percentage, 15% for book writing.
            Tech(
                "research_methods",
                "研究方法",
                "Research Methods",
                "书籍编写效率提高15%。",
                "Book writing is 15% faster.",
                "연구 방법",
                "책을 쓰는 작업 효율이 15% 오릅니다.");

            // Grade IV thesis writing; the texts state that novel writing is not a prerequisite.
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

            // The new recipe is one wood and 120 labor minutes for one volume. The texts also say
            // the older volume recipe stays available, and the Chinese and Korean add that
            // household progression does not require novel research.
            Tech(
                "public_reading",
                "公共阅读",
                "Public Reading",
                "解锁编印文化读物：1木材、120劳动分钟制成1文化读物。原有文化读物配方保持开放，家庭进阶不强制研究小说。",
                "Unlock printing one cultural volume from one wood in 120 labor minutes. Basic volumes remain available without novel research.",
                "공동 독서",
                "목재 1개로 120분 동안 교양서 한 권을 인쇄할 수 있습니다. 기존 집필 방식도 계속 사용할 수 있습니다. 가구 등급을 올리는 데 소설 연구는 필요하지 않습니다.");

            // Role names for the two subsistence jobs. commander.order.gather and
            // research.branch.Foraging use the same Chinese and Korean word, but each is a
            // separate key.
            Text("village.gatherer", "采集工", "Gatherer", "채집가");
            Text("village.hunter", "猎人", "Hunter", "사냥꾼");
            Text("subsistence.hunting_ground", "野生猎物", "Hunting Ground", "야생 사냥감");
            // One placeholder for the inserted name. For example, with {0} = Berries the English
            // reads "Wild Berries".
            Text("subsistence.patch_title", "野生{0}", "Wild {0}", "야생 {0}");
            Text(
                "subsistence.marked",
                "已标记；空闲成人会优先采集，不受储粮目标限制。",
                "Marked; idle adults prioritize gathering even with sufficient reserves.",
                "지정됨. 식량이 충분해도 한가한 성인이 우선 채집합니다.");
            // Five placeholders: food name, batch size, labor percent, a full line of its own at
            // {3}, and gathering minutes. Each \n in the literal becomes a line break. For
            // example, {1} = 6 and {4} = 30 read "one batch of 6 each season" and "30 minutes plus
            // travel and hauling".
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
            // A single day count, for example "Recovers in 3 days". The text always uses the
            // plural form, whatever the number.
            Text(
                "subsistence.recovery_days",
                "还需 {0} 天恢复",
                "Recovers in {0} days",
                "회복까지 {0}일");
            // Locked messages name the required technology by its display text inside the string,
            // not by key. Renaming a technology does not update these strings.
            Text(
                "progression.plants_locked",
                "需要研究「野菜辨识」。",
                "Research Edible Plants first.",
                "먼저 식용 식물 식별을 연구하세요.");
            Text("village.gather_berries", "采集食物", "Foraging", "식량 채집");
            // Two different day counts: {2} is the time still remaining and {4} is the full
            // recovery period after a hunt. {0} and {1} are game and leather, and {3} is the labor
            // percent.
            Text(
                "subsistence.hunting_details",
                "分配猎人可自动狩猎，全年可用。\n每次产出：野味 {0}、皮革 {1}\n猎物恢复还需 {2} 天 · 劳动进度 {3}%\n每次狩猎后{4}天恢复，不累积产出。冬季可补充食物，但仍需储粮。",
                "Assign hunters to hunt year-round.\nYield: {0} game, {1} leather\nRecovery: {2} days; labor: {3}%\nRecovers in {4} days without stacked yields. Winter hunting supplements stored food.",
                "사냥꾼은 일 년 내내 사냥합니다.\n생산: 고기 {0}, 가죽 {1}\n회복까지 {2}일 · 진행 {3}%\n사냥 후 {4}일 뒤 회복하며 누적되지 않습니다. 겨울에도 저장 식량이 필요합니다.");
            // These two keys follow the progression.<topic>_locked pattern used for plants above,
            // each naming its technology in literal text.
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
            // Short labels for the two wild food sources, followed by the assign-job labels.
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
            // Product and recipe labels for the early preservation and clothing chain; the make_
            // and _game recipe keys sit beside their product keys.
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
            // Six placeholders, with {5} printed first although it has the highest index. Health
            // is shown out of a literal 100. For example, {5} = Deer and {0} = 40 start the
            // English with "Deer · Health 40/100".
            Text(
                "subsistence.hunting_live",
                "{5} · 生命 {0}/100\n产出：野味 {1}、皮革 {2}\n猎物处理：{3}% · 恢复还需 {4} 天\n猎人处理好肉和皮革后，需搬回仓库。",
                "{5} · Health {0}/100\nYield: {1} game, {2} leather\nButchering: {3}% · Recovery: {4} days\nMeat and hides must be hauled to storage after butchering.",
                "{5} · 체력 {0}/100\n생산: 고기 {1}, 가죽 {2}\n손질: {3}% · 회복 {4}일\n손질한 고기와 가죽은 창고로 운반해야 합니다.");
            // Three state labels for a hunting ground: the animal is alive, a carcass awaits
            // preparation, or the habitat is recovering.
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
            // Household level II guidance. Two leather per basic garment matches the recipe that
            // hide_working later reduces to one.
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
            // Completion message for level II. It names Magazine Publishing and Furniture Making
            // by display text, so these strings follow any technology rename by hand only.
            Text(
                "growth.household_level_two_complete",
                "家庭已达到Ⅱ级。学者从Ⅰ级就能编写报纸；Ⅱ级学者在研究杂志出版后可编写杂志，进一步研究家具制作等技术。农业和畜牧也由关键科技开放。",
                "The household reached level II. Level I scholars already write newspapers; level II scholars can write magazines after researching Magazine Publishing, leading to Furniture Making. Farming and husbandry unlock through technology.",
                "가구가 Ⅱ등급이 되었습니다. 잡지 출판을 연구하면 Ⅱ등급 학자가 잡지를 써서 가구 제작 등 다음 연구를 진행할 수 있습니다. 농사와 목축도 연구를 통해 열립니다.");
            // The research order given is Wood Processing, then Magazine Publishing, then
            // Furniture Making. The texts add that bought furniture counts too.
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
            // The hint and help both put Basic Ironworking research before kilns and furnaces,
            // matching the basic_ironworking effect text.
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
            // A multi-section guide in which \n\n leaves an empty line between sections. The
            // English joins several topics into fewer lines than the Chinese and Korean, so line
            // counts differ between languages.
            Text(
                "growth.supply_guide",
                "早期生活供应\n食物：家务人员和其他空闲成人采集莓果；猎人提供肉类和皮毛。\n衣物：裁缝用皮革制作基础衣物，农业与畜牧并非前置。\n配送：保持水井、仓库与住宅之间道路畅通。实际供餐和穿衣才计入家庭记录。\n\nⅠ级：可安排学者写报纸，研究基础科技。Ⅱ级学者可写杂志。\n家具：木材加工→杂志出版→家具制作，或从商队购买。\nⅢ级：多样饮食、肉类和家具支持生活进阶。\n农业：研究基础耕作后开放农田并领取初始种子。\n畜牧：研究家畜饲养后开放圈养与首批家畜。\n所有产业由科技开放，无固定年份要求。",
                "Early supplies\nHousehold carers gather berries in their spare time; hunters provide meat and leather. Tailors make basic clothing from leather before farming or livestock. Keep delivery routes open; actual meals and clothing count.\n\nAt level I, assign scholars and write newspapers; level II unlocks magazine writing. Wood Processing, magazines and Furniture Making lead to furniture. Research Basic Farming for fields and starter seeds, or Animal Husbandry for livestock. No fixed calendar year is required.",
                "초반 생활 물자\n식량: 가사를 맡은 주민과 한가한 성인은 산딸기를 따고, 사냥꾼은 고기와 가죽을 구합니다.\n옷: 재봉사는 가죽으로 옷을 만듭니다.\n운반: 우물과 창고, 집 사이의 길을 열어 두세요. 실제 식사와 옷 지급이 가구 기록에 반영됩니다.\n\nⅠ등급 학자는 신문을 쓰고 기초 기술을 연구합니다. Ⅱ등급부터 잡지를 쓸 수 있습니다.\n가구: 목재 가공과 잡지 출판을 거쳐 가구 제작을 연구하거나 상단에서 구입하세요.\nⅢ등급 가구에는 여러 주식과 고기, 가구가 필요합니다.\n기초 경작을 연구하면 밭과 첫 씨앗이, 가축 사육을 연구하면 목초지와 가축 거래가 열립니다. 연도 제한은 없습니다.");
            // Each task has a title key and a matching _desc key. The aliases below rely on both
            // pairs existing.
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
            // Older task keys get the entries stored under the newer keys. These reads must stay
            // after the Text calls for tasks.progression_roles and tasks.progression_food; placed
            // earlier, they would look up keys not yet written by this method. A later Text call
            // on a source key stores a new Entry and leaves these aliases with the earlier one.
            Entries["tasks.prepare_fields"] = Entries["tasks.progression_roles"];
            Entries["tasks.prepare_fields_desc"] = Entries["tasks.progression_roles_desc"];
            Entries["tasks.secure_food"] = Entries["tasks.progression_food"];
            Entries["tasks.secure_food_desc"] = Entries["tasks.progression_food_desc"];
            // Tutorial lines are grouped by the brandt prefix, a step name and a numeric suffix.
            // The two-digit suffix keeps the lines of one step in sequence by key.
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
            // This tutorial line describes the hunting flow: hunters find hunting grounds, and
            // haulers carry meat and leather to storage.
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
            // The season length of four days is a literal number in all three languages, with no
            // placeholder.
            Text(
                "tutorial.brandt.food_offer_03",
                "每季四天。农业和畜牧取决于科技进度，没有必须等到某一年的限制。先积攒食物并安排保存加工。",
                "Each season lasts four days. Farming and husbandry depend on research, without fixed year requirements. Build food reserves and preservation first.",
                "한 계절은 나흘입니다. 농사와 목축은 연구를 마치면 바로 시작할 수 있어요. 먼저 먹을 것을 모으고 오래 보관할 방법을 마련합시다.");
            // The step that closes the food tutorial, pointing to the two technologies that open
            // farming and husbandry.
            Text(
                "tutorial.brandt.food_complete_01",
                "采猎供应已经起步。现在开始春一；准备食物储备，之后可按需要研究基础耕作和家畜饲养。",
                "Wild food supplies are established. Spring begins; build reserves and research farming or husbandry when ready.",
                "채집과 사냥으로 식량을 마련했군요. 이제 봄 첫날입니다. 식량을 비축하면서 필요할 때 기초 경작과 가축 사육을 연구하세요.");

            // The village buildings: names, descriptions and functions by their authored English text,
            // the cottage improvements, and the messages of the build, demolish, move and upgrade tools.
            Text("building.wooden_cottage", "木屋", "Wooden Cottage", "목조 주택");
            // Each building uses up to three keys: building.<id>, then _description and _function.
            // The key id (storehouse) can differ from the English display name (Warehouse).
            Text("building.wooden_cottage_description", "供一户人家居住的木屋。", "A timber home for one household.", "한 가구가 사는 목조 주택입니다.");
            // The capacity of four here combines with the two improvements below. Insulation adds
            // one bed and extension adds another, so 4 + 1 + 1 = 6, as the extension text states.
            Text("building.wooden_cottage_function", "可住一户最多4人。保温改良增加床位，取暖燃料减半。", "Houses one family of up to four. Insulation adds beds and halves heating fuel.", "최대 4명인 한 가구가 삽니다. 단열하면 침상이 늘고 난방 연료가 절반으로 줄어듭니다.");
            Text("building.storehouse", "仓库", "Warehouse", "창고");
            Text("building.storehouse_description", "存放村里的材料、食物和装备。", "Holds the village's materials, food and equipment.", "마을의 자재, 식량, 장비를 보관합니다.");
            Text("building.well", "水井", "Well", "우물");
            Text("building.well_description", "石砌的饮水井。", "A stone-lined well for drinking water.", "돌로 쌓은 식수 우물입니다.");
            // The well's function text says the well replaces the limited camp water.
            Text("building.well_function", "家务人员在此为家里打水；建成后取代有限的营地用水。", "Domestic workers fetch household water here; it replaces the limited camp water.", "가사 담당 주민이 이곳에서 집에 쓸 물을 긷습니다. 한정된 야영지 물을 대신합니다.");
            Text("building.study", "书房", "Study", "서재");
            Text("building.study_description", "摆着书桌和书架的安静房间。", "A quiet room with desks and shelves.", "책상과 책장이 있는 조용한 방입니다.");
            Text("building.study_function", "学者在此编写书籍。用书籍解锁科技。", "Scholars write books here. Spend books on technology.", "학자가 이곳에서 책을 씁니다. 책으로 기술을 해금하세요.");
            Text("building.tailor", "裁缝铺", "Tailor Shop", "재봉소");
            Text("building.tailor_description", "裁剪缝制衣物的作坊。", "A workshop for cutting and sewing garments.", "옷감을 자르고 꿰매는 작업장입니다.");
            Text("building.tailor_function", "裁缝用皮革、羊毛和布料制作家庭衣物。", "Tailors make household clothing from leather, wool and cloth.", "재봉사가 가죽, 양모, 천으로 가정용 옷을 만듭니다.");
            Text("building.sawmill", "锯木场", "Sawmill", "제재소");
            Text("building.sawmill_description", "锯开原木的锯台。", "Saw benches for cutting logs.", "통나무를 켜는 톱 작업대입니다.");
            Text("building.sawmill_function", "工人把木材锯成木板，用于家具、运输和工具。", "Workers saw wood into planks for furniture, transport and tools.", "일꾼이 목재를 판자로 켜서 가구, 운송 장비, 도구에 씁니다.");
            Text("building.furnace", "熔炉", "Furnace", "용광로");
            Text("building.furnace_description", "冶炼矿石的黏土熔炉。", "A clay furnace for smelting ore.", "광석을 제련하는 점토 용광로입니다.");
            // The furnace and charcoal kiln share the phrasing "on its own timer; it needs no
            // workers", which production.automatic_staff repeats for the inspector.
            Text("building.furnace_function", "自行计时把铁矿炼成铁锭，无需工人。", "Smelts iron ore into ingots on its own timer; it needs no workers.", "스스로 시간을 재며 철광석을 철괴로 제련합니다. 일꾼이 필요 없습니다.");
            Text("building.charcoal_kiln", "炭窑", "Charcoal Kiln", "숯가마");
            Text("building.charcoal_kiln_description", "用土覆盖的烧炭窑。", "An earth-covered kiln for charring wood.", "흙으로 덮은 숯가마입니다.");
            Text("building.charcoal_kiln_function", "自行计时把木材烧成木炭，无需工人。", "Burns wood into charcoal on its own timer; it needs no workers.", "스스로 시간을 재며 나무를 숯으로 굽습니다. 일꾼이 필요 없습니다.");
            // The smithy has a name key here but no building._description or _function key. Its
            // function line is stored under the production. prefix instead.
            Text("building.blacksmith", "铁匠铺", "Smithy", "대장간");
            Text("production.blacksmith_function", "指派的铁匠通过同一条生产队列制作装备。", "Assigned blacksmiths craft equipment through one shared production queue.", "배정된 대장장이가 하나의 생산 대기열로 장비를 만듭니다.");
            Text("building.farm_plot", "农田", "Farm Plot", "밭");
            Text("building.farm_plot_description", "一块翻耕过的农田。", "A tilled plot of farmland.", "갈아 둔 밭 한 칸입니다.");
            Text("building.farm_plot_function", "农民在此播种、浇水并收获一种作物。", "Farmers sow, water and harvest one crop here.", "농부가 이곳에 작물 하나를 심고 물을 주고 거둡니다.");
            // The pasture sign has only a name key, while the gate and fences carry description
            // and function texts.
            Text("building.pasture_sign", "牧场指示牌", "Pasture Sign", "목장 표지판");
            Text("building.pasture_gate", "牧场木门", "Pasture Gate", "목장 문");
            Text("building.pasture_gate_description", "装在栅栏上的木门。", "A wooden gate set into a fence line.", "울타리에 다는 나무 문입니다.");
            // The R and F key names are literal text in all three languages. A change to those
            // bindings has to be made in each string.
            Text("building.pasture_gate_function", "为村民和被牵引的牲畜开启，平时关住牲畜。R 切换方向，F 翻转开门方向。", "Opens for villagers and led animals and keeps livestock in. R turns it; F flips the swing.", "주민과 끌려가는 가축에게는 열리고 평소에는 가축을 가둡니다. R로 방향을, F로 여닫는 쪽을 바꿉니다.");
            Text("building.wooden_fence", "木栅栏", "Wooden Fence", "나무 울타리");
            Text("building.wooden_fence_description", "木条围成的轻便栅栏。", "A light fence of wooden rails.", "나무 가로대로 만든 가벼운 울타리입니다.");
            Text("building.wooden_fence_function", "与相邻的栅栏和门连成封闭的围线。", "Joins neighbouring fences and gates into a closed line.", "이웃한 울타리와 문을 이어 닫힌 경계를 만듭니다.");
            // Three barrier tiers: wood, low stone wall and stone wall. The function texts rank
            // them against raiders in increasing order.
            Text("building.small_stone_fence", "矮石墙", "Low Stone Wall", "낮은 돌담");
            Text("building.small_stone_fence_description", "石块垒成的矮墙。", "A low wall of fitted stones.", "돌을 맞춰 쌓은 낮은 담입니다.");
            Text("building.small_stone_fence_function", "与相邻的墙和门相连；比木栅栏更能抵挡强盗。", "Joins neighbouring walls and gates; it withstands raiders longer than wood.", "이웃한 담과 문에 이어집니다. 나무보다 약탈자를 오래 버팁니다.");
            Text("building.large_stone_fence", "石墙", "Stone Wall", "돌담");
            Text("building.large_stone_fence_description", "砂浆砌成的高石墙。", "A tall wall of mortared stone.", "회반죽으로 쌓은 높은 돌담입니다.");
            Text("building.large_stone_fence_function", "与相邻的墙和门相连；抵御强盗最坚固的屏障。", "Joins neighbouring walls and gates; the sturdiest barrier against raiders.", "이웃한 담과 문에 이어집니다. 약탈자를 막는 가장 튼튼한 방벽입니다.");
            Text("building.expedition_table", "出征桌", "Expedition Table", "원정 탁자");
            Text("building.expedition_table_description", "用于规划出征的地图桌。", "A map table for planning expeditions.", "원정을 계획하는 지도 탁자입니다.");
            Text("building.expedition_table_function", "在此打开出征计划，集结并派出部队。", "Open the expedition plan here to muster and send out troops.", "이곳에서 원정 계획을 열어 부대를 모으고 내보냅니다.");
            // Sheep pen, seed nursery, compost yard and dining hall keep full name, description
            // and function entries. Their function texts describe them as replaced or retired.
            Text("building.sheep_pen", "羊圈", "Sheep Pen", "양 우리");
            Text("building.sheep_pen_description", "供小羊群使用的旧式羊圈。", "An old pen for a small flock.", "작은 양 떼를 위한 옛 우리입니다.");
            Text("building.sheep_pen_function", "已由围栏牧场取代；现有羊圈保留其中的羊。", "Replaced by fenced pastures; existing pens keep their sheep.", "울타리 목장으로 대체되었습니다. 기존 우리는 양을 그대로 둡니다.");
            Text("building.seed_nursery", "育苗圃", "Seed Nursery", "묘포");
            Text("building.seed_nursery_description", "培育幼苗的苗床。", "Beds for raising seedlings.", "모종을 키우는 모판입니다.");
            Text("building.seed_nursery_function", "已停用：种子现在来自收获和野生植物。", "Retired: seeds now come from harvests and wild plants.", "폐지됨: 이제 씨앗은 수확물과 야생 식물에서 얻습니다.");
            Text("building.compost_yard", "堆肥场", "Compost Yard", "퇴비장");
            Text("building.compost_yard_description", "沤制废料的堆肥堆。", "Heaps for rotting down waste.", "찌꺼기를 썩히는 퇴비 더미입니다.");
            Text("building.compost_yard_function", "已停用：不再建造。", "Retired: no longer built.", "폐지됨: 더 이상 짓지 않습니다.");
            Text("building.dining_hall", "食堂", "Dining Hall", "식당");
            Text("building.dining_hall_description", "摆着长桌、供大家同餐的大厅。", "A long hall with tables for shared meals.", "함께 식사하는 긴 탁자가 놓인 회관입니다.");
            Text("building.dining_hall_function", "已停用：各户现在在家做饭并开晚饭。", "Retired: households now cook and serve supper at home.", "폐지됨: 이제 각 가구가 집에서 요리하고 저녁을 차립니다.");
            // Generic description and function texts whose keys carry no building id.
            Text("build.default_description", "村庄建筑。", "A village building.", "마을 건물입니다.");
            Text("build.default_function", "为村庄所用。", "Serves the village.", "마을에 쓰입니다.");

            // Two cottage improvements with literal bed counts and a fuel halving. The extension's
            // "stays halved" means it does not halve the fuel again.
            Text("improvement.cottage_insulation", "保温木屋", "Insulated Cottage", "단열 주택");
            Text("improvement.cottage_insulation_effect", "增加1个床位，取暖燃料减半。", "Adds one bed and halves heating fuel.", "침상이 1개 늘고 난방 연료가 절반으로 줄어듭니다.");
            Text("improvement.cottage_extension", "扩建木屋", "Extended Cottage", "증축 주택");
            Text("improvement.cottage_extension_effect", "再增加1个床位（共6人），取暖燃料仍减半。", "Adds another bed (six in all); heating fuel stays halved.", "침상이 1개 더 늘어 모두 6명이 삽니다. 난방 연료는 계속 절반입니다.");
            Text("improvement.complete", "已完成全部改良。", "All improvements complete.", "모든 개량을 마쳤습니다.");
            Text("improvement.upgrade_only", "这座建筑不能新建。", "This building can't be built new.", "이 건물은 새로 지을 수 없습니다.");
            Text("improvement.cancel_first", "请先取消正在进行的改良。", "Cancel the improvement in progress first.", "진행 중인 개량을 먼저 취소하세요.");
            // {0} takes the improvement name. For example, "Improved Cottage" would read "Improve:
            // Improved Cottage".
            Text("improvement.button", "改良：{0}", "Improve: {0}", "개량: {0}");
            Text("improvement.cancel", "取消改良", "Cancel improvement", "개량 취소");
            // {0} takes a technology display name. The Chinese and Chinese-style quote marks wrap
            // the placeholder.
            Text("research.requires", "需要研究「{0}」", "Requires research: {0}", "필요 연구: {0}");
            Text("research.labor", "劳动 {0} 分钟", "Labor: {0} minutes", "노동 {0}분");
            Text("research.locked", "需要研究", "Needs research", "연구 필요");
            Text("pasture.legacy", "羊圈已由围栏牧场取代：请用栅栏、木门和指示牌围出牧场。", "Sheep pens are replaced by fenced pastures: enclose one with fences, a gate and a sign.", "양 우리는 울타리 목장으로 대체되었습니다. 울타리, 문, 표지판으로 목장을 만드세요.");
            Text("wild.retired", "育苗圃已停用：种子来自收获和野生植物。", "Seed nurseries are retired: seeds come from harvests and wild plants.", "묘포는 폐지되었습니다. 씨앗은 수확물과 야생 식물에서 얻습니다.");
            // Two reasons a demolition is refused: a production order still in progress, or hay in
            // a pen that cannot yet go back to storage.
            Text("production.cancel_before_demolish", "请先取消正在制作的生产订单，再拆除。", "Cancel production in progress before demolishing.", "철거하기 전에 진행 중인 생산을 취소하세요.");
            Text("sheep.fodder_busy", "圈内干草还不能送回仓库，暂时不能拆除。", "The pen's hay can't go back to storage yet.", "우리의 건초를 아직 창고로 돌려놓을 수 없습니다.");

            // Four placeholders: percent done, a state word, priority and builder count, split
            // over two lines by \n. For example, 40, Paused, High and 2 read "Construction 40% ·
            // Paused" then "Priority High · Builders 2".
            Text("construction.site_details", "施工 {0}% · {1}\n优先级 {2} · 建筑工 {3}", "Construction {0}% · {1}\nPriority {2} · Builders {3}", "공사 {0}% · {1}\n우선순위 {2} · 건축가 {3}");
            Text("construction.active", "施工中", "Under construction", "공사 중");
            Text("construction.paused", "已暂停", "Paused", "일시 중지");
            Text("construction.pause", "暂停施工", "Pause construction", "공사 중지");
            Text("construction.resume", "继续施工", "Resume construction", "공사 재개");
            Text("construction.cancel_site", "取消蓝图", "Cancel blueprint", "청사진 취소");
            // Four priority labels, from lowest to highest.
            Text("construction.priority.low", "低", "Low", "낮음");
            Text("construction.priority.normal", "普通", "Normal", "보통");
            Text("construction.priority.high", "高", "High", "높음");
            Text("construction.priority.urgent", "紧急", "Urgent", "긴급");

            Text("build.build", "建造", "Build", "건설");
            Text("build.demolish", "拆除", "Demolish", "철거");
            Text("build.move", "移动", "Move", "이동");
            Text("build.palette", "建筑栏", "Buildings", "건물 목록");
            // {0} and {1} are the current page and page count. For example, 2 and 3 give "Q/E page
            // 2/3". The digit keys and Q/E are literal text.
            Text("build.palette_controls", "1-9、0 选择 · Q/E 翻页 {0}/{1} · 左键放置 · 右键或 Esc 退出", "1-9, 0 choose · Q/E page {0}/{1} · Left-click places · Right-click or Esc exits", "1-9, 0 선택 · Q/E 페이지 {0}/{1} · 왼쪽 클릭 배치 · 오른쪽 클릭 또는 Esc 종료");
            // Demolish and move both use two clicks with right-click to cancel. The help strings
            // below describe the same sequence, so a change to the controls affects both sets.
            Text("build.demolish_controls", "左键标记，再点确认 · 右键取消", "Click to mark, click again to confirm · Right-click cancels", "클릭해 표시하고 한 번 더 클릭해 확정 · 오른쪽 클릭 취소");
            Text("build.move_controls", "左键拿起，再点放下 · 右键取消", "Click to pick up, click again to set down · Right-click cancels", "클릭해 들고 한 번 더 클릭해 내려놓기 · 오른쪽 클릭 취소");
            Text("build.mode_demolish", "拆除", "Demolish", "철거");
            Text("build.mode_move", "移动", "Move", "이동");
            Text("build.demolish_help", "点击建筑将其标记，再点一次即拆除并返还材料。", "Click a building to mark it, then click again to demolish it and get its materials back.", "건물을 클릭해 표시한 뒤 한 번 더 클릭하면 철거하고 자재를 돌려받습니다.");
            Text("build.move_help", "点击建筑将其拿起，再点击空地放下。", "Click a building to pick it up, then click a free site to set it down.", "건물을 클릭해 들고 빈 자리를 클릭해 내려놓습니다.");
            Text("build.no_buildings", "这一页没有建筑。", "No buildings on this page.", "이 페이지에는 건물이 없습니다.");
            Text("build.material_cost", "材料", "Materials", "자재");
            Text("build.demolish_refund", "返还材料", "Refund", "반환 자재");
            Text("build.move_rules", "移动", "Moving", "이동");
            // A promise made in text only: moving keeps progress, residents and stores.
            Text("build.move_preserves", "移动会保留建筑的进度、住户和库存。", "Moving keeps the building's progress, residents and stores.", "옮겨도 건물의 진행도, 주민, 재고는 그대로입니다.");
            Text("build.no_materials", "无需材料", "No materials needed", "자재 필요 없음");
            Text("build.description", "介绍", "Description", "설명");
            Text("build.function", "用途", "Function", "용도");
            Text("build.wood", "木材", "Wood", "목재");
            Text("build.stone", "石料", "Stone", "석재");
            // Tool status lines. Those naming a building take it as {0}: choose_demolish,
            // confirm_demolish, choose_move, moved, placed, restored, removed and removed_partial.
            Text("build.status.can_build", "左键放置蓝图", "Left-click to place the blueprint", "왼쪽 클릭으로 청사진 배치");
            Text("build.status.not_selected", "未选择建筑", "No building selected", "선택한 건물 없음");
            Text("build.status.pointer_outside", "请指向要建造的地面", "Point at the ground to build", "지을 땅을 가리키세요");
            Text("build.status.service_missing", "建造功能不可用", "Building is unavailable here", "여기서는 건설할 수 없습니다");
            Text("build.status.select_demolish", "选择要拆除的建筑", "Choose a building to demolish", "철거할 건물을 고르세요");
            Text("build.status.choose_demolish", "点击标记拆除：{0}", "Click to mark for demolition: {0}", "클릭해 철거 표시: {0}");
            Text("build.status.confirm_demolish", "再次点击拆除：{0}", "Click again to demolish: {0}", "한 번 더 클릭해 철거: {0}");
            Text("build.status.no_demolish", "这里没有可拆除的建筑", "Nothing to demolish here", "여기에는 철거할 건물이 없습니다");
            Text("build.status.select_move", "选择要移动的建筑", "Choose a building to move", "옮길 건물을 고르세요");
            Text("build.status.choose_move", "点击拿起：{0}", "Click to pick up: {0}", "클릭해 들기: {0}");
            Text("build.status.no_move", "这座建筑不能移动", "This building can't be moved", "이 건물은 옮길 수 없습니다");
            Text("build.status.choose_destination", "选择新位置", "Choose a new site", "새 자리를 고르세요");
            Text("build.status.confirm_move", "左键放在这里", "Left-click to set it here", "왼쪽 클릭으로 여기에 놓기");
            Text("build.status.invalid_move", "不能移到这里", "It can't go here", "여기로 옮길 수 없습니다");
            Text("build.status.moved", "已移动：{0}", "Moved: {0}", "옮김: {0}");
            // no_new_cell is worded for the move target ("new site"), while no_cell below covers
            // cells taken in general.
            Text("build.status.no_new_cell", "新位置已被占用", "The new site is taken", "새 자리가 이미 차 있습니다");
            Text("build.status.placed", "已放置蓝图：{0}", "Blueprint placed: {0}", "청사진 배치: {0}");
            Text("build.status.restored", "已恢复：{0}", "Restored: {0}", "복원: {0}");
            Text("build.status.removed", "已拆除：{0}，材料已返还", "Demolished: {0}; materials returned", "철거: {0}, 자재 반환");
            // The partial refund text reports that the storage was full and some materials were
            // lost, as opposed to the full refund of removed.
            Text("build.status.removed_partial", "已拆除：{0}，库存已满，部分材料未能返还", "Demolished: {0}; storage was full and some materials were lost", "철거: {0}, 창고가 가득 차 일부 자재를 돌려받지 못했습니다");
            Text("build.status.resources", "材料不足", "Not enough materials", "자재가 부족합니다");
            Text("build.status.payment_failed", "未能扣除材料", "The materials could not be taken", "자재를 차감하지 못했습니다");
            Text("build.status.too_far", "离定居者太远", "Too far from the settler", "정착민에게서 너무 멉니다");
            Text("build.status.data_missing", "建筑数据缺失。", "Building data is missing.", "건물 데이터가 없습니다.");
            Text("build.status.prefab_missing", "这座建筑没有预制件", "This building has no prefab", "이 건물에는 프리팹이 없습니다");
            Text("build.status.create_failed", "未能建造这座建筑", "The building could not be created", "건물을 만들지 못했습니다");
            Text("build.status.no_cell", "这些格子已被占用", "Those cells are taken", "그 칸은 이미 차 있습니다");
            Text("build.status.outside", "超出建造范围", "Outside the building area", "건설 범위 밖입니다");
            Text("build.status.occupied", "这里已有建筑", "Another building is in the way", "다른 건물이 있습니다");
            Text("build.status.needs_spacing", "建筑之间要空出一格", "Leave one cell free between buildings", "건물 사이에 한 칸을 비워 두세요");
            Text("build.status.obstacle", "有障碍物挡住", "An obstacle is in the way", "장애물이 가로막고 있습니다");
            Text("build.status.blocked", "有人或物挡住", "Something is standing in the way", "무언가가 가로막고 있습니다");
            Text("build.status.village_zone", "只能建在村庄建设区内", "Build inside the village area", "마을 건설 구역 안에 지으세요");
            Text("build.status.farm_zone", "只能建在农田区内", "Build inside the farmland", "농경지 안에 지으세요");

            // The production inspector of a selected workstation, the research tree window and
            // the command book's job tooltips.
            Text("production.manage", "管理生产", "Manage production", "생산 관리");
            // Workstation inspector texts. The simple. keys cover staffing and pause states, and
            // the item_ keys cover each product row.
            Text("production.book_entry", "工坊生产订单", "Workshop production orders", "작업장 생산 주문");
            Text("production.facility_kitchen", "厨房", "Kitchen", "주방");
            // {0} is workers present and {1} is the total. For example, 1 and 2 read "Workers at
            // work 1/2".
            Text("production.simple.staff", "在岗工人 {0}/{1}", "Workers at work {0}/{1}", "작업 중인 일꾼 {0}/{1}");
            Text("production.automatic_staff", "自行计时生产，无需工人", "Runs on its own timer; no workers needed", "스스로 시간을 재며 생산합니다. 일꾼이 필요 없습니다");
            // {0} is a profession name and {1} a count. The Korean adds a people counter after the
            // number.
            Text("production.profession", "{0}：已分配 {1} 人", "{0}: {1} assigned", "{0}: {1}명 배정");
            Text("production.simple.pause", "暂停生产", "Pause production", "생산 중지");
            Text("production.simple.resume", "继续生产", "Resume production", "생산 재개");
            Text("production.item_choose", "用＋选择要制作的产品", "Choose products to make with +", "+로 만들 제품을 고르세요");
            Text("production.item_quantity", "待做 {0}", "To make {0}", "남은 수량 {0}");
            Text("production.item_cost", "材料：{0}", "Uses: {0}", "재료: {0}");
            Text("production.item_stock", "库存 {0}", "In store {0}", "재고 {0}");
            Text("production.item_output", "产出：{0}", "Makes: {0}", "산출: {0}");
            Text("production.item_minutes", "每件劳动 {0} 分钟", "{0} labor minutes each", "개당 노동 {0}분");
            // Describes the plus and minus buttons. Minus cancels only a job that has not yet
            // started, one at a time.
            Text("production.item_help", "＋增加1件，－取消1件尚未开工的任务。", "+ orders one more; - cancels one job not yet started.", "+는 하나를 더 주문하고 -는 시작 전 작업 하나를 취소합니다.");
            Text("production.status_paused", "生产已暂停", "Production paused", "생산 중지됨");
            // Status lines for why an order is waiting. Each is a fixed sentence without
            // placeholders.
            Text("production.status_definition", "有订单的配方已失效，请取消它", "An order's recipe no longer exists; cancel it", "주문의 조리법이 없어졌습니다. 취소하세요");
            Text("production.status_materials", "等待材料", "Waiting for materials", "재료 대기");
            Text("production.status_reserved", "材料已预留，等待开工", "Materials reserved; waiting to start", "재료 확보됨, 시작 대기");
            Text("production.status_target", "库存已达目标", "Stock target reached", "재고 목표 도달");
            Text("production.status_storage", "等待仓库空间", "Waiting for storage space", "창고 공간 대기");
            Text("production.status_shift", "不在工作时间", "Outside working hours", "근무 시간이 아닙니다");
            Text("production.simple.need_workers", "需要分配这项职业的工人", "Assign workers of this profession", "이 직업의 일꾼을 배정하세요");
            Text("production.simple.arriving", "工人正在赶来", "Workers are on their way", "일꾼이 오는 중입니다");
            // The same "{0}: {1}%" pattern in all three languages, with the percent sign written
            // after the placeholder.
            Text("production.simple.progress", "{0}：{1}%", "{0}: {1}%", "{0}: {1}%");
            Text("wild.retired_short", "已停用", "Retired", "폐지됨");
            Text("research.title", "科技研究", "Research", "기술 연구");
            // {0} is the scholar count. The Korean adds a people counter.
            Text("research.staff", "学者 {0} 人", "Scholars {0}", "학자 {0}명");
            Text("research.completed", "已完成", "Completed", "완료");
            Text("research.paused", "已暂停", "Paused", "일시 중지");
            Text("research.cancel_confirm", "再点一次确认取消", "Click again to confirm", "한 번 더 눌러 취소 확정");
            Text("research.close", "关闭", "Close", "닫기");
            Text("research.shift", "学者在工作时间到书房编写书籍；书籍用来解锁科技。", "Scholars write books at the study during working hours; books unlock technology.", "학자는 근무 시간에 서재에서 책을 씁니다. 책으로 기술을 해금합니다.");
            Text("village.working", "{0} 人在岗", "{0} at work", "{0}명 근무 중");
            // Three placeholders whose order differs between languages. With arguments 3, 5 and
            // trees, the English reads "3 at work · up to 5 trees today", while the Chinese puts
            // {2} right after "{1} 次".
            Text("tooltip.job_output", "{0} 人在岗 · 今日最多 {1} 次{2}", "{0} at work · up to {1} {2} today", "{0}명 근무 중 · 오늘 최대 {1}회 {2}");
            Text("tooltip.farm_tasks", "农活", "farm tasks", "농사일");
            Text("tooltip.trees", "伐树", "trees", "벌목");
            Text("tooltip.mining_actions", "采石", "mining actions", "채석");
            // {0} is the hauler count and {1} the number of waiting piles. For example, 2 and 7
            // read "2 haulers · 7 piles waiting".
            Text("tooltip.hauler_format", "{0} 名搬运工 · {1} 堆物资待运", "{0} haulers · {1} piles waiting", "운반꾼 {0}명 · 운반 대기 {1}더미");
            // One "none assigned" line per job type listed: farmers, lumberjacks, miners,
            // blacksmiths and builders.
            Text("tooltip.no_farmer", "还没有分配农夫。", "No farmers assigned.", "배정된 농부가 없습니다.");
            Text("tooltip.no_lumber", "还没有分配伐木工。", "No lumberjacks assigned.", "배정된 벌목꾼이 없습니다.");
            Text("tooltip.no_miner", "还没有分配矿工。", "No miners assigned.", "배정된 광부가 없습니다.");
            Text("tooltip.no_blacksmith", "还没有分配铁匠。", "No blacksmiths assigned.", "배정된 대장장이가 없습니다.");
            Text("tooltip.no_builder", "还没有分配建筑工。", "No builders assigned.", "배정된 건축가가 없습니다.");
            Text("tooltip.villager_work", "居民工作", "Villager work", "주민 작업");
            Text("tooltip.no_job_info", "这项工作没有更多说明。", "No further details for this job.", "이 작업에 대한 설명이 더 없습니다.");
        }
    }
}
