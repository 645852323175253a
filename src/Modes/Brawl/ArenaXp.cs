using System.Collections;
using System.Collections.Generic;
using Core;
using Modding;
using Net;
using Net.Combat;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Modes.Brawl
{
    /// <summary>
    /// Arena XP for the current listed server, earned live and not tied to waves. A
    /// bucket per account holds it until it is reported to the studio. Kills, damage dealt,
    /// time alive and deaths are counted.
    /// </summary>
    public sealed class ArenaXp : MonoBehaviour
    {
        /// <summary>How often the numbers go up, in seconds.</summary>
        private const float ReportEvery = 60f;

        /// <summary>
        /// Created on first use by Runner. Every request coroutine runs on it.
        /// </summary>
        private static ArenaXp _runner;
        /// <summary>
        /// Starts at zero, so the first Tick reports at once. Each Flush then moves it a minute on.
        /// </summary>
        private static float _next;

        /// <summary>An account the studio already vouched for is not asked about again
        /// within this many seconds.</summary>
        private const float AskAgainAfter = 20f;

        private static readonly ArenaXpBook Book = new ArenaXpBook();
        /// <summary>
        /// Accounts with a sign-in check in flight, at most one per account.
        /// </summary>
        private static readonly HashSet<string> Asking = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Scratch list, refilled by each Flush.
        /// </summary>
        private static readonly List<string> Accounts = new List<string>();
        /// <summary>
        /// When each account was last asked about, whether or not the studio agreed.
        /// </summary>
        private static readonly Dictionary<string, float> AskedAt = new Dictionary<string, float>(System.StringComparer.Ordinal);

        /// <summary>The studio's play API, under the player-list address.</summary>
        private static string Url
        {
            get { return Reports.GameReports.Url + "/api/play"; }
        }

        /// <summary>What the server signs requests to the studio with: the `--listsecret`
        /// argument, else the BA_LIST_SECRET environment variable. Without one no gains are
        /// sent and sign-ins are checked with the player's own token.</summary>
        private static string Secret
        {
            get
            {
                string v;
                // The argument wins only when present and non-empty. With neither set the result
                // is "" rather than null, so callers can test Length.
                return ModeArgs.Current.Extra.TryGetValue("listsecret", out v) && !string.IsNullOrEmpty(v)
                    ? v
                    : System.Environment.GetEnvironmentVariable("BA_LIST_SECRET") ?? "";
            }
        }

        /// <summary>
        /// Runs before each play session, so statics do not carry over when the domain is not
        /// reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            Book.Clear();
            Asking.Clear();
            AskedAt.Clear();
            _next = 0f;
        }

        private static ArenaXp Runner()
        {
            if (_runner == null)
            {
                var go = new GameObject("Arena Xp");
                // Kept across scene loads, so a request in flight is not cut off by a scene
                // change.
                DontDestroyOnLoad(go);
                _runner = go.AddComponent<ArenaXp>();
            }
            return _runner;
        }

        /// <summary>Fresh books for a new round: the accounts taken are not the ones coming.</summary>
        public static void Forget()
        {
            Book.Clear();
            Asking.Clear();
            AskedAt.Clear();
        }

        internal static string ListSecret { get { return Secret; } }

        /// <summary>The steamid a player signed in as, for the xp send and for anything else
        /// that goes by account no matter whose client it is.</summary>
        public static bool SteamOf(string account, out string steamid) { return Book.SteamOf(account, out steamid); }

        /// <summary>True while the studio is still being asked about this one.</summary>
        public static bool Pending(string account) { return account != null && Asking.Contains(account); }

        /// <summary>
        /// A sign-in token from the player's own client. Declined while this round is still
        /// being asked about it -- a player cannot pile requests onto the studio.
        /// </summary>
        public static void Vouch(PlayerSlot who, string token)
        {
            // Tokens over 100 characters are refused before any request is made.
            if (who == null || who.Account == null || string.IsNullOrEmpty(token) || token.Length > 100) return;
            float asked;
            // The 20-second pause applies only to an account already believed. One the studio
            // refused may ask again as soon as its last check ends.
            if (Book.Believed(who.Account) && AskedAt.TryGetValue(who.Account, out asked) && Time.unscaledTime - asked < AskAgainAfter) return;
            // False while a check for this account is still running.
            if (!Asking.Add(who.Account)) return;
            AskedAt[who.Account] = Time.unscaledTime;
            Runner().StartCoroutine(Ask(who, token));
        }

        private static IEnumerator Ask(PlayerSlot who, string token)
        {
            // Captured before the first yield, so the finally clears the same key that Vouch
            // added.
            string account = who.Account;
            JObject answer = null;
            try
            {
                if (Secret.Length > 0)
                    yield return Post("/verify", new JObject { ["secret"] = Secret, ["token"] = token }, a => answer = a);
                else
                    // Without the signing secret the player's own bearer is asked instead.
                    yield return Me(token, a => answer = a);
            }
            finally { Asking.Remove(account); }
            string said = answer?.Value<string>("steamid");
            // A failed request leaves answer null and ends here too, as does an answer for another
            // steamid.
            if (said == null || account != "steam:" + said)
            {
                Debug.LogWarning("[ArenaXp] " + who.Name + ": the sign-in is not theirs (" + account + ") - level 1 for them");
                yield break;
            }
            // Missing fields fall back to xp 0, not dev and rank -1.
            Progression.HeardOf(account, answer.Value<int?>("xp") ?? 0);
            Progression.Vouched(account, answer.Value<bool?>("dev") ?? false);
            // What the studio grants this account.
            Grants.HeardOf(account, answer["grants"]);
            // The banner and rank the studio knows this account by.
            Progression.HeardBannerOf(account, answer.Value<string>("banner"));
            Progression.HeardRankOf(account, answer.Value<int?>("rank") ?? -1);
            // The standing score becomes the baseline, so only what is earned after the check
            // counts. NPC kills and damage never count.
            var score = ArenaRuntime.ScoreOf(account);
            Book.Believe(account, said, score.Kills - score.NpcKills, score.Damage - score.NpcDamage, score.Deaths);
        }

        /// <summary>Counts time alive for every living player, and reports when it is due.</summary>
        public static void Tick(float dt)
        {
            // Dead or bodiless players gain no seconds. Lived ignores accounts not yet believed.
            foreach (var slot in Roster.All)
                if (slot != null && slot.Account != null && slot.Body != null && slot.Body.IsAlive)
                    Book.Lived(slot.Account, dt);
            if (Time.unscaledTime >= _next) Flush();
        }

        /// <summary>Send every account the server has heard of, with whatever it earned since
        /// the last time. A mod playing means the match is not the arena's, so nothing goes.</summary>
        public static void Flush()
        {
            // Moved on before the early return, so an empty book or a mod still waits a full
            // minute.
            _next = Time.unscaledTime + ReportEvery;
            // Returns before any report is taken, so nothing in the book moves.
            if (Book.Count == 0 || Mods.Any) return;
            var gains = new JArray();
            Book.AccountsInto(Accounts);
            foreach (var account in Accounts)
            {
                var score = ArenaRuntime.ScoreOf(account);
                // The report is taken before the checks below, so a gain that is not sent still
                // moves the baseline.
                var gain = Book.Report(account, score.Kills - score.NpcKills, score.Damage - score.NpcDamage, score.Deaths);
                // A gain of deaths alone is still sent, even though deaths earn no xp.
                if (gain.Xp <= 0 && gain.Deaths <= 0) continue;
                string steamid;
                if (!Book.SteamOf(account, out steamid)) continue;
                // Damage is sent to one decimal place and seconds as whole seconds. The streak is
                // the score's best, not a difference since the last report.
                gains.Add(new JObject
                {
                    ["steamid"] = steamid,
                    ["xp"] = gain.Xp,
                    ["kills"] = gain.Kills,
                    ["damage"] = System.Math.Round((double)gain.Damage, 1),
                    ["seconds"] = Mathf.RoundToInt(gain.Seconds),
                    ["deaths"] = gain.Deaths,
                    ["streak"] = score.BestStreak,
                });
            }
            // Without a secret, the gains above are already taken and are dropped.
            if (gains.Count > 0 && Secret.Length > 0)
                Runner().StartCoroutine(Post("/xp", new JObject { ["secret"] = Secret, ["gains"] = gains }, Heard));
        }

        /// <summary>Zero every account's baseline once the match is actually running.</summary>
        public static void Rebase() { Book.Rebase(); }

        /// <summary>The studio's answer to a report: the xp and grants each player now stands at.</summary>
        private static void Heard(JObject answer)
        {
            // answer is null when the request failed or did not parse.
            var players = answer?["players"] as JArray;
            if (players == null) return;
            foreach (var p in players)
            {
                string steamid = p.Value<string>("steamid");
                if (steamid != null)
                {
                    var account = "steam:" + steamid;
                    Progression.HeardOf(account, p.Value<int?>("xp") ?? 0);
                    Grants.HeardOf(account, p[(object)"grants"]);
                }
            }
        }

        private static IEnumerator Post(string path, JObject body, System.Action<JObject> done)
        {
            // Disposed when the coroutine ends.
            using var req = new UnityWebRequest(Url + path, "POST");
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 15;
            yield return req.SendWebRequest();
            // Called on failure too, with null.
            done?.Invoke(Answer(req, path));
        }

        private static IEnumerator Me(string token, System.Action<JObject> done)
        {
            using var req = UnityWebRequest.Get(Url + "/me");
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.timeout = 15;
            yield return req.SendWebRequest();
            done?.Invoke(Answer(req, "/me"));
        }

        private static JObject Answer(UnityWebRequest req, string path)
        {
            JObject body = null;
            // Only a successful request with a non-empty body is parsed. Bad JSON gives null, like
            // a failed request.
            try { if (req.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(req.downloadHandler?.text)) body = JObject.Parse(req.downloadHandler.text); }
            catch (System.Exception) { body = null; }
            // Nothing here decides who a player is, so the lobby carries on and says so.
            if (body == null) Debug.LogWarning("[ArenaXp] the studio did not answer " + path + " (" + req.responseCode + " " + req.error + ")");
            return body;
        }

    }

    /// <summary>What one account has earned since the last time it was told the studio.</summary>
    public struct ArenaGain
    {
        /// <summary>
        /// Xp is 60 per kill, 1 per 4 damage and 6 per minute alive, each floored. For example, 2
        /// kills, 50 damage and 90 seconds give 120 + 12 + 9 = 141.
        /// </summary>
        public int Kills;
        public int Deaths;
        public float Damage;
        public float Seconds;

        /// <summary>Kills, damage and time alive earn xp. A death is never a loss.</summary>
        public int Xp { get { return Kills * Progression.XpPerKill + Mathf.FloorToInt(Damage / Progression.DamagePerXp) + Mathf.FloorToInt(Seconds / 60f * Progression.XpPerMinute); } }
    }

    /// <summary>
    /// The arena XP bucket as plain data: which accounts the studio has agreed to, what
    /// every count reads now, and what was last reported -- so the rules around it are tests
    /// over numbers instead of reads of the body.
    /// </summary>
    public sealed class ArenaXpBook
    {
        /// <summary>
        /// Counts as they read at the last report or at the first belief, per account.
        /// </summary>
        private readonly Dictionary<string, (int kills, float damage, int deaths)> _reported = new Dictionary<string, (int, float, int)>(System.StringComparer.Ordinal);
        /// <summary>
        /// Seconds alive since the last report.
        /// </summary>
        private readonly Dictionary<string, float> _alive = new Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// Its keys are the believed accounts, and every other method goes by them.
        /// </summary>
        private readonly Dictionary<string, string> _steamOf = new Dictionary<string, string>(System.StringComparer.Ordinal);

        public int Count { get { return _steamOf.Count; } }

        public bool Believed(string account) { return account != null && _steamOf.ContainsKey(account); }
        public bool SteamOf(string account, out string steamid) { steamid = null; return account != null && _steamOf.TryGetValue(account, out steamid); }

        /// <summary>The studio's word for one account. Returns true the first time, when the
        /// standing count is taken; later calls only update the steamid.</summary>
        public bool Believe(string account, string steamid, int kills, float damage, int deaths = 0)
        {
            if (string.IsNullOrEmpty(account)) return false;
            bool first = !_steamOf.ContainsKey(account);
            _steamOf[account] = steamid;
            // Only the first belief sets the baseline, so a repeat check does not wipe out what
            // was earned in between.
            if (first)
            {
                _reported[account] = (kills, damage, deaths);
                _alive[account] = 0f;
            }
            return first;
        }

        public void Lived(string account, float seconds)
        {
            // Zero or negative time and unbelieved accounts are ignored.
            if (account == null || seconds <= 0f || !_steamOf.ContainsKey(account)) return;
            _alive[account] = (_alive.TryGetValue(account, out float a) ? a : 0f) + seconds;
        }

        /// <summary>What the counts read now, minus what was last reported. The report is taken
        /// whatever is sent where, so nothing already worked for is worked for twice.</summary>
        public ArenaGain Report(string account, int kills, float damage, int deaths = 0)
        {
            if (account == null) return default;
            // With no baseline the current counts stand in, so the gain is zero.
            var last = _reported.TryGetValue(account, out var l) ? l : (kills, damage, deaths);
            // Clamped at zero, so a score that drops reports nothing. The baseline still moves to
            // the lower value below.
            var gain = new ArenaGain
            {
                Kills = Mathf.Max(0, kills - last.kills),
                Damage = Mathf.Max(0f, damage - last.damage),
                Deaths = Mathf.Max(0, deaths - last.deaths),
                Seconds = _alive.TryGetValue(account, out float a) ? a : 0f,
            };
            // Baseline and time alive move on even when the caller sends nothing.
            _reported[account] = (kills, damage, deaths);
            _alive[account] = 0f;
            return gain;
        }

        /// <summary>Zero every account's baseline, so the next report counts from the same
        /// point the score does.</summary>
        public void Rebase()
        {
            // Only believed accounts are zeroed. With a zero baseline the next report counts the
            // whole score.
            foreach (var account in _steamOf.Keys)
            {
                _reported[account] = (0, 0f, 0);
                _alive[account] = 0f;
            }
        }

        /// <summary>Every account the studio has vouched for.</summary>
        public void AccountsInto(List<string> into)
        {
            // Cleared first, so a reused list holds only this call's accounts.
            into.Clear();
            into.AddRange(_steamOf.Keys);
        }

        public void Clear()
        {
            _reported.Clear();
            _alive.Clear();
            _steamOf.Clear();
        }
    }
}
