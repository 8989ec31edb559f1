// Stand-in for the BepInEx mod loader's plug-in base, attributes and paths (BepInEx not available here).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and version are dropped in this stub; BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored here, while BepInEx stores them.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    // Folders of the loader; the host chooses them. Defaults follow the game-root layout.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
    }
}
