/*
 * Holds the troll dialogue in memory, mirrors it to a JSON file beside the plugin, loads the audio
 * clips the lines name, and plays a random line over a troll. Initialize runs the whole start-up
 * order. Load and Save replace or write the shared Data, and ReloadAudio fills Clips from the file
 * names found in Data, so it must run again after lines change before new clips can be heard.
 * Speak and PlayEarl read Data and Clips at call time, and the Earl clip is searched for on demand
 * whenever it is not yet loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn;
using Newtonsoft.Json;
using Pebble;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace BlueCollarTrolls
{
    // What a troll says when greeted. Lines live in
    // BepInEx/plugins/BlueCollarTrolls/troll_lines.json, one list per job plus a
    // shared list. Each line is an optional message in a spoken bubble and/or
    // an optional audio file to play; if there's no clip to play, the troll's
    // idle sound is used instead.
    public static class TrollLines
    {
        /// <summary>
        /// Replaced wholesale by Load. After Normalize every job list is non-null, which For, Speak
        /// and EnsureDefaults rely on.
        /// </summary>
        public static TrollLinesData Data = new TrollLinesData();
        /// <summary>
        /// Clips are keyed by the trimmed file names that Collect gathers and that TryPlay looks
        /// up.
        /// </summary>
        public static ClipLibrary Clips = new ClipLibrary();
        private const string EarlFile = "earl.wav"; // heard when you talk to Earl

        /// <summary>
        /// Limits the missing-Earl warning to one log entry per session.
        /// </summary>
        private static bool s_earlMissingLogged;

        /// <summary>
        /// Time.time of the last PlayEarl attempt, used to drop repeat calls that come within 0.2
        /// seconds.
        /// </summary>
        private static float s_earlPlayedAt;

        private static string ConfigPath => Path.Combine(Paths.PluginPath, "BlueCollarTrolls", "troll_lines.json");

        // The folder troll lines' audio files go in.
        public static string AudioDir => Path.Combine(Paths.PluginPath, "BlueCollarTrolls", "audio");

        /// <summary>
        /// Load comes first so the defaults are merged into the user's saved lines rather than
        /// replacing them. Save then writes the merged result back, and ReloadAudio runs last
        /// because it reads file names from the final Data.
        /// </summary>
        public static void Initialize()
        {
            if (!Directory.Exists(AudioDir))
            {
                Directory.CreateDirectory(AudioDir);
            }

            Load();
            EnsureDefaults();
            Normalize();
            Save();
            ReloadAudio();
        }

        /// <summary>
        /// A missing file leaves the current Data unchanged. A file holding JSON null yields empty
        /// lists, and a read or parse error is logged and also resets Data to empty lists.
        /// Normalize then replaces any list the JSON set to null.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    Data = JsonConvert.DeserializeObject<TrollLinesData>(File.ReadAllText(ConfigPath)) ?? new TrollLinesData();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Blue Collar Trolls] Failed to load troll lines: " + ex.Message);
                Data = new TrollLinesData();
            }

            Normalize();
        }

        /// <summary>
        /// Normalize runs before writing so the file always lists all seven jobs. Failures are
        /// logged, not thrown.
        /// </summary>
        public static void Save()
        {
            try
            {
                string directory = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                Normalize();
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.LogError("[Blue Collar Trolls] Failed to save troll lines: " + ex.Message);
            }
        }

        public static void ReloadAudio()
        {
            // Every audio file named by a line, plus earl.wav if it's in the
            // audio folder.
            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set ignores case, so "Grunt.wav" and "grunt.wav" used in different lists are
            // loaded only once.
            Collect(files, Data.Shared);
            Collect(files, Data.Lumber);
            Collect(files, Data.Mining);
            Collect(files, Data.Farming);
            Collect(files, Data.Sorting);
            Collect(files, Data.Defense);
            Collect(files, Data.Gradener);
            if (File.Exists(Path.Combine(AudioDir, EarlFile)))
            {
                files.Add(EarlFile);
            }

            // Clip loading runs as a coroutine on the plugin, and its callback loads Earl and logs
            // the counts once loading ends. Without a plugin instance no line clips are loaded,
            // and only the Earl file is tried directly.
            if (BlueCollarTrollsPlugin.Instance != null)
            {
                BlueCollarTrollsPlugin.Instance.StartCoroutine(Clips.LoadAll(files, AudioDir, delegate
                {
                    EnsureEarl();
                    Logger.LogInfo("[Blue Collar Trolls] Loaded " + Clips.Loaded + " troll line(s) of audio, " + Clips.Failed + " failed.");
                }));
            }
            else
            {
                EnsureEarl();
            }
        }

        /// <summary>
        /// Plays Earl's clip from source, first searching for the file again if it is not loaded.
        /// The timestamp is taken before playback is tried, so a silent attempt also blocks
        /// repeats: after a call at 10.0 s, a call at 10.15 s does nothing, while one at 10.2 s
        /// tries again.
        /// </summary>
        public static void PlayEarl(GameObject source)
        {
            if (source == null)
            {
                return;
            }

            if (Time.time < s_earlPlayedAt + 0.2f)
            {
                return;
            }
            s_earlPlayedAt = Time.time;

            EnsureEarl();
            if (TryPlay(source, EarlFile))
            {
                return;
            }

            if (!s_earlMissingLogged)
            {
                s_earlMissingLogged = true;
                Logger.LogWarning("[Blue Collar Trolls] earl.wav was not found, so talking to Earl is silent.");
            }
        }

        /// <summary>
        /// Does nothing once the clip is loaded. Otherwise each call searches the folders and tries
        /// to read the file it finds, logging a warning every time a read fails.
        /// </summary>
        private static void EnsureEarl()
        {
            if (Clips.Get(EarlFile) != null)
            {
                return;
            }
            string path = FindEarl();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (Clips.AddWav(EarlFile, path) == null)
            {
                Logger.LogWarning("[Blue Collar Trolls] earl.wav could not be read: " + path);
                return;
            }
            Logger.LogInfo("[Blue Collar Trolls] Earl's voice loaded from " + path);
        }

        // The farm plot search folders (and their audio subfolder), then this
        // plugin's audio folder.
        private static string FindEarl()
        {
            // The first existing file wins, so a copy in a search folder takes precedence over one
            // in this plugin's audio folder. Returns null when no copy exists.
            foreach (string dir in FarmPlotModel.GetSearchDirectories())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }
                string inFolder = Path.Combine(dir, EarlFile);
                if (File.Exists(inFolder))
                {
                    return inFolder;
                }
                string inAudio = Path.Combine(dir, "audio", EarlFile);
                if (File.Exists(inAudio))
                {
                    return inAudio;
                }
            }
            string ours = Path.Combine(AudioDir, EarlFile);
            return File.Exists(ours) ? ours : null;
        }

        /// <summary>
        /// Any kind not matched below, including values outside the enum, gets the shared list. The
        /// returned list is the one held in Data, so changing it changes Data.
        /// </summary>
        public static List<TrollLine> For(TrolwardKind kind)
        {
            switch (kind)
            {
                case TrolwardKind.Lumber:
                    return Data.Lumber;
                case TrolwardKind.Mining:
                    return Data.Mining;
                case TrolwardKind.Farming:
                    return Data.Farming;
                case TrolwardKind.Sorting:
                    return Data.Sorting;
                case TrolwardKind.Defense:
                    return Data.Defense;
                case TrolwardKind.Gradener:
                    return Data.Gradener;
                default:
                    return Data.Shared;
            }
        }

        /// <summary>
        /// Picks one line uniformly from the job's lines plus the shared ones, after dropping null
        /// lines and lines with neither text nor an audio file. With none left, it shows and plays
        /// nothing.
        /// </summary>
        public static void Speak(GameObject source, TrolwardKind kind, MonsterAI idleFallback, string speaker = null)
        {
            if (source == null)
            {
                return;
            }

            List<TrollLine> pool = new List<TrollLine>();
            AddSpeakable(pool, For(kind));
            AddSpeakable(pool, Data.Shared);
            if (pool.Count == 0)
            {
                return;
            }

            // Random.Range with integer bounds excludes the maximum, so the index runs from 0 to
            // pool.Count - 1.
            TrollLine line = pool[UnityEngine.Random.Range(0, pool.Count)];

            // The line lands in the troll's speech bubble.
            if (!string.IsNullOrWhiteSpace(line.Text) && Chat.instance != null)
            {
                // The bubble height grows with the troll scale; at a scale of 0.25 it sits 0.75
                // units above the source.
                float scale = BlueCollarTrollsPlugin.TrollScale != null ? BlueCollarTrollsPlugin.TrollScale.Value : 0.25f;
                // Without a speaker name, the bubble is titled with the job, such as "Troll
                // (Lumber)".
                Chat.instance.SetNpcText(source, Vector3.up * (3f * scale), 25f, 4.5f,
                    string.IsNullOrEmpty(speaker) ? "Troll (" + kind + ")" : speaker, line.Text, false);
            }

            // A loaded recording wins; otherwise the idle sound plays.
            if (TryPlay(source, line.AudioFile))
            {
                return;
            }

            // The idle sound is created at the source's position, and only when both the AI and
            // its idle sound are set.
            try
            {
                if (idleFallback != null && idleFallback.m_idleSound != null)
                {
                    idleFallback.m_idleSound.Create(source.transform.position, Quaternion.identity, null, 1f);
                }
            }
            catch
            {
                // sound is cosmetic
            }
        }

        /// <summary>
        /// Returns true only when a clip under the trimmed name is loaded and playback has started;
        /// false lets callers fall back to another sound. The AudioSource is added on first use and
        /// reused afterwards, so a new line replaces whatever that source was playing.
        /// </summary>
        public static bool TryPlay(GameObject source, string audioFile)
        {
            if (source == null || string.IsNullOrWhiteSpace(audioFile))
            {
                return false;
            }
            AudioClip clip = Clips.Get(audioFile.Trim());
            if (clip == null)
            {
                return false;
            }
            AudioSource audio = source.GetComponent<AudioSource>();
            if (audio == null)
            {
                audio = source.AddComponent<AudioSource>();
                // Fully 3D sound at full volume within 2 units, fading linearly to silence at 15
                // units.
                audio.spatialBlend = 1f;
                audio.minDistance = 2f;
                audio.maxDistance = 15f;
                audio.rolloffMode = AudioRolloffMode.Linear;
                audio.playOnAwake = false;
                if (AudioMan.instance != null)
                {
                    // Routes the sound through the game's ambient mixer group when the audio
                    // manager exists.
                    audio.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
                }
            }
            audio.clip = clip;
            audio.Play();
            return true;
        }

        /// <summary>
        /// Replaces a null Data, or any null list, with an empty one. Existing lists and their
        /// entries, null entries included, are kept as they are.
        /// </summary>
        public static void Normalize()
        {
            if (Data == null)
            {
                Data = new TrollLinesData();
            }

            Data.Shared = Data.Shared ?? new List<TrollLine>();
            Data.Lumber = Data.Lumber ?? new List<TrollLine>();
            Data.Mining = Data.Mining ?? new List<TrollLine>();
            Data.Farming = Data.Farming ?? new List<TrollLine>();
            Data.Sorting = Data.Sorting ?? new List<TrollLine>();
            Data.Defense = Data.Defense ?? new List<TrollLine>();
            Data.Gradener = Data.Gradener ?? new List<TrollLine>();
        }

        /// <summary>
        /// Names are trimmed before adding, matching the trimmed lookup in TryPlay.
        /// </summary>
        private static void Collect(HashSet<string> files, List<TrollLine> lines)
        {
            if (lines == null)
            {
                return;
            }
            foreach (TrollLine line in lines)
            {
                if (line != null && !string.IsNullOrWhiteSpace(line.AudioFile))
                {
                    files.Add(line.AudioFile.Trim());
                }
            }
        }

        private static void AddSpeakable(List<TrollLine> pool, List<TrollLine> lines)
        {
            if (lines == null)
            {
                return;
            }
            foreach (TrollLine line in lines)
            {
                if (line != null && (!string.IsNullOrWhiteSpace(line.Text) || !string.IsNullOrWhiteSpace(line.AudioFile)))
                {
                    pool.Add(line);
                }
            }
        }

        /// <summary>
        /// Adds each default text that no existing line matches exactly, case included. A default
        /// the user deleted or edited therefore comes back on the next Initialize, while an exact
        /// copy is never added twice.
        /// </summary>
        private static void AddMissing(List<TrollLine> list, params string[] texts)
        {
            foreach (var text in texts)
            {
                var exists = false;
                foreach (TrollLine line in list)
                {
                    if (line != null && line.Text == text)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    list.Add(new TrollLine { Text = text });
                }
            }
        }

        /// <summary>
        /// Seeds every job list and the shared list. It assumes Normalize has already made every
        /// list non-null.
        /// </summary>
        private static void EnsureDefaults()
        {
            AddMissing(Data.Lumber, new[]
            {
                "TIMBEEER! Haha, tree go CRACK!",
                "Wood cutting easy. Tree not even fight back.",
                "Troll chop! Boss pay in sausages or Troll strike!",
                "Axe too small for troll fingers, but troll make it work!",
                "Chips fly everywhere! Troll got splinter in ear!",
                "Troll hug tree so hard it fall over!",
            });

            AddMissing(Data.Mining, new[]
            {
                "CLANG! Troll smash rock into small pebbles!",
                "Troll find shiny metal! Boss happy now?",
                "Dust in nose make troll sneeze... ACHOOO! Rock break!",
                "Union rep say earplugs mandatory. Troll use blueberries.",
                "Rock is hard, but troll head is harder!",
                "Copper! Tin! Iron! Troll eat rock for breakfast. Just kidding. Maybe.",
            });

            AddMissing(Data.Farming, new[]
            {
                "HURRR! Troll grow carrot. Big carrot for big boy!",
                "Dirt good! Worms taste like crunchy noodles!",
                "Union say 15 minute turnip break. Boss no tell Rep!",
                "Troll gentle with baby onion. Very delicate troll.",
                "Smash weeds, pat cabbage! Troll good gardener!",
                "Troll love greens. Still want sausage though.",
            });

            AddMissing(Data.Sorting, new[]
            {
                "Troll put stick with stick, stone with stone! Troll organize!",
                "Messy floor make troll angry! Chests make troll calm.",
                "Troll find yellow mushroom. Almost ate it. Good troll.",
                "Troll vacuum cleaner! Sweep sweep smash!",
                "Everything in place! Troll give self gold star!",
                "Who dropped dirty socks by the forge?! Troll sorted it.",
            });

            AddMissing(Data.Defense, new[]
            {
                "RAAAWR! NO ONE TOUCH LITTLE VIKING BOSS!",
                "Troll smash gray-dwarf into berry jam!",
                "Night shift! Troll love night shift, moons are pretty.",
                "Security guard troll on duty! Show badge or get squished!",
                "Troll flex muscles! Bicep big like boulder!",
                "Fence safe! Gates safe! Troll watch everything!",
            });

            AddMissing(Data.Gradener, new[]
            {
                "Troll plant berry bush. Come back later, bush make more berry!",
                "Tree go up slow. Troll watch it like a baby.",
                "Garden bed smell like dirt and victory!",
                "Troll pat mushroom. Mushroom no pat back. Still friends.",
            });

            AddMissing(Data.Shared, new[]
            {
                "HOO HOO! Boss tickle troll!",
                "Troll need bigger hardhat.",
                "Thumbs up, little boss! *cracks giant knuckles*",
                "Work hard, rock hard! Troll union strong!",
            });
        }
    }
}
