/*
 * Carries one care target's requests to the server. Building the link asks for the target's care
 * view. Begin starts an action with an item and yields a ticket and the time already elapsed, and
 * Finish sends that ticket back with the time worked. Every reply that is not refused replaces
 * View and passes it to Husbandry.Saw.
 */
using System;
using Net;
using Net.Crafting;
using Net.Wire;

namespace RP.Husbandry.Glue
{
    /// <summary>Network care link: asks the server for a pen's care offers on open and
    /// begins, finishes and cancels care over requests.</summary>
    public sealed class NetCareLink : ICareLink
    {
        readonly CareTarget _target;
        /// <summary>
        /// Set while a view request is in flight, so repeated Refresh calls send only one request;
        /// the reply clears it.
        /// </summary>
        bool _asking;

        public CareView View { get; private set; }

        public NetCareLink(CareTarget target)
        {
            _target = target;
            Refresh();
        }

        /// <summary>A refused request's reason: the registry code, or one the
        /// request plane already names from its own result.</summary>
        static string Code(Deny result, ref BitReader payload)
        {
            // If a byte is left in the payload, it is consumed as the reason code before anything
            // else is read. Only when none is left does the request plane's result decide.
            if (payload.BitsLeft >= 8) return HusbandryDeny.Of(payload.U8());
            switch (result)
            {
                case Deny.TooFar: return "too_far";
                case Deny.None:   return null;
                default:          return "unknown";
            }
        }

        public void Refresh()
        {
            if (_asking) return;
            _asking = true;
            var w = new BitWriter(16);
            HusbandryWire.WriteTarget(w, _target);
            Requests.Send(176, w, null, (Deny r, ref BitReader p) =>
            {
                _asking = false;
                if (Code(r, ref p) == null) Husbandry.Saw(View = HusbandryWire.ReadView(ref p));
            });
        }

        public void Begin(CareAction action, string item, Action<uint, float, string> done)
        {
            var w = new BitWriter(64);
            HusbandryWire.WriteTarget(w, _target);
            w.U8((byte)action);
            w.Str8(item ?? "", 64);
            Requests.Send(177, w, null, (Deny r, ref BitReader p) =>
            {
                string bad = Code(r, ref p);
                if (bad != null) { done?.Invoke(0, 0, bad); return; }
                uint ticket = p.VarU();
                // Elapsed time arrives in tenths of a second, so 25 becomes 2.5.
                float elapsed = p.VarU() / 10f;
                Husbandry.Saw(View = HusbandryWire.ReadView(ref p));
                done?.Invoke(ticket, elapsed, null);
            });
        }

        public void Finish(uint ticket, float elapsed, Action<string> done)
        {
            var w = new BitWriter(16);
            w.VarU(ticket);
            // Elapsed seconds go out as whole milliseconds, rounded and floored at zero: 2.3456
            // becomes 2346, and any negative value becomes 0.
            w.VarU((uint)Math.Max(0, Math.Round(elapsed * 1000f)));
            Requests.Send(178, w, null, (Deny r, ref BitReader p) =>
            {
                string bad = Code(r, ref p);
                if (bad == null) Husbandry.Saw(View = HusbandryWire.ReadView(ref p));
                // done is called whether the request was refused or not; it gets null on success
                // and the reason otherwise.
                done?.Invoke(bad);
            });
        }

        public void Cancel()
        {
            Requests.Send(179, new BitWriter(4), null, null);
        }
    }
}
