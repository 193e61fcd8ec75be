// Stands in for the Unity engine (UnityEngine.Networking): web requests that read local files at once.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal string m_name;

        // The stand-in does not decode audio; a loaded file gives an empty clip named after it.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerAudioClip handler) || handler.data == null) return null;
            return AudioClip.Create(handler.m_name, 0, 1, 44100, false);
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        public UnityWebRequest(string url) { this.url = url; }

        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("Cannot connect to destination host");
                downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException)
            {
                result = Result.ConnectionError;
                error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            string name = "";
            try { name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath); } catch (UriFormatException) { }
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip { m_name = name } };
        }
    }
}
