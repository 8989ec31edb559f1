using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class ModelTests
{
    public ModelTests() { TestWorld.Ensure(); }

    private static T Near<T>(Vector3 at) where T : Component =>
        Object.FindObjectsOfType<T>().Single(c => Vector3.Distance(c.transform.position, at) < 15f);

    // The GLB model is the object's only enabled renderer: the hider kept it and hid the vanilla ones.
    private static void AssertOnlyModelShows(GameObject worker, string model)
    {
        UnionRepHider hider = worker.GetComponent<UnionRepHider>();
        Assert.Equal(model, hider.Keep.name);
        Renderer[] all = worker.GetComponentsInChildren<Renderer>(true);
        Assert.Contains(all, r => r != hider.Keep && !r.enabled);
        Assert.Equal(new[] { hider.Keep }, all.Where(r => r.enabled));
    }

    private static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 0.005f, expected + " != " + actual);

    [Fact]
    public void Placed_hall_its_rep_and_its_lumber_worker_wear_their_models_and_the_hall_its_icon()
    {
        Vector3 at = new Vector3(-1900f, 0f, 300f);
        try
        {
            GameObject hall = TestWorld.Place("BCT_UnionHall", at);
            PlayerLoop.Run(2f);

            // One hall model (Awake and Start both attach), shown in place of the vanilla ward.
            Transform visual = hall.transform.Find("UnionHallVisual");
            Assert.Single(hall.GetComponentsInChildren<Transform>(true), t => t.name == "UnionHallVisual");
            Assert.NotEmpty(visual.GetComponent<MeshFilter>().sharedMesh.vertices);
            Assert.Equal(new[] { visual.GetComponent<MeshRenderer>() }, hall.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled));

            // The rep plays its idle clip on the union_rep mesh.
            UnionRepPlayer rep = Near<UnionRepPlayer>(at);
            Mesh mesh = rep.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("union_rep", mesh.name);
            Vector3[] before = mesh.vertices;
            PlayerLoop.Run(0.3f);
            Assert.NotEqual(before, mesh.vertices);
            AssertOnlyModelShows(rep.transform.parent.gameObject, "UnionRepModel");

            // The hall's first seat is a Lumber worker in TreeTroll.glb.
            LumberPlayer lumber = Near<LumberPlayer>(at);
            Assert.Equal("TreeTroll", lumber.GetComponent<MeshFilter>().sharedMesh.name);
            AssertOnlyModelShows(lumber.transform.parent.gameObject, "LumberModel");

            // The Hammer shows the hall with union_hall_icon.png.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Texture2D icon = hammer.m_pieces.Single(p => p.name == "BCT_UnionHall").GetComponent<Piece>().m_icon.texture;
            var file = new Texture2D(2, 2);
            Assert.True(ImageConversion.LoadImage(file, File.ReadAllBytes(Path.Combine(BlueCollarTrollsPlugin.PluginDirectory, "icons", "union_hall_icon.png"))));
            Assert.Equal((file.width, file.height), (icon.width, icon.height));
            Assert.All(Enumerable.Range(0, file.width * file.height), i => Assert.Equal(file.GetPixel(i % file.width, i / file.width), icon.GetPixel(i % file.width, i / file.width)));
        }
        finally { TestWorld.Clear(); }
    }

    [Fact]
    public void Farm_plots_take_their_soil_height_from_farm_plot_obj()
    {
        Vector3 at = new Vector3(-1950f, 0f, 300f);
        try
        {
            // farm_plot.obj's soil gives slots at 0.27 m, not the built-in plot's 0.35 m.
            GameObject small = TestWorld.Place("BCT_FarmPlot4x4", at);
            GameObject large = TestWorld.Place("BCT_FarmPlot8x8", at + new Vector3(20f, 0f, 0f));
            PlayerLoop.Run(0.5f);
            Assert.NotNull(small.transform.Find("Visual/CustomModel"));
            AssertNear(new Vector3(-1.2f, 0.27f, -1.2f), small.GetComponent<FarmPlot>().GetSlotWorldPosition(0) - at);

            // No 8x8 model ships: the 4x4 one is stretched flat to 8x8, soil height kept.
            Assert.Equal(new Vector3(2f, 1f, 2f), large.transform.Find("Visual/CustomModel").localScale);
            AssertNear(new Vector3(17f, 0.27f, -3f), large.GetComponent<FarmPlot>().GetSlotWorldPosition(0) - at);
        }
        finally { TestWorld.Clear(); }
    }
}
