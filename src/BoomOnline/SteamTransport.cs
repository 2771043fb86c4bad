/*
 * Carries game packets over Steam peer-to-peer sessions on channel 0, as either host or client
 * depending on which constructor ran. On the host, each remote Steam ID gets an int connection id
 * when its session request arrives or when its first packet comes in, and _peers and
 * _steamIdToConn are always changed together. The client reports every packet as coming from id 0.
 * StartHost or StartClient must run before Poll, since they register the callbacks that
 * SteamAPI.RunCallbacks inside Poll dispatches. ConnectionChanged fires synchronously from the
 * call that causes the change.
 */
using System;
using System.Collections.Generic;
using BoomNet;
using Steamworks;

namespace BoomOnline
{
    /// <summary>
    /// <see cref="ITransport"/> implementation over Steam peer-to-peer
    /// networking (Steamworks P2P). The host listens for session requests
    /// and gets a numeric connection id per accepted peer; the client
    /// connects to the single host.
    /// </summary>
    public sealed class SteamTransport : ITransport, IDisposable
    {
        private const int P2PChannel = 0;
        /// <summary>
        /// This is the id the client uses for its single host; host-side ids start at 1, so they
        /// never equal it.
        /// </summary>
        private const int HostConnectionId = 0;

        private static readonly byte[] Empty = new byte[0];

        private readonly bool _isClientConfig;
        private readonly CSteamID _hostSteamId;

        // connectionId -> remote steamId (host), plus id allocators.
        private readonly Dictionary<int, CSteamID> _peers = new Dictionary<int, CSteamID>();
        /// <summary>
        /// Inverse of _peers, keyed by the raw 64-bit Steam ID, so incoming packets and callbacks
        /// find a connection id without scanning.
        /// </summary>
        private readonly Dictionary<ulong, int> _steamIdToConn = new Dictionary<ulong, int>();
        private int _nextConnectionId = 1; // 0 reserved for the host id on the client side.

        private readonly List<NetworkMessage> _received = new List<NetworkMessage>();

        private Callback<P2PSessionRequest_t> _sessionRequestCb;
        private Callback<P2PSessionConnectFail_t> _sessionFailCb;

        private bool _clientConnectPending;
        private bool _clientConnected;
        private bool _started;
        private bool _disposed;

        public event Action<ConnectionInfo> ConnectionChanged;

        public bool IsHost { get { return !_isClientConfig; } }
        /// <summary>Number of connected peers (host) or 1 when the client is connected.</summary>
        public int PeerCount
        {
            // The client counts as one peer once the first Poll after StartClient has run, whether
            // or not the host has answered.
            get { return IsHost ? _peers.Count : (_clientConnected ? 1 : 0); }
        }

        /// <summary>Host-side transport — awaits client connections.</summary>
        public SteamTransport()
        {
            _isClientConfig = false;
            _hostSteamId = CSteamID.Nil;
        }

        /// <summary>Client-side transport — connects to the given host steamId. StartClient() initiates the connection.</summary>
        public SteamTransport(ulong hostSteamId)
        {
            _isClientConfig = true;
            _hostSteamId = new CSteamID(hostSteamId);
        }

        public void StartHost()
        {
            if (_isClientConfig)
                throw new InvalidOperationException("Transport was configured as a client; call StartClient().");

            _started = true;
            RegisterCallbacks();
            // Lets Steam route the session through its relay servers when a direct connection
            // can't be made.
            SteamNetworking.AllowP2PPacketRelay(true);
        }

        public void StartClient()
        {
            if (!_isClientConfig)
                throw new InvalidOperationException("Transport was configured as a host; call StartHost().");

            _started = true;
            RegisterCallbacks();
            SteamNetworking.AllowP2PPacketRelay(true);

            // Steam P2P has no explicit "connect" — first packet to the peer
            // triggers session setup. Mark pending until the first Poll
            // so the consumer sees Connecting-then-Connected pacing.
            _clientConnectPending = true;
        }

        public void Send(int connectionId, byte[] data, int length, SendMode mode)
        {
            CSteamID remote;
            if (IsHost)
            {
                // An unknown or already disconnected id drops the packet silently; a client
                // ignores connectionId and always sends to its host.
                if (!_peers.TryGetValue(connectionId, out remote)) return;
            }
            else
            {
                remote = _hostSteamId;
            }
            SteamNetworking.SendP2PPacket(remote, data, (uint)length, ToFlag(mode), P2PChannel);
        }

        public void Broadcast(byte[] data, int length, SendMode mode)
        {
            var flag = ToFlag(mode);
            if (IsHost)
            {
                foreach (var kvp in _peers)
                    SteamNetworking.SendP2PPacket(kvp.Value, data, (uint)length, flag, P2PChannel);
            }
            else
            {
                SteamNetworking.SendP2PPacket(_hostSteamId, data, (uint)length, flag, P2PChannel);
            }
        }

        public IReadOnlyList<NetworkMessage> Receive()
        {
            // The same list is returned on every call and cleared at the start of the next, so
            // callers must finish with it before calling Receive again.
            _received.Clear();
            uint size;
            // Drains each packet already queued on the channel. No callbacks run here, so session
            // requests and failures are only handled during Poll.
            while (SteamNetworking.IsP2PPacketAvailable(out size, P2PChannel))
            {
                var buf = new byte[size];
                uint read;
                CSteamID remote;
                if (!SteamNetworking.ReadP2PPacket(buf, size, out read, out remote, P2PChannel))
                    break;
                if (read == 0) continue;

                if ((int)read != buf.Length)
                {
                    // Steam read a different number of bytes than it reported; trim.
                    Array.Resize(ref buf, (int)read);
                }

                int conn;
                if (IsHost)
                {
                    // A packet from an unknown Steam ID registers its sender here, which raises
                    // Connected before the message is added to the list.
                    if (!_steamIdToConn.TryGetValue(remote.m_SteamID, out conn))
                        conn = RegisterPeer(remote);
                }
                else
                {
                    conn = HostConnectionId;
                }
                _received.Add(new NetworkMessage(conn, buf, (int)read));
            }
            return _received;
        }

        public void Poll()
        {
            SteamAPI.RunCallbacks();
            // Happens only on the client, and only once: the flag set by StartClient turns into
            // Connected for id 0 without waiting for any reply from the host.
            if (_clientConnectPending)
            {
                _clientConnectPending = false;
                _clientConnected = true;
                RaiseConnection(HostConnectionId, ConnectionState.Connected);
            }
        }

        public void Disconnect(int connectionId)
        {
            if (IsHost)
            {
                CSteamID steamId;
                // Closes the session, removes the peer from both maps and raises Disconnected,
                // while unknown ids do nothing. If the same Steam ID sends again, Receive
                // registers it under a new id.
                if (_peers.TryGetValue(connectionId, out steamId))
                {
                    SteamNetworking.CloseP2PSessionWithUser(steamId);
                    _peers.Remove(connectionId);
                    _steamIdToConn.Remove(steamId.m_SteamID);
                    RaiseConnection(connectionId, ConnectionState.Disconnected);
                }
            }
            else if (_clientConnected)
            {
                // A client can only drop its host, and only while it is marked connected;
                // connectionId is ignored.
                SteamNetworking.CloseP2PSessionWithUser(_hostSteamId);
                _clientConnected = false;
                RaiseConnection(HostConnectionId, ConnectionState.Disconnected);
            }
        }

        public string PeerAddress(int connectionId)
        {
            if (IsHost)
            {
                CSteamID steamId;
                if (!_peers.TryGetValue(connectionId, out steamId)) return null;
                // The address is the decimal Steam ID after a steam: prefix. Null means an unknown
                // id on the host, or no connection on the client.
                return "steam:" + steamId.m_SteamID;
            }
            return _clientConnected ? "steam:" + _hostSteamId.m_SteamID : null;
        }

        public void Stop()
        {
            // Only the first Stop after a start does anything, so repeated calls and Dispose fall
            // through here. Sessions are closed and the maps cleared without raising
            // ConnectionChanged.
            if (!_started) return;
            _started = false;

            if (IsHost)
            {
                foreach (var kvp in _peers)
                    SteamNetworking.CloseP2PSessionWithUser(kvp.Value);
                _peers.Clear();
                _steamIdToConn.Clear();
            }
            else if (_clientConnected)
            {
                SteamNetworking.CloseP2PSessionWithUser(_hostSteamId);
                _clientConnected = false;
            }

            if (_sessionRequestCb != null) { _sessionRequestCb.Dispose(); _sessionRequestCb = null; }
            if (_sessionFailCb != null) { _sessionFailCb.Dispose(); _sessionFailCb = null; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        // --- internals ------------------------------------------------------

        private void RegisterCallbacks()
        {
            // Disposes the callbacks from an earlier start first, so starting again leaves just
            // one handler of each kind registered.
            if (_sessionRequestCb != null) _sessionRequestCb.Dispose();
            if (_sessionFailCb != null) _sessionFailCb.Dispose();
            _sessionRequestCb = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
            _sessionFailCb = Callback<P2PSessionConnectFail_t>.Create(OnSessionFail);
        }

        private void OnSessionRequest(P2PSessionRequest_t request)
        {
            var remote = request.m_steamIDRemote;
            // Every incoming session request is accepted, in host and client mode alike. The host
            // also assigns a connection id at this point, so the peer counts as connected before
            // its first packet arrives.
            SteamNetworking.AcceptP2PSessionWithUser(remote);
            if (IsHost && !_steamIdToConn.ContainsKey(remote.m_SteamID))
                RegisterPeer(remote);
        }

        private void OnSessionFail(P2PSessionConnectFail_t fail)
        {
            var remote = fail.m_steamIDRemote;
            int conn;
            // On the host, a failure for a known peer removes it from both maps and raises Failed
            // without closing the session. Failures from unmapped Steam IDs are ignored.
            if (IsHost && _steamIdToConn.TryGetValue(remote.m_SteamID, out conn))
            {
                _peers.Remove(conn);
                _steamIdToConn.Remove(remote.m_SteamID);
                RaiseConnection(conn, ConnectionState.Failed);
            }
            else if (!IsHost && remote.m_SteamID == _hostSteamId.m_SteamID)
            {
                // The client reacts only when the failing ID is its host, and clearing the flag
                // drops PeerCount to 0.
                _clientConnected = false;
                RaiseConnection(HostConnectionId, ConnectionState.Failed);
            }
        }

        private int RegisterPeer(CSteamID who)
        {
            // Ids only grow and are never reused: peers joining in turn get 1 and then 2, and if 1
            // leaves, the next newcomer gets 3.
            var connId = _nextConnectionId++;
            _peers[connId] = who;
            _steamIdToConn[who.m_SteamID] = connId;
            RaiseConnection(connId, ConnectionState.Connected);
            return connId;
        }

        private void RaiseConnection(int connectionId, ConnectionState state)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a NullReferenceException.
            var handler = ConnectionChanged;
            if (handler != null) handler(new ConnectionInfo(connectionId, state));
        }

        private static EP2PSend ToFlag(SendMode mode)
        {
            // Any mode other than Unreliable is sent reliably; Unreliable maps to Steam's no-delay
            // unreliable send.
            return mode != SendMode.Unreliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliableNoDelay;
        }
    }
}
