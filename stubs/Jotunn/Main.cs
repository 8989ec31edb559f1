// Stand-in for the Jotunn modding library's entry point and logger (Jotunn not available here).
using System;
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static bool GameUp { get; private set; }

        // Stand-in only: the host calls this once the game's ZNetScene and ObjectDB are up,
        // where Jotunn hooks the game's own start-up.
        public static void GameReady()
        {
            PrefabManager.VanillaPrefabsAvailable();
            GameUp = true;
            int prefabs = PrefabManager.Instance.AddAllToScene();
            int items = ItemManager.Instance.AddAllToObjectDB();
            int pieces = PieceManager.Instance.RegisterAll();
            Logger.LogInfo($"Added {prefabs} custom prefabs, {items} items and {pieces} pieces to the game");
            PieceManager.PiecesRegistered();
        }

        // Each handler on its own, so one failing mod does not stop the others.
        internal static void SafeInvoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { Logger.LogWarning($"Exception thrown at event {name} in {handler.Method.DeclaringType}.{handler.Method.Name}:\n{ex}"); }
            }
        }
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":Jotunn] " + data);
    }
}

// src has `using Jotunn.Utils;` and `using Jotunn.Extensions;` but calls nothing from them;
// a namespace exists only while it holds a type.
namespace Jotunn.Utils
{
    internal static class NamespaceAnchor { }
}

namespace Jotunn.Extensions
{
    internal static class NamespaceAnchor { }
}
