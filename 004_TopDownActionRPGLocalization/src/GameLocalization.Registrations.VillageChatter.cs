/*
 * Registers the texts for the mood and chat icon setting and the short remarks residents can say,
 * grouped by activity or situation. Each line goes through AddChatterEntry with a short key and
 * three translations, rather than writing to Entries directly. The remark keys in each group are
 * numbered from .0 with no gaps. No remark has a placeholder, so each one is shown as written.
 */
namespace TopDownActionRPG.Localization
{
    public static partial class GameLocalization
    {
        /// <summary>
        /// Registers the entries for mood/chatter controls and behavior lines.
        /// </summary>
        private static void RegisterVillageChatter()
        {
            // setting and updated have no numeric suffix, unlike the remark groups that follow.
            AddChatterEntry("setting", "心情与聊天表情", "Mood and chat icons", "기분과 대화 표정");
            AddChatterEntry("updated", "心情与聊天表情设置已更新。", "Mood and chat icon setting updated.", "기분과 대화 표정 설정이 변경되었습니다.");
            // Work remarks start here. chop, mine, farm, build and haul each have three lines, .0
            // to .2.
            AddChatterEntry("chop.0", "这木头闻着真香。", "Smells like fresh timber.", "갓 벤 나무 향이 좋네.");
            AddChatterEntry("chop.1", "得顺着纹理来。", "Work with the grain.", "나뭇결을 따라 해야지.");
            AddChatterEntry("chop.2", "这一斧子，手都震麻了。", "That one rattled my arms.", "방금은 팔이 다 저리네.");
            AddChatterEntry("mine.0", "要是石头能自己走回去就好了。", "If only stones could walk home.", "돌이 알아서 창고로 가면 좋겠네.");
            AddChatterEntry("mine.1", "这里有道裂缝。", "There's a crack here.", "여기에 금이 있네.");
            AddChatterEntry("mine.2", "这块可真硬。", "This one's stubborn.", "이건 정말 단단하네.");
            AddChatterEntry("farm.0", "这垄还没忙完呢。", "Still got this row to finish.", "이 고랑은 아직 남았네.");
            AddChatterEntry("farm.1", "腰又酸了。", "My back again...", "또 허리가 쑤시네.");
            AddChatterEntry("farm.2", "这几行苗长得不错。", "These rows are coming along.", "이쪽 모종은 잘 자라네.");
            AddChatterEntry("build.0", "这里再垫稳一点。", "Needs a firmer footing here.", "여기 받침을 더 단단히 해야겠어.");
            AddChatterEntry("build.1", "这里有点歪。", "This bit's crooked.", "여기가 좀 비뚤어졌네.");
            AddChatterEntry("build.2", "慢点，别砸到手。", "Easy. Mind your fingers.", "천천히. 손 조심하고.");
            AddChatterEntry("haul.0", "借过，还得跑这一趟。", "Coming through. Another trip.", "지나갈게요. 한 번 더 다녀와야지.");
            AddChatterEntry("haul.1", "仓库要是再近点就好了。", "Wish the storehouse were closer.", "창고가 좀 더 가까우면 좋겠네.");
            AddChatterEntry("haul.2", "放好东西再歇会儿。", "A rest after this delivery.", "이것만 옮기고 좀 쉬자.");
            // forge, cook and research have two lines each, so their suffixes stop at .1.
            AddChatterEntry("forge.0", "这边还得再敲几下。", "A few more blows on this side.", "이쪽을 몇 번 더 두드려야겠어.");
            AddChatterEntry("forge.1", "这里可真热。", "Warm work, this.", "여긴 정말 덥네.");
            AddChatterEntry("cook.0", "可别糊了。", "Don't let it burn.", "태우면 안 되지.");
            AddChatterEntry("cook.1", "这香味，越闻越饿。", "That smell makes me hungry.", "냄새를 맡으니 더 배고프네.");
            AddChatterEntry("research.0", "这页得再读一遍。", "Better read that page again.", "이 페이지는 다시 읽어야겠어.");
            AddChatterEntry("research.1", "原来还能这么做。", "So that's another way to do it.", "이런 방법도 있었구나.");
            // idle and evening have three lines each, .0 to .2.
            AddChatterEntry("idle.0", "伸个懒腰。", "Time for a stretch.", "기지개 좀 켜 볼까.");
            AddChatterEntry("idle.1", "出去走走也好。", "A little walk won't hurt.", "잠깐 걷는 것도 좋지.");
            AddChatterEntry("idle.2", "鞋里是不是进石子了？", "Is there a stone in my boot?", "신발에 돌이 들어갔나?");
            AddChatterEntry("evening.0", "今天就到这儿吧。", "That's enough for today.", "오늘은 여기까지 하자.");
            AddChatterEntry("evening.1", "这会儿总算清静了。", "Quiet at last.", "이제야 조용하네.");
            AddChatterEntry("evening.2", "明天的事，明天再说。", "Tomorrow can wait.", "내일 일은 내일 생각하자.");
            // meal is the only group with four lines, .0 through .3.
            AddChatterEntry("meal.0", "热乎的，比什么都强。", "Nothing beats a warm meal.", "따뜻한 밥이 최고지.");
            AddChatterEntry("meal.1", "慢慢吃，别烫着。", "Careful, it's hot.", "천천히 먹어. 뜨거워.");
            AddChatterEntry("meal.2", "干完活就盼这一口。", "Been looking forward to this.", "일하면서 이 한 끼만 기다렸지.");
            AddChatterEntry("meal.3", "一起吃饭就是热闹。", "Good to share a table.", "같이 먹으니 좋네.");
            // Condition groups begin here. winter, cold, hungry, homeless, safe and improved have
            // two lines each.
            AddChatterEntry("winter.0", "呼出来都是白气。", "Can see my breath.", "입김이 하얗게 나네.");
            AddChatterEntry("winter.1", "手指都快冻僵了。", "My fingers are freezing.", "손가락이 얼겠네.");
            AddChatterEntry("cold.0", "得省着点烧柴了。", "We'll have to watch the firewood.", "땔감을 아껴 써야겠어.");
            AddChatterEntry("cold.1", "屋里要是暖些就好了。", "Wish it were warmer indoors.", "집 안이 좀 더 따뜻하면 좋겠네.");
            AddChatterEntry("hungry.0", "肚子又叫了。", "There goes my stomach again.", "또 배에서 소리가 나네.");
            AddChatterEntry("hungry.1", "希望粮食能撑到下次收成。", "Hope the food lasts till harvest.", "수확할 때까지 식량이 버텨 주길.");
            AddChatterEntry("homeless.0", "得给大家找个落脚的地方。", "Everyone needs a roof.", "모두에게 지붕이 필요해.");
            AddChatterEntry("homeless.1", "有张床就踏实多了。", "A bed makes all the difference.", "침상 하나면 한결 마음이 놓이지.");
            // The safe and improved lines are positive in tone, unlike the cold, hungry and
            // homeless lines before them.
            AddChatterEntry("safe.0", "粮食充足，看着就踏实。", "Full stores. That's reassuring.", "식량이 넉넉하니 든든하네.");
            AddChatterEntry("safe.1", "今天能早点歇下了。", "Might get an early rest today.", "오늘은 좀 일찍 쉬겠네.");
            AddChatterEntry("improved.0", "这房子可比以前挡风。", "This home keeps the drafts out.", "이 집은 바람을 잘 막아 주네.");
            AddChatterEntry("improved.1", "修好房子，这活儿没白干。", "Fixing up the house was worth it.", "집을 고친 보람이 있네.");
            // brandt has three lines, .0 to .2.
            AddChatterEntry("brandt.0", "晚些去看看柴还够不够。", "I'll check the firewood later.", "이따 장작이 충분한지 봐야겠어.");
            AddChatterEntry("brandt.1", "但愿明天也这么太平。", "Hope tomorrow stays peaceful.", "내일도 이렇게 평온하면 좋겠네.");
            AddChatterEntry("brandt.2", "家里还等着我吃饭呢。", "They'll be waiting for me at supper.", "집에서 저녁 먹으려고 기다리겠네.");
            // pair.1 answers pair.0 in every language, so these two lines belong together.
            AddChatterEntry("pair.0", "明天还得早起呢。", "Another early start tomorrow.", "내일도 일찍 일어나야지.");
            AddChatterEntry("pair.1", "先别说明天，再歇会儿。", "Tomorrow can wait. Rest a bit.", "내일 얘긴 나중에. 좀 더 쉬자.");
        }
    }
}
