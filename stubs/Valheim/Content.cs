// Stand-in for the game's prefabs (game art not available here): the few vanilla items, pieces, crops, world objects and creatures the plug-in and its jobs need, built in code.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using IT = ItemDrop.ItemData.ItemType;
using Biome = Heightmap.Biome;

public static class StandInContent
{
    private static List<GameObject> s_prefabs;
    private static GameObject s_holder;
    private static Mesh s_cube;
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    // The prefabs sit under one inactive holder, so they never wake; Instantiate gives live copies.
    public static List<GameObject> Build()
    {
        if (s_prefabs != null) return s_prefabs;
        s_prefabs = new List<GameObject>();
        s_holder = new GameObject("_StandInPrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Cube);
        s_cube = tmp.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(tmp);
        Items();
        Pieces();
        Crops();
        World();
        Creatures();
        return s_prefabs;
    }

    // ---- building blocks ----
    private static GameObject Root(string name, string layer, bool net = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        if (net) go.AddComponent<ZNetView>().m_persistent = true;
        s_prefabs.Add(go);
        s_byName[name] = go;
        return go;
    }

    private static GameObject Get(string name) => s_byName.TryGetValue(name, out GameObject go) ? go : null;
    private static ItemDrop ItemOf(string name) => Get(name)?.GetComponent<ItemDrop>();

    private static void Visual(GameObject go, Vector3 size, Color color)
    {
        GameObject v = new GameObject("Visual");
        v.transform.SetParent(go.transform, false);
        v.layer = go.layer;
        v.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
        v.transform.localScale = size;
        v.AddComponent<MeshFilter>().sharedMesh = s_cube;
        v.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { color = color };
    }

    private static BoxCollider Box(GameObject go, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        return box;
    }

    private static CapsuleCollider Capsule(GameObject go, float radius, float height)
    {
        CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
        cap.radius = radius;
        cap.height = height;
        cap.center = new Vector3(0f, height * 0.5f, 0f);
        return cap;
    }

    private static DropTable Drops(string item, int min, int max)
    {
        DropTable table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = Get(item), m_stackMin = min, m_stackMax = max, m_weight = 1f });
        return table;
    }

    // ---- items ----
    private static ItemDrop.ItemData.SharedData Item(string name, string shared, IT type, int stack, Color color)
    {
        GameObject go = Root(name, "item");
        go.AddComponent<Rigidbody>().useGravity = false;
        Box(go, Vector3.one * 0.4f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = shared;
        s.m_description = shared + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        Visual(go, Vector3.one * 0.3f, color);
        return s;
    }

    private static void Food(string name, string shared, float health, float stamina, float eitr, Color color)
    {
        ItemDrop.ItemData.SharedData s = Item(name, shared, IT.Consumable, 20, color);
        s.m_food = health;
        s.m_foodStamina = stamina;
        s.m_foodEitr = eitr;
    }

    private static ItemDrop.ItemData.SharedData Tool(string name, string shared, IT type, Skills.SkillType skill, int tier, Color color)
    {
        ItemDrop.ItemData.SharedData s = Item(name, shared, type, 1, color);
        s.m_skillType = skill;
        s.m_toolTier = tier;
        // Every tool and worn item built here gets 200 durability. The game gives each item its
        // own maximum.
        s.m_maxDurability = 200f;
        return s;
    }

    private static PieceTable Table(string name, params string[] pieces)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        PieceTable table = go.AddComponent<PieceTable>();
        foreach (string p in pieces) if (Get(p) != null) table.m_pieces.Add(Get(p));
        return table;
    }

    private static void Items()
    {
        Color brown = new Color(0.45f, 0.3f, 0.15f), grey = new Color(0.5f, 0.5f, 0.5f), metal = new Color(0.7f, 0.5f, 0.3f);
        Item("Wood", "$item_wood", IT.Material, 50, brown);
        Item("Stone", "$item_stone", IT.Material, 50, grey);
        Item("Coins", "$item_coins", IT.Material, 999, new Color(1f, 0.85f, 0.2f));
        Item("Resin", "$item_resin", IT.Material, 50, new Color(0.8f, 0.5f, 0.1f));
        Item("RawMeat", "$item_boar_meat", IT.Material, 20, new Color(0.8f, 0.3f, 0.3f));
        Item("CopperOre", "$item_copperore", IT.Material, 30, metal);
        Item("GreydwarfEye", "$item_greydwarfeye", IT.Material, 50, new Color(0.3f, 0.6f, 1f));
        Item("CarrotSeeds", "$item_carrotseeds", IT.Material, 100, new Color(0.9f, 0.6f, 0.2f));
        Item("TurnipSeeds", "$item_turnipseeds", IT.Material, 100, new Color(0.8f, 0.8f, 0.5f));
        Item("OnionSeeds", "$item_onionseeds", IT.Material, 100, new Color(0.9f, 0.9f, 0.7f));
        Item("Turnip", "$item_turnip", IT.Material, 50, new Color(0.9f, 0.9f, 0.6f));
        Item("Barley", "$item_barley", IT.Material, 50, new Color(0.9f, 0.8f, 0.4f));
        Item("Flax", "$item_flax", IT.Material, 50, new Color(0.7f, 0.8f, 0.5f));
        Food("CookedMeat", "$item_boar_meat_cooked", 30f, 10f, 0f, new Color(0.6f, 0.3f, 0.2f));
        Food("QueensJam", "$item_queensjam", 14f, 40f, 0f, new Color(0.6f, 0.1f, 0.3f));
        Food("Blueberries", "$item_blueberries", 8f, 25f, 0f, new Color(0.2f, 0.3f, 0.9f));
        Food("Raspberry", "$item_raspberries", 7f, 20f, 0f, new Color(0.9f, 0.1f, 0.2f));
        Food("Honey", "$item_honey", 8f, 35f, 0f, new Color(1f, 0.75f, 0.1f));
        Food("Carrot", "$item_carrot", 10f, 32f, 0f, new Color(1f, 0.5f, 0.1f));
        Food("Onion", "$item_onion", 13f, 13f, 0f, new Color(0.9f, 0.8f, 0.8f));
        Food("Mushroom", "$item_mushroomcommon", 15f, 15f, 0f, new Color(0.9f, 0.2f, 0.1f));
        Tool("AxeStone", "$item_axe_stone", IT.OneHandedWeapon, Skills.SkillType.Axes, 0, grey).m_damages = new HitData.DamageTypes { m_slash = 12f, m_chop = 20f };
        Tool("AxeBronze", "$item_axe_bronze", IT.OneHandedWeapon, Skills.SkillType.Axes, 2, metal).m_damages = new HitData.DamageTypes { m_slash = 40f, m_chop = 40f };
        Tool("PickaxeAntler", "$item_pickaxe_antler", IT.TwoHandedWeapon, Skills.SkillType.Pickaxes, 1, grey).m_damages = new HitData.DamageTypes { m_pierce = 5f, m_pickaxe = 20f };
        Tool("PickaxeBronze", "$item_pickaxe_bronze", IT.TwoHandedWeapon, Skills.SkillType.Pickaxes, 2, metal).m_damages = new HitData.DamageTypes { m_pierce = 10f, m_pickaxe = 40f };
        Tool("Club", "$item_club", IT.OneHandedWeapon, Skills.SkillType.Clubs, 0, brown).m_damages = new HitData.DamageTypes { m_blunt = 12f };
        Tool("Cultivator", "$item_cultivator", IT.Tool, Skills.SkillType.None, 0, metal);
        Tool("Hammer", "$item_hammer", IT.Tool, Skills.SkillType.None, 0, brown);
        Tool("HelmetTrollLeather", "$item_helmet_trollleather", IT.Helmet, Skills.SkillType.None, 0, new Color(0.3f, 0.4f, 0.6f));
        Tool("CapeWolf", "$item_cape_wolf", IT.Shoulder, Skills.SkillType.None, 0, Color.white);
    }

    // ---- pieces ----
    private static GameObject PieceOf(string name, string display, Vector3 size, Color color, params (string item, int amount)[] cost)
    {
        GameObject go = Root(name, "piece");
        Box(go, size);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = display;
        piece.m_description = display + "_description";
        // Every piece built here is Misc, wood and 400 health. The game's pieces each carry their
        // own category, material and health.
        piece.m_category = Piece.PieceCategory.Misc;
        List<Piece.Requirement> reqs = new List<Piece.Requirement>();
        foreach ((string item, int amount) in cost) reqs.Add(new Piece.Requirement { m_resItem = ItemOf(item), m_amount = amount });
        piece.m_resources = reqs.ToArray();
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Wood;
        wnt.m_health = 400f;
        Visual(go, size, color);
        return go;
    }

    private static void Chest(string name, string display, int w, int h, Color color, params (string, int)[] cost)
    {
        Container c = PieceOf(name, display, new Vector3(1.2f, 0.8f, 0.8f), color, cost).AddComponent<Container>();
        c.m_name = display;
        c.m_width = w;
        c.m_height = h;
    }

    private static void Pieces()
    {
        Color wood = new Color(0.55f, 0.4f, 0.2f);
        Chest("piece_chest_wood", "$piece_chestwood", 5, 2, wood, ("Wood", 10));
        Chest("piece_chest", "$piece_chest", 6, 3, new Color(0.5f, 0.35f, 0.2f), ("Wood", 10), ("CopperOre", 2));
        Chest("piece_chest_blackmetal", "$piece_chest_blackmetal", 8, 4, new Color(0.15f, 0.15f, 0.15f), ("Wood", 10), ("CopperOre", 6));
        PieceOf("sign", "$piece_sign", new Vector3(1f, 0.6f, 0.1f), wood, ("Wood", 1)).AddComponent<Sign>();
        PieceOf("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), wood, ("Wood", 10)).AddComponent<CraftingStation>().m_name = "$piece_workbench";
        PrivateArea ward = PieceOf("piece_ward", "$piece_guardstone", new Vector3(0.6f, 1.6f, 0.6f), new Color(0.4f, 0.6f, 0.9f), ("Wood", 5), ("Stone", 5)).AddComponent<PrivateArea>();
        ward.m_name = "$piece_guardstone";
        ward.m_radius = 32f;
        PieceOf("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.2f, 2f), wood, ("Wood", 2));

        // The hive: a piece whose collider sits on a "Default" child, as the game's hive parts do.
        GameObject hive = Root("Beehive", "piece");
        GameObject hull = new GameObject("collider");
        hull.transform.SetParent(hive.transform, false);
        hull.layer = LayerMask.NameToLayer("Default");
        Box(hull, new Vector3(0.8f, 1.2f, 0.8f));
        Piece hp = hive.AddComponent<Piece>();
        hp.m_name = "$piece_beehive";
        hp.m_resources = new[] { new Piece.Requirement { m_resItem = ItemOf("Wood"), m_amount = 10 } };
        Beehive bees = hive.AddComponent<Beehive>();
        bees.m_maxHoney = 4;
        bees.m_secPerUnit = 1200f;
        bees.m_honeyItem = ItemOf("Honey");
        Visual(hive, new Vector3(0.8f, 1.2f, 0.8f), new Color(0.8f, 0.6f, 0.3f));

        Get("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces =
            Table("_HammerPieceTable", "piece_workbench", "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "sign", "wood_floor", "Beehive");
    }

    // ---- crops: saplings that grow into pickables ----
    private static void Pick(string name, string item, int amount, float respawnMinutes, string layer, Color color)
    {
        GameObject go = Root(name, layer);
        Box(go, new Vector3(0.5f, 0.5f, 0.5f));
        Pickable p = go.AddComponent<Pickable>();
        p.m_itemPrefab = Get(item);
        p.m_amount = amount;
        p.m_respawnTimeMinutes = respawnMinutes;
        Visual(go, new Vector3(0.4f, 0.5f, 0.4f), color);
    }

    private static void Sapling(string name, string display, string grown, Biome biome, bool cultivated, float growTime, float radius)
    {
        GameObject go = Root(name, "piece_nonsolid");
        Box(go, new Vector3(0.3f, 0.3f, 0.3f));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = display;
        Plant plant = go.AddComponent<Plant>();
        // Growth here lasts from growTime to growTime × 1.3. For example, that is 180 to 234
        // seconds for each crop and 300 to 390 for the beech, far shorter than the game's plants.
        plant.m_growTime = growTime;
        plant.m_growTimeMax = growTime * 1.3f;
        plant.m_grownPrefabs = new[] { Get(grown) };
        plant.m_minScale = 0.9f;
        plant.m_maxScale = 1.1f;
        plant.m_growRadius = radius;
        plant.m_biome = biome;
        plant.m_needCultivatedGround = cultivated;
        Visual(go, new Vector3(0.2f, 0.3f, 0.2f), new Color(0.3f, 0.8f, 0.3f));
    }

    private static void Crops()
    {
        Biome veg = Biome.Meadows | Biome.BlackForest | Biome.Plains;
        (string crop, string item, int amount, string seedItem, Biome biome)[] crops =
        {
            ("Carrot", "Carrot", 1, "CarrotSeeds", veg), ("Turnip", "Turnip", 1, "TurnipSeeds", veg), ("Onion", "Onion", 1, "OnionSeeds", veg),
            ("Barley", "Barley", 2, null, Biome.Plains), ("Flax", "Flax", 2, null, Biome.Plains),
        };
        foreach (var c in crops)
        {
            string lower = c.crop.ToLowerInvariant();
            Pick("Pickable_" + c.crop, c.item, c.amount, 0f, "piece_nonsolid", new Color(0.4f, 0.7f, 0.2f));
            Sapling("sapling_" + lower, "$piece_sapling_" + lower, "Pickable_" + c.crop, c.biome, true, 180f, 0.5f);
            if (c.seedItem == null) continue;
            Pick("Pickable_Seed" + c.crop, c.seedItem, 3, 0f, "piece_nonsolid", new Color(0.5f, 0.7f, 0.2f));
            Sapling("sapling_seed" + lower, "$piece_sapling_seed" + lower, "Pickable_Seed" + c.crop, c.biome, true, 180f, 0.5f);
        }
        Pick("RaspberryBush", "Raspberry", 1, 300f, "Default", new Color(0.6f, 0.2f, 0.2f));
        Pick("BlueberryBush", "Blueberries", 1, 300f, "Default", new Color(0.2f, 0.2f, 0.6f));
        Pick("Pickable_Mushroom", "Mushroom", 1, 240f, "Default", new Color(0.9f, 0.2f, 0.1f));
    }

    // ---- world: tree, rocks, effects ----
    private static void World()
    {
        GameObject beech = Root("Beech", "static_solid");
        Capsule(beech, 0.4f, 8f);
        TreeBase tree = beech.AddComponent<TreeBase>();
        tree.m_health = 30f;
        tree.m_minToolTier = 0;
        // The game's beech also drops beech seeds and leaves a log when felled. This one only
        // drops 2 to 3 wood.
        tree.m_dropWhenDestroyed = Drops("Wood", 2, 3);
        Visual(beech, new Vector3(0.8f, 8f, 0.8f), new Color(0.4f, 0.3f, 0.2f));

        GameObject rock = Root("Rock_3", "static_solid");
        Box(rock, new Vector3(2f, 1.5f, 2f));
        MineRock5 rock5 = rock.AddComponent<MineRock5>();
        rock5.m_health = 50f;
        rock5.m_dropItems = Drops("Stone", 3, 5);
        Visual(rock, new Vector3(2f, 1.5f, 2f), new Color(0.5f, 0.5f, 0.5f));

        // A copper deposit of two areas, each breaking on its own.
        GameObject copper = Root("rock4_copper", "static_solid");
        for (int i = 0; i < 2; i++)
        {
            GameObject area = new GameObject("area" + i);
            area.transform.SetParent(copper.transform, false);
            area.transform.localPosition = new Vector3(i == 0 ? -0.8f : 0.8f, 0f, 0f);
            area.layer = copper.layer;
            Box(area, new Vector3(1.5f, 1.5f, 1.5f));
        }
        MineRock vein = copper.AddComponent<MineRock>();
        vein.m_health = 30f;
        vein.m_minToolTier = 1;
        vein.m_dropItems = Drops("CopperOre", 1, 2);
        Visual(copper, new Vector3(3f, 1.5f, 1.5f), new Color(0.6f, 0.45f, 0.3f));

        Sapling("sapling_beech", "$piece_sapling_beech", "Beech", Biome.Meadows | Biome.BlackForest, false, 300f, 2f);

        GameObject love = Root("vfx_love", "effect", false);
        love.AddComponent<TimedDestruction>().m_timeout = 2f;
        Visual(love, Vector3.one * 0.3f, new Color(1f, 0.4f, 0.6f));
        GameObject idle = Root("sfx_troll_idle", "effect", false);
        idle.AddComponent<AudioSource>().playOnAwake = true;
        idle.AddComponent<TimedDestruction>().m_timeout = 3f;
    }

    // ---- creatures ----
    private static T Creature<T>(string name, string display, Character.Faction faction, float health, float walk, float run, float height, Color color) where T : Character
    {
        GameObject go = Root(name, "character");
        go.AddComponent<Rigidbody>().useGravity = false;
        Capsule(go, height * 0.2f, height);
        T c = go.AddComponent<T>();
        c.m_name = display;
        c.m_faction = faction;
        c.m_health = health;
        c.m_walkSpeed = walk;
        c.m_speed = (walk + run) * 0.5f;
        c.m_runSpeed = run;
        Visual(go, new Vector3(height * 0.4f, height, height * 0.4f), color);
        return c;
    }

    private static void Creatures()
    {
        Player player = Creature<Player>("Player", "Human", Character.Faction.Players, 25f, 1.6f, 7f, 1.8f, new Color(0.8f, 0.7f, 0.6f));
        player.gameObject.AddComponent<PlayerController>();

        Humanoid troll = Creature<Humanoid>("Troll", "$enemy_troll", Character.Faction.ForestMonsters, 600f, 2f, 5f, 5f, new Color(0.3f, 0.4f, 0.8f));
        MonsterAI ai = troll.gameObject.AddComponent<MonsterAI>();
        ai.m_idleSound.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get("sfx_troll_idle") } };
        ZSyncAnimation anim = troll.gameObject.AddComponent<ZSyncAnimation>();
        anim.m_triggerParameters = new[] { "attack", "attack_throw", "stagger" };
        anim.m_boolParameters = new[] { "sleeping" };
        troll.gameObject.AddComponent<VisEquipment>();

        Humanoid haldor = Creature<Humanoid>("Haldor", "$npc_haldor", Character.Faction.Dverger, 1000f, 1f, 1f, 1.6f, new Color(0.5f, 0.35f, 0.2f));
        haldor.gameObject.AddComponent<Trader>().m_name = "$npc_haldor";
        haldor.gameObject.AddComponent<ZSyncAnimation>();

        Humanoid dvergr = Creature<Humanoid>("Dvergr", "$enemy_dverger", Character.Faction.Dverger, 200f, 1.5f, 5f, 1.5f, new Color(0.6f, 0.3f, 0.2f));
        dvergr.gameObject.AddComponent<MonsterAI>();
        dvergr.gameObject.AddComponent<ZSyncAnimation>().m_triggerParameters = new[] { "attack", "stagger" };
        dvergr.gameObject.AddComponent<VisEquipment>();

        Humanoid grey = Creature<Humanoid>("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, 2f, 6f, 1.6f, new Color(0.3f, 0.4f, 0.3f));
        grey.gameObject.AddComponent<MonsterAI>();
        grey.gameObject.AddComponent<ZSyncAnimation>().m_triggerParameters = new[] { "attack", "stagger" };
        CharacterDrop loot = grey.gameObject.AddComponent<CharacterDrop>();
        // The game's greydwarf can also drop stone and wood. Here it drops only one resin and,
        // half the time, one eye.
        loot.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get("Resin"), m_amountMin = 1, m_amountMax = 1 });
        loot.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get("GreydwarfEye"), m_amountMin = 1, m_amountMax = 1, m_chance = 0.5f });

        Get("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Table("_CultivatorPieceTable",
            "sapling_carrot", "sapling_seedcarrot", "sapling_turnip", "sapling_seedturnip", "sapling_onion", "sapling_seedonion",
            "sapling_barley", "sapling_flax", "sapling_beech");
    }
}
