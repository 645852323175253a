/*
 * Mirrors the livestock market held by the server. Building the link requests the market view, and
 * every buy or sell answer, refused or not, is followed by a fresh request so View catches up. A
 * refusal is named by a reason byte when the payload carries one. Otherwise it is named unknown
 * for any result other than Deny.None.
 */
using System;
using Net;
using Net.Crafting;
using Net.Wire;

namespace RP.Husbandry.Glue
{
    /// <summary>Network herdsman link: the server's market, filled on open and
    /// answered over requests (HusbandryWire.MarketView).</summary>
    public sealed class NetHerdsmanLink : IHerdsmanLink
    {
        public HusbandryWire.MarketView View { get; private set; }

        public NetHerdsmanLink() => Refresh();

        /// <summary>A refused request's reason: the registry code, or one the
        /// request plane already names from its own result.</summary>
        static string Code(Deny result, ref BitReader payload)
        {
            if (payload.BitsLeft >= 8) return HusbandryDeny.Of(payload.U8());
            return result == Deny.None ? null : "unknown";
        }

        public void Refresh() => Requests.Send(180, new BitWriter(4), null, (Deny r, ref BitReader p) =>
        {
            // When the request is refused, View keeps its previous market.
            if (Code(r, ref p) == null) View = HusbandryWire.ReadMarket(ref p);
        });

        public void Buy(string kind, uint pen, Action<uint, string> done)
        {
            var w = new BitWriter(64);
            w.Str8(kind ?? "", 64);
            w.VarU(pen);
            Requests.Send(181, w, null, (Deny r, ref BitReader p) =>
            {
                string failed = Code(r, ref p);
                // On success, done gets the number the reply carries and a null reason; on
                // refusal, it gets 0 and the reason.
                done?.Invoke(failed == null ? p.VarU() : 0, failed);
                Refresh();
            });
        }

        public void Sell(uint animal, Action<int, string> done)
        {
            var w = new BitWriter(16);
            w.VarU(animal);
            Requests.Send(182, w, null, (Deny r, ref BitReader p) =>
            {
                string failed = Code(r, ref p);
                // The amount the reply carries is read unsigned and cast to int; a refusal passes
                // 0 with its reason.
                done?.Invoke(failed == null ? (int)p.VarU() : 0, failed);
                Refresh();
            });
        }
    }
}
