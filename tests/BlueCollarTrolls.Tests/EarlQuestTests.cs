/*
 * Drives Earl's quest board with simulated input: each test opens the hub on a new hall, clicks
 * board buttons by label and reads back the drawn text. The constructor keeps the local player,
 * its id and its inventory; Dispose presses Escape, puts back the id, hover and position, empties
 * the pack and clears the world so player state does not carry into the next test. One test covers
 * a full turn-in that pays coins, saves progress to earl_quests.json and changes the next farm
 * hire; the other a short turn-in that keeps the goods and a payout dropped on the ground because
 * the pack is full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

// Earl's board through the hub: E on a placed hall, "Earl's jobs", then the board's buttons.
// Each test plays as its own viking (player id) at its own spot, so the per-player quest log starts empty.
public class EarlQuestTests : IDisposable
{
    private readonly Player m_player;
    /// <summary>
    /// The starting id, restored in Dispose because OpenBoard overwrites it.
    /// </summary>
    private readonly long m_id;
    private readonly Inventory m_inv;

    public EarlQuestTests()
    {
        TestWorld.Ensure();
        m_player = Player.m_localPlayer;
        m_id = m_player.m_playerID;
        m_inv = m_player.GetInventory();
    }

    public void Dispose()
    {
        PlayerLoop.Press(KeyCode.Escape);   // closes the hub window
        PlayerLoop.Frame();
        m_player.m_hovering = null;
        m_player.m_playerID = m_id;
        m_player.transform.position = Vector3.zero;
        // ToList takes a snapshot, so removing items does not disturb the loop over them.
        foreach (ItemDrop.ItemData item in m_inv.GetAllItems().ToList()) m_inv.RemoveItem(item);
        TestWorld.Clear();
    }

    /// <summary>
    /// Sets the player id, stands the player at x with a hall 4 units ahead on z as the hover
    /// target, presses E, checks the hub offers Earl's jobs, then clicks it and returns the board's
    /// drawn text.
    /// </summary>
    private IReadOnlyList<string> OpenBoard(long playerId, float x)
    {
        m_player.m_playerID = playerId;
        m_player.transform.position = new Vector3(x, 0f, 0f);
        m_player.m_hovering = TestWorld.Place("BCT_UnionHall", new Vector3(x, 0f, 4f));
        PlayerLoop.Run(0.5f);
        PlayerLoop.Press(KeyCode.E);
        IReadOnlyList<string> union = Do(null);
        Assert.Contains("Earl's jobs", union);
        return Do("Earl's jobs");
    }

    /// <summary>
    /// With a null click only the two frames run, which reads the current screen.
    /// </summary>
    private static IReadOnlyList<string> Do(string click)
    {
        if (click != null) PlayerLoop.Click(click);
        PlayerLoop.Frame();
        PlayerLoop.Frame();
        return PlayerLoop.Drawn;
    }

    private static bool Has(IReadOnlyList<string> drawn, string part) => drawn.Any(t => t.Contains(part));

    private void Give(string prefab, int amount) => Assert.True(m_inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));

    /// <summary>
    /// Counts by the shared item name EarlQuests.SharedName gives for the prefab.
    /// </summary>
    private int Count(string prefab) => m_inv.CountItems(EarlQuests.SharedName(prefab));

    [Fact]
    public void Turning_in_breakfast_pays_150_coins_is_saved_and_signs_Farmer_Frank_for_the_next_farm_hire()
    {
        IReadOnlyList<string> board = OpenBoard(710001L, -1500f);
        Assert.Contains("Breakfast of Big Boys", board);
        // Each requirement reads delivered/needed, all at 0 for a new player.
        Assert.True(Has(board, "0/50 Blueberries   0/20 Honey   0/15 Raw Meat"));

        Give("Blueberries", 50); Give("Honey", 20); Give("RawMeat", 15);
        board = Do("Turn in");
        // A full turn-in takes every required item from the pack.
        Assert.Equal(0, Count("Blueberries") + Count("Honey") + Count("RawMeat"));
        Assert.Contains("Receive rewards", board);
        // Nothing new is posted while the payoff waits.
        Assert.True(Has(Do("Active 0"), "Earl will not post the next job until you do"));

        Do("Completed 1");
        // Rewards are claimed from the Completed tab, paying 150 Coins and posting the next job.
        board = Do("Receive rewards");
        Assert.Equal(150, Count("Coins"));
        Assert.Contains("Clear-Cutting the Competition", board);
        // Progress is written to a JSON file under BepInEx's config path.
        Assert.Contains("earl_quest_01", File.ReadAllText(Path.Combine(Paths.ConfigPath, "earl_quests.json")));

        // Back on the union tab: the first hire takes Mining, the next Farming, signed as Frank.
        Do("Blue Collar");
        Do("+ Hire");
        Assert.Contains("3. Farmer Frank", Do("+ Hire"));
    }

    [Fact]
    public void Turning_in_short_keeps_the_goods_and_a_full_pack_gets_the_coins_at_the_feet()
    {
        OpenBoard(710002L, -1560f);
        // 49 Blueberries is one short of the 50 needed.
        Give("Blueberries", 49); Give("Honey", 20); Give("RawMeat", 15);
        IReadOnlyList<string> board = Do("Turn in");
        Assert.Contains("Earl squints at the pile. You are short.", board);
        // A short turn-in takes nothing.
        Assert.Equal((49, 20, 15), (Count("Blueberries"), Count("Honey"), Count("RawMeat")));
        Assert.DoesNotContain("Receive rewards", board);

        Give("Blueberries", 1);
        Do("Turn in");
        // Stone at 50 per slot fills every empty slot, leaving no room for the coins.
        Give("Stone", m_inv.GetEmptySlots() * 50);
        Do("Receive rewards");
        Assert.Equal(0, Count("Coins"));
        Assert.Contains("Inventory full. Earl dropped it at your feet.", m_player.Messages);
        // Single also asserts there is exactly one coin drop in the scene.
        ItemDrop coins = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "$item_coins");
        Assert.Equal(150, coins.m_itemData.m_stack);
        // The drop lands within 2 units of the player.
        Assert.True(Vector3.Distance(coins.transform.position, m_player.transform.position) < 2f);
    }
}
