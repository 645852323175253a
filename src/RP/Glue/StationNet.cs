using System;
using Net;
using Net.Wire;
using RP.Crafting;
using RP.Items;
using RP.Stations;

namespace RP.Glue
{
    // --------------------------------------------------------------------
    // The network seam: the station requests that cross a connection

    public static class StationNet
    {
        // The station request kinds.
        public static readonly byte[] Kinds = {
            160, 161, 162, 163,
            164, 165, 166, 167, 168,
            169, 170, 171,
        };

        // The server end: every station request is answered by the one shared station server, for whichever
        // actor holds the sending connection. `afterEach` drains the host's loopback link right away when
        // there is one, so the host's own clicks keep their instant reply.
        public static void Serve(StationServer server, Func<PlayerSlot, ulong> actorOf, Func<double> clock,
            Action<double> afterEach)
        {
            // Every station kind goes to the same handler; only the kind byte differs.
            foreach (byte k in Kinds)
            {
                // Each handler captures its own kind.
                byte kind = k;
                Requests.Handle(kind, (PlayerSlot who, ref BitReader args, BitWriter reply) =>
                {
                    // A request with no roster slot is denied before the server sees it.
                    if (who == null) return Deny.Unknown;
                    // One clock reading is shared by the handling and the drain that follows.
                    double now = clock();
                    Deny result = server.Handle(actorOf(who), kind, ref args, reply, now);
                    // Drains even after a denial, so any reply the loopback holds still goes out.
                    afterEach?.Invoke(now);
                    return result;
                });
            }
        }

        public static void Unserve()
        {
            // A null handler unregisters each kind.
            foreach (byte k in Kinds) Requests.Handle(k, null);
        }

        // The roster slot of one actor (null when nobody on the roster is that actor).
        public static PlayerSlot SlotOf(ulong actor)
        {
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++)
                if (ActorIds.Of(all[i].Account) == actor) return all[i];
            return null;
        }

        // What the server says to one actor goes to that actor's connection only.
        public static void Send(StationOut o)
        {
            var slot = SlotOf(o.To);
            if (slot == null || o.Payload == null) return;   // gone
            var write = BitWriter.Rent();
            // The payload is copied into a rented writer, which goes back to the pool right after
            // sending.
            write.Bytes(o.Payload, 0, o.Payload.Length);
            NetEvents.ToOwner(slot, o.Kind, write);
            write.Return();
        }

        public static void Listen(StationClient client)
        {
            // Only kinds 160 and 161 arrive as events; the rest come back as request replies.
            NetEvents.On(160, (uint tick, ref BitReader r) => client.OnEvent(160, Rest(ref r)), false);
            NetEvents.On(161, (uint tick, ref BitReader r) => client.OnEvent(161, Rest(ref r)), false);
        }

        public static void Unlisten()
        {
            NetEvents.On(160, null, true);
            NetEvents.On(161, null, true);
        }

        static byte[] Rest(ref BitReader r)
        {
            // Whole bytes only: 21 bits left gives 2 bytes and the last 5 bits are dropped.
            int n = Math.Max(0, r.BitsLeft / 8);
            var b = new byte[n];
            if (n > 0) r.Bytes(b, 0, n);
            return b;
        }

        // The client end of the seam: a board's request goes out as a Requests frame, and the reply comes
        // back as the bytes a StationReply reads; anything unreadable or denied becomes a refusal.
        public sealed class RequestLink : IStationLink
        {
            readonly RecipeBook _book;
            public RequestLink(RecipeBook book) { _book = book; }

            public void Send(StationRequest q, Action<StationReply> done)
            {
                var write = BitWriter.Rent();
                q.Write(write);
                byte kind = q.Kind;   // for the refusal's own sake
                Net.Requests.Send(kind, write, null, (Deny result, ref BitReader payload) =>
                {
                    StationReply reply;
                    // Fewer than 8 bits left is read as no reply and becomes a refusal.
                    try { reply = payload.BitsLeft >= 8 ? StationReply.Read(ref payload, _book) : null; }
                    catch (WireException) { reply = null; }   // unreadable bytes: refused below
                    // A timeout becomes "no_answer"; any other denial becomes its name in lower
                    // case.
                    done?.Invoke(reply ?? StationReply.Refused(kind, result == Deny.Timeout ? "no_answer" : result.ToString().ToLowerInvariant()));
                });
                // The callback reads only its own payload, so the writer can go back right after
                // sending.
                write.Return();
            }
        }
    }
}
