using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BoomNet
{
    /// <summary>
    /// TCP <see cref="ITransport"/>. It frames every message so one stream carries many
    /// independent packets:
    ///
    ///     [u32 length, little-endian][payload]
    ///
    /// One reader <see cref="Thread"/> per connection deframes into the shared inbound queue,
    /// which <see cref="Receive"/> drains; connection events are raised from <see cref="Poll"/>.
    /// <see cref="SendMode"/> is accepted but ignored — TCP is always ordered and reliable.
    ///
    /// Server side accepts any number of peers; each gets its own connection id. Client side
    /// opens exactly one connection, reported with <see cref="HostPeerId"/>.
    /// </summary>
    public sealed class TcpTransport : ITransport
    {
        /// <summary>Hard cap on a single frame. Anything from a corrupt or desynced stream is
        /// larger and simply dropped — never allocate gigabytes on a bad length prefix.</summary>
        private const int MaxFrameBytes = 16 * 1024 * 1024;

        /// <summary>
        /// On the client transport there is exactly one connection — to the host — so it always
        /// carries the host's constant connection id.
        /// </summary>
        private const int HostPeerId = 0;

        private readonly bool _isClientConfig;
        private readonly string _connectHost;
        private readonly ushort _port;

        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        private readonly object _peersLock = new object();

        private readonly Queue<NetworkMessage> _inbound = new Queue<NetworkMessage>();
        private readonly object _inboundLock = new object();

        private readonly Queue<ConnectionInfo> _events = new Queue<ConnectionInfo>();
        private readonly object _eventsLock = new object();

        /// <summary>
        /// Reused on every Receive(), so the returned list is valid only until the next call.
        /// Callers must copy any message they keep.
        /// </summary>
        private readonly List<NetworkMessage> _drain = new List<NetworkMessage>();

        private TcpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Host ids come from Interlocked.Increment starting at zero, so the first accepted peer
        /// gets 1 and id 0 stays free for the client's single host connection.
        /// </summary>
        private int _nextPeerId;
        private volatile bool _running;

        public bool IsHost { get; private set; }

        public event Action<ConnectionInfo> ConnectionChanged;

        public int PeerCount
        {
            get { lock (_peersLock) return _peers.Count; }
        }

        /// <summary>Host side: listen on <paramref name="listenPort"/> once <see cref="StartHost"/> runs.</summary>
        public TcpTransport(ushort listenPort)
        {
            _port = listenPort;
            _isClientConfig = false;
        }

        /// <summary>Client side: connect to <paramref name="connectHost"/>:<paramref name="port"/> on <see cref="StartClient"/>.</summary>
        public TcpTransport(string connectHost, ushort port)
        {
            _connectHost = connectHost ?? throw new ArgumentNullException(nameof(connectHost));
            _port = port;
            _isClientConfig = true;
        }

        public void StartHost()
        {
            if (_isClientConfig)
                throw new InvalidOperationException("Transport was configured as a client; call StartClient().");
            IsHost = true;
            _running = true;

            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();

            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "BoomNet-TcpAccept" };
            _acceptThread.Start();
        }

        public void StartClient()
        {
            if (!_isClientConfig)
                throw new InvalidOperationException("Transport was configured as a host; call StartHost().");
            IsHost = false;
            _running = true;

            var client = new TcpClient();
            try
            {
                client.Connect(_connectHost, _port);
            }
            catch
            {
                _running = false;
                // The failure is queued as an event rather than thrown, so the game thread learns
                // of it through Poll() like any other connection change.
                EnqueueEvent(new ConnectionInfo(HostPeerId, ConnectionState.Failed));
                return;
            }

            var peer = CreatePeer(HostPeerId, client);
            // The peer is registered before its reader starts. A reader that fails at once then
            // finds it in the map, and DropPeer raises the Disconnected event.
            lock (_peersLock) _peers[HostPeerId] = peer;
            StartReader(peer);
            EnqueueEvent(new ConnectionInfo(HostPeerId, ConnectionState.Connected));
        }

        public void Send(int connectionId, byte[] data, int length, SendMode mode)
        {
            Peer peer;
            lock (_peersLock) _peers.TryGetValue(connectionId, out peer);
            // An unknown or already dropped id is ignored without error, because a peer can vanish
            // on a reader thread between lookup and send.
            if (peer != null) WriteFrame(peer, data, length);
        }

        public void Broadcast(byte[] data, int length, SendMode mode)
        {
            // The peers are iterated from a snapshot because WriteFrame may call DropPeer, which
            // removes from the dictionary during the loop.
            foreach (Peer peer in SnapshotPeers())
                WriteFrame(peer, data, length);
        }

        public IReadOnlyList<NetworkMessage> Receive()
        {
            _drain.Clear();
            lock (_inboundLock)
            {
                while (_inbound.Count > 0)
                    _drain.Add(_inbound.Dequeue());
            }
            return _drain;
        }

        public void Poll()
        {
            while (true)
            {
                ConnectionInfo info;
                // Only the dequeue is done under the lock. Handlers run outside it, so a handler
                // that triggers EnqueueEvent (for example via Disconnect) cannot deadlock.
                lock (_eventsLock)
                {
                    if (_events.Count == 0) break;
                    info = _events.Dequeue();
                }
                ConnectionChanged?.Invoke(info);
            }
        }

        public void Disconnect(int connectionId)
        {
            Peer peer;
            lock (_peersLock) _peers.TryGetValue(connectionId, out peer);
            if (peer != null) DropPeer(peer);
        }

        /// <summary>The connection's remote IP address, prefixed with "ip:".</summary>
        public string PeerAddress(int connectionId)
        {
            Peer peer;
            lock (_peersLock) _peers.TryGetValue(connectionId, out peer);
            // Null means the connection is unknown or its socket has already been closed.
            if (peer == null) return null;
            try
            {
                var endPoint = peer.Client?.Client?.RemoteEndPoint as IPEndPoint;
                return endPoint != null ? "ip:" + endPoint.Address : null;
            }
            catch { return null; }
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;

            try { _listener?.Stop(); } catch { }

            // Sockets are closed from a snapshot and the map is cleared afterwards without raising
            // Disconnected events. Blocked reader threads then exit through their read exception.
            foreach (Peer peer in SnapshotPeers())
                ClosePeerSocket(peer);

            lock (_peersLock) _peers.Clear();
        }

        public void Dispose() => Stop();

        // ---------------------------------------------------------------- internals

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch
                {
                    break; // listener closed by Stop()
                }

                // Stop() may have run while AcceptTcpClient was blocking. A socket accepted in
                // that window is closed, not registered.
                if (!_running)
                {
                    try { client.Close(); } catch { }
                    break;
                }

                int id = Interlocked.Increment(ref _nextPeerId);
                var peer = CreatePeer(id, client);
                lock (_peersLock) _peers[id] = peer;
                StartReader(peer);
                EnqueueEvent(new ConnectionInfo(id, ConnectionState.Connected));
            }
        }

        private static Peer CreatePeer(int id, TcpClient client)
        {
            // Game messages are small and latency-sensitive; Nagle would hold them back
            // to batch — turn it off so each frame leaves as its own segment.
            client.NoDelay = true;
            return new Peer
            {
                Id = id,
                Client = client,
                Stream = client.GetStream(),
            };
        }

        private void StartReader(Peer peer)
        {
            peer.Reader = new Thread(() => ReadLoop(peer))
            {
                IsBackground = true,
                Name = "BoomNet-TcpReader-" + peer.Id,
            };
            peer.Reader.Start();
        }

        private void ReadLoop(Peer peer)
        {
            byte[] header = new byte[4];
            try
            {
                while (_running && peer.Alive)
                {
                    if (!ReadExact(peer.Stream, header, 4)) break;
                    // Little-endian decode. Bytes 10 00 00 00 give a length of 16. A set top bit
                    // makes the value negative, and the check below rejects it.
                    int length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
                    if (length < 0 || length > MaxFrameBytes) break; // corrupt or desynced stream

                    var body = new byte[length];
                    // A zero-length frame is legal and is still delivered as an empty message.
                    if (length > 0 && !ReadExact(peer.Stream, body, length)) break;

                    EnqueueInbound(new NetworkMessage(peer.Id, body, length));
                }
            }
            catch
            {
                // Any socket error simply ends this connection's life.
            }

            // Runs on every exit path (clean close, bad length, exception), so each reader always
            // unregisters its peer exactly once.
            DropPeer(peer);
        }

        /// <summary>Reads exactly <paramref name="count"/> bytes, looping over partial
        /// <see cref="NetworkStream.Read"/> results. False means the peer went away.</summary>
        private static bool ReadExact(NetworkStream stream, byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int read;
                try { read = stream.Read(buffer, got, count - got); }
                catch { return false; }
                if (read <= 0) return false; // 0 = graceful close, <0 shouldn't happen
                got += read;
            }
            return true;
        }

        private void WriteFrame(Peer peer, byte[] data, int length)
        {
            var header = new byte[4];
            header[0] = (byte)(length & 0xFF);
            header[1] = (byte)((length >> 8) & 0xFF);
            header[2] = (byte)((length >> 16) & 0xFF);
            header[3] = (byte)((length >> 24) & 0xFF);

            try
            {
                // The header and body are written under one per-peer lock. Otherwise concurrent
                // senders could interleave bytes and corrupt the framing.
                lock (peer.WriteLock)
                {
                    peer.Stream.Write(header, 0, 4);
                    if (length > 0)
                        peer.Stream.Write(data, 0, length);
                }
            }
            catch
            {
                // A write failure drops the peer here, on the sender's thread. The reader thread's
                // own DropPeer then finds it already removed and emits nothing.
                DropPeer(peer);
            }
        }

        private void DropPeer(Peer peer)
        {
            bool wasRegistered;
            lock (_peersLock) wasRegistered = _peers.Remove(peer.Id);
            ClosePeerSocket(peer);
            // False if a concurrent call already dropped it — emit the event once, not twice.
            if (wasRegistered)
                EnqueueEvent(new ConnectionInfo(peer.Id, ConnectionState.Disconnected));
        }

        private static void ClosePeerSocket(Peer peer)
        {
            // Alive is cleared before the close, so a reader that wakes up later leaves its loop
            // instead of reading from a disposed stream.
            peer.Alive = false;
            try { peer.Stream?.Close(); } catch { }
            try { peer.Client?.Close(); } catch { }
        }

        private Peer[] SnapshotPeers()
        {
            lock (_peersLock)
            {
                var snapshot = new Peer[_peers.Count];
                _peers.Values.CopyTo(snapshot, 0);
                return snapshot;
            }
        }

        private void EnqueueInbound(NetworkMessage msg)
        {
            lock (_inboundLock) _inbound.Enqueue(msg);
        }

        private void EnqueueEvent(ConnectionInfo info)
        {
            lock (_eventsLock) _events.Enqueue(info);
        }

        private sealed class Peer
        {
            public int Id;
            public TcpClient Client;
            public NetworkStream Stream;
            public Thread Reader;
            public readonly object WriteLock = new object();
            public volatile bool Alive = true;
        }
    }
}
