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
        Assert.Equal(1f, BlueCollarTrollsPlugin.TrollScale.Value);
        Assert.Equal(60f, BlueCollarTrollsPlugin.Settings[3].Range.Value);
        string saved = File.ReadAllText(TestWorld.ConfigFile);
        Assert.Contains("Range = 60", saved);
        Assert.Contains("TrollScale = 1", saved);

        // KinematicLinearVelocityPatch: a body held by an anchor ignores velocity writes.
        var go = new GameObject("anchored");
        Rigidbody body = go.AddComponent<Rigidbody>();
        KinematicVelocityAnchor.Attach(body);
        body.linearVelocity = new Vector3(3f, 0f, 0f);
        Assert.Equal(Vector3.zero, body.linearVelocity);
        Object.Destroy(go);
    }
}
