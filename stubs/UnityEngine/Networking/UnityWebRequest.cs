// Stand-in for UnityEngine.Networking.UnityWebRequest (GET and POST with upload and download handlers): the request
// really goes out over HTTP on a worker thread; the yieldable operation is done when the answer or the failure is in.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] Data; }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { Data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public void SetRequestHeader(string name, string value) { _headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(Send).ContinueWith(_ => op.isDone = true);
            return op;
        }

        async Task Send()
        {
            try
            {
                var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
                if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
                using (var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan })
                using (var message = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler?.Data != null) message.Content = new ByteArrayContent(uploadHandler.Data);
                    foreach (var header in _headers)
                        if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                            message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using (HttpResponseMessage response = await client.SendAsync(message))
                    {
                        responseCode = (long)response.StatusCode;
                        if (downloadHandler != null) downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                        bool ok = responseCode >= 200 && responseCode < 300;
                        error = ok ? null : "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        result = ok ? Result.Success : Result.ProtocolError;
                    }
                }
            }
            catch (Exception e)
            {
                error = e is TaskCanceledException ? "Request timeout" : e.GetBaseException().Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose() { }
    }
}
