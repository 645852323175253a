/*
 * Signs the local player in to a web service using a Steam web API ticket, and keeps the returned
 * token for later requests. Boot creates a single persistent runner object that hosts the Steam
 * callback and every request coroutine. SignIn asks Steam for a ticket, Ticket hex-encodes it, and
 * Send posts it to the service. Send stores the token, passes xp, grants and profile to
 * Progression and Grants, flushes any queued banner and exploration, then raises SignedIn. A
 * banner or explored share given before a token exists is held in statics and sent once sign-in
 * succeeds. A 401 from the account read clears the token and signs in again.
 */
using System;
using System.Collections;
using System.Text;
using Core;
using Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Reports;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace Modes.Brawl
{
    /// <summary>
    /// Signs the player in to the studio's service with a Steam web ticket and
    /// keeps the account's token for later requests.
    ///
    /// Headless it never runs.
    /// </summary>
    public sealed class PlayAccount : MonoBehaviour
    {
        /// <summary>
        /// Passed to Steam as the identity the web API ticket is made for.
        /// </summary>
        public const string Identity = "selvaro";

        /// <summary>
        /// Null means not signed in; it is set from the sign-in answer and cleared when an account
        /// read returns 401.
        /// </summary>
        public static string Token { get; private set; }
        /// <summary>
        /// Status text for the player; Send clears it on a successful sign-in.
        /// </summary>
        public static string Problem { get; private set; }

        public static event System.Action SignedIn;

        private static string Url => GameReports.Url + "/api/play";

        private static PlayAccount _runner;
        /// <summary>
        /// The ticket being waited on; Ticket ignores any callback for another handle, and Send
        /// cancels it once the request ends.
        /// </summary>
        private HAuthTicket _ticket = HAuthTicket.Invalid;
        private Callback<GetTicketForWebApiResponse_t> _answered;
        /// <summary>
        /// Stops overlapping sign-ins; it is cleared on every failure path and when the sign-in
        /// request returns.
        /// </summary>
        private bool _asking;

        // A banner picked before sign-in is kept here and sent once a token arrives.
        private static string _unsent;
        /// <summary>
        /// Unscaled time of the last PickBanner call, or -1 for none; HeardSince compares it with
        /// the moment a request began.
        /// </summary>
        private static float _pickedAt = -1f;

        // Exploration measured before sign-in is held here and sent once signed in.
        private static float _explored = -1f;
        /// <summary>
        /// Allows only one explored post to be in flight at a time.
        /// </summary>
        private static bool _sendingExplored;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Token = null;
            Problem = null;
            SignedIn = null;
            _runner = null;
            _unsent = null;
            _pickedAt = -1f;
            _explored = -1f;
            _sendingExplored = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (Headless.Active) return;
            Runner().SignIn();
        }

        private static PlayAccount Runner()
        {
            // The runner is made lazily and survives scene loads, so its coroutines and Steam
            // callback are not torn down mid-request.
            if (_runner == null)
            {
                GameObject obj = new GameObject("Play Account");
                DontDestroyOnLoad(obj);
                _runner = obj.AddComponent<PlayAccount>();
            }
            return _runner;
        }

        /// <summary>
        /// Sign in if it has not happened, else read the account again.
        /// </summary>
        public static void Refresh()
        {
            if (Headless.Active) return;
            if (Token == null) Runner().SignIn();
            else Runner().StartCoroutine(Runner().Me());
        }

        private void SignIn()
        {
            if (_asking || Token != null) return;
            if (!Steam.Ready)
            {
                Problem = "Steam is not running - levels need it.";
                return;
            }
            _asking = true;
            // The callback is registered only once and reused by later sign-ins.
            _answered ??= Callback<GetTicketForWebApiResponse_t>.Create(Ticket);
            _ticket = SteamUser.GetAuthTicketForWebApi(Identity);
            // An invalid handle means no callback will arrive, so the guard has to be released
            // here.
            if (_ticket == HAuthTicket.Invalid)
            {
                _asking = false;
                Problem = "Steam would not make a sign-in ticket.";
            }
        }

        private void Ticket(GetTicketForWebApiResponse_t r)
        {
            if (r.m_hAuthTicket != _ticket) return;
            if (r.m_eResult != EResult.k_EResultOK || r.m_rgubTicket == null || r.m_cubTicket <= 0)
            {
                _asking = false;
                Problem = "Steam would not make a sign-in ticket.";
                return;
            }
            // Each byte becomes two uppercase hex digits; for example, bytes 0x0A and 0xFF become
            // "0AFF".
            StringBuilder hex = new StringBuilder(r.m_cubTicket * 2);
            for (int i = 0; i < r.m_cubTicket; i++) hex.Append(r.m_rgubTicket[i].ToString("X2"));
            StartCoroutine(Send(hex.ToString()));
        }

        private IEnumerator Send(string ticket)
        {
            string body = new JObject
            {
                ["ticket"] = ticket,
                ["steamid"] = SteamUser.GetSteamID().m_SteamID.ToString(),
                ["name"] = Net.Session.LocalIdentity.SteamName() ?? "",
            }.ToString(Formatting.None);

            using UnityWebRequest req = new UnityWebRequest(Url + "/signin", "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 15;
            yield return req.SendWebRequest();

            // Whatever the outcome, the guard is released and the ticket cancelled, so a later
            // SignIn can start fresh.
            _asking = false;
            if (_ticket != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(_ticket);
            _ticket = HAuthTicket.Invalid;

            if (!Read(req, out JObject answer))
            {
                Problem = Said(req, answer) ?? "The studio did not answer - levels will show once it does.";
                yield break;
            }

            // Missing xp and dev fields default to 0 and false.
            Token = answer.Value<string>("token");
            Problem = null;
            Progression.Heard(answer.Value<int?>("xp") ?? 0, answer.Value<bool?>("dev") ?? false);
            Grants.Heard(answer["grants"]);
            Progression.HeardProfile(answer);
            // A banner picked before sign-in is applied again locally, then posted with the new
            // token.
            if (_unsent != null)
            {
                Progression.Picked(_unsent);
                SendPicked();
            }
            SendExplored();
            SignedIn?.Invoke();
        }

        private IEnumerator Me()
        {
            // A banner spoken for during this read is newer than it: see HeardSince.
            float asked = Time.unscaledTime;
            using UnityWebRequest req = UnityWebRequest.Get(Url + "/me");
            req.SetRequestHeader("Authorization", "Bearer " + Token);
            req.timeout = 10;
            yield return req.SendWebRequest();

            // The read is ignored unless it is a success with a JSON body.
            if (Read(req, out JObject answer))
            {
                Progression.Heard(answer.Value<int?>("xp") ?? 0, answer.Value<bool?>("dev") ?? false);
                Grants.Heard(answer["grants"]);
                HeardSince(answer, asked);
            }
            // 401 is the token gone stale - sign in again rather than say
            // nothing, otherwise a long session shows "not signed in" for good.
            else if (req.responseCode == 401) { Token = null; SignIn(); }
        }

        /// <summary>Set the banner and send it.</summary>
        public static void PickBanner(string banner)
        {
            // The banner is applied locally and time-stamped even when headless; only the upload
            // is skipped.
            Progression.Picked(banner);
            _pickedAt = Time.unscaledTime;
            if (Headless.Active) return;
            // The banner is queued; with no token, SignIn is started instead, and Send flushes the
            // queue when it succeeds.
            _unsent = banner;
            if (Token != null) Runner().SendPicked();
            else Runner().SignIn();
        }

        /// <summary>
        /// This account's explored share. Held until there is a token to say
        /// it with, so a player who has not signed in yet still counts.
        /// </summary>
        public static void Explored(float percent)
        {
            // Non-positive values are ignored, as is everything while any mod is loaded.
            if (Headless.Active || percent <= 0f || Modding.Mods.Any) return;
            // Only the latest value is kept; an earlier unsent one is overwritten.
            _explored = percent;
            if (Token != null) Runner().SendExplored();
        }

        private void SendExplored()
        {
            // While a post is in flight, the new value waits until the next Explored call or
            // sign-in.
            if (_explored <= 0f || Token == null || _sendingExplored) return;
            _sendingExplored = true;
            StartCoroutine(SendExploredNow(_explored));
            _explored = -1f;
        }

        private IEnumerator SendExploredNow(float percent)
        {
            // The value is rounded to two places; for example, 37.456 is sent as 37.46.
            string body = new JObject { ["explored"] = Math.Round(percent, 2) }.ToString(Formatting.None);
            using (UnityWebRequest req = new UnityWebRequest(Url + "/explored", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Authorization", "Bearer " + Token);
                req.timeout = 10;
                yield return req.SendWebRequest();
            }
            // The flag is cleared once the request ends, whatever its result.
            _sendingExplored = false;
        }

        /// <summary>
        /// An answer that began flying before the banner was picked is older than
        /// it: the profile is taken, and the picked banner is put back.
        /// </summary>
        private static void HeardSince(JObject answer, float asked)
        {
            // The local banner is captured before HeardProfile overwrites it with the service's
            // copy.
            string heldBack = Progression.Banner;
            Progression.HeardProfile(answer);

            // Example: if a request begins at 10.0 and the banner is picked at 10.4, the local
            // pick is put back; if it was picked at 9.0, the service's banner stands.
            if (_pickedAt >= asked) Progression.Picked(heldBack);
        }

        private void SendPicked()
        {
            if (_unsent == null || Token == null) return;
            string banner = _unsent;
            // The queue is cleared before sending, so a pick made while this post is in flight
            // queues again.
            _unsent = null;
            StartCoroutine(SendBanner(banner));
        }

        private IEnumerator SendBanner(string banner)
        {
            // A null banner is sent as an empty string.
            string body = new JObject { ["banner"] = banner ?? "" }.ToString(Formatting.None);
            float asked = Time.unscaledTime;
            using UnityWebRequest req = new UnityWebRequest(Url + "/banner", "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + Token);
            req.timeout = 10;
            yield return req.SendWebRequest();

            // On failure the banner is not queued again; only Problem is set.
            if (Read(req, out JObject answer)) HeardSince(answer, asked);
            else Problem = Said(req, answer) ?? "The studio did not keep the banner - try again.";
        }

        private static bool Read(UnityWebRequest req, out JObject answer)
        {
            answer = null;
            // The body is parsed even for failed requests, so Said can show the service's error; a
            // body that does not parse leaves answer null.
            try { if (!string.IsNullOrEmpty(req.downloadHandler?.text)) answer = JObject.Parse(req.downloadHandler.text); }
            catch (Exception) { answer = null; }
            return req.result == UnityWebRequest.Result.Success && answer != null;
        }

        // The error the service sends, shown as the player's status line; null when it sent none.
        private static string Said(UnityWebRequest req, JObject answer)
            => answer == null ? null : answer.Value<string>("error");
    }
}
