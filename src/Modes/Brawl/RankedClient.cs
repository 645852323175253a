/*
 * Keeps a shared, static picture of the ranked queue service and acts on it. A hidden component
 * that outlives scene loads is created on first use, and it hosts every web request. Watch, Queue
 * and Leave start requests, and Update polls "/status" and "/live" on timers. Send handles every
 * reply: a failure sets Problem, and a success passes the parsed JSON to a handler that fills Me,
 * Top, History, Fought or Now. When a status reply reports a ready match with an address, Join
 * hands off to ConnectScreen, and Update later reopens RankedScreen once the player is back in the
 * lobby.
 */
using System.Collections;
using System.Collections.Generic;
using Core;
using Net;
using Net.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Networking;

namespace Modes.Brawl
{
    /// <summary>
    /// One player's ranked card: the rating, the division, and the running record.
    /// Rides on "me", on the top list, on the opponent, and on both sides of a
    /// live duel.
    /// </summary>
    public struct RankedCard
    {
        public int Rating;
        public int Division;
        public int Games;
        public int Wins;
        public int Losses;
        public int Placing;
        public int Peak;
        public int Streak;

        /// <summary>
        /// A null token and each missing key fall back to the same defaults. For example,
        /// {"rating":1620,"wins":3} gives Rating 1620, Wins 3, Division -1, Placing 5 and zero for
        /// the rest.
        /// </summary>
        public static RankedCard Of(JToken j) => j == null
            ? new RankedCard { Rating = 1500, Division = -1, Placing = 5 }
            : new RankedCard
            {
                Rating   = j.Value<int?>("rating")   ?? 1500,
                Division = j.Value<int?>("division") ?? -1,
                Games    = j.Value<int?>("games")    ?? 0,
                Wins     = j.Value<int?>("wins")     ?? 0,
                Losses   = j.Value<int?>("losses")   ?? 0,
                Placing  = j.Value<int?>("placing")  ?? 5,
                Peak     = j.Value<int?>("peak")     ?? 0,
                Streak   = j.Value<int?>("streak")   ?? 0
            };
    }

    /// <summary>
    /// The ranked mode's client: what the queue service says about your rating,
    /// a queue you can get into, and joining the match the server chooses.
    /// </summary>
    public sealed class RankedClient : MonoBehaviour
    {
        /// <summary>
        /// Unknown holds only until the first status reply, because HeardStatus maps any
        /// unrecognised state string to Idle.
        /// </summary>
        public enum State : byte { Unknown, Idle, Queued, Found, Ready, Done }

        /// <summary>
        /// Set locally by Queue and Leave before the server answers, by every status reply, and by
        /// a 409 failure while Queued.
        /// </summary>
        public static State Now { get; private set; }

        /// <summary>Your standing, as the server last reported it.</summary>
        public static RankedCard Me { get; private set; } = RankedCard.Of(null);

        /// <summary>Your place on the ranked list.</summary>
        public static int Place { get; private set; }
        /// <summary>
        /// Seconds waited as of the last status reply; WaitedNow adds the local time elapsed since
        /// then.
        /// </summary>
        public static int Waited { get; private set; }
        /// <summary>
        /// Keeps its previous value when a status reply omits "queued".
        /// </summary>
        public static int InQueue { get; private set; }
        public static int Servers { get; private set; }

        /// <summary>Who the queue paired you against, and their card.</summary>
        public static string Opponent { get; private set; }
        /// <summary>
        /// Only written when a status reply carries a match, so it keeps the last opponent after
        /// the match is gone.
        /// </summary>
        public static RankedCard OpponentCard { get; private set; }

        /// <summary>The last finished match, while it is Done.</summary>
        public static JObject Result { get; private set; }

        /// <summary>Why the last request failed, if there is one the player can be
        /// told something useful about.</summary>
        public static string Problem { get; private set; }

        /// <summary>The id of the match being watched.</summary>
        public static string Spectating { get; private set; }

        /// <summary>
        /// Built on every access, so it follows any change to the reports base URL.
        /// </summary>
        private static string Url => Reports.GameReports.Url + "/api/ranked";
        /// <summary>
        /// Seconds between "/status" polls.
        /// </summary>
        private const float AskEvery = 2f;

        /// <summary>The top of the ranked list.</summary>
        public static readonly List<Row> Top = new List<Row>();

        /// <summary>Your recent ranked games.</summary>
        public static readonly List<Past> History = new List<Past>();

        /// <summary>The duels being fought now, which you can sit and watch.</summary>
        public static readonly List<Live> Fought = new List<Live>();

        /// <summary>A duel being fought now.</summary>
        public struct Live
        {
            public string Id, Address;
            public int Port, Round, WinsA, WinsB;
            public string NameA, NameB;
            public RankedCard CardA, CardB;
        }

        /// <summary>
        /// Counts on locally between polls. For example, Waited 12 with 3.4 s since the last reply
        /// gives 12 + 3 = 15. It reads 0 in every state but Queued.
        /// </summary>
        public static int WaitedNow => Now == State.Queued
            ? Waited + Mathf.FloorToInt(Time.unscaledTime - _waitedAt) : 0;

        private static RankedClient _runner;
        /// <summary>
        /// _nextAsk and _nextLive are the earliest times for the next poll. _spectateAt marks when
        /// a watch began, for the one-minute drop in Update.
        /// </summary>
        private static float _nextAsk, _nextLive, _waitedAt, _spectateAt;
        /// <summary>
        /// _asking stops overlapping status polls. _sent marks a hand-off to a match, _wasInGame
        /// notes that the menu was left after it, and _leaving makes the exit for a ready match
        /// fire once.
        /// </summary>
        private static bool _asking, _sent, _wasInGame, _watching, _leaving;
        /// <summary>
        /// Id of the last match joined, so repeated "ready" replies for the same match do not join
        /// it again.
        /// </summary>
        private static string _joined;

        /// <summary>One finished game from your history.</summary>
        public struct Past
        {
            public bool Won, Void;
            public int Mine, Theirs, Change;
            public string Opponent, Reason;
        }

        public struct Row
        {
            public int Place;
            public string Name;
            public RankedCard Card;
        }

        /// <summary>
        /// Runs before the first scene loads, and clears the state, lists, flags and the host
        /// reference. Place, Waited, InQueue, Servers, the opponent fields and the timers keep
        /// their values.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            Now = State.Unknown;
            Me = RankedCard.Of(null);
            Result = null;
            Problem = null;
            Top.Clear(); History.Clear(); Fought.Clear();
            Spectating = null;
            _leaving = _watching = _wasInGame = _sent = _asking = false;
            _joined = null;
        }

        private static RankedClient Runner()
        {
            // Unity's null check also treats a destroyed host as missing, so a new one is made.
            if (_runner == null)
            {
                GameObject go = new GameObject("Ranked Client");
                DontDestroyOnLoad(go);
                _runner = go.AddComponent<RankedClient>();
            }
            return _runner;
        }

        /// <summary>
        /// Lets other code run its own coroutines on the shared host.
        /// </summary>
        public static void Run(IEnumerator request) => Runner().StartCoroutine(request);

        /// <summary>
        /// Switching off only stops the watch-driven polling; status polling still runs while
        /// Queued, Found or Ready.
        /// </summary>
        public static void Watch(bool on)
        {
            _watching = on;
            if (!on) return;
            // Ask for a sign-in again if there is none yet.
            if (PlayAccount.Token == null) PlayAccount.Refresh();
            Runner().StartCoroutine(Get("/me", Heard));
            Runner().StartCoroutine(Get("/top?n=50", HeardTop));
            // Zeroing both timers makes the next Update poll "/status" and "/live" at once.
            _nextAsk = _nextLive = 0f;
        }

        /// <summary>
        /// Needs a token first; without one it asks for a refresh and leaves a message in Problem.
        /// </summary>
        public static void Queue()
        {
            if (PlayAccount.Token == null)
            {
                Problem = Loc.T("Not signed in to Steam yet - a moment, then try again.");
                PlayAccount.Refresh();
                return;
            }
            string name = LocalIdentity.SteamName();
            // Set before the reply, so Update starts polling and WaitedNow counts from zero.
            Now = State.Queued;
            Waited = 0;
            _waitedAt = Time.unscaledTime;
            Runner().StartCoroutine(Post("/queue", new JObject
            {
                ["name"] = string.IsNullOrEmpty(name) ? "Fighter" : name,
                ["protocol"] = 21
            }, HeardStatus));
        }

        /// <summary>
        /// Posts "/leave" whatever the current state; only Queued is changed locally.
        /// </summary>
        public static void Leave()
        {
            // Step back now, not when the answer lands.
            if (Now == State.Queued) Now = State.Idle;
            Runner().StartCoroutine(Post("/leave", new JObject(), HeardStatus));
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            // Polls only while nothing else is asking, so a slow reply past the 2 s interval never
            // stacks a second request.
            if ((_watching || Now == State.Queued || Now == State.Found || Now == State.Ready)
                && !_asking && now >= _nextAsk && PlayAccount.Token != null)
            {
                _nextAsk = now + AskEvery;
                StartCoroutine(Get("/status", HeardStatus));
            }
            // Runs every 4 s while watching, with no token or overlap check.
            if (_watching && now >= _nextLive)
            {
                _nextLive = now + 4f;
                StartCoroutine(Get("/live", HeardLive));
            }

            // A watch that never got past the lobby within a minute is dropped.
            if (Spectating != null && !_wasInGame && MainMenu.IsUp && Time.unscaledTime - _spectateAt > 60f)
                Spectating = null;

            // A watcher whose own match turns Ready leaves the watched duel for it.
            if (Spectating != null && Now == State.Ready && !MainMenu.IsUp && !_leaving)
            {
                // Stays true until Go or the return to the lobby clears it, so the exit is
                // requested only once.
                _leaving = true;
                ModeFlow.Leave(Loc.T("Your ranked match was found."));
            }

            // Once sent to a match, note when the game is up, and reopen the
            // ranked screen when back in the lobby.
            if (_sent)
            {
                // While in game, the lobby check below is skipped.
                if (!MainMenu.IsUp) { _wasInGame = true; return; }
                // Back at the menu after a game with the pixel host closed: the watch and hand-off
                // are cleared and the ranked screen reopens.
                if (_wasInGame && !PixelGameHost.IsOpen)
                {
                    _leaving = _wasInGame = _sent = false;
                    Spectating = null;
                    RankedScreen.Open();
                }
            }
        }

        /// <summary>
        /// Parses the status reply; Send passes null when the body was empty or not JSON.
        /// </summary>
        private static void HeardStatus(JObject j)
        {
            if (j == null) return;
            Now = (j.Value<string>("state") ?? "") switch
            {
                "queued" => State.Queued,
                "found"  => State.Found,
                "ready"  => State.Ready,
                "done"   => State.Done,
                _        => State.Idle
            };
            // Replaced on every reply, so a reply without "me" resets the card to its defaults.
            Me = RankedCard.Of(j["me"]);
            Waited = j.Value<int?>("waited") ?? 0;
            _waitedAt = Time.unscaledTime;
            InQueue = j.Value<int?>("queued") ?? InQueue;
            Servers = j.Value<int?>("servers") ?? Servers;

            // Null whenever the reply has no "result" object.
            Result = j["result"] as JObject;

            JObject m = j["match"] as JObject;
            if (m != null)
            {
                Opponent = m["opponent"]?.Value<string>("name") ?? "";
                OpponentCard = RankedCard.Of(m["opponent"]);
                string address = m.Value<string>("address");
                int port = m.Value<int?>("port") ?? 0;
                string match = m.Value<string>("id");
                // For example, state "ready", address set, port 7777 and a match id other than
                // _joined leads to Join. Port 0 or a repeated id does nothing.
                if (Now == State.Ready && !string.IsNullOrEmpty(address) && port > 0 && match != _joined)
                    Join(match, address, port);
            }
        }

        /// <summary>
        /// Watch one of the duels being fought now; not while your own match is
        /// found or ready.
        /// </summary>
        public static void Spectate(Live match)
        {
            // Ignored without an address or port, or while your own match is found or ready.
            if (string.IsNullOrEmpty(match.Address) || match.Port <= 0
                || Now == State.Found || Now == State.Ready) return;
            if (Go(match.Address, match.Port, Loc.T("Watching a ranked duel")))
            { Spectating = match.Id; _spectateAt = Time.unscaledTime; }
        }

        private static void Join(string match, string address, int port)
        {
            // Outside the menu nothing is recorded, so a later "ready" reply for the same match
            // tries again.
            if (!MainMenu.IsUp) return;
            _joined = match;
            Spectating = null;
            Go(address, port, Loc.T("Ranked duel"));
        }

        /// <summary>
        /// Returns false when the brawl mode is missing, the menu is not up, or ConnectScreen
        /// refuses the join. Only success sets _sent.
        /// </summary>
        private static bool Go(string address, int port, string name)
        {
            GameMode brawl = GameModes.Find("brawl");
            if (brawl == null || !MainMenu.IsUp) return false;
            // The ranked screen is closed before the join is attempted, even if the join then
            // fails.
            RankedScreen.CloseForMatch();
            ListedGame g = new ListedGame
            {
                Name = name,
                Address = address + ":" + port,
                Up = true, Pinned = true
            };
            if (!ConnectScreen.JoinListed(brawl, new ConnectOptions
            {
                Pages = ConnectPages.Join, Start = ConnectPages.Join, Plain = true, Direct = true
            }, g)) return false;

            _sent = true;
            _wasInGame = _leaving = false;
            Audio.GameSounds.UI("UI/Paper/Unfold", 0.5f, 1f);
            return true;
        }

        /// <summary>
        /// The old list is kept when the reply has no "matches" array; otherwise the list is
        /// rebuilt.
        /// </summary>
        private static void HeardLive(JObject j)
        {
            JArray arr = j?["matches"] as JArray;
            if (arr == null) return;
            Fought.Clear();
            foreach (JToken m in arr)
            {
                JArray players = m["players"] as JArray;
                JArray wins = m["wins"] as JArray;
                // Entries without exactly two players are skipped.
                if (players == null || players.Count != 2) continue;
                Fought.Add(new Live
                {
                    Id = m.Value<string>("id") ?? "",
                    Address = m.Value<string>("address") ?? "",
                    Port = m.Value<int?>("port") ?? 0,
                    Round = m.Value<int?>("round") ?? 0,
                    WinsA = wins != null && wins.Count > 0 ? (int)wins[0] : 0,
                    WinsB = wins != null && wins.Count > 1 ? (int)wins[1] : 0,
                    NameA = players[0].Value<string>("name") ?? "",
                    NameB = players[1].Value<string>("name") ?? "",
                    CardA = RankedCard.Of(players[0]),
                    CardB = RankedCard.Of(players[1])
                });
            }
        }

        /// <summary>
        /// Handles the "/me" reply, whose top level doubles as the player's own card.
        /// </summary>
        private static void Heard(JObject j)
        {
            if (j == null) return;
            Me = RankedCard.Of(j);
            Place = j.Value<int?>("place") ?? 0;
            // The history is rebuilt from scratch on each reply, and stays empty if "history" is
            // absent.
            History.Clear();
            if (j["history"] is JArray h)
                foreach (JToken g in h)
                {
                    // "score" is read as [mine, theirs]; a missing entry counts as 0.
                    JArray a = g["score"] as JArray;
                    History.Add(new Past
                    {
                        Won = g.Value<bool?>("won") ?? false,
                        Void = g.Value<bool?>("void") ?? false,
                        Mine = a != null && a.Count > 0 ? (int)a[0] : 0,
                        Theirs = a != null && a.Count > 1 ? (int)a[1] : 0,
                        Change = g.Value<int?>("change") ?? 0,
                        Opponent = g.Value<string>("opponent") ?? "",
                        Reason = g.Value<string>("reason") ?? ""
                    });
                }
        }

        /// <summary>
        /// The list is left untouched when "players" is missing, so a failed parse keeps the last
        /// board.
        /// </summary>
        private static void HeardTop(JObject j)
        {
            JArray arr = j?["players"] as JArray;
            if (arr == null) return;
            Top.Clear();
            foreach (JToken p in arr)
                Top.Add(new Row
                {
                    Place = p.Value<int?>("place") ?? 0,
                    Name = p.Value<string>("name") ?? "",
                    Card = RankedCard.Of(p)
                });
        }

        private static IEnumerator Get(string path, System.Action<JObject> done)
        {
            using UnityWebRequest req = UnityWebRequest.Get(Url + path);
            yield return Send(req, path, done);
        }

        private static IEnumerator Post(string path, JObject body, System.Action<JObject> done)
        {
            using UnityWebRequest req = new UnityWebRequest(Url + path, "POST");
            // The body goes as compact UTF-8 JSON, matching the content type below.
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            yield return Send(req, path, done);
        }

        /// <summary>
        /// Shared by every request. Only "/status" calls touch _asking, so the other endpoints
        /// never block the poll.
        /// </summary>
        private static IEnumerator Send(UnityWebRequest req, string path, System.Action<JObject> done)
        {
            bool status = path == "/status";
            if (status) _asking = true;
            // The account rides in the header rather than the body.
            if (PlayAccount.Token != null)
                req.SetRequestHeader("Authorization", "Bearer " + PlayAccount.Token);
            // Ten seconds; a timeout counts as a failure below.
            req.timeout = 10;
            yield return req.SendWebRequest();
            if (status) _asking = false;

            // The service may answer a failure with the words to print.
            JObject j = null;
            // Unparseable text is treated as no body rather than an error.
            try { if (!string.IsNullOrEmpty(req.downloadHandler?.text)) j = JObject.Parse(req.downloadHandler.text); }
            catch (System.Exception) { j = null; }

            if (req.result != UnityWebRequest.Result.Success)
            {
                string said = (j as JObject)?.Value<string>("error");
                // A 409 carries the server's own reason.
                Problem = req.responseCode == 401
                    ? Loc.T("Not signed in to Steam - restart the game if this stays.")
                    : req.responseCode == 409 && !string.IsNullOrEmpty(said) ? Loc.T(said)
                    : Loc.T("The ranked queue does not answer right now.");
                // A 409 while Queued drops the local state to Idle, so polling for the queue
                // stops.
                if (req.responseCode == 409 && Now == State.Queued) Now = State.Idle;
                if (req.responseCode == 401) PlayAccount.Refresh();
                yield break;
            }
            // Success clears the last Problem, and the handler may still get null when the body
            // was empty.
            Problem = null;
            done?.Invoke(j);
        }
    }
}
