// Stand-in for the studio's ranked service: a queue, duel servers ("slots") that take matches, ratings kept per account.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace StudioServer
{
    /// <summary>
    /// Players queue with their sign-in token; duel servers started with a "slot" poll
    /// /api/ranked/slot with the studio's secret. Two queued players of the same protocol and a free
    /// slot make a match: the slot is handed it on its next "idle" poll, says "ready", and the
    /// players' status turns "ready" with its address. The slot's "result" moves the ratings (Elo,
    /// steeper during the five placement games). Queue, slots and matches live in memory; ratings
    /// and histories in the accounts.
    /// </summary>
    public sealed class Ranked
    {
        private const long SlotLost = 15_000;     // a slot silent this long is gone
        private const long TakeWithin = 30_000;   // a match its slot never took is called off
        private const int Kept = 20;              // games kept in a history

        private sealed class Waiting
        {
            public string Steam, Name;
            public int Protocol;
            public long Since;
        }

        private sealed class DuelServer
        {
            public string Id, Address;
            public int Port, Protocol;
            public long Seen;
            public Match Match;
        }

        private sealed class Match
        {
            public string Id;
            public string[] Steam = new string[2];
            public string[] Names = new string[2];
            public DuelServer Slot;
            public string State = "given";        // given, ready, live, done
            public int Round;
            public int[] Wins = new int[2];
            public long Given;
        }

        private readonly Options _options;
        private readonly Accounts _accounts;
        private readonly List<Waiting> _queue = new List<Waiting>();
        private readonly Dictionary<string, DuelServer> _slots = new Dictionary<string, DuelServer>(StringComparer.Ordinal);
        private readonly List<Match> _matches = new List<Match>();
        private readonly Dictionary<string, JsonObject> _results = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        public Ranked(Options options, Accounts accounts)
        {
            _options = options;
            _accounts = accounts;
        }

        private object Gate => _accounts.Gate;

        private static JsonObject Card(Account a)
        {
            var r = a.ranked;
            return new JsonObject
            {
                ["steamid"] = a.steamid,
                ["name"] = a.name,
                ["banner"] = a.banner,
                ["rating"] = r.rating,
                ["division"] = Accounts.Division(a),
                ["games"] = r.games,
                ["wins"] = r.wins,
                ["losses"] = r.losses,
                ["placing"] = Math.Max(0, Accounts.Placements - r.games),
                ["peak"] = r.peak,
                ["streak"] = r.streak,
            };
        }

        private IEnumerable<Account> Placed()
            => _accounts.All.Where(a => a.ranked.games >= Accounts.Placements).OrderByDescending(a => a.ranked.rating).ThenBy(a => a.created);

        public Answer Me(Call call)
        {
            lock (Gate)
            {
                var account = _accounts.Of(call);
                if (account == null) return Answer.Error(401, "Not signed in.");
                var me = Card(account);
                int place = Placed().TakeWhile(a => a != account).Count() + 1;
                me["place"] = account.ranked.games >= Accounts.Placements ? place : 0;
                var history = new JsonArray();
                foreach (var game in Enumerable.Reverse(account.ranked.history))
                {
                    history.Add(new JsonObject
                    {
                        ["won"] = game.won,
                        ["void"] = game.@void,
                        ["score"] = new JsonArray(game.score[0], game.score[1]),
                        ["change"] = game.change,
                        ["opponent"] = game.opponent,
                        ["reason"] = game.reason,
                        ["at"] = game.at,
                    });
                }
                me["history"] = history;
                return Answer.Of(me);
            }
        }

        public Answer Top(Call call)
        {
            int n = int.TryParse(call.Query["n"], out int asked) ? Math.Clamp(asked, 1, 200) : 50;
            var players = new JsonArray();
            lock (Gate)
            {
                int place = 0;
                foreach (var account in Placed().Take(n))
                {
                    var row = Card(account);
                    row["place"] = ++place;
                    players.Add(row);
                }
            }
            return Answer.Of(new JsonObject { ["players"] = players });
        }

        public Answer Queue(Call call)
        {
            var body = call.Json() ?? new JsonObject();
            lock (Gate)
            {
                var account = _accounts.Of(call);
                if (account == null) return Answer.Error(401, "Not signed in.");
                Tidy();
                if (MatchOf(account.steamid) != null) return Answer.Error(409, "You are already in a match.");
                _results.Remove(account.steamid);
                string name = Shared.Text(body["name"]);
                if (!string.IsNullOrWhiteSpace(name) && name.Trim() != account.name)
                {
                    account.name = name.Trim();
                    _accounts.Save(account);
                }
                if (_queue.All(w => w.Steam != account.steamid))
                {
                    _queue.Add(new Waiting { Steam = account.steamid, Name = account.name, Protocol = Shared.Int(body["protocol"]), Since = Shared.NowMs() });
                }
                Pair();
                return Answer.Of(StatusOf(account));
            }
        }

        public Answer Leave(Call call)
        {
            lock (Gate)
            {
                var account = _accounts.Of(call);
                if (account == null) return Answer.Error(401, "Not signed in.");
                _queue.RemoveAll(w => w.Steam == account.steamid);
                return Answer.Of(StatusOf(account));
            }
        }

        public Answer Status(Call call)
        {
            lock (Gate)
            {
                var account = _accounts.Of(call);
                if (account == null) return Answer.Error(401, "Not signed in.");
                Tidy();
                Pair();
                return Answer.Of(StatusOf(account));
            }
        }

        /// <summary>The duels being fought, for watchers.</summary>
        public Answer Live()
        {
            var matches = new JsonArray();
            lock (Gate)
            {
                Tidy();
                foreach (var m in _matches.Where(m => m.State == "ready" || m.State == "live"))
                {
                    var players = new JsonArray();
                    for (int i = 0; i < 2; i++)
                    {
                        var card = Card(_accounts.Make(m.Steam[i], m.Names[i]));
                        card["name"] = m.Names[i];
                        players.Add(card);
                    }
                    matches.Add(new JsonObject
                    {
                        ["id"] = m.Id,
                        ["address"] = m.Slot.Address,
                        ["port"] = m.Slot.Port,
                        ["round"] = m.Round,
                        ["wins"] = new JsonArray(m.Wins[0], m.Wins[1]),
                        ["players"] = players,
                    });
                }
            }
            return Answer.Of(new JsonObject { ["matches"] = matches });
        }

        /// <summary>A duel server's poll: "idle" (give me a match), "ready" (I hold this one), "result".</summary>
        public Answer Slot(Call call)
        {
            var body = call.Json();
            if (body == null) return Answer.Error(400, "a JSON object, please");
            if (!_options.SecretOk(Shared.Text(body["secret"]))) return Answer.Error(403, "unknown server secret");
            string id = Shared.Text(body["slot"]);
            if (string.IsNullOrEmpty(id)) return Answer.Error(400, "which slot?");
            string state = Shared.Text(body["state"]) ?? "idle", matchId = Shared.Text(body["match"]) ?? "";
            lock (Gate)
            {
                if (!_slots.TryGetValue(id, out var slot)) _slots[id] = slot = new DuelServer { Id = id };
                slot.Address = call.RemoteIp;
                slot.Port = Shared.Int(body["port"]);
                slot.Protocol = Shared.Int(body["protocol"]);
                slot.Seen = Shared.NowMs();
                Tidy();
                var m = slot.Match;
                switch (state)
                {
                    case "result":
                        if (m != null && m.Id == matchId) Decide(m, body);
                        return Answer.Of(new JsonObject { ["ok"] = true, ["match"] = null });
                    case "ready":
                        if (m == null || m.Id != matchId) return Answer.Of(new JsonObject { ["match"] = null });
                        m.Round = Shared.Int(body["round"]);
                        if (body["wins"] is JsonArray wins && wins.Count == 2)
                        {
                            m.Wins[0] = Shared.Int(wins[0]);
                            m.Wins[1] = Shared.Int(wins[1]);
                        }
                        m.State = m.Round > 0 ? "live" : "ready";
                        return Answer.Of(new JsonObject { ["match"] = ForSlot(m) });
                    default:
                        // A slot that says it is idle while holding a match it took has lost it (restarted, say).
                        if (m != null && m.State != "given") CallOff(m, "");
                        Pair();
                        return Answer.Of(new JsonObject { ["match"] = slot.Match == null ? null : ForSlot(slot.Match) });
                }
            }
        }

        private static JsonObject ForSlot(Match m) => new JsonObject
        {
            ["id"] = m.Id,
            ["players"] = new JsonArray(m.Steam[0], m.Steam[1]),
            ["names"] = new JsonArray(m.Names[0], m.Names[1]),
        };

        private Match MatchOf(string steam) => _matches.Find(m => m.State != "done" && m.Steam.Contains(steam));

        private JsonObject StatusOf(Account account)
        {
            var status = new JsonObject
            {
                ["me"] = Card(account),
                ["queued"] = _queue.Count,
                ["servers"] = FreeSlots().Count(),
            };
            var waiting = _queue.Find(w => w.Steam == account.steamid);
            var m = MatchOf(account.steamid);
            if (waiting != null)
            {
                status["state"] = "queued";
                status["waited"] = (int)((Shared.NowMs() - waiting.Since) / 1000);
            }
            else if (m != null)
            {
                status["state"] = m.State == "given" ? "found" : "ready";
                int them = m.Steam[0] == account.steamid ? 1 : 0;
                var opponent = Card(_accounts.Make(m.Steam[them], m.Names[them]));
                opponent["name"] = m.Names[them];
                status["match"] = new JsonObject
                {
                    ["id"] = m.Id,
                    ["address"] = m.Slot.Address,
                    ["port"] = m.Slot.Port,
                    ["opponent"] = opponent,
                };
            }
            else if (_results.TryGetValue(account.steamid, out var result))
            {
                status["state"] = "done";
                status["result"] = result.DeepClone();
            }
            else
            {
                status["state"] = "idle";
            }
            return status;
        }

        private IEnumerable<DuelServer> FreeSlots()
        {
            long now = Shared.NowMs();
            return _slots.Values.Where(s => s.Match == null && now - s.Seen <= SlotLost);
        }

        /// <summary>Pairs the longest waiting players of one protocol onto a free slot of that protocol.</summary>
        private void Pair()
        {
            foreach (var slot in FreeSlots().OrderBy(s => s.Id).ToList())
            {
                var pair = _queue.Where(w => w.Protocol == slot.Protocol).OrderBy(w => w.Since).Take(2).ToList();
                if (pair.Count < 2) continue;
                var m = new Match { Id = Shared.RandomHex(6), Slot = slot, Given = Shared.NowMs() };
                for (int i = 0; i < 2; i++)
                {
                    m.Steam[i] = pair[i].Steam;
                    m.Names[i] = pair[i].Name;
                    _queue.Remove(pair[i]);
                }
                slot.Match = m;
                _matches.Add(m);
                Console.WriteLine($"ranked match {m.Id}: {m.Names[0]} against {m.Names[1]} on slot {slot.Id}");
            }
        }

        /// <summary>Calls off matches whose slot went silent or never took them.</summary>
        private void Tidy()
        {
            long now = Shared.NowMs();
            foreach (var m in _matches.Where(m => m.State != "done").ToList())
            {
                if (now - m.Slot.Seen > SlotLost || (m.State == "given" && now - m.Given > TakeWithin)) CallOff(m, "");
            }
            _matches.RemoveAll(m => m.State == "done");
        }

        private void CallOff(Match m, string reason)
        {
            m.State = "done";
            if (m.Slot.Match == m) m.Slot.Match = null;
            for (int i = 0; i < 2; i++)
            {
                var account = _accounts.Make(m.Steam[i], m.Names[i]);
                var game = new RankedGame { @void = true, score = new[] { m.Wins[i], m.Wins[1 - i] }, opponent = m.Names[1 - i], reason = reason, at = Shared.NowMs() };
                Remember(account, game);
                var result = Told(game);
                result["before"] = Card(account);
                result["after"] = Card(account);
                _results[account.steamid] = result;
            }
            Console.WriteLine($"ranked match {m.Id} called off {reason}");
        }

        private void Decide(Match m, JsonObject body)
        {
            string winner = Shared.Text(body["winner"]) ?? "";
            string reason = Shared.Text(body["reason"]) ?? "";
            int a = Shared.Int(body["scoreA"], m.Wins[0]), b = Shared.Int(body["scoreB"], m.Wins[1]);
            m.Wins[0] = a;
            m.Wins[1] = b;
            int side = winner == m.Steam[0] ? 0 : winner == m.Steam[1] ? 1 : -1;
            if (side < 0)
            {
                CallOff(m, reason);
                return;
            }
            m.State = "done";
            if (m.Slot.Match == m) m.Slot.Match = null;
            var players = new[] { _accounts.Make(m.Steam[0], m.Names[0]), _accounts.Make(m.Steam[1], m.Names[1]) };
            var before = players.Select(Card).ToArray();
            int[] ratings = players.Select(p => p.ranked.rating).ToArray();
            for (int i = 0; i < 2; i++)
            {
                var r = players[i].ranked;
                bool won = i == side;
                double expected = 1.0 / (1.0 + Math.Pow(10, (ratings[1 - i] - ratings[i]) / 400.0));
                int k = r.games < Accounts.Placements ? 48 : 24;
                int change = (int)Math.Round(k * ((won ? 1 : 0) - expected));
                r.rating = Math.Max(0, r.rating + change);
                r.games++;
                if (won) { r.wins++; r.streak++; } else { r.losses++; r.streak = 0; }
                if (r.games >= Accounts.Placements) r.peak = Math.Max(r.peak, r.rating);
                var game = new RankedGame
                {
                    won = won, score = new[] { m.Wins[i], m.Wins[1 - i] }, change = change,
                    opponent = m.Names[1 - i], reason = reason, at = Shared.NowMs(),
                };
                Remember(players[i], game);
                var result = Told(game);
                result["before"] = before[i];
                result["after"] = Card(players[i]);
                _results[players[i].steamid] = result;
            }
            Console.WriteLine($"ranked match {m.Id}: {m.Names[side]} wins {a}:{b} {reason}");
        }

        private void Remember(Account account, RankedGame game)
        {
            account.ranked.history.Add(game);
            if (account.ranked.history.Count > Kept) account.ranked.history.RemoveAt(0);
            _accounts.Save(account);
        }

        private static JsonObject Told(RankedGame game) => new JsonObject
        {
            ["won"] = game.won,
            ["void"] = game.@void,
            ["reason"] = game.reason,
            ["score"] = new JsonArray(game.score[0], game.score[1]),
            ["opponent"] = game.opponent,
            ["change"] = game.change,
        };
    }
}
