using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Core;
using Net.Replication;
using UnityEngine;
using UnityEngine.Networking;

namespace Net.Browse
{
    /// <summary>One row of the directory, as the list sends it.</summary>
    [Serializable]
    public sealed class ListedServer
    {
        public string id;
        public string name;
        public string mode;
        public string rules, rulesTitle;
        public string mods;
        public string map;
        public string version;
        public string code, address;
        public string ip;                    // for pings
        public int players, max, port;
        public bool pinned, up, relay;

        /// <summary>Round trip in ms, or -1 while unknown. Never serialised: we ping it ourselves.</summary>
        [NonSerialized] public int Ping = -1;

        /// <summary>Where you would actually go: the relay code, or the address.</summary>
        public string Where => relay ? code : address + ":" + port;
    }

    /// <summary>
    /// The browse list itself: the directory's rows in its order, each
    /// carrying its mods, version, where it is, and a measured ping.
    ///
    /// One fetch serves every panel that is open (they all read the same
    /// <see cref="All"/>). Pings are ICMP, so a host that does not answer
    /// shows an unknown ping (-1) and stays in the list.
    /// </summary>
    public static class ServerList
    {
        /// <summary>
        /// The directory is fetched every 6 s and the rows pinged every 5 s, but only while a panel
        /// keeps calling Want.
        /// </summary>
        const float Every = 6f;
        const float PingEvery = 5f;

        [Serializable]
        sealed class Reply
        {
            public ListedServer[] servers;
        }

        static readonly List<ListedServer> Listed = new List<ListedServer>();
        static readonly Dictionary<string, int> Pings = new Dictionary<string, int>();
        static Runner _runner;
        /// <summary>
        /// Unscaled time until which the runner keeps working; past it Update does nothing.
        /// </summary>
        static float _wantedUntil;

        /// <summary>The current list, in directory order. Do not keep it across frames.</summary>
        public static IReadOnlyList<ListedServer> All => Listed;

        /// <summary>Bumps whenever the list changes; panels compare to redraw.</summary>
        public static int Stamp { get; private set; }

        public static bool Unreachable { get; private set; }

        public static string Url => Reports.GameReports.Url + "/api/servers";

        /// <summary>
        /// Statics survive a play session without domain reload; every cache and flag is reset
        /// here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // A directory summoned in one play still looks warm in the next.
            Listed.Clear();
            Pings.Clear();
            _runner = null;
            _wantedUntil = 0;
            Stamp = 0;
            Unreachable = false;
        }

        /// <summary>
        /// Something is on screen that reads the list; keep the fetch alive.
        /// Panels call this every frame they are open, so closing them lets the
        /// fetch stop.
        /// </summary>
        public static void Want()
        {
            // A 2-second grace: once panels stop calling, fetching and pinging stop. The runner
            // object itself stays and resumes on the next Want.
            _wantedUntil = Time.unscaledTime + 2f;
            if (_runner == null)
            {
                var go = new GameObject("Server List");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
        }

        /// <summary>A manual refresh: fetch now even if the last one was recent.</summary>
        public static void Refresh()
        {
            Want();
            // Picked up by the next fetch start; if a fetch is already in flight, the refresh runs
            // right after it ends.
            _now = true;
        }

        static bool _now;

        static void Apply()
        {
            // Pings are kept by ip, not by row, so a row that reappears in a new fetch keeps its
            // last measured ping; a row without an ip shows -1.
            foreach (var s in Listed)
                s.Ping = s.ip != null && Pings.TryGetValue(s.ip, out int m) ? m : -1;
            Stamp++;
        }

        /// <summary>Fetch loop and ping throttle; lives only while someone looks at a list.</summary>
        sealed class Runner : MonoBehaviour
        {
            float _nextFetch, _nextPing;
            bool _fetching;

            void Update()
            {
                float now = Time.unscaledTime;
                // While unwanted, outstanding pings are not polled either; they wait in _out until
                // the list is wanted again or the runner is destroyed.
                if (now > ServerList._wantedUntil) return;

                // _fetching keeps a slow request from overlapping the next one.
                if (!_fetching && (now >= _nextFetch || _now))
                {
                    _nextFetch = now + Every;
                    _nextPing = 0;                 // ping straight away on new rows
                    ServerList._now = false;
                    StartCoroutine(Fetch());
                }
                if (now >= _nextPing)
                {
                    _nextPing = now + PingEvery;
                    PingAll();
                }
                // The pings: several at once.
                for (int i = _out.Count - 1; i >= 0; i--)
                {
                    var (ip, p, at) = _out[i];
                    if (!p.isDone)
                    {
                        // A ping still unanswered after 2 s is dropped, and the row keeps whatever
                        // ping it had.
                        if (now - at > 2f) { p.DestroyPing(); _out.RemoveAt(i); }
                        continue;
                    }
                    int ms = p.time;
                    p.DestroyPing();
                    _out.RemoveAt(i);
                    if (ms < 0) continue;         // filtered: keep whatever we had
                    // Apply and the Stamp bump happen only when the value changes, so repeated
                    // equal pings cause no redraw.
                    if (!Pings.TryGetValue(ip, out int had) || had != ms)
                    {
                        ServerList.Pings[ip] = ms;
                        ServerList.Apply();
                    }
                }
            }

            IEnumerator Fetch()
            {
                _fetching = true;
                using var req = UnityWebRequest.Get(ServerList.Url);
                req.timeout = 8;
                yield return req.SendWebRequest();
                _fetching = false;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // Stamp moves only when the flag first turns on; the last good rows stay in
                    // Listed and on screen.
                    if (!ServerList.Unreachable) { ServerList.Unreachable = true; ServerList.Stamp++; }
                    yield break;
                }

                Reply reply;
                // A reply that does not parse leaves the old rows and the Unreachable flag
                // untouched.
                try { reply = JsonUtility.FromJson<Reply>(req.downloadHandler.text); }
                catch (Exception e) { Debug.LogWarning("[Servers] the list does not read: " + e.Message); yield break; }

                ServerList.Unreachable = false;
                ServerList.Listed.Clear();
                // A reply with no servers array empties the list.
                if (reply?.servers != null) ServerList.Listed.AddRange(reply.servers);
                ServerList.Apply();
                // Pings the new rows at once; the ping started at fetch time only covered the old
                // ones.
                PingAll();
            }

            void PingAll()
            {
                foreach (var s in ServerList.Listed)
                {
                    // Only plain v4 addresses: a ".local" or hostname row
                    // is reachable, just not pingable by ICMP.
                    if (string.IsNullOrEmpty(s.ip)
                        || !IPAddress.TryParse(s.ip, out var parsed)
                        || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    // One ping in flight per ip; rows sharing an ip share its result.
                    if (_out.Exists(o => o.Item1 == s.ip)) continue;
                    _out.Add((s.ip, new Ping(s.ip), Time.unscaledTime));
                }
            }

            void OnDestroy()
            {
                // Every outstanding Ping is destroyed so none outlives the runner.
                foreach (var x in _out) x.Item2.DestroyPing();
                _out.Clear();
            }

            /// <summary>
            /// Each entry: the ip pinged, its Ping, and the unscaled time it started.
            /// </summary>
            readonly List<(string, Ping, float)> _out = new List<(string, Ping, float)>();
        }
    }
}
