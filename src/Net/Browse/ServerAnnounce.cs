/*
 * On the machine that decides, once replication starts for a session that is listed and not marked
 * unlisted by a mode extra or an invite, one persistent Runner is created. It waits a real-time
 * second, then posts a Word describing the session to the list's announce endpoint, and waits
 * `_every` unscaled seconds between posts for as long as replication runs. The list's answer
 * supplies the id, key and interval that later posts carry. When replication stops, the Runner
 * posts a leave, clears the static reference and destroys itself; quitting the application sends a
 * leave without waiting for it.
 */
using System;
using System.Collections;
using System.Text;
using Core;
using Modding;
using Modes;
using Net.Replication;
using UnityEngine;
using UnityEngine.Networking;

namespace Net.Browse
{
    using Environment = System.Environment;
    /// <summary>
    /// Keeps this host's row in the online server list current. While the
    /// session runs it posts the session's details every few seconds (15 until
    /// the list answers with its own interval), carrying the id and key the
    /// list handed back, and says goodbye when the session ends.
    ///
    /// Starts itself from ReplicationRuntime.Started, only on the machine that
    /// decides and only for sessions that are meant to be listed.
    /// </summary>
    public static class ServerAnnounce
    {
        /// <summary>
        /// The single live Runner: a non-null value stops a second one being made, and the Runner
        /// clears it when it ends.
        /// </summary>
        static Runner _runner;

        /// <summary>
        /// Cleared at subsystem registration so a play session started without a domain reload does
        /// not see the previous session's runner.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _runner = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Removing before adding keeps exactly one subscription even if Boot runs more than
            // once.
            ReplicationRuntime.Started -= OnStarted;
            ReplicationRuntime.Started += OnStarted;
        }

        static void OnStarted()
        {
            if (!Authority.Decides) return;
            // Any one of these marks the session as unlisted, and nothing is ever posted for it.
            if (!GameModes.Current.Info.Listed || ModeArgs.Current.HasExtra("unlisted") || Invite.Unlisted) return;
            if (_runner != null) return;
            var go = new GameObject("Server Announce");
            // Kept across scene loads so a map change does not stop the announcements.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        static string Url => Reports.GameReports.Url + "/api/servers";

        static string ModTitles()
        {
            var titles = new System.Collections.Generic.List<string>();
            foreach (var mod in Mods.Loaded) titles.Add(mod.Title);
            return string.Join(", ", titles);
        }

        // A "listname" extra wins, so an addon mode can title itself; otherwise
        // players' servers are named after the host's own name and everything
        // else (people who have not set one) after the mode.
        static string Name(GameMode mode)
        {
            // Example: title "The Arena", no listname, host name "Host" gives "Host's arena"; with
            // no name at all it gives "An arena". Replace removes every "The ", and a null title
            // falls back to the mode id.
            if (ModeArgs.Current.Extra.TryGetValue("listname", out var own) && !string.IsNullOrWhiteSpace(own)) return own.Trim();
            var who = Roster.Local?.Name ?? ModeArgs.Current.Name;
            var mine = (mode.Info.Title ?? mode.Info.Id).Replace("The ", "").ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(who)) return who.Trim() + "'s " + mine;
            return "An " + mine;
        }

        static string Secret()
        {
            // A non-empty listsecret extra wins over the environment variable; with neither, the
            // secret is an empty string.
            if (ModeArgs.Current.Extra.TryGetValue("listsecret", out var s) && !string.IsNullOrEmpty(s)) return s;
            return Environment.GetEnvironmentVariable("BA_LIST_SECRET") ?? "";
        }

        /// <summary>
        /// JsonUtility writes these field names as the JSON keys; leave requests reuse it and fill
        /// only id and key.
        /// </summary>
        [Serializable]
        sealed class Word
        {
            public string id;
            public string key;
            public string name;
            public string mode;
            public string rules;
            public string map;
            public string version;
            public string code;
            public string secret;
            public string rulesTitle;
            public string mods;
            public int players;
            public int max;
            public int port;
            public bool relay;
        }

        [Serializable]
        sealed class Answer
        {
            public string id;
            public string key;
            /// <summary>
            /// Requested seconds between posts; clamped to 5–30 when read.
            /// </summary>
            public int every;
        }

        sealed class Runner : MonoBehaviour
        {
            /// <summary>Seconds between announcements; the list's answer may change it.</summary>
            float _every = 15f;

            string _id, _key;

            IEnumerator Start()
            {
                yield return new WaitForSecondsRealtime(1f);
                while (ReplicationRuntime.Running)
                {
                    yield return Say();
                    // Unscaled time, so a changed timeScale does not stretch the wait, and Running
                    // is rechecked every frame so the end is noticed at once.
                    float until = Time.unscaledTime + _every;
                    while (ReplicationRuntime.Running && Time.unscaledTime < until) yield return null;
                }
                yield return Leave();
                // Cleared before destroying so a later start can make a fresh Runner.
                ServerAnnounce._runner = null;
                Destroy(gameObject);
            }

            IEnumerator Say()
            {
                var mode = GameModes.Current;
                // A null join code means no relay: relay is false and code is sent as an empty
                // string.
                string code = SessionControl.Impl?.JoinCode;
                // A positive admission cap wins; otherwise the mode's own MaxPlayers is sent.
                int max = Net.Session.NetSession.Admission?.MaxPlayers ?? 0;
                var word = new Word
                {
                    id = _id,
                    key = _key,
                    name = Name(mode),
                    mode = mode.Info.Id,
                    version = Application.version,
                    rules = mode is Modes.Brawl.BrawlMode ? Modes.Brawl.ArenaRules.Current.Id : "",
                    rulesTitle = mode is Modes.Brawl.BrawlMode ? Modes.Brawl.ArenaRules.Current.Title : "",
                    mods = ServerAnnounce.ModTitles(),
                    map = mode is Modes.Brawl.BrawlMode ? Modes.Brawl.ArenaMap.Current.Id : "",
                    players = Roster.All.Count,
                    max = max > 0 ? max : mode.Info.MaxPlayers,
                    relay = !string.IsNullOrEmpty(code),
                    code = code ?? "",
                    port = Authority.Dedicated ? ModeArgs.Current.Port : ModeFlow.HostPort,
                    secret = Secret()
                };
                using var req = Post("/announce", JsonUtility.ToJson(word));
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // A 403 drops id and key, so the next post goes out without them; other
                    // failures keep both and simply wait for the next round.
                    if (req.responseCode == 403) _id = _key = null;
                    yield break;
                }
                var answer = JsonUtility.FromJson<Answer>(req.downloadHandler.text);
                // An answer without an id leaves id, key and interval unchanged.
                if (answer != null && !string.IsNullOrEmpty(answer.id))
                {
                    _id = answer.id; _key = answer.key;
                    // An answer with no every field reads as 0 and becomes 5; 60 would become 30.
                    _every = Mathf.Clamp(answer.every, 5, 30);
                }
            }

            IEnumerator Leave()
            {
                // Without an id from the list, there is no row to remove.
                if (_id == null) yield break;
                using var req = Post("/leave", JsonUtility.ToJson(new Word { id = _id, key = _key }));
                yield return req.SendWebRequest();
            }

            void OnApplicationQuit()
            {
                if (_id == null) return;
                // Fire and forget: the game is closing, nobody is waiting.
                Post("/leave", JsonUtility.ToJson(new Word { id = _id, key = _key })).SendWebRequest();
            }

            static UnityWebRequest Post(string path, string json)
            {
                // Builds the request only; callers send it, and the coroutines dispose it through
                // using. The timeout is 10 seconds.
                var req = new UnityWebRequest(Url + path, "POST");
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = 10;
                return req;
            }
        }
    }
}
