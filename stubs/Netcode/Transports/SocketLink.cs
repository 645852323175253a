// Stand-in for Unity Transport's network driver: TCP sockets carrying length-prefixed frames, read and written on background threads.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// One started link: a listening server or a connecting client. A frame is a 4-byte little-endian
    /// length, then a <see cref="TransportFrame"/> byte and the body. Each connection has a reader
    /// thread and a writer thread; a timer sends pings (for the round trip) and drops connections
    /// that have been silent for the disconnect timeout. What happens is queued for the main thread
    /// and announced through the wake action; nothing here calls into the game.
    /// </summary>
    internal sealed class SocketLink
    {
        /// <summary>Frames longer than this are a protocol error rather than an allocation.</summary>
        private const int MostFrameBytes = 16 * 1024 * 1024;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private readonly ConcurrentQueue<TransportEvent> _events = new ConcurrentQueue<TransportEvent>();
        private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        private readonly object _lock = new object();
        private readonly Action _wake;
        private readonly int _heartbeatMs;
        private readonly int _disconnectTimeoutMs;
        private readonly int _connectTimeoutMs;
        private readonly int _connectAttempts;
        private readonly int _queueLimit;

        private Socket _listener;
        private Timer _heartbeat;
        private volatile bool _stopped;
        private long _nextId;
        private int _writers;

        public SocketLink(int heartbeatMs, int disconnectTimeoutMs, int connectTimeoutMs, int connectAttempts, int queueLimit, Action wake)
        {
            _heartbeatMs = Math.Max(50, heartbeatMs);
            _disconnectTimeoutMs = Math.Max(_heartbeatMs * 2, disconnectTimeoutMs);
            _connectTimeoutMs = Math.Max(50, connectTimeoutMs);
            _connectAttempts = Math.Max(1, connectAttempts);
            _queueLimit = Math.Max(1, queueLimit);
            _wake = wake;
        }

        /// <summary>True while a closed connection's writer is still sending what it had queued.</summary>
        public bool Flushing
        {
            get { return Volatile.Read(ref _writers) > 0; }
        }

        /// <summary>The port a server listens on (useful when it was asked for port 0).</summary>
        public int ListeningPort { get; private set; }

        /// <summary>Binds and listens; "0.0.0.0" takes IPv6 too where the machine has it. False with the reason when the address is taken or wrong.</summary>
        public bool Listen(string address, ushort port, out string error)
        {
            error = null;
            try
            {
                IPAddress ip = ListenAddress(address);
                Socket socket = null;
                if (ip.Equals(IPAddress.Any) && Socket.OSSupportsIPv6)
                {
                    try
                    {
                        socket = Bind(IPAddress.IPv6Any, port, true);
                    }
                    catch (SocketException e) when (e.SocketErrorCode != SocketError.AddressAlreadyInUse)
                    {
                        socket = null;
                    }
                }
                if (socket == null)
                {
                    socket = Bind(ip, port, false);
                }
                _listener = socket;
                ListeningPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
            _nextId = 0;
            StartHeartbeat();
            var accepting = new Thread(AcceptLoop) { IsBackground = true, Name = "netcode accept" };
            accepting.Start();
            return true;
        }

        /// <summary>Connects in the background, trying up to the attempt count, each attempt given the connect timeout.</summary>
        public void Connect(string address, ushort port)
        {
            StartHeartbeat();
            var connecting = new Thread(() => ConnectLoop(address, port)) { IsBackground = true, Name = "netcode connect" };
            connecting.Start();
        }

        /// <summary>Queues a frame; false when the connection is gone, or when an unreliable frame finds the queue full.</summary>
        public bool Send(ulong id, TransportFrame kind, byte[] data, int offset, int length, bool droppable)
        {
            Peer peer;
            lock (_lock)
            {
                if (!_peers.TryGetValue(id, out peer))
                {
                    return false;
                }
            }
            return peer.Enqueue(Frame(kind, data, offset, length), droppable ? _queueLimit : int.MaxValue);
        }

        public void Close(ulong id, bool flush)
        {
            Peer peer;
            lock (_lock)
            {
                if (!_peers.TryGetValue(id, out peer))
                {
                    return;
                }
                _peers.Remove(id);
            }
            peer.Shut(flush);
        }

        /// <summary>Stops listening and connecting and closes every connection; nothing more is queued for the main thread.</summary>
        public void Stop(bool flush)
        {
            List<Peer> peers;
            lock (_lock)
            {
                _stopped = true;
                peers = new List<Peer>(_peers.Values);
                _peers.Clear();
            }
            _heartbeat?.Dispose();
            _heartbeat = null;
            try
            {
                _listener?.Close();
            }
            catch (Exception)
            {
            }
            _listener = null;
            foreach (Peer peer in peers)
            {
                peer.Shut(flush);
            }
        }

        public bool Poll(out TransportEvent happened)
        {
            return _events.TryDequeue(out happened);
        }

        public ulong Rtt(ulong id)
        {
            lock (_lock)
            {
                return _peers.TryGetValue(id, out Peer peer) ? (ulong)Math.Max(0, Volatile.Read(ref peer.RttMs)) : 0;
            }
        }

        // ---------------------------------------------------------------- setting up

        private static IPAddress ListenAddress(string address)
        {
            if (string.IsNullOrEmpty(address) || address == "0.0.0.0")
            {
                return IPAddress.Any;
            }
            if (IPAddress.TryParse(address.Trim('[', ']'), out IPAddress ip))
            {
                return ip;
            }
            IPAddress[] found = Dns.GetHostAddresses(address);
            if (found.Length == 0)
            {
                throw new ArgumentException("No address for " + address);
            }
            return found[0];
        }

        private static Socket Bind(IPAddress ip, ushort port, bool dualMode)
        {
            // Unity Transport sends UDP datagrams, but this stub uses TCP streams. Every frame,
            // including one sent as droppable, arrives once and in order. A droppable frame is
            // lost only when its connection's send queue is already full.
            var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (dualMode)
                {
                    socket.DualMode = true;
                }
                socket.Bind(new IPEndPoint(ip, port));
                socket.Listen(64);
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private void StartHeartbeat()
        {
            _heartbeat = new Timer(_ => Beat(), null, _heartbeatMs, _heartbeatMs);
        }

        private void AcceptLoop()
        {
            Socket listener = _listener;
            while (!_stopped)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    if (!_stopped)
                    {
                        Raise(new TransportEvent { Kind = TransportEventKind.Failed });
                    }
                    return;
                }
                ulong id = (ulong)Interlocked.Increment(ref _nextId);
                if (!Adopt(id, socket, TransportEventKind.Accepted))
                {
                    return;
                }
            }
        }

        private void ConnectLoop(string address, ushort port)
        {
            for (int attempt = 0; attempt < _connectAttempts && !_stopped; attempt++)
            {
                long started = Clock.ElapsedMilliseconds;
                Socket socket = TryConnect(address, port);
                if (socket != null)
                {
                    Adopt(0, socket, TransportEventKind.Connected);
                    return;
                }
                // A refused connection answers at once; waiting out the attempt's time paces the
                // retries as a datagram transport's resends would be.
                long left = _connectTimeoutMs - (Clock.ElapsedMilliseconds - started);
                if (left > 0 && attempt + 1 < _connectAttempts)
                {
                    Thread.Sleep((int)left);
                }
            }
            if (!_stopped)
            {
                Raise(new TransportEvent { Kind = TransportEventKind.Closed, Connection = 0, Reason = NetworkTransport.DisconnectEvents.MaxConnectionAttempts });
            }
        }

        private Socket TryConnect(string address, ushort port)
        {
            Socket socket = null;
            try
            {
                IPAddress ip;
                if (!IPAddress.TryParse(address.Trim('[', ']'), out ip))
                {
                    IPAddress[] found = Dns.GetHostAddresses(address);
                    if (found.Length == 0)
                    {
                        return null;
                    }
                    ip = found[0];
                }
                socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                using (var timeout = new CancellationTokenSource(_connectTimeoutMs))
                {
                    socket.ConnectAsync(new IPEndPoint(ip, port), timeout.Token).AsTask().GetAwaiter().GetResult();
                }
                return socket;
            }
            catch (Exception)
            {
                socket?.Dispose();
                return null;
            }
        }

        /// <summary>Takes a connected socket on as a peer and queues its event before its reader can queue a frame; false (and the socket closed) once the link has stopped.</summary>
        private bool Adopt(ulong id, Socket socket, TransportEventKind happened)
        {
            socket.NoDelay = true;
            var peer = new Peer(this, id, socket);
            lock (_lock)
            {
                if (_stopped)
                {
                    socket.Dispose();
                    return false;
                }
                _peers[id] = peer;
            }
            Raise(new TransportEvent { Kind = happened, Connection = id });
            Interlocked.Increment(ref _writers);
            new Thread(peer.WriteLoop) { IsBackground = true, Name = "netcode send " + id }.Start();
            new Thread(peer.ReadLoop) { IsBackground = true, Name = "netcode receive " + id }.Start();
            return true;
        }

        // ---------------------------------------------------------------- running

        private void Beat()
        {
            List<Peer> peers;
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                peers = new List<Peer>(_peers.Values);
            }
            long now = Clock.ElapsedMilliseconds;
            var stamp = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(stamp, now);
            foreach (Peer peer in peers)
            {
                if (now - Volatile.Read(ref peer.HeardAt) > _disconnectTimeoutMs)
                {
                    Lost(peer, NetworkTransport.DisconnectEvents.ProtocolTimeout);
                    continue;
                }
                peer.Enqueue(Frame(TransportFrame.Ping, stamp, 0, 8), int.MaxValue);
            }
        }

        /// <summary>A connection the other side ended, or that failed: it is reported once, unless this side had closed it.</summary>
        private void Lost(Peer peer, NetworkTransport.DisconnectEvents reason)
        {
            bool report;
            lock (_lock)
            {
                report = !_stopped && _peers.TryGetValue(peer.Id, out Peer known) && known == peer;
                if (report)
                {
                    _peers.Remove(peer.Id);
                }
            }
            peer.Shut(false);
            if (report)
            {
                Raise(new TransportEvent { Kind = TransportEventKind.Closed, Connection = peer.Id, Reason = reason });
            }
        }

        private void Received(Peer peer, TransportFrame kind, byte[] body)
        {
            switch (kind)
            {
                case TransportFrame.Ping:
                    peer.Enqueue(Frame(TransportFrame.Pong, body, 0, body.Length), int.MaxValue);
                    return;
                case TransportFrame.Pong:
                    if (body.Length == 8)
                    {
                        long sent = BinaryPrimitives.ReadInt64LittleEndian(body);
                        Volatile.Write(ref peer.RttMs, (int)Math.Min(int.MaxValue, Math.Max(0, Clock.ElapsedMilliseconds - sent)));
                    }
                    return;
            }
            lock (_lock)
            {
                if (_stopped || !_peers.ContainsKey(peer.Id))
                {
                    return;
                }
            }
            Raise(new TransportEvent { Kind = TransportEventKind.Frame, Connection = peer.Id, Frame = kind, Data = body });
        }

        private void Raise(TransportEvent happened)
        {
            _events.Enqueue(happened);
            _wake?.Invoke();
        }

        private static byte[] Frame(TransportFrame kind, byte[] data, int offset, int length)
        {
            var frame = new byte[5 + length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 1 + length);
            frame[4] = (byte)kind;
            if (length > 0)
            {
                Buffer.BlockCopy(data, offset, frame, 5, length);
            }
            return frame;
        }

        /// <summary>One TCP connection: its send queue, its two threads and what it has heard.</summary>
        private sealed class Peer
        {
            public readonly ulong Id;
            public long HeardAt;
            public int RttMs;

            private readonly SocketLink _link;
            private readonly Socket _socket;
            private readonly Queue<byte[]> _queue = new Queue<byte[]>();
            private readonly ManualResetEventSlim _readerDone = new ManualResetEventSlim();
            private bool _closing;
            private bool _dead;

            public Peer(SocketLink link, ulong id, Socket socket)
            {
                _link = link;
                Id = id;
                _socket = socket;
                HeardAt = Clock.ElapsedMilliseconds;
            }

            public bool Enqueue(byte[] frame, int limit)
            {
                lock (_queue)
                {
                    if (_closing || _dead || _queue.Count >= limit)
                    {
                        return false;
                    }
                    _queue.Enqueue(frame);
                    Monitor.Pulse(_queue);
                }
                return true;
            }

            /// <summary>Ends the connection: with flush the queue goes out and the socket half-closes politely; without, queued frames are dropped.</summary>
            public void Shut(bool flush)
            {
                lock (_queue)
                {
                    _closing = true;
                    if (!flush)
                    {
                        _queue.Clear();
                    }
                    Monitor.Pulse(_queue);
                }
            }

            public void WriteLoop()
            {
                try
                {
                    while (true)
                    {
                        byte[] frame;
                        lock (_queue)
                        {
                            while (_queue.Count == 0 && !_closing && !_dead)
                            {
                                Monitor.Wait(_queue);
                            }
                            if (_dead || _queue.Count == 0)
                            {
                                break;
                            }
                            frame = _queue.Dequeue();
                        }
                        int sent = 0;
                        while (sent < frame.Length)
                        {
                            sent += _socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                        }
                    }
                    if (!Dead())
                    {
                        // Half-close, then give the other side a moment to read and close its end,
                        // so what was just sent is not lost to a reset.
                        _socket.Shutdown(SocketShutdown.Send);
                        _readerDone.Wait(2000);
                    }
                }
                catch (Exception)
                {
                    _link.Lost(this, NetworkTransport.DisconnectEvents.ClosedByRemote);
                }
                finally
                {
                    lock (_queue)
                    {
                        _dead = true;
                    }
                    _socket.Dispose();
                    Interlocked.Decrement(ref _link._writers);
                }
            }

            public void ReadLoop()
            {
                var header = new byte[4];
                var reason = NetworkTransport.DisconnectEvents.ClosedByRemote;
                try
                {
                    while (true)
                    {
                        if (!Fill(header, 4))
                        {
                            break;
                        }
                        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                        if (length < 1 || length > MostFrameBytes)
                        {
                            reason = NetworkTransport.DisconnectEvents.ProtocolError;
                            break;
                        }
                        var kind = new byte[1];
                        var body = new byte[length - 1];
                        if (!Fill(kind, 1) || !Fill(body, body.Length))
                        {
                            break;
                        }
                        Volatile.Write(ref HeardAt, Clock.ElapsedMilliseconds);
                        _link.Received(this, (TransportFrame)kind[0], body);
                    }
                }
                catch (Exception)
                {
                }
                _readerDone.Set();
                _link.Lost(this, reason);
                lock (_queue)
                {
                    _dead = true;
                    Monitor.Pulse(_queue);
                }
            }

            private bool Dead()
            {
                lock (_queue)
                {
                    return _dead;
                }
            }

            private bool Fill(byte[] into, int count)
            {
                int got = 0;
                while (got < count)
                {
                    int read = _socket.Receive(into, got, count - got, SocketFlags.None);
                    if (read <= 0)
                    {
                        return false;
                    }
                    got += read;
                }
                return true;
            }
        }
    }
}
