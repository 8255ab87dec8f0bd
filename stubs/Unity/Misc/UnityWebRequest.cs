// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Reads a local path or file:// URL. The read happens inside SendWebRequest, so the request
    /// is finished when the returned operation is yielded. Other URLs fail with a connection error.
    /// </summary>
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

        private readonly string url;

        private UnityWebRequest(string url)
        {
            this.url = url;
            result = Result.InProgress;
            downloadHandler = new DownloadHandler();
        }

        public Result result { get; private set; }

        public string error { get; private set; }

        public DownloadHandler downloadHandler { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url;
            bool local = true;

            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                path = new Uri(url).LocalPath;
            else if (url.Contains("://"))
                local = false;

            if (local && File.Exists(path))
            {
                downloadHandler.text = File.ReadAllText(path);
                result = Result.Success;
            }
            else
            {
                error = "Cannot connect to destination host";
                result = Result.ConnectionError;
            }

            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Yielded by a coroutine while a request runs; here the request is already done.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }
}
