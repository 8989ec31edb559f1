/*
 * Tests for the mod's models and icon. Glb reads a shipped GLB file, lets a callback edit its JSON
 * and BIN chunk, and writes a valid GLB container again. AddView appends bytes to the BIN chunk as
 * a new buffer view, which lets a test feed the loaders shapes other exporters produce. Other
 * tests place a hall and farm plots, then check which renderers show, that the rep's mesh
 * animates, that the hammer icon matches the PNG pixel for pixel, and where plot slots land.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class ModelTests
{
    public ModelTests() { TestWorld.Ensure(); }

    /// <summary>
    /// Single throws unless exactly one component of the type lies within 15 m, so each test places
    /// its objects far from the others.
    /// </summary>
    private static T Near<T>(Vector3 at) where T : Component =>
        Object.FindObjectsOfType<T>().Single(c => Vector3.Distance(c.transform.position, at) < 15f);

    // The GLB model is the object's only enabled renderer: the hider kept it and hid the vanilla ones.
    private static void AssertOnlyModelShows(GameObject worker, string model)
    {
        UnionRepHider hider = worker.GetComponent<UnionRepHider>();
        Assert.Equal(model, hider.Keep.name);
        Renderer[] all = worker.GetComponentsInChildren<Renderer>(true);
        // At least one other renderer is disabled, which shows the hider actually hid something.
        Assert.Contains(all, r => r != hider.Keep && !r.enabled);
        // The enabled renderers, in order, must be exactly the kept model.
        Assert.Equal(new[] { hider.Keep }, all.Where(r => r.enabled));
    }

    // A shipped GLB as another exporter writes it: its JSON edited, data appended to its BIN chunk.
    private static byte[] Glb(string file, Action<JObject, List<byte>> edit)
    {
        byte[] src = File.ReadAllBytes(Path.Combine(BlueCollarTrollsPlugin.PluginDirectory, "models", file));
        // The GLB header is 12 bytes and is followed by the JSON chunk's 4-byte length and 4-byte
        // type, so the JSON length sits at byte 12.
        int jsonLen = BitConverter.ToInt32(src, 12);
        // The JSON text begins at byte 20, right after its chunk header.
        JObject json = JObject.Parse(Encoding.UTF8.GetString(src, 20, jsonLen));
        // The BIN chunk header follows the JSON: its length is at 20 + jsonLen, its type at 24 +
        // jsonLen, and its data at 28 + jsonLen.
        var bin = src.Skip(28 + jsonLen).Take(BitConverter.ToInt32(src, 20 + jsonLen)).ToList();
        edit(json, bin);
        byte[] text = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
        // glTF requires 4-byte chunk alignment, so the JSON is padded with spaces. For example, a
        // length of 1001 gets (4 − 1) % 4 = 3 spaces, while 1000 gets (4 − 0) % 4 = 0.
        text = text.Concat(Enumerable.Repeat((byte)' ', (4 - text.Length % 4) % 4)).ToArray();
        // The BIN chunk is padded to a multiple of 4 the same way, but with zero bytes.
        bin.AddRange(new byte[(4 - bin.Count % 4) % 4]);
        // Keeps the original magic and version, the first 8 bytes.
        var glb = new List<byte>(src.Take(8));
        // The total length is the 12-byte header plus two 8-byte chunk headers (28 bytes) plus
        // both chunk bodies.
        glb.AddRange(BitConverter.GetBytes(28 + text.Length + bin.Count));
        glb.AddRange(BitConverter.GetBytes(text.Length));
        // Reuses the JSON chunk type from the source at bytes 16–19.
        glb.AddRange(src.Skip(16).Take(4));
        glb.AddRange(text);
        glb.AddRange(BitConverter.GetBytes(bin.Count));
        // Reuses the BIN chunk type from the source, 4 bytes after its length field.
        glb.AddRange(src.Skip(24 + jsonLen).Take(4));
        glb.AddRange(bin);
        return glb.ToArray();
    }

    // Appends data to the BIN chunk as a new buffer view and returns its index.
    private static int AddView(JObject json, List<byte> bin, IEnumerable<byte> data)
    {
        var views = (JArray)json["bufferViews"];
        // The new view starts wherever the BIN data currently ends, with no alignment padding
        // before it.
        int start = bin.Count;
        bin.AddRange(data);
        views.Add(new JObject { ["buffer"] = 0, ["byteOffset"] = start, ["byteLength"] = bin.Count - start });
        return views.Count - 1;
    }

    [Fact]
    public void A_glb_buffer_view_without_its_optional_byte_offset_reads_from_zero()
    {
        // An unedited round trip through Glb gives the reference mesh.
        Assert.True(UnionHallModel.TryLoadFirstMesh(Glb("ClaimStake.glb", (_, _) => { }), out Mesh expected, out _));
        // Drops byteOffset from the first buffer view, so the loader has to fall back to offset 0
        // to match the reference.
        byte[] file = Glb("ClaimStake.glb", (json, _) => ((JObject)json["bufferViews"][0]).Remove("byteOffset"));
        Assert.True(UnionHallModel.TryLoadFirstMesh(file, out Mesh mesh, out _));
        Assert.Equal(expected.vertices, mesh.vertices);
    }

    [Fact]
    public void Skinned_models_read_16_bit_joint_indices_as_well_as_8_bit_ones()
    {
        // union_rep.glb bound to two joints, Spine and LeftForeArm; every vertex follows the forearm (joint 1).
        Func<bool, byte[]> variant = wide => Glb("union_rep.glb", (json, bin) =>
        {
            json["skins"][0]["joints"] = new JArray(1, 2);
            // One 4×4 identity matrix, 16 floats; two copies make 128 bytes, one per joint.
            float[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            json["accessors"][6]["bufferView"] = AddView(json, bin, identity.Concat(identity).SelectMany(BitConverter.GetBytes));
            json["accessors"][6]["count"] = 2;
            // Each of the 24 vertices gets joint indices (1, 0, 0, 0), 4 bytes per vertex.
            IEnumerable<byte> joints = Enumerable.Repeat(new byte[] { 1, 0, 0, 0 }, 24).SelectMany(j => j);
            // The wide variant turns each byte into a 2-byte ushort, giving 192 bytes.
            if (wide) joints = joints.SelectMany(j => BitConverter.GetBytes((ushort)j));
            json["accessors"][3]["bufferView"] = AddView(json, bin, joints);
            // 5123 and 5121 are glTF's unsigned short and unsigned byte component types.
            json["accessors"][3]["componentType"] = wide ? 5123 : 5121;
        });
        UnionRepModel.Clip narrow = UnionRepModel.Clip.Load(variant(false)), wide = UnionRepModel.Clip.Load(variant(true));
        Vector3[] a = new Vector3[narrow.VertCount], b = new Vector3[wide.VertCount], n = new Vector3[narrow.VertCount];
        // Both clips are skinned at the same time into separate position arrays, sharing one
        // normals buffer.
        narrow.Skin(0.5f, a, n, true);
        wide.Skin(0.5f, b, n, true);
        // Equal positions show that both index widths pick the same joint.
        Assert.Equal(a, b);
    }

    /// <summary>
    /// 5 mm tolerance for float positions.
    /// </summary>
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
            // The only enabled renderer on the hall is the visual's MeshRenderer.
            Assert.Equal(new[] { visual.GetComponent<MeshRenderer>() }, hall.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled));

            // The rep plays its idle clip on the union_rep mesh.
            UnionRepPlayer rep = Near<UnionRepPlayer>(at);
            Mesh mesh = rep.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("union_rep", mesh.name);
            // Unity's mesh.vertices returns a copy, so before keeps the pose at this moment for
            // the comparison.
            Vector3[] before = mesh.vertices;
            PlayerLoop.Run(0.3f);
            // After 0.3 s the vertices have moved, which shows the clip keeps rewriting the mesh.
            Assert.NotEqual(before, mesh.vertices);
            // The hider sits on the rep's parent object, not on the object with the player.
            AssertOnlyModelShows(rep.transform.parent.gameObject, "UnionRepModel");

            // The hall's first seat is a Lumber worker in TreeTroll.glb.
            LumberPlayer lumber = Near<LumberPlayer>(at);
            Assert.Equal("TreeTroll", lumber.GetComponent<MeshFilter>().sharedMesh.name);
            AssertOnlyModelShows(lumber.transform.parent.gameObject, "LumberModel");

            // The Hammer shows the hall with union_hall_icon.png.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Texture2D icon = hammer.m_pieces.Single(p => p.name == "BCT_UnionHall").GetComponent<Piece>().m_icon.texture;
            // A 2×2 placeholder; LoadImage resizes it to the PNG's own size.
            var file = new Texture2D(2, 2);
            Assert.True(ImageConversion.LoadImage(file, File.ReadAllBytes(Path.Combine(BlueCollarTrollsPlugin.PluginDirectory, "icons", "union_hall_icon.png"))));
            Assert.Equal((file.width, file.height), (icon.width, icon.height));
            // Index i maps to pixel (i % width, i / width). For example, with width 64, i = 130
            // gives (2, 2).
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
            // Slot 0 is offset (−1.2, 0.27, −1.2) from the plot's origin.
            AssertNear(new Vector3(-1.2f, 0.27f, -1.2f), small.GetComponent<FarmPlot>().GetSlotWorldPosition(0) - at);

            // No 8x8 model ships: the 4x4 one is stretched flat to 8x8, soil height kept.
            Assert.Equal(new Vector3(2f, 1f, 2f), large.transform.Find("Visual/CustomModel").localScale);
            // The large plot stands 20 m east, so its slot 0 at (−3, 0.27, −3) from its own origin
            // is (17, 0.27, −3) from at.
            AssertNear(new Vector3(17f, 0.27f, -3f), large.GetComponent<FarmPlot>().GetSlotWorldPosition(0) - at);
        }
        finally { TestWorld.Clear(); }
    }
}
