// Stand-in for the studio's text and voice service: language packs and voice takes served from files in the data folder.
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StudioServer
{
    /// <summary>
    /// text/&lt;lang&gt;.json (or .json.gz) is a language pack, sent gzipped with an ETag;
    /// languages.json, when there, is the list of languages, else the list is read off the packs;
    /// voice/&lt;audio&gt; (with any extension) is a voice take.
    /// </summary>
    public sealed class GameText
    {
        private static readonly Regex Code = new Regex("^[a-z]{2,3}(-[a-z0-9]{2,8})?$");
        private static readonly Regex AudioName = new Regex("^[A-Za-z0-9_-][A-Za-z0-9._-]*$");

        private readonly Options _options;

        public GameText(Options options)
        {
            _options = options;
        }

        private string TextFolder => Path.Combine(_options.Data, "text");

        public Answer Languages(Call call)
        {
            if (!_options.KeyOk(call.Bearer)) return Answer.Error(401, "unknown tester key");
            string listed = Path.Combine(_options.Data, "languages.json");
            if (File.Exists(listed))
            {
                var node = JsonNode.Parse(File.ReadAllBytes(listed));
                return Answer.Of(node is JsonArray list ? new JsonObject { ["languages"] = list } : node);
            }
            var languages = new JsonArray();
            if (Directory.Exists(TextFolder))
            {
                foreach (string file in Directory.GetFiles(TextFolder))
                {
                    JsonObject pack;
                    try
                    {
                        pack = JsonNode.Parse(Unzipped(file)) as JsonObject;
                    }
                    catch (Exception e) when (e is JsonException || e is InvalidDataException)
                    {
                        Console.Error.WriteLine(file + " is not a pack: " + e.Message);
                        continue;
                    }
                    string lang = Shared.Text(pack?["lang"]);
                    if (lang == null || !Code.IsMatch(lang)) continue;
                    var entry = new JsonObject
                    {
                        ["code"] = lang,
                        ["name"] = Shared.Text(pack["name"]) ?? lang,
                        ["native"] = Shared.Text(pack["native"]) ?? "",
                        ["state"] = Shared.Text(pack["state"]) ?? "",
                        ["letters"] = Shared.Text(pack["letters"]) ?? "",
                    };
                    if (pack["done"] is JsonValue) entry["done"] = Shared.Int(pack["done"]);
                    languages.Add(entry);
                }
            }
            return Answer.Of(new JsonObject { ["languages"] = languages });
        }

        public Answer Text(Call call)
        {
            if (!_options.KeyOk(call.Bearer)) return Answer.Error(401, "unknown tester key");
            string lang = (call.Query["lang"] ?? "").ToLowerInvariant();
            if (!Code.IsMatch(lang)) return Answer.Error(400, "no such language code");
            string file = Path.Combine(TextFolder, lang + ".json.gz");
            if (!File.Exists(file)) file = Path.Combine(TextFolder, lang + ".json");
            if (!File.Exists(file)) return Answer.Error(404, "no pack for " + lang);
            byte[] stored = File.ReadAllBytes(file);
            string tag = "\"" + Convert.ToHexString(SHA256.HashData(stored)).Substring(0, 20).ToLowerInvariant() + "\"";
            var answer = new Answer { ContentType = "application/gzip" };
            answer.Headers["ETag"] = tag;
            if (call.Headers["If-None-Match"] == tag)
            {
                answer.Status = 304;
                return answer;
            }
            answer.Body = file.EndsWith(".gz", StringComparison.Ordinal) ? stored : Gzip(stored);
            return answer;
        }

        public Answer Voice(Call call, string audio)
        {
            if (!_options.KeyOk(call.Bearer)) return Answer.Error(401, "unknown tester key");
            audio = Uri.UnescapeDataString(audio);
            if (!AudioName.IsMatch(audio)) return Answer.Error(400, "no such take name");
            string folder = Path.Combine(_options.Data, "voice");
            string file = Path.Combine(folder, audio);
            if (!File.Exists(file))
            {
                string[] found = Directory.Exists(folder) ? Directory.GetFiles(folder, audio + ".*") : new string[0];
                if (found.Length == 0) return Answer.Error(404, "no take " + audio);
                file = found[0];
            }
            string type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".ogg" => "audio/ogg",
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                _ => "application/octet-stream",
            };
            return new Answer { Body = File.ReadAllBytes(file), ContentType = type };
        }

        private static byte[] Unzipped(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            if (!file.EndsWith(".gz", StringComparison.Ordinal)) return bytes;
            using var from = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var into = new MemoryStream();
            from.CopyTo(into);
            return into.ToArray();
        }

        private static byte[] Gzip(byte[] bytes)
        {
            using var into = new MemoryStream();
            using (var zip = new GZipStream(into, CompressionLevel.Optimal, true))
            {
                zip.Write(bytes, 0, bytes.Length);
            }
            return into.ToArray();
        }
    }
}
