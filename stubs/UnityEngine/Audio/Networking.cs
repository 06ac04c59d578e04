// Stand-in for Unity's UnityEngine.Networking audio download (not the real engine): a request for a local file
// (file:// URI or plain path) finishes at once; an existing file gives an AudioClip named after it.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _uri;
        internal AudioClip Clip;

        internal UnityWebRequest(string uri) { _uri = uri; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>
        /// The request finishes inside this call: the result is set at once and the returned
        /// operation already reports done. It reads only local files, unlike Unity, which downloads
        /// over frames and also fetches remote URLs.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = LocalPath(_uri);
            if (File.Exists(path))
            {
                Clip = ReadClip(path);
                result = Result.Success;
            }
            else
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }

        private static string LocalPath(string uri)
        {
            if (!uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return uri;
            string p = Uri.UnescapeDataString(uri.Substring(5)).TrimStart('/');
            return p.Length > 1 && p[1] == ':' ? p : "/" + p;   // "C:/..." on Windows, else rooted
        }

        // Length from a WAV header when the file is one, else 1 s.
        private static AudioClip ReadClip(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            byte[] b = File.ReadAllBytes(path);
            if (b.Length >= 44 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')
            {
                int channels = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), bits = BitConverter.ToInt16(b, 34);
                for (int i = 12; i + 8 <= b.Length; i++)
                    if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a' && channels > 0 && bits >= 8)
                        return AudioClip.Create(name, BitConverter.ToInt32(b, i + 4) / (channels * bits / 8), channels, rate, false);
            }
            // A file that is not a WAV still succeeds here as a one-second clip, where Unity would
            // decode it or fail.
            return AudioClip.Create(name, 44100, 1, 44100, false);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored in this stub, while Unity uses it to pick the decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
