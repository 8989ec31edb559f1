/*
 * Loads audio files from a tracks folder into Unity AudioClips and keeps them in a name-keyed
 * cache. LoadAll is a coroutine that clears the cache and then walks the file list. WAV files are
 * parsed from their raw bytes by LoadWav and DecodeSample, and MP3 files go through Unity's audio
 * request decoder in LoadMp3, whose requests are kept until DisposeRequests. The progress
 * properties update as the loop runs so a caller can show status, and each file's failure message
 * is kept for ErrorFor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jotunn;
using UnityEngine;
using UnityEngine.Networking;

namespace Pebble
{
    // Keeps decoded clips in memory after Pebble has read each file once.
    public class ClipLibrary
    {
        public bool Loading { get; private set; }
        public int Loaded { get; private set; }
        public int Failed { get; private set; }
        public string CurrentFile { get; private set; }
        public string LastError { get; private set; }
        /// <summary>
        /// Set to the trimmed list size when LoadAll starts and zeroed when it ends, not lowered
        /// per file, so progress is Loaded plus Failed out of Pending.
        /// </summary>
        public int Pending { get; private set; }

        /// <summary>
        /// Both maps ignore case, so track.wav and TRACK.WAV share one cache slot and one error
        /// entry.
        /// </summary>
        private readonly Dictionary<string, AudioClip> m_clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> m_errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by LoadMp3 and emptied only by DisposeRequests; Reset does not touch it.
        /// </summary>
        private readonly List<UnityWebRequest> m_mp3Requests = new List<UnityWebRequest>();

        public AudioClip Get(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            return m_clips.TryGetValue(fileName, out var clip) ? clip : null;
        }

        /// <summary>
        /// Loads one WAV synchronously and returns the cached clip if one already exists under that
        /// name. An exception sets LastError and returns null, while an unsupported format returns
        /// null silently. Neither case writes m_errors or Failed, unlike LoadAll.
        /// </summary>
        public AudioClip AddWav(string fileName, string path)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (m_clips.TryGetValue(fileName, out var existing) && existing != null)
            {
                return existing;
            }

            AudioClip clip;
            try
            {
                clip = LoadWav(fileName, path);
            }
            catch (Exception e)
            {
                LastError = fileName + ": " + e.Message;
                return null;
            }

            if (clip == null)
            {
                return null;
            }

            // Keeps the clip alive across scene loads until Reset destroys it.
            UnityEngine.Object.DontDestroyOnLoad(clip);
            m_clips[fileName] = clip;
            Loaded++;
            return clip;
        }

        public bool HasClip(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && m_clips.ContainsKey(fileName);
        }

        public string ErrorFor(string fileName)
        {
            // A null name is looked up as the empty string, because the dictionary throws on a
            // null key.
            return m_errors.TryGetValue(fileName ?? "", out var error) ? error : null;
        }

        /// <summary>
        /// Destroys every cached clip and zeroes the counters and messages. Loading is left
        /// unchanged here.
        /// </summary>
        public void Reset()
        {
            foreach (var clip in m_clips.Values)
            {
                if (clip != null)
                {
                    UnityEngine.Object.Destroy(clip);
                }
            }
            m_clips.Clear();
            m_errors.Clear();
            Loaded = 0;
            Failed = 0;
            Pending = 0;
            CurrentFile = null;
            LastError = null;
        }

        /// <summary>
        /// Only advances when driven as a coroutine and yields only while an MP3 decodes, so a
        /// WAV-only list completes on its first step. onComplete runs only after the loop ends
        /// normally.
        /// </summary>
        public IEnumerator LoadAll(IEnumerable<string> fileNames, string tracksDir, Action onComplete)
        {
            // Every call reloads from disk, because clips from an earlier load are destroyed here
            // first.
            Reset();
            Loading = true;

            var list = new List<string>();
            foreach (var f in fileNames)
            {
                if (!string.IsNullOrWhiteSpace(f))
                {
                    list.Add(f.Trim());
                }
            }
            Pending = list.Count;

            try
            {
                foreach (var name in list)
                {
                    CurrentFile = name;
                    // After Reset the cache holds only names loaded earlier in this same list, so
                    // this catches repeats, including ones differing in case. A list of a.wav and
                    // A.WAV loads once but counts Loaded as 2.
                    if (m_clips.ContainsKey(name))
                    {
                        Loaded++;
                        continue;
                    }

                    AudioClip clip = null;
                    string err = null;
                    var path = Path.Combine(tracksDir, name);
                    if (!File.Exists(path))
                    {
                        err = "File not found in tracks folder";
                    }
                    else
                    {
                        // The extension is lowercased, so .WAV and .Mp3 are accepted; any other
                        // extension becomes an error entry.
                        var ext = Path.GetExtension(name).ToLowerInvariant();
                        if (ext == ".wav")
                        {
                            try
                            {
                                clip = LoadWav(name, path);
                                if (clip == null)
                                {
                                    err = "Unsupported WAV format";
                                }
                            }
                            catch (Exception e)
                            {
                                err = e.Message;
                            }
                        }
                        else if (ext == ".mp3")
                        {
                            AudioClip decoded = null;
                            // Yielding the nested enumerator makes Unity finish LoadMp3 before
                            // this loop continues. The callback is the only way the clip comes
                            // back, and on failure it is never called, so decoded stays null.
                            yield return LoadMp3(name, path, (c) => decoded = c);
                            if (decoded == null)
                            {
                                err = "MP3 decode failed";
                            }
                            clip = decoded;
                        }
                        else
                        {
                            err = "Unsupported audio type " + ext;
                        }
                    }

                    if (clip != null)
                    {
                        UnityEngine.Object.DontDestroyOnLoad(clip);
                        m_clips[name] = clip;
                        Loaded++;
                    }
                    else
                    {
                        // Each failure gets a message here, so every name that completes the loop
                        // is counted once in Loaded or in Failed.
                        m_errors[name] = err ?? "unknown error";
                        LastError = name + ": " + m_errors[name];
                        Failed++;
                        Jotunn.Logger.LogWarning("[Pebble] Failed to load track '" + name + "': " + m_errors[name]);
                    }
                }
            }
            finally
            {
                // The finally block clears progress state even when the loop throws.
                Loading = false;
                CurrentFile = null;
                Pending = 0;
            }
            onComplete?.Invoke();
        }

        // RIFF/WAVE reader. Handles classic PCM (8/16/24/32-bit) plus float WAV.
        private static AudioClip LoadWav(string name, string path)
        {
            var bytes = File.ReadAllBytes(path);
            // 44 bytes is the smallest canonical header: the RIFF header, a 16-byte fmt chunk and
            // a data chunk header. Shorter or non-RIFF/WAVE files return null, which LoadAll
            // reports as unsupported.
            if (bytes.Length < 44 || !Tag(bytes, 0, "RIFF") || !Tag(bytes, 8, "WAVE"))
            {
                return null;
            }

            int format = 0;
            int channels = 0;
            int sampleRate = 0;
            int bits = 0;
            byte[] data = null;

            // Chunks begin after the 12-byte RIFF/WAVE header. Each chunk has a 4-byte ASCII id
            // and a 4-byte size, followed by its payload.
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                var id = Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                int start = pos + 8;
                if (size < 0 || start > bytes.Length)
                {
                    break;
                }
                // A chunk claiming more bytes than remain is clipped at the file end, so a
                // truncated data chunk still yields the samples that are present.
                if (start + size > bytes.Length)
                {
                    size = bytes.Length - start;
                }

                if (id == "fmt " && start + 16 <= bytes.Length)
                {
                    format = BitConverter.ToUInt16(bytes, start);
                    channels = BitConverter.ToUInt16(bytes, start + 2);
                    sampleRate = BitConverter.ToInt32(bytes, start + 4);
                    bits = BitConverter.ToUInt16(bytes, start + 14);
                    // WAVE_FORMAT_EXTENSIBLE: real format lives inside
                    if (format == 65534 && start + 26 <= bytes.Length)
                    {
                        // The subformat code is the first two bytes of the GUID at offset 24 of
                        // the fmt payload, so format becomes 1 or 3 just as in a plain fmt chunk.
                        format = BitConverter.ToUInt16(bytes, start + 24);
                    }
                }
                else if (id == "data")
                {
                    data = new byte[size];
                    Array.Copy(bytes, start, data, 0, size);
                }

                // Payloads are padded to even length, so an odd size skips one extra byte. A
                // 7-byte chunk at pos 12 moves pos to 12+8+7+1 = 28.
                pos = start + size + (size & 1);
            }

            if (data == null || channels < 1 || channels > 8 || sampleRate < 1)
            {
                return null;
            }

            // Integer division, so 16 bits gives 2 and under 8 bits gives 0, which is rejected. A
            // width such as 12 bits passes as 1 byte, but DecodeSample then throws.
            int bytesPerSample = bits / 8;
            if (bytesPerSample < 1)
            {
                return null;
            }
            int frameBytes = bytesPerSample * channels;
            // Only whole frames count, and a trailing partial frame is dropped. For 16-bit stereo,
            // frameBytes is 4, so 1000 data bytes give 250 frames and 500 samples.
            int frames = data.Length / frameBytes;
            if (frames < 1)
            {
                return null;
            }

            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int off = i * bytesPerSample;
                if (off + bytesPerSample > data.Length)
                {
                    break;
                }
                samples[i] = DecodeSample(data, off, format, bits);
            }

            // Samples stay interleaved by channel, which SetData takes for a multi-channel clip.
            // The final false makes the clip non-streamed.
            var clip = AudioClip.Create(name, frames, channels, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Maps one sample to roughly -1..1. Format 3 is IEEE float and is returned as stored,
        /// whatever bits says. Other formats are read as signed integers by width, except 8-bit,
        /// which is unsigned with 128 as silence. For example, 16-bit bytes 00 80 give -32768/32768
        /// = -1.
        /// </summary>
        private static float DecodeSample(byte[] data, int offset, int format, int bits)
        {
            if (format == 3)
            {
                return BitConverter.ToSingle(data, offset);
            }
            switch (bits)
            {
                case 8:
                    return (data[offset] - 128) / 128f;
                case 16:
                    return BitConverter.ToInt16(data, offset) / 32768f;
                case 24:
                    // Assembles a little-endian 24-bit value, then sign-extends it. Bytes 00 00 80
                    // give 0x800000 with bit 23 set, so the top byte is filled, giving -8388608
                    // and -1.0.
                    int v24 = (data[offset]) | (data[offset + 1] << 8) | (data[offset + 2] << 16);
                    if ((v24 & 0x800000) != 0)
                    {
                        v24 |= unchecked((int)0xFF000000);
                    }
                    return v24 / 8388608f;
                case 32:
                    return BitConverter.ToInt32(data, offset) / 2147483648f;
                default:
                    throw new NotSupportedException(bits + "-bit WAV");
            }
        }

        /// <summary>
        /// Compares four raw bytes with the tag's characters, so it only works for ASCII tags.
        /// </summary>
        private static bool Tag(byte[] bytes, int offset, string tag)
        {
            if (offset + 4 > bytes.Length)
            {
                return false;
            }
            return bytes[offset] == tag[0] && bytes[offset + 1] == tag[1] &&
                   bytes[offset + 2] == tag[2] && bytes[offset + 3] == tag[3];
        }

        // Uses Unity's native MP3 decoder through a local file request.
        private IEnumerator LoadMp3(string name, string path, Action<AudioClip> done)
        {
            var url = "file:///" + path.Replace('\\', '/').TrimStart('/');
            var request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Jotunn.Logger.LogWarning("[Pebble] MP3 '" + name + "' failed: " + request.error);
                request.Dispose();
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null)
            {
                request.Dispose();
                yield break;
            }
            clip.name = name;
            // the clip's sample data lives inside the request's download handler,
            // so the request has to outlive the clip - it is disposed in DisposeRequests
            m_mp3Requests.Add(request);
            // done is called only on success; every failure path ends the coroutine without
            // calling it.
            done(clip);
        }

        /// <summary>
        /// Disposes each retained request and empties the list. Given the lifetime note in LoadMp3,
        /// call it only once MP3 clips from these requests are finished with.
        /// </summary>
        public void DisposeRequests()
        {
            foreach (var r in m_mp3Requests)
            {
                r?.Dispose();
            }
            m_mp3Requests.Clear();
        }
    }
}
