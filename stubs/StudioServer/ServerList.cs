// Stand-in for the studio's online server list: game servers announce themselves, players read the list.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace StudioServer
{
    /// <summary>
    /// Rows kept in memory. An announcement without an id (or with one no longer listed) makes a
    /// new row and hands back its id and key; one with a wrong key is refused (403). A row not
    /// announced for a minute drops off; one heard from in the last 35 s reads as up. A server
    /// announcing with the studio's secret is pinned.
    /// </summary>
    public sealed class ServerList
    {
        private const int Every = 15;
        private const long UpFor = 35_000;
        private const long KeptFor = 60_000;

        private sealed class Row
        {
            public string Id, Key, Ip;
            public JsonObject Said;
            public bool Pinned;
            public long Seen;
        }

        private readonly Options _options;
        private readonly object _gate = new object();
        private readonly List<Row> _rows = new List<Row>();

        public ServerList(Options options)
        {
            _options = options;
        }

        public Answer List()
        {
            var servers = new JsonArray();
            lock (_gate)
            {
                long now = Shared.NowMs();
                _rows.RemoveAll(r => now - r.Seen > KeptFor);
                foreach (var row in _rows.OrderByDescending(r => r.Pinned).ThenByDescending(r => Shared.Int(r.Said["players"])).ThenBy(r => r.Seen))
                {
                    var s = row.Said;
                    servers.Add(new JsonObject
                    {
                        ["id"] = row.Id,
                        ["name"] = Shared.Text(s["name"]) ?? "",
                        ["mode"] = Shared.Text(s["mode"]) ?? "",
                        ["rules"] = Shared.Text(s["rules"]) ?? "",
                        ["rulesTitle"] = Shared.Text(s["rulesTitle"]) ?? "",
                        ["mods"] = Shared.Text(s["mods"]) ?? "",
                        ["map"] = Shared.Text(s["map"]) ?? "",
                        ["version"] = Shared.Text(s["version"]) ?? "",
                        ["code"] = Shared.Text(s["code"]) ?? "",
                        ["address"] = row.Ip,
                        ["ip"] = row.Ip,
                        ["players"] = Shared.Int(s["players"]),
                        ["max"] = Shared.Int(s["max"]),
                        ["port"] = Shared.Int(s["port"]),
                        ["pinned"] = row.Pinned,
                        ["up"] = now - row.Seen <= UpFor,
                        ["relay"] = s["relay"] is JsonValue relay && relay.TryGetValue(out bool r) && r,
                    });
                }
            }
            return Answer.Of(new JsonObject { ["servers"] = servers });
        }

        public Answer Announce(Call call)
        {
            var said = call.Json();
            if (said == null) return Answer.Error(400, "an announcement is a JSON object");
            string id = Shared.Text(said["id"]), key = Shared.Text(said["key"]), secret = Shared.Text(said["secret"]);
            lock (_gate)
            {
                var row = string.IsNullOrEmpty(id) ? null : _rows.Find(r => r.Id == id);
                if (row != null && row.Key != key) return Answer.Error(403, "not your row");
                if (row == null)
                {
                    row = new Row { Id = Shared.RandomHex(6), Key = Shared.RandomHex(12) };
                    _rows.Add(row);
                }
                said.Remove("secret");
                said.Remove("key");
                row.Said = said;
                row.Ip = call.RemoteIp;
                row.Pinned = _options.Secret != null && secret == _options.Secret;
                row.Seen = Shared.NowMs();
                return Answer.Of(new JsonObject { ["id"] = row.Id, ["key"] = row.Key, ["every"] = Every });
            }
        }

        public Answer Leave(Call call)
        {
            var said = call.Json();
            if (said == null) return Answer.Error(400, "a goodbye is a JSON object");
            string id = Shared.Text(said["id"]), key = Shared.Text(said["key"]);
            lock (_gate)
            {
                var row = _rows.Find(r => r.Id == id);
                if (row == null) return Answer.Ok();
                if (row.Key != key) return Answer.Error(403, "not your row");
                _rows.Remove(row);
                return Answer.Ok();
            }
        }
    }
}
