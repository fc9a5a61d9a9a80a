// Stand-in for Unity: AsyncOperation and UnityWebRequest GET (a real HttpClient request; `completed` is raised on the main thread at the next frame start).
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public event Action<AsyncOperation> completed;
        internal void RaiseCompleted() => completed?.Invoke(this);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly ConcurrentQueue<UnityWebRequestAsyncOperation> s_finished = new ConcurrentQueue<UnityWebRequestAsyncOperation>();
        private readonly string _url;
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();

        private UnityWebRequest(string url) { _url = url; }

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; }
        public int timeout { get; set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        /// <summary>
        /// Calling this twice starts a second request here. Unity refuses a request that has
        /// already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            PlayerLoop.FrameStarted -= RaiseFinished;
            PlayerLoop.FrameStarted += RaiseFinished;
            if (timeout > 0) _abort.CancelAfter(TimeSpan.FromSeconds(timeout));
            DownloadHandler handler = downloadHandler;
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await s_client.GetAsync(_url, _abort.Token);
                    string body = await response.Content.ReadAsStringAsync(_abort.Token);
                    if (handler != null) handler.text = body;
                    if (response.IsSuccessStatusCode) result = Result.Success;
                    else { result = Result.ProtocolError; error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase; }
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = "Request timeout";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.Message;
                }
                s_finished.Enqueue(operation);
            });
            return operation;
        }

        private static void RaiseFinished()
        {
            while (s_finished.TryDequeue(out UnityWebRequestAsyncOperation operation)) operation.RaiseCompleted();
        }

        public void Dispose() => _abort.Cancel();
    }
}
