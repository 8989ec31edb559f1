using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class WebDashboardTests : IDisposable
{
    /// <summary>
    /// One client is shared by all tests, so a new socket pool is not opened per request.
    /// </summary>
    private static readonly HttpClient s_client = new HttpClient();

    public WebDashboardTests() { TestWorld.Ensure(); }

    public void Dispose() { TestWorld.Clear(); }

    // Frames keep running while the request is in flight: the plug-in's Update answers Ask.
    private static (int code, string body, string type) Http(string method, string path, string body = null)
    {
        // The web server listens only on the loopback address, at the port the test world chose.
        var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + TestWorld.WebPort + path);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        Task<HttpResponseMessage> sent = s_client.SendAsync(request);
        while (!sent.IsCompleted) PlayerLoop.Frame();
        HttpResponseMessage response = sent.Result;
        PlayerLoop.Frame();   // posted changes run on the next Update
        // Returns the status code, the body text and the bare media type, which is null when the
        // response sends no content type.
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result, response.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// Single throws unless exactly one contract is listed, so each calling test must have only one
    /// hall in the world.
    /// </summary>
    private static JObject Contract() => (JObject)JObject.Parse(Http("GET", "/contracts").body)["contracts"].Single();

    [Fact]
    public void Page_at_root_has_the_nav_strip_and_no_placeholder_left()
    {
        var (code, body, type) = Http("GET", "/");
        Assert.Equal(200, code);
        Assert.Equal("text/html", type);
        // The shared nav strip's style and its "trolls" tab must be spliced into the page.
        Assert.Contains(MyMods.Web.WebNav.Style, body);
        Assert.Contains(MyMods.Web.WebNav.Html("trolls"), body);
        Assert.Contains("fetch(url)", body);
        // No "{{" may remain, meaning every template placeholder was filled.
        Assert.DoesNotContain("{{", body);
        Assert.Equal(404, Http("GET", "/nope").code);
    }

    [Fact]
    public void Contracts_list_a_hall_whose_job_and_rep_placement_are_set_over_http()
    {
        GameObject hall = TestWorld.Place("BCT_UnionHall", new Vector3(600f, 0f, 0f));
        PlayerLoop.Run(1f, 0.25f);
        JObject c = Contract();
        Assert.Equal("Union Hall", (string)c["WardName"]);
        Assert.Equal(UnityEngine.Object.FindObjectsOfType<TrollWorkerInteract>().Single().GetHoverName(), (string)c["WorkerName"]);
        Assert.Equal(0, (int)c["Kind"]);
        // No food has been given, so the new hall reports itself as hungry.
        Assert.Equal("HUNGRY - FEED ME", (string)c["StatusText"]);

        int id = (int)c["WardId"];
        // Job index 1 is Mining, as the KindIndex check below confirms.
        Assert.Equal(200, Http("POST", "/ward/set_job", "{\"wardId\":" + id + ",\"jobIndex\":1}").code);
        c = Contract();
        Assert.Equal(1, (int)c["Kind"]);
        Assert.Equal(TrolwardKind.Mining, (TrolwardKind)hall.GetComponent<Trolward>().KindIndex);

        // The rep moves by the offsets (hall unrotated) and the placement is stored for this hall.
        Http("POST", "/ward/rep_placement", "{\"wardId\":" + id + ",\"x\":1.5,\"y\":0.5,\"z\":-2,\"rot\":450}");
        PlayerLoop.Run(0.5f, 0.25f);
        Transform rep = UnityEngine.Object.FindObjectsOfType<TrolwardRep>().Single().transform;
        // With the hall unrotated at (600, 0, 0), the rep lands at the hall's position plus the
        // offsets: (601.5, 0.5, -2).
        Assert.True(Vector3.Distance(new Vector3(601.5f, 0.5f, -2f), rep.position) < 0.01f);
        Assert.Equal(90f, (float)Contract()["RepRotation"], 3);
        string uid = hall.GetComponent<ZNetView>().GetZDO().m_uid.ToString();
        // The placement is saved as a line holding "r", the hall's ZDO uid, the three offsets and
        // the wrapped rotation.
        Assert.Contains("r " + uid + " 1.5 0.5 -2 90", File.ReadAllLines(Path.Combine(Paths.ConfigPath, "bluecollar_collectors.txt")));
    }

    [Fact]
    public void Hud_save_clamps_the_scale_and_state_reads_it_back_and_save_wants_post()
    {
        float before = BlueCollarTrollsPlugin.HudScale.Value;
        try
        {
            Assert.Equal(200, Http("POST", "/hud/save", "{\"scale\": 5}").code);
            // A scale of 5 comes back as 1.8, so the save clamped it.
            Assert.Equal(1.8f, (float)JObject.Parse(Http("GET", "/hud/state").body)["scale"], 3);
            // /hud/save accepts only POST; a GET gets 405.
            Assert.Equal(405, Http("GET", "/hud/save").code);
        }
        finally { BlueCollarTrollsPlugin.HudScale.Value = before; }
    }

    [Fact]
    public void Apply_writes_edited_lines_and_audio_serves_only_clips_in_the_audio_folder()
    {
        string dir = TrollLines.AudioDir, original = Http("GET", "/lines").body;
        // The three files are a valid clip name, a clip with the wrong extension, and a WAV placed
        // outside the audio folder.
        string[] made = { Path.Combine(dir, "bct_web.wav"), Path.Combine(dir, "bct_web.txt"), Path.Combine(dir, "..", "bct_up.wav") };
        // The body only needs to start with "RIFF"; the server sends the file's bytes as they are.
        foreach (string f in made) File.WriteAllText(f, "RIFF clip bytes");
        try
        {
            var data = JsonConvert.DeserializeObject<TrollLinesData>(original);
            data.Lumber[0] = new TrollLine { Text = "Edited over the web", AudioFile = "bct_web.wav" };
            Assert.Equal(200, Http("POST", "/apply", JsonConvert.SerializeObject(data)).code);
            var saved = JsonConvert.DeserializeObject<TrollLinesData>(File.ReadAllText(Path.Combine(dir, "..", "troll_lines.json")));
            Assert.Equal("Edited over the web", saved.Lumber[0].Text);
            Assert.Equal("bct_web.wav", JsonConvert.DeserializeObject<TrollLinesData>(Http("GET", "/lines").body).Lumber[0].AudioFile);
            // An empty body is rejected with 400.
            Assert.Equal(400, Http("POST", "/apply", "").code);

            Assert.Contains("bct_web.wav", JsonConvert.DeserializeObject<string[]>(Http("GET", "/clips").body));
            var (code, body, type) = Http("GET", "/audio?file=bct_web.wav");
            Assert.Equal((200, "RIFF clip bytes", "audio/wav"), (code, body, type));
            // A path that climbs out of the audio folder gets 404, whether the slash is plain or
            // URL-encoded.
            Assert.Equal(404, Http("GET", "/audio?file=../bct_up.wav").code);
            Assert.Equal(404, Http("GET", "/audio?file=..%2Fbct_up.wav").code);
            // Only WAV files are served; the .txt file in the same folder also gets 404.
            Assert.Equal(404, Http("GET", "/audio?file=bct_web.txt").code);
        }
        finally
        {
            // The original lines are posted back so troll_lines.json is restored before the files
            // are deleted.
            Http("POST", "/apply", original);
            foreach (string f in made) File.Delete(f);
        }
    }

    [Fact]
    public void Ward_actions_seat_the_best_axe_hand_it_back_promote_up_to_tier_3_and_toggle_the_hud()
    {
        Player player = Player.m_localPlayer;
        bool visible = BlueCollarTrollsPlugin.HudVisible.Value;
        try
        {
            GameObject hall = TestWorld.Place("BCT_UnionHall", new Vector3(900f, 0f, 0f));
            Inventory box = hall.GetComponent<Container>().GetInventory();
            foreach (string tool in new[] { "AxeStone", "AxeBronze", "PickaxeBronze" }) box.AddItem(ZNetScene.instance.GetPrefab(tool), 1);
            // Here the ward id is the Trolward component's instance id, which is the WardId the
            // contract reports.
            string ward = "{\"wardId\":" + hall.GetComponent<Trolward>().GetInstanceID() + "}";
            Assert.Equal(200, Http("POST", "/ward/equip_best", ward).code);
            JObject c = Contract();
            Assert.True((bool)c["HasTool"]);
            // Of the stone and bronze axes, the bronze one is seated, at tier 2. The pickaxe is
            // not chosen for this lumber hall.
            Assert.Equal(2, (int)c["EquippedToolTier"]);
            Assert.Equal("0", box.GetAllItems().Single(i => i.m_shared.m_name == "$item_axe_bronze").m_customData["BCT_seat"]);

            Assert.Equal(405, Http("GET", "/ward/unequip_tool").code);
            Assert.Equal(400, Http("POST", "/ward/unequip_tool", "").code);
            // GET gets 405 and an empty body gets 400; only a POST naming the ward unequips.
            Assert.Equal(200, Http("POST", "/ward/unequip_tool", ward).code);
            c = Contract();
            Assert.Equal((false, "None"), ((bool)c["HasTool"], (string)c["EquippedToolName"]));
            Assert.DoesNotContain(box.GetAllItems(), i => i.m_shared.m_name == "$item_axe_bronze");
            ItemDrop.ItemData back = player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_axe_bronze");
            player.GetInventory().RemoveItem(back);
            // The axe handed back to the player no longer carries a seat mark.
            Assert.False(back.m_customData.ContainsKey("BCT_seat"));
            Assert.StartsWith("Retrieved ", player.Messages.Last());
            // Once a tool has been taken, "Equip best" still seats the best one left in the chest.
            Http("POST", "/ward/equip_best", ward);
            // With the bronze axe gone, equip_best falls back to the stone axe in the chest.
            Assert.Same(box.GetAllItems().Single(i => i.m_shared.m_name == "$item_axe_stone"), hall.GetComponent<Trolward>().EquippedTool);

            // Free over the web, one tier a call, capped at 3.
            Assert.Equal(405, Http("GET", "/ward/promote").code);
            Assert.Equal(1, (int)Contract()["Level"]);
            for (int i = 0; i < 3; i++) Http("POST", "/ward/promote", ward);
            // Starting at level 1, three promote calls leave the level at 3: one tier per call,
            // stopped at the cap.
            Assert.Equal(3, (int)Contract()["Level"]);

            // Unlike /hud/save, /hud/toggle answers a GET.
            Http("GET", "/hud/toggle");
            Assert.Equal(!visible, (bool)JObject.Parse(Http("GET", "/hud/state").body)["visible"]);
        }
        finally
        {
            // The HUD visibility is restored because the toggle above changed the config value.
            BlueCollarTrollsPlugin.HudVisible.Value = visible;
        }
    }

    [Fact]
    public void Collector_is_listed_and_apply_changes_its_look_remembers_it_and_refuses_bad_bodies()
    {
        GameObject stake = TestWorld.Place("BCT_CollectorStake", new Vector3(1100f, 0f, 0f));
        try
        {
            PlayerLoop.Run(1f, 0.25f);
            string id = stake.GetComponent<ZNetView>().GetZDO().m_uid.ToString();
            JObject c = (JObject)JObject.Parse(Http("GET", "/collector").body)["collectors"].Single();
            Assert.Equal((id, stake.GetComponent<Sign>().GetHoverName()), ((string)c["id"], (string)c["name"]));

            var (code, body, _) = Http("POST", "/collector/apply", "{\"id\":\"" + id + "\",\"face\":270,\"scale\":3,\"sit\":1.5}");
            Assert.Equal((200, "{\"ok\":true}"), (code, body));
            c = (JObject)JObject.Parse(Http("GET", "/collector").body)["collectors"].Single();
            // The stored values come back changed: face 270 wraps to -90 and scale 3 is clamped to
            // 2.5. Sit 1.5 is kept as sent.
            Assert.Equal((-90f, 2.5f, 1.5f), ((float)c["face"], (float)c["scale"], (float)c["sit"]));
            // The collector's look is saved as a line holding "c", its uid, face, scale and sit.
            Assert.Contains("c " + id + " -90 2.5 1.5", File.ReadAllLines(Path.Combine(Paths.ConfigPath, "bluecollar_collectors.txt")));

            // A well-formed request for an unknown id still gets 200, but with ok set to false.
            Assert.Equal((200, "{\"ok\":false}"), Take2(Http("POST", "/collector/apply", "{\"id\":\"1:2\",\"face\":10}")));
            // A body that is not JSON gets 400.
            Assert.Equal((400, "{\"ok\":false}"), Take2(Http("POST", "/collector/apply", "not json")));
        }
        finally
        {
            stake.GetComponent<ZNetView>().Destroy();   // the hammer's remove takes the hold along
        }
    }

    /// <summary>
    /// Drops the content type so a response can be compared as a (code, body) pair.
    /// </summary>
    private static (int, string) Take2((int code, string body, string type) r) => (r.code, r.body);
}
