/*
 * Holds fixed name pools for hired trolls, one array per job kind, and answers two questions about
 * them: whether a name comes from a kind's pool, and which name to give a new troll. Pick asks the
 * quest code first and then falls back to a random unused name from the pool. Both public methods
 * route the kind through Pool, so an out-of-range kind uses the first pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlueCollarTrolls
{
    // Names for hired trolls, by kind:
    // 0 Lumberjack, 1 Miner, 2 Farmer, 3 Sorter, 4 Defense, 5 Gradener, 6 Honeygatherer.
    public static class TrollNames
    {
        /// <summary>
        /// Indexed by kind, with pool sizes from 18 names down to 12. Every inner array is
        /// non-empty, which Pick relies on for its random range and modulo.
        /// </summary>
        private static readonly string[][] ByKind =
        {
            new[] { "Barnaby Bark-Buster", "Grog the Clear-Cutter", "Lumberjack Lars", "Timber-Toes Tim", "Birch-Basher Bob", "Oak-Splitter Otto", "Splinter-Foot Sven", "Log-Roller Leif", "Stump-Kicker Karl", "Axe-Happy Arne", "Pine-Puncher Peder", "Sawdust Sammy", "Root-Wrestler Ragnar", "Chip-Flinger Finn", "Hardwood Hugo", "Branch-Breaker Bjorn", "Sap-Soaked Sig", "Kindling Kenny" },
            new[] { "Boulderdash Ben", "Sledge-Hammer Sal", "Copper-Cracker Claes", "Quarry-Boss Kurt", "Iron-Vein Igor", "Rubble-Raker Ralph", "Pick-Handed Paul", "Stone-Chewer Chuck", "Tin-Tapper Torsten", "Ore-Eater Edgar", "Shaft-Sinker Shane", "Gravel-Gus", "Vein-Finder Viggo", "Flint-Fist Fred", "Crack-the-Rock Rick", "Mud-Miner Mort", "Silver-Seam Sol", "Dust-Lung Doug" },
            new[] { "Farmer Frank", "Turnip-Thumb Toby", "Plow-Foot Pete", "Cabbage-Crusher Carl", "Onion-Sniffer Ollie", "Furrow-Maker Fergus", "Berry-Stomper Boris", "Spud-Digger Sam", "Carrot-King Casper", "Mud-Boot Magnus", "Harvest Hank", "Seed-Slinger Soren", "Row-Walker Rolf", "Barley-Boy Bjarke", "Flax-Flinger Folke", "Loam-Lord Lennart" },
            new[] { "Crate-Stacker Stan", "Sock-Sorter Sid", "Pile-Patrol Pat", "Shelf-Shover Shep", "Mess-Muncher Mel", "Bin-Boss Barry", "Clutter-Crusher Cliff", "Tidy-Hands Ted", "Sweep-Swing Stig", "Junk-Judge Jim", "Floor-Finder Felix", "Chest-Chucker Chet", "Stack-Master Stu", "Lint-Lord Larry" },
            new[] { "Gatekeeper Gus", "Bouncer Bruno", "Smash-Face Sigurd", "Palisade-Patrol Phil", "Club-Tosser Craig", "Watchman Wayne", "Wall-Breaker Walt", "Greydwarf-Squasher Gary", "Night-Shift Nils", "Door-Duty Dave", "Skull-Tapper Skarde", "Yard-Warden Yngve", "Shield-Biter Sten", "Gate-Grinder Gunnar", "Wolf-Swatter Wally", "Raid-Reader Ron" },
            new[] { "Sapling Sam", "Bush-Buddy Bert", "Shrub-Shaper Shiv", "Moss-Minder Mads", "Hedge-Hugger Hal", "Bloom-Bruiser Bo", "Root-Roster Rune", "Thicket Tim", "Leaf-Lord Lenny", "Bed-Builder Bram", "Sprig-Smasher Skip", "Berry-Bush Burt", "Acorn-Andy", "Mulch-Mouth Mo" },
            new[] { "Honey-Hands Hank", "Sting-Sucker Stig", "Comb-Keeper Karl", "Buzz-Boss Bjorn", "Nectar Ned", "Hive-Hugger Howie", "Pollen-Pockets Poul", "Wax-Walker Willem", "Mead-Maker Moe", "Swarm-Steerer Svend", "Jar-Filler Jake", "Queen-Guard Quinn" }
        };

        // whether the name belongs to this kind's pool
        public static bool Fits(int kind, string name)
        {
            // Null or empty never matches, so a missing name is reported as not fitting any pool.
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string candidate in Pool(kind))
            {
                // String == compares ordinally, so a difference in case or spacing counts as a
                // mismatch.
                if (candidate == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a name for a new troll of the given kind and tries to avoid the names in used,
        /// which may be null.
        /// </summary>
        public static string Pick(int kind, HashSet<string> used)
        {
            // a name the quests prefer for this kind comes first
            string preferred = EarlQuests.PreferredName(kind, used);
            // A non-empty preferred name is returned as it is, with no check against the pool or
            // against used.
            if (!string.IsNullOrEmpty(preferred))
            {
                return preferred;
            }

            string[] pool = Pool(kind);
            // Random.Range with int bounds excludes the upper bound, so start is always a valid
            // index.
            int start = Random.Range(0, pool.Length);
            for (int i = 0; i < pool.Length; i++)
            {
                // Walks the pool once, wrapping around from the random start: with 12 names and
                // start 10 it tries 10, 11, 0, 1 and so on up to 9.
                string candidate = pool[(start + i) % pool.Length];
                // When used is null the first probe wins, so the result is simply pool[start].
                if (used == null || !used.Contains(candidate))
                {
                    return candidate;
                }
            }
            // When every name is taken, the start name is reused, so a kind with more trolls than
            // names gets duplicates.
            return pool[start];
        }

        private static string[] Pool(int kind)
        {
            // Negative or too-large kinds fall back to the first pool instead of throwing.
            if (kind < 0 || kind >= ByKind.Length)
            {
                return ByKind[0];
            }
            return ByKind[kind];
        }
    }
}
