/*
 * Checks that the plug-in's build pieces exist as network prefabs, sit in the Hammer's DFG
 * category with the expected costs and are known recipes, then places a Union Hall to check its
 * larder. Recipes are learned by carrying a Hammer and Wood through 1.5 simulated seconds before
 * any cost is read. The placed hall is removed in the finally block.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class BuildPiecesTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test runs TestWorld.Ensure before its body.
    /// </summary>
    public BuildPiecesTests() { TestWorld.Ensure(); }

    [Fact]
    public void Pieces_are_registered_in_the_hammer_DFG_tab_with_costs_known_and_a_hall_has_its_larder()
    {
        foreach (string name in new[] { "TrolwardLumberV3", "TrolwardMiningV3", "TrolwardFarmingV3", "TrolwardSortingV3",
                     "TrolwardDefenseV3", "TrolwardGradenerV3", "TrolwardApiaryV3" })
            Assert.NotNull(ZNetScene.instance.GetPrefab(name));

        PieceTable hammer = PieceManager.Instance.GetPieceTable("Hammer");
        // The plug-in unlocks its pieces; the collector stake is learned as the game does, from a carried
        // Hammer and known Wood.
        Inventory pack = Player.m_localPlayer.GetInventory();
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
        PlayerLoop.Run(1.5f);
        pack.RemoveItem("$item_hammer", 1);
        // Both items are removed by shared name once learned, leaving the pack as it was.
        pack.RemoveItem("$item_wood", 1);
        var costs = new (string prefab, string cost)[]
        {
            ("BCT_UnionHall", "10 Stone"), ("BCT_FarmPlot4x4", "4 Wood, 2 Stone"), ("BCT_FarmPlot8x8", "8 Wood, 4 Stone"),
            ("BCT_GardenBed", "4 Wood, 2 Stone"), ("BCT_TreeBed", "8 Wood, 2 Stone"), ("BCT_ClaimStake", "2 Wood"),
            ("BCT_CollectorStake", "10 Wood"),
        };
        foreach (var (prefab, cost) in costs)
        {
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            Assert.Contains(go, hammer.m_pieces);
            Piece piece = go.GetComponent<Piece>();
            // The piece's category is an index into m_categories; the label at that index must
            // read DFG.
            Assert.Equal("DFG", hammer.m_categoryLabels[hammer.m_categories.IndexOf(piece.m_category)]);
            // Costs are joined in resource order as amount and prefab name, e.g. BCT_FarmPlot4x4
            // gives "4 Wood, 2 Stone".
            Assert.Equal(cost, string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
            // The prefab name is the failure message, so a failing piece names itself.
            Assert.True(Player.m_localPlayer.IsRecipeKnown(piece.m_name), prefab);
        }

        try
        {
            GameObject hall = TestWorld.Place("BCT_UnionHall", new Vector3(-1200f, 0f, 0f));
            PlayerLoop.Run(1f);
            Container larder = hall.GetComponent<Container>();
            Assert.Equal("Union Hall Chest", larder.m_name);
            Assert.Equal(64, larder.GetInventory().GetEmptySlots());   // 8x8 and empty: no wood from the cloned chest
            Trolward ward = hall.GetComponent<Trolward>();
            Assert.True(ward.IsUnionHall);
            // The ward's Larder must be the very Container on the hall.
            Assert.Same(larder, ward.Larder);
        }
        finally { TestWorld.Clear(); }
    }
}
