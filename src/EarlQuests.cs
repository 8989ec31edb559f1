/*
 * Runs a quest board for the local player, posting one job at a time from a fixed list. The player
 * hands in the required items, then collects coins plus either a cloned gear item or a named
 * contract, which PreferredName supplies for the next hire of that trade. Progress is kept per
 * player ID in two lists, Ready (turned in, unpaid) and Done (paid). These are read lazily from a
 * JSON file in the config folder and rewritten after each turn-in and payment. Draw renders the
 * Active and Completed tabs with immediate-mode GUI, and its buttons call TurnIn or Pay.
 * PostedIndex works out the current job by scanning those lists in array order, so the order of
 * s_jobs is the unlock order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Newtonsoft.Json;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Earl's chores. One job at a time is posted on the board.
    /// Hand over the goods, then collect gold and either a piece of gear
    /// or a named troll for your next hire of that trade.
    /// </summary>
    public static class EarlQuests
    {
        // ── Jobs ────────────────────────────────────────────────────────────
        // Kind is the hire index: 0 Lumber, 1 Mine, 2 Farm, 4 Sentry.
        // Gear jobs hand over an item instead of a contract.
        private sealed class Job
        {
            /// <summary>
            /// Id is the key written into the Ready and Done lists of the save, so renaming an Id
            /// drops any recorded progress for that job.
            /// </summary>
            public string Id, Title, Trade, Prompt;
            /// <summary>
            /// Pay gives these as the "Coins" prefab; a value of zero skips the coin payment.
            /// </summary>
            public int Coins;
            public string Contract;        // null for gear
            public int Kind = -1;          // -1 for gear
            public string ItemPrefab;      // null for coins-only jobs
            public string ItemName;
            /// <summary>
            /// DoneLine is shown as the center-screen message when the reward is collected.
            /// </summary>
            public string DoneLine;
            /// <summary>
            /// Every Need must be met in full before a turn-in is allowed; the order here is the
            /// order of the progress line.
            /// </summary>
            public Need[] Needs;
        }

        /// <summary>
        /// One required stack: Prefab is resolved through SharedName for counting and removal,
        /// while Name is used only in the progress text.
        /// </summary>
        private struct Need
        {
            public string Prefab;
            public string Name;
            /// <summary>
            /// TurnIn compares Count with the inventory count, then removes exactly this many.
            /// </summary>
            public int Count;
        }

        // Unlocks one card at a time.
        private static readonly Job[] s_jobs = new[]
        {
            // 01 farm / Frank
            JobOf("earl_quest_01", "Breakfast of Big Boys", "Farming",
                "You think ten tons of blue lard runs on morning dew?! " +
                "The union reps are threatening a walkout unless they get their grub! " +
                "Go bag me some real breakfast before Barnaby eats my damn hut!",
                150, "Farmer Frank", FARM,
                null, null, "Dump it in the trough and scram! Don't let 'em lick your fingers, you won't get 'em back!",
                Ask("Blueberries", "Blueberries", 50), Ask("Honey", "Honey", 20), Ask("RawMeat", "Raw Meat", 15)),

            // 02 lumber / Grog
            JobOf("earl_quest_02", "Clear-Cutting the Competition", "Woodcutting",
                "Grog broke his favorite oak club on some smart-aleck Greydwarf Brute's skull. " +
                "I need prime raw timber to whittle him a new handle, and I need it yesterday!",
                200, "Grog the Clear-Cutter", LUMBER,
                null, null, "About time! Smells like sap and sweat. Grog'll have half the Black Forest flat on its back by sundown!",
                Ask("FineWood", "Fine Wood", 30), Ask("RoundLog", "Core Wood", 50), Ask("Resin", "Resin", 40)),

            // 03 mine / Kurt
            JobOf("earl_quest_03", "The Shiny Stuff Tax", "Mining",
                "Union dues are up, chump! Kurt's pick-hands don't swing for free, " +
                "and my tea kettle don't polish itself. Bring me heavy unrefined ore or pick up the shovel yourself!",
                300, "Quarry-Boss Kurt", MINE,
                null, null, "CLINK CLINK! Hear that sound?! That's the sound of Earl stayin' rich! Tell Kurt to start pulverizing the quarry!",
                Ask("CopperOre", "Copper Ore", 30), Ask("TinOre", "Tin Ore", 15), Ask("Coal", "Coal", 25)),

            // 04 defense / Bruno
            JobOf("earl_quest_04", "Pest Control Protocol", "Defense",
                "Them branch-faced runts have been chuckin' rocks at my roof shiplap all night! " +
                "Whatchu standing there for?! Go stomp twenty of 'em and bring me their heads for the wall!",
                250, "Bouncer Bruno", DEFEND,
                null, null, "Hah! Shove 'em on the spikes outside! Bruno's on gate watch now — any twig-man shows up gets launched into orbit!",
                Ask("GreydwarfEye", "Greydwarf Eye", 30), Ask("TrophyGreydwarfBrute", "Greydwarf Brute Trophy", 2), Ask("TrophyGreydwarfShaman", "Greydwarf Shaman Trophy", 2)),

            // 05 gear
            JobOf("earl_quest_05", "Swamp Hazard Pay", "Specialty Gear",
                "The boys refuse to step foot in the swamp muck without proper grease. " +
                "Leech teeth and rotten bark, that's what makes the magic foot balm! Go dig in the sludge!",
                400, null, -1,
                "TrollHardHat", "Troll Hard Hat", "Whew, stinks worse than my underpants! Here's a reinforced bucket for the big guy's noggin. Hazard pay earned!",
                Ask("Bloodbag", "Bloodbag", 15), Ask("ElderBark", "Ancient Bark", 40), Ask("Guck", "Guck", 10)),

            // 06 lumber / Lars
            JobOf("earl_quest_06", "The Big Boy's Toothache", "Reputation",
                "Lumberjack Lars got a piece of ancient bronze wedged between his molars and he's howling loud enough to wake the dead. " +
                "Bring me fine brew and hard leather to clamp his jaw shut!",
                175, "Lumberjack Lars", LUMBER,
                null, null, "Pour the grog down his gullet and yank with the blacksmith tongs! Ha! He's back on the payroll!",
                Ask("MeadTasty", "Tasty Mead", 4), Ask("DeerHide", "Deer Hide", 20), Ask("Thistle", "Thistle", 15)),

            // 07 defense / Gus
            JobOf("earl_quest_07", "Perimeter Fortress", "Defense",
                "You want Bruno and Gus chucking boulders from the walls, you gotta supply the ammo! " +
                "You think rocks just grow on — well, yeah they do, but Earl ain't carryin' 'em!",
                220, "Gatekeeper Gus", DEFEND,
                null, null, "Stack 'em right next to the catapult timber! Now shove off before I drop one on your foot for giggles!",
                Ask("Stone", "Stone", 150), Ask("Flint", "Flint", 30), Ask("BronzeNails", "Bronze Nails", 20)),

            // 08 farm / Pete
            JobOf("earl_quest_08", "Turnip Tumble", "Farming",
                "Plow-Foot Pete flattened the whole vegetable plot 'cause his stomach was rumbling like an earthquake! " +
                "You want that monster back on furrow duty, you gotta feed the beast actual greens, not just moss!",
                180, "Plow-Foot Pete", FARM,
                null, null, "Shove 'em down his throat! If he burps in my face, I'm billing your credit line double! Back to the fields, Pete!",
                Ask("Turnip", "Turnip", 40), Ask("Carrot", "Carrot", 40), Ask("Mushroom", "Mushroom", 25)),

            // 09 mine / Igor
            JobOf("earl_quest_09", "Iron Vein Ambition", "Mining",
                "Scrap! REAL SCRAP! None of that soft copper nonsense! " +
                "Igor smells muddy iron down in the crypts, but he won't break through the muck without grease and hard steel pick tips!",
                350, "Iron-Vein Igor", MINE,
                null, null, "Now THAT is what Earl calls currency! Look at that rust! Igor, get your hairy rump into the mud and crack that vein!",
                Ask("IronScrap", "Iron Scrap", 20), Ask("LeatherScraps", "Leather Scraps", 30), Ask("SurtlingCore", "Surtling Core", 5)),

            // 10 lumber / Bob
            JobOf("earl_quest_10", "Birch Buster's Grip", "Woodcutting",
                "Birch-Basher Bob's palms are blistered raw from swinging raw birch trunks. " +
                "He says fine wood splinters worse than bone! Bring me resin and thick troll pelts to wrap his mitts!",
                260, "Birch-Basher Bob", LUMBER,
                null, null, "Wrap 'em tight! If he whines again, tell him Earl's gonna replace his hands with stone mallets! Timber time!",
                Ask("TrollHide", "Troll Hide", 10), Ask("Resin", "Resin", 50), Ask("FineWood", "Fine Wood", 20)),

            // 11 defense / Walt
            JobOf("earl_quest_11", "Skeever and Buzzard Bait", "Defense",
                "Them flying needles on the Plains are sticking into Wall-Breaker Walt's ears like damn sewing needles! " +
                "He's running in circles swatting air! Go swat the bugs and bring me their needles for toothpicks!",
                450, "Wall-Breaker Walt", DEFEND,
                null, null, "Ha! Little buzzers make good toothpicks! Walt, get back on the perimeter or Earl's gonna stick one right in your tail!",
                Ask("Needle", "Needle", 20), Ask("Cloudberry", "Cloudberries", 30), Ask("LoxMeat", "Lox Meat", 10)),

            // 12 gear
            JobOf("earl_quest_12", "The Stinking Salve", "Specialty Gear",
                "Contract clause 4B: working trolls entitled to joint lubrication. " +
                "Mountain frost is freezing Sledge-Hammer Sal's elbows stiff! Bring me wolf fat and freeze glands before his arm snaps off!",
                500, null, -1,
                "UnionThermalBrace", "Union Thermal Brace", "Slather it on! Hear that crack? That's good cartilage! Sal's ready to bust through a glacier now! Scram!",
                Ask("WolfMeat", "Wolf Meat", 15), Ask("FreezeGland", "Freeze Gland", 10), Ask("SilverOre", "Silver Ore", 10)),

            // 13 mine / Ralph
            JobOf("earl_quest_13", "Rubble Raker's Quota", "Mining",
                "You think Earl's warehouse cleans itself?! Ralph cleared out a trench, but now there's piles of worthless dirt and sharp flint clogging the union loading dock! " +
                "Bring me building stone and clean it out!",
                210, "Rubble-Raker Ralph", MINE,
                null, null, "Dump the gravel, pocket the amber! Ralph, you're back on quarry cleanup! Move it, ya big blue sack of gravel!",
                Ask("Stone", "Stone", 200), Ask("BoneFragments", "Bone Fragments", 25), Ask("Amber", "Amber", 5)),

            // 14 defense / Craig
            JobOf("earl_quest_14", "The Night Shift Raid Guard", "Defense",
                "Skeleton raiders clicking and clacking outside all night! Craig can't get his beauty sleep, " +
                "and when Craig don't sleep, he starts chucking boulders at MY chimney! Break some ribs and bring proof!",
                280, "Club-Tosser Craig", DEFEND,
                null, null, "Good! Toss the bones in the fire! Craig, pick up that telephone pole and stand by the palisade gate. First skellie gets squashed!",
                Ask("BoneFragments", "Bone Fragments", 40), Ask("TrophySkeleton", "Skeleton Trophy", 4), Ask("TrophySkeletonPoison", "Rancid Skeleton Trophy", 1)),

            // 15 farm / Boris
            JobOf("earl_quest_15", "Big Berry Mashers", "Farming",
                "Boris wants to brew his own tub of rotgut, and he's holding the cabbage patch hostage until he gets his fermentation barrel filled! " +
                "Get out there and pick the bushes bald!",
                160, "Berry-Stomper Boris", FARM,
                null, null, "Stomp 'em with them dirty feet, Boris! Smells like vinegar and toe cheese! Now get back to harvesting the cabbages!",
                Ask("Raspberry", "Raspberries", 60), Ask("Blueberries", "Blueberries", 40), Ask("Dandelion", "Dandelion", 20)),

            // 16 mine / Chuck
            JobOf("earl_quest_16", "Silver Streak Kickback", "Mining",
                "Word on the peak is you struck shiny white veins up where the drakes spit! Union gets a ten percent cut, chump! That's the Earl Tariff! " +
                "Pay the mountain toll or lose your pickaxe privileges!",
                600, "Stone-Chewer Chuck", MINE,
                null, null, "HELL YEAH! Look at that gleam! Chuck's teeth can grind right through mountain granite now! Get him up that peak!",
                Ask("SilverOre", "Silver Ore", 25), Ask("Obsidian", "Obsidian", 20), Ask("WolfFang", "Wolf Fang", 10)),

            // 17 lumber / Otto
            JobOf("earl_quest_17", "Oak-Splitter's Heavy Mallet", "Woodcutting",
                "Otto tried to chop down an ancient oak with a regular pine log and snapped it clean in two. " +
                "He needs an iron band forged around a core wood trunk to keep from lookin' stupid!",
                380, "Oak-Splitter Otto", LUMBER,
                null, null, "Wrap the chain round the timber! Now THAT'S an axe handle! Otto, show that hardwood who runs this forest!",
                Ask("Iron", "Iron", 10), Ask("RoundLog", "Core Wood", 40), Ask("Chain", "Chain", 2)),

            // 18 defense / Gary
            JobOf("earl_quest_18", "Grand Slam Security", "Defense",
                "Fuling scouting parties prowling the border! Gary's got an itch to play whack-a-mole with their little goblin skulls, " +
                "but union regs say guards need spiked armor before engaging spear-chuckers!",
                700, "Greydwarf-Squasher Gary", DEFEND,
                null, null, "Spikes on the shoulders, metal on the knuckles! Gary's armed to the teeth! Let them little laughing runts try stepping past the gate now!",
                Ask("BlackMetalScrap", "Black Metal Scrap", 15), Ask("LoxPelt", "Lox Pelt", 6), Ask("TrophyGoblin", "Fuling Trophy", 3)),
        };

        /// <summary>
        /// Builds a Job from positional arguments; a gear job passes a null contract with kind -1
        /// and names an item prefab, while a contract job passes null for both item fields.
        /// </summary>
        private static Job JobOf(string id, string title, string trade, string prompt, int coins,
            string contract, int kind, string itemPrefab, string itemName, string doneLine, params Need[] needs)
        {
            // The params array becomes Needs as passed, so the Ask calls set both the requirement
            // list and its display order.
            return new Job
            {
                Id = id, Title = title, Trade = trade, Prompt = prompt, Coins = coins, Contract = contract, Kind = kind,
                ItemPrefab = itemPrefab, ItemName = itemName, DoneLine = doneLine, Needs = needs,
            };
        }

        /// <summary>
        /// Wraps one requirement; the prefab string must match a game item prefab name, or
        /// SharedName falls back to the raw string and the count will likely stay at zero.
        /// </summary>
        private static Need Ask(string prefab, string name, int count)
        {
            return new Need { Prefab = prefab, Name = name, Count = count };
        }

        // ── Save ────────────────────────────────────────────────────────────
        private sealed class PlayerLog
        {
            // Turned in but payment not collected.
            public List<string> Ready = new List<string>();
            /// <summary>
            /// Ids of jobs whose reward has been collected; PreferredName reads only this list, so
            /// a contract is not offered until payment is taken.
            /// </summary>
            public List<string> Done = new List<string>();
        }

        /// <summary>
        /// Root object serialized with Newtonsoft; Players is keyed by the player ID written as a
        /// decimal string.
        /// </summary>
        private sealed class SaveFile
        {
            /// <summary>
            /// Entries are only added when LogFor is called with create set to true, which happens
            /// on turn-in and payment.
            /// </summary>
            public Dictionary<string, PlayerLog> Players = new Dictionary<string, PlayerLog>();
        }

        /// <summary>
        /// Load replaces this whole object when the file parses and has a non-null Players map;
        /// otherwise the empty default remains.
        /// </summary>
        private static SaveFile s_save = new SaveFile();
        /// <summary>
        /// Set at the start of Load, so a missing or unreadable file is not retried on later Draw
        /// or PreferredName calls.
        /// </summary>
        private static bool s_loaded;
        private static string SavePath
        {
            // Paths.ConfigPath is the BepInEx config folder, so progress sits beside the config
            // files rather than in the world save.
            get { return Path.Combine(Paths.ConfigPath, "earl_quests.json"); }
        }

        /// <summary>
        /// Call once at startup: it reads the save now, and defers gear registration until Jotunn
        /// reports that vanilla prefabs can be cloned.
        /// </summary>
        public static void Initialize()
        {
            Load();
            // RegisterGear removes itself from this event, so the clones are registered on the
            // first firing only.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterGear;
        }

        /// <summary>
        /// Name for the next fresh claim of this kind. Null if Earl has not
        /// signed this trade, or that contract is already employed.
        /// </summary>
        public static string PreferredName(int kind, HashSet<string> used)
        {
            // Can be called before Initialize; the lazy load makes sure the Done lists are present
            // before they are checked.
            if (!s_loaded) Load();
            Player player = Player.m_localPlayer;
            // With no player, or no stored log for this player ID, there is nothing signed, so no
            // name is offered.
            PlayerLog log = player != null ? LogFor(player, false) : null;
            if (log == null) return null;
            for (int i = 0; i < s_jobs.Length; i++)
            {
                Job job = s_jobs[i];
                // Gear jobs have kind -1 and no contract, so they never match a trade.
                if (job.Kind != kind || string.IsNullOrEmpty(job.Contract)) continue;
                // A job that is only turned in (in Ready) does not count; the reward must be
                // collected first.
                if (!log.Done.Contains(job.Id)) continue;
                // used holds names already employed; a null set applies no filter.
                if (used != null && used.Contains(job.Contract)) continue;
                // TrollNames.Fits must also accept the name for this kind; a name it rejects is
                // skipped and the scan goes on.
                if (!TrollNames.Fits(kind, job.Contract)) continue;
                // The first match in array order wins. For lumber with jobs 02 and 06 both paid
                // and "Grog the Clear-Cutter" already in used, the scan skips to "Lumberjack
                // Lars".
                return job.Contract;
            }
            return null;
        }

        // ── Page ────────────────────────────────────────────────────────────
        private const int LUMBER = 0, MINE = 1, FARM = 2, DEFEND = 4;
        /// <summary>
        /// 0 shows Active and 1 shows Completed; the tabs, TurnIn and Pay all switch it.
        /// </summary>
        private static int s_page;
        /// <summary>
        /// A single status line shared by every action, shown beside the tabs until the next action
        /// overwrites it.
        /// </summary>
        private static string s_note = "Earl posts one job at a time.";
        /// <summary>
        /// Each tab keeps its own scroll offset, so switching tabs does not reset the other list.
        /// </summary>
        private static Vector2 s_scrollActive, s_scrollDone;

        /// <summary>
        /// Immediate-mode draw of the whole board, meant to be called from an OnGUI pass every
        /// frame.
        /// </summary>
        public static void Draw(Rect area)
        {
            // Box draws with s_white, so the texture must exist before any card or tab is drawn.
            EnsureTexture();
            if (!s_loaded) Load();
            Player player = Player.m_localPlayer;
            PlayerLog log = player != null ? LogFor(player, false) : null;
            // posted is -1 while a reward waits or when all jobs are paid; a player with no stored
            // log gets index 0, so a new player sees the first job.
            int posted = PostedIndex(log);
            int doneN = 0, claimN = 0;
            if (log != null) { doneN = log.Done.Count; claimN = log.Ready.Count; }

            Rect tabA = new Rect(area.x, area.y, 160f, 28f);
            Rect tabD = new Rect(tabA.xMax + 6f, area.y, 180f, 28f);
            // Only one job is ever posted, so the Active count is 1 or 0.
            if (Tab(tabA, "Active " + (posted >= 0 ? 1 : 0).ToString(), s_page == 0)) s_page = 0;
            // The Completed tab lists both unpaid and paid jobs, so its count adds both lists.
            if (Tab(tabD, "Completed " + (doneN + claimN).ToString(), s_page == 1)) s_page = 1;
            // The note takes the width left after the tabs, with a floor of 40 pixels so a narrow
            // area still shows some text.
            GUI.Label(new Rect(tabD.xMax + 12f, area.y, Mathf.Max(40f, area.xMax - tabD.xMax - 16f), 28f),
                s_note, Style(12, false, TextAnchor.MiddleLeft, ColGold, true));

            Rect list = new Rect(area.x, tabA.yMax + 8f, area.width, area.yMax - tabA.yMax - 8f);
            if (player == null)
            {
                GUI.Label(list, "No viking is standing here.", Style(13, false, TextAnchor.UpperLeft, ColMuted));
                return;
            }
            if (s_page == 0)
            {
                // claimN tells the two -1 cases apart: a reward waiting to be collected, or every
                // job paid.
                if (posted < 0)
                {
                    string head = claimN > 0 ? "Collect the payoff under Completed. Earl will not post the next job until you do." : "Earl is out of jobs. The crew is on the books.";
                    GUI.Label(list, head, Style(13, false, TextAnchor.UpperLeft, ColWhite, true));
                    return;
                }
                // The active page reuses the list drawer with a single row holding the posted job.
                DrawList(list, new[] { s_jobs[posted] }, player, log, true);
            }
            else
            {
                // Rows follow s_jobs order, not the order in which jobs were finished.
                List<Job> rows = new List<Job>();
                for (int i = 0; i < s_jobs.Length; i++)
                    if (log != null && (log.Ready.Contains(s_jobs[i].Id) || log.Done.Contains(s_jobs[i].Id))) rows.Add(s_jobs[i]);
                if (rows.Count == 0)
                {
                    GUI.Label(list, "Nothing is signed yet. Turn the active job in, then come back for the payoff.", Style(13, false, TextAnchor.UpperLeft, ColWhite, true));
                    return;
                }
                DrawList(list, rows, player, log, false);
            }
        }

        /// <summary>
        /// Lays out fixed-height cards inside a scroll view and routes each row to DrawRow;
        /// activePage chooses which stored scroll offset to read and write back.
        /// </summary>
        private static void DrawList(Rect list, IList<Job> rows, Player player, PlayerLog log, bool activePage)
        {
            // At 640 pixels or more the button sits to the right of the text in a 118-pixel row;
            // below that it goes underneath, so the row grows to 168.
            bool wide = list.width >= 640f;
            float rowH = wide ? 118f : 168f;
            // Content is 18 pixels narrower than the view to leave room for the vertical
            // scrollbar. Its height is rows times (rowH + 8); three wide rows give 3 × 126 = 378.
            Rect content = new Rect(0f, 0f, list.width - 18f, rows.Count * (rowH + 8f));
            Vector2 scroll = activePage ? s_scrollActive : s_scrollDone;
            scroll = GUI.BeginScrollView(list, scroll, content);
            // BeginScrollView returns the offset after scrolling input, which must be stored or
            // the list would snap back on the next frame.
            if (activePage) s_scrollActive = scroll; else s_scrollDone = scroll;

            Inventory inv = player.GetInventory();
            float y = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                DrawRow(new Rect(0f, y, content.width, rowH), rows[i], player, inv, log, wide);
                y += rowH + 8f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one job card: title, trade, prompt, then a status or progress line with the
        /// reward, and an action button unless the job is paid.
        /// </summary>
        private static void DrawRow(Rect row, Job job, Player player, Inventory inv, PlayerLog log, bool wide)
        {
            Box(row, ColCard, ColLine);
            bool ready = log != null && log.Ready.Contains(job.Id);
            bool done = log != null && log.Done.Contains(job.Id);
            // In wide mode the text column stops 190 pixels short of the right edge to leave space
            // for the button.
            float left = wide ? row.width - 190f : row.width - 20f;

            GUI.Label(new Rect(row.x + 10f, row.y + 6f, left, 18f), job.Title, Style(13, true, TextAnchor.MiddleLeft, ColGold));
            GUI.Label(new Rect(row.xMax - 150f, row.y + 6f, 140f, 18f), job.Trade, Style(11, true, TextAnchor.MiddleRight, ColCyan));
            GUI.Label(new Rect(row.x + 10f, row.y + 26f, left, 40f), job.Prompt, Style(11, false, TextAnchor.UpperLeft, ColMuted, true));

            // Paid beats waiting, and waiting beats live progress; only an open job shows item
            // counts.
            string progress = done ? "Signed" : ready ? "Reward waiting" : Progress(job, inv);
            GUI.Label(new Rect(row.x + 10f, row.y + 68f, left, 32f), progress + "\n" + RewardText(job), Style(11, false, TextAnchor.UpperLeft, ColWhite, true));
            // Paid jobs are history only and get no button.
            if (done) return;

            // can only picks the button colors; a click still reaches TurnIn or Pay, and each of
            // them checks its own condition again.
            bool can = ready || HasNeeds(job, inv);
            string label = ready ? "Receive rewards" : "Turn in";
            Rect button = wide ? new Rect(row.xMax - 168f, row.y + 72f, 154f, 28f) : new Rect(row.x + 10f, row.y + 128f, 170f, 28f);
            if (Button(button, label, can ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.14f, 0.16f, 0.20f, 0.7f), can ? ColWhite : ColMuted))
            {
                if (ready) Pay(player, job);
                else TurnIn(player, inv, job);
            }
        }

        private static void TurnIn(Player player, Inventory inv, Job job)
        {
            // Only the job PostedIndex currently names can be turned in; because PostedIndex
            // returns -1 while any job is in Ready, a second turn-in is refused until the reward
            // is collected.
            if (PostedIndex(LogFor(player, false)) < 0 || s_jobs[PostedIndex(LogFor(player, false))].Id != job.Id)
            {
                s_note = "That job is not the one Earl posted.";
                return;
            }
            // Nothing is removed unless every requirement is met, so a short pile never takes away
            // part of the goods.
            if (!HasNeeds(job, inv)) { s_note = "Earl squints at the pile. You are short."; return; }
            for (int i = 0; i < job.Needs.Length; i++)
            {
                Need n = job.Needs[i];
                // Removes by shared item name with the same extra arguments CountItems uses in
                // HasNeeds, so the removal matches what was counted.
                inv.RemoveItem(SharedName(n.Prefab), n.Count, -1, true);
            }
            // create is true so a first-time player gets a stored log entry here.
            PlayerLog entry = LogFor(player, true);
            // Guarding against duplicates keeps repeated clicks within one frame from adding the
            // Id twice.
            if (!entry.Ready.Contains(job.Id)) entry.Ready.Add(job.Id);
            Save();

            s_note = "Turned in. The payoff is under Completed.";
            // Jumps to Completed, where the card now shows "Receive rewards".
            s_page = 1;
            player.Message(MessageHud.MessageType.Center, "Earl takes the goods. Collect your payoff.");
        }

        /// <summary>
        /// Pays out a turned-in job and moves it from Ready to Done, which unlocks the next posted
        /// job and, for contract jobs, the name returned by PreferredName.
        /// </summary>
        private static void Pay(Player player, Job job)
        {
            PlayerLog entry = LogFor(player, true);
            // A job not in Ready (already paid, or never turned in) pays nothing, so a second
            // click cannot pay twice.
            if (!entry.Ready.Contains(job.Id)) return;
            if (job.Coins > 0) Give(player, "Coins", job.Coins);
            // The item is given after the coins; if no prefab is found, only a warning is logged
            // and the job still moves to Done.
            if (!string.IsNullOrEmpty(job.ItemPrefab) && !Give(player, job.ItemPrefab, 1))
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] Earl could not hand over " + job.ItemPrefab);
            // Moving the Id is what lets PostedIndex go past this job on the next draw.
            entry.Ready.Remove(job.Id);
            if (!entry.Done.Contains(job.Id)) entry.Done.Add(job.Id);
            Save();

            s_note = string.IsNullOrEmpty(job.Contract) ? "Reward taken." : job.Contract + " is on the books. The next hire of that trade is him.";
            // Switches back to Active so the next posted job is shown at once.
            s_page = 0;
            player.Message(MessageHud.MessageType.Center, job.DoneLine);
        }

        /// <summary>
        /// Scans jobs in array order and returns the first one not yet paid, or -1 if a reward is
        /// waiting or all are paid. For example, with Done holding 01 and 02 and Ready empty it
        /// returns 2 (job 03); with 03 in Ready it returns -1.
        /// </summary>
        private static int PostedIndex(PlayerLog log)
        {
            for (int i = 0; i < s_jobs.Length; i++)
            {
                bool claim = log != null && log.Ready.Contains(s_jobs[i].Id);
                bool done = log != null && log.Done.Contains(s_jobs[i].Id);
                if (claim) return -1; // wait for payment before unlocking the next card
                // Paid jobs are skipped, so the next unpaid job in array order is the one posted.
                if (!done) return i;
            }
            return -1;
        }

        /// <summary>
        /// False for a missing inventory or when any single requirement falls short; all of them
        /// must be covered at the same time.
        /// </summary>
        private static bool HasNeeds(Job job, Inventory inv)
        {
            if (inv == null) return false;
            for (int i = 0; i < job.Needs.Length; i++)
                if (inv.CountItems(SharedName(job.Needs[i].Prefab), -1, true) < job.Needs[i].Count) return false;
            return true;
        }

        /// <summary>
        /// Builds the live counts joined by three spaces, for example "12/50 Blueberries   20/20
        /// Honey   0/15 Raw Meat"; a missing inventory counts as zero of each.
        /// </summary>
        private static string Progress(Job job, Inventory inv)
        {
            string line = "";
            for (int i = 0; i < job.Needs.Length; i++)
            {
                Need n = job.Needs[i];
                int have = inv != null ? inv.CountItems(SharedName(n.Prefab), -1, true) : 0;
                if (line.Length > 0) line += "   ";
                line += have + "/" + n.Count + " " + n.Name;
            }
            return line;
        }

        /// <summary>
        /// Job 01 gives "150 coins  ·  signs Farmer Frank" and job 05 gives "400 coins  ·  Troll
        /// Hard Hat"; coins are always listed, even when zero.
        /// </summary>
        private static string RewardText(Job job)
        {
            string r = job.Coins + " coins";
            if (!string.IsNullOrEmpty(job.Contract)) r += "  ·  signs " + job.Contract;
            if (!string.IsNullOrEmpty(job.ItemName)) r += "  ·  " + job.ItemName;
            return r;
        }

        /// <summary>
        /// Inventory counts and removals match on the item's shared name, not the prefab name. This
        /// looks it up in ObjectDB and returns the raw prefab name when ObjectDB is not ready or
        /// the prefab has no ItemDrop data.
        /// </summary>
        internal static string SharedName(string prefabName)
        {
            if (ObjectDB.instance != null)
            {
                GameObject gameObject = ObjectDB.instance.GetItemPrefab(prefabName);
                if (gameObject != null)
                {
                    ItemDrop drop = gameObject.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                        return drop.m_itemData.m_shared.m_name;
                }
            }
            return prefabName;
        }

        /// <summary>
        /// Looks up the prefab in ZNetScene, then in Jotunn's PrefabManager, then in ObjectDB. It
        /// returns false only when there is no inventory or no prefab; a full inventory still
        /// counts as given.
        /// </summary>
        private static bool Give(Player player, string prefabName, int amount)
        {
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null) return false;
            GameObject prefab = null;
            if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null && PrefabManager.Instance != null) prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return false;
            // If the stack does not fit, it is dropped half a unit above the player's position. A
            // prefab without an ItemDrop is neither added nor dropped, yet the call still returns
            // true.
            if (!inv.AddItem(prefab, amount))
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    ItemDrop.DropItem(drop.m_itemData, amount, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    player.Message(MessageHud.MessageType.Center, "Inventory full. Earl dropped it at your feet.");
                }
            }
            return true;
        }

        // ── Gear ────────────────────────────────────────────────────────────
        private static void RegisterGear()
        {
            // Unsubscribing first means the registration runs only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterGear;
            // A failure while cloning is logged as a warning and does not propagate into Jotunn's
            // event.
            try
            {
                RegisterClone("TrollHardHat", "Troll Hard Hat", "Earl's reinforced bucket. Hazard pay for swamp work.", "HelmetTrollLeather", "HelmetLeather");
                // The item names here must match the ItemPrefab values of gear jobs 05 and 12, or
                // Give will not find the prefab when paying.
                RegisterClone("UnionThermalBrace", "Union Thermal Brace", "Clause 4B. Keeps a working troll's elbows from freezing solid.", "CapeWolf", "CapeLox");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] Earl's gear did not register: " + ex.Message);
            }
        }

        /// <summary>
        /// Clones a vanilla item under a new prefab name, renames it, limits it to one per stack
        /// and registers it with Jotunn's ItemManager. It tries sourceName first and then fallback,
        /// and gives up with a warning if neither exists.
        /// </summary>
        private static void RegisterClone(string name, string title, string description, string sourceName, string fallback)
        {
            // If the prefab already exists, the item is not cloned or registered a second time.
            if (PrefabManager.Instance.GetPrefab(name) != null) return;
            GameObject source = PrefabManager.Instance.GetPrefab(sourceName);
            if (source == null) source = PrefabManager.Instance.GetPrefab(fallback);
            if (source == null)
            {
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] No base item for " + name);
                return;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                // The shared name becomes the plain title, so SharedName returns this text for
                // these items.
                drop.m_itemData.m_shared.m_name = title;
                drop.m_itemData.m_shared.m_description = description;
                // A stack size of 1 keeps every awarded piece in its own slot.
                drop.m_itemData.m_shared.m_maxStackSize = 1;
            }
            ItemConfig config = new ItemConfig { Name = title, Description = description, Enabled = true };
            ItemManager.Instance.AddItem(new CustomItem(prefab, true, config));
        }

        // ── Save ────────────────────────────────────────────────────────────
        private static PlayerLog LogFor(Player player, bool create)
        {
            // A player ID of zero has no stored entry. With create set, it gets a new log that is
            // never put into s_save, so changes to it are not written to the file.
            long id = player.GetPlayerID();
            if (id == 0) { if (!create) return null; return new PlayerLog(); }
            string key = id.ToString();
            PlayerLog entry;
            if (!s_save.Players.TryGetValue(key, out entry))
            {
                if (!create) return null;
                entry = new PlayerLog();
                // New entries go straight into the save map, so the next Save writes them.
                s_save.Players[key] = entry;
            }
            // Lists missing from a hand-edited or older JSON file are replaced with empty ones, so
            // callers can use Contains without null checks.
            if (entry.Ready == null) entry.Ready = new List<string>();
            if (entry.Done == null) entry.Done = new List<string>();
            return entry;
        }

        /// <summary>
        /// Reads the JSON file once. A missing file leaves the current save in place, and a parse
        /// error is logged and also leaves it in place.
        /// </summary>
        private static void Load()
        {
            s_loaded = true;
            try
            {
                if (!File.Exists(SavePath)) return;
                SaveFile loaded = JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(SavePath));
                // A file that parses to null, or has no Players map, does not replace the current
                // save.
                if (loaded != null && loaded.Players != null) s_save = loaded;
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[Blue Collar Trolls] could not read earl_quests.json: " + ex.Message); }
        }

        /// <summary>
        /// Rewrites the whole file in indented JSON after every change; a write error is logged and
        /// the changes stay in memory only.
        /// </summary>
        private static void Save()
        {
            try { File.WriteAllText(SavePath, JsonConvert.SerializeObject(s_save, Formatting.Indented)); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[Blue Collar Trolls] could not write earl_quests.json: " + ex.Message); }
        }

        // ── Drawing ─────────────────────────────────────────────────────────
        private static readonly Color ColCard = new Color(0.09f, 0.11f, 0.16f, 0.96f);
        private static readonly Color ColLine = new Color(0.22f, 0.28f, 0.38f, 0.85f);
        private static readonly Color ColHeader = new Color(0.12f, 0.16f, 0.22f, 1f);
        private static readonly Color ColGold = new Color(1f, 0.84f, 0.38f, 1f);
        private static readonly Color ColWhite = new Color(0.92f, 0.95f, 0.98f, 1f);
        private static readonly Color ColMuted = new Color(0.60f, 0.66f, 0.75f, 1f);
        private static readonly Color ColCyan = new Color(0.40f, 0.80f, 1f, 1f);

        /// <summary>
        /// Cache of label styles keyed by the string built in Style, so each variant is created
        /// once and reused every frame.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> s_styles = new Dictionary<string, GUIStyle>();
        /// <summary>
        /// A 1×1 white texture tinted through GUI.color, used to draw every fill and border.
        /// </summary>
        private static Texture2D s_white;

        /// <summary>
        /// Created on first use because Draw may run before anything else has set up the texture.
        /// </summary>
        private static void EnsureTexture()
        {
            if (s_white != null) return;
            s_white = new Texture2D(1, 1);
            s_white.SetPixel(0, 0, Color.white);
            s_white.Apply();
        }

        /// <summary>
        /// Fills the rectangle with the background color, then draws four 1-pixel edges in the
        /// border color, and restores GUI.color so later drawing is not tinted.
        /// </summary>
        private static void Box(Rect rect, Color background, Color border)
        {
            Color old = GUI.color;
            GUI.color = background;
            GUI.DrawTexture(rect, s_white);
            GUI.color = border;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1), s_white);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1, rect.width, 1), s_white);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1, rect.height), s_white);
            GUI.DrawTexture(new Rect(rect.xMax - 1, rect.y, 1, rect.height), s_white);
            GUI.color = old;
        }

        /// <summary>
        /// Draws the tab look itself, then lays an invisible GUI.Button over it to catch clicks;
        /// returns true on the frame it is clicked.
        /// </summary>
        private static bool Tab(Rect rect, string text, bool on)
        {
            Box(rect, on ? new Color(0.22f, 0.18f, 0.08f, 0.98f) : ColHeader, on ? ColGold : ColLine);
            GUI.Label(rect, text, Style(12, true, TextAnchor.MiddleCenter, on ? ColGold : ColWhite));
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Hover is checked against the current mouse position. A hovered button's color is
        /// multiplied by 1.15 and its border turns gold, and an invisible GUI.Button catches the
        /// click.
        /// </summary>
        private static bool Button(Rect rect, string text, Color background, Color textColor)
        {
            bool hot = rect.Contains(Event.current != null ? Event.current.mousePosition : Vector2.zero);
            Box(rect, hot ? background * 1.15f : background, hot ? ColGold : ColLine);
            GUI.Label(rect, text, Style(12, true, TextAnchor.MiddleCenter, textColor));
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Builds a cache key from size, bold, anchor, wrap and the color, and creates a style
        /// copied from the skin's label only the first time that key is seen.
        /// </summary>
        private static GUIStyle Style(int size, bool bold, TextAnchor anchor, Color color, bool wrap = false)
        {
            string key = size.ToString() + ":" + (bold ? "1" : "0") + ":" + ((int)anchor).ToString() + ":" + (wrap ? "1" : "0") + ":" + color.r.ToString("F2") + color.g.ToString("F2");
            GUIStyle style;
            if (!s_styles.TryGetValue(key, out style))
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                    alignment = anchor,
                    clipping = TextClipping.Clip,
                    wordWrap = wrap,
                };
                // The same color is set for the normal, hover and active states so the text keeps
                // its color when the mouse is over the invisible buttons drawn on top.
                style.normal.textColor = color;
                style.hover.textColor = color;
                style.active.textColor = color;
                s_styles[key] = style;
            }
            return style;
        }
    }
}
