// Stand-in for the game's studio web server: a plain HTTP server on 127.0.0.1 that keeps what the game posts and serves it back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StudioServer
{
    /// <summary>
    /// Usage: StudioServer [--port 5080] [--data DIR] [--secret S] [--key K] [--identity selvaro]
    /// --data defaults to &lt;temp&gt;/studio-server. --secret is what game servers sign their
    /// requests with (their --listsecret / BA_LIST_SECRET); without it any secret is taken.
    /// --key is the tester key reports and logs must carry, if any is given; without it any key is
    /// taken. --identity is what sign-in tickets must have been made for.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string data = Path.Combine(Path.GetTempPath(), "studio-server");
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(value, out int p) && p > 0 && p < 65536: port = p; i++; break;
                    case "--data" when value != null: data = value; i++; break;
                    case "--secret" when value != null: options.Secret = value; i++; break;
                    case "--key" when value != null: options.Key = value; i++; break;
                    case "--identity" when value != null: options.Identity = value; i++; break;
                    default:
                        Console.Error.WriteLine("usage: StudioServer [--port N] [--data DIR] [--secret S] [--key K] [--identity I]");
                        return 2;
                }
            }
            options.Data = Path.GetFullPath(data);
            Directory.CreateDirectory(options.Data);

            var server = new Studio(options);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException e)
            {
                Console.Error.WriteLine($"the studio server can't listen on 127.0.0.1:{port}: {e.Message}");
                return 1;
            }
            Console.WriteLine($"Studio server on http://127.0.0.1:{port}, data in {options.Data}");
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                listener.Stop();
            };
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    break;
                }
                Task.Run(() => server.Serve(context));
            }
            return 0;
        }
    }

    public sealed class Options
    {
        public string Data;
        public string Secret;
        public string Key;
        public string Identity = "selvaro";

        /// <summary>A game server's secret: the one given with --secret, or any at all when none was.</summary>
        public bool SecretOk(string secret) => Secret == null ? !string.IsNullOrEmpty(secret) : secret == Secret;

        /// <summary>A tester key: none sent is a player's own upload; one sent must be the --key, when one was given.</summary>
        public bool KeyOk(string key) => Key == null || key == null || key == Key;
    }

    /// <summary>One request, read whole.</summary>
    public sealed class Call
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public NameValueCollection Headers;
        public byte[] Body;
        public string RemoteIp;

        /// <summary>The token after "Bearer ", or null.</summary>
        public string Bearer
        {
            get
            {
                string auth = Headers["Authorization"];
                return auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
            }
        }

        /// <summary>The body as a JSON object, or null when it is not one.</summary>
        public JsonObject Json()
        {
            try
            {
                return Body.Length == 0 ? new JsonObject() : JsonNode.Parse(Body) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>What goes back.</summary>
    public sealed class Answer
    {
        public int Status = 200;
        public byte[] Body = new byte[0];
        public string ContentType = "application/json";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Answer Of(JsonNode json, int status = 200)
            => new Answer { Status = status, Body = Encoding.UTF8.GetBytes(json.ToJsonString(Plain)) };

        public static Answer Error(int status, string message)
            => Of(new JsonObject { ["error"] = message }, status);

        public static Answer Ok() => Of(new JsonObject { ["ok"] = true });
    }

    /// <summary>Routes each request to the part of the studio that answers it.</summary>
    public sealed class Studio
    {
        private const int MostBody = 64 * 1024 * 1024;

        private readonly Options _options;
        private readonly Uploads _uploads;
        private readonly ServerList _servers;
        private readonly GameText _text;
        private readonly Accounts _accounts;
        private readonly Ranked _ranked;

        public Studio(Options options)
        {
            _options = options;
            _uploads = new Uploads(options);
            _servers = new ServerList(options);
            _text = new GameText(options);
            _accounts = new Accounts(options);
            _ranked = new Ranked(options, _accounts);
        }

        public void Serve(HttpListenerContext context)
        {
            Answer answer;
            try
            {
                var request = context.Request;
                if (request.ContentLength64 > MostBody)
                {
                    answer = Answer.Error(413, "too big");
                }
                else
                {
                    using var body = new MemoryStream();
                    request.InputStream.CopyTo(body);
                    var call = new Call
                    {
                        Method = request.HttpMethod,
                        Path = request.Url.AbsolutePath.TrimEnd('/'),
                        Query = request.QueryString,
                        Headers = request.Headers,
                        Body = body.ToArray(),
                        RemoteIp = request.RemoteEndPoint?.Address.ToString() ?? "127.0.0.1",
                    };
                    answer = Route(call);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                answer = Answer.Error(500, e.Message);
            }
            try
            {
                var response = context.Response;
                response.StatusCode = answer.Status;
                response.ContentType = answer.ContentType;
                foreach (var header in answer.Headers) response.Headers[header.Key] = header.Value;
                response.ContentLength64 = answer.Body.Length;
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                // The caller went away.
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {answer.Status}");
        }

        private Answer Route(Call call)
        {
            string path = call.Path;
            bool get = call.Method == "GET", post = call.Method == "POST";
            switch (path)
            {
                case "/api/report" when post: return _uploads.Report(call);
                case "/api/playlog" when post: return _uploads.Log(call, "playlog");
                case "/api/perflog" when post: return _uploads.Log(call, "perflog");
                case "/api/balancelog" when post: return _uploads.Log(call, "balancelog");
                case "/api/servers" when get: return _servers.List();
                case "/api/servers/announce" when post: return _servers.Announce(call);
                case "/api/servers/leave" when post: return _servers.Leave(call);
                case "/api/game/languages" when get: return _text.Languages(call);
                case "/api/game/text" when get: return _text.Text(call);
                case "/api/play/signin" when post: return _accounts.SignIn(call);
                case "/api/play/me" when get: return _accounts.Me(call);
                case "/api/play/explored" when post: return _accounts.Explored(call);
                case "/api/play/banner" when post: return _accounts.Banner(call);
                case "/api/play/verify" when post: return _accounts.Verify(call);
                case "/api/play/xp" when post: return _accounts.Xp(call);
                case "/api/play/top" when get: return _accounts.Top(call);
                case "/api/ranked/me" when get: return _ranked.Me(call);
                case "/api/ranked/top" when get: return _ranked.Top(call);
                case "/api/ranked/queue" when post: return _ranked.Queue(call);
                case "/api/ranked/leave" when post: return _ranked.Leave(call);
                case "/api/ranked/status" when get: return _ranked.Status(call);
                case "/api/ranked/live" when get: return _ranked.Live();
                case "/api/ranked/slot" when post: return _ranked.Slot(call);
            }
            if (get && path.StartsWith("/api/game/voice/", StringComparison.Ordinal))
            {
                return _text.Voice(call, path.Substring("/api/game/voice/".Length));
            }
            return Answer.Error(404, "no such path: " + call.Method + " " + path);
        }
    }

    /// <summary>Small shared helpers.</summary>
    public static class Shared
    {
        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };

        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>A new file name that sorts by time: yyyyMMddHHmmssfff-&lt;random&gt;.</summary>
        public static string StampName() => DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static string RandomHex(int bytes) => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        /// <summary>Writes under a temporary name and moves it in, so a reader never sees half a file.</summary>
        public static void WriteAtomic(string file, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, file, true);
        }

        public static void WriteJson<T>(string file, T value) => WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(value, Indented));

        public static T ReadJson<T>(string file) where T : class
        {
            try
            {
                return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(file)) : null;
            }
            catch (JsonException e)
            {
                Console.Error.WriteLine(file + " can't be read: " + e.Message);
                return null;
            }
        }

        public static int Int(JsonNode node, int otherwise = 0)
        {
            if (node is JsonValue value)
            {
                if (value.TryGetValue(out int i)) return i;
                if (value.TryGetValue(out double d) && !double.IsNaN(d)) return (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue);
                if (value.TryGetValue(out string s) && int.TryParse(s, out i)) return i;
            }
            return otherwise;
        }

        public static double Number(JsonNode node, double otherwise = 0)
        {
            if (node is JsonValue value)
            {
                if (value.TryGetValue(out double d) && !double.IsNaN(d) && !double.IsInfinity(d)) return d;
                if (value.TryGetValue(out string s) && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
            }
            return otherwise;
        }

        public static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string s) ? s : null;
    }
}
