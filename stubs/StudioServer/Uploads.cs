// Stand-in for the studio's report desk and log intake: every upload is stored as a file in the data folder.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StudioServer
{
    /// <summary>
    /// Reports go to reports/&lt;stamp&gt;.json, their attached files (base64 in "files") to
    /// reports/&lt;stamp&gt;.files/; gzipped logs to playlog/, perflog/, balancelog/ as
    /// &lt;stamp&gt;.json.gz. The same log sent twice is kept once.
    /// </summary>
    public sealed class Uploads
    {
        private readonly Options _options;
        private readonly object _gate = new object();

        public Uploads(Options options)
        {
            _options = options;
        }

        public Answer Report(Call call)
        {
            if (!_options.KeyOk(call.Bearer)) return Answer.Error(401, "unknown tester key");
            var report = call.Json();
            if (report == null) return Answer.Error(400, "a report is a JSON object");
            string name = Shared.StampName();
            string folder = Path.Combine(_options.Data, "reports");
            Shared.WriteAtomic(Path.Combine(folder, name + ".json"), call.Body);
            if (report["files"] is JsonArray files)
            {
                foreach (var file in files)
                {
                    string fileName = Path.GetFileName(Shared.Text(file?["name"]) ?? "");
                    string data = Shared.Text(file?["data"]);
                    if (fileName.Length == 0 || data == null) continue;
                    try
                    {
                        Shared.WriteAtomic(Path.Combine(folder, name + ".files", fileName), Convert.FromBase64String(data));
                    }
                    catch (FormatException)
                    {
                        return Answer.Error(400, "attached file " + fileName + " is not base64");
                    }
                }
            }
            Console.WriteLine($"report {name}: {Shared.Text(report["kind"])} {Shared.Text(report["category"])} {Shared.Text(report["text"])}");
            return Answer.Of(new JsonObject { ["ok"] = true, ["id"] = name });
        }

        public Answer Log(Call call, string kind)
        {
            if (!_options.KeyOk(call.Bearer)) return Answer.Error(401, "unknown tester key");
            if (call.Body.Length < 2 || call.Body[0] != 0x1f || call.Body[1] != 0x8b) return Answer.Error(400, "a log is gzipped JSON");
            string hash = Convert.ToHexString(SHA256.HashData(call.Body)).Substring(0, 16).ToLowerInvariant();
            string folder = Path.Combine(_options.Data, kind);
            lock (_gate)
            {
                Directory.CreateDirectory(folder);
                if (Directory.GetFiles(folder, "*-" + hash + ".json.gz").Length > 0)
                {
                    return Answer.Of(new JsonObject { ["ok"] = true, ["duplicate"] = true });
                }
                string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + hash + ".json.gz";
                Shared.WriteAtomic(Path.Combine(folder, name), call.Body);
                string secret = call.Headers["X-Server-Secret"];
                if (secret != null && !_options.SecretOk(secret)) Console.WriteLine($"{kind} {name}: sent with a server secret that is not ours");
                return Answer.Of(new JsonObject { ["ok"] = true, ["id"] = name });
            }
        }
    }
}
