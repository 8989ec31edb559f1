// Stand-in for the ELVOTIA Hub mod's shared hall window (the mod is not available here):
// other mods register tabs by reflection (see src/MyMods/HallClient.cs); the hub draws the open one.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ELVOTIAHub
{
    public static class HallBoard
    {
        private sealed class Tab
        {
            public string Id, Title;
            public int Order;
            public Action<Rect> Draw;
        }

        private static List<Tab> s_tabs = new();
        private static string s_open;
        private static bool s_yield;
        private static int s_holdFrame = -1;

        public static bool Ready { get; private set; }
        public static bool IsOpen => s_open != null;

        internal static void Setup() => Ready = true;

        public static void Register(string id, string title, int order, Action<Rect> draw)
        {
            s_tabs = s_tabs.Where(t => !Same(t.Id, id)).Append(new Tab { Id = id, Title = title, Order = order, Draw = draw })
                .OrderBy(t => t.Order).ToList();
        }

        public static bool Open(string id)
        {
            Tab tab = s_tabs.FirstOrDefault(t => Same(t.Id, id));
            if (tab == null) return false;
            s_open = tab.Id;
            return true;
        }

        public static void Close() => s_open = null;
        public static bool IsHosting(string id) => s_open != null && Same(s_open, id);

        // While yielded another mod's screen has keyboard and mouse: the window is neither drawn nor closed by Escape.
        public static void SetYield(bool yieldScreen) => s_yield = yieldScreen;

        // Escape this frame belongs to a game screen opening on it, not to the window.
        public static void HoldEscape() => s_holdFrame = Time.frameCount;

        internal static void OnEscape()
        {
            if (IsOpen && !s_yield && s_holdFrame != Time.frameCount) Close();
        }

        // The window: title box, one button per tab, then the open tab draws its body.
        internal static void DrawWindow()
        {
            if (!IsOpen || s_yield) return;
            float w = Mathf.Min(960f, Screen.width - 40f), h = Mathf.Min(640f, Screen.height - 40f);
            Rect win = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(win, "ELVOTIA Hub");
            for (int i = 0; i < s_tabs.Count; i++)
                if (GUI.Button(new Rect(win.x + 10f + i * 130f, win.y + 28f, 120f, 26f), s_tabs[i].Title)) s_open = s_tabs[i].Id;
            Tab open = s_tabs.FirstOrDefault(t => Same(t.Id, s_open));
            open?.Draw(new Rect(win.x + 10f, win.y + 64f, w - 20f, h - 74f));
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    [BepInPlugin("com.dfghub.dfghub", "ELVOTIA Hub", "1.0.0")]
    public class HubPlugin : BaseUnityPlugin
    {
        private void Awake() => HallBoard.Setup();

        // Late, so any Update this frame could HoldEscape first.
        private void LateUpdate()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) HallBoard.OnEscape();
        }

        private void OnGUI() => HallBoard.DrawWindow();
    }
}
