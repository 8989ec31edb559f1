using System.Linq;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class FarmingTests
{
    public FarmingTests() { TestWorld.Ensure(); }

    // A hall whose seat has food and a cultivator, set to a job the way the union menu does.
    private static Inventory Hall(Vector3 at, TrolwardKind job)
    {
        GameObject hall = TestWorld.Place("BCT_UnionHall", at);
        Inventory box = hall.GetComponent<Container>().GetInventory();
        // Without food in the box the worker reads as starving instead of working.
        box.AddItem(ZNetScene.instance.GetPrefab("CookedMeat"), 40);
        box.AddItem(ZNetScene.instance.GetPrefab("Cultivator"), 1);
        hall.GetComponent<Trolward>().KindIndex = (int)job;
        return box;
    }

    // A plot set to a crop the way its menu does.
    private static FarmPlot Plot(string prefab, Vector3 at, int crop)
    {
        FarmPlot plot = TestWorld.Place(prefab, at).GetComponent<FarmPlot>();
        plot.Selection = crop;
        return plot;
    }

    // A sapling as the player plants it: the game stamps its creator on placement.
    private static GameObject Planted(Vector3 at)
    {
        GameObject go = TestWorld.Place("sapling_carrot", at);
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        return go;
    }

    // What the test placed, and the crops that were planted or grew meanwhile.
    private static void Clear()
    {
        // Every Plant and Pickable in the scene is destroyed, not only the placed ones, so crops
        // grown meanwhile do not carry into the next test.
        foreach (Plant p in Object.FindObjectsOfType<Plant>()) ZNetScene.instance.Destroy(p.gameObject);
        foreach (Pickable p in Object.FindObjectsOfType<Pickable>()) ZNetScene.instance.Destroy(p.gameObject);
        TestWorld.Clear();
    }

    [Fact]
    public void Farming_seat_plants_a_carrot_plot_and_the_crop_reaches_the_dues_chest()
    {
        try
        {
            Inventory box = Hall(new Vector3(-1000f, 0f, 300f), TrolwardKind.Farming);
            FarmPlot plot = Plot("BCT_FarmPlot4x4", new Vector3(-1008f, 0f, 300f), (int)FarmPlot.CropType.Carrot);
            Pickable wild = TestWorld.Place("RaspberryBush", new Vector3(-994f, 0f, 300f)).GetComponent<Pickable>();
            // 120 steps of 0.25 s: 30 s of game time.
            PlayerLoop.Run(30f, 0.25f);
            plot.GetPlotCounts(out int empty, out int growing, out _);
            // The 4x4 plot has 9 slots here, none left empty and all growing.
            Assert.Equal((0, 9), (empty, growing));

            // Ripe crops are picked and hauled; the troll eats carrots from its box, so watch them arrive.
            bool sawCarrot = false;
            // At most 2400 steps of 0.25 s, 600 s in all. The troll eats carrots from the box, so
            // a seen carrot is latched instead of counted at the end.
            for (int i = 0; i < 2400 && !(sawCarrot && box.CountItems("$item_carrotseeds") == 9); i++)
            {
                PlayerLoop.Frame(0.25f);
                sawCarrot |= box.CountItems("$item_carrot") > 0;
            }
            Assert.True(sawCarrot);
            Assert.Equal(9, box.CountItems("$item_carrotseeds"));   // slots 0, 4 and 8 grow seed carrots
            Assert.True(wild.CanBePicked());   // FarmingOnlyPlantedCrops: a wild crop is left alone
        }
        finally { Clear(); }
    }

    [Fact]
    public void A_planting_trip_given_up_leaves_no_plot_behind_that_makes_a_wild_crop_look_planted()
    {
        try
        {
            Hall(new Vector3(-300f, 0f, 300f), TrolwardKind.Farming);
            // Hall returns only the box, so the ward is found by its exact placed position.
            Trolward ward = Object.FindObjectsOfType<Trolward>().Single(w => w.transform.position == new Vector3(-300f, 0f, 300f));
            FarmPlot plot = Plot("BCT_FarmPlot4x4", new Vector3(-308f, 10f, 300f), (int)FarmPlot.CropType.Carrot);   // up on a floor the troll cannot climb
            Pickable wild = TestWorld.Place("RaspberryBush", new Vector3(-294f, 0f, 300f)).GetComponent<Pickable>();
            PlayerLoop.Run(2f, 0.25f);
            // After 2 s the troll is on its way to the unreachable plot.
            Assert.Equal("Cultivating & harvesting BCT_FarmPlot4x4", ward.GetCurrentTaskDescription());
            plot.Selection = (int)FarmPlot.CropType.None;   // the player clears the crop; the trip times out
            PlayerLoop.Run(26f, 0.25f);
            // After the trip is dropped, the troll must not turn to the wild bush; the task text
            // would then name it.
            Assert.DoesNotContain("RaspberryBush", ward.GetCurrentTaskDescription());
            Assert.True(wild.CanBePicked());
        }
        finally { Clear(); }
    }

    [Fact]
    public void Gradener_seat_plants_a_raspberry_garden_bed_and_picks_each_bush()
    {
        try
        {
            Inventory box = Hall(new Vector3(-600f, 0f, 300f), TrolwardKind.Gradener);
            FarmPlot bed = Plot("BCT_GardenBed", new Vector3(-608f, 0f, 300f), 1);
            PlayerLoop.Run(25f, 0.25f);
            bed.GetPlotCounts(out int empty, out int growing, out int ripe);
            Assert.Equal((0, 9, 0), (empty, growing, ripe));   // picked bushes wait to regrow, none planted over
            Assert.Equal(9, box.CountItems("$item_raspberries"));
        }
        finally { Clear(); }
    }

    [Fact]
    public void Plot_crops_grow_in_any_biome_with_grow_space_and_config_opens_biomes_and_greenhouses()
    {
        // The current override is kept so it can be chained below and put back in finally.
        var biomes = WorldGenerator.BiomeOverride;
        try
        {
            // Past x = 1500 is Mountain, so the plot at 2000 and the sapling at 2020 both lie in
            // Mountain.
            WorldGenerator.BiomeOverride = p => p.x > 1500f ? Heightmap.Biome.Mountain : biomes != null ? biomes(p) : Heightmap.Biome.Meadows;
            FarmPlot plot = TestWorld.Place("BCT_FarmPlot4x4", new Vector3(2000f, 0f, 300f)).GetComponent<FarmPlot>();
            GameObject onPlot = Planted(plot.GetSlotWorldPosition(4));   // touches the plot's own collider
            GameObject roofed = Planted(plot.GetSlotWorldPosition(0));
            // The floor 2 units above slot 0 puts that sapling under a roof.
            TestWorld.Place("wood_floor", plot.GetSlotWorldPosition(0) + Vector3.up * 2f);
            // 20 units away, off the plot and its grow space.
            GameObject offPlot = Planted(new Vector3(2020f, 0f, 300f));
            PlayerLoop.Run(260f, 0.25f);
            // == null holds once the sapling object is destroyed, i.e. it grew into the pickable
            // checked next.
            Assert.True(onPlot == null);
            Assert.Contains(Object.FindObjectsOfType<Pickable>(), p => Vector3.Distance(p.transform.position, plot.GetSlotWorldPosition(4)) < 0.1f);
            Assert.Equal(Plant.Status.WrongBiome, offPlot.GetComponent<Plant>().GetStatus());
            Assert.Equal(Plant.Status.NoSun, roofed.GetComponent<Plant>().GetStatus());

            BlueCollarTrollsPlugin.AllowAllBiomes.Value = true;
            BlueCollarTrollsPlugin.AllowGreenhouses.Value = true;
            // With both settings on, the wrong-biome and roofed saplings must grow within 12 s.
            PlayerLoop.Run(12f, 0.25f);
            Assert.True(offPlot == null && roofed == null);
        }
        finally
        {
            // Settings and biome override go back even on failure; the other tests rely on the
            // defaults.
            BlueCollarTrollsPlugin.AllowAllBiomes.Value = false;
            BlueCollarTrollsPlugin.AllowGreenhouses.Value = false;
            WorldGenerator.BiomeOverride = biomes;
            Clear();
        }
    }
}
