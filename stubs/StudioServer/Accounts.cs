// Stand-in for the studio's play service: Steam sign-in, per-account records, xp from game servers, leaderboards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace StudioServer
{
    /// <summary>One account, kept as accounts/&lt;steamid&gt;.json; "dev" and "grants" are set by hand there.</summary>
    public sealed class Account
    {
        public string steamid { get; set; }
        public string name { get; set; } = "";
        public long created { get; set; }
        public List<string> tokens { get; set; } = new List<string>();
        public int xp { get; set; }
        public bool dev { get; set; }
        public List<string> grants { get; set; } = new List<string>();
        public string banner { get; set; } = "Linen";
        public int kills { get; set; }
        public int deaths { get; set; }
        public double damage { get; set; }
        public int seconds { get; set; }
        public int streak { get; set; }
        public double explored { get; set; }
        public RankedRecord ranked { get; set; } = new RankedRecord();
    }

    public sealed class RankedRecord
    {
        public int rating { get; set; } = 1500;
        public int games { get; set; }
        public int wins { get; set; }
        public int losses { get; set; }
        public int peak { get; set; }
        public int streak { get; set; }
        public List<RankedGame> history { get; set; } = new List<RankedGame>();
    }

    public sealed class RankedGame
    {
        public bool won { get; set; }
        public bool @void { get; set; }
        public int[] score { get; set; } = new int[2];
        public int change { get; set; }
        public string opponent { get; set; } = "";
        public string reason { get; set; } = "";
        public long at { get; set; }
    }

    /// <summary>
    /// Sign-in takes a ticket from the Steam stand-in (hex of "steam-standin-ticket|id|identity|nonce")
    /// made for this studio's identity and hands back a token; "me", "explored" and "banner" go by
    /// that token; game servers vouch for tokens ("verify") and report xp with their secret.
    /// </summary>
    public sealed class Accounts
    {
        public const string TicketPrefix = "steam-standin-ticket";
        public const int Placements = 5, Floor = 900, Step = 50, Divisions = 25, DevDivision = 25;

        public readonly object Gate = new object();

        private readonly Options _options;
        private readonly Dictionary<string, Account> _bySteam = new Dictionary<string, Account>(StringComparer.Ordinal);
        private readonly Dictionary<string, Account> _byToken = new Dictionary<string, Account>(StringComparer.Ordinal);

        public Accounts(Options options)
        {
            _options = options;
            if (!Directory.Exists(Folder)) return;
            foreach (string file in Directory.GetFiles(Folder, "*.json"))
            {
                var account = Shared.ReadJson<Account>(file);
                if (account?.steamid == null) continue;
                account.ranked ??= new RankedRecord();
                _bySteam[account.steamid] = account;
                foreach (string token in account.tokens ?? new List<string>()) _byToken[token] = account;
            }
        }

        private string Folder => Path.Combine(_options.Data, "accounts");

        public void Save(Account account) => Shared.WriteJson(Path.Combine(Folder, account.steamid + ".json"), account);

        public Account Find(string steamid) => steamid != null && _bySteam.TryGetValue(steamid, out var account) ? account : null;

        public Account Make(string steamid, string name)
        {
            var account = Find(steamid);
            if (account != null) return account;
            account = new Account { steamid = steamid, name = name ?? "", created = Shared.NowMs() };
            _bySteam[steamid] = account;
            return account;
        }

        /// <summary>The account a bearer token belongs to, or null.</summary>
        public Account Of(Call call) => call.Bearer != null && _byToken.TryGetValue(call.Bearer, out var account) ? account : null;

        public IEnumerable<Account> All => _bySteam.Values;

        public static int Division(Account account)
        {
            var r = account.ranked;
            return r.games >= Placements ? Math.Clamp((int)Math.Floor((r.rating - Floor) / (double)Step), 0, Divisions - 1) : -1;
        }

        public static JsonObject Profile(Account a) => new JsonObject
        {
            ["steamid"] = a.steamid,
            ["name"] = a.name,
            ["xp"] = a.xp,
            ["dev"] = a.dev,
            ["grants"] = new JsonArray(a.grants.Select(g => (JsonNode)g).ToArray()),
            ["banner"] = a.banner,
            ["kills"] = a.kills,
            ["deaths"] = a.deaths,
            ["damage"] = (int)Math.Round(a.damage),
            ["seconds"] = a.seconds,
            ["streak"] = a.streak,
            ["created"] = a.created,
            ["explored"] = Math.Round(a.explored, 2),
            ["rank"] = a.dev ? DevDivision : Division(a),
        };

        public Answer SignIn(Call call)
        {
            var body = call.Json();
            if (body == null) return Answer.Error(400, "a sign-in is a JSON object");
            string steamid = Shared.Text(body["steamid"]);
            if (!ReadTicket(Shared.Text(body["ticket"]), out string owner, out string identity) || owner != steamid)
            {
                return Answer.Error(401, "Steam did not vouch for this sign-in.");
            }
            if (identity != _options.Identity) return Answer.Error(401, "The sign-in ticket was made for another service.");
            lock (Gate)
            {
                var account = Make(steamid, null);
                string name = Shared.Text(body["name"]);
                if (!string.IsNullOrWhiteSpace(name)) account.name = name.Trim();
                string token = Shared.RandomHex(24);
                account.tokens.Add(token);
                _byToken[token] = account;
                // A few sign-ins stay good at once (a game and a server check, say); older ones lapse.
                while (account.tokens.Count > 5)
                {
                    _byToken.Remove(account.tokens[0]);
                    account.tokens.RemoveAt(0);
                }
                Save(account);
                var answer = Profile(account);
                answer["token"] = token;
                return Answer.Of(answer);
            }
        }

        private static bool ReadTicket(string hex, out string steamid, out string identity)
        {
            steamid = identity = null;
            string[] parts;
            try
            {
                parts = new UTF8Encoding(false, true).GetString(Convert.FromHexString(hex ?? "")).Split('|');
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                return false;
            }
            if (parts.Length != 4 || parts[0] != TicketPrefix || !ulong.TryParse(parts[1], out _)) return false;
            steamid = parts[1];
            identity = parts[2];
            return true;
        }

        public Answer Me(Call call)
        {
            lock (Gate)
            {
                var account = Of(call);
                return account == null ? Answer.Error(401, "Not signed in.") : Answer.Of(Profile(account));
            }
        }

        public Answer Explored(Call call)
        {
            var body = call.Json();
            if (body == null) return Answer.Error(400, "a JSON object, please");
            lock (Gate)
            {
                var account = Of(call);
                if (account == null) return Answer.Error(401, "Not signed in.");
                // The share only grows: what was seen stays seen.
                account.explored = Math.Max(account.explored, Math.Clamp(Shared.Number(body["explored"]), 0, 100));
                Save(account);
                return Answer.Of(Profile(account));
            }
        }

        public Answer Banner(Call call)
        {
            var body = call.Json();
            if (body == null) return Answer.Error(400, "a JSON object, please");
            string banner = Shared.Text(body["banner"]) ?? "";
            if (banner.Length > 40) return Answer.Error(400, "That banner name is too long.");
            lock (Gate)
            {
                var account = Of(call);
                if (account == null) return Answer.Error(401, "Not signed in.");
                account.banner = banner.Length == 0 ? "Linen" : banner;
                Save(account);
                return Answer.Of(Profile(account));
            }
        }

        /// <summary>A game server asks whose a player's token is.</summary>
        public Answer Verify(Call call)
        {
            var body = call.Json();
            if (body == null) return Answer.Error(400, "a JSON object, please");
            if (!_options.SecretOk(Shared.Text(body["secret"]))) return Answer.Error(403, "unknown server secret");
            string token = Shared.Text(body["token"]);
            lock (Gate)
            {
                return token != null && _byToken.TryGetValue(token, out var account)
                    ? Answer.Of(Profile(account))
                    : Answer.Error(404, "no such sign-in");
            }
        }

        /// <summary>A game server reports what its players earned since it last said.</summary>
        public Answer Xp(Call call)
        {
            var body = call.Json();
            if (body == null) return Answer.Error(400, "a JSON object, please");
            if (!_options.SecretOk(Shared.Text(body["secret"]))) return Answer.Error(403, "unknown server secret");
            var players = new JsonArray();
            lock (Gate)
            {
                foreach (var gain in body["gains"] as JsonArray ?? new JsonArray())
                {
                    string steamid = Shared.Text(gain?["steamid"]);
                    if (steamid == null || !ulong.TryParse(steamid, out _)) continue;
                    var account = Make(steamid, null);
                    account.xp += Math.Max(0, Shared.Int(gain["xp"]));
                    account.kills += Math.Max(0, Shared.Int(gain["kills"]));
                    account.deaths += Math.Max(0, Shared.Int(gain["deaths"]));
                    account.damage += Math.Max(0, Shared.Number(gain["damage"]));
                    account.seconds += Math.Max(0, Shared.Int(gain["seconds"]));
                    account.streak = Math.Max(account.streak, Shared.Int(gain["streak"]));
                    Save(account);
                    players.Add(new JsonObject
                    {
                        ["steamid"] = steamid,
                        ["xp"] = account.xp,
                        ["grants"] = new JsonArray(account.grants.Select(g => (JsonNode)g).ToArray()),
                    });
                }
            }
            return Answer.Of(new JsonObject { ["players"] = players });
        }

        /// <summary>The best accounts by xp, kills, streak, damage, explored or (the default) time fought.</summary>
        public Answer Top(Call call)
        {
            int n = int.TryParse(call.Query["n"], out int asked) ? Math.Clamp(asked, 1, 200) : 50;
            Func<Account, double> by = (call.Query["by"] ?? "time") switch
            {
                "xp" => a => a.xp,
                "kills" => a => a.kills,
                "streak" => a => a.streak,
                "damage" => a => a.damage,
                "explored" => a => a.explored,
                _ => a => a.seconds,
            };
            var players = new JsonArray();
            lock (Gate)
            {
                int place = 0;
                foreach (var account in _bySteam.Values.Where(a => by(a) > 0).OrderByDescending(by).ThenBy(a => a.created).Take(n))
                {
                    var row = Profile(account);
                    row["place"] = ++place;
                    players.Add(row);
                }
            }
            return Answer.Of(new JsonObject { ["players"] = players });
        }
    }
}
