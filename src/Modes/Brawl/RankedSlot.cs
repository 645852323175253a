/*
 * Hosts one ranked duel on a dedicated server. While the server is authoritative, ranked and given
 * a slot id, Tick posts to a web endpoint every two seconds, and a reply that carries a match with
 * two player ids fills the static Steam and Names arrays. Admit and MayStart then control who may
 * join and when rounds may begin, and Tick moves spectators, samples pings, kicks fighters whose
 * Steam sign-in stays unconfirmed, and settles no-shows and leavers. Once Won or Watch decides the
 * match, a "result" post reports the winner, score and mean pings, and after ShownFor seconds
 * everyone is kicked and Idle resets the state. All state is static, and the component instance
 * only hosts coroutines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Net;
using Net.Admin;
using Net.Replication;
using Net.Session;
using Net.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Modes.Brawl
{
    using Environment = System.Environment;
    public sealed class RankedSlot : MonoBehaviour
    {
        const float AskEvery = 2f;
        public const float ComeWithin = 90f;
        public const float AwayFor = 60f;
        public const float VouchWithin = 45f;
        public const float ShownFor = 12f;
        public const float NoMatchFor = 120f;
        static bool _stopping;
        static bool _modsTold;

        static RankedSlot _runner;
        /// <summary>
        /// Index 0 is unused here and in Names, PingSum and PingCount. Slots 1 and 2 hold the two
        /// fighters, and they are null when there is no match.
        /// </summary>
        static readonly string[] Steam = new string[3];
        public static readonly string[] Names = new string[3];
        /// <summary>
        /// Keyed by Steam id. Holds the time a started fighter was first seen missing, and the
        /// entry is removed as soon as that fighter is present again.
        /// </summary>
        static readonly Dictionary<string, float> GoneSince = new Dictionary<string, float>();
        /// <summary>
        /// Keyed by roster account. Holds the first time Watch saw the fighter, and VouchWithin is
        /// measured from it.
        /// </summary>
        static readonly Dictionary<string, float> CameAt = new Dictionary<string, float>();
        static readonly List<PlayerSlot> Unvouched = new List<PlayerSlot>();
        /// <summary>
        /// Time the current match was received, which starts the ComeWithin no-show window.
        /// </summary>
        static float _given;
        static readonly long[] PingSum = new long[3];
        static readonly int[] PingCount = new int[3];
        static float _nextPing;
        static float _decidedAt;
        static float _nextAsk;
        static bool _decided;
        static bool _asking;
        static bool _started;
        static int _winner;
        static string _reason;
        /// <summary>
        /// A value of -1 means Tick has not run yet, so NoMatchFor counts from the first serving
        /// Tick and not from load.
        /// </summary>
        static float _bootedAt = -1f;
        public const int MostWatching = 14;

        static bool Once => ModeArgs.Current.HasExtra("once");

        public static string Match { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs on subsystem registration, so no match, runner or stop flag carries over into a
            // new play session.
            _runner = null;
            Idle();
            _nextAsk = 0f;
            _asking = _stopping = _modsTold = false;
            _bootedAt = -1f;
        }

        public static bool Serving =>
            Authority.Decides && ArenaRules.IsRanked && !string.IsNullOrEmpty(SlotId);

        static string SlotId => ModeArgs.Current.ExtraValue("slot");

        static string Url => $"{Reports.GameReports.Url}/api/ranked/slot";

        /// <summary>
        /// Clears only the per-match state. _nextAsk, _asking, _stopping and _bootedAt survive, so
        /// polling and a pending stop continue.
        /// </summary>
        static void Idle()
        {
            Match = null;
            Steam[1] = Steam[2] = null;
            Names[1] = Names[2] = null;
            _decided = _started = false;
            _winner = 0;
            _reason = null;
            GoneSince.Clear();
            CameAt.Clear();
            PingSum[1] = PingSum[2] = 0;
            PingCount[1] = PingCount[2] = 0;
            _nextPing = 0f;
        }

        /// The slot (1 or 2) a confirmed account stands for, 0 for a stranger.
        public static int SideOf(string account)
        {
            // A fighter's account carries a "steam:" prefix, so Steam[1] = "123" matches the
            // account "steam:123".
            for (int k = 1; k <= 2; k++)
                if (Steam[k] != null && account == $"steam:{Steam[k]}") return k;
            return 0;
        }

        public static string Admit(string account)
        {
            if (!Serving) return null;
            if (Match == null) return "This duel server has no match for you - queue from Ranked in the menu.";
            if (_decided) return "This match is over.";
            // Fighters are always let in. Anyone else counts against MostWatching, and once 14
            // remote non-fighters are present the next one is refused.
            if (SideOf(account) != 0) return null;
            int watchers = 0;
            foreach (PlayerSlot q in Roster.All)
                if (q != null && q.Account != null && !q.IsLocal && SideOf(q.Account) == 0)
                    watchers++;
            return watchers < MostWatching ? null
                : "Too many are watching this match already.";
        }

        /// <summary>
        /// Always true when not serving. Otherwise it needs an undecided match with both fighters
        /// present and confirmed.
        /// </summary>
        public static bool MayStart => !Serving || (Match != null && !_decided && Here(1) && Here(2));

        static bool Here(int side)
        {
            // Being in the roster under the account is not enough: ArenaXp must also confirm that
            // the same Steam id is signed in.
            PlayerSlot slot = Steam[side] != null ? Roster.ByAccount($"steam:{Steam[side]}") : null;
            return slot != null && ArenaXp.SteamOf(slot.Account, out string steam) && steam == Steam[side];
        }

        public static void Tick()
        {
            if (!Serving) return;
            if (_runner == null)
            {
                var go = new GameObject("Ranked Slot");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<RankedSlot>();
            }
            float now = Time.unscaledTime;
            if (_bootedAt < 0f) _bootedAt = now;
            // Only servers started with the "once" extra stop themselves, after 120 seconds
            // without receiving any match.
            if (Once && Match == null && !_stopping && now - _bootedAt > NoMatchFor)
            {
                Debug.Log("[Ranked] no match came for this server - stopping");
                Stop();
            }
            // This check sits after the stop check so an idle once-server still stops. With mods
            // on, nothing is asked or watched.
            if (Modding.Mods.Any)
            {
                if (!_modsTold) Debug.LogWarning("[Ranked] mods are on - this server takes no ranked matches");
                _modsTold = true;
                return;
            }
            // _asking keeps one poll in flight at a time. _nextAsk is set before the coroutine
            // starts, so later ticks wait AskEvery seconds.
            if (!_asking && now >= _nextAsk)
            {
                _nextAsk = now + AskEvery;
                _runner.StartCoroutine(Ask(Match == null ? "idle" : "ready"));
            }
            if (Match == null) return;
            Show();

            if (_decided)
            {
                // After a decision only the display delay runs. At 12 seconds LetGo kicks
                // everyone.
                if (now - _decidedAt >= ShownFor) LetGo("The match is over.");
                return;
            }
            // _started latches once a round number above zero appears. It switches Watch from the
            // no-show rule to the leaver rule and enables ping sampling.
            if (Skirmish.Round > 0) _started = true;
            if (_started && now >= _nextPing)
            {
                _nextPing = now + 1f;
                SamplePings();
            }
            Watch(now);
        }

        /// <summary>
        /// Runs about once a second. Non-positive RTTs and a local fighter are skipped, so they
        /// never lower the mean.
        /// </summary>
        static void SamplePings()
        {
            SessionServer server = NetSession.Runner?.Server;
            if (server == null) return;
            for (int side = 1; side <= 2; side++)
            {
                PlayerSlot slot = Steam[side] != null ? Roster.ByAccount($"steam:{Steam[side]}") : null;
                if (slot == null || slot.IsLocal) continue;
                int rtt = server.RttMs(slot.Peer);
                if (rtt <= 0) continue;
                PingSum[side] += rtt;
                PingCount[side]++;
            }
        }

        /// <summary>
        /// Integer mean, or -1 with no samples. For example, samples of 40, 50 and 61 sum to 151,
        /// and 151 / 3 gives 50.
        /// </summary>
        static int PingOf(int side) => PingCount[side] > 0 ? (int)(PingSum[side] / PingCount[side]) : -1;

        /// <summary>
        /// Non-fighters without a body are sent to the midpoint of the fighters that have bodies.
        /// With only one such body, the midpoint is its position.
        /// </summary>
        static void Show()
        {
            ServerReplication rep = ReplicationRuntime.Server;
            if (rep == null) return;
            var centre = Vector2.zero; int n = 0;
            for (int side = 1; side <= 2; side++)
            {
                PlayerSlot fighter = Steam[side] != null ? Roster.ByAccount($"steam:{Steam[side]}") : null;
                if (fighter?.Body == null) continue;
                centre += (Vector2)fighter.Body.transform.position; n++;
            }
            if (n == 0) return;
            foreach (PlayerSlot p in Roster.All)
                if (p != null && p.Account != null && !p.IsLocal && p.Body == null && SideOf(p.Account) == 0)
                    rep.SetSpectator(p.Peer, centre / n);
        }

        static void Watch(float now)
        {
            // Collects fighters whose Steam id is neither confirmed nor pending 45 seconds after
            // first being seen, then kicks them after the roster loop.
            Unvouched.Clear();
            foreach (PlayerSlot slot in Roster.All)
            {
                if (slot == null || slot.Account == null || SideOf(slot.Account) == 0) continue;
                if (!CameAt.ContainsKey(slot.Account)) CameAt[slot.Account] = now;
                if (!ArenaXp.SteamOf(slot.Account, out _) && !ArenaXp.Pending(slot.Account)
                    && now - CameAt[slot.Account] > VouchWithin) Unvouched.Add(slot);
            }
            foreach (PlayerSlot stranger in Unvouched)
                ServerBoot.World?.Kick(stranger,
                    "Your Steam sign-in could not be confirmed - restart the game and queue again.");
            bool a = Here(1), b = Here(2);
            if (!_started)
            {
                // Before the first round nothing is decided until 90 seconds after the match
                // arrived. After that, a lone present fighter wins by "noshow", and if neither is
                // present the result is side 0.
                if (now - _given < ComeWithin) return;
                if (a != b) { Decide(a ? 1 : 2, "noshow"); return; }
                if (!a) Decide(0, "noshow");
                return;
            }
            // After the start, a fighter absent for more than 60 seconds in a row loses by "left".
            // Side 1 is checked first, so if both are over the limit, side 2 wins.
            for (int side = 1; side <= 2; side++)
            {
                string steam = Steam[side];
                bool here = side == 1 ? a : b;
                if (here)
                {
                    GoneSince.Remove(steam);
                    continue;
                }
                if (!GoneSince.TryGetValue(steam, out float at))
                {
                    GoneSince[steam] = now;
                    continue;
                }
                if (now - at <= AwayFor) continue;
                Decide(side == 1 ? 2 : 1, "left");
                return;
            }
        }

        public static void Won(int side)
        {
            // Ignored once decided, so the first decision stands.
            if (!Serving || Match == null || _decided) return;
            Decide(side, "");
        }

        static void Decide(int side, string reason)
        {
            _decided = true;
            _winner = side;
            _reason = reason;
            _decidedAt = Time.unscaledTime;
            Debug.Log($"[Ranked] match {Match}: {(side == 0 ? "no match" : Names[side] + " wins")} {Skirmish.Wins[1]}:{Skirmish.Wins[2]} {reason}");
            // Posts the result without checking _asking, so it can run alongside a poll.
            _runner.StartCoroutine(Ask("result"));
        }

        static void LetGo(string why)
        {
            // Kicks every non-local player, iterating over a copy of the roster.
            foreach (PlayerSlot slot in new List<PlayerSlot>(Roster.All))
                if (!slot.IsLocal) ServerBoot.World?.Kick(slot, why);
            // Read before Idle clears Match, so a once-server stops only after a match it was
            // given has ended.
            bool gave = Match != null;
            Idle();
            Skirmish.Clear();
            if (Once && gave) Stop();
        }

        static void Stop()
        {
            // Runs at most once per session.
            if (_stopping) return;
            _stopping = true;
            string data = Environment.GetEnvironmentVariable("BA_DATA");
            try
            {
                if (!string.IsNullOrEmpty(data))
                {
                    string dir = Path.Combine(data, "commands");
                    Directory.CreateDirectory(dir);
                    // Writes to a temporary name and then renames it, so ranked.cmd appears with
                    // its full contents at once. On success it returns without quitting.
                    string file = Path.Combine(dir, "ranked.tmp");
                    File.WriteAllText(file, "stop 0\n");
                    File.Move(file, Path.Combine(dir, "ranked.cmd"));
                    return;
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Ranked] could not ask for the stop ({ex.Message}) - quitting"); }
            // Reached when BA_DATA is unset or the command file cannot be written, for example if
            // the move throws because ranked.cmd already exists.
            Application.Quit();
        }

        static System.Collections.IEnumerator Ask(string state)
        {
            _asking = true;
            // Captured at send time so Heard can tell whether an empty reply concerns the match
            // that is still current.
            string match = Match;
            var body = new JObject
            {
                ["secret"] = ArenaXp.ListSecret,
                ["slot"] = SlotId,
                ["port"] = ModeArgs.Current.Port,
                ["state"] = state,
                ["match"] = match ?? "",
                ["protocol"] = 21,
                ["round"] = Skirmish.Round,
                ["wins"] = new JArray { Skirmish.Wins[1], Skirmish.Wins[2] },
            };
            if (state == "result")
            {
                // The winner is a Steam id, or "" for a side-0 result. Pings are -1 for a side
                // never sampled.
                body["winner"] = _winner == 0 ? "" : Steam[_winner];
                body["scoreA"] = Skirmish.Wins[1];
                body["scoreB"] = Skirmish.Wins[2];
                body["reason"] = _reason ?? "";
                body["pings"] = new JArray { PingOf(1), PingOf(2) };
            }
            using (var req = new UnityWebRequest(Url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 10;
                yield return req.SendWebRequest();
                // Cleared whether or not the request succeeded. Failures are only logged, and Tick
                // retries after AskEvery.
                _asking = false;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Ranked] the studio did not answer ({req.responseCode} {req.error})");
                    yield break;
                }
                JObject j;
                // A body that cannot be parsed is dropped without a log.
                try { j = JObject.Parse(req.downloadHandler.text); }
                catch (Exception) { yield break; }
                Heard(j["match"] as JObject, state, match);
            }
        }

        static void Heard(JObject given, string state, string asked)
        {
            // Replies to result posts never change state.
            if (state == "result") return;
            if (Match != null && given == null)
            {
                // An empty reply ends the match only if it answers a poll about this same
                // undecided match. Stale replies are ignored.
                if (asked == Match && !_decided)
                {
                    Debug.Log($"[Ranked] the studio has no match {Match} for this server any more");
                    LetGo("The match was called off.");
                }
                return;
            }
            // An offer is taken only while idle, and it must list exactly two players. Missing
            // names become "".
            if (Match != null || given == null) return;
            var players = given["players"] as JArray;
            var names = given["names"] as JArray;
            if (players == null || players.Count != 2) return;
            Idle();
            Skirmish.Clear();
            Match = given.Value<string>("id");
            Steam[1] = (string)players[0];
            Steam[2] = (string)players[1];
            Names[1] = names != null && names.Count > 0 ? (string)names[0] : "";
            Names[2] = names != null && names.Count > 1 ? (string)names[1] : "";
            _given = Time.unscaledTime;
            Debug.Log($"[Ranked] match {Match}: {Names[1]} against {Names[2]}");
            // Forces an immediate poll, which now reports "ready".
            _nextAsk = 0f;
        }
    }
}
