// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient, run on the
// thread pool; the coroutine that yields SendWebRequest() waits until the response has been read.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        public const string kHttpVerbPOST = "POST";

        // Redirects are never followed automatically; the proxy is skipped so loopback stays local.
        private static readonly HttpClient Client = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly string url;
        private readonly string method;
        private volatile bool done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 means no timeout, as in Unity.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        internal bool isDone => done;

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Following a redirect is not supported: callers must set redirectLimit to 0.
            if (redirectLimit != 0)
            {
                throw new NotSupportedException("Redirects are not followed; set redirectLimit = 0.");
            }
            if (timeout > 0)
            {
                cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            Task.Run(SendAsync);
            return new UnityWebRequestAsyncOperation(this);
        }

        private async Task SendAsync()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                }
                foreach (var header in headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using var response = await Client.SendAsync(message, cancellation.Token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancellation.Token);
                responseCode = (long)response.StatusCode;
                downloadHandler?.Receive(body);
                // An unfollowed redirect exceeds the limit of 0, which Unity reports as a connection error.
                result = responseCode < 300 ? Result.Success
                    : responseCode < 400 ? Result.ConnectionError : Result.ProtocolError;
            }
            catch (Exception)
            {
                // Refused connection, timeout or abort: no HTTP reply arrived.
                result = Result.ConnectionError;
            }
            done = true;
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            cancellation.Cancel();
        }
    }
}
