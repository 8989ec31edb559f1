/*
 * Shows one chat bark at a time from a table of lines, spoken by a registered rep. Reps join and
 * leave a static list, and every call to Consider checks one timer shared by all of them. When the
 * timer is due, only the call made for the live rep nearest the local player within range shows a
 * line, after which the timer is pushed ahead by a random interval. The first call starts that
 * timer a few seconds out, and NextIndex avoids repeating the previous line where it can.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Earl the swap-meet boss's bark generator. Among the live reps within
    /// the HUD range of the local player, Earl speaks out of the nearest one,
    /// picking a random line every 18-26 seconds.
    /// </summary>
    public static class EarlLines
    {
        /// <summary>
        /// Destroyed reps are pruned from this list while Consider searches it.
        /// </summary>
        private static readonly List<TrolwardRep> s_live = new List<TrolwardRep>();
        private const float ShowSeconds = 8f;

        /// <summary>
        /// NextIndex picks entries at random, so their order carries no meaning.
        /// </summary>
        private static readonly string[] s_lines = {
            // chit-chat, chests, personality, and stakes
            "Whatchu want?! If you ain't got scrap or coin, you better turn around and haul tail out my swap meet!",
            "Yeah, I rep the big boys! You think eight tons of blue muscle works for free?! Fork over the shrapnel!",
            "Rule number one: Don't look through the mail slot! Rule number two: Trolls get paid in shiny or I eat your shoes!",
            "You want a woodcutter? I got one. Stinks like wet moss, but he'll turn the Black Forest into matchsticks before lunch!",
            "Union contract says forty-five minutes of tree bashin' and a mandatory blueberry break. You touch his blueberries, he sits on your roof!",
            "Keep your grubby mitts off the timber! That's union pine, buddy!",
            "You need a plowman? Barnaby over there can till fifty acres in three steps! Mind his toes, he's got sensitive corns!",
            "He don't pluck carrots, genius. He uproots the whole damn county! Take it or leave it!",
            "Waaaatch the turnip patch! If that big lug steps on the onions again, that's hazard pay on your tab!",
            "Perimeter defense?! Ha! Grog don't do 'subtle patrol.' He stands by the gate with an oak trunk and waits for trespassers to get stupid!",
            "I heard that! Greydwarfs at twelve o'clock! Go swat 'em, ya big lunk! Earn your keep!",
            "Don't come cryin' to Earl when your palisade gets flattened! You hired a siege engine, not a garden gnome!",
            "Union dues are past due, chump! Hand over the silver before I send a two-star brute to renegotiate your front door!",
            "Get off my porch! Trolls don't work in the rain unless there's double honey in the bucket!",
            "Look at this junk you brought me! Bronze nails?! What am I gonna do with bronze nails, pick my teeth?! Bring me real scrap!",
            "He ain't lazy, he's on mandatory break! Union bylaws, section eight! Now back off before I bite your kneecaps off!",
            "You want rocks cracked? Tell the brute it's a goblin skull and watch the sparks fly!",
            "No refunds! You break the troll, you keep both halves! Now shove off!",
            "Hey! Tell your puny Viking friends Earl's got the muscle, the hustle, and the only paperwork that matters in this godforsaken woods!",
            "Whatchu lookin' at?! Scram! Come back when you got more coin and less attitude!",
            "Claim stake's in the ground? Then the boys already got a work order! Don't act surprised when the trees start falling!",
            "Miner wants a pick, not a pep talk! Drop one in the box or go crack the rocks yourself, string-bean!",
            "Cleanup boy ain't a maid! He's a dues-paying member with a grudge against whatever you left on the floor!",
            "Bee crew gets the honey first. That's the contract. You want a taste, you get in line behind the stinger bait!",
            "The hat stays on. You see the hat, you see the rep. You see the rep, you pay the dues!",
            "Rain check means double honey, not a day off! I already said that! Don't make me say it louder!",
            "You call that a tool? My nephew chews harder than that axe! Bring iron or stop wasting the morning!",
            "Gate's covered. If something gets through, it wanted through. That's a you problem!",
            "Don't hey-Earl me from across the yard! You walk up, you show coin, then we talk!",
            "Blueberries are a negotiated benefit! You eat the break snack, the woodcutter eats your longhouse!",
            "I got a cutter, a smasher, a plow, and a fella who sorts your shame into chests. You got a pulse and a thin wallet. We can do business!",
            "Onions are not stepping stones! I will put that on the invoice in letters bigger than your shield!",
            "You hear that grumble? That's a troll who got paid. You hear silence? That's your roof coming off!",
            "Swap meet's open till the larder's full. After that I nap, and the boys take requests. Mostly the hitting kind!",
            "Paperwork's simple. Food in the box. Tool in the box. Silver when I say silver. You do those three, the woods behave!",
            "Scram if you're browsing. Stay if you're buying. Earl don't do window shopping, and neither do the fists behind me!",
            "That chest ain't a suggestion box! Food goes in, work comes out. You stuff it with trophies, the boys go on strike and I let 'em!",
            "Defense troll's got a club and a short temper. You want subtle, hire a fox. You want the yard still standing in the morning, you hired right!"
        };

        /// <summary>
        /// Time.time at which the next bark may play; shared by every rep.
        /// </summary>
        private static float s_next;
        private static bool s_scheduled;
        /// <summary>
        /// Index of the line spoken last, -1 before the first.
        /// </summary>
        private static int s_last = -1;

        public static void Register(TrolwardRep rep)
        {
            // The Contains check keeps a rep registered twice from being counted twice.
            if (rep != null && !s_live.Contains(rep)) s_live.Add(rep);
        }

        public static void Unregister(TrolwardRep rep) { s_live.Remove(rep); }

        public static void Consider(TrolwardRep rep)
        {
            if (rep == null) return;
            // The first call from any rep starts the clock, with the first bark due 4 seconds
            // later.
            if (!s_scheduled) { s_scheduled = true; s_next = Time.time + 4f; }
            if (Time.time < s_next) return;
            var player = Player.m_localPlayer;
            if (player == null || Chat.instance == null) return;
            // The range is the HUD range setting with a floor of 8, so a setting of 5 gives 8, or
            // 40 when the setting is not bound.
            float radius = BlueCollarTrollsPlugin.HudRange != null
                ? Mathf.Max(8f, BlueCollarTrollsPlugin.HudRange.Value) : 40f;
            var origin = player.transform.position;
            // Starting at radius squared means only reps within range can win; radius 40 gives
            // 1600, so a rep 30 away (900) qualifies and one 45 away (2025) does not.
            TrolwardRep best = null; float bestScore = radius * radius;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                var live = s_live[i];
                if (live == null) { s_live.RemoveAt(i); continue; }
                float d = (live.transform.position - origin).sqrMagnitude;
                if (d <= bestScore) { bestScore = d; best = live; }
            }
            // Every other rep returns without touching the timer, so the bark waits for the
            // nearest rep's own call; with no rep in range nothing plays and the timer stays due.
            if (best != rep) return;
            s_next = Time.time + Random.Range(18f, 26f);
            int line = NextIndex();
            float scale = BlueCollarTrollsPlugin.RepScale != null
                ? BlueCollarTrollsPlugin.RepScale.Value : 0.8f;
            // The text sits 4.6 times the rep scale above the rep: the default 0.8 gives 3.68. The
            // range and ShowSeconds are passed along with it.
            Chat.instance.SetNpcText(rep.gameObject, Vector3.up * (4.6f * scale),
                radius, ShowSeconds, "Earl", s_lines[line], true);
        }

        /// <summary>
        /// Draws up to six times to avoid repeating the last line, so a repeat stays possible but
        /// unlikely; a table of one line always gives 0.
        /// </summary>
        private static int NextIndex()
        {
            if (s_lines.Length <= 1) return 0;
            int chosen = s_last;
            for (int tries = 0; chosen == s_last && tries < 6; tries++)
                chosen = Random.Range(0, s_lines.Length);
            s_last = chosen;
            return chosen;
        }
    }
}
