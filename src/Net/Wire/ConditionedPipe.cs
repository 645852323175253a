/*
 * Wraps an inner INetPipe and simulates delay, jitter, loss and duplication on traffic in both
 * directions according to Conditions. Outgoing sends and kicks become Items. They wait in _sending
 * when no Clock is set, or in _out with an absolute due time. Pump stamps _sending with the pumped
 * time, releases due _out items to the inner pipe, then pulls the inner pipe's packets and connect
 * and disconnect events into _in and releases the due ones into _ready or as events. Drain swaps
 * _ready with _given and pools the buffers it handed out last time. Reliable packets and kicks are
 * never dropped, and InOrder keeps their due times non-decreasing per peer.
 */
using System;
using System.Collections.Generic;

namespace Net.Wire
{
    /// <summary>
    /// Wraps a pipe and adds simulated delay, jitter, loss and duplication in both directions.
    /// Reliable traffic is never lost; each lost try adds a resend delay instead, and it stays in order per peer.
    /// </summary>
    public sealed class ConditionedPipe : INetPipe
    {
        /// <summary>
        /// Each simulated resend waits at least MinResendMs. MaxResends caps the lost tries per
        /// reliable item, so even 100% loss delivers after eight resend waits.
        /// </summary>
        public const double MinResendMs = 50;
        public const int MaxResends = 8;

        private readonly INetPipe _inner;
        private readonly Random _rng;
        /// <summary>
        /// Increases for every item created, so SortByDue keeps creation order among items with
        /// equal due times.
        /// </summary>
        private long _seq;

        public NetConditions Conditions { get; set; }
        public double Now { get; private set; }
        public INetPipe Inner => _inner;
        /// <summary>
        /// When set, Queue gives an item its due time at send time from max(Now, Clock()). When
        /// null, items wait in _sending until the next Pump or ReleaseAll supplies the time.
        /// </summary>
        public Func<double> Clock { get; set; }
        public long Sent { get; private set; }
        public long Received { get; private set; }
        public long Lost { get; private set; }
        public long Duplicated { get; private set; }
        public long Resent { get; private set; }
        /// <summary>
        /// Counts held items only; packets already in _ready or _given are not included.
        /// </summary>
        public int InFlight => _sending.Count + _out.Count + _in.Count;

        private readonly BytePool _pool = new BytePool();
        private readonly List<Item> _sending = new List<Item>(64);
        private readonly List<Item> _out = new List<Item>(256);
        private readonly List<Item> _in = new List<Item>(256);
        private readonly List<Item> _due = new List<Item>(64);
        /// <summary>
        /// Inner connect and disconnect events are only recorded here while the inner pipe pumps,
        /// so Pump can delay them like packets instead of forwarding them at once.
        /// </summary>
        private readonly List<Item> _heard = new List<Item>(8);
        private readonly List<Packet> _innerPackets = new List<Packet>(64);
        /// <summary>
        /// _ready collects released incoming packets, and _given holds the ones handed out by the
        /// last Drain. Drain swaps the two lists.
        /// </summary>
        private List<Packet> _ready = new List<Packet>(64);
        private List<Packet> _given = new List<Packet>(64);
        /// <summary>
        /// Last due time handed out per peer for ordered traffic in each direction; _openAt holds
        /// the due time of the peer's pending or released Connected event.
        /// </summary>
        private readonly Dictionary<ulong, double> _reliableOut = new Dictionary<ulong, double>();
        private readonly Dictionary<ulong, double> _reliableIn = new Dictionary<ulong, double>();
        private readonly Dictionary<ulong, double> _openAt = new Dictionary<ulong, double>();

        public ConditionedPipe(INetPipe inner, NetConditions conditions, int seed)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            Conditions = conditions;
            _rng = new Random(seed);
            // The inner events are buffered into _heard rather than raised, so a connection is
            // seen through this pipe only after a simulated one-way delay.
            _inner.Connected += peer => _heard.Add(new Item { Kind = Kind.Connected, Peer = peer });
            _inner.Disconnected += (peer, reason) => _heard.Add(new Item { Kind = Kind.Disconnected, Peer = peer, Reason = reason });
        }

        public bool IsServer => _inner.IsServer;
        public ulong LocalPeer => _inner.LocalPeer;

        public event Action<ulong> Connected;
        public event Action<ulong, string> Disconnected;

        public Func<ulong, byte[], int, AdmitResult> Approver
        {
            set { _inner.Approver = value; }
        }

        /// <summary>
        /// A negative configured RttMs adds nothing.
        /// </summary>
        public int RttMs(ulong peer) => _inner.RttMs(peer) + Math.Max(0, Conditions.RttMs);

        public void Send(ulong to, Channel ch, byte[] data, int offset, int length)
        {
            // Every bad argument, including a null array, is reported as
            // ArgumentOutOfRangeException on length.
            if (data == null || offset < 0 || length < 0 || length > data.Length - offset)
                throw new ArgumentOutOfRangeException(nameof(length));
            // Counts every call, including sends that are later lost.
            Sent++;
            // Bypasses simulation only when it is off and nothing outgoing is still held;
            // otherwise a direct send could overtake queued traffic.
            if (!Conditions.Active && _out.Count == 0 && _sending.Count == 0)
            {
                _inner.Send(to, ch, data, offset, length);
                return;
            }
            if (ch == Channel.Reliable)
            {
                // Reliable sends skip the loss roll; ReliableDelay turns each lost try into extra
                // delay instead.
                Queue(PacketItem(ReliableDelay(), to, ch, data, offset, length));
                return;
            }
            // An unreliable send is dropped with LossPct chance. A duplicate gets its own random
            // delay, so it can arrive before the original.
            if (Roll(Conditions.LossPct))
            {
                Lost++;
                return;
            }
            Queue(PacketItem(OneWay(), to, ch, data, offset, length));
            if (Roll(Conditions.DupPct))
            {
                Duplicated++;
                Queue(PacketItem(OneWay(), to, ch, data, offset, length));
            }
        }

        public void Kick(ulong peer, string reason)
        {
            if (!Conditions.Active && _out.Count == 0 && _sending.Count == 0)
            {
                _inner.Kick(peer, reason);
                return;
            }
            // The kick is delayed like a packet, and Queue orders it after earlier reliable sends
            // to the same peer.
            double due = OneWay();
            Queue(new Item { Due = due, Seq = _seq++, Peer = peer, Kind = Kind.Kick, Reason = reason });
        }

        /// <summary>Sends everything still held outgoing, whatever its due time.</summary>
        public void ReleaseAll()
        {
            double now = Clock != null ? Math.Max(Now, Clock()) : Now;
            MoveSending(now);
            // An infinite limit releases every outgoing item; held incoming items are not touched.
            Release(_out, true, double.PositiveInfinity);
        }

        private void Queue(Item it)
        {
            if (Clock == null)
            {
                _sending.Add(it);
                return;
            }
            // Due holds only the relative delay until here; adding the current time makes it
            // absolute.
            it.Due += Math.Max(Now, Clock());
            if (it.Kind == Kind.Kick || it.Channel == Channel.Reliable)
                it.Due = InOrder(_reliableOut, it.Peer, it.Due);
            _out.Add(it);
        }

        public void Pump(double nowSeconds)
        {
            // Now never moves backwards, even if an earlier time is pumped.
            if (nowSeconds > Now) Now = nowSeconds;
            MoveSending(Now);
            // Outgoing items due by now are handed to the inner pipe before it is pumped in this
            // same call.
            Release(_out, true, Now);

            // The inner Pump may raise Connected or Disconnected, which land in _heard.
            _inner.Pump(nowSeconds);
            _innerPackets.Clear();
            _inner.Drain(_innerPackets);
            // Connects are held before this pump's packets so _openAt is set when those packets
            // are held. Disconnects are held last, so on the shared reliable order they come after
            // reliable packets from the same pump.
            for (int i = 0; i < _heard.Count; i++)
                if (_heard[i].Kind == Kind.Connected)
                    Hold(Kind.Connected, _heard[i].Peer, null);
            for (int i = 0; i < _innerPackets.Count; i++)
                Hold(_innerPackets[i]);
            for (int i = 0; i < _heard.Count; i++)
                if (_heard[i].Kind == Kind.Disconnected)
                    Hold(Kind.Disconnected, _heard[i].Peer, _heard[i].Reason);
            _heard.Clear();
            _innerPackets.Clear();
            Release(_in, false, Now);
        }

        /// <summary>Hands over the packets released since the last call. Their buffers stay valid until the next call.</summary>
        public int Drain(List<Packet> into)
        {
            // Buffers from the previous Drain go back to the pool only now, which is why they stay
            // valid until the next call.
            for (int i = 0; i < _given.Count; i++)
                _pool.Return(_given[i].Data);
            _given.Clear();
            // Swapping the lists avoids allocating; the emptied list becomes the next _ready.
            var swap = _given;
            _given = _ready;
            _ready = swap;
            for (int i = 0; i < _given.Count; i++)
                into.Add(_given[i]);
            return _given.Count;
        }

        private void MoveSending(double now)
        {
            for (int i = 0; i < _sending.Count; i++)
            {
                var it = _sending[i];
                // Items queued without a Clock hold a relative delay, so the time of this move
                // makes it absolute.
                it.Due += now;
                if (it.Kind == Kind.Kick || it.Channel == Channel.Reliable)
                    it.Due = InOrder(_reliableOut, it.Peer, it.Due);
                _out.Add(it);
            }
            _sending.Clear();
        }

        private Item PacketItem(double due, ulong peer, Channel ch, byte[] data, int offset, int length)
        {
            // The payload is copied into a pooled buffer starting at offset 0, so the caller's
            // array may be reused right away.
            return new Item
            {
                Due = due,
                Seq = _seq++,
                Peer = peer,
                Channel = ch,
                Data = _pool.Copy(data, offset, length),
                Length = length,
                Kind = Kind.Packet,
            };
        }

        private void Hold(Packet p)
        {
            Received++;
            // Nothing from a peer arrives before its connection does.
            double open = _openAt.TryGetValue(p.From, out double at) ? at : 0;
            if (p.Channel == Channel.Reliable)
            {
                // A reliable packet is due no earlier than its peer's Connected release and no
                // earlier than the previous ordered incoming item from that peer.
                double due = InOrder(_reliableIn, p.From, Math.Max(open, Now + ReliableDelay()));
                _in.Add(PacketItem(due, p.From, p.Channel, p.Data, p.Offset, p.Length));
                return;
            }
            if (Roll(Conditions.LossPct))
            {
                Lost++;
                return;
            }
            // An unreliable incoming packet is also held until the peer's connection is released,
            // but it is not ordered against other packets.
            _in.Add(PacketItem(Math.Max(open, Now + OneWay()), p.From, p.Channel, p.Data, p.Offset, p.Length));
            if (Roll(Conditions.DupPct))
            {
                Duplicated++;
                _in.Add(PacketItem(Math.Max(open, Now + OneWay()), p.From, p.Channel, p.Data, p.Offset, p.Length));
            }
        }

        private void Hold(Kind kind, ulong peer, string reason)
        {
            // Connect and disconnect events share the per-peer reliable incoming order with
            // reliable packets.
            double due = InOrder(_reliableIn, peer, Now + OneWay());
            if (kind == Kind.Connected)
                _openAt[peer] = due;
            _in.Add(new Item { Due = due, Seq = _seq++, Peer = peer, Kind = kind, Reason = reason });
        }

        private double OneWay()
        {
            var conditions = Conditions;
            // Half the RTT, in seconds, plus or minus up to JitterMs. For example, RttMs 100 and
            // JitterMs 20 give 0.05 s ± 0.02, so 0.03 to 0.07 s, clamped at zero.
            double delay = Math.Max(0, conditions.RttMs) / 2000.0;
            if (conditions.JitterMs > 0)
                delay += (_rng.NextDouble() * 2 - 1) * conditions.JitterMs / 1000.0;
            return delay > 0 ? delay : 0;
        }

        /// <summary>
        /// Percent is on a 0–100 scale. Zero or less never hits, and 100 or more always hits.
        /// </summary>
        private bool Roll(float percent) => percent > 0 && _rng.NextDouble() * 100 < percent;

        private double ReliableDelay()
        {
            double delay = OneWay();
            // Each successful loss roll adds one resend wait. For example, RttMs 100 and JitterMs
            // 20 give max(50, 100 + 40) = 140 ms per try, or at most 1.12 s over eight tries.
            for (int tries = 0; tries < MaxResends && Roll(Conditions.LossPct); tries++)
            {
                delay += Math.Max(MinResendMs, Math.Max(0, Conditions.RttMs) + 2.0 * Math.Max(0, Conditions.JitterMs)) / 1000.0;
                Resent++;
            }
            return delay;
        }

        private static double InOrder(Dictionary<ulong, double> last, ulong peer, double due)
        {
            // For example, with a stored 1.2 and a due time of 1.0, the function returns and
            // stores 1.2; with a due time of 1.5, it stores and returns 1.5.
            if (last.TryGetValue(peer, out double previous) && previous > due)
                due = previous;
            last[peer] = due;
            return due;
        }

        private static void SortByDue(List<Item> items)
        {
            // A stable insertion sort by Due, with Seq breaking ties, which suits the short lists
            // of due items.
            for (int i = 1; i < items.Count; i++)
            {
                var it = items[i];
                int j = i - 1;
                while (j >= 0 && (items[j].Due > it.Due || (items[j].Due == it.Due && items[j].Seq > it.Seq)))
                {
                    items[j + 1] = items[j];
                    j--;
                }
                items[j + 1] = it;
            }
        }

        private void Release(List<Item> items, bool outgoing, double until)
        {
            if (items.Count == 0) return;
            _due.Clear();
            // Items that are not yet due are compacted in place, and their relative order is kept.
            int keep = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it.Due <= until) _due.Add(it);
                else items[keep++] = it;
            }
            items.RemoveRange(keep, items.Count - keep);
            if (_due.Count == 0) return;

            SortByDue(_due);
            for (int i = 0; i < _due.Count; i++)
            {
                var it = _due[i];
                if (outgoing)
                {
                    if (it.Kind == Kind.Kick)
                    {
                        _inner.Kick(it.Peer, it.Reason);
                    }
                    else
                    {
                        _inner.Send(it.Peer, it.Channel, it.Data, 0, it.Length);
                        // The pooled copy is returned after the inner Send.
                        _pool.Return(it.Data);
                    }
                    continue;
                }
                switch (it.Kind)
                {
                    case Kind.Packet:
                        // Buffer ownership passes to _ready; the buffer goes back to the pool on
                        // the Drain after the one that hands it out.
                        _ready.Add(new Packet { From = it.Peer, Channel = it.Channel, Data = it.Data, Offset = 0, Length = it.Length });
                        break;
                    case Kind.Connected:
                        Connected?.Invoke(it.Peer);
                        break;
                    case Kind.Disconnected:
                        // The peer's per-peer state is cleared, so a reconnect starts with fresh
                        // ordering and open times.
                        _openAt.Remove(it.Peer);
                        _reliableIn.Remove(it.Peer);
                        _reliableOut.Remove(it.Peer);
                        Disconnected?.Invoke(it.Peer, it.Reason ?? string.Empty);
                        break;
                }
            }
            _due.Clear();
        }

        /// <summary>
        /// Due is a relative delay until Queue or MoveSending makes it an absolute time in seconds.
        /// </summary>
        private struct Item
        {
            public double Due;
            public long Seq;
            public ulong Peer;
            public Channel Channel;
            public byte[] Data;
            public int Length;
            public Kind Kind;
            public string Reason;
        }

        private enum Kind : byte
        {
            Packet = 0,
            Kick = 1,
            Connected = 2,
            Disconnected = 3,
        }
    }
}
