/*
 * Tests for the lumber and mining seats of a Union Hall in the one shared test world. Each test
 * places a hall with a stocked dues chest through TestWorld.Hall and puts trees, rocks, drops or
 * chests around it. It then advances game time with PlayerLoop.Run and checks what was destroyed
 * and which inventory gained what. The halls sit hundreds of metres apart along x so one test's
 * objects never fall in another's range. Every test clears placed objects and loose drops in
 * finally so the next one starts empty.
 */
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class LumberMiningTests
{
    /// <summary>
    /// TestWorld.Ensure starts the world on first use only, so every test class can call it from
    /// its constructor.
    /// </summary>
    public LumberMiningTests() { TestWorld.Ensure(); }

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>
    /// Makes a loose pickup of one item lying at the given point, built from the prefab's item
    /// data.
    /// </summary>
    private static ItemDrop Drop(string item, Vector3 at) =>
        ItemDrop.DropItem(Prefab(item).GetComponent<ItemDrop>().m_itemData, 1, at, Quaternion.identity);

    [Fact]
    public void Lumber_seat_fells_a_tree_and_hauls_its_wood_into_the_dues_chest()
    {
        try
        {
            // A pickaxe of a higher tier is no lumber tool: the seat takes the axe.
            Inventory box = TestWorld.Hall(new Vector3(1000f, 0f, 0f), out Trolward ward, "AxeStone", "PickaxeAntler");
            // The tree stands 10 m east of the hall.
            GameObject tree = TestWorld.Place("Beech", new Vector3(1010f, 0f, 0f));
            // 15 s of game time in 0.2 s frames, so 75 frames.
            PlayerLoop.Run(15f, 0.2f);
            Assert.Equal("$item_axe_stone", ward.EquippedTool.m_shared.m_name);
            // Unity's overloaded == treats a destroyed object as null, so this checks that the
            // tree was felled.
            Assert.True(tree == null);
            // A range rather than an exact count, so the number of wood pieces the felled tree
            // yields may vary.
            Assert.InRange(box.CountItems("$item_wood"), 2, 3);
            // The equipped axe is still counted once in the dues chest.
            Assert.Equal(1, box.CountItems("$item_axe_stone"));
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void Trees_and_drops_beyond_the_ward_range_are_left_alone()
    {
        try
        {
            Inventory box = TestWorld.Hall(new Vector3(1300f, 0f, 0f), out Trolward ward, "AxeBronze");
            // The tree is 36 m east and the far stone 36 m south, while the near stone is 20 m
            // south. The work range therefore lies somewhere between 20 m and 36 m.
            GameObject tree = TestWorld.Place("Beech", new Vector3(1336f, 0f, 0f));
            ItemDrop far = Drop("Stone", new Vector3(1300f, 0.2f, -36f));
            ItemDrop near = Drop("Stone", new Vector3(1300f, 0.2f, -20f));
            PlayerLoop.Run(10f, 0.2f);
            Assert.True(tree != null);
            Assert.True(far != null);
            Assert.True(near == null);
            // Only the near stone reached the chest, so the count is exactly 1.
            Assert.Equal(1, box.CountItems("$item_stone"));
            // With nothing left in range, the seat reports this scanning text rather than a
            // grounded one.
            Assert.Equal("On shift — scanning for work in range", ward.GetCurrentTaskDescription());
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void A_seat_without_an_axe_does_not_swing_and_says_it_needs_one()
    {
        try
        {
            // A club is no axe.
            TestWorld.Hall(new Vector3(1600f, 0f, 0f), out Trolward ward, "Club");
            GameObject tree = TestWorld.Place("Beech", new Vector3(1606f, 0f, 0f));
            PlayerLoop.Run(8f, 0.2f);
            Assert.True(tree != null);
            Assert.Equal("Grounded — Needs an Axe equipped", ward.GetCurrentTaskDescription());
            Assert.Equal(3, ward.HudStatus);
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void Mining_seat_breaks_rocks_and_deposits_into_their_stone_and_ore()
    {
        try
        {
            Inventory box = TestWorld.Hall(new Vector3(1900f, 0f, 0f), out Trolward ward, "PickaxeBronze");
            PlayerLoop.Frame();
            // The job is switched after a first frame has run for the hall.
            ward.KindIndex = (int)TrolwardKind.Mining; // as the union menu's profession button does
            // Find picks the bronze pickaxe's item out of the chest, and the seat equips that
            // instance.
            ward.TryEquipToolFromBox(box.GetAllItems().Find(i => i.m_shared.m_name == "$item_pickaxe_bronze")); // and its "Equip … from the dues chest"
            GameObject rock = TestWorld.Place("Rock_3", new Vector3(1908f, 0f, 0f));
            GameObject copper = TestWorld.Place("rock4_copper", new Vector3(1900f, 0f, 10f));
            PlayerLoop.Run(20f, 0.2f);
            Assert.True(rock == null);
            Assert.True(copper == null);
            // Both yields are ranges, so the rock's and the copper deposit's drop counts may vary.
            Assert.InRange(box.CountItems("$item_stone"), 3, 5);
            Assert.InRange(box.CountItems("$item_copperore"), 2, 4);
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void Drops_go_to_the_nearest_chest_when_the_dues_chest_is_full()
    {
        try
        {
            Inventory box = TestWorld.Hall(new Vector3(2200f, 0f, 0f), out _);
            // Adds GetEmptySlots() × 50 stone so the dues chest has no room left; AddItem
            // returning true shows all of it fit.
            Assert.True(box.AddItem(Prefab("Stone"), box.GetEmptySlots() * 50));
            // The near chest is 12 m north and the far one 20 m south. The wood at z = 8 is 4 m
            // from the near chest and 28 m from the far one.
            Inventory near = TestWorld.Place("piece_chest_wood", new Vector3(2200f, 0f, 12f)).GetComponent<Container>().GetInventory();
            Inventory far = TestWorld.Place("piece_chest_wood", new Vector3(2200f, 0f, -20f)).GetComponent<Container>().GetInventory();
            Drop("Wood", new Vector3(2200f, 0.2f, 8f));
            PlayerLoop.Run(3f, 0.2f);
            Assert.Equal(1, near.CountItems("$item_wood"));
            Assert.Equal(0, far.CountItems("$item_wood"));
        }
        finally { TestWorld.Clear(); }
    }
}
