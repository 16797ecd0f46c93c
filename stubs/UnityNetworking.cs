// Stand-in for Unity's UnityEngine.Networking, which can't run here: reads file:// URIs and decodes
// Ogg Vorbis with NVorbis.
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        private readonly string _uri;
        internal byte[] data;

        internal UnityWebRequest(string uri) { _uri = uri; }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file at once, so the operation is done when it is handed back.</summary>
        public AsyncOperation SendWebRequest()
        {
            try
            {
                data = File.ReadAllBytes(new System.Uri(_uri).LocalPath);
                result = Result.Success;
            }
            catch (System.Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return new AsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>The decoded clip, or null for data that is not Ogg Vorbis.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            try
            {
                using (VorbisReader reader = new VorbisReader(new MemoryStream(www.data), true))
                    return new AudioClip((float)reader.TotalTime.TotalSeconds);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
