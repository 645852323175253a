/*
 * Serves the market in-process for one actor and wallet. Each buy or sell goes to the server's
 * Trade, passes the resulting events to the optional apply callback, refreshes the cached market
 * view, then calls done with the animal or value and a reason only on failure. The constructor
 * refreshes at once, so View is set from the start.
 */
using System.Collections.Generic;
using Net.Crafting;
using RP.Economy;

namespace RP.Husbandry
{
    // The herdsman's side of the market, served in-process.
    public sealed class LocalHerdsmanLink : IHerdsmanLink
    {
        readonly HusbandryServer _server;
        readonly ulong _actor;
        readonly IWallet _wallet;
        readonly System.Action<List<HusbandryEvent>> _apply;

        public HusbandryWire.MarketView View { get; private set; }

        public LocalHerdsmanLink(HusbandryServer server, ulong actor, IWallet wallet,
                                 System.Action<List<HusbandryEvent>> apply = null)
        {
            _server = server;
            _actor = actor;
            _wallet = wallet;
            _apply = apply;
            Refresh();
        }

        public void Refresh() => View = _server.MarketFor(_actor);

        public void Buy(string kind, uint pen, System.Action<uint, string> done)
        {
            HusbandryOutcome r = _server.Trade.Buy(_actor, kind, pen, _wallet);
            _apply?.Invoke(r.Events);
            Refresh();
            done?.Invoke(r.Animal, r.Ok ? null : r.Reason);
        }

        public void Sell(uint animal, System.Action<int, string> done)
        {
            HusbandryOutcome r = _server.Trade.Sell(_actor, animal, _wallet);
            _apply?.Invoke(r.Events);
            Refresh();
            done?.Invoke(r.Value, r.Ok ? null : r.Reason);
        }
    }
}
