// Stand-in for UnityEngine.Networking's UnityWebRequest (GET and POST with upload and download handlers),
// UnityWebRequestMultimedia and the download handlers, written from the parts' calls. A file:// request reads the file
// when sent and is done at once; any other request really goes out over HTTP, and the frame that sends it waits for the
// answer or the failure (within its timeout), so a run is repeatable. Only this machine (127.0.0.1) is reached: any
// other host fails as unreachable. An audio clip handler decodes Ogg Vorbis through
// NVorbis, so a clip's length, channels and frequency are the file's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NVorbis;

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

        internal virtual void Receive(byte[] bytes) { data = bytes; }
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
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile) ReadFile(uri.LocalPath);
            else if (uri == null || !uri.IsLoopback) Fail(Result.ConnectionError, "Cannot resolve destination host");
            else Task.Run(Send).Wait();
            op.isDone = true;
            return op;
        }

        void ReadFile(string path)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { Fail(Result.ConnectionError, e.Message); return; }
            try
            {
                downloadHandler?.Receive(bytes);
                result = Result.Success;
            }
            catch (Exception e) { Fail(Result.DataProcessingError, e.Message); }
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
                        downloadHandler?.Receive(await response.Content.ReadAsByteArrayAsync());
                        bool ok = responseCode >= 200 && responseCode < 300;
                        error = ok ? null : "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        result = ok ? Result.Success : Result.ProtocolError;
                    }
                }
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, e is TaskCanceledException ? "Request timeout" : e.GetBaseException().Message);
            }
        }

        void Fail(Result failure, string message)
        {
            error = message;
            result = failure;
        }

        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _name;
        readonly AudioType _type;
        AudioClip _clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            _name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
            _type = audioType;
        }

        public bool compressed { get; set; }
        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
            => (www.downloadHandler as DownloadHandlerAudioClip)?._clip
               ?? throw new InvalidOperationException("the request holds no audio clip");

        internal override void Receive(byte[] bytes)
        {
            data = bytes;
            if (_type != AudioType.VORBIS) throw new NotSupportedException("audio type " + _type + " isn't decoded here");
            using (var reader = new VorbisReader(new MemoryStream(bytes), true))
            {
                int frames = (int)reader.TotalSamples;
                var samples = new float[frames * reader.Channels];
                int read = 0, n;
                while (read < samples.Length && (n = reader.ReadSamples(samples, read, samples.Length - read)) > 0) read += n;
                _clip = AudioClip.Create(_name, frames, reader.Channels, reader.SampleRate, false);
                _clip.SetData(samples, 0);
            }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
