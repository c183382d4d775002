// Stand-in for Unity's web requests (UnityEngine.Networking). The stand-in engine has no audio
// decoder, so an audio request completes with a data-processing error and no clip.
using System;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.DataProcessingError;
            error = "no audio decoder in the engine stand-in";
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new();
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => null;
    }
}
