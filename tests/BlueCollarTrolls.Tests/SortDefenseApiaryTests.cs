/*
 * Tests for the sorting, defense and apiary jobs. The local Hall helper places a hall, stocks it
 * with 20 cooked meat and an optional tool, and sets KindIndex directly as the union menu would.
 * Chest places a wooden chest holding one item stack. Each test runs frames, then checks chest
 * contents, creatures or hive ZDO values, and clears the world in finally.
 */
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class SortDefenseApiaryTests
{
    public SortDefenseApiaryTests() { TestWorld.Ensure(); }

    // A hall with food (and a tool), its seat set to a job the way the union menu does.
    private static Trolward Hall(Vector3 at, TrolwardKind job, string tool = null)
    {
        GameObject hall = TestWorld.Place("BCT_UnionHall", at);
        Inventory box = hall.GetComponent<Container>().GetInventory();
        box.AddItem(ZNetScene.instance.GetPrefab("CookedMeat"), 20);
        if (tool != null) box.AddItem(ZNetScene.instance.GetPrefab(tool), 1);
        Trolward ward = hall.GetComponent<Trolward>();
        ward.KindIndex = (int)job;
        return ward;
    }

    private static Inventory Chest(Vector3 at, string item, int amount)
    {
        Inventory inv = TestWorld.Place("piece_chest_wood", at).GetComponent<Container>().GetInventory();
        inv.AddItem(ZNetScene.instance.GetPrefab(item), amount);
        return inv;
    }

    [Fact]
    public void Sorting_seat_merges_matching_stacks_into_the_nearest_chest_and_hauls_drops()
    {
        try
        {
            Trolward ward = Hall(new Vector3(0f, 0f, -1000f), TrolwardKind.Sorting);
            Inventory dues = ward.GetComponent<Container>().GetInventory();
            // The near chest is 5 m east and the far chest 8 m west, so the far chest's 7 wood
            // join the near chest's 10 to make 17.
            Inventory near = Chest(new Vector3(5f, 0f, -1000f), "Wood", 10);
            Inventory far = Chest(new Vector3(-8f, 0f, -1000f), "Wood", 7);
            // Only the far chest holds stone, so the stone has no matching stack to join elsewhere
            // and stays put.
            far.AddItem(ZNetScene.instance.GetPrefab("Stone"), 4);
            // This wood drop lies about 5.8 m from the hall (√(3² + 5²)).
            GameObject drop = TestWorld.Place("Wood", new Vector3(3f, 0.2f, -995f));
            PlayerLoop.Run(3f, 0.25f);
            Assert.Equal((17, 0), (near.CountItems("$item_wood"), far.CountItems("$item_wood")));
            Assert.Equal((0, 4), (near.CountItems("$item_stone"), far.CountItems("$item_stone")));   // only stacks the chest already holds
            Assert.True(drop == null);
            Assert.Equal(1, dues.CountItems("$item_wood"));   // the drop went to the dues chest, which is never sorted

            // Sorted, and nothing lies about: a hive's "Default" collider is no drop to haul.
            TestWorld.Place("Beehive", new Vector3(10f, 0f, -1000f));
            PlayerLoop.Run(2f, 0.25f);
            // IDLE shows the hive was not taken for a drop to haul.
            Assert.Equal("IDLE", ward.GetContractData().StatusText);
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void Defense_seat_with_a_club_kills_a_hostile_and_spares_a_tamed_one()
    {
        try
        {
            Trolward ward = Hall(new Vector3(300f, 0f, -1000f), TrolwardKind.Defense, "Club");
            Character wild = TestWorld.Place("Greydwarf", new Vector3(310f, 0f, -1000f)).GetComponent<Character>();
            // The tamed one stands 1.5 m from the wild one.
            Character tamed = TestWorld.Place("Greydwarf", new Vector3(310f, 0f, -1001.5f)).GetComponent<Character>();   // within the troll's reach
            tamed.SetTamed(true);
            // Up to 30 one-second runs, stopping as soon as the wild one is destroyed.
            for (int i = 0; i < 30 && wild != null; i++) PlayerLoop.Run(1f, 0.25f);
            Assert.True(wild == null);
            PlayerLoop.Run(5f, 0.25f);
            // Full health shows the tamed one was never hit.
            Assert.True(tamed != null && tamed.GetHealth() == tamed.GetMaxHealth());
            // The troll is found as the MonsterAI whose character name is the seat's worker name.
            Assert.Contains(Object.FindObjectsOfType<MonsterAI>(), ai => ai.GetComponent<Character>().m_name == ward.WorkerName && ai.IsAggravated());
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_resin");   // defense leaves loot lying
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void Apiary_seat_empties_hives_in_range_and_the_honey_reaches_the_dues_chest()
    {
        try
        {
            Inventory dues = Hall(new Vector3(600f, 0f, -1000f), TrolwardKind.Apiary).GetComponent<Container>().GetInventory();
            // One hive is 6 m from the hall, the other 40 m.
            ZDO hive = TestWorld.Place("Beehive", new Vector3(606f, 0f, -1000f)).GetComponent<ZNetView>().GetZDO();
            ZDO farHive = TestWorld.Place("Beehive", new Vector3(640f, 0f, -1000f)).GetComponent<ZNetView>().GetZDO();
            // Sets the hives' "level" ZDO values to 3 and 2.
            hive.Set("level", 3);
            farHive.Set("level", 2);
            // Runs until 3 honey arrive or 30 s pass.
            for (int i = 0; i < 30 && dues.CountItems("$item_honey") < 3; i++) PlayerLoop.Run(1f, 0.25f);
            Assert.Equal(3, dues.CountItems("$item_honey"));
            // The near hive is emptied to 0, while the far one keeps its 2.
            Assert.Equal((0, 2), (hive.GetInt("level"), farHive.GetInt("level")));
        }
        finally { TestWorld.Clear(); }
    }
}
