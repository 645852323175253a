/*
 * Decides from the network role whether this process hosts the station server, and handles what
 * follows from that. It builds the world and server, runs Configure, applies a save that arrived
 * before the server existed, and starts or stops serving through Serve and Unserve. It also picks
 * the local player's client: over the in-process loopback when a server exists, or through
 * RemoteLink otherwise, raising LocalChanged when that client changes. Now is a saved clock plus
 * the real time elapsed since that clock was applied, and the local client reads it.
 */
using System;
using Newtonsoft.Json.Linq;
using RP.Data;

namespace RP.Stations
{
    /// <summary>
    /// The lifetime a station does or does not own.
    ///
    /// One point of truth for which host has to create, configure, load,
    /// serve and save the station side.
    /// </summary>
    public sealed class StationSite
    {
        public readonly RpDataSet Data;
        public Action<StationServer> Configure;
        public Action<StationSite> Serve;
        public Action<StationSite> Unserve;
        public Func<IStationLink> RemoteLink;
        public Action<StationClient> Listen;
        public Action<StationClient> Unlisten;
        public Action<StationOut> Unclaimed;
        public Func<double> RealTime;

        private bool _localOnLoop;
        private double _clockBase;
        private double _startedAt;
        /// <summary>
        /// A save restored while no server exists is held here until Bind creates one.
        /// </summary>
        private JObject _pending;

        public readonly StationStore Store;

        public RpWorldState World { get; private set; }
        public StationServer Server { get; private set; }
        public StationLoopback Loopback { get; private set; }
        public StationClient Local { get; private set; }
        public bool Serving { get; private set; }
        public Net.Role Role { get; private set; }

        public event Action<StationClient> LocalChanged;

        public StationSite(RpDataSet data, RpWorldState world = null, Func<double> realTime = null)
        {
            // Data comes from the argument, or failing that from the world. If neither is given,
            // the constructor throws.
            Data = data ?? world?.Data ?? throw new ArgumentNullException(nameof(data));
            World = world;
            RealTime = realTime;
            _startedAt = Real;
            Store = new StationStore(this);
        }

        /// <summary>
        /// Without a RealTime source this reads 0, so Now stays fixed at the saved clock.
        /// </summary>
        private double Real => RealTime?.Invoke() ?? 0d;

        /// <summary>
        /// For example, a save with clock 120 applied when real time reads 50 gives Now 150 once
        /// real time reads 80.
        /// </summary>
        public double Now => _clockBase + (Real - _startedAt);

        public void Bind(Net.Role role, ulong localActor)
        {
            Role = role;
            // Any role other than Client hosts the server, and any role other than Offline is
            // networked.
            bool hosts = role != Net.Role.Client;
            bool networked = role != Net.Role.Offline;

            if (!hosts && Server != null)
            {
                if (Serving) Unserve?.Invoke(this);
                Serving = false;
                Server = null;
                Loopback = null;
            }

            if (hosts && Server == null)
            {
                // A world is created only when none was passed to the constructor.
                if (World == null) World = new RpWorldState(Data, null);
                World.CraftingInOwnSection = true;
                Server = new StationServer(World);
                Configure?.Invoke(Server);
                // The lambda reads the site's Unclaimed at call time, so assigning that callback
                // after Bind still takes effect.
                Loopback = new StationLoopback(Server, 0d) { Unclaimed = o => this.Unclaimed?.Invoke(o) };
                if (_pending != null)
                {
                    Apply(_pending);
                    _pending = null;
                }
            }

            if (Server != null && networked && !Serving)
            {
                Serve?.Invoke(this);
                Serving = true;
            }
            else if (Serving && (!networked || Server == null))
            {
                Unserve?.Invoke(this);
                Serving = false;
            }

            // The Server role has no local player, so it gets no local client.
            ulong actor = role == Net.Role.Server ? 0ul : localActor;
            bool onLoop = Server != null;
            bool changed = false;

            // The client is also dropped when the actor changes or when a server appears or goes
            // away. Only remote clients were passed to Listen, so only remote clients are passed
            // to Unlisten.
            if (Local != null && (actor == 0ul || Local.Me != actor || _localOnLoop != onLoop))
            {
                if (!_localOnLoop) Unlisten?.Invoke(Local);
                Local = null;
                changed = true;
            }

            if (Local == null && actor != 0ul && (onLoop || RemoteLink != null))
            {
                if (onLoop)
                {
                    // Loopback clients are not passed to Listen.
                    Local = Loopback.ClientFor(actor, Data.Recipes);
                }
                else
                {
                    Local = new StationClient(actor, Data.Recipes, RemoteLink());
                    Listen?.Invoke(Local);
                }
                _localOnLoop = onLoop;
                Local.Clock = () => Now;
                changed = true;
            }

            // Fires once per Bind that changed the client, and passes null when the client was
            // only dropped.
            if (changed) LocalChanged?.Invoke(Local);
        }

        /// <summary>
        /// Stops serving and drops the local client, but keeps the server and its state.
        /// </summary>
        public void Close()
        {
            if (Serving) Unserve?.Invoke(this);
            Serving = false;
            if (Local != null && !_localOnLoop) Unlisten?.Invoke(Local);
            Local = null;
        }

        public JToken Capture()
        {
            // Only a hosting side has crafting state to save, so this returns null when there is
            // no server.
            if (Server == null) return null;
            return new JObject
            {
                ["v"] = 1,
                ["clock"] = Now,
                ["crafting"] = Server.Craft.Snapshot(),
            };
        }

        public void Restore(JObject o)
        {
            if (o == null) return;
            if (Server == null)
            {
                _pending = o;
                return;
            }
            Apply(o);
        }

        private void Apply(JObject o)
        {
            _clockBase = o["clock"] != null ? (double)o["clock"] : 0d;
            // Resetting the baseline makes Now continue from the saved clock instead of jumping by
            // the real time already elapsed.
            _startedAt = Real;
            Server.Restore(o["crafting"] as JObject);
        }
    }
}
