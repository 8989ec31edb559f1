// Stand-in for UnityEngine.Networking's UnityWebRequest, UnityWebRequestMultimedia and download handlers:
// local files (file:// or plain paths) are read at once on SendWebRequest; MP3 is decoded with NLayer (engine not available here).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private bool m_sent, m_disposed;

        /// <summary>
        /// The method argument is not kept here and nothing reads it, while Unity uses it as the
        /// HTTP verb of the request.
        /// </summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // reads the file now, so the returned operation is already done
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_sent = true;
            string path = LocalPath(url);
            // Any absolute URL that is not a file URL, http and https included, ends here as
            // ConnectionError "Unsupported Protocol", where Unity would perform the network
            // request.
            if (path == null) Finish(Result.ConnectionError, "Unsupported Protocol");
            else if (!File.Exists(path)) Finish(Result.ConnectionError, "Cannot connect to destination host (no file at " + path + ")");
            else
            {
                byte[] data;
                try { data = File.ReadAllBytes(path); }
                catch (Exception e) { Finish(Result.ConnectionError, "Cannot read " + path + ": " + e.Message); return Done(); }
                string failure = downloadHandler?.Receive(data, path);
                if (failure != null) Finish(Result.DataProcessingError, failure);
                else Finish(Result.Success, null);
            }
            return Done();
        }

        private UnityWebRequestAsyncOperation Done() => new() { isDone = true };
        private void Finish(Result r, string err) { result = r; error = err; }

        private static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) return uri.IsFile ? uri.LocalPath : null;
            return url;   // a plain relative path
        }

        public void Dispose()
        {
            m_disposed = true;
            downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        // takes the downloaded bytes; returns an error text when they can't be processed
        internal virtual string Receive(byte[] bytes, string source) { data = bytes; return null; }
        public virtual void Dispose() { }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_type;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { m_type = audioType; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is not DownloadHandlerAudioClip h)
                throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerAudioClip");
            return h.audioClip;
        }

        internal override string Receive(byte[] bytes, string source)
        {
            base.Receive(bytes, source);
            // Unity also decodes other audio types, such as WAV and OGGVORBIS; here any type but
            // MPEG ends the request as DataProcessingError, with the raw bytes still kept in data.
            if (m_type != AudioType.MPEG) return "Audio type " + m_type + " is not decoded by this stand-in (MPEG only)";
            try
            {
                using var mp3 = new NLayer.MpegFile(new MemoryStream(bytes));
                var all = new List<float>();
                var buf = new float[16384];
                int n;
                while ((n = mp3.ReadSamples(buf, 0, buf.Length)) > 0) all.AddRange(new ArraySegment<float>(buf, 0, n));
                if (all.Count < mp3.Channels || mp3.Channels <= 0 || mp3.SampleRate <= 0)
                    return "Failed to decode MPEG audio from " + source + ": no audio frames found";
                audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(source), all.Count / mp3.Channels, mp3.Channels, mp3.SampleRate, false);
                audioClip.SetData(all.ToArray(), 0);
                return null;
            }
            catch (Exception e)
            {
                return "Failed to decode MPEG audio from " + source + ": " + e.Message;
            }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri, "GET", new DownloadHandlerAudioClip(uri, audioType));
    }
}
