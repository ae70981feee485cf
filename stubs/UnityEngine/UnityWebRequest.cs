// Stand-in for UnityEngine.Networking's web requests, for the file:/// audio loads the mod makes:
// the request reads the file and decodes it as Ogg Vorbis with NVorbis (the clip's real length).
using System;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public UnityWebRequest(string url, DownloadHandler handler)
        {
            this.url = url;
            downloadHandler = handler;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = Uri.UnescapeDataString(url.StartsWith("file://", StringComparison.Ordinal) ? url.Substring("file://".Length) : url);
                // file:///C:/x keeps a leading slash before the drive letter; a Unix path keeps its own.
                if (path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1);
                while (path.StartsWith("//", StringComparison.Ordinal)) path = path.Substring(1);
                downloadHandler.Receive(System.IO.File.ReadAllBytes(path));
                result = Result.Success;
            }
            catch (System.IO.IOException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation
    {
        /// <summary>The file is read when the request is sent, so the operation is done at once.</summary>
        public bool isDone => true;
    }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(byte[] data);
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType type) { audioType = type; }

        public AudioType audioType { get; }
        public bool streamAudio { get; set; }

        internal override void Receive(byte[] data)
        {
            if (audioType != AudioType.OGGVORBIS) throw new NotSupportedException("only Ogg Vorbis is decoded");
            using NVorbis.VorbisReader reader = new NVorbis.VorbisReader(new System.IO.MemoryStream(data), true);
            clip = new AudioClip((float)reader.TotalTime.TotalSeconds, reader.SampleRate, reader.Channels);
        }

        public static AudioClip GetContent(UnityWebRequest request) =>
            ((DownloadHandlerAudioClip)request.downloadHandler).clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
