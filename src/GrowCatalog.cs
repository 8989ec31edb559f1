using System.Collections.Generic;

namespace BlueCollarTrolls
{
    /// <summary>
    /// One growable option for a plot, keyed by its configured selection id.
    /// </summary>
    public sealed class GrowOption
    {
        /// <summary>Configured selection id.</summary>
        public readonly int Id;

        /// <summary>Display name shown in the picker.</summary>
        public readonly string Name;

        /// <summary>Short blurb describing the seed/cost.</summary>
        public readonly string Cost;

        /// <summary>Short blurb describing the harvest yield.</summary>
        public readonly string Yield;

        /// <summary>Longer note shown in the picker details line.</summary>
        public readonly string Notes;

        /// <summary>Primary prefab name for this option (the one we try to spawn first).</summary>
        public readonly string Prefab;

        /// <summary>Seed-plant prefab to spawn instead, when non-null (e.g. sapling_seedcarrot).</summary>
        public readonly string SeedPrefab;

        /// <summary>
        /// Fallback prefab, used only if Prefab (and SeedPrefab) are unavailable.
        /// </summary>
        public readonly string FallbackPrefab;

        /// <summary>Whether this option is listed in the in-game picker. Unlisted ids (e.g. legacy Kale) remain resolvable.</summary>
        public readonly bool Listed;

        /// <summary>
        /// The listed flag comes before fallbackPrefab, unlike the field order, so fallbackPrefab
        /// can stay optional; only Vineberry passes it.
        /// </summary>
        public GrowOption(int id, string name, string cost, string @yield, string notes, string prefab, string seedPrefab, bool listed, string fallbackPrefab = null)
        {
            Id = id;
            Name = name;
            Cost = cost;
            Yield = @yield;
            Notes = notes;
            Prefab = prefab;
            SeedPrefab = seedPrefab;
            Listed = listed;
            FallbackPrefab = fallbackPrefab;
        }
    }

    /// <summary>
    /// Registry of growable plot selections for farm plots, garden beds and tree planters.
    /// </summary>
    public static class GrowCatalog
    {
        /// <summary>Highest id reserved by this catalog.</summary>
        public const int MaxId = 16;

        /// <summary>Options listed for the given plot kind, in display order.</summary>
        public static GrowOption[] Listed(FarmPlot.PlotKind kind)
        {
            // Any kind other than Garden or Tree, including undefined enum values, gets the Farm
            // list.
            switch (kind)
            {
                case FarmPlot.PlotKind.Garden:
                    return GardenListed;
                case FarmPlot.PlotKind.Tree:
                    return TreeListed;
                default:
                    return FarmListed;
            }
        }

        /// <summary>
        /// Look up an option by configured id for the given plot kind. Returns null when the id
        /// is unknown for that kind.
        /// Unlisted ids (e.g. legacy Kale on Farm) are still resolvable so existing configs/saves keep working.
        /// </summary>
        public static GrowOption Find(FarmPlot.PlotKind kind, int id)
        {
            Dictionary<int, GrowOption> byId;
            // Uses the same kind-to-table mapping as Listed, so an id seen in a picker list always
            // resolves here for the same kind.
            switch (kind)
            {
                case FarmPlot.PlotKind.Garden:
                    byId = GardenById;
                    break;
                case FarmPlot.PlotKind.Tree:
                    byId = TreeById;
                    break;
                default:
                    byId = FarmById;
                    break;
            }

            GrowOption option;
            // Unlisted entries such as Kale (8) are still in the index, so they resolve even
            // though no picker shows them.
            return byId.TryGetValue(id, out option) ? option : null;
        }

        /// <summary>
        /// Includes every option, listed or not, so saved ids keep resolving.
        /// </summary>
        private static Dictionary<int, GrowOption> Index(GrowOption[] options)
        {
            var map = new Dictionary<int, GrowOption>(options.Length);
            // Indexer assignment rather than Add: a duplicate id does not throw, and the later
            // entry silently replaces the earlier one.
            foreach (var o in options)
                map[o.Id] = o;
            return map;
        }

        /// <summary>
        /// Keeps the source order, so picker display order is the array order; yields an empty
        /// array when nothing is listed.
        /// </summary>
        private static GrowOption[] FilterListed(GrowOption[] options)
        {
            // First pass only counts, so the result array is sized exactly, e.g. Farm has 10
            // entries with Kale unlisted, giving 9.
            int count = 0;
            for (int i = 0; i < options.Length; i++)
            {
                if (options[i].Listed) count++;
            }

            var result = new GrowOption[count];
            int idx = 0;
            // Second pass copies in the same order; idx ends equal to count because both passes
            // test the same flag.
            for (int i = 0; i < options.Length; i++)
            {
                if (options[i].Listed) result[idx++] = options[i];
            }
            return result;
        }

        // Farm Plot options. Kale (8) is unlisted but still resolvable for older selections.
        private static readonly GrowOption[] Farm = new[]
        {
            new GrowOption(0, "Fallow", "", "", "Leave the bed empty.", null, null, true),
            new GrowOption(1, "Carrot", "1 Carrot Seed", "1 Carrot", "Vanilla crop; seed plant costs 1 Carrot and yields 3 Carrot Seeds.", "sapling_carrot", "sapling_seedcarrot", true),
            new GrowOption(2, "Turnip", "1 Turnip Seed", "1 Turnip", "Vanilla crop; seed plant costs 1 Turnip and yields 3 Turnip Seeds.", "sapling_turnip", "sapling_seedturnip", true),
            new GrowOption(3, "Onion", "1 Onion Seed", "1 Onion", "Vanilla crop; seed plant costs 1 Onion and yields 3 Onion Seeds.", "sapling_onion", "sapling_seedonion", true),
            new GrowOption(4, "Barley", "1 Barley", "2 Barley", "Plains biome by default (configurable).", "sapling_barley", null, true),
            new GrowOption(5, "Flax", "1 Flax", "2 Flax", "Plains biome by default (configurable).", "sapling_flax", null, true),
            new GrowOption(6, "Jotun Puffs", "1 Jotun Puff", "3 Jotun Puffs", "Mistlands biome by default (configurable).", "sapling_jotunpuffs", null, true),
            new GrowOption(7, "Magecap", "1 Magecap", "3 Magecaps", "Mistlands biome by default (configurable).", "sapling_magecap", null, true),
            new GrowOption(8, "Kale", "1 Kale Seed", "1 Kale", "Older plot selection.", "sapling_Kale", "sapling_seedkale", false),
            new GrowOption(9, "Vineberry", "1 Vineberry Cluster", "Multiple Vineberries", "Ashlands crop.", "VineAsh_sapling", null, true, "sapling_vineash"),
        };

        // Garden Bed options: berry bushes, mushroom spawners and flora spawners.
        private static readonly GrowOption[] Garden = new[]
        {
            new GrowOption(0, "None", "", "", "Leave the bed empty.", null, null, true),
            new GrowOption(1, "Raspberry Bush", "5 Raspberries", "1 Raspberry", "Permanent respawning bush (~5 hours standard timer).", "RaspberryBush", null, true),
            new GrowOption(2, "Blueberry Bush", "5 Blueberries", "1 Blueberry", "Permanent respawning bush (~5 hours standard timer).", "BlueberryBush", null, true),
            new GrowOption(3, "Cloudberry Bush", "5 Cloudberries", "1 Cloudberry", "Permanent respawning bush (~5 hours standard timer).", "CloudberryBush", null, true),
            new GrowOption(4, "Red Mushroom Spawner", "5 Red Mushrooms", "1 Red Mushroom", "Permanent ground spawner (~4 hours standard timer).", "Pickable_Mushroom", null, true),
            new GrowOption(5, "Yellow Mushroom Spawner", "5 Yellow Mushrooms", "1 Yellow Mushroom", "Permanent ground spawner (~4 hours standard timer).", "Pickable_Mushroom_yellow", null, true),
            new GrowOption(6, "Blue Mushroom Spawner", "5 Blue Mushrooms", "1 Blue Mushroom", "Permanent ground spawner (~4 hours standard timer).", "Pickable_Mushroom_blue", null, true),
            new GrowOption(7, "Thistle Spawner", "5 Thistle", "1 Thistle", "Permanent spawner (~4 hours standard timer).", "Pickable_Thistle", null, true),
            new GrowOption(8, "Dandelion Spawner", "5 Dandelions", "1 Dandelion", "Permanent spawner (~4 hours standard timer).", "Pickable_Dandelion", null, true),
            new GrowOption(9, "Smoke Puff Spawner", "5 Smoke Puffs", "1 Smoke Puff", "Ashlands flora spawner.", "Pickable_SmokePuff", null, true),
            new GrowOption(10, "Fiddlehead Spawner", "5 Fiddlehead Ferns", "1 Fiddlehead Fern", "Ashlands flora spawner.", "Pickable_Fiddlehead", null, true),
        };

        // Tree Planter options. Ancient and Ashwood saplings have no prefab set.
        private static readonly GrowOption[] Tree = new[]
        {
            new GrowOption(0, "None", "", "", "Leave the plot empty.", null, null, true),
            new GrowOption(1, "Beech Sapling", "1 Beech Seed", "Wood, Beech Seeds", "Standard vanilla tree growth cycle.", "sapling_beech", null, true),
            new GrowOption(2, "Pine Sapling", "1 Pine Cone", "Wood, Core Wood, Pine Cones", "Standard vanilla tree growth cycle.", "sapling_pine", null, true),
            new GrowOption(3, "Fir Sapling", "1 Fir Cone", "Wood, Fir Cones", "Standard vanilla tree growth cycle.", "sapling_fir", null, true),
            new GrowOption(4, "Birch Sapling", "1 Birch Seed", "Fine Wood, Wood, Birch Seeds", "Unlocked by mod or vanilla depending on patch level.", "sapling_birch", null, true),
            new GrowOption(5, "Oak Sapling", "1 Acorn", "Fine Wood, Wood, Acorns", "Standard vanilla tree growth cycle.", "sapling_oak", null, true),
            new GrowOption(6, "Ancient Sapling", "1 Ancient Seed", "Ancient Bark, Wood", "Mod-added tree growth.", null, null, true),
            new GrowOption(7, "Yggdrasil Shoot", "1 Yggdrasil Shoot / Wood", "Yggdrasil Wood", "Mistlands lumber.", "YggdrasilShoot", null, true),
            new GrowOption(8, "Ashwood Sapling", "1 Ashwood Cone / Wood", "Ashwood", "Ashlands lumber.", null, null, true),
        };

        /// <summary>
        /// Static initializers run in textual order, so these must stay below the option arrays;
        /// moved above, Index would receive null and the type initializer would throw.
        /// </summary>
        private static readonly Dictionary<int, GrowOption> FarmById = Index(Farm);
        private static readonly Dictionary<int, GrowOption> GardenById = Index(Garden);
        private static readonly Dictionary<int, GrowOption> TreeById = Index(Tree);

        /// <summary>
        /// Built once at type load, so the Listed flags are read only here; Listed hands out these
        /// same arrays on every call, and writes to one change later results.
        /// </summary>
        private static readonly GrowOption[] FarmListed = FilterListed(Farm);
        private static readonly GrowOption[] GardenListed = FilterListed(Garden);
        private static readonly GrowOption[] TreeListed = FilterListed(Tree);
    }
}
