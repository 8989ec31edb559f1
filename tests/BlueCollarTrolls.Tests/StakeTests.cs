/*
 * Tests for claim stakes and collector stakes. A seat sent to a claim stake works trees around the
 * stake instead of the hall. A collector gathers ground drops into a hold container named after
 * the stake's hover name plus " hold". Items in flight are kept as a string in the stake's ZDO
 * under bct_col_cargo, and the tests check they survive the stake being disabled and enabled and a
 * change of owner. Remove destroys the stake through its ZNetView before the world is cleared, and
 * FindHold looks the hold up by name.
 */
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class StakeTests
{
    public StakeTests() { TestWorld.Ensure(); }

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    [Fact]
    public void A_seat_sent_to_a_claim_stake_fells_trees_there_and_not_at_the_hall()
    {
        try
        {
            Inventory box = TestWorld.Hall(new Vector3(2500f, 0f, 0f), out Trolward ward, "AxeBronze");
            // The stake is 40 m east of the hall. One tree stands 5 m past the stake, the other 6
            // m north of the hall.
            ClaimStake stake = TestWorld.Place("BCT_ClaimStake", new Vector3(2540f, 0f, 0f)).GetComponent<ClaimStake>();
            GameObject byStake = TestWorld.Place("Beech", new Vector3(2545f, 0f, 0f));
            GameObject byHall = TestWorld.Place("Beech", new Vector3(2500f, 0f, 6f));
            PlayerLoop.Frame();
            string hover = stake.GetComponent<Sign>().GetHoverText();
            Assert.StartsWith("Claim Stake", hover);
            // The hover text states the claim's radius.
            Assert.Contains("30m work radius", hover);
            ward.AssignClaim(stake); // the union menu's "Send to Claim Stake"
            PlayerLoop.Run(20f, 0.2f);
            Assert.True(byStake == null);
            Assert.True(byHall != null);
            // Only the tree by the stake was felled, yet its wood still reached the hall's dues
            // chest.
            Assert.InRange(box.CountItems("$item_wood"), 2, 3);
        }
        finally { TestWorld.Clear(); }
    }

    private static ItemDrop Drop(string item, int stack, Vector3 at) =>
        ItemDrop.DropItem(Prefab(item).GetComponent<ItemDrop>().m_itemData, stack, at, Quaternion.identity);

    [Fact]
    public void A_fed_collector_brings_ground_drops_into_its_hold_and_its_hold_goes_with_it()
    {
        // Declared outside try so finally can remove the stake even when an assertion fails.
        GameObject stake = null;
        try
        {
            TestWorld.Hall(new Vector3(2800f, 0f, 0f), out _);
            // The collector is 60 m from the hall, and its drops lie 15 m beyond it.
            stake = TestWorld.Place("BCT_CollectorStake", new Vector3(2860f, 0f, 0f));
            Drop("Wood", 1, new Vector3(2875f, 0.2f, 0f));
            Drop("Wood", 1, new Vector3(2875f, 0.2f, 2f));
            PlayerLoop.Run(20f, 0.2f);
            Sign sign = stake.GetComponent<Sign>();
            Assert.Contains("40m gather radius", sign.GetHoverText());
            // The hover name has changed from the default, and the hold is found under that name.
            Assert.NotEqual("Collector", sign.GetHoverName());
            Container hold = FindHold(sign.GetHoverName());
            Assert.Equal(2, hold.GetInventory().CountItems("$item_wood"));
            stake.GetComponent<ZNetView>().Destroy(); // the hammer's remove
            PlayerLoop.Frame();
            // The hold was destroyed along with its stake.
            Assert.True(hold == null);
        }
        finally { Remove(stake); }
    }

    [Fact]
    public void Cargo_in_flight_survives_the_stake_binding_its_zdo_again()
    {
        GameObject stake = null;
        try
        {
            TestWorld.Hall(new Vector3(3100f, 0f, 0f), out _);
            stake = TestWorld.Place("BCT_CollectorStake", new Vector3(3160f, 0f, 0f));
            // Cloned so the prefab's own item data stays unchanged; quality 3 and durability 55
            // are then checked after the round trip.
            ItemDrop.ItemData axe = Prefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            axe.m_quality = 3;
            axe.m_durability = 55f;
            ItemDrop.DropItem(axe, 1, new Vector3(3175f, 0.2f, 0f), Quaternion.identity);
            Drop("Wood", 7, new Vector3(3175f, 0.2f, 2f));
            ZDO zdo = stake.GetComponent<ZNetView>().GetZDO();
            // Up to 200 frames of 0.1 s, waiting for a '|' in the cargo string.
            for (int i = 0; i < 200 && !zdo.GetString("bct_col_cargo", "").Contains("|"); i++) PlayerLoop.Frame(0.1f);
            // The wood's entry begins with prefab name and stack size.
            Assert.Contains("Wood,7,", zdo.GetString("bct_col_cargo", ""));
            stake.SetActive(false); // the area unloads and loads again
            // Disabling and re-enabling the stake makes it bind its ZDO again while the cargo is
            // still in flight.
            stake.SetActive(true);
            PlayerLoop.Run(15f, 0.2f);
            Inventory hold = FindHold(stake.GetComponent<Sign>().GetHoverName()).GetInventory();
            Assert.Equal(7, hold.CountItems("$item_wood"));
            ItemDrop.ItemData back = hold.GetAllItems().Find(it => it.m_shared.m_name == "$item_axe_bronze");
            Assert.Equal(3, back.m_quality);
            // Quality and durability survive the trip through the cargo string.
            Assert.Equal(55f, back.m_durability);
        }
        finally { Remove(stake); }
    }

    [Fact]
    public void A_collector_handed_to_this_client_takes_up_the_cargo_its_last_owner_synced()
    {
        GameObject stake = null;
        try
        {
            TestWorld.Hall(new Vector3(3400f, 0f, 0f), out _);
            stake = TestWorld.Place("BCT_CollectorStake", new Vector3(3460f, 0f, 0f));
            ZDO zdo = stake.GetComponent<ZNetView>().GetZDO();
            // Another session owns the ZDO, so this client does not run the collector for now.
            zdo.SetOwner(ZDOMan.GetSessionID() + 1);   // another player's collector while this client loads it
            PlayerLoop.Run(1f, 0.2f);
            // The cargo is written while the other peer still owns the stake.
            zdo.Set("bct_col_cargo", "Wood,7,1,0,0,0");   // what that owner's blimp carries home
            // Ownership comes back to this client, which then has to pick up the cargo it finds.
            zdo.SetOwner(ZDOMan.GetSessionID());
            PlayerLoop.Run(15f, 0.2f);
            Assert.Equal(7, FindHold(stake.GetComponent<Sign>().GetHoverName()).GetInventory().CountItems("$item_wood"));
        }
        finally { Remove(stake); }
    }

    // Removes a collector stake as the hammer does, which takes its hold along.
    private static void Remove(GameObject stake)
    {
        // The stake is null if placing it failed before assignment.
        if (stake != null) stake.GetComponent<ZNetView>().Destroy();
        TestWorld.Clear();
    }

    /// <summary>
    /// A linear scan of all containers; it returns null when no hold has the name.
    /// </summary>
    private static Container FindHold(string stakeName)
    {
        foreach (Container c in Object.FindObjectsOfType<Container>())
            if (c.m_name == stakeName + " hold") return c;
        return null;
    }
}
