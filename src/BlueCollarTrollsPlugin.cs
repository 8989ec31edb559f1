/*
 * Adds hireable troll workstations to the game as a BepInEx plugin built on Jotunn, along with
 * their farm plots and their claim and collector stakes. Awake binds and clamps the config, runs a
 * one-time default migration, applies Harmony patches, hosts the GUI tabs and subscribes to
 * Jotunn's prefab and piece events. Update then drains a cross-thread action queue and calls
 * TryRegisterAll once a second. That method clones vanilla chest, sign and plot models into
 * buildable prefabs, tracked by per-index registration flags so a failed step is retried on a
 * later pass. Once both stakes exist, Update switches to adding Hammer menu entries and unlocking
 * them for the local player. Two server-side coroutines started in Start delete stray creatures
 * saved next to loaded wards and crop objects that carry no creator.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// BepInEx loads this plugin after Jotunn. The second dependency is marked hard, so the plugin
    /// is not loaded at all when that plugin id is absent.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.dfghub.dfghub", BepInDependency.DependencyFlags.HardDependency)]
    public class BlueCollarTrollsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch this assembly applies is
        /// grouped under this GUID.
        /// </summary>
        public const string PluginGUID = "com.bluecollartrolls.bluecollartrolls";
        public const string PluginName = "Blue Collar Trolls";
        public const string PluginVersion = "0.3.33";

        // Per-kind prefab names, piece names, descriptions and larder names,
        // indexed by trolward kind.
        internal static readonly string[] PrefabNames =
        {
            "TrolwardLumberV3", "TrolwardMiningV3", "TrolwardFarmingV3", "TrolwardSortingV3", "TrolwardDefenseV3", "TrolwardGradenerV3", "TrolwardApiaryV3", "BCT_UnionHall"
        };

        /// <summary>
        /// Parallel to PrefabNames and used as Piece.m_name and the menu name. Slot 7 is also what
        /// EnsureBuildableComponents receives for both stakes, which rename themselves right
        /// afterwards.
        /// </summary>
        internal static readonly string[] PieceNames =
        {
            "Lumber Trolward", "Mining Trolward", "Farming Trolward", "Sorting Trolward", "Defense Trolward", "Gradener Trolward", "Apiary Trolward", "Union Hall"
        };

        /// <summary>
        /// Parallel to PieceNames. EnsureBuildableComponents and FinalizeBuildablePiece copy the
        /// entry at the kind index into Piece.m_description.
        /// </summary>
        internal static readonly string[] PieceDescriptions =
        {
            "Hires a blue-collar troll to fell trees and chop logs inside the ward. Feed it to keep it working.",
            "Hires a blue-collar troll to mine rock and ore inside the ward. Feed it to keep it working.",
            "Hires a blue-collar troll to harvest your cultivated crops inside the ward. Feed it to keep it working.",
            "Hires a blue-collar troll to haul loose goods into chests and merge stacks chest-to-chest. Feed it to keep it working.",
            "Hires a blue-collar troll to thrash hostiles that enter the ward. Feed it to keep it working.",
            "Hires a blue-collar troll to tend garden beds and tree plots inside the ward. Feed it to keep it working.",
            "Hires a blue-collar troll to harvest honey from beehives inside the ward. Feed it to keep it working.",
            "The central Union Hall. Hires a versatile blue-collar troll. You can change its profession and upgrade its skills."
        };

        /// <summary>
        /// Container names given by AddLarder. Slot 7 gets an 8x8 container (64 slots) in
        /// RegisterPrefab, and every other kind gets the default 4x6 (24 slots).
        /// </summary>
        internal static readonly string[] LarderNames =
        {
            "Lumber Trolward Larder", "Mining Trolward Larder", "Farming Trolward Larder", "Sorting Trolward Larder", "Defense Trolward Larder", "Gradener Trolward Larder", "Apiary Trolward Larder", "Union Hall Chest"
        };

        // Build-menu farm plots. Registration pieces.
        internal static readonly string[] PlotPrefabNames =
        {
            "BCT_FarmPlot4x4", "BCT_FarmPlot8x8", "BCT_GardenBed", "BCT_TreeBed"
        };

        /// <summary>
        /// Indices 0 and 1 are the sized plots built by RegisterPlotPrefabs (4 and 8). Indices 2
        /// and 3 are the garden and tree beds built by RegisterBedPrefabs.
        /// </summary>
        internal static readonly string[] PlotPieceNames =
        {
            "Farm Plot (4x4)", "Farm Plot (8x8)", "Garden Bed", "Tree Plot"
        };

        /// <summary>
        /// Parallel to PlotPieceNames. EnsurePlotBuildableComponents and FinalizePlotBuildablePiece
        /// both write the entry at the plot index.
        /// </summary>
        internal static readonly string[] PlotPieceDescriptions =
        {
            "A 4x4 raised soil bed (9 crop slots) managed by the Troll Farmers' Union. Assign a crop to automate planting and harvesting.",
            "An 8x8 large raised soil bed (36 crop slots) managed by the Troll Farmers' Union. Assign a crop to automate planting and harvesting.",
            "A 4x4 raised garden bed (9 crop slots) for the Gradener. Assign a crop to automate planting and harvesting.",
            "A 4x4 raised tree plot with one planting spot in the center. The Gradener plants and harvests it."
        };

        /// <summary>
        /// One flag per plot index, set only after a plot prefab has been added. The register
        /// methods skip flagged indices on retry, and AddPiecesToMenu adds only flagged plots.
        /// </summary>
        internal static readonly bool[] PlotPrefabRegistered = new bool[4];
        /// <summary>
        /// Seven slots for the working kinds 0 to 6, filled in Awake. The Union Hall (PrefabNames
        /// slot 7) has no settings entry here.
        /// </summary>
        internal static readonly TrolwardSettings[] Settings = new TrolwardSettings[7];
        /// <summary>
        /// Parallel to PrefabNames. A slot turns true only at the end of a successful
        /// RegisterPrefab, so a kind whose clone failed is attempted again on the next
        /// TryRegisterAll.
        /// </summary>
        internal static readonly bool[] PrefabRegistered = new bool[8];

        // Larder pieces clone the game's own wooden chest; the ward is only
        // searched as a last-resort base when no chest prefab is found.
        private const string BaseWardName = "piece_ward";
        /// <summary>
        /// FindPieceBasePrefab tries this name first. BaseWardName above is only used inside
        /// FindBaseWardPrefab.
        /// </summary>
        private const string LarderModelName = "piece_chest_wood";

        /// <summary>
        /// Prefab ids for the two stakes. AddClaimPiece and AddCollectorPiece look them up by these
        /// names, and EnsureLocalPlayerKnownPieces checks the claim stake by name.
        /// </summary>
        internal const string ClaimPrefabName = "BCT_ClaimStake";
        internal const string CollectorPrefabName = "BCT_CollectorStake";

        /// <summary>
        /// Set once a stake clone has been added. TryRegisterAll counts registration as complete
        /// only when both are true.
        /// </summary>
        private static bool s_claimRegistered;
        private static bool s_collectorRegistered;
        /// <summary>
        /// Keeps the missing-sign warning to a single log line per process, even though
        /// RegisterClaimStake is retried every second.
        /// </summary>
        private static bool s_loggedMissingSign;

        /// <summary>
        /// Bound in Awake and read through .Value by other components. Several of them are clamped
        /// right after binding, and the clamped value is written back to the entry.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AddBuildPieces;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<float> TrollScale;
        internal static ConfigEntry<bool> CleanupStrayHires;
        internal static ConfigEntry<float> CleanupRadius;
        internal static ConfigEntry<float> CleanupSpeedFactor;
        internal static ConfigEntry<float> RepScale;
        internal static ConfigEntry<float> EarlInteractExtra;
        internal static ConfigEntry<float> FoodSecondsPerPoint;
        internal static ConfigEntry<float> FuelCapSeconds;
        internal static ConfigEntry<float> FuelBurnPerSecond;
        internal static ConfigEntry<string> AttackAnimation;
        internal static ConfigEntry<float> HudRange;
        internal static ConfigEntry<float> DepositInterval;
        internal static ConfigEntry<bool> HudShowIdle;
        internal static ConfigEntry<bool> FarmingOnlyPlantedCrops;
        internal static ConfigEntry<float> AxeScale;
        internal static ConfigEntry<bool> AllowAllBiomes;
        internal static ConfigEntry<bool> AllowGreenhouses;
        internal static ConfigEntry<bool> AutoDepositToVault;
        internal static ConfigEntry<float> VaultSearchRange;
        internal static ConfigEntry<float> ClaimRadius;
        internal static ConfigEntry<float> ClaimAssignRange;
        internal static ConfigEntry<float> CollectorRadius;
        internal static ConfigEntry<int> CollectorCargo;
        internal static ConfigEntry<float> CollectorSpeed;
        internal static ConfigEntry<bool> EnableWebGui;
        internal static ConfigEntry<int> WebPort;
        internal static ConfigEntry<bool> HudVisible;
        internal static ConfigEntry<float> HudScreenX;
        internal static ConfigEntry<float> HudScreenY;
        internal static ConfigEntry<float> HudScale;
        internal static ConfigEntry<float> HudBgOpacity;
        internal static ConfigEntry<bool> HudShowAllGlobal;
        internal static ConfigEntry<bool> HudDetailedContracts;
        internal static ConfigEntry<KeyCode> HudToggleKey;

        // Singleton for the rest of the mod.
        internal static BlueCollarTrollsPlugin Instance;

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event. The name labels are
        /// drawn before the panel, and nothing is drawn while the master toggle is off.
        /// </summary>
        private void OnGUI()
        {
            if (Enabled.Value)
            {
                BlueCollarHud.RenderNames();
                BlueCollarHud.Render();
            }
        }

        private void OnDestroy()
        {
            // Jotunn's events are static, so they are unhooked here to keep a destroyed plugin
            // from receiving OnVanillaPrefabsAvailable or OnPiecesRegistered.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            // Stops the local web editor and drops the reference, so a second teardown does not
            // stop it twice.
            if (this.m_webGui != null)
            {
                this.m_webGui.Stop();
                this.m_webGui = null;
            }

            TrollLines.Clips.DisposeRequests();
        }

        // Queues work to run on the game thread in Update.
        internal void Ask(Action action)
        {
            // Fire-and-forget: null is ignored, and anything else runs on the next Update.
            // Exceptions are logged there and never reach the caller.
            if (action != null)
            {
                m_mainThread.Enqueue(action);
            }
        }

        /// <summary>
        /// Synchronous variant usable from any thread. It returns work's value, or fallback when
        /// work is null, throws, or has not been run by the game thread within three seconds.
        /// </summary>
        internal T Ask<T>(Func<T> work, T fallback)
        {
            if (work == null)
            {
                return fallback;
            }

            // On the game thread the work runs inline. Queuing it and then waiting would block the
            // very thread whose Update must drain the queue, so the wait would always time out.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == m_mainThreadId)
            {
                try
                {
                    return work();
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Blue Collar Trolls: " + ex.Message);
                    return fallback;
                }
            }

            // The event is set in finally, so the waiting thread wakes whether work returns or
            // throws. The slot carries either the value or the exception back across threads.
            System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim(false);
            MainThreadSlot<T> slot = new MainThreadSlot<T>();
            m_mainThread.Enqueue(delegate
            {
                try
                {
                    slot.Value = work();
                }
                catch (Exception ex)
                {
                    slot.Error = ex;
                }
                finally
                {
                    done.Set();
                }
            });
            // If Update has not drained the queue within three seconds, the caller gets fallback.
            // The queued delegate still runs later, and the result it stores in the slot is simply
            // never read.
            if (!done.Wait(TimeSpan.FromSeconds(3)))
            {
                Jotunn.Logger.LogWarning("Blue Collar Trolls: the labor dashboard gave up waiting on the game thread.");
                return fallback;
            }

            // An exception thrown on the game thread is logged here on the calling thread and
            // turned into fallback rather than rethrown.
            if (slot.Error != null)
            {
                Jotunn.Logger.LogWarning("Blue Collar Trolls: labor dashboard request failed: " + slot.Error.Message);
                return fallback;
            }

            return slot.Value;
        }

        /// <summary>
        /// Order matters here. The thread id must be recorded before anything can call Ask, the
        /// config must be bound before the migration and the web GUI read it, and the events are
        /// subscribed before the readiness check so registration starts either way.
        /// </summary>
        private void Awake()
        {
            // Awake runs on Unity's main thread, so this id is what Ask<T> compares against to
            // decide between running inline and queuing.
            m_mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Instance = this;
            // Folder of the plugin assembly. LoadIconFile uses it as the first place to look for
            // icons.
            PluginDirectory = Path.GetDirectoryName(base.Info.Location);

            // ── Config ────────────────────────────────────────────────────
            Enabled            = Config.Bind("General", "Enabled", true,
                                     "Master toggle. When false the trolwards do nothing.");
            // Gates both TryRegisterAll and AddPiecesToMenu. With it off, nothing is cloned or
            // registered, and no build pieces appear.
            AddBuildPieces     = Config.Bind("General", "AddBuildPieces", true,
                                     "Add the five trolward pieces to the Hammer build menu. Requires a game restart.");
            DebugLogging       = Config.Bind("General", "DebugLogging", true,
                                     "Log target acquisition, swings and fuel events to the BepInEx log. Turn off once the trolls behave.");

            TrollScale          = Config.Bind("General", "TrollScale", 0.25f,
                                     "Scale of the hired troll (0.25 = a quarter of the normal size).");
            // A clamp written back to the entry: a file value of 0.1 becomes 0.25 and a value of 3
            // becomes 1. The same pattern applies to each clamped entry below.
            TrollScale.Value    = Mathf.Clamp(TrollScale.Value, 0.25f, 1.0f);

            CleanupSpeedFactor       = Config.Bind("General", "CleanupSpeedFactor", 3.0f,
                                     "Movement speed multiplier for the Sorting ward cleanup boy.");
            // Clamped to between 1 and 6 times the base speed.
            CleanupSpeedFactor.Value = Mathf.Clamp(CleanupSpeedFactor.Value, 1.0f, 6.0f);

            RepScale       = Config.Bind("General", "RepScale", 0.8f,
                                     "Earl's size. 1 is about 4 m tall. He can be set from 0.2 up to 2.");
            // Clamped to 0.2–2. TrolwardRep.Update rescales the rep whenever its scale drifts more
            // than 0.01 from this value.
            RepScale.Value = Mathf.Clamp(RepScale.Value, 0.2f, 2.0f);

            EarlInteractExtra       = Config.Bind("General", "EarlInteractExtra", 4f,
                                         "Extra metres, on top of the normal use distance, from which you can talk to Earl.");
            // Clamped to 0–12 m. TrolwardRep.GetHoverOffset returns this value, or 4 when the
            // entry is not yet bound.
            EarlInteractExtra.Value = Mathf.Clamp(EarlInteractExtra.Value, 0f, 12f);

            FoodSecondsPerPoint  = Config.Bind("General", "FoodSecondsPerPoint", 60f,
                                       "Working seconds a troll gets from one point of nourishment (m_food + m_foodStamina + m_foodEitr).");
            // The default cap is 24 × 60 × 60 = 86,400 s. These fuel entries are not clamped.
            FuelCapSeconds       = Config.Bind("General", "FuelCapSeconds", 24f * 60f * 60f,
                                       "Maximum stored working time a troll can hold (seconds). Excess food is left in the larder.");
            FuelBurnPerSecond    = Config.Bind("General", "FuelBurnPerSecond", 1.0f,
                                       "Working seconds drained from the fuel pool per real second of work.");
            AttackAnimation      = Config.Bind("General", "AttackAnimation", "attack",
                                       "Animator trigger the troll plays when it swings (trolls use 'attack').");

            HudRange        = Config.Bind("HUD", "HudRange", 40f,
                                 "Distance (m) a player must be from a trolward before its status panel is shown.");
            // Bound under General even though it sits among the HUD entries, so it appears in that
            // section of the config file.
            DepositInterval = Config.Bind("General", "DepositInterval", 1.0f,
                                 "Seconds between deposit/sorting sweeps that haul drops into chests.");
            HudShowIdle     = Config.Bind("HUD", "HudShowIdle", true,
                                 "Show wards that are idle (no fuel or nothing to do) in the panel.");
            AxeScale        = Config.Bind("General", "AxeScale", 1.0f,
                                 "Scale of the tool visual the troll grips, relative to the troll's own scaled hand (1 = proportionate).");
            FarmingOnlyPlantedCrops = Config.Bind("General", "FarmingOnlyPlantedCrops", true,
                                 "If true, farming trolls only harvest crops that are player-planted.");

            AllowAllBiomes = Config.Bind("General", "AllowAllBiomes", false,
                                 "If true, crops can be planted in any biome.");
            AllowGreenhouses = Config.Bind("General", "AllowGreenhouses", false,
                                 "If true, crops ignore the needs-sunlight requirement.");
            AutoDepositToVault = Config.Bind("General", "AutoDepositToVault", false,
                                 "If true, sorting/harvesting trolls try to deposit to VikingVault first.");
            VaultSearchRange = Config.Bind("General", "VaultSearchRange", 100f,
                                 "Range in meters to search for a VikingVault to deposit into.");

            // Both claim values are clamped on load: the radius to 10–80 m and the assign range to
            // 20–300 m.
            ClaimRadius        = Config.Bind("Claims", "ClaimRadius", 30f,
                                     "Default work radius (m) of a newly placed Claim Stake. Each stake can be resized from the union rep.");
            ClaimRadius.Value  = Mathf.Clamp(ClaimRadius.Value, 10f, 80f);
            ClaimAssignRange   = Config.Bind("Claims", "ClaimAssignRange", 120f,
                                     "How far (m) from the union hall a Claim Stake can be and still be assigned to a troll.");
            ClaimAssignRange.Value = Mathf.Clamp(ClaimAssignRange.Value, 20f, 300f);

            CollectorRadius       = Config.Bind("Collectors", "CollectorRadius", 40f,
                                        "Default gather radius (m) of a newly placed Collector Stake. Each stake can be resized from the union rep.");
            // The collector radius uses the same 10–80 m clamp as the claim radius.
            CollectorRadius.Value = Mathf.Clamp(CollectorRadius.Value, 10f, 80f);
            CollectorCargo        = Config.Bind("Collectors", "CollectorCargo", 8,
                                        "How many ground drops a collector blimp picks up before it flies home. Stacks that still have room count as one drop.");
            // Integer clamp, so a file value of 0 loads as 1 and a value of 100 loads as 40.
            CollectorCargo.Value  = Mathf.Clamp(CollectorCargo.Value, 1, 40);
            CollectorSpeed        = Config.Bind("Collectors", "CollectorSpeed", 8f,
                                        "How fast the collector blimp flies, in metres per second.");
            CollectorSpeed.Value  = Mathf.Clamp(CollectorSpeed.Value, 2f, 20f);

            // Read only once, in Awake, so turning this on or off takes effect at the next launch.
            EnableWebGui       = Config.Bind("General", "EnableWebGui", true,
                                     "Open the troll line editor at http://127.0.0.1:8790/ while the game is running.");
            // Any value of zero or below falls back to 8790 when the server is started in Awake.
            WebPort            = Config.Bind("General", "WebPort", 8790,
                                     "Localhost port for the troll line editor.");

            // Update flips this entry whenever HudToggleKey is pressed, so the visibility choice
            // is stored in the config.
            HudVisible         = Config.Bind("HUD", "HudVisible", false,
                                     "Show the troll labor contracts and timers HUD overlay on screen.");
            HudScreenX          = Config.Bind("HUD", "HudScreenX", 0f,
                                     "Normalized screen X position (0.0 = left, 1.0 = right).");
            HudScreenY         = Config.Bind("HUD", "HudScreenY", 0.6669027f,
                                     "Normalized screen Y position (0.0 = top, 1.0 = bottom).");
            HudScale            = Config.Bind("HUD", "HudScale", 1.0f,
                                     "Scale of the HUD overlay (0.6 to 1.8).");
            HudBgOpacity        = Config.Bind("HUD", "HudBgOpacity", 0.85f,
                                     "Background opacity for the HUD overlay (0.0 to 1.0).");
            HudShowAllGlobal    = Config.Bind("HUD", "HudShowAllGlobal", false,
                                     "Show all troll labor contracts across the world, not just nearby.");
            HudDetailedContracts = Config.Bind("HUD", "HudDetailedContracts", false,
                                     "Show detailed labor contract info (seeds, honey, tools, beds, exp).");
            HudToggleKey        = Config.Bind("HUD", "HudToggleKey", KeyCode.F7,
                                     "Hotkey to toggle the Troll Labor HUD on/off.");

            // Gates both cleanup coroutines. The hire routine rechecks it on every loop, while the
            // crop routine reads it only once when it starts.
            CleanupStrayHires = Config.Bind("General", "CleanupStrayHires", true,
                                     "On load, delete Troll/Haldor objects that older builds saved near a ward. Those are full sized creatures that this mod put in your world save by accident. Set false to leave anything Troll-shaped alone.");
            // Read by RunStrayHireCleanup with a floor of 0.5 m. The value is not clamped here.
            CleanupRadius     = Config.Bind("General", "CleanupRadius", 4f,
                                     "How close a stray must be to a loaded ward to count as one of ours, in metres.");

            // The migration below reads Settings[(int)TrolwardKind.Sorting], so each slot must sit
            // at the index of its kind in that enum.
            Settings[0] = new TrolwardSettings(Config, "Lumber", 30f, 60f, 2, 1.2f, true);
            Settings[1] = new TrolwardSettings(Config, "Mining", 30f, 60f, 2, 1.2f, true);
            Settings[2] = new TrolwardSettings(Config, "Farming", 25f, 0f, 0, 0.5f, true);
            Settings[3] = new TrolwardSettings(Config, "Sorting", 60f, 0f, 0, 1f, true);
            Settings[4] = new TrolwardSettings(Config, "Defense", 35f, 50f, 3, 1.2f, false);
            Settings[5] = new TrolwardSettings(Config, "Gradener", 25f, 0f, 0, 0.5f, true);
            Settings[6] = new TrolwardSettings(Config, "Apiary", 30f, 0f, 0, 2f, true);
            // One-shot default migration for saves whose sorting-ward range was
            // written under the earlier 30 m default. A later in-game adjust
            // still wins: DefaultsMigrated is saved, so the bump cannot repeat.
            ConfigEntry<bool> migrated = Config.Bind("General", "DefaultsMigrated", false,
                                     "Set once the sorting range and axe scale of older builds were bumped to the new defaults.");
            // Runs only while DefaultsMigrated is false. The range is raised only when it is 30 m
            // or less: a stored 30 becomes 60, while a stored 45 is left as it is.
            if (!migrated.Value && Settings[(int)TrolwardKind.Sorting].Range.Value <= 30f)
            {
                Settings[(int)TrolwardKind.Sorting].Range.Value = 60f;
                Config.Save();
                Jotunn.Logger.LogInfo("Blue Collar Trolls: bumped Sorting (cleanup boy) range to 60m");
            }
            // Independent of the range bump: a stored AxeScale of 0.25 becomes 1, and a stored 0.5
            // is kept.
            if (!migrated.Value && AxeScale.Value <= 0.3f)
            {
                AxeScale.Value = 1f;
                Config.Save();
                Jotunn.Logger.LogInfo("Blue Collar Trolls: bumped AxeScale to 1 (tool model now shares the troll's own scale)");
            }
            // Set whether or not either bump applied. A player who sets the sorting range back to
            // 30 m later keeps it, because this block never runs again.
            migrated.Value = true;

            try
            {
                // PatchAll applies every Harmony patch class in this assembly under the plugin
                // GUID. A failure is logged, and loading continues without the patches.
                new Harmony(PluginGUID).PatchAll();
                Jotunn.Logger.LogInfo("Blue Collar Trolls: Harmony patches applied successfully.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"{PluginName}: Harmony patching failed: {ex}");
            }

            // The UnionGui is added to the plugin's own GameObject only once, so it lives and dies
            // with the plugin.
            if (GetComponent<UnionGui>() == null)
            {
                gameObject.AddComponent<UnionGui>();
            }
            // Registers a hosted tab with its id, title, a number and a draw callback. The ?.
            // makes the tab draw nothing while UnionGui.Instance is still null.
            MyMods.HallClient.Bind(
                "bluecollar",
                "Blue Collar",
                10,
                rect => UnionGui.Instance?.DrawHosted(rect)
            );

            // A second hosted tab, drawn by EarlQuests.Draw.
            MyMods.HallClient.Bind("earl",
                "Earl",
                12,
                EarlQuests.Draw);

            EarlQuests.Initialize();
            TrollLines.Initialize();

            if (EnableWebGui.Value)
            {
                // A configured port of 0 or below falls back to 8790. The server is kept in
                // m_webGui so OnDestroy can stop it.
                int port = WebPort.Value > 0 ? WebPort.Value : 8790;
                m_webGui = new BlueCollarWebGui(this, port);
                m_webGui.Start();
            }
            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} loading...");

            // TryRegisterAll runs again on each vanilla-prefab event. Each piece-registration
            // event gives AddPiecesToMenu another chance to add entries.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;

            // If ZNetScene already holds prefabs, the handler runs now instead of waiting for the
            // next event or the one-second retry in Update.
            if (IsVanillaPrefabReady())
            {
                OnVanillaPrefabsAvailable();
            }
        }

        // Removes full-sized Troll/Haldor/Dvergr objects that older builds
        // saved right next to a loaded ward. Server only.
        private void RunStrayHireCleanup()
        {
            // s_cleanupDone is static, so a completed pass is never repeated in this process. With
            // the option off, the method does nothing.
            if (s_cleanupDone || !CleanupStrayHires.Value)
            {
                return;
            }

            // Works only on the server and only once the network singletons exist. Returning here
            // leaves s_cleanupDone false, so the coroutine tries again later.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                return;
            }

            // FindObjectsOfType sees only loaded, active Trolward components. A stray near a ward
            // that is not loaded cannot match this pass.
            Trolward[] wards = UnityEngine.Object.FindObjectsOfType<Trolward>();
            if (wards == null || wards.Length == 0)
            {
                // Returning before s_cleanupDone is set is what makes the coroutine retry every
                // CleanupInterval seconds until a ward is loaded.
                return; // nothing of ours is loaded yet, try again in a while
            }

            // The radius has a floor of 0.5 m, and distances are compared squared to avoid a
            // square root. The default 4 m gives 16, and a configured 0 gives 0.5 and 0.25.
            float radius = Mathf.Max(0.5f, CleanupRadius.Value);
            float radiusSqr = radius * radius;
            int removedCount = 0;
            string[] strayPrefabNames = new string[3] { "Troll", "Haldor", "Dvergr" };
            foreach (string prefabName in strayPrefabNames)
            {
                List<ZDO> zdos = new List<ZDO>();
                int index = 0;
                // The iterative call appends one chunk to zdos, advances index, and returns true
                // once every matching ZDO has been visited. The empty loop therefore gathers the
                // whole list within this frame.
                do
                {
                }
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, zdos, ref index));
                foreach (ZDO zdo in zdos)
                {
                    // Only ZDOs that this peer owns and that are saved with the world are
                    // candidates for removal.
                    if (zdo != null && zdo.IsOwner() && zdo.Persistent)
                    {
                        Vector3 position = zdo.GetPosition();
                        foreach (Trolward ward in wards)
                        {
                            if (ward == null)
                            {
                                continue;
                            }

                            // Y is zeroed, so only horizontal distance counts. Example: a ward at
                            // (0,10,0) and a Troll at (3,0,0) give 9, which is within 16 for a 4 m
                            // radius, so the Troll is removed despite the 10 m height gap.
                            Vector3 offset = ward.transform.position - position;
                            offset.y = 0f;
                            if (offset.sqrMagnitude <= radiusSqr)
                            {
                                ZDOMan.instance.DestroyZDO(zdo);
                                removedCount++;
                                Jotunn.Logger.LogWarning($"[Blue Collar Trolls] removed a stray {prefabName} at {position} ({offset.magnitude:0.0} m from a ward) that an older build had saved into this world.");
                                // Stops at the first ward in range, so a ZDO close to two wards is
                                // destroyed and counted only once.
                                break;
                            }
                        }
                    }
                }
            }

            // Marked done after one full pass with at least one ward loaded, whether or not
            // anything was removed. The coroutine then exits.
            s_cleanupDone = true;
            if (removedCount > 0)
            {
                Jotunn.Logger.LogWarning($"[Blue Collar Trolls] removed {removedCount} stray hire(s). Any left elsewhere are next to a ward that is not currently loaded, and will be cleaned when you load that area.");
            }
        }

        // Retries the stray cleanup until a ward is loaded and it has run once.
        private System.Collections.IEnumerator RunStrayHireCleanupRoutine()
        {
            // Each attempt is followed by a CleanupInterval (10 s) wait. The loop ends as soon as
            // a pass completes or the option is turned off.
            while (!s_cleanupDone && CleanupStrayHires.Value)
            {
                RunStrayHireCleanup();
                if (s_cleanupDone)
                {
                    yield break;
                }
                yield return new UnityEngine.WaitForSeconds(CleanupInterval);
            }
        }

        /// <summary>
        /// Invoked by Jotunn's event and directly from Awake. TryRegisterAll guards itself against
        /// running twice once registration is done.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            TryRegisterAll();
        }

        private void Start()
        {
            // Both coroutines run on the plugin's GameObject, so they stop if that object is
            // destroyed.
            StartCoroutine(RunStrayHireCleanupRoutine());
            StartCoroutine(CleanupStrayCropsRoutine());
        }

        // Cleans up phantom crop ZDOs that lack a creator ID.
        private System.Collections.IEnumerator CleanupStrayCropsRoutine()
        {
            // The option is checked only here. Once the loop starts, turning CleanupStrayHires off
            // has no effect until restart.
            if (!CleanupStrayHires.Value) yield break;
            while (true)
            {
                // Polls every 5 s until this peer is the server and the scene and ZDO manager
                // exist. Those conditions are not checked again inside the inner loop.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZNetScene.instance || ZDOMan.instance == null)
                {
                    yield return new UnityEngine.WaitForSeconds(5f);
                    continue;
                }
                // One 2-second pause before the first sweep.
                yield return new UnityEngine.WaitForSeconds(2f);
                // Each sweep visits these prefab names one by one. Any owned, persistent ZDO of
                // one of them that carries no creator is destroyed.
                string[] cropPrefabs = { "sapling_seedcarrot", "sapling_carrot", "sapling_seedturnip", "sapling_turnip", "sapling_seedonion", "sapling_onion", "sapling_seedkale", "sapling_Kale", "sapling_barley", "sapling_flax", "sapling_jotunpuffs", "sapling_magecap", "sapling_poteitr" };
                while (true)
                {
                    int removed = 0;
                    foreach (string prefab in cropPrefabs)
                    {
                        List<ZDO> zdos = new List<ZDO>();
                        int index = 0;
                        // Unlike the hire cleanup, this loop yields a frame between chunks, so a
                        // large world spreads the gathering over several frames.
                        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index))
                        {
                            yield return null;
                        }
                        int destroyedThisFrame = 0;
                        foreach (ZDO zdo in zdos)
                        {
                            if (zdo != null && zdo.IsOwner() && zdo.Persistent)
                            {
                                // A ZDO without a creator value reads as 0 through the default
                                // argument, and that is the case that gets removed.
                                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                                if (creator == 0L)
                                {
                                    ZDOMan.instance.DestroyZDO(zdo);
                                    removed++;
                                    destroyedThisFrame++;
                                    // Pause after every 20 removals.
                                    if (destroyedThisFrame >= 20)
                                    {
                                        // The counter is reset and one frame is yielded after
                                        // every 20 removals. It is declared per prefab, so
                                        // removing 45 saplings of one kind yields after the 20th
                                        // and the 40th.
                                        destroyedThisFrame = 0;
                                        yield return null; 
                                    }
                                }
                            }
                        }
                    }
                    // The total covers all prefab names in the sweep and is logged only when
                    // something was removed.
                    if (removed > 0)
                    {
                        Jotunn.Logger.LogWarning($"[Blue Collar Trolls] Cleared {removed} phantom crop ZDOs that lacked a creator ID!");
                    }
                    // The next sweep starts CleanupInterval (10 s) later, and the loop never ends
                    // on its own.
                    yield return new UnityEngine.WaitForSeconds(CleanupInterval);
                }
            }
        }

        private void Update()
        {
            // Flushed every frame, before any registration or HUD work.
            MyMods.HallClient.Flush();

            // Drains until the queue reports empty, so actions queued while draining also run this
            // frame. Each action is isolated, so one throwing does not stop the ones after it.
            while (m_mainThread.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Blue Collar Trolls: " + ex.Message);
                }
            }

            // GetKeyDown is true only on the frame the key goes down, so holding F7 toggles once.
            // Writing the entry keeps the new state in the config.
            if (Input.GetKeyDown(HudToggleKey.Value))
            {
                HudVisible.Value = !HudVisible.Value;
            }

            // Both run every frame, before and after registration completes.
            ObjLoader.RepairPendingMaterials();
            CharacterInteractionPatch.TickChestAllow();

            // After registration, this branch keeps retrying any menu group that has not been
            // added yet, then keeps unlocking pieces. The return skips the retry timer below.
            if (m_registrationDone)
            {
                if (!m_piecesAdded || !m_claimMenuAdded || !m_collectorMenuAdded)
                {
                    AddPiecesToMenu();
                }
                EnsureLocalPlayerKnownPieces();
                return;
            }

            // When ZNetScene first appears, allow the find failure to be logged again.
            if (ZNetScene.instance != null && !m_sawZNetScene)
            {
                // A lookup failure before ZNetScene existed is expected. Clearing the flag once,
                // when the scene first appears, lets a genuine failure after that be logged.
                m_sawZNetScene = true;
                m_loggedFindFailure = false;
            }

            // m_retryTimer starts at 0, so the first Update calls TryRegisterAll right away and
            // every second afterwards.
            m_retryTimer -= Time.deltaTime;
            if (m_retryTimer <= 0f)
            {
                m_retryTimer = 1.0f;
                TryRegisterAll();
            }
        }

        // Ensure the mod's build pieces are known to the local player so they
        // appear in the Hammer menu. Stops polling once all are known.
        private void EnsureLocalPlayerKnownPieces()
        {
            // m_piecesKnown ends the polling for the rest of the session. Until a local player
            // exists there is no one to unlock pieces for.
            if (m_piecesKnown || Player.m_localPlayer == null)
            {
                return;
            }

            // The timer starts at 0, so the first check happens at once, and later checks come
            // every 1.5 s.
            m_knownCheckTimer -= Time.deltaTime;
            if (m_knownCheckTimer > 0f)
            {
                return;
            }
            m_knownCheckTimer = 1.5f; // check every 1.5 s until known

            // A prefab that PrefabManager does not have is skipped and does not hold up
            // completion. A missing claim stake, by contrast, keeps allFound false.
            bool allFound = true;
            for (int i = 0; i < PrefabNames.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabNames[i]);
                if (prefab == null)
                {
                    continue;
                }
                if (!UnlockPiece(prefab))
                {
                    allFound = false;
                }
            }
            // The four plot prefabs are unlocked by the same rule as the ward prefabs.
            for (int i = 0; i < PlotPrefabNames.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(PlotPrefabNames[i]);
                if (prefab == null)
                {
                    continue;
                }
                if (!UnlockPiece(prefab))
                {
                    allFound = false;
                }
            }
            // Only the claim stake among the stakes is checked here; the collector stake is not
            // part of this loop.
            GameObject claim = PrefabManager.Instance.GetPrefab(ClaimPrefabName);
            if (claim == null || !UnlockPiece(claim))
            {
                allFound = false;
            }

            // RefreshHammerCategories runs once, on the pass where every checked piece is known.
            if (allFound)
            {
                m_piecesKnown = true;
                RefreshHammerCategories();
                Jotunn.Logger.LogInfo("Blue Collar Trolls: all build pieces unlocked and known in Hammer menu.");
            }
        }

        // Add one piece to the local player's known list if not already present.
        // Returns true when the piece is now known (already or freshly added).
        private static bool UnlockPiece(GameObject prefab)
        {
            // A prefab without a Piece counts as known, so it cannot keep the polling alive.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                return true;
            }
            // Known state is keyed by Piece.m_name, so two prefabs that share a display name also
            // share this check.
            if (!Player.m_localPlayer.IsRecipeKnown(piece.m_name))
            {
                // Both Player methods are found by reflection once and cached in statics. If a
                // lookup returns null, the ?.Invoke below skips that call.
                if (s_addKnownPieceMethod == null)
                {
                    s_addKnownPieceMethod = typeof(Player).GetMethod("AddKnownPiece", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                if (s_updateAvailablePiecesListMethod == null)
                {
                    s_updateAvailablePiecesListMethod = typeof(Player).GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                try
                {
                    // AddKnownPiece records the piece, and UpdateAvailablePiecesList rebuilds the
                    // build list so the entry shows up. A throw from either call is swallowed.
                    s_addKnownPieceMethod?.Invoke(Player.m_localPlayer, new object[] { piece });
                    s_updateAvailablePiecesListMethod?.Invoke(Player.m_localPlayer, null);
                }
                catch
                {
                    // best-effort
                }
            }
            // The state is read again after the attempt, so a failed or skipped reflection call
            // reports false and the next poll tries again.
            return Player.m_localPlayer.IsRecipeKnown(piece.m_name);
        }

        private static void RefreshHammerCategories()
        {
            try
            {
                // RefreshCategories is a non-public instance method of Jotunn's PieceManager. It
                // is found once, cached, and invoked on the singleton, and any failure is ignored.
                if (s_refreshCategoriesMethod == null)
                {
                    s_refreshCategoriesMethod = typeof(PieceManager).GetMethod("RefreshCategories", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                s_refreshCategoriesMethod?.Invoke(PieceManager.Instance, null);
            }
            catch
            {
                // best-effort
            }
        }

        private void TryRegisterAll()
        {
            // Returns at once when the master toggle or build pieces are off, or once both stakes
            // are registered.
            if (!Enabled.Value || !AddBuildPieces.Value || m_registrationDone)
            {
                return;
            }

            // Without a base prefab nothing can be cloned. The warning logs once, and the flag is
            // reset when ZNetScene first appears.
            GameObject basePrefab = FindPieceBasePrefab();
            if (basePrefab == null)
            {
                if (!m_loggedFindFailure)
                {
                    m_loggedFindFailure = true;
                    Jotunn.Logger.LogWarning("Blue Collar Trolls: base piece not found yet (" + s_wardFindDiagnostic + "). Retrying.");
                }
                return;
            }

            // Each unregistered kind gets its own try. A kind that throws keeps its flag false and
            // is attempted again on the next call.
            for (int i = 0; i < PrefabNames.Length; i++)
            {
                if (!PrefabRegistered[i])
                {
                    try
                    {
                        RegisterPrefab(i, basePrefab);
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogError($"Blue Collar Trolls: failed to register '{PieceNames[i]}': {ex}");
                    }
                }
            }

            // Plots, beds and stakes each skip the entries already registered, so running these on
            // every retry does not clone twice.
            RegisterPlotPrefabs();
            RegisterBedPrefabs();
            RegisterClaimStake();
            RegisterCollectorStake();

            // Menu entries are attempted right after registering, in case the Hammer table already
            // exists. Otherwise OnPiecesRegistered or Update retries them.
            AddPiecesToMenu();
            // Completion depends only on the two stakes. Once both exist, Update stops calling
            // this method, so a ward kind or plot that has not registered by then stays
            // unregistered.
            m_registrationDone = s_claimRegistered && s_collectorRegistered;
        }

        // Replaces any existing Container on the prefab with a fresh larder
        // of this mod's own name and size.
        internal static void AddLarder(GameObject prefab, string name, int width = 4, int height = 6)
        {
            // DestroyImmediate is used because Unity's Destroy is deferred to the end of the
            // frame, which would leave the old Container in place while the new one is added.
            Container existing = prefab.GetComponent<Container>();
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing);
            }

            Container container = prefab.AddComponent<Container>();
            container.m_name = name;
            container.m_width = width;
            container.m_height = height;
            // Each larder is private, skips the guard-stone check, is never auto-destroyed when
            // empty, and starts with no default items.
            container.m_privacy = Container.PrivacySetting.Private;
            container.m_checkGuardStone = false;
            container.m_autoDestroyEmpty = false;
            container.m_defaultItems = null;
        }

        // Makes a clone a buildable piece: Piece, WearNTear and a persistent
        // ZNetView, copying settings from a vanilla buildable template.
        private static void EnsureBuildableComponents(GameObject prefab, int kind)
        {
            // The template is looked up on every call. With no Piece and no template, the plain
            // defaults below apply instead.
            Piece piece = prefab.GetComponent<Piece>();
            GameObject donor = FindBuildableTemplate();
            Piece donorPiece = donor != null ? donor.GetComponent<Piece>() : null;
            // Template settings are copied only when the clone had no Piece of its own. A cloned
            // chest already has one, keeps its values, and receives only the overrides below.
            if (piece == null)
            {
                piece = prefab.AddComponent<Piece>();
                if (donorPiece != null)
                {
                    // Copy the template piece's settings.
                    piece.m_icon = donorPiece.m_icon;
                    piece.m_category = donorPiece.m_category;
                    piece.m_enabled = donorPiece.m_enabled;
                    piece.m_groundPiece = donorPiece.m_groundPiece;
                    piece.m_groundOnly = donorPiece.m_groundOnly;
                    piece.m_allowAltGroundPlacement = donorPiece.m_allowAltGroundPlacement;
                    piece.m_clipGround = donorPiece.m_clipGround;
                    piece.m_noInWater = donorPiece.m_noInWater;
                    piece.m_notOnWood = donorPiece.m_notOnWood;
                    piece.m_notOnTiltingSurface = donorPiece.m_notOnTiltingSurface;
                    piece.m_noClipping = donorPiece.m_noClipping;
                    piece.m_onlyInTeleportArea = donorPiece.m_onlyInTeleportArea;
                    piece.m_allowedInDungeons = donorPiece.m_allowedInDungeons;
                    piece.m_spaceRequirement = donorPiece.m_spaceRequirement;
                    piece.m_repairPiece = donorPiece.m_repairPiece;
                    piece.m_removePiece = donorPiece.m_removePiece;
                    piece.m_canBeRemoved = donorPiece.m_canBeRemoved;
                    piece.m_canRotate = donorPiece.m_canRotate;
                    piece.m_comfort = donorPiece.m_comfort;
                    piece.m_comfortGroup = donorPiece.m_comfortGroup;
                    piece.m_placeEffect = donorPiece.m_placeEffect;
                    piece.m_destroyedLootPrefab = donorPiece.m_destroyedLootPrefab;
                    piece.m_dlc = donorPiece.m_dlc;
                    piece.m_usage = donorPiece.m_usage;
                }
                else
                {
                    // No template found: fall back to plain defaults.
                    piece.m_enabled = true;
                    piece.m_category = Piece.PieceCategory.Misc;
                    piece.m_groundPiece = true;
                    piece.m_groundOnly = false;
                    piece.m_clipGround = false;
                    piece.m_noClipping = true;
                    piece.m_allowedInDungeons = false;
                    piece.m_spaceRequirement = 0f;
                    piece.m_repairPiece = false;
                    piece.m_removePiece = false;
                    piece.m_canBeRemoved = true;
                    piece.m_canRotate = true;
                }
            }

            // These overrides apply in every case. Every prefab gets a ground-placed, rotatable,
            // removable piece with no crafting station and no cost; menu pieces have their cost
            // set later by their finalize step.
            piece.m_repairPiece = false;
            piece.m_removePiece = false;
            piece.m_groundPiece = true;
            piece.m_groundOnly = false;
            piece.m_clipGround = true;
            piece.m_noClipping = false;
            piece.m_canRotate = true;
            piece.m_canBeRemoved = true;
            piece.m_enabled = true;
            // The kind selects the name and description. Stakes pass 7 and overwrite both right
            // after this call.
            piece.m_name = PieceNames[kind];
            piece.m_description = PieceDescriptions[kind];
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];

            // As with Piece, template damage and effect values are copied only when the WearNTear
            // is newly added.
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt == null)
            {
                wnt = prefab.AddComponent<WearNTear>();
                WearNTear donorWnt = donor != null ? donor.GetComponent<WearNTear>() : null;
                if (donorWnt != null)
                {
                    wnt.m_damages = donorWnt.m_damages;
                    wnt.m_materialType = donorWnt.m_materialType;
                    wnt.m_minToolTier = donorWnt.m_minToolTier;
                    wnt.m_hitEffect = donorWnt.m_hitEffect;
                    wnt.m_destroyedEffect = donorWnt.m_destroyedEffect;
                    wnt.m_hitNoise = donorWnt.m_hitNoise;
                    wnt.m_destroyNoise = donorWnt.m_destroyNoise;
                    wnt.m_burnable = donorWnt.m_burnable;
                }
                else
                {
                    wnt.m_materialType = WearNTear.MaterialType.Wood;
                    wnt.m_minToolTier = 0;
                }
            }
            // Strip any Destructible the clone carries.
            Destructible[] shards = prefab.GetComponentsInChildren<Destructible>(true);
            // The true argument also reaches inactive children, so no Destructible under the
            // prefab stays alongside the WearNTear.
            for (int i = 0; i < shards.Length; i++)
            {
                if (shards[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(shards[i]);
                }
            }
            // Every piece built here ends up with 1000 health and immunity to snow and ash damage,
            // and it does not act as structural support.
            wnt.m_health = 1000f;
            wnt.m_supports = false;
            wnt.m_noSupportWear = false;
            wnt.m_noRoofWear = false;
            wnt.m_snowDamageImmune = true;
            wnt.m_ashDamageImmune = true;
            // Drop the wear-state visuals and fragments.
            wnt.m_new = null;
            wnt.m_worn = null;
            wnt.m_broken = null;
            wnt.m_wet = null;
            wnt.m_fragmentRoots = new GameObject[0];
            wnt.m_autoCreateFragments = false;

            ZNetView zNetView = prefab.GetComponent<ZNetView>();
            if (zNetView == null)
            {
                zNetView = prefab.AddComponent<ZNetView>();
            }
            // A persistent ZNetView keeps placed instances in the world save.
            zNetView.m_persistent = true;
        }

        private static GameObject FindBuildableTemplate()
        {
            // Named candidates are tried first, and one is used only if it actually has a Piece.
            // Failing that, the first ZNetScene prefab with both a Piece and a WearNTear is taken,
            // so prefab order decides the result.
            GameObject workbench = FindPrefab("piece_workbench", "piece_wood_floor1x1", "piece_wood_wall1x1", "piece_stone_floor1x1");
            if (workbench != null && workbench.GetComponent<Piece>() != null)
            {
                return workbench;
            }
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab != null && prefab.GetComponent<Piece>() != null && prefab.GetComponent<WearNTear>() != null)
                    {
                        return prefab;
                    }
                }
            }
            return null;
        }

        private void RegisterPrefab(int kind, GameObject basePrefab)
        {
            // The clone is created under this mod's prefab name. On null the flag stays false, and
            // TryRegisterAll tries the kind again.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabNames[kind], basePrefab);
            if (clone == null)
            {
                Jotunn.Logger.LogWarning($"Blue Collar Trolls: failed to clone the base piece for '{PieceNames[kind]}'.");
                return;
            }

            // Slot 7 is the Union Hall. It gets an 8x8 larder plus the hall model, and every other
            // kind gets the default 4x6 larder.
            if (kind == 7)
            {
                AddLarder(clone, LarderNames[kind], 8, 8);
                UnionHallModel.TryAttach(clone);
            }
            else
            {
                AddLarder(clone, LarderNames[kind]);
            }

            // Runs after AddLarder, so this step only adjusts Piece, WearNTear and ZNetView and
            // leaves the new Container alone.
            EnsureBuildableComponents(clone, kind);

            // Attach the trolward component before registering the prefab.
            Trolward trolward = clone.AddComponent<Trolward>();
            // Every clone starts with kind index 0 whatever its PrefabNames slot. Only
            // m_initialIsUnionHall differs between clones.
            trolward.KindIndex = 0;
            trolward.m_initialKindIndex = 0;
            // Only kind 7 is the Union Hall.
            trolward.m_initialIsUnionHall = kind == 7;

            // The prefab is added to Jotunn first, then flagged, then written straight into
            // ZNetScene so lookups by name can find it.
            PrefabManager.Instance.AddPrefab(clone);
            PrefabRegistered[kind] = true;
            ForceRegisterInZNetScene(clone);
            Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{PrefabNames[kind]}' ({PieceNames[kind]}) cloned from '{basePrefab.name}' buildable={(clone.GetComponent<Piece>() != null)}/{(clone.GetComponent<WearNTear>() != null)}/{(clone.GetComponent<Container>() != null)}.");
        }

        // Idempotently adds the prefab to ZNetScene's prefab list and
        // by-name table, never removing an existing entry.
        private static void ForceRegisterInZNetScene(GameObject prefab)
        {
            // Does nothing when the prefab or the scene is missing. The list entry is added only
            // if absent.
            if (prefab == null)
            {
                return;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }

            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            // The key is the stable hash of the prefab's name. Assigning through the indexer adds
            // the entry, or replaces whatever was stored under that hash.
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            try
            {
                // The table is private, so it is read by reflection. If the field was not found,
                // this call throws and the error is logged as a warning.
                System.Collections.IDictionary named = (System.Collections.IDictionary)s_namedPrefabsField.GetValue(scene);
                if (named != null)
                {
                    named[hash] = prefab;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"Blue Collar Trolls: could not force-register '{prefab.name}' in ZNetScene name table: {ex}");
            }
        }

        private void OnPiecesRegistered()
        {
            AddPiecesToMenu();
        }

        /// <summary>
        /// Called from TryRegisterAll, from the piece event and from Update. The three flags let
        /// the ward/plot group and each stake be added at different times.
        /// </summary>
        private void AddPiecesToMenu()
        {
            if (!Enabled.Value || !AddBuildPieces.Value)
            {
                return;
            }

            // Once all three groups are in the menu, every further call returns at once.
            if (m_piecesAdded && m_claimMenuAdded && m_collectorMenuAdded)
            {
                return;
            }

            // Without the Hammer table there is nowhere to add entries, and the next call tries
            // again.
            if (PieceManager.Instance == null || PieceManager.Instance.GetPieceTable("Hammer") == null)
            {
                return;
            }

            // addedOne turns true after any AddPiece or AddPlotPiece call that does not throw,
            // including kinds 0–6, which return without adding. Once m_piecesAdded is true these
            // two loops never run again.
            bool addedOne = m_piecesAdded;
            if (!m_piecesAdded)
            {
                for (int i = 0; i < PrefabNames.Length; i++)
                {
                    if (PrefabRegistered[i])
                    {
                        try
                        {
                            AddPiece(i);
                            addedOne = true;
                        }
                        catch (Exception ex)
                        {
                            Jotunn.Logger.LogError($"Blue Collar Trolls: failed to add '{PieceNames[i]}' to the Hammer menu: {ex}");
                        }
                    }
                }
            }

            if (!m_piecesAdded)
            {
                for (int i = 0; i < PlotPrefabNames.Length; i++)
                {
                    if (PlotPrefabRegistered[i])
                    {
                        try
                        {
                            AddPlotPiece(i);
                            addedOne = true;
                        }
                        catch (Exception ex)
                        {
                            Jotunn.Logger.LogError($"Blue Collar Trolls: failed to add '{PlotPieceNames[i]}' to the Hammer menu: {ex}");
                        }
                    }
                }
            }

            if (!m_piecesAdded)
            {
                m_piecesAdded = addedOne;
            }

            // Each stake has its own flag and is added as soon as it is registered, independently
            // of the ward and plot group.
            if (s_claimRegistered && !m_claimMenuAdded)
            {
                try
                {
                    AddClaimPiece();
                    m_claimMenuAdded = true;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogError($"Blue Collar Trolls: failed to add 'Claim Stake' to the Hammer menu: {ex}");
                }
            }
            if (s_collectorRegistered && !m_collectorMenuAdded)
            {
                try
                {
                    AddCollectorPiece();
                    m_collectorMenuAdded = true;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogError($"Blue Collar Trolls: failed to add 'Collector Stake' to the Hammer menu: {ex}");
                }
            }
        }

        private void AddPiece(int kind)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabNames[kind]);
            if (prefab == null)
            {
                return;
            }

            // Kinds 0–6 remain registered prefabs but get no Hammer entry. Only slot 7, the Union
            // Hall, reaches the code below.
            if (kind != 7)
            {
                // Only the Union Hall gets a Hammer menu entry.
                return;
            }

            // Registered under the custom DFG category of the Hammer table, with an icon that may
            // be null when no icon file is found.
            PieceConfig config = new PieceConfig
            {
                Name = PieceNames[kind],
                Description = PieceDescriptions[kind],
                PieceTable = "Hammer",
                Category = "DFG",
                Enabled = true,
                Icon = LoadIconForKind(kind)
            };

            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));

            try
            {
                // Also registered directly in the Hammer table. A failure here is logged, and the
                // menu entry added above stays.
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
                Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{PieceNames[kind]}' in the Hammer PieceTable under 'DFG'.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Blue Collar Trolls: could not register '{PieceNames[kind]}' in the Hammer PieceTable: {ex}");
            }

            // Called after registration, and sets the name, category, icon and 10 Stone cost
            // directly on the prefab's Piece.
            FinalizeBuildablePiece(prefab, kind);
            Jotunn.Logger.LogInfo($"Blue Collar Trolls: added '{PieceNames[kind]}' build piece to the Hammer menu.");
        }

        private static ItemDrop ResolveStoneItem()
        {
            // Only a found item is cached, so after a miss every call scans again.
            if (s_stoneItem != null)
            {
                return s_stoneItem;
            }

            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The first
            // requirement whose item object is named Stone and has shared item data is taken.
            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            foreach (Piece piece in pieces)
            {
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }
                for (int i = 0; i < piece.m_resources.Length; i++)
                {
                    Piece.Requirement req = piece.m_resources[i];
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }
                    if (req.m_resItem.name != "Stone")
                    {
                        continue;
                    }
                    if (req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                    {
                        continue;
                    }
                    s_stoneItem = req.m_resItem;
                    return s_stoneItem;
                }
            }
            return null;
        }

        // Sets the piece's name, description, category, icon and a
        // 10 Stone build cost.
        private static void FinalizeBuildablePiece(GameObject prefab, int kind)
        {
            // A null prefab, or one without a Piece, is left untouched.
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            piece.m_name = PieceNames[kind];
            piece.m_description = PieceDescriptions[kind];

            piece.m_craftingStation = null;
            piece.m_usage = Piece.UsageTagFlags.None;

            // Jotunn returns the category value for this name, creating it if needed, so every
            // piece placed in DFG gets the same category.
            piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");

            // A missing icon file keeps whatever icon the Piece already has.
            Sprite icon = LoadIconForKind(kind);
            if (icon != null)
            {
                piece.m_icon = icon;
            }

            ItemDrop stoneItem = ResolveStoneItem();
            // Without a usable Stone item the piece is free to build, and a warning is logged.
            if (stoneItem == null)
            {
                piece.m_resources = new Piece.Requirement[0];
                Jotunn.Logger.LogWarning($"Blue Collar Trolls: '{PieceNames[kind]}' has no build cost - a usable Stone item was not found.");
            }
            else
            {
                // Costs 10 Stone. m_recover returns the stone when the piece is removed.
                piece.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement { m_resItem = stoneItem, m_amount = 10, m_recover = true }
                };
            }

            Jotunn.Logger.LogInfo($"Blue Collar Trolls: '{PieceNames[kind]}' build cost = " +
                (stoneItem != null ? "10 Stone (real item)" : "none") + $", category={piece.m_category}, usage={piece.m_usage}.");
        }

        // Registers the 4x4 and 8x8 farm plots.
        private void RegisterPlotPrefabs()
        {
            // Plot index 0 uses size 4 and index 1 uses size 8. The size selects the model, the
            // icon and the health.
            int[] sizes = { 4, 8 };
            for (int index = 0; index < sizes.Length; index++)
            {
                if (!PlotPrefabRegistered[index])
                {
                    try
                    {
                        int size = sizes[index];
                        GameObject prefab = FarmPlotModel.CreatePlotPrefab(size);
                        EnsurePlotBuildableComponents(prefab, index, size);
                        PrefabManager.Instance.AddPrefab(prefab);
                        // The prefab is activated only after its components are set and it has
                        // been added to Jotunn.
                        prefab.SetActive(true);
                        PlotPrefabRegistered[index] = true;
                        ForceRegisterInZNetScene(prefab);
                        Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{PlotPrefabNames[index]}' ({PlotPieceNames[index]}).");
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogError($"Blue Collar Trolls: failed to register plot '{PlotPieceNames[index]}': {ex}");
                    }
                }
            }
        }

        private void RegisterBedPrefabs()
        {
            // "garden" maps to plot index 2 and "tree" to index 3. Both pass size 4, so each bed
            // gets 400 health.
            string[] sources = { "garden", "tree" };
            int[] indices = { 2, 3 };
            for (int plot = 0; plot < sources.Length; plot++)
            {
                int index = indices[plot];
                if (!PlotPrefabRegistered[index])
                {
                    try
                    {
                        GameObject prefab = FarmPlotModel.CreateBedPrefab(sources[plot], PlotPrefabNames[index]);
                        EnsurePlotBuildableComponents(prefab, index, 4);
                        PrefabManager.Instance.AddPrefab(prefab);
                        prefab.SetActive(true);
                        PlotPrefabRegistered[index] = true;
                        ForceRegisterInZNetScene(prefab);
                        Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{PlotPrefabNames[index]}' ({PlotPieceNames[index]}).");
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogError($"Blue Collar Trolls: failed to register plot '{PlotPieceNames[index]}': {ex}");
                    }
                }
            }
        }

        private void RegisterClaimStake()
        {
            // Returns at once after a successful registration, since TryRegisterAll keeps calling
            // this until both stakes exist.
            if (s_claimRegistered)
            {
                return;
            }

            // Without a sign the flag stays false, so TryRegisterAll comes back to this every
            // second.
            GameObject sign = FindSignPrefab();
            if (sign == null)
            {
                if (!s_loggedMissingSign)
                {
                    s_loggedMissingSign = true;
                    Jotunn.Logger.LogWarning("Blue Collar Trolls: sign prefab is not loaded yet. Claim Stake will be added once it is.");
                }
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ClaimPrefabName, sign);
            if (clone == null)
            {
                Jotunn.Logger.LogWarning("Blue Collar Trolls: failed to clone the sign for the Claim Stake.");
                return;
            }

            // The ClaimStake component is added only if the sign clone does not already carry one.
            // The model goes on before the buildable components.
            if (clone.GetComponent<ClaimStake>() == null)
            {
                clone.AddComponent<ClaimStake>();
            }
            ClaimStakeModel.TryAttach(clone);
            // Passing 7 borrows the Union Hall name and description, which the block below
            // replaces.
            EnsureBuildableComponents(clone, 7);

            Piece piece = clone.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "Claim Stake";
                piece.m_description = "Plant this in a stand of trees or on a vein. Assign a troll to it from the union rep and that troll works inside its radius.";
                piece.m_craftingStation = null;
                // Free at this stage; AddClaimPiece sets the real cost of 2 Wood.
                piece.m_resources = new Piece.Requirement[0];
            }

            PrefabManager.Instance.AddPrefab(clone);
            clone.SetActive(true);
            ForceRegisterInZNetScene(clone);
            s_claimRegistered = true;
            Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{ClaimPrefabName}' (Claim Stake) cloned from '{sign.name}'.");
        }

        private void AddClaimPiece()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(ClaimPrefabName);
            if (prefab == null)
            {
                return;
            }
            Piece existingPiece = prefab.GetComponent<Piece>();
            // Uses the icon file when present, otherwise the sign's existing icon.
            Sprite icon = LoadIconFile("claim_stake_icon.jpg");
            if (icon == null && existingPiece != null)
            {
                icon = existingPiece.m_icon;
            }
            PieceConfig config = new PieceConfig
            {
                Name = "Claim Stake",
                Description = "Plant this in a stand of trees or on a vein. Assign a troll to it from the union rep and that troll works inside its radius.",
                PieceTable = "Hammer",
                Category = "DFG",
                Enabled = true,
                Icon = icon
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
            try
            {
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Blue Collar Trolls: could not register 'Claim Stake' in the Hammer PieceTable: {ex}");
            }

            // The prefab's own Piece is edited after the menu registration: renamed, given the DFG
            // category and icon, and charged 2 Wood when a Wood item is found. Otherwise it stays
            // free.
            if (existingPiece != null)
            {
                existingPiece.m_name = "Claim Stake";
                existingPiece.m_description = config.Description;
                existingPiece.m_craftingStation = null;
                existingPiece.m_usage = Piece.UsageTagFlags.None;
                existingPiece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
                if (icon != null)
                {
                    existingPiece.m_icon = icon;
                }

                ItemDrop woodItem = ResolveWoodItem();
                if (woodItem != null)
                {
                    existingPiece.m_resources = new Piece.Requirement[]
                    {
                        new Piece.Requirement { m_resItem = woodItem, m_amount = 2, m_recover = true }
                    };
                }
            }

            Jotunn.Logger.LogInfo("Blue Collar Trolls: added 'Claim Stake' build piece to the Hammer menu.");
        }

        // The collector stake: the same signpost clone the claim stake uses,
        // registered under its own prefab id.
        private void RegisterCollectorStake()
        {
            // Unlike the claim stake this logs nothing when the sign is missing, so the one-time
            // claim warning covers both.
            if (s_collectorRegistered)
            {
                return;
            }

            GameObject sign = FindSignPrefab();
            if (sign == null)
            {
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(CollectorPrefabName, sign);
            if (clone == null)
            {
                Jotunn.Logger.LogWarning("Blue Collar Trolls: failed to clone the sign for the Collector Stake.");
                return;
            }

            if (clone.GetComponent<CollectorStake>() == null)
            {
                clone.AddComponent<CollectorStake>();
            }
            // Uses AttachVisual, where the claim stake uses TryAttach.
            ClaimStakeModel.AttachVisual(clone);
            // Kind 7 again supplies placeholder text, which the next block replaces.
            EnsureBuildableComponents(clone, 7);

            Piece piece = clone.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "Collector Stake";
                piece.m_description = "A mooring for a collector blimp. Places a landing pad that stores what the blimp hauls home. The blimp eats from the union hall like the rest of the crew.";
                piece.m_craftingStation = null;
                piece.m_resources = new Piece.Requirement[0];
            }

            PrefabManager.Instance.AddPrefab(clone);
            clone.SetActive(true);
            ForceRegisterInZNetScene(clone);
            s_collectorRegistered = true;
            Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{CollectorPrefabName}' (Collector Stake) cloned from '{sign.name}'.");
        }

        private void AddCollectorPiece()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(CollectorPrefabName);
            if (prefab == null)
            {
                return;
            }
            Piece existingPiece = prefab.GetComponent<Piece>();
            // Uses its own icon file when present, otherwise the sign's icon.
            Sprite icon = LoadIconFile("collector_stake_icon.jpg");
            if (icon == null && existingPiece != null)
            {
                icon = existingPiece.m_icon;
            }
            PieceConfig config = new PieceConfig
            {
                Name = "Collector Stake",
                Description = "A mooring for a collector blimp. Places a landing pad that stores what the blimp hauls home. The blimp eats from the union hall like the rest of the crew.",
                PieceTable = "Hammer",
                Category = "DFG",
                Enabled = true,
                Icon = icon
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
            try
            {
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Blue Collar Trolls: could not register 'Collector Stake' in the Hammer PieceTable: {ex}");
            }

            // Same final edit as the claim stake, except the cost is 10 Wood when a Wood item is
            // found.
            if (existingPiece != null)
            {
                existingPiece.m_name = "Collector Stake";
                existingPiece.m_description = config.Description;
                existingPiece.m_craftingStation = null;
                existingPiece.m_usage = Piece.UsageTagFlags.None;
                existingPiece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
                if (icon != null)
                {
                    existingPiece.m_icon = icon;
                }

                ItemDrop woodItem = ResolveWoodItem();
                if (woodItem != null)
                {
                    existingPiece.m_resources = new Piece.Requirement[]
                    {
                        new Piece.Requirement { m_resItem = woodItem, m_amount = 10, m_recover = true }
                    };
                }
            }

            Jotunn.Logger.LogInfo("Blue Collar Trolls: added 'Collector Stake' build piece to the Hammer menu.");
        }

        /// <summary>
        /// Any existing Piece, WearNTear and ZNetView are reused and overwritten. Nothing is copied
        /// from a template.
        /// </summary>
        private static void EnsurePlotBuildableComponents(GameObject prefab, int index, int size)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                piece = prefab.AddComponent<Piece>();
            }
            piece.m_icon = FarmPlotModel.GetPlotIcon(size);

            piece.m_name = PlotPieceNames[index];
            piece.m_description = PlotPieceDescriptions[index];
            piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
            piece.m_enabled = true;
            piece.m_groundPiece = true;
            piece.m_clipGround = true;
            piece.m_noClipping = false;
            piece.m_canRotate = true;
            piece.m_repairPiece = false;
            piece.m_removePiece = false;
            piece.m_canBeRemoved = true;

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt == null)
            {
                wnt = prefab.AddComponent<WearNTear>();
            }
            // Larger plots get more durability.
            wnt.m_health = (size == 8) ? 800f : 400f;
            wnt.m_materialType = WearNTear.MaterialType.Wood;
            // Roof and support wear are both off, so a plot does not decay in the open or without
            // support.
            wnt.m_noRoofWear = true;
            wnt.m_noSupportWear = true;
            wnt.m_supports = false;
            wnt.m_snowDamageImmune = true;
            wnt.m_ashDamageImmune = true;

            ZNetView zNetView = prefab.GetComponent<ZNetView>();
            if (zNetView == null)
            {
                zNetView = prefab.AddComponent<ZNetView>();
            }
            // Persistent, so placed plots and beds are kept in the world save.
            zNetView.m_persistent = true;
        }

        private void AddPlotPiece(int index)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(PlotPrefabNames[index]);
            if (prefab == null)
            {
                return;
            }

            // Reuse the crafted icon from EnsurePlotBuildableComponents (bed icon for beds).
            Piece plotPiece = prefab.GetComponent<Piece>();
            // Prefers the icon set during registration. Falls back to the 8x8 icon for index 1 and
            // the 4x4 icon for every other index.
            Sprite plotIcon = plotPiece != null && plotPiece.m_icon != null ? plotPiece.m_icon : FarmPlotModel.GetPlotIcon(index == 1 ? 8 : 4);

            PieceConfig config = new PieceConfig
            {
                Name = PlotPieceNames[index],
                Description = PlotPieceDescriptions[index],
                PieceTable = "Hammer",
                Category = "DFG",
                Enabled = true,
                Icon = plotIcon
            };

            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));

            try
            {
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
                Jotunn.Logger.LogInfo($"Blue Collar Trolls: registered '{PlotPieceNames[index]}' in the Hammer PieceTable under 'DFG'.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Blue Collar Trolls: could not register '{PlotPieceNames[index]}' in the Hammer PieceTable: {ex}");
            }
            // Cost, category and final text are applied after the menu registration.
            FinalizePlotBuildablePiece(prefab, index);
            Jotunn.Logger.LogInfo($"Blue Collar Trolls: added '{PlotPieceNames[index]}' build piece to the Hammer menu.");
        }

        private static void FinalizePlotBuildablePiece(GameObject prefab, int index)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            piece.m_name = PlotPieceNames[index];
            piece.m_description = PlotPieceDescriptions[index];

            piece.m_craftingStation = null;
            piece.m_usage = Piece.UsageTagFlags.None;

            piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");

            // Whenever GetPlotIcon returns a sprite, it replaces the icon: the 8x8 icon for index
            // 1, the 4x4 icon for indices 0, 2 and 3.
            Sprite icon = FarmPlotModel.GetPlotIcon(index == 1 ? 8 : 4); if (icon != null) piece.m_icon = icon;

            ItemDrop stoneItem = ResolveStoneItem();
            ItemDrop woodItem = ResolveWoodItem();
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            // Index 0 costs 4 Wood and 2 Stone, index 1 costs 8 and 4, index 2 costs 4 and 2, and
            // index 3 costs 8 and 2. A missing item is left out, but the log still reports the
            // planned amounts.
            int woodAmount = (index == 1 || index == 3) ? 8 : 4;
            int stoneAmount = (index == 1) ? 4 : 2;
            if (woodItem != null)
            {
                resources.Add(new Piece.Requirement { m_resItem = woodItem, m_amount = woodAmount, m_recover = true });
            }
            if (stoneItem != null)
            {
                resources.Add(new Piece.Requirement { m_resItem = stoneItem, m_amount = stoneAmount, m_recover = true });
            }
            piece.m_resources = resources.ToArray();

            Jotunn.Logger.LogInfo($"Blue Collar Trolls: '{PlotPieceNames[index]}' build cost = {woodAmount} Wood, {stoneAmount} Stone.");
        }

        private static ItemDrop ResolveWoodItem()
        {
            // Same scan and caching as ResolveStoneItem, but matching the item object named Wood.
            if (s_woodItem != null)
            {
                return s_woodItem;
            }

            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            foreach (Piece piece in pieces)
            {
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }
                for (int i = 0; i < piece.m_resources.Length; i++)
                {
                    Piece.Requirement req = piece.m_resources[i];
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }
                    if (req.m_resItem.name != "Wood")
                    {
                        continue;
                    }
                    if (req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                    {
                        continue;
                    }
                    s_woodItem = req.m_resItem;
                    return s_woodItem;
                }
            }
            return null;
        }

        // Static helpers used by the trollward component.
        internal static int GetHuntMask()
        {
            // LayerMask.GetMask yields 0 only when none of the names exist. -1 then selects every
            // layer, so the scan widens rather than finding nothing.
            int mask = LayerMask.GetMask(new string[] { "character", "character_net", "character_ghost" });
            return mask != 0 ? mask : -1;
        }

        internal static int GetObjectMask()
        {
            // Same fallback to -1 when none of these layers exist.
            int mask = LayerMask.GetMask(new string[] { "Default", "static_solid", "terrain", "piece" });
            return mask != 0 ? mask : -1;
        }

        // Pickup scan mask: includes the item layer dropped resources lie on.
        internal static int GetResourceMask()
        {
            // Adds the item layer and leaves out terrain and piece.
            int mask = LayerMask.GetMask(new string[] { "Default", "static_solid", "item" });
            return mask != 0 ? mask : -1;
        }

        internal static int GetPieceMask()
        {
            // Same fallback to every layer when neither name exists.
            int mask = LayerMask.GetMask(new string[] { "piece" , "Default" });
            return mask != 0 ? mask : -1;
        }

        private static bool IsVanillaPrefabReady()
        {
            // Readiness means ZNetScene exists and holds at least one prefab. Awake uses this to
            // register immediately.
            return ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0;
        }

        // The piece every trolward clones: the vanilla chest first, then any
        // chest-like storage prefab, and a ward only as a last resort.
        private static GameObject FindPieceBasePrefab()
        {
            // Tries the plain wood chest first, then two other chest names. The diagnostic string
            // is shown in TryRegisterAll's retry warning.
            GameObject donor = FindPrefab(LarderModelName, "piece_chest", "piece_chest_private");
            if (donor != null)
            {
                s_wardFindDiagnostic = "dues box base from chest prefab '" + donor.name + "'";
                return donor;
            }
            // Next comes any chest-like Container prefab from the storage scan.
            GameObject storage = FindStorageModelPrefab();
            if (storage != null)
            {
                s_wardFindDiagnostic = "dues box base from storage prefab '" + storage.name + "'";
                return storage;
            }
            GameObject wardModel = FindBaseWardPrefab();
            if (wardModel != null)
            {
                // Appends to the diagnostic that FindBaseWardPrefab has just written.
                s_wardFindDiagnostic += " (from ward fallback - no chest prefab found)";
            }
            return wardModel;
        }

        /// <summary>
        /// Once a storage scan has recorded names, only membership counts, case-insensitively.
        /// Before that, a substring test is used, which also matches "vault":
        /// "piece_chest_blackmetal" passes it, for example.
        /// </summary>
        internal static bool IsChestLikeName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }
            if (s_chestLikeNames.Count > 0)
            {
                return s_chestLikeNames.Contains(prefabName);
            }
            return prefabName.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("crate", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("storage", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("box", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Scans ZNetScene for Container prefabs, records the chest-like ones
        // and returns the first of them; logs the scan once.
        private static GameObject FindStorageModelPrefab()
        {
            // Every call rescans and adds to the static set, where duplicates collapse. The first
            // chest-like Container, in ZNetScene order, is returned.
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
            {
                return null;
            }
            List<string> chestNames = new List<string>();
            List<string> allContainers = new List<string>();
            GameObject fallback = null;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Container>() == null)
                {
                    continue;
                }
                allContainers.Add(prefab.name);
                bool chestLike = prefab.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.name.IndexOf("crate", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.name.IndexOf("storage", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.name.IndexOf("box", StringComparison.OrdinalIgnoreCase) >= 0;
                if (chestLike)
                {
                    chestNames.Add(prefab.name);
                    s_chestLikeNames.Add(prefab.name);
                    if (fallback == null)
                    {
                        fallback = prefab;
                    }
                }
            }
            // The list of chest-like and all container prefabs is logged only on the first scan.
            if (!s_loggedStorageScan)
            {
                s_loggedStorageScan = true;
                string chestList = chestNames.Count > 0 ? string.Join(", ", chestNames) : "(none chest-like)";
                string allList = allContainers.Count > 0 ? string.Join(", ", allContainers) : "(none)";
                Jotunn.Logger.LogInfo("Blue Collar Trolls: dues box storage scan -> chest-like: " + chestList + "; all containers: " + allList);
            }
            return fallback;
        }

        // Last-resort fallback only: a ward, any private-area piece, or the
        // workbench.
        private static GameObject FindBaseWardPrefab()
        {
            // Named ward lookups come first. Next is a ZNetScene scan, where an exact name match,
            // or a PrivateArea prefab whose name contains "ward", returns at once in prefab order.
            string[] wardNames = { BaseWardName, "piece_ward_wood", "ward" };
            foreach (string name in wardNames)
            {
                GameObject candidate = PrefabManager.Instance?.GetPrefab(name);
                if (candidate != null)
                {
                    s_wardFindDiagnostic = "found via PrefabManager.GetPrefab('" + name + "')";
                    return candidate;
                }
            }

            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                List<string> privateAreaNames = new List<string>();
                List<KeyValuePair<float, GameObject>> privateAreas = new List<KeyValuePair<float, GameObject>>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    if (string.Equals(prefab.name, BaseWardName, StringComparison.OrdinalIgnoreCase))
                    {
                        s_wardFindDiagnostic = "found via ZNetScene scan of '" + prefab.name + "'";
                        return prefab;
                    }
                    PrivateArea priv = prefab.GetComponent<PrivateArea>();
                    if (priv != null)
                    {
                        if (prefab.name.IndexOf("ward", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            s_wardFindDiagnostic = "private-area ward-looking prefab '" + prefab.name + "' radius=" + priv.m_radius;
                            return prefab;
                        }
                        // Other PrivateArea prefabs are kept with their radius, and only the first
                        // 12 names go into the diagnostic.
                        privateAreas.Add(new KeyValuePair<float, GameObject>(priv.m_radius, prefab));
                        if (privateAreaNames.Count < 12)
                        {
                            privateAreaNames.Add(prefab.name + ":" + priv.m_radius.ToString("0.#"));
                        }
                    }
                }
                if (privateAreas.Count > 0)
                {
                    // The largest radius wins, and ties keep the earlier prefab: radii 10, 32 and
                    // 32 pick the first 32.
                    KeyValuePair<float, GameObject> biggest = privateAreas[0];
                    for (int i = 1; i < privateAreas.Count; i++)
                    {
                        if (privateAreas[i].Key > biggest.Key)
                        {
                            biggest = privateAreas[i];
                        }
                    }
                    s_wardFindDiagnostic = "no 'ward'-named piece; chose private-area prefab '" + biggest.Value.name + "' radius=" + biggest.Key.ToString("0.#") + " (candidates: " + string.Join(", ", privateAreaNames) + ")";
                    return biggest.Value;
                }
                s_wardFindDiagnostic = "no private-area prefabs in ZNetScene (count=" + ZNetScene.instance.m_prefabs.Count + ")";
            }
            else
            {
                s_wardFindDiagnostic = "ZNetScene not available";
            }

            // The workbench is the last fallback. Null here makes TryRegisterAll log and retry.
            GameObject workbench = PrefabManager.Instance?.GetPrefab("piece_workbench");
            if (workbench != null)
            {
                s_wardFindDiagnostic = "fallback piece_workbench (no ward/private-area piece found)";
                return workbench;
            }
            return null;
        }

        // The claim and collector stakes are cloned from the vanilla sign.
        private static GameObject FindSignPrefab()
        {
            // Named signs come first. Otherwise any Sign prefab is accepted, except this mod's own
            // BCT_ clones and StorageSign, so a stake is never cloned from another stake.
            GameObject direct = FindPrefab("sign", "piece_sign", "sign_notext");
            if (direct != null)
            {
                return direct;
            }
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null || prefab.GetComponent<Sign>() == null)
                    {
                        continue;
                    }
                    if (prefab.name.StartsWith("BCT_", StringComparison.Ordinal) || prefab.name == "StorageSign")
                    {
                        continue;
                    }
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Names are tried in priority order against ZNetScene, ignoring case. Only if none matches
        /// is PrefabManager asked for each name.
        /// </summary>
        private static GameObject FindPrefab(params string[] names)
        {
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (string wanted in names)
                {
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab != null && string.Equals(prefab.name, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            return prefab;
                        }
                    }
                }
            }
            foreach (string name in names)
            {
                GameObject candidate = PrefabManager.Instance?.GetPrefab(name);
                if (candidate != null)
                {
                    return candidate;
                }
            }
            return null;
        }

        // Icons live in the plugins/icons folder, one per trolward kind.
        // Returns null when the file is missing so the vanilla icon is kept.
        private static Sprite[] s_icons;

        /// <summary>
        /// The cache is sized to PrefabNames, and an out-of-range kind returns null.
        /// </summary>
        internal static Sprite LoadIconForKind(int kind)
        {
            if (s_icons == null || s_icons.Length != PrefabNames.Length)
            {
                s_icons = new Sprite[PrefabNames.Length];
            }
            if (kind < 0 || kind >= s_icons.Length)
            {
                return null;
            }
            // Only a loaded sprite is cached, so a missing file is looked for again on every call.
            if (s_icons[kind] != null)
            {
                return s_icons[kind];
            }

            // Kinds 5 and 6 reuse the farming icon. Kind 7 is the only PNG.
            string[] names =
            {
                "lumber_trolward_icon.jpg",
                "mining_trolward_icon.jpg",
                "farming_trolward_icon.jpg",
                "sorting_trolward_icon.jpg",
                "defense_trolward_icon.jpg",
                "farming_trolward_icon.jpg",
                "farming_trolward_icon.jpg",
                "union_hall_icon.png"
            };
            if (kind >= names.Length)
            {
                return null;
            }

            s_icons[kind] = LoadIconFile(names[kind]);
            return s_icons[kind];
        }

        // Loads any icon by filename from the plugins/icons folder. Returns
        // null when the file is missing so the caller keeps its fallback.
        internal static Sprite LoadIconFile(string filename)
        {
            // Icons are cached by file name, case-sensitively. A miss is not cached, so a file
            // added later is still found.
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }
            if (s_fileIcons.TryGetValue(filename, out Sprite cached) && cached != null)
            {
                return cached;
            }

            // Looks in the icons folder under the plugin directory first, then under a
            // BlueCollarTrolls folder beside it, then in a fixed absolute folder.
            string path = Path.Combine(PluginDirectory ?? "", "icons", filename);
            if (!File.Exists(path))
            {
                path = Path.Combine(Path.GetDirectoryName(PluginDirectory) ?? "", "BlueCollarTrolls", "icons", filename);
                if (!File.Exists(path))
                {
                    path = Path.Combine("C:\\Users\\melbero\\Documents\\MyMods\\BlueCollarTrolls\\icons", filename);
                }
            }
            if (!File.Exists(path))
            {
                return null;
            }

            byte[] bytes = File.ReadAllBytes(path);
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image. A file that fails to decode gives null and is not cached.
            Texture2D texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                return null;
            }

            // The sprite covers the whole texture, with its pivot at the centre.
            Sprite sprite = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));
            s_fileIcons[filename] = sprite;
            return sprite;
        }

        /// <summary>
        /// Set only when EnableWebGui was on at Awake. OnDestroy stops it and clears it.
        /// </summary>
        private BlueCollarWebGui m_webGui;

        /// <summary>
        /// Recorded in Awake and compared by Ask&lt;T&gt; to tell the game thread from any other.
        /// </summary>
        private int m_mainThreadId;

        // The plugin folder, resolved once in Awake.
        internal static string PluginDirectory;

        /// <summary>
        /// Static, so a completed stray-hire pass holds for the rest of the process.
        /// </summary>
        private static bool s_cleanupDone;
        private static float s_nextCleanupAttempt;

        /// <summary>
        /// Seconds between stray-hire attempts and between crop sweeps.
        /// </summary>
        private const float CleanupInterval = 10f;

        // Work queued from other threads, run on the game thread in Update.
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> m_mainThread =
            new System.Collections.Concurrent.ConcurrentQueue<Action>();

        /// <summary>
        /// Seconds until Update's next TryRegisterAll. It starts at 0, so the first attempt is
        /// immediate.
        /// </summary>
        private float m_retryTimer;
        /// <summary>
        /// True once both stakes are registered. Update then stops retrying registration.
        /// </summary>
        private bool m_registrationDone;
        /// <summary>
        /// Shared by the ward and plot group. The stakes have their own flags below.
        /// </summary>
        private bool m_piecesAdded;
        private bool m_claimMenuAdded;
        private bool m_collectorMenuAdded;
        private bool m_loggedFindFailure;
        private bool m_sawZNetScene;
        /// <summary>
        /// Set when every checked piece is known to the local player, which ends
        /// EnsureLocalPlayerKnownPieces for good.
        /// </summary>
        private bool m_piecesKnown;
        private float m_knownCheckTimer;
        /// <summary>
        /// Reflection handles are looked up on first use and reused.
        /// </summary>
        private static MethodInfo s_addKnownPieceMethod;
        private static MethodInfo s_updateAvailablePiecesListMethod;
        private static MethodInfo s_refreshCategoriesMethod;
        /// <summary>
        /// Cached only after a successful scan.
        /// </summary>
        private static ItemDrop s_stoneItem;
        private static ItemDrop s_woodItem;
        /// <summary>
        /// Limits the storage-scan log to the first scan.
        /// </summary>
        private static bool s_loggedStorageScan;

        // Private by-name prefab table on ZNetScene, re-asserted by
        // ForceRegisterInZNetScene.
        private static readonly FieldInfo s_namedPrefabsField = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Last result of the base-prefab search, included in the retry warning.
        /// </summary>
        private static string s_wardFindDiagnostic = "no scan run yet";

        // Container prefab names the storage scan found chest-like.
        private static readonly HashSet<string> s_chestLikeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by file name with the default case-sensitive comparer.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_fileIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// A reference-type holder, so the queued delegate and the waiting thread in Ask&lt;T&gt;
        /// read and write the same Value and Error.
        /// </summary>
        private class MainThreadSlot<T>
        {
            public T Value;
            public Exception Error;
        }
    }
}
