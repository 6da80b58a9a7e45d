// Stand-in for the report and update server that 009 BrasaTor talks to, on 127.0.0.1 only: POST /report takes a
// report (gzip or plain JSON), stores it and answers its id, or the status it was told to answer; GET /updates/<file>
// serves the files of a folder (the update manifest and its .sig).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StandIn.Server
{
    public sealed class ReportServer : IDisposable
    {
        const int MaxBody = 1500000, MaxJson = 20000000;
        static readonly Regex FileName = new Regex(@"^[A-Za-z0-9._-]+$");

        readonly HttpListener _listener = new HttpListener();
        readonly string _files, _store;
        readonly object _lock = new object();
        readonly List<string> _reports = new List<string>();
        readonly List<string> _log = new List<string>();

        // files: the folder served under /updates/; store: where received reports are kept as report-<id>.json.
        public ReportServer(string files, string store)
        {
            _files = Path.GetFullPath(files);
            _store = Path.GetFullPath(store);
            Directory.CreateDirectory(_store);
            for (int attempt = 0; ; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Clear();
                _listener.Prefixes.Add(BaseUrl);
                try { _listener.Start(); break; }
                catch (HttpListenerException) when (attempt < 5) { }
            }
            Task.Run(Serve);
        }

        public string BaseUrl { get; }
        public string ReportUrl => BaseUrl + "report";
        public string ManifestUrl => BaseUrl + "updates/manifest.json";

        // 0: take reports; 429, 400, 413 or 500: answer that to every report until told otherwise.
        public int Answer { get; set; }

        // Raised with each line the server logs (from its own threads).
        public event Action<string> Logged;

        // The reports stored, as the JSON text received, oldest first.
        public IReadOnlyList<string> Reports { get { lock (_lock) return _reports.ToArray(); } }

        public IReadOnlyList<string> Log { get { lock (_lock) return _log.ToArray(); } }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception e) { Write(context, 500, "{\"error\":\"" + e.GetType().Name + "\"}"); }
            }
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/report") Report(context);
            else if (request.HttpMethod == "GET" && path.StartsWith("/updates/") && FileName.IsMatch(path.Substring(9))
                     && File.Exists(Path.Combine(_files, path.Substring(9))))
            {
                Note("GET " + path + " 200 (" + request.UserAgent + ")");
                Write(context, 200, File.ReadAllBytes(Path.Combine(_files, path.Substring(9))));
            }
            else
            {
                Note(request.HttpMethod + " " + path + " 404 (" + request.UserAgent + ")");
                Write(context, 404, "{\"error\":\"not found\"}");
            }
        }

        void Report(HttpListenerContext context)
        {
            byte[] body = ReadBody(context.Request.InputStream, MaxBody + 1);
            string json = null, refusal = null;
            int status = Answer;
            if (status == 0 && body.Length > MaxBody) (status, refusal) = (413, "too big");
            if (status == 0)
            {
                try
                {
                    bool gzip = body.Length > 1 && body[0] == 0x1f && body[1] == 0x8b;
                    json = new UTF8Encoding(false, true).GetString(gzip ? Gunzip(body) : body);
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        JsonElement root = doc.RootElement;
                        if (!root.TryGetProperty("v", out JsonElement v) || v.ValueKind != JsonValueKind.Number || v.GetInt32() != 1)
                            (status, refusal) = (400, "unknown report version");
                        else if (!root.TryGetProperty("description", out JsonElement d) || d.ValueKind != JsonValueKind.String
                                 || d.GetString().Trim().Length < 10)
                            (status, refusal) = (400, "the description is missing or too short");
                    }
                }
                catch (Exception e) when (e is InvalidDataException || e is JsonException || e is ArgumentException)
                {
                    (status, refusal) = (400, "not a gzip or JSON report");
                }
            }
            if (status != 0)
            {
                refusal ??= status == 429 ? "too many reports, try later" : status == 413 ? "too big" : status == 500 ? "internal error" : "refused";
                Note("POST /report " + status + " (" + refusal + ")");
                Write(context, status, "{\"error\":\"" + refusal + "\"}");
                return;
            }
            string id;
            lock (_lock)
            {
                _reports.Add(json);
                id = "r-" + _reports.Count;
            }
            File.WriteAllText(Path.Combine(_store, "report-" + id + ".json"), json);
            Note("POST /report 200 " + id + " (" + body.Length + " bytes" + Summary(json) + ")");
            Write(context, 200, "{\"id\":\"" + id + "\"}");
        }

        // What a stored report is about, for the log: crash or not, its description's start.
        static string Summary(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                bool crash = root.TryGetProperty("context", out JsonElement c) && c.TryGetProperty("crash", out JsonElement x) && x.GetBoolean();
                string text = root.GetProperty("description").GetString();
                return (crash ? ", crash" : "") + ", \"" + (text.Length > 40 ? text.Substring(0, 40) + "…" : text) + "\"";
            }
        }

        static byte[] Gunzip(byte[] body)
        {
            using (var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
            {
                byte[] json = ReadBody(gz, MaxJson + 1);
                if (json.Length > MaxJson) throw new InvalidDataException("too big unpacked");
                return json;
            }
        }

        static byte[] ReadBody(Stream stream, int limit)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int n;
            while (buffer.Length < limit && (n = stream.Read(chunk, 0, chunk.Length)) > 0) buffer.Write(chunk, 0, n);
            return buffer.ToArray();
        }

        void Note(string line)
        {
            lock (_lock) _log.Add(line);
            Logged?.Invoke(line);
        }

        static void Write(HttpListenerContext context, int status, string json)
        {
            context.Response.ContentType = "application/json";
            Write(context, status, Encoding.UTF8.GetBytes(json));
        }

        static void Write(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Close();
        }
    }
}
