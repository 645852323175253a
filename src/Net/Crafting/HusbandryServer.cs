/*
 * Answers livestock care and herdsman-market requests on the server. Receive hands an opcode and
 * its argument reader to Handle. Handle checks reach through the optional host, calls the care
 * simulation or the trade object, and returns a denial string, or null on success. Receive then
 * writes a status byte made from that string, followed by the success payload when one was set, so
 * the client reads a code before any body. When Host is null the reach and position checks are
 * skipped. ToNet maps a status byte to the shared denial enum.
 */
using System;
using RP.Husbandry;
using Net.Wire;

namespace Net.Crafting
{
    public sealed class HusbandryServer
    {
        /// <summary>
        /// Opcodes this server accepts; any other byte is answered with "unknown".
        /// </summary>
        private static class Op
        {
            public const byte Look = 0xB0;
            public const byte Begin = 0xB1;
            public const byte Finish = 0xB2;
            public const byte Cancel = 0xB3;
            public const byte Market = 0xB4;
            public const byte Buy = 0xB5;
            public const byte Sell = 0xB6;
        }

        public readonly HusbandrySim Sim;
        public readonly Livestock Trade;

        public IHusbandryHost Host;

        /// <summary>
        /// When this is null, the view is built as if Grows returned true.
        /// </summary>
        public System.Func<bool> Grows;

        public HusbandryServer(HusbandrySim sim, Livestock trade, IHusbandryHost host)
        {
            Sim = sim ?? throw new ArgumentNullException(nameof(sim));
            // When no trade object is given, one is built around the same simulation.
            Trade = trade ?? new Livestock(sim, null, null, false);
            Host = host;
        }

        public static ulong AccountId(string account)
        {
            // An empty or null account falls back to the name "local".
            if (string.IsNullOrEmpty(account)) account = "local";
            // A "steam:" prefix followed by a plain nonzero decimal id returns that id directly.
            // For example, "steam:42" gives 42, while "steam:0" or "steam:+42" fall through to
            // hashing.
            if (account.StartsWith("steam:", StringComparison.OrdinalIgnoreCase)
                && ulong.TryParse(account.Substring("steam:".Length), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var steam) && steam != 0) return steam;
            // Other accounts hash the lowercased name with an "actor:" prefix, so names that
            // differ only in case get the same id. A zero hash is replaced by 1, so this path
            // never yields 0.
            var k = Net.Wire.WorldKey.Of("actor:" + account.ToLowerInvariant());
            return k.Value != 0 ? k.Value : 1;
        }

        public CareView ViewFor(ulong actor, CareTarget t)
        {
            var v = CareView.Build(Sim, actor, t, Host?.BagOf(actor), Host?.Carried(actor),
                Host != null && Host.AtFrame(actor), Host != null ? new Func<ulong, string>(Host.NameOf) : null, Grows == null || Grows());
            // For an animal the actor is leading, the view also records the IntoPen result for the
            // pen at the actor's position.
            if (!t.IsPen && v.LedByMe && Host != null)
                v.PenHere = Sim.IntoPen(t.Id, Host.PenAt(actor), actor);
            return v;
        }

        public byte Receive(byte kind, ulong actor, ref BitReader args, BitWriter reply, double clock)
        {
            string code;
            try
            {
                // Handle returns the body as a delegate so the status byte can be written before
                // it.
                code = Handle(kind, actor, ref args, reply, clock, out var payload);
                reply.U8(HusbandryDeny.Code(code));
                payload?.Invoke(reply);
            }
            catch (WireException)
            {
                // A malformed request is answered with the "unknown" code and no payload.
                code = "unknown";
                reply.U8(HusbandryDeny.Code(code));
            }
            // The returned byte is the same code that was written as the status.
            return HusbandryDeny.Code(code);
        }

        private string Handle(byte kind, ulong actor, ref BitReader args, BitWriter reply, double clock, out Action<BitWriter> payload)
        {
            payload = null;
            switch (kind)
            {
                case Op.Look:
                {
                    var t = HusbandryWire.ReadTarget(ref args);
                    if (Host != null && !Host.InReach(actor, t)) return "too_far";
                    var v = ViewFor(actor, t);
                    payload = w => HusbandryWire.WriteView(w, v);
                    return null;
                }
                case Op.Begin:
                {
                    var t = HusbandryWire.ReadTarget(ref args);
                    var a = (CareAction)args.U8();
                    string item = args.Str8(64);
                    if (Host != null && !Host.InReach(actor, t)) return "too_far";
                    // For LetGo the client's item is replaced by the pen item derived from
                    // IntoPen, or by null for a pen target or when there is no host.
                    if (a == CareAction.LetGo)
                        item = t.IsPen || Host == null ? null : HusbandrySim.PenItem(Sim.IntoPen(t.Id, Host.PenAt(actor), actor));
                    var o = Sim.Begin(actor, t, a, string.IsNullOrEmpty(item) ? null : item,
                        Host?.BagOf(actor), clock, Host != null && Host.AtFrame(actor));
                    if (!o.Ok) return o.Reason;
                    var v = ViewFor(actor, t);
                    payload = w =>
                    {
                        w.VarU(o.Ticket);
                        // The duration goes out in tenths of a second; 2.34 s becomes 23.
                        w.VarU((uint)Math.Round(o.Seconds * 10));
                        HusbandryWire.WriteView(w, v);
                    };
                    return null;
                }
                case Op.Finish:
                {
                    uint ticket = args.VarU();
                    // A second value follows the ticket and is read only to advance the reader.
                    args.VarU();
                    // The target comes from the actor's current job, not from the request.
                    Sim.Working(actor, out var t, out _);
                    // Being out of reach cancels the running job before the request is refused.
                    if (Host != null && !Host.InReach(actor, t)) { Sim.Cancel(actor); return "too_far"; }
                    // Round-trip time is passed to Finish, or 0 when there is no host.
                    var o = Sim.Finish(actor, ticket, Host?.BagOf(actor), clock, Host?.RttSeconds(actor) ?? 0);
                    if (!o.Ok) return o.Reason;
                    var v = ViewFor(actor, t);
                    payload = w => HusbandryWire.WriteView(w, v);
                    return null;
                }
                case Op.Cancel:
                    // Cancel reads no arguments and reports success whatever the job state.
                    Sim.Cancel(actor);
                    return null;
                case Op.Market:
                {
                    if (Host != null && !Host.AtHerdsman(actor)) return "too_far";
                    var m = MarketFor(actor);
                    payload = w => HusbandryWire.WriteMarket(w, m);
                    return null;
                }
                case Op.Buy:
                {
                    string name = args.Str8(64);
                    uint      n = args.VarU();
                    if (Host != null && !Host.AtHerdsman(actor)) return "too_far";
                    var o = Trade.Buy(actor, name, n, Host?.WalletOf(actor));
                    if (!o.Ok) return o.Reason;
                    payload = w => w.VarU(o.Animal);
                    return null;
                }
                case Op.Sell:
                {
                    uint id = args.VarU();
                    if (Host != null && !Host.AtHerdsman(actor)) return "too_far";
                    var o = Trade.Sell(actor, id, Host?.WalletOf(actor));
                    if (!o.Ok) return o.Reason;
                    payload = w => w.VarU((uint)o.Value);
                    return null;
                }
                default:
                    return "unknown";
            }
        }

        public HusbandryWire.MarketView MarketFor(ulong actor)
        {
            var m = new HusbandryWire.MarketView();
            m.ForSale.AddRange(Trade.ForSale());
            // Yours lists only the living animals owned by the actor, each with a sell quote.
            foreach (AnimalRecord animal in Sim.AnimalList)
                if (animal.Alive && animal.Owner == actor) m.Yours.Add(Trade.QuoteSell(animal.Id));
            // Pens lists the pens that Keeps accepts for the actor, each with its room for that
            // actor.
            foreach (PenRecord pen in Sim.PenList)
                if (pen.Keeps(actor)) m.Pens.Add((pen.Id, Sim.Room(pen.Id, actor)));
            m.Purse = Trade.Purse;
            return m;
        }

        /// <summary>
        /// Several denial strings fold into one enum value, and any string not listed becomes
        /// NotAllowed.
        /// </summary>
        public static Deny ToNet(byte code) => HusbandryDeny.Of(code) switch
        {
            null => Deny.None,
            "too_far" => Deny.TooFar,
            "no_room" or "full" or "caps" => Deny.NoRoom,
            "unknown" => Deny.Unknown,
            "not_yours" => Deny.NotYours,
            "busy" => Deny.Busy,
            "no_money" => Deny.NoMoney,
            "too_fast" => Deny.TooSoon,
            _ => Deny.NotAllowed,
        };
    }
}
