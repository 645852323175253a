using Net;
using Net.Admin;
using Net.Wire;

namespace Net.Sync
{
    /// <summary>
    /// Keeps the world clock in step across the network. The server samples its clock and
    /// publishes a Clock message whenever one is due, and sends it to each peer that becomes
    /// ready. A client carries its own clock after the messages it hears (<see cref="ClockMirror"/>).
    /// The clock's state is saved in the "clock" store section.
    /// </summary>
    public static class ClockNet
    {
        /// <summary>The wire event the clock travels on.</summary>
        private const int ClockEvent = 10;

        private static readonly ClockPublisher Publisher = new ClockPublisher();

        private static ClockMirror _mirror;
        private static World.WorldClock _clock;
        private static bool _world;
        private static INetHub _hub;

        /// <summary>Minutes per real second the operator set; it may be set before anything is running.</summary>
        private static float? _scale;

        /// <summary>The client's carried clock.</summary>
        public static ClockMirror Mirror => _mirror;

        /// <summary>Messages the publisher has sent.</summary>
        public static int Sends => Publisher.Sends;

        /// <summary>The way to tell the clock to stop, start, speed up or slow down - see <see cref="IClockHand"/>.</summary>
        public static IClockHand Hand { get; } = new ClockHand();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // The handler stays registered for the whole run. OnClock drops messages while no
            // mirror exists, which is the case on the server and before Begin.
            NetEvents.On(ClockEvent, OnClock, false);
            Saving.Stores.Register(new Section());
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // This runs before Boot and clears state left from an earlier play session when the
            // domain is not reloaded.
            Publisher.Reset();
            _mirror = null;
            _clock = null;
            _world = false;
            _hub = null;
            _scale = null;
        }

        /// <summary>
        /// Sets the clock's minutes per real second. A value that is not a positive, finite
        /// number clears it. On the server it is applied to the running world clock at once.
        /// </summary>
        public static void SetScale(float minutesPerSecond)
        {
            // NaN fails the `> 0f` test and infinity fails the second test, so both clear the
            // scale just as zero or a negative does.
            _scale = minutesPerSecond > 0f && !float.IsInfinity(minutesPerSecond) ? minutesPerSecond : (float?)null;
            if (_world && _scale.HasValue && World.WorldClock.Instance != null) World.WorldClock.Instance.minutesPerSecond = _scale.Value;
        }

        internal static void Begin(bool world)
        {
            // Ending first drops the old hub subscription, publisher history and mirror, so
            // calling Begin twice leaves nothing behind.
            End();
            _world = world;
            if (world)
            {
                // A scale the operator set before Begin wins over the mode argument. A missing or
                // unparsable argument leaves the scale unset.
                if (!_scale.HasValue) _scale = SyncCommands.ParseScale(Modes.ModeArgs.Current.ExtraValue("clockscale"));
            }
            else _mirror = new ClockMirror(25f);
        }

        internal static void End()
        {
            // Hub(null) unsubscribes PeerReady from the old hub.
            Hub(null);
            Publisher.Reset();
            _mirror = null;
            _clock = null;
            _world = false;
        }

        /// <summary>
        /// On a client, carries the world clock after the clock it has heard from the server,
        /// restarting the mirror whenever the world clock is a new one.
        /// </summary>
        internal static void Frame()
        {
            if (_mirror == null) return;
            var clock = World.WorldClock.Instance;
            if (clock == null) return;

            // A new world clock instance restarts the mirror, so it does not carry the old clock's
            // state across.
            if (clock != _clock)
            {
                _clock = clock;
                _mirror.Restart();
            }

            var step = _mirror.Update(clock.TotalMinutes, UnityEngine.Time.unscaledTimeAsDouble);
            clock.Follow(step.Step, step.Minutes, step.Rate, _mirror.Ceiling);

            if (_mirror.Heard)
            {
                var heard = _mirror.Last;
                clock.Mirror(heard.Paused, _mirror.Racing, heard.Speed, heard.PerSecond);
            }
        }

        /// <summary>
        /// On the server, applies the set scale to a new world clock and publishes the clock
        /// to everybody when a message is due.
        /// </summary>
        internal static void Late()
        {
            if (!_world) return;
            // The hub is looked up every late frame, so a hub that appears or changes after Begin
            // still gets subscribed. Hub returns at once when it is unchanged.
            Hub(NetHub.Impl);

            var clock = World.WorldClock.Instance;
            if (clock == null) return;
            if (clock != _clock)
            {
                _clock = clock;
                // The scale is applied once per clock instance, when it is first seen. Later
                // changes come through SetScale.
                if (_scale.HasValue) clock.minutesPerSecond = _scale.Value;
            }

            var sample = Sample(clock);
            // Poll records the sample as sent before Send runs. Only samples it calls due go to
            // everybody.
            if (Publisher.Poll(UnityEngine.Time.unscaledTimeAsDouble, in sample, clock.Jumps)) Send(false, 0UL, in sample);
        }

        /// <summary>What a clock is, on its way to the wire.</summary>
        public static ClockMsg Sample(World.WorldClock clock)
        {
            // The race is read once so that Flags and RaceLeft agree with each other.
            var race = clock.RaceLeft;
            return new ClockMsg
            {
                Minutes = clock.TotalMinutes < 0 ? 0 : clock.TotalMinutes,
                Rate = Sendable(clock.Rate),
                Flags = (clock.IsPaused ? ClockFlags.Paused : ClockFlags.None) | (race > 0 ? ClockFlags.Racing : ClockFlags.None),
                PerSecond = Sendable(clock.minutesPerSecond),
                Speed = Sendable(clock.SpeedMultiplier),
                RaceLeft = Sendable((float)race),
            };
        }

        /// <summary>
        /// A rate the wire carries: anything that is not a positive, finite number is sent as
        /// zero, and the rest is bounded by <see cref="ClockMsg.MostRate"/>.
        /// </summary>
        private static float Sendable(float v) => v > 0f && !float.IsInfinity(v) ? System.Math.Min(v, ClockMsg.MostRate) : 0f;

        private static void Send(bool toOne, ulong peer, in ClockMsg m)
        {
            var w = BitWriter.Rent();
            try
            {
                var msg = m;
                msg.Write(w);
                if (toOne)
                {
                    var impl = NetEvents.Impl;
                    // With no network implementation the message to the single peer is dropped.
                    if (impl != null) impl.ToPeer(peer, ClockEvent, w);
                }
                else NetEvents.ToAll(ClockEvent, w);
            }
            finally
            {
                // The writer goes back to the pool even if Write or the send throws.
                w.Return();
            }
        }

        /// <summary>Sends a peer that has just become ready the current clock.</summary>
        private static void PeerReady(ulong peer)
        {
            var clock = World.WorldClock.Instance;
            // A late joiner gets the clock at once instead of waiting up to a publisher period or
            // a change.
            if (_world && clock != null) Send(true, peer, Sample(clock));
        }

        private static void Hub(INetHub hub)
        {
            // With the same hub there is nothing to do, and PeerReady is not added twice.
            if (ReferenceEquals(hub, _hub)) return;
            if (_hub != null) _hub.PeerReady -= PeerReady;
            _hub = hub;
            // Only a server hub gets the PeerReady subscription.
            if (_hub != null && _hub.IsServer) _hub.PeerReady += PeerReady;
        }

        private static void OnClock(uint tick, ref BitReader r)
        {
            if (_mirror == null) return;
            ClockMsg m;
            // A malformed message is logged and dropped, and the mirror is left untouched.
            try { m = ClockMsg.Read(ref r); }
            catch (WireException e)
            {
                UnityEngine.Debug.LogWarning("[ClockNet] a Clock message that is not one: " + e.Message);
                return;
            }
            _mirror.OnClock(in m, UnityEngine.Time.unscaledTimeAsDouble, Authority.OneWay);
        }

        /// <summary>
        /// The hand the host's commands turn the world clock with. It does nothing while the
        /// clock follows another.
        /// </summary>
        private sealed class ClockHand : IClockHand
        {
            /// <summary>The clock anything is done to, if there is one: none while the world clock follows.</summary>
            private static World.WorldClock Clock => World.WorldClock.Following ? null : World.WorldClock.Instance;

            /// <summary>
            /// Ready is false while the world clock follows, so every command answers that no clock
            /// is running.
            /// </summary>
            public bool Ready => Clock != null;

            public double Minutes => Clock != null ? Clock.TotalMinutes : 0;
            public float Speed => Clock != null ? Clock.SpeedMultiplier : 1;
            public float PerSecond => Clock != null ? Clock.minutesPerSecond : 1;
            public bool Paused => Clock != null && Clock.IsPaused;

            public bool Jump(double minutes) => Clock != null && Clock.Jump(minutes);

            public bool SetSpeed(float speed)
            {
                var clock = Clock;
                if (clock == null) return false;
                clock.SpeedMultiplier = speed;
                return true;
            }

            public bool SetPaused(bool paused)
            {
                var clock = Clock;
                if (clock == null) return false;
                if (paused) clock.Pause();
                else clock.Resume();
                return true;
            }
        }

        /// <summary>The store section that saves and restores the world clock, unless it follows another.</summary>
        private sealed class Section : Saving.IStoreSection
        {
            public string Key => "clock";

            public Newtonsoft.Json.Linq.JToken Capture()
            {
                var clock = World.WorldClock.Instance;
                // A following clock is not saved; null is returned instead.
                if (clock == null || World.WorldClock.Following) return null;
                return clock.Capture();
            }

            public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
            {
                var clock = World.WorldClock.Instance;
                // Only phase 0 is acted on. Data that is not a JSON object is ignored.
                if (phase != 0 || !(data is Newtonsoft.Json.Linq.JObject) || clock == null || World.WorldClock.Following) return;
                clock.Restore(data);
            }
        }
    }
}
