/*
 * Fills the shared Entries catalog with the texts for the chicken pasture, the livestock HUD and
 * the two chicken food items. Each text is stored under its own string key as one Entry. Every
 * Entry holds three translations of the same message, and by their content they run Chinese,
 * English, Korean. RegisterChickens only writes entries; it reads nothing back and returns
 * nothing.
 */
using System.Collections.Generic;

namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers the catalog entries for the chicken pasture and
        /// livestock HUD.
        /// </summary>
        private static void RegisterChickens()
        {
            // livestock.pause and livestock.resume use the same wording in each language and
            // differ only in the verb.
            Entries["livestock.pause"] =
                new Entry(
                    "暂停牧工收集与屠宰",
                    "Pause collection and slaughter",
                    "수거와 도축 중지");

            Entries["livestock.resume"] =
                new Entry(
                    "恢复牧工收集与屠宰",
                    "Resume collection and slaughter",
                    "수거와 도축 재개");

            Entries["chicken.title"] =
                new Entry(
                    "鸡群",
                    "Chicken flock",
                    "닭 무리");

            // The once-per-campaign limit appears only in the label text; nothing in this method
            // enforces it.
            Entries["chicken.claim"] =
                new Entry(
                    "接收本地种鸡两只（全局仅一次）",
                    "Receive two local breeding chickens (once per campaign)",
                    "번식용 닭 두 마리 받기 (캠페인당 1회)");

            // The grass-per-animal figures (2 for chickens, 8 for sheep) are plain text. The 2
            // also appears in chicken.details, chicken.rules and chicken.switch_chicken, so
            // changing it means editing every entry that quotes it.
            Entries["chicken.switch_chicken"] =
                new Entry(
                    "空栏改养鸡 · 每只需2格草地",
                    "Empty pen: switch to chickens · 2 grass cells each",
                    "빈 우리: 닭으로 변경 · 마리당 풀밭 2칸");

            Entries["chicken.switch_sheep"] =
                new Entry(
                    "空栏改养羊 · 每只需8格草地",
                    "Empty pen: switch to sheep · 8 grass cells each",
                    "빈 우리: 양으로 변경 · 마리당 풀밭 8칸");

            // Needs seven format arguments, {0} through {6}, in the same positions in all three
            // languages; the 4 after {6}/ is literal text, not a placeholder. For example, the
            // arguments 6, 10, 20, 4, 2, 3 and 1 give the English first line "Chickens 6/10;
            // usable grass 20 cells".
            Entries["chicken.details"] =
                new Entry(
                    "鸡群 {0}/{1}，有效草地 {2} 格\n成年 {3}，幼鸡 {4}；待收蛋 {5} 枚\n繁殖 {6}/4 日；每只鸡需2格草地",
                    "Chickens {0}/{1}; usable grass {2} cells\nAdults {3}; chicks {4}; ready eggs {5}\nBreeding {6}/4 days; 2 grass cells per chicken",
                    "닭 {0}/{1}, 유효 풀밭 {2}칸\n성체 {3}, 새끼 {4}, 수거할 알 {5}\n번식 {6}/4일, 마리당 풀밭 2칸");

            // Has no placeholders, so every number here is fixed text: cells, days, meat counts,
            // and the 30 and 120 labor minutes. Each \n starts a new line, which gives five lines
            // in each language.
            Entries["chicken.rules"] =
                new Entry(
                    "围栏须闭合、有门且可达；每只鸡含幼鸡占2格草地。\n鸡自行觅食，无需搬运牧草；幼鸡4日成年。母鸡每2日产1蛋，需牧工收取，未收不继续积累。\n一公一母4日产1幼鸡；满栏停止繁殖。繁殖暂不消耗可收鸡蛋。\n屠宰成年鸡得3鸡肉，幼鸡得1；收蛋30、屠宰120劳动分钟。鸡蛋保鲜4日，鸡肉3日；可食用或交易。\n破栏、超员暂停生长产蛋，修复不补产。空栏且无转栏预约才可换物种。",
                    "Closed fence, reachable gate; 2 grass cells per chicken, including chicks.\nChickens forage without fodder hauling; chicks mature in 4 days. Hens lay 1 egg every 2 days, capped until collected.\nA pair breeds one chick in 4 days with space. Breeding does not consume collectible eggs in this prototype.\nSlaughter: 3 meat per adult, 1 per chick. Collection: 30 labor minutes; slaughter: 120. Eggs keep 4 days, meat 3; both edible and tradable.\nBroken or crowded pens pause growth and laying, without catch-up. Switch species only in empty, unreserved pens.",
                    "닫힌 울타리와 통행 가능한 문, 닭마다 풀밭 2칸이 필요합니다.\n스스로 먹이를 찾으며 새끼는 4일 후 성장합니다. 암탉은 2일마다 알 1개를 낳고 수거 전에는 누적하지 않습니다.\n암수 한 쌍은 빈자리가 있으면 4일마다 새끼를 낳습니다. 번식은 수거용 알을 소비하지 않습니다.\n도축: 성체 고기 3개, 새끼 1개. 알 수거 30분, 도축 120분. 알 4일, 고기 3일 보관. 식용과 거래 가능.\n파손 또는 과밀 시 성장과 산란 중지. 빈 우리이며 이동 예약이 없을 때만 종류를 바꿀 수 있습니다.");

            // The egg and meat names use the item. prefix instead of chicken., so they are filed
            // with the other item names.
            Entries["item.food_eggs"] =
                new Entry(
                    "鸡蛋",
                    "Eggs",
                    "달걀");

            Entries["item.food_chicken"] =
                new Entry(
                    "鸡肉",
                    "Chicken meat",
                    "닭고기");

            // The keys resident.work.sheep and sheep.slaughter mention sheep, but their text
            // covers all livestock. Lookups go by key, so renaming a key means changing every
            // lookup that uses it.
            Entries["resident.work.sheep"] =
                new Entry(
                    "照料牲畜",
                    "Tending livestock",
                    "가축 돌보기");

            Entries["sheep.slaughter"] =
                new Entry(
                    "安排屠宰一只（优先年长动物）",
                    "Queue one slaughter (oldest first)",
                    "한 마리 도축 예약 (나이순)");

            Entries["pasture.sign_desc"] =
                new Entry(
                    "在封闭草地内指定养羊或养鸡区域。",
                    "Mark a fenced grass enclosure for sheep or chickens.",
                    "풀밭을 양 또는 닭 우리로 지정합니다.");

            Entries["pasture.sign_function"] =
                new Entry(
                    "空栏可选择物种，容量由草地与物种决定，动物自行觅食。",
                    "Choose a species in an empty pen. Grass and species determine capacity; animals forage themselves.",
                    "빈 우리에서 종류를 선택합니다. 풀밭과 종류가 수용량을 결정합니다.");

            Entries["transfer.help"] =
                new Entry(
                    "选择动物和同物种目标栏，牧工逐只转移。途中取消会送回原栏。",
                    "Select animals and a same-species pen. Shepherds transfer one at a time; cancel to return.",
                    "동물과 같은 종류의 우리를 선택합니다. 한 마리씩 이동하며 취소하면 돌아갑니다.");

            // The Chinese and Korean texts give the reason, that animals remain, while the English
            // text gives the action needed.
            Entries["sheep.no_demolish"] =
                new Entry(
                    "畜栏内仍有动物，不能拆除。",
                    "Empty the pen before demolition.",
                    "동물이 남아 있어 철거할 수 없습니다.");
        }
    }
}
