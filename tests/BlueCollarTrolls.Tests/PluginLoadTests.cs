/*
 * Checks what plug-in startup leaves behind in the shared world: config values, the kinematic
 * velocity patch, the union GUI, the troll lines file, the web dashboard and a hub tab.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class PluginLoadTests
{
    public PluginLoadTests() { TestWorld.Ensure(); }

    [Fact]
    public void Awake_binds_config_with_clamps_and_migrations_and_applies_patches()
    {
        // TestWorld's preset wrote TrollScale = 5 and Sorting Range = 30, so reading 1 and 60
        // shows the load replaced both.
        Assert.Equal(1f, BlueCollarTrollsPlugin.TrollScale.Value);
        Assert.Equal(60f, BlueCollarTrollsPlugin.Settings[3].Range.Value);
        string saved = File.ReadAllText(TestWorld.ConfigFile);
        // The replaced values are also written back to the config file.
        Assert.Contains("Range = 60", saved);
        Assert.Contains("TrollScale = 1", saved);

        // KinematicLinearVelocityPatch: a body held by an anchor ignores velocity writes.
        var go = new GameObject("anchored");
        Rigidbody body = go.AddComponent<Rigidbody>();
        KinematicVelocityAnchor.Attach(body);
        // Once Attach has run, writing a velocity leaves the body at zero.
        body.linearVelocity = new Vector3(3f, 0f, 0f);
        Assert.Equal(Vector3.zero, body.linearVelocity);
        Object.Destroy(go);
    }

    [Fact]
    public void Load_attaches_union_gui_binds_hub_tabs_writes_lines_and_starts_dashboard()
    {
        Assert.NotNull(Host.World.Plugin.GetComponent<UnionGui>());
        Assert.True(File.Exists(Path.Combine(BepInEx.Paths.PluginPath, "BlueCollarTrolls", "troll_lines.json")));
        using (var http = new System.Net.Http.HttpClient())
            Assert.Contains("\"hudRange\"", http.GetStringAsync($"http://127.0.0.1:{TestWorld.WebPort}/hud/state").Result);
        try
        {
            Assert.True(ELVOTIAHub.HallBoard.Open("earl"));
            PlayerLoop.Frame();
            // The tab's text shows up only after a frame has drawn it.
            Assert.Contains("Blue Collar", PlayerLoop.Drawn);
            Assert.Contains("Earl", PlayerLoop.Drawn);
        }
        finally { ELVOTIAHub.HallBoard.Close(); }
    }
}
