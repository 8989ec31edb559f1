/*
 * Exercises the union's in-world interactions through simulated input: E and Shift+E on the hall
 * chest, its rep and its troll, the hover texts, the coin-priced tier upgrade, the farm plot
 * screen, and the F7 contracts HUD with its drag and compact modes. Use sets the hovered object,
 * optionally holds Left Shift, presses E and runs 0.3 seconds; Escape closes what is open. Each
 * test places its own hall or plot at a distinct x, and objects near a hall are found by a 20-unit
 * search, so one hall's rep or troll is never mixed with another's. Reset in every finally closes
 * windows, clears hover and position and removes what TestWorld placed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

// Issue 14: E / Shift+E on the union's pieces, the union and plot menus, held input and the F7 HUD.
public class InteractionMenuHudTests
{
    /// <summary>
    /// Shows looks for this title to tell whether the union menu is open.
    /// </summary>
    private const string UnionTitle = "TROLL LABOR UNION — LOCAL 404";
    private static Player P => Player.m_localPlayer;

    public InteractionMenuHudTests() { TestWorld.Ensure(); }

    /// <summary>
    /// Substring match over every text drawn in the last pass.
    /// </summary>
    private static bool Shows(string text) => PlayerLoop.Drawn.Any(d => d.Contains(text));

    private static void Use(GameObject target, bool shift = false)
    {
        P.m_hovering = target;
        if (shift) PlayerLoop.Hold(KeyCode.LeftShift, true);
        PlayerLoop.Press(KeyCode.E);
        PlayerLoop.Run(0.3f);
        // Shift is let go after the run either way, so the next Use starts unshifted.
        PlayerLoop.Hold(KeyCode.LeftShift, false);
    }

    private static void Escape()
    {
        PlayerLoop.Press(KeyCode.Escape);
        PlayerLoop.Run(0.3f);
    }

    // A hall with the player standing `offset` from it.
    private static GameObject Hall(Vector3 pos, Vector3 offset)
    {
        GameObject hall = TestWorld.Place("BCT_UnionHall", pos);
        PlayerLoop.Run(1f);
        // The player is moved beside the hall after a second of updates; tests use a 3- or 10-unit
        // offset.
        P.transform.position = pos + offset;
        return hall;
    }

    private static void Reset()
    {
        Escape();
        P.m_hovering = null;
        P.transform.position = Vector3.zero;
        TestWorld.Clear();
    }

    [Fact]
    public void E_on_hall_chest_talks_to_the_union_and_ShiftE_opens_the_dues_chest()
    {
        try
        {
            GameObject hall = Hall(new Vector3(1400f, 0f, 0f), new Vector3(3f, 0f, 0f));
            Container chest = hall.GetComponent<Container>();

            Use(hall);
            Assert.True(Shows(UnionTitle));
            // Plain E opens the union menu, not the inventory window.
            Assert.False(InventoryGui.IsVisible());
            Escape();
            Assert.False(Shows(UnionTitle));

            Use(hall, shift: true);
            Assert.True(InventoryGui.IsVisible());
            // Shift+E opens this hall's own chest.
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
            Assert.False(Shows(UnionTitle));
            Escape();
            Assert.False(InventoryGui.IsVisible());

            // The menu's own "Open Dues Chest" closes the menu in the pass that draws it.
            Use(hall);
            PlayerLoop.Click("Open Dues Chest");
            // TestWorld.Logged returns the log written during the run; closing the menu in the
            // same pass that opens the chest must log no exception.
            Assert.DoesNotContain("Exception", TestWorld.Logged(() => PlayerLoop.Run(0.3f)));
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
            Assert.False(Shows(UnionTitle));
            Escape();

            // Once it was shown and closed, the chest refuses an open nobody asked for with Shift+E.
            hall.GetComponent<ZNetView>().InvokeRPC("RequestOpen", P.GetPlayerID());
            PlayerLoop.Run(0.3f);
            Assert.False(InventoryGui.IsVisible());

            // The rep: E talks, Shift+E opens the same dues chest.
            GameObject rep = Object.FindObjectsOfType<TrolwardRep>().Single(r => (r.transform.position - hall.transform.position).magnitude < 20f).gameObject;
            // The rep is the only TrolwardRep within 20 units of this hall.
            Use(rep);
            Assert.True(Shows(UnionTitle));
            Escape();
            Use(rep, shift: true);
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
        }
        finally { Reset(); }
    }

    [Fact]
    public void Hovering_the_hall_chest_and_its_troll_reads_the_union_a_plain_chest_stays_vanilla()
    {
        try
        {
            GameObject hall = Hall(new Vector3(1450f, 0f, 0f), new Vector3(3f, 0f, 0f));
            Container chest = hall.GetComponent<Container>();
            // The hall chest's hover name and text are replaced by the union's, with the $KEY_Use
            // token left as is.
            Assert.Equal("Troll Union", chest.GetHoverName());
            Assert.StartsWith("[<color=yellow><b>$KEY_Use</b></color>] Talk to the union", chest.GetHoverText());
            Assert.Contains("Shift+$KEY_Use</b></color>] Dues chest", chest.GetHoverText());

            // The hall's troll is the TrollWorkerInteract within 20 units; its hover name is the
            // ward's WorkerName.
            Character troll = Object.FindObjectsOfType<TrollWorkerInteract>().Single(t => (t.transform.position - hall.transform.position).magnitude < 20f).GetComponent<Character>();
            Assert.Equal(hall.GetComponent<Trolward>().WorkerName, troll.GetHoverName());
            Assert.StartsWith("[<color=yellow><b>$KEY_Use</b></color>] Greet Troll", troll.GetHoverText());

            Container plain = TestWorld.Place("piece_chest_wood", new Vector3(1460f, 0f, 0f)).GetComponent<Container>();
            PlayerLoop.Run(0.2f);
            // A plain chest placed nearby keeps its own localization token, so the override
            // applies only to hall chests.
            Assert.Equal("$piece_chestwood", plain.GetHoverName());
            Assert.StartsWith("$piece_chestwood", plain.GetHoverText());
        }
        finally { Reset(); }
    }

    [Fact]
    public void Tier_upgrade_takes_200_coins_and_refuses_when_short()
    {
        GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
        Inventory inv = P.GetInventory();
        try
        {
            GameObject hall = Hall(new Vector3(1500f, 0f, 0f), new Vector3(3f, 0f, 0f));
            Use(hall);
            // Click matches this label exactly, price included.
            const string upgrade = "Upgrade this troll to Tier 2 (Cost: 200 Coins)";

            inv.AddItem(coins, 100);
            PlayerLoop.Click(upgrade);
            PlayerLoop.Run(0.2f);
            Assert.Equal("Not enough Coins! Need 200 coins.", P.Messages.Last());
            Assert.Equal(100, inv.CountItems("$item_coins"));
            // With 100 coins the upgrade fails: the last message names the price, no coins are
            // taken and the card still reads Level 1.
            Assert.True(Shows("Level 1"));

            // Another 100 reaches 200; the upgrade spends all of it and WorkerLevel becomes 2.
            inv.AddItem(coins, 100);
            PlayerLoop.Click(upgrade);
            PlayerLoop.Run(0.2f);
            Assert.Equal(2, hall.GetComponent<Trolward>().WorkerLevel);
            Assert.True(Shows("Level 2"));
            Assert.Equal(0, inv.CountItems("$item_coins"));
        }
        finally
        {
            // Clears any coins left in the pack, whatever point the test stopped at.
            inv.RemoveItem("$item_coins", 1000);
            Reset();
        }
    }

    [Fact]
    public void Plot_screen_picks_the_crop_and_holds_input_until_the_player_walks_away()
    {
        try
        {
            var pos = new Vector3(1600f, 0f, 0f);
            GameObject plotGo = TestWorld.Place("BCT_FarmPlot4x4", pos);
            PlayerLoop.Run(0.5f);
            P.transform.position = pos + new Vector3(3f, 0f, 0f);

            Use(plotGo);
            Assert.True(Shows("FARM PLOT"));
            Assert.False(P.LastTakeInput);
            // While the plot screen is open, both Player and PlayerController report taking no
            // input.
            Assert.False(P.GetComponent<PlayerController>().LastTakeInput);

            PlayerLoop.Click("Carrot");
            PlayerLoop.Run(0.2f);
            // Clicking Carrot stores crop index 1 in the plot's ZDO under CropKey.
            Assert.Equal(1, plotGo.GetComponent<ZNetView>().GetZDO().GetInt(FarmPlot.CropKey));
            Assert.Contains("Carrot", plotGo.GetComponent<FarmPlot>().GetHoverText());

            // Walking off closes the screen and gives the input back.
            P.transform.position = pos + new Vector3(20f, 0f, 0f);
            // At 20 units away the screen closes within 0.3 seconds.
            PlayerLoop.Run(0.3f);
            Assert.False(Shows("FARM PLOT"));
            Assert.True(P.LastTakeInput);
        }
        finally { Reset(); }
    }

    [Fact]
    public void F7_shows_a_card_with_the_worker_and_its_task_and_Alt_holds_input()
    {
        try
        {
            // The player stands 10 units back on z.
            GameObject hall = Hall(new Vector3(1700f, 0f, 0f), new Vector3(0f, 0f, -10f));
            string worker = hall.GetComponent<Trolward>().WorkerName;
            PlayerLoop.Run(0.2f);
            // The name label over the troll is drawn even before F7.
            Assert.Contains(worker, PlayerLoop.Drawn);   // the name over his head
            Assert.False(Shows("TROLL LABOR CONTRACTS"));

            PlayerLoop.Press(KeyCode.F7);
            PlayerLoop.Run(0.2f);
            // F7 shows the card, naming the worker with his level.
            Assert.True(Shows(worker + " (Lv.1)"));
            PlayerLoop.Click("Details");
            PlayerLoop.Run(0.2f);
            Assert.True(Shows("Task: Starving — Needs food in dues box"));

            // Alt frees the cursor: the detailed card (420 x 154 at 0, 0.6669) is dragged by 400, -200 and its place saved.
            PlayerLoop.Hold(KeyCode.LeftAlt, true);
            PlayerLoop.Run(0.2f);
            Assert.False(P.LastTakeInput);
            // Press at (20, 380), drag to (420, 580), release: a move of 400 on x and 200 on y.
            PlayerLoop.Mouse(new Vector2(20f, 380f), true);
            PlayerLoop.Frame();
            PlayerLoop.Mouse(new Vector2(420f, 580f), true);
            PlayerLoop.Frame();
            PlayerLoop.Mouse(new Vector2(420f, 580f), false);
            PlayerLoop.Frame();
            // Both saved positions are fractions: x goes from 0 by 400 / 1500 ≈ 0.267; y drops by
            // 200 / 926 ≈ 0.216, from 0.6669 to about 0.451, compared to three decimals.
            Assert.Equal(400f / 1500f, BlueCollarTrollsPlugin.HudScreenX.Value, 3);
            Assert.Equal(0.6669027f - 200f / 926f, BlueCollarTrollsPlugin.HudScreenY.Value, 3);
            PlayerLoop.Hold(KeyCode.LeftAlt, false);
            PlayerLoop.Run(0.2f);
            // Letting go of Alt gives input back to the player.
            Assert.True(P.LastTakeInput);

            PlayerLoop.Click("Compact");
            PlayerLoop.Run(0.2f);
            // Compact switches detailed contracts off in config, and the next F7 hides the card.
            Assert.False(BlueCollarTrollsPlugin.HudDetailedContracts.Value);
            PlayerLoop.Press(KeyCode.F7);
            PlayerLoop.Run(0.2f);
            Assert.False(Shows("TROLL LABOR CONTRACTS"));
        }
        finally
        {
            // These HUD settings live in config, so each is set back to the value the test expects
            // at its start.
            BlueCollarTrollsPlugin.HudVisible.Value = false;
            BlueCollarTrollsPlugin.HudDetailedContracts.Value = false;
            BlueCollarTrollsPlugin.HudScreenX.Value = 0f;
            BlueCollarTrollsPlugin.HudScreenY.Value = 0.6669027f;
            Reset();
        }
    }

    [Fact]
    public void E_on_the_troll_hands_over_the_axe_in_hand_else_he_greets()
    {
        Inventory inv = P.GetInventory();
        try
        {
            GameObject hall = Hall(new Vector3(1800f, 0f, 0f), new Vector3(3f, 0f, 0f));
            Trolward ward = hall.GetComponent<Trolward>();
            GameObject troll = Object.FindObjectsOfType<TrollWorkerInteract>().Single(t => (t.transform.position - hall.transform.position).magnitude < 20f).gameObject;
            // A new hall's worker starts without a tool.
            Assert.False(ward.HasTool);

            inv.AddItem(ObjectDB.instance.GetItemPrefab("AxeBronze"), 1);
            Assert.True(P.EquipItem(inv.GetAllItems().Last()));
            Use(troll);
            Assert.True(ward.HasTool);
            // E with the bronze axe equipped hands it over: the ward gains a tool and the axe
            // leaves the pack.
            Assert.Equal(0, inv.CountItems("$item_axe_bronze"));

            // The troll's chat text is removed first, so the greeting can be seen adding a new one
            // along with an animation trigger.
            Chat.instance.m_npcTexts.Remove(troll);
            int triggers = troll.GetComponentInChildren<ZSyncAnimation>().Triggers.Count;
            Use(troll);
            Assert.True(troll.GetComponentInChildren<ZSyncAnimation>().Triggers.Count > triggers);
            Assert.True(Chat.instance.m_npcTexts.ContainsKey(troll));
        }
        finally
        {
            // Removes any bronze axe still in the pack if the handover failed.
            inv.RemoveItem("$item_axe_bronze", 10);
            Reset();
        }
    }
}
