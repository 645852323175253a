using System;
using System.Collections.Generic;
using RP.Crafting;
using Net.Wire;

namespace RP.Stations
{
    /// <summary>
    /// In-process hub: the client and the host live in the same process (single player, and the tests),
    /// and the "wire" is a queue with a configurable delay. With Delay > 0 the client hears nothing until
    /// the clock passes the packet's time.
    /// </summary>
    public sealed class StationLoopback
    {
        public readonly StationServer Server;

        /// <summary>seconds each packet takes: 0 = delivered right away</summary>
        public double Delay;

        private readonly List<Packet> _queue = new List<Packet>();
        private readonly Dictionary<ulong, Link> _links = new Dictionary<ulong, Link>();
        private double _now;
        private bool _pumping;

        public StationLoopback(StationServer server, double delay = 0)
        {
            Server = server;
            Delay = delay;
        }

        /// <summary>one link per player</summary>
        public Link LinkFor(ulong actor, RecipeBook clientBook)
        {
            // A second link for the same actor replaces the first in the map, and events then
            // reach only the newest link. A null book falls back to the host's.
            var link = new Link(this, actor, clientBook ?? Server.Book);
            _links[actor] = link;
            return link;
        }

        /// <summary>convenience: a client wired to its own link</summary>
        public StationClient ClientFor(ulong actor, RecipeBook clientBook = null)
        {
            Link link = LinkFor(actor, clientBook);
            var client = new StationClient(actor, link.Book, link);
            // Without this, heartbeats and notices for this actor are delivered nowhere.
            link.OnEvent = client.OnEvent;
            return client;
        }

        // ------------------------------------------------------------ the wire ------------------------------

        private void Up(Link from, StationRequest q, Action<StationReply> done)
        {
            byte[] bytes = q.ToBytes();
            // BytesUp counts each request's payload plus one byte.
            BytesUp += bytes.Length + 1;
            Enqueue(new Packet { At = _now + Delay, Actor = from.Actor, Kind = q.Kind, Bytes = bytes, Done = done });
            // With no delay the request, its reply and the reply's callback all run inside Send.
            // This is why StationClient bumps Pending and marks the kind in flight before it calls
            // the link.
            if(Delay <= 0 && !_pumping) Pump(_now);
        }

        /// <summary>deliver everything whose arrival time has passed and keep delivering what replies cause</summary>
        public void Pump(double now)
        {
            // Hub time never runs backwards.
            _now = Math.Max(_now, now);
            // If a reply handler sends again, the new packet is only queued. The loop already
            // running picks it up.
            if(_pumping) return;             // re-entered through a reply handler: the outer loop drains the rest
            _pumping = true;
            try
            {
                PumpDue();
            }
            finally { _pumping = false; }
        }

        /// <summary>earliest due packet first, same-instant packets in enqueue order; bounded so a reply loop cannot spin forever</summary>
        private void PumpDue()
        {
            // One pump delivers at most 10000 packets. Anything left waits for the next Pump or
            // Tick.
            for(int round = 0; round < 10000; round++)
            {
                int next = -1;
                for(int i = 0; i < _queue.Count; i++)
                {
                    // A packet due up to 1e-9 s in the future counts as due.
                    if(_queue[i].At > _now + 1e-9) continue;
                    // Arrival times within 1e-12 of each other count as equal, and the earlier
                    // enqueue goes first.
                    if(next < 0 || _queue[i].At < _queue[next].At - 1e-12 || (Math.Abs(_queue[i].At - _queue[next].At) <= 1e-12 && _queue[i].Order < _queue[next].Order)) next = i;
                }
                if(next < 0) return;
                Packet p = _queue[next];
                _queue.RemoveAt(next);
                Deliver(p);
            }
        }

        private void Deliver(Packet p)
        {
            if(p.IsEvent)
            {
                if(_links.TryGetValue(p.Actor, out Link link)) link.OnEvent?.Invoke(p.Kind, p.Bytes);
                return;
            }
            if(p.IsReply)
            {
                // A reply for an actor that has no link is decoded with the host's book.
                if(!_links.TryGetValue(p.Actor, out Link link)) link = null;
                var r = new BitReader(p.Bytes, 0, p.Bytes.Length);
                var book = link?.Book ?? Server.Book;
                StationReply reply = StationReply.Read(ref r, book);
                p.Done?.Invoke(reply);
                return;
            }
            var w = new BitWriter(1024);
            var rd = new BitReader(p.Bytes, 0, p.Bytes.Length);
            // The host sees the packet's arrival time, not the hub's current time.
            Server.Handle(p.Actor, p.Kind, ref rd, w, p.At);
            // Draining before the reply is enqueued gives the events a lower Order at the same
            // arrival time, so the client hears them before the reply.
            Drain(p.At);
            // Only the written bytes are copied, not the whole writer buffer.
            var answer = new byte[w.ByteLength];
            Array.Copy(w.Buffer, 0, answer, 0, answer.Length);
            BytesDown += answer.Length + 3;
            Enqueue(new Packet { At = p.At + Delay, Actor = p.Actor, Kind = p.Kind, Bytes = answer, Done = p.Done, IsReply = true });
        }

        /// <summary>move everything the host queued into the wire as events</summary>
        public void Drain(double at)
        {
            foreach(StationOut o in Server.Outbox)
            {
                // Unclaimed events are not counted in BytesDown.
                if(!_links.ContainsKey(o.To)) { Unclaimed?.Invoke(o); continue; }

                BytesDown += o.Payload.Length + 3;
                Enqueue(new Packet { At = at + Delay, Actor = o.To, Kind = o.Kind, Bytes = o.Payload, IsEvent = true });
            }
            // The outbox is emptied in full, including the unclaimed packets.
            Server.Outbox.Clear();
        }

        /// <summary>an event packet for an actor no link claims</summary>
        public Action<StationOut> Unclaimed;

        /// <summary>runs the host's timers, then delivers what is due</summary>
        public void Tick(double now)
        {
            _now = Math.Max(_now, now);
            Server.Tick(now);
            Drain(now);
            Pump(now);
        }

        public long BytesUp, BytesDown;

        // ------------------------------------------------------------ internals -----------------------------

        private sealed class Packet
        {
            public double At;
            public ulong Actor;
            public byte Kind;
            public byte[] Bytes;
            public Action<StationReply> Done;
            public bool IsReply, IsEvent;
            public long Order;            // enqueue sequence: same-instant packets keep their order
        }
        private long _order;

        private void Enqueue(Packet p)
        {
            p.Order = _order++;
            _queue.Add(p);
        }

        public sealed class Link : IStationLink
        {
            public readonly ulong Actor;
            public readonly RecipeBook Book;
            public Action<byte, byte[]> OnEvent;
            private readonly StationLoopback _hub;

            internal Link(StationLoopback hub, ulong actor, RecipeBook book)
            {
                _hub = hub;
                Actor = actor;
                Book = book;
            }

            public void Send(StationRequest q, Action<StationReply> done) => _hub.Up(this, q, done);
        }
    }
}
