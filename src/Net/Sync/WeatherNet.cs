using System;
using System.Collections.Generic;
using Net.Session;
using Net.Wire;
using Saving;
using UnityEngine;
using World;

namespace Net.Sync
{
    /// <summary>The weather of a world, replicated across a session and kept
    /// in the world's save.
    ///
    /// The world process decides the weather (<see cref="WeatherSystem"/>) and
    /// broadcasts it whenever its revision changes; a peer that becomes ready
    /// is sent the current state alone. A client keeps the last state it was
    /// told (<see cref="WeatherFollow"/>) and applies it to its own weather
    /// system, ground wetness included. Lightning strikes are sent one by one.
    ///
    /// A client stores none of this: only the world's weather is saved.</summary>
    public static class WeatherNet
    {
        /// <summary>Control over the local weather, where this process decides it.</summary>
        public static IWeatherHand Hand { get; } = new WeatherHand();

        /// <summary>
        /// Both ids are registered in Boot, and host and clients must agree on them.
        /// </summary>
        private const byte WeatherEvent = 11;
        private const byte StrikeEvent = 12;

        private static WeatherFollow _follow;
        private static WeatherSystem _weather;
        private static bool _world;
        /// <summary>
        /// The revision last broadcast; Late sends again only when this or the weather system
        /// instance differs.
        /// </summary>
        private static int _sentRevision;
        private static INetHub _hub;

        // ---- hand ----------------------------------------------------------

        private sealed class WeatherHand : IWeatherHand
        {
            /// <summary>
            /// Null where this process follows the host, so on a client Hand reports not Ready and
            /// refuses every Set and Release.
            /// </summary>
            private static WeatherSystem Weather =>
                WeatherSystem.Follows ? null : WeatherSystem.Instance;

            public bool Ready => Weather != null;

            public string Current
            {
                get
                {
                    var w = Weather;
                    return w != null && w.Current != null ? w.Current.name : null;
                }
            }

            public bool Locked => Weather != null && Weather.IsLocked;

            /// <summary>
            /// One list reused by Names: each read clears and refills it, so a list obtained
            /// earlier changes on the next read.
            /// </summary>
            private readonly List<string> _names = new List<string>();

            public IReadOnlyList<string> Names
            {
                get
                {
                    _names.Clear();
                    var w = Weather;
                    if (w != null && w.states != null)
                    {
                        foreach (var state in w.states)
                            if (state != null && !string.IsNullOrEmpty(state.name))
                                _names.Add(state.name);
                    }
                    return _names;
                }
            }

            public bool Set(string name, bool lockIt)
            {
                var w = Weather;
                if (w == null || w.Find(name) == null) return false;
                w.SetWeather(name, -1f, lockIt);
                return true;
            }

            public bool Release()
            {
                var w = Weather;
                if (w == null) return false;
                w.Release();
                return true;
            }
        }

        // ---- replication ---------------------------------------------------

        public static int Sends { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            NetEvents.On(WeatherEvent, OnWeather);
            NetEvents.On(StrikeEvent, OnStrike);
            Stores.Register(new Section());
        }

        /// <summary>Statics cleared when play starts without a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _follow = null;
            _weather = null;
            _world = false;
            _hub = null;
            Sends = 0;
        }

        /// <summary>A session begins; the hub is bound from there.</summary>
        internal static void Begin(bool world)
        {
            // Ending first keeps a second Begin from adding OnStruck twice and drops any previous
            // follower.
            End();
            _world = world;
            if (world) WeatherSystem.Struck += OnStruck;
            else _follow = new WeatherFollow();
        }

        internal static void End()
        {
            // Unbinding the hub removes PeerReady from it.
            Hub(null);
            WeatherSystem.Struck -= OnStruck;
            _follow = null;
            _weather = null;
            _world = false;
            Sends = 0;
        }

        /// <summary>Every frame on a client: a weather system that appeared
        /// since the last message is given the kept state, stepped to now.</summary>
        internal static void Frame()
        {
            // Kept is false until a first Weather message arrives, so there is nothing to give
            // yet.
            if (_follow == null || !_follow.Kept) return;
            var weather = WeatherSystem.Instance;
            // The same instance already has the state, applied in OnWeather or on an earlier
            // frame.
            if (weather == null || weather == _weather) return;
            Apply(weather, _follow.KeptAt(WorldMinutes()));
        }

        /// <summary>Late every frame: a client settles its ground wetness; the
        /// world process binds the hub and broadcasts its weather whenever the
        /// weather system or its revision changed.</summary>
        internal static void Late()
        {
            // A client settles wetness and returns, so it never reaches the broadcast below.
            if (_follow != null)
            {
                if (_follow.Holds) GroundWet.Level =
                    _follow.Settle(GroundWet.Level);
                return;
            }
            if (!_world) return;
            // Called every frame; Hub returns at once when the hub has not changed.
            Hub(NetHub.Impl);
            var weather = WeatherSystem.Instance;
            if (weather == null) return;
            // A new weather system instance is sent even if its revision number equals the last
            // one sent.
            if (weather == _weather && weather.Revision == _sentRevision) return;
            _weather = weather;
            _sentRevision = weather.Revision;
            Send(false, 0, Message(weather));
        }

        public static WeatherMsg Message(WeatherSystem weather) => new WeatherMsg
        {
            Name = weather.Current != null ? weather.Current.name : "",
            From = weather.FromName,
            Turn = weather.Turn,
            BlendMinutes = weather.BlendMinutes,
            Progress = weather.Blend,   // the elapsed part of the turn (WeatherSystem)
            Wet = GroundWet.Level,
            Locked = weather.IsLocked,
        };

        private static void Send(bool toOne, ulong peer, WeatherMsg m)
        {
            if (string.IsNullOrEmpty(m.Name)) return;   // nothing to say yet
            var w = BitWriter.Rent();
            try
            {
                m.Write(w);
                if (toOne) NetEvents.Impl?.ToPeer(peer, WeatherEvent, w);
                else NetEvents.ToAll(WeatherEvent, w);
                Sends++;
            }
            finally { w.Return(); }
        }

        private static void OnStruck(Vector2 offset)
        {
            if (!_world) return;       // the world process tells everyone
            var w = BitWriter.Rent();
            try
            {
                new StrikeMsg { X = offset.x, Y = offset.y }.Write(w);
                NetEvents.ToAll(StrikeEvent, w);  // once per strike, not the whole state
            }
            finally { w.Return(); }
        }

        /// <summary>
        /// Broadcasts happen only on change, so a peer that became ready since the last one would
        /// otherwise wait for the next change.
        /// </summary>
        private static void PeerReady(ulong peer)
        {
            var w = WeatherSystem.Instance;
            if (_world && w != null) Send(true, peer, Message(w));
        }

        private static void Hub(INetHub hub)
        {
            // Without this, rebinding the same hub would subscribe PeerReady twice.
            if (ReferenceEquals(hub, _hub)) return;
            if (_hub != null) _hub.PeerReady -= PeerReady;
            _hub = hub;
            // Only a server hub gets PeerReady; a client never sends weather.
            if (_hub != null && _hub.IsServer) _hub.PeerReady += PeerReady;
        }

        private static void OnWeather(uint tick, ref BitReader r)
        {
            if (_follow == null) return;     // the world process keeps its own
            WeatherMsg m;
            // A malformed message is logged and dropped, and the kept state stays as it was.
            try { m = WeatherMsg.Read(ref r); }
            catch (WireException e) { Debug.LogWarning($"[WeatherNet] a Weather message that is not one: {e.Message}"); return; }
            // The state is kept even with no weather system present; Frame applies it once one
            // appears.
            _follow.Keep(in m, WorldMinutes());
            var weather = WeatherSystem.Instance;
            if (weather != null) Apply(weather, m);
        }

        // ---- applying -----------------------------------------------------

        /// <summary>Sets the local weather system and ground wetness to a
        /// received state; a weather system not seen before starts the
        /// follower over.</summary>
        private static void Apply(WeatherSystem weather, WeatherMsg m)
        {
            // A different weather system instance makes the follower start over, so nothing from
            // the previous instance carries into this one.
            if (weather != _weather)
            {
                _weather = weather;
                _follow.Rejoin();
            }
            var step = _follow.OnWeather(in m);
            // Only an unchanged step reconciles the local blend with the received progress; any
            // other step takes the received progress as it is.
            float progress = step == WeatherApply.Same ? _follow.Progress(weather.Blend, m.Progress) : m.Progress;
            weather.Follow(step, m.Name, m.From, m.BlendMinutes, progress, m.Locked);
            GroundWet.Level = _follow.Wet(step, GroundWet.Level, m.Wet);
        }

        private static double WorldMinutes()
        {
            var mirror = ClockNet.Mirror;
            // NaN when there is no clock mirror yet.
            return mirror == null ? double.NaN : mirror.ServerMinutesAt(Time.unscaledTimeAsDouble);
        }

        private static void OnStrike(uint tick, ref BitReader r)
        {
            if (_follow == null) return;   // the world's own strike, announced there
            StrikeMsg m;
            try { m = StrikeMsg.Read(ref r); }
            catch (WireException e) { Debug.LogWarning($"[WeatherNet] a Strike message that is not one: {e.Message}"); return; }
            var weather = WeatherSystem.Instance;
            if (weather != null) weather.StrikeAt(new Vector2(m.X, m.Y));
        }

        // ---- a world's save ------------------------------------------------

        private sealed class Section : IStoreSection
        {
            public string Key { get => "weather"; }

            public Newtonsoft.Json.Linq.JToken Capture()
            {
                var w = WeatherSystem.Instance;
                // Returning null saves nothing for this section, which is always the case on a
                // client.
                if (w == null || WeatherSystem.Follows) return null;
                return w.Capture();
            }

            public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
            {
                var w = WeatherSystem.Instance;
                // a client stores nothing: only the world's weather is restored
                if (phase != 0 || !(data is Newtonsoft.Json.Linq.JObject) || w == null || WeatherSystem.Follows) return;
                w.Restore(data);
                w.Resettle();
            }
        }
    }
}
