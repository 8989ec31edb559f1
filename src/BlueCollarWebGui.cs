/*
 * Runs a local HTTP dashboard for the trolls on a background thread and binds one group of
 * per-kind ward settings in the config. Start opens the listener and starts Loop, which takes one
 * request at a time and hands it to Handle, which picks a handler by URL path. Every handler that
 * reads or changes troll, ward, collector, HUD or line state puts that work in a callback passed
 * to m_plugin.Ask, and only formats the HTTP reply itself. Stop clears m_running and closes the
 * listener, which ends the blocking wait in Loop and lets the thread exit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Logger = Jotunn.Logger;

namespace BlueCollarTrolls
{
    // One settings group per ward work-kind, bound under the given config section.
    internal sealed class TrolwardSettings
    {
        public readonly ConfigEntry<float> Range;
        public readonly ConfigEntry<float> Damage;
        public readonly ConfigEntry<int> ToolTier;
        public readonly ConfigEntry<float> WorkInterval;
        public readonly ConfigEntry<bool> DepositToChests;

        /// <summary>
        /// Binds five entries under one section; each argument is only the default, so a value
        /// already saved in the config file wins over it, and two callers passing the same section
        /// share the same entries.
        /// </summary>
        public TrolwardSettings(ConfigFile config, string section, float range, float damage, int toolTier, float workInterval, bool depositToChests)
        {
            Range = config.Bind(section, "Range", range, "Work range of the trolward in meters.");
            Damage = config.Bind(section, "Damage", damage, "Damage per swing (0 for kinds that do not damage).");
            ToolTier = config.Bind(section, "ToolTier", toolTier, "Tool tier of the troll's swings. Must be high enough to fell the tree / mine the rock.");
            WorkInterval = config.Bind(section, "WorkInterval", workInterval, "Seconds between swings / work actions.");
            DepositToChests = config.Bind(section, "DepositToChests", depositToChests, "Haul produced drops into the nearest chest within the ward range.");
        }
    }

    // Local web dashboard: /contracts (where every troll is and what it is doing), /hud
    // (on-screen contract HUD), /lines and /clips (troll lines + clips), /collector (collector
    // stake editor). Bound to 127.0.0.1 only.
    public class BlueCollarWebGui
    {
        private readonly BlueCollarTrollsPlugin m_plugin;
        private readonly int m_port;

        /// <summary>
        /// Created in Start and set back to null in Stop; Loop checks it on each pass.
        /// </summary>
        private HttpListener m_listener;
        private Thread m_thread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while Loop reads it on the
        /// background thread.
        /// </summary>
        private volatile bool m_running;

        public BlueCollarWebGui(BlueCollarTrollsPlugin plugin, int port)
        {
            m_plugin = plugin;
            m_port = port > 0 ? port : 8790;
        }

        public void Start()
        {
            try
            {
                m_listener = new HttpListener();
                m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
                m_listener.Start();
                m_running = true;

                // A background thread does not keep the process alive when the game exits.
                m_thread = new Thread(Loop) { IsBackground = true, Name = "BlueCollarWeb" };
                m_thread.Start();
                Logger.LogInfo("[Blue Collar Trolls] Labor dashboard & line editor at http://127.0.0.1:" + m_port + "/");
            }
            catch (Exception e)
            {
                // When the listener fails to start, no thread is created, so Loop never runs and
                // Stop only has to close whatever listener exists.
                m_running = false;
                Logger.LogWarning("[Blue Collar Trolls] Could not start the web GUI: " + e.Message);
            }
        }

        public void Stop()
        {
            // The flag is cleared before the listener closes so that when GetContext throws, Loop
            // sees the flag and does not wait again.
            m_running = false;
            try
            {
                if (m_listener != null)
                {
                    m_listener.Stop();
                    // Any exception from stopping or closing is ignored because the listener is
                    // dropped either way.
                    m_listener.Close();
                }
            }
            catch
            {
            }
            m_listener = null;
        }

        private void Loop()
        {
            // The loop ends when Stop clears the flag, the listener is nulled, or it stops
            // listening.
            while (m_running && m_listener != null && m_listener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives, and the request is handled before
                    // the next wait, so one slow handler, such as one waiting on Ask, holds up
                    // every later request.
                    HttpListenerContext context = m_listener.GetContext();
                    // Exceptions inside Handle are turned into replies there; the catch below only
                    // ends a pass, and the loop condition decides whether to wait again.
                    Handle(context);
                }
                catch
                {
                    // Stopped or aborted.
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                // AbsolutePath excludes the query string, so "/audio?file=a.wav" still matches the
                // "/audio" case.
                string path = context.Request.Url.AbsolutePath;

                switch (path)
                {
                    case "/":
                    case "/index.html":
                        WriteText(context, "text/html; charset=utf-8", Page.Html);
                        break;
                    case "/contracts":
                        ServeContracts(context);
                        break;
                    case "/hud/state":
                        ServeHudState(context);
                        break;
                    case "/hud/save":
                        SaveHudSettings(context);
                        break;
                    case "/hud/toggle":
                        ToggleHud(context);
                        break;
                    case "/ward/unequip_tool":
                        UnequipWardTool(context);
                        break;
                    case "/ward/equip_best":
                        EquipBestWardTool(context);
                        break;
                    case "/ward/rep_placement":
                        SetRepPlacement(context);
                        break;
                    case "/ward/promote":
                        PromoteWardWorker(context);
                        break;
                    case "/ward/set_job":
                        SetWardJob(context);
                        break;
                    case "/lines":
                        // Normalize runs before Data is serialized, so the editor gets the same
                        // form of the lines that Apply saves.
                        TrollLines.Normalize();
                        WriteText(context, "application/json; charset=utf-8", JsonConvert.SerializeObject(TrollLines.Data));
                        break;
                    case "/clips":
                        WriteText(context, "application/json; charset=utf-8", JsonConvert.SerializeObject(ListClips()));
                        break;
                    case "/audio":
                        ServeAudio(context);
                        break;
                    case "/apply":
                        Apply(context);
                        break;
                    case "/collector":
                        ServeCollectors(context);
                        break;
                    case "/collector/apply":
                        ApplyCollector(context);
                        break;
                    default:
                        // Unknown paths, including "/" paths with extra segments, get a plain 404.
                        context.Response.StatusCode = 404;
                        WriteText(context, "text/plain", "Not Found");
                        break;
                }
            }
            catch (Exception e)
            {
                try
                {
                    // Setting the status can fail once headers are already sent; the inner catch
                    // drops that second failure so the loop keeps running.
                    context.Response.StatusCode = 500;
                    WriteText(context, "text/plain", e.Message);
                }
                catch
                {
                }
            }
        }

        // Every living troll with what it is doing and where it is. Snapshotted on the game
        // thread (the ward list is game-thread state).
        private void ServeContracts(HttpListenerContext context)
        {
            // Null is passed as the fallback, and a null snapshot produces the fixed out-of-game
            // reply below.
            ContractSnapshot snap = m_plugin.Ask<ContractSnapshot>(CollectContracts, null);
            if (snap == null)
            {
                WriteText(context, "application/json; charset=utf-8", "{\"inGame\":false,\"count\":0,\"contracts\":[]}");
                return;
            }

            // The anonymous property names become the JSON keys as written, so the page reads
            // inGame, count and contracts.
            var result = new
            {
                inGame = snap.InGame,
                count = snap.Contracts.Count,
                contracts = snap.Contracts,
            };

            WriteText(context, "application/json; charset=utf-8", JsonConvert.SerializeObject(result));
        }

        private static ContractSnapshot CollectContracts()
        {
            var snap = new ContractSnapshot();
            // Stays null when there is no local player, and that null is what each ward's
            // GetContractData receives.
            Vector3? playerPos = null;
            if (Player.m_localPlayer != null)
            {
                snap.InGame = true;
                playerPos = Player.m_localPlayer.transform.position;
            }

            // Read inside the Ask callback, because the ward list is game-thread state.
            List<Trolward> wards = Trolward.Instances;
            for (int i = 0; i < wards.Count; i++)
            {
                Trolward w = wards[i];
                // Null slots are skipped, so count reports only the wards that produced data.
                if (w == null) continue;
                snap.Contracts.Add(w.GetContractData(playerPos));
            }

            return snap;
        }

        // HUD placement state, read and written through the plugin's HUD config entries.
        private void ServeHudState(HttpListenerContext context)
        {
            // The reply is built from current config values, so it also reflects changes made
            // outside the web page.
            var result = new
            {
                visible = BlueCollarTrollsPlugin.HudVisible.Value,
                screenX = BlueCollarTrollsPlugin.HudScreenX.Value,
                screenY = BlueCollarTrollsPlugin.HudScreenY.Value,
                scale = BlueCollarTrollsPlugin.HudScale.Value,
                opacity = BlueCollarTrollsPlugin.HudBgOpacity.Value,
                showAllGlobal = BlueCollarTrollsPlugin.HudShowAllGlobal.Value,
                detailedContracts = BlueCollarTrollsPlugin.HudDetailedContracts.Value,
                hudRange = BlueCollarTrollsPlugin.HudRange.Value,
                showIdle = BlueCollarTrollsPlugin.HudShowIdle.Value,
            };
            WriteText(context, "application/json; charset=utf-8", JsonConvert.SerializeObject(result));
        }

        private void SaveHudSettings(HttpListenerContext context)
        {
            // A GET or any other method is refused here, before the body is read.
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body;
            // Falls back to UTF-8 when the request gives no content encoding.
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            // A body of "{}" leaves every field null, so nothing changes but the reply is still
            // ok; malformed JSON throws and Handle answers 500.
            HudSaveRequest req = JsonConvert.DeserializeObject<HudSaveRequest>(body);
            if (req != null)
            {
                // Only fields present in the request are written, so the page can send a single
                // field without resetting the others.
                m_plugin.Ask(() =>
                {
                    if (req.visible.HasValue) BlueCollarTrollsPlugin.HudVisible.Value = req.visible.Value;
                    // Screen position is a fraction of the screen: 1.4 becomes 1 and -0.2 becomes
                    // 0.
                    if (req.screenX.HasValue) BlueCollarTrollsPlugin.HudScreenX.Value = Mathf.Clamp01(req.screenX.Value);
                    if (req.screenY.HasValue) BlueCollarTrollsPlugin.HudScreenY.Value = Mathf.Clamp01(req.screenY.Value);
                    // Scale is held to 0.6 to 1.8, so 2.5 is saved as 1.8 and 0.3 as 0.6.
                    if (req.scale.HasValue) BlueCollarTrollsPlugin.HudScale.Value = Mathf.Clamp(req.scale.Value, 0.6f, 1.8f);
                    if (req.opacity.HasValue) BlueCollarTrollsPlugin.HudBgOpacity.Value = Mathf.Clamp(req.opacity.Value, 0.1f, 1f);
                    if (req.showAllGlobal.HasValue) BlueCollarTrollsPlugin.HudShowAllGlobal.Value = req.showAllGlobal.Value;
                    if (req.detailedContracts.HasValue) BlueCollarTrollsPlugin.HudDetailedContracts.Value = req.detailedContracts.Value;
                    // Only a lower bound applies: 3 becomes 5, while 200 is kept as is.
                    if (req.hudRange.HasValue) BlueCollarTrollsPlugin.HudRange.Value = Mathf.Max(5f, req.hudRange.Value);
                    if (req.showIdle.HasValue) BlueCollarTrollsPlugin.HudShowIdle.Value = req.showIdle.Value;
                });
            }

            // Ok is returned even when the body deserialized to null and nothing was written.
            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        private void ToggleHud(HttpListenerContext context)
        {
            // Reading and flipping happen in the same callback, so the new value is the opposite
            // of whatever was current on the game thread.
            m_plugin.Ask(() => { BlueCollarTrollsPlugin.HudVisible.Value = !BlueCollarTrollsPlugin.HudVisible.Value; });
            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        private void ServeCollectors(HttpListenerContext context)
        {
            // The fallback string has the same shape as CollectCollectors' out-of-game reply, with
            // an empty list.
            string json = m_plugin.Ask(CollectCollectors, "{\"inGame\":false,\"collectors\":[]}");
            WriteText(context, "application/json; charset=utf-8", json);
        }

        private static string CollectCollectors()
        {
            bool inGame = Player.m_localPlayer != null;
            // Out of game the position is unused, since every dist below is reported as 0.
            Vector3 playerPos = inGame ? Player.m_localPlayer.transform.position : Vector3.zero;
            var list = new List<object>();
            for (int i = 0; i < CollectorStake.Instances.Count; i++)
            {
                CollectorStake s = CollectorStake.Instances[i];
                // Stakes without an Id are left out because ApplyCollector can only find a stake
                // by Id.
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                list.Add(new
                {
                    id = s.Id,
                    name = s.DisplayName,
                    face = s.Facing,
                    scale = s.ModelScale,
                    sit = s.Sit,
                    status = s.StatusText,
                    dist = inGame ? Vector3.Distance(playerPos, s.transform.position) : 0f,
                });
            }
            return JsonConvert.SerializeObject(new { inGame = inGame, collectors = list });
        }

        private void ApplyCollector(HttpListenerContext context)
        {
            string body = ReadBody(context);
            CollectorTune tune = null;
            // Parse errors are caught here and answered with 400, instead of reaching Handle's 500
            // path.
            try { tune = JsonConvert.DeserializeObject<CollectorTune>(body); } catch { tune = null; }
            if (tune == null || string.IsNullOrEmpty(tune.id))
            {
                context.Response.StatusCode = 400;
                WriteText(context, "application/json; charset=utf-8", "{\"ok\":false}");
                return;
            }
            string id = tune.id;
            // These are plain floats, so a field missing from the JSON arrives as 0 and is passed
            // to SetLook as 0.
            float face = tune.face, scale = tune.scale, sit = tune.sit;
            // False is the fallback; an Id that matches no stake also gives false, answered as
            // {"ok":false} with status 200.
            bool found = m_plugin.Ask(() =>
            {
                for (int i = 0; i < CollectorStake.Instances.Count; i++)
                {
                    CollectorStake s = CollectorStake.Instances[i];
                    // The first stake with a matching Id gets the new look and the search stops
                    // there.
                    if (s != null && s.Id == id) { s.SetLook(face, scale, sit); return true; }
                }
                return false;
            }, false);
            WriteText(context, "application/json; charset=utf-8", found ? "{\"ok\":true}" : "{\"ok\":false}");
        }

        private class CollectorTune
        {
            public string id;
            public float face;
            public float scale;
            public float sit;
        }

        private void Apply(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            // The whole lines object is replaced, not merged, so lines missing from the body are
            // dropped once saved.
            TrollLinesData updated = JsonConvert.DeserializeObject<TrollLinesData>(body);
            if (updated == null)
            {
                context.Response.StatusCode = 400;
                WriteText(context, "text/plain", "Invalid lines");
                return;
            }

            // Order matters: Data is replaced first, Normalize runs before Save so the normalized
            // form is written, and ReloadAudio runs last so it works from the new lines.
            m_plugin.Ask(() =>
            {
                TrollLines.Data = updated;
                TrollLines.Normalize();
                TrollLines.Save();
                TrollLines.ReloadAudio();
            });
            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        // ---- Audio picker -------------------------------------------------

        private static List<string> ListClips()
        {
            var names = new List<string>();
            // A missing audio folder gives an empty list, serialized as [].
            if (!Directory.Exists(TrollLines.AudioDir))
            {
                return names;
            }
            string[] files = Directory.GetFiles(TrollLines.AudioDir);
            for (int i = 0; i < files.Length; i++)
            {
                // Lowering the extension lets "Roar.WAV" match alongside "roar.wav".
                string ext = Path.GetExtension(files[i]).ToLowerInvariant();
                if (ext == ".wav" || ext == ".mp3")
                {
                    names.Add(Path.GetFileName(files[i]));
                }
            }
            // Sorted without regard to case: "b.wav" and "A.mp3" are listed as "A.mp3", "b.wav".
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private static void ServeAudio(HttpListenerContext context)
        {
            // The clip name comes from the "file" query parameter; a missing parameter resolves to
            // null and gets a 404.
            string full = ResolveClip(context.Request.QueryString["file"]);
            if (full == null)
            {
                context.Response.StatusCode = 404;
                WriteText(context, "text/plain", "No such clip");
                return;
            }

            // The whole clip is read into memory and sent with an exact content length.
            byte[] bytes = File.ReadAllBytes(full);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            // Any extension other than .mp3 is sent as WAV, because ResolveClip only admits .wav
            // and .mp3.
            context.Response.ContentType = ext == ".mp3" ? "audio/mpeg" : "audio/wav";
            context.Response.StatusCode = 200;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        // Resolves a requested clip name to a path strictly inside AudioDir.
        public static string ResolveClip(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested))
            {
                return null;
            }
            // Names with a slash, backslash or colon are refused, so "sub/a.wav", "..\\a.wav" and
            // drive-qualified names never reach the path join.
            if (requested.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
            {
                return null;
            }
            string file = Path.GetFileName(requested);
            // The name must already be a bare file name; if GetFileName strips anything, the
            // request is refused.
            if (!string.Equals(file, requested, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".wav" && ext != ".mp3")
            {
                return null;
            }
            // The root is forced to end in a separator so the prefix test below cannot accept a
            // sibling folder whose name starts with the same letters.
            string root = Path.GetFullPath(TrollLines.AudioDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves the joined path, and the result must still start with the root.
            string full = Path.GetFullPath(Path.Combine(root, file));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // A name that passes every check but has no file behind it also returns null.
            return File.Exists(full) ? full : null;
        }

        // ---- Ward tool endpoints -------------------------------------------

        private void UnequipWardTool(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body = ReadBody(context);
            // A body of "null" gives a null request and a 400, while malformed JSON throws and is
            // answered with 500 by Handle.
            WardActionRequest req = JsonConvert.DeserializeObject<WardActionRequest>(body);
            if (req == null)
            {
                context.Response.StatusCode = 400;
                WriteText(context, "text/plain", "Invalid request");
                return;
            }

            m_plugin.Ask(() =>
            {
                // A missing wardId deserializes as 0 and goes through FindWard's fallback.
                Trolward ward = FindWard(req.wardId);
                if (ward != null)
                {
                    // Hand the tool to the local player; without one, equip from the box instead.
                    if (Player.m_localPlayer != null)
                    {
                        ward.TryUnequipToolToPlayer(Player.m_localPlayer);
                    }
                    else
                    {
                        ward.TryEquipToolFromBox(null);
                    }
                }
            });

            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        private void EquipBestWardTool(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body = ReadBody(context);
            WardActionRequest req = JsonConvert.DeserializeObject<WardActionRequest>(body);
            if (req != null)
            {
                m_plugin.Ask(() =>
                {
                    // Without a ward there is nothing to equip, so the reply is ok with no change.
                    Trolward ward = FindWard(req.wardId);
                    // Only when the ward has a larder; otherwise do nothing.
                    if (ward != null && ward.Larder != null)
                    {
                        // Called before HasTool and the equipped tier are read in the check below.
                        ward.TryUpdateTool();
                        ItemDrop.ItemData best = ward.FindBestUntaggedTool(ward.Larder.GetInventory());
                        // Equips only when the ward has no tool or the box holds a strictly higher
                        // tier: with tier 2 equipped, a best tier of 2 changes nothing and a tier
                        // of 3 is equipped.
                        if (best != null && (!ward.HasTool || best.m_shared.m_toolTier > ward.GetEquippedToolTier())) ward.TryEquipToolFromBox(best);
                    }
                });
            }

            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        private void SetRepPlacement(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body = ReadBody(context);
            RepPlacementRequest req = JsonConvert.DeserializeObject<RepPlacementRequest>(body);
            if (req != null)
            {
                m_plugin.Ask(() =>
                {
                    // A wardId of 0 is treated like a missing one and falls to the branch that
                    // updates every ward.
                    if (req.wardId.HasValue && req.wardId.Value != 0)
                    {
                        Trolward ward = FindWard(req.wardId.Value);
                        if (ward != null)
                        {
                            if (req.x.HasValue) ward.RepOffsetX = req.x.Value;
                            if (req.y.HasValue) ward.RepOffsetY = req.y.Value;
                            if (req.z.HasValue) ward.RepOffsetZ = req.z.Value;
                            // Wraps any angle into 0 to 360: -90 gives -90 % 360 = -90, plus 360 =
                            // 270, and 450 becomes 90.
                            if (req.rot.HasValue) ward.RepRotation = ((req.rot.Value % 360f) + 360f) % 360f;
                            // Applied after all offsets are set, so the representation moves once
                            // per request.
                            ward.UpdateRepTransform();
                        }
                    }
                    else
                    {
                        // No wardId: apply to every ward.
                        for (int i = 0; i < Trolward.Instances.Count; i++)
                        {
                            Trolward ward = Trolward.Instances[i];
                            if (ward == null) continue;
                            if (req.x.HasValue) ward.RepOffsetX = req.x.Value;
                            if (req.y.HasValue) ward.RepOffsetY = req.y.Value;
                            if (req.z.HasValue) ward.RepOffsetZ = req.z.Value;
                            if (req.rot.HasValue) ward.RepRotation = ((req.rot.Value % 360f) + 360f) % 360f;
                            ward.UpdateRepTransform();
                        }
                    }
                });
            }

            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        private void PromoteWardWorker(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body = ReadBody(context);
            WardActionRequest req = JsonConvert.DeserializeObject<WardActionRequest>(body);
            if (req != null)
            {
                m_plugin.Ask(() =>
                {
                    Trolward ward = FindWard(req.wardId);
                    if (ward != null)
                    {
                        // Each call raises the level by one up to 3: level 3 stays 3, and a level
                        // of 0 becomes 1.
                        ward.WorkerLevel = Mathf.Clamp(ward.WorkerLevel + 1, 1, 3);
                    }
                });
            }

            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        // Reassign a troll's kind (0..6).
        private void SetWardJob(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                WriteText(context, "text/plain", "Method Not Allowed");
                return;
            }

            string body = ReadBody(context);
            WardJobRequest req = JsonConvert.DeserializeObject<WardJobRequest>(body);
            if (req != null)
            {
                m_plugin.Ask(() =>
                {
                    Trolward ward = FindWard(req.wardId);
                    if (ward != null)
                    {
                        // Out-of-range indexes are clamped rather than refused: 9 becomes 6, -2
                        // becomes 0, and a missing jobIndex gives 0.
                        ward.KindIndex = Mathf.Clamp(req.jobIndex, 0, 6);
                    }
                });
            }

            WriteText(context, "application/json", "{\"status\":\"ok\"}");
        }

        // Resolves a ward by its instance id; falls back to the first ward when the id
        // no longer resolves.
        private static Trolward FindWard(int wardId)
        {
            for (int i = 0; i < Trolward.Instances.Count; i++)
            {
                Trolward candidate = Trolward.Instances[i];
                // Matches on Unity's instance id, the same id the page sends back as wardId.
                if (candidate != null && candidate.GetInstanceID() == wardId)
                {
                    return candidate;
                }
            }
            return Trolward.Instances.Count > 0 ? Trolward.Instances[0] : null;
        }

        private static string ReadBody(HttpListenerContext context)
        {
            // Falls back to UTF-8 when the request gives no encoding, like the inline readers
            // above.
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void WriteText(HttpListenerContext context, string contentType, string body)
        {
            // A null body is sent as an empty reply instead of throwing.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.ContentType = contentType;
            // The length is set before writing, and closing the stream ends the response, so
            // nothing can be written to it afterwards.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        private class ContractSnapshot
        {
            /// <summary>
            /// Stays false when there is no local player, and CollectContracts still fills the ward
            /// list in that case.
            /// </summary>
            public bool InGame;
            public readonly List<TrollContractData> Contracts = new List<TrollContractData>();
        }

        /// <summary>
        /// Nullable fields let SaveHudSettings tell a missing field apart from false or 0.
        /// </summary>
        private class HudSaveRequest
        {
            public bool? visible;
            public float? screenX;
            public float? screenY;
            public float? scale;
            public float? opacity;
            public bool? showAllGlobal;
            public bool? detailedContracts;
            public float? hudRange;
            public bool? showIdle;
        }

        private class WardActionRequest
        {
            /// <summary>
            /// An int, so a missing field arrives as 0 and FindWard falls back to the first ward.
            /// </summary>
            public int wardId;
        }

        private class WardJobRequest
        {
            public int wardId;
            /// <summary>
            /// Clamped to 0..6 in SetWardJob, so any integer is accepted here.
            /// </summary>
            public int jobIndex;
        }

        private class RepPlacementRequest
        {
            // Absent or 0 applies to every ward; any other value scopes to one ward.
            public int? wardId;
            public float? x;
            public float? y;
            public float? z;
            public float? rot;
        }
    }
}
