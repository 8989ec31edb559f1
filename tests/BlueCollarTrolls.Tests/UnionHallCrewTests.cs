/*
 * Drives a placed union hall through the game loop to check its troll crew. It checks who spawns,
 * how food in the dues chest becomes work time, how hiring and dismissing change the seats, and
 * how tools move between the chest, the player and a seat. State is read back both from the
 * Trolward component and from the hall's ZDO keys. There, seat 0 uses bare keys such as "bct_fuel"
 * and seat n uses "bct_fuel_n". A seated tool is marked by the "BCT_seat" entry in its custom
 * data. Each test clears the world in a finally block, and the cap test also restores the config
 * value it changes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class UnionHallCrewTests
{
    public UnionHallCrewTests() { TestWorld.Ensure(); }

    /// <summary>
    /// Expected work time from one item: health, stamina and eitr food points summed, times
    /// FoodSecondsPerPoint.
    /// </summary>
    private static float WorkSeconds(string food)
    {
        ItemDrop.ItemData.SharedData s = ZNetScene.instance.GetPrefab(food).GetComponent<ItemDrop>().m_itemData.m_shared;
        return (s.m_food + s.m_foodStamina + s.m_foodEitr) * BlueCollarTrollsPlugin.FoodSecondsPerPoint.Value;
    }

    private static ItemDrop.ItemData Add(Container chest, string prefab)
    {
        // The assert fails the test at once if the chest has no room.
        Assert.True(chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), 1));
        // The item just added is taken to be the last one the inventory lists.
        return chest.GetInventory().GetAllItems().Last();
    }

    /// <summary>
    /// Returns the seat index as text, or null when the item is not seated.
    /// </summary>
    private static string Seat(ItemDrop.ItemData item) => item.m_customData.TryGetValue("BCT_seat", out string s) ? s : null;

    [Fact]
    public void Hall_spawns_crew_feeds_the_hungriest_seat_and_equips_and_returns_a_tool()
    {
        Player player = Player.m_localPlayer;
        Vector3 at = new Vector3(-640f, 0f, 320f);
        try
        {
            GameObject hall = TestWorld.Place("BCT_UnionHall", at);
            Container chest = hall.GetComponent<Container>();
            Trolward ward = hall.GetComponent<Trolward>();
            ZDO zdo = hall.GetComponent<ZNetView>().GetZDO();
            Add(chest, "CookedMeat");
            Add(chest, "QueensJam");
            PlayerLoop.Run(0.5f);

            // The troll is found by its object name and by being within 5 m of the hall, so crews
            // from other halls cannot match.
            Character troll = Object.FindObjectsOfType<Character>().Single(c => c.name == "HiredTroll" && Vector3.Distance(c.transform.position, at) < 5f);
            Assert.Equal(BlueCollarTrollsPlugin.TrollScale.Value, troll.transform.localScale.x);
            Assert.Equal(ward.WorkerName, troll.m_name);
            // The name must come from the name pool of job 0.
            Assert.True(TrollNames.Fits(0, troll.m_name));
            TrolwardRep rep = Object.FindObjectsOfType<TrolwardRep>().Single(r => Vector3.Distance(r.transform.position, at) < 0.01f);
            Assert.NotNull(rep.GetComponent<KinematicVelocityAnchor>());
            // One food a second: the meat went first, its worth became work time.
            Assert.Equal("$item_queensjam", chest.GetInventory().GetAllItems().Single().m_shared.m_name);
            // After 0.5 s only the first food has been eaten, so the fuel equals exactly one
            // cooked meat.
            Assert.Equal(WorkSeconds("CookedMeat"), ward.HudFuel);

            // Through the union menu: E on the rep, "+ Hire"; the new seat is hungrier and eats the jam.
            player.transform.position = at + new Vector3(0f, 0f, -3f);
            player.m_hovering = rep.gameObject;
            PlayerLoop.Press(KeyCode.E);
            PlayerLoop.Frame(0.1f);
            PlayerLoop.Click("+ Hire");
            PlayerLoop.Run(3f);
            // The crew count is stored in the ZDO, and the new hire sits in seat 1.
            Assert.Equal(2, zdo.GetInt("bct_crew"));
            Assert.True(TrollNames.Fits(zdo.GetInt("bct_job_1"), zdo.GetString("bct_name_1")));
            Assert.Empty(chest.GetInventory().GetAllItems());
            // The new seat started with no fuel, so it was hungrier than seat 0 and got the jam.
            Assert.Equal(WorkSeconds("QueensJam"), zdo.GetFloat("bct_fuel_1"));
            // Idle (no axe, nothing to chop): no work time burnt.
            Assert.Equal(WorkSeconds("CookedMeat"), zdo.GetFloat("bct_fuel"));
            // "bct_secs" holds the whole-second part of the same fuel.
            Assert.Equal((int)WorkSeconds("CookedMeat"), zdo.GetInt("bct_secs"));

            ItemDrop.ItemData axe = Add(chest, "AxeBronze");
            // Clicking seat 0's entry selects the lumberjack again after the hire moved the
            // selection.
            PlayerLoop.Click("1. " + ward.WorkerName);   // the new hire is selected; back to the lumberjack
            PlayerLoop.Frame(0.1f);
            PlayerLoop.Frame(0.1f);
            // The button label includes the tool name, so it is matched by its start and end.
            PlayerLoop.Click(PlayerLoop.Drawn.Single(t => t.StartsWith("Equip ") && t.EndsWith(" from the dues chest")));
            PlayerLoop.Frame(0.1f);
            Assert.Equal("0", Seat(axe));
            // The gear string begins with the prefab name and then "|1|".
            Assert.StartsWith("AxeBronze|1|", zdo.GetString("bct_gear"));
            // The seat mark is also written into the chest's saved item list, not only into the
            // item in memory.
            Assert.Contains("BCT_seat", chest.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items));
            Assert.Same(axe, ward.EquippedTool);

            PlayerLoop.Click("Take back");
            PlayerLoop.Frame(0.1f);
            Assert.Empty(chest.GetInventory().GetAllItems());
            ItemDrop.ItemData back = player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == axe.m_shared.m_name);
            // The returned axe has lost its seat mark.
            Assert.Null(Seat(back));
            Assert.Equal("", zdo.GetString("bct_gear"));

            // Back from the player's own inventory: the rest of the menu is drawn in that frame too.
            PlayerLoop.Frame(0.1f);
            PlayerLoop.Click(PlayerLoop.Drawn.Single(t => t.StartsWith("Equip ") && t.EndsWith(" from inventory")));
            // Equipping from the inventory must not log an exception in the next frame; otherwise
            // the menu below it would not be drawn.
            Assert.DoesNotContain("Exception", TestWorld.Logged(() => PlayerLoop.Frame(0.1f)));
            Assert.Contains(PlayerLoop.Drawn, t => t.Contains("Work claim"));
            ItemDrop.ItemData seated = chest.GetInventory().GetAllItems().Single();
            // The axe leaves the player and goes into the chest as a new item, marked for seat 0.
            Assert.Equal((axe.m_shared.m_name, "0"), (seated.m_shared.m_name, Seat(seated)));
            Assert.Same(seated, ward.EquippedTool);
            Assert.DoesNotContain(player.GetInventory().GetAllItems(), i => i.m_shared.m_name == axe.m_shared.m_name);

            // Another player owns the hall: "Take back" gives this player the axe and leaves the owner's chest to the owner.
            zdo.SetOwner(ZDOMan.GetSessionID() + 1);
            PlayerLoop.Click("Take back");
            PlayerLoop.Frame(0.1f);
            Assert.Contains(player.GetInventory().GetAllItems(), i => i.m_shared.m_name == axe.m_shared.m_name);
            // As a non-owner, the player still receives the axe, but the seated item in the chest
            // is left untouched.
            Assert.Same(seated, chest.GetInventory().GetAllItems().Single());
            zdo.SetOwner(ZDOMan.GetSessionID());
            // Ownership is restored and the extra axe removed, so the finally cleanup starts from
            // a plain state.
            player.GetInventory().RemoveItem(axe.m_shared.m_name, 1);
        }
        finally
        {
            // Escape closes the union menu even when an assert fails midway.
            PlayerLoop.Press(KeyCode.Escape);
            PlayerLoop.Frame(0.1f);
            player.transform.position = Vector3.zero;
            player.m_hovering = null;
            TestWorld.Clear();
        }
    }

    [Fact]
    public void Starving_seats_the_four_seat_cap_and_dismiss_shift_seats_tools_and_gear()
    {
        try
        {
            GameObject hall = TestWorld.Place("BCT_UnionHall", new Vector3(-640f, 0f, 480f));
            Container chest = hall.GetComponent<Container>();
            Trolward ward = hall.GetComponent<Trolward>();
            ZDO zdo = hall.GetComponent<ZNetView>().GetZDO();
            PlayerLoop.Run(1f);
            TrollContractData data = ward.GetContractData();
            // With an empty chest the crew is starving, which the contract reports as status 2.
            Assert.Equal(2, data.Status);
            Assert.Equal("HUNGRY - FEED ME", data.StatusText);
            Assert.StartsWith("Starving", data.CurrentTask);

            Assert.True(ward.HireTroll() && ward.HireTroll() && ward.HireTroll());
            // A fourth hire is refused, which caps the hall at four seats.
            Assert.False(ward.HireTroll());
            Assert.Equal(4, ward.SeatCount);
            PlayerLoop.Run(0.5f);
            // Each seat takes a free job and a name from that job's pool, no two alike.
            string[] names = Enumerable.Range(0, 4).Select(i => ward.GetSeat(i).WorkerName).ToArray();
            // Seat i holds job i, for jobs 0 to 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(i => ward.GetSeat(i).KindIndex));
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(TrollNames.Fits(i, names[i])));
            Assert.Equal(4, names.Distinct().Count());
            // A food a second, to the hungriest seat: 0, 1 and 2 eat; the sorter in seat 3 has none.
            foreach (string food in new[] { "CookedMeat", "QueensJam", "Raspberry" }) Add(chest, food);
            PlayerLoop.Run(3.5f);
            // Every seat starts at zero fuel, so at one food a second the meat, jam and raspberry
            // go to seats 0, 1 and 2 in turn. Seat 3 gets nothing.
            Assert.Equal(new[] { WorkSeconds("QueensJam"), WorkSeconds("Raspberry"), 0f }, new[] { 1, 2, 3 }.Select(i => zdo.GetFloat("bct_fuel_" + i)));

            ItemDrop.ItemData pick = Add(chest, "PickaxeBronze");
            ItemDrop.ItemData cultivator = Add(chest, "Cultivator");
            ward.GetSeat(1).TryEquipToolFromBox(pick);
            ward.GetSeat(2).TryEquipToolFromBox(cultivator);
            // The cultivator already carries seat 2's mark, so seat 1 cannot take it.
            ward.GetSeat(1).TryEquipToolFromBox(cultivator);   // kept for seat 2: refused
            Assert.Equal("1", Seat(pick));
            Assert.Equal("2", Seat(cultivator));

            // Dismissing the miner frees his pickaxe; the farmer moves up into seat 1 with his record, work time and tool.
            ward.DismissSeat(1);
            // Dismissing seat 1 shifts seats 2 and 3 down by one.
            PlayerLoop.Run(1.5f);
            Assert.Equal(3, ward.SeatCount);
            // The dismissed miner's pickaxe loses its seat mark and stays in the chest.
            Assert.Null(Seat(pick));
            // The farmer's cultivator is re-marked with its new seat number.
            Assert.Equal("1", Seat(cultivator));
            Assert.Equal(2, zdo.GetInt("bct_job_1"));
            Assert.Equal(names[2], zdo.GetString("bct_name_1"));
            Assert.StartsWith("Cultivator|", zdo.GetString("bct_gear_1"));
            // The old last seat, 3, is now empty, so its gear key is blank.
            Assert.Equal("", zdo.GetString("bct_gear_3"));
            // The fuel moves with the seats: seat 1 keeps the raspberry's worth and seat 2 the
            // sorter's zero.
            Assert.Equal(new[] { WorkSeconds("Raspberry"), 0f }, new[] { 1, 2 }.Select(i => zdo.GetFloat("bct_fuel_" + i)));
            Assert.Same(cultivator, ward.GetSeat(1).EquippedTool);
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void A_troll_at_its_cap_leaves_the_food_that_would_not_fit_in_the_chest()
    {
        // The config value is saved here so the finally block can restore it for other tests.
        float cap = BlueCollarTrollsPlugin.FuelCapSeconds.Value;
        try
        {
            // Two of the five meats fill the lumberjack to the cap; chopping then burns a little of it.
            BlueCollarTrollsPlugin.FuelCapSeconds.Value = 2 * WorkSeconds("CookedMeat");
            Inventory box = TestWorld.Hall(new Vector3(-640f, 0f, 640f), out Trolward ward, "AxeBronze");
            TestWorld.Place("Beech", new Vector3(-630f, 0f, 640f));
            PlayerLoop.Run(8f, 0.2f);
            // Chopping burns fuel below the cap by at least 1 s, but not down to a single meat's
            // worth.
            Assert.InRange(ward.HudFuel, WorkSeconds("CookedMeat"), BlueCollarTrollsPlugin.FuelCapSeconds.Value - 1f);
            Assert.Equal(3, box.CountItems("$item_boar_meat_cooked"));
        }
        finally
        {
            BlueCollarTrollsPlugin.FuelCapSeconds.Value = cap;
            TestWorld.Clear();
        }
    }
}
