/*
 * Checks that the troll line file and its WAV clips load, and that the lines and clips reach the
 * game when trolls and reps talk. The constructor snapshots the lines JSON. Each test then
 * overwrites it or drops WAV files into the audio folder, calls TrollLines.Initialize and drives
 * frames through PlayerLoop. Dispose deletes those files, writes the snapshot back and
 * re-initializes, so later tests load the unedited lines again. A small writer builds real 16-bit
 * PCM WAV bytes, so the decoded clip's channels, rate, length and samples can be checked exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace BlueCollarTrolls.Tests;

public class TrollLinesTests : IDisposable
{
    /// <summary>
    /// The lines JSON sits in the folder one level above AudioDir.
    /// </summary>
    private static string LinesFile => Path.Combine(TrollLines.AudioDir, "..", "troll_lines.json");
    /// <summary>
    /// Read before any test writes to the file; Dispose puts it back.
    /// </summary>
    private readonly string m_original;

    public TrollLinesTests()
    {
        TestWorld.Ensure();
        m_original = File.ReadAllText(LinesFile);
    }

    public void Dispose()
    {
        foreach (string f in new[] { "bct_lumber.wav", "bct_broken.wav" }) File.Delete(Path.Combine(TrollLines.AudioDir, f));
        File.WriteAllText(LinesFile, m_original);
        // Initialize runs again after the restore, so the lines held in memory match the file on
        // disk rather than the edited copy.
        TrollLines.Initialize();
        PlayerLoop.Frame();
        Player p = Player.m_localPlayer;
        p.m_hovering = null;
        p.transform.position = Vector3.zero;
        TestWorld.Clear();
    }

    // 16-bit PCM: a ramp rising from full scale negative.
    private static byte[] Wav16(int channels, int rate, int frames)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Bytes of sample data: frames × channels × 2 bytes per 16-bit sample. For example, 11025
        // frames in stereo give 44100 bytes.
        int data = frames * channels * 2;
        // This is the standard RIFF/WAVE header. The RIFF size counts the 36 header bytes after it
        // plus the data.
        w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
        // The fmt chunk is 16 bytes long, format 1 is PCM, and the byte rate is rate × channels ×
        // 2.
        w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
        w.Write((short)(channels * 2)); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(data);
        // Samples run -32768, -31768, … up to 26232 and then wrap every 60 samples, so they always
        // fit in a short.
        for (int i = 0; i < frames * channels; i++) w.Write((short)(i % 60 * 1000 - 32768));
        return ms.ToArray();
    }

    [Fact]
    public void Lines_file_is_loaded_with_defaults_and_its_wav_plays_when_a_lumber_troll_is_greeted()
    {
        // 11025 stereo frames at 22050 Hz make a clip of exactly 0.5 s.
        File.WriteAllBytes(Path.Combine(TrollLines.AudioDir, "bct_lumber.wav"), Wav16(2, 22050, 11025));
        File.WriteAllText(Path.Combine(TrollLines.AudioDir, "bct_broken.wav"), "this is not a RIFF file, just some words for padding");

        // Every Lumber and shared line names the clip; a Mining line names the broken file; Gradener is dropped.
        var data = JsonConvert.DeserializeObject<TrollLinesData>(m_original);
        foreach (TrollLine l in data.Lumber.Concat(data.Shared)) l.AudioFile = "bct_lumber.wav";
        data.Mining.Add(new TrollLine { Text = "Rock!", AudioFile = "bct_broken.wav" });
        // The Gradener section is removed so the reload has to refill it with defaults.
        data.Gradener = null;
        File.WriteAllText(LinesFile, JsonConvert.SerializeObject(data));
        TrollLines.Initialize();
        PlayerLoop.Run(0.5f, 0.25f);

        var saved = JsonConvert.DeserializeObject<TrollLinesData>(File.ReadAllText(LinesFile));
        // The section was null in the written file but has four lines when read back, so the
        // loader wrote its defaults into the file.
        Assert.Equal(4, saved.Gradener.Count);
        Assert.Equal("bct_lumber.wav", saved.Lumber[0].AudioFile);

        AudioClip clip = TrollLines.Clips.Get("bct_lumber.wav");
        Assert.NotNull(clip);
        Assert.Equal(2, clip.channels);
        Assert.Equal(22050, clip.frequency);
        // Length is frames / rate: 11025 / 22050 = 0.5 s.
        Assert.Equal(0.5f, clip.length, 3);
        var samples = new float[4];
        clip.GetData(samples, 0);
        // The first sample, -32768, divided by 32768 gives -1.
        Assert.Equal(-1f, samples[0], 5);
        // The second sample is 1 × 1000 - 32768 = -31768. In stereo it is the first frame's right
        // channel.
        Assert.Equal(-31768 / 32768f, samples[1], 5);

        Assert.Null(TrollLines.Clips.Get("bct_broken.wav"));
        // The text file is the only clip that fails to decode.
        Assert.Equal(1, TrollLines.Clips.Failed);
        Assert.Equal("Unsupported WAV format", TrollLines.Clips.ErrorFor("bct_broken.wav"));

        // Greeting the hall's Lumber troll plays the clip and speaks one of the lines.
        TestWorld.Place("BCT_UnionHall", new Vector3(400f, 0f, 0f));
        PlayerLoop.Run(1f, 0.25f);
        TrollWorkerInteract troll = UnityEngine.Object.FindObjectsOfType<TrollWorkerInteract>().Single();
        Player player = Player.m_localPlayer;
        player.m_hovering = troll.gameObject;
        // This baseline lets the check below look only at clips played after this key press.
        int played = AudioSource.Played.Count;
        PlayerLoop.Press(KeyCode.E);
        PlayerLoop.Frame();
        Assert.Same(clip, AudioSource.Played.Skip(played).Single());
        Assert.Contains(Chat.instance.m_npcTexts[troll.gameObject], saved.Lumber.Concat(saved.Shared).Select(l => l.Text));

        // Talking to Earl plays earl.wav.
        player.m_hovering = UnityEngine.Object.FindObjectsOfType<TrolwardRep>().Single().gameObject;
        PlayerLoop.Press(KeyCode.E);
        PlayerLoop.Frame();
        // Earl's clip is picked out by name because it is the last clip played.
        Assert.Equal("earl.wav", AudioSource.Played.Last().name);
        PlayerLoop.Press(KeyCode.Escape);
        PlayerLoop.Frame();
        Assert.False(UnionGui.IsOpen);
    }

    [Fact]
    public void Nearest_rep_in_hud_range_barks_one_of_earls_lines_every_18_to_26_seconds()
    {
        // Earl's lines are read through reflection from a private static field, so barks can be
        // matched against them.
        string[] earl = (string[])typeof(EarlLines).GetField("s_lines", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        TestWorld.Place("BCT_UnionHall", new Vector3(500f, 0f, 0f));
        TestWorld.Place("BCT_UnionHall", new Vector3(500f, 0f, 30f));
        var barks = new List<(float time, bool near, string line)>();
        void Listen(float seconds, int upTo)
        {
            // Listening stops at the time limit or once upTo barks are caught, whichever comes
            // first.
            for (float end = Time.time + seconds; Time.time < end && barks.Count < upTo;)
            {
                PlayerLoop.Frame(0.25f);
                // Sorting by z makes reps[0] the rep of the hall at z = 0, which is the one closer
                // to the player.
                TrolwardRep[] reps = UnityEngine.Object.FindObjectsOfType<TrolwardRep>().OrderBy(r => r.transform.position.z).ToArray();
                foreach (TrolwardRep rep in reps)
                    if (Chat.instance.m_npcTexts.Remove(rep.gameObject, out string line)) barks.Add((Time.time, rep == reps[0], line));
            }
        }

        // Out of HUD range (40 m) of both reps: silence, whatever the interval.
        Player.m_localPlayer.transform.position = new Vector3(500f, 0f, -60f);
        // From z = -60 both halls are over 40 m away, and 27 s is longer than the longest
        // interval.
        Listen(27f, 1);
        Assert.Empty(barks);

        // Near the first: it barks, then again 18-26 s later; the farther rep stays quiet.
        Player.m_localPlayer.transform.position = new Vector3(500f, 0f, 8f);
        // Up to 26 s to the first bark plus up to 26 s to the second is 52 s, which fits in 54 s.
        Listen(54f, 2);
        Assert.Equal(2, barks.Count);
        Assert.All(barks, b => Assert.True(b.near && earl.Contains(b.line)));
        // The bound goes 0.25 s past 26 because a bark is seen only at the end of the 0.25 s frame
        // step in which it happens.
        Assert.InRange(barks[1].time - barks[0].time, 18f, 26.25f);
        Assert.NotEqual(barks[0].line, barks[1].line);
    }
}
