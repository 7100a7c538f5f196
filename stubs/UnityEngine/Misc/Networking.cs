// Stand-in for UnityEngine.Networking's web requests: file:// requests read the local file at once; an audio request gives an AudioClip sized from its Ogg Vorbis header.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }

        public string method { get; set; }

        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public bool isDone { get; private set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>
        /// This runs at once and serves only file: URLs from disk. Any other scheme ends as
        /// ConnectionError, where Unity would make the network request.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] bytes = null;
            string path = LocalPath(url);
            if (path == null)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                try
                {
                    bytes = File.ReadAllBytes(path);
                    result = Result.Success;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
            }
            if (bytes != null && downloadHandler != null && !downloadHandler.Receive(bytes, path))
            {
                result = Result.DataProcessingError;
                error = downloadHandler.error;
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Only the handler is dropped here, whereas Unity's Dispose also releases the request's
        /// native resources.
        /// </summary>
        public void Dispose()
        {
            downloadHandler = null;
        }

        private static string LocalPath(string url)
        {
            if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string path = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
            bool drive = path.Length > 1 && path[1] == ':';
            return drive ? path : "/" + path;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; private set; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }

        public string text => data != null ? Encoding.UTF8.GetString(data) : null;

        public string error { get; protected set; }

        internal bool Receive(byte[] bytes, string path)
        {
            data = bytes;
            return Process(bytes, path);
        }

        internal virtual bool Process(byte[] bytes, string path)
        {
            return true;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            this.audioType = audioType;
        }

        public AudioType audioType { get; private set; }

        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            return (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }

        internal override bool Process(byte[] bytes, string path)
        {
            int channels = 1;
            int frequency = 44100;
            long samples = frequency;
            if (audioType == AudioType.OGGVORBIS && ReadOggVorbis(bytes, out int ch, out int rate, out long total))
            {
                channels = ch;
                frequency = rate;
                samples = total;
            }
            // No audio is decoded: only the length, channel count and rate come from the header. A
            // file that is not readable Ogg Vorbis still gives a one-second mono 44.1 kHz clip.
            audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), (int)Math.Max(1, Math.Min(samples, int.MaxValue)), channels, frequency, false);
            return true;
        }

        private static bool ReadOggVorbis(byte[] b, out int channels, out int rate, out long samples)
        {
            channels = 0;
            rate = 0;
            samples = 0;
            if (b.Length < 58 || !IsPage(b, 0))
            {
                return false;
            }
            int segments = b[26];
            int packet = 27 + segments;
            if (packet + 16 > b.Length || b[packet] != 1 || Encoding.ASCII.GetString(b, packet + 1, 6) != "vorbis")
            {
                return false;
            }
            channels = b[packet + 11];
            rate = BitConverter.ToInt32(b, packet + 12);
            for (int i = b.Length - 27; i >= 0; i--)
            {
                if (IsPage(b, i))
                {
                    samples = BitConverter.ToInt64(b, i + 6);
                    break;
                }
            }
            return channels > 0 && rate > 0 && samples > 0;
        }

        private static bool IsPage(byte[] b, int i)
        {
            return b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S';
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandlerAudioClip(uri, audioType);
            return request;
        }
    }
}
