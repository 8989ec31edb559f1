// One loaded world per test process, as the game has one: the plug-in keeps static state.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BlueCollarTrolls;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlueCollarTrolls.Tests;

internal static class TestWorld
{
    /// <summary>
    /// xUnit builds a test class per test, and every constructor calls Ensure; this flag makes the
    /// world start only once.
    /// </summary>
    private static bool s_started;
    private static readonly List<GameObject> s_placed = new List<GameObject>();

    // Config written before the plug-in loads, so its clamps and migrations have something to do;
    // the dashboard gets a free port so test runs and a running host don't collide.
    internal static readonly int WebPort = FreePort();
    /// <summary>
    /// TrollScale 5 and Range 30 are values the load changes; PluginLoadTests expects 1 and 60.
    /// </summary>
    internal static string PresetConfig => "[General]\nTrollScale = 5\nWebPort = " + WebPort + "\n\n[Sorting]\nRange = 30\n";

    private static int FreePort()
    {
        // Port 0 lets the OS choose. The listener stops at once so the plug-in can bind that port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string ConfigFile => Path.Combine(Paths.ConfigPath, BlueCollarTrollsPlugin.PluginGUID + ".cfg");

    public static void Ensure()
    {
        if (s_started) return;
        s_started = true;
        // The folder is per process and deleted first, so nothing carries over from an earlier run
        // with the same process id.
        string folder = Path.Combine(Path.GetTempPath(), "bct-tests-" + Environment.ProcessId);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // The callback writes the config before the plug-in reads it.
        Host.World.Start(folder, () => File.WriteAllText(ConfigFile, PresetConfig));
        PlayerLoop.Run(2f);
    }

    public static GameObject Place(string prefab, Vector3 position)
    {
        Ensure();
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        Assert.NotNull(source);
        GameObject go = UnityEngine.Object.Instantiate(source, position, Quaternion.identity);
        // Recorded so Clear can remove it.
        s_placed.Add(go);
        return go;
    }

    // A Union Hall with food and the given items in its dues chest.
    public static Inventory Hall(Vector3 at, out Trolward ward, params string[] items)
    {
        GameObject hall = Place("BCT_UnionHall", at);
        ward = hall.GetComponent<Trolward>();
        Inventory box = hall.GetComponent<Container>().GetInventory();
        box.AddItem(ZNetScene.instance.GetPrefab("CookedMeat"), 5);
        foreach (string item in items) box.AddItem(ZNetScene.instance.GetPrefab(item), 1);
        return box;
    }

    // What the log (Jotunn's and the engine's, both on the console) says while the action runs.
    public static string Logged(Action action)
    {
        // Both streams are restored in finally. If the action throws, the exception propagates and
        // the captured log is lost.
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var log = new StringWriter();
        Console.SetOut(log);
        Console.SetError(log);
        try { action(); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
        return log.ToString();
    }

    // Removes what the last test placed and the drops lying around.
    public static void Clear()
    {
        foreach (GameObject go in s_placed)
        {
            // Skips objects a test already destroyed, since they compare equal to null.
            if (go != null) ZNetScene.instance.Destroy(go);
        }
        s_placed.Clear();
        // Destroys every drop in the scene, including ones no test placed.
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
        {
            ZNetScene.instance.Destroy(drop.gameObject);
        }
        // One frame so the destroys take effect before the next test.
        PlayerLoop.Frame();
    }
}
