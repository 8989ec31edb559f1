// The loader's and the game's part, kept in one place for the host and the tests:
// folders as BepInEx lays them out, the hub and the plug-in on a loader object,
// then the game's start-up and Jotunn's events.
using System;
using System.IO;
using BepInEx;
using BlueCollarTrolls;
using UnityEngine;

namespace Host;

public static class World
{
    public static string RunFolder { get; private set; }
    public static GameObject Loader { get; private set; }
    public static BlueCollarTrollsPlugin Plugin { get; private set; }

    // beforeLoad runs once the folders exist, before the plug-in binds its config.
    public static void Start(string runFolder, Action beforeLoad = null)
    {
        RunFolder = runFolder;
        Paths.ConfigPath = Path.Combine(runFolder, "config");
        Paths.PluginPath = Path.Combine(runFolder, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        beforeLoad?.Invoke();

        Loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(Loader);
        Loader.AddComponent<ELVOTIAHub.HubPlugin>();
        Plugin = Loader.AddComponent<BlueCollarTrollsPlugin>();

        StandInGame.Start();
        Jotunn.Main.GameReady();
        PlayerLoop.Frame();
    }
}
