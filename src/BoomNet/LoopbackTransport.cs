/*
 * Links two in-process endpoints so session code can run without sockets. CreatePair wires each
 * instance to the other, and sending copies the bytes straight into the peer's inbound queue. Each
 * side must call StartHost or StartClient; once both have started, each gets a Connected event.
 * Events and data only surface when the owner calls Poll and Receive. Every connection id is 0.
 */
using System;
using System.Collections.Generic;

namespace BoomNet;

/// <summary>
/// In-process transport for exercising the session and lockstep code without a real socket.
/// Two instances are created as a linked pair; anything sent by one is delivered to the other on
/// its next <see cref="Receive"/>.
/// </summary>
public sealed class LoopbackTransport : ITransport
{
    /// <summary>
    /// Guards _inbound, _events and _started, which the peer also touches through EnqueueInbound,
    /// EnqueueEvent and PeerStarted.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<NetworkMessage> _inbound = new();
    private readonly Queue<ConnectionInfo> _events = new();
    /// <summary>
    /// Reused by every Receive call, so a returned list is only valid until the next Receive.
    /// </summary>
    private readonly List<NetworkMessage> _drain = new();
    private LoopbackTransport? _peer;
    private bool _started;
    /// <summary>
    /// Set only in Poll, so PeerCount lags queued events until they are polled.
    /// </summary>
    private bool _peerConnected;

    /// <summary>
    /// There is only one peer, so every message and event carries id 0.
    /// </summary>
    private const int PeerConnectionId = 0;

    private LoopbackTransport()
    {
    }

    public event Action<ConnectionInfo>? ConnectionChanged;

    public bool IsHost { get; private set; }

    public int PeerCount => _peerConnected ? 1 : 0;

    /// <summary>
    /// Neither instance is started yet; each side still has to call StartHost or StartClient.
    /// </summary>
    public static (LoopbackTransport Host, LoopbackTransport Client) CreatePair()
    {
        LoopbackTransport host = new();
        LoopbackTransport client = new();
        host._peer = client;
        client._peer = host;
        return (host, client);
    }

    public void StartHost()
    {
        IsHost = true;
        Start();
    }

    public void StartClient()
    {
        IsHost = false;
        Start();
    }

    private void Start()
    {
        lock (_gate)
        {
            _started = true;
        }
        // Once both sides are started, queue the connection for each of them.
        if (_peer is LoopbackTransport peer && PeerStarted(peer))
        {
            // Only the side that starts second gets here, and it queues Connected for both sides;
            // the side that started first sees no event until then.
            EnqueueEvent(new ConnectionInfo(PeerConnectionId, ConnectionState.Connected));
            peer.EnqueueEvent(new ConnectionInfo(PeerConnectionId, ConnectionState.Connected));
        }
    }

    public void Send(int connectionId, byte[] data, int length, SendMode mode)
    {
        // The connection id and send mode are ignored: delivery always goes to the single peer,
        // immediately and in order.
        DeliverToPeer(data, length);
    }

    public void Broadcast(byte[] data, int length, SendMode mode)
    {
        DeliverToPeer(data, length);
    }

    private void DeliverToPeer(byte[] data, int length)
    {
        LoopbackTransport? peer = _peer;
        // Sends before this side starts, or after it is torn down, are silently dropped.
        if (peer == null || !_started)
        {
            return;
        }

        // Copying lets the caller reuse its buffer right after the call, for example a writer that
        // is Reset for the next packet; only the first length bytes are carried.
        byte[] copy = new byte[length];
        Array.Copy(data, copy, length);
        peer.EnqueueInbound(new NetworkMessage(PeerConnectionId, copy, length));
    }

    public IReadOnlyList<NetworkMessage> Receive()
    {
        _drain.Clear();
        lock (_gate)
        {
            while (_inbound.Count > 0)
            {
                _drain.Add(_inbound.Dequeue());
            }
        }
        return _drain;
    }

    public void Poll()
    {
        while (true)
        {
            ConnectionInfo info;
            lock (_gate)
            {
                if (_events.Count == 0)
                {
                    break;
                }
                info = _events.Dequeue();
                // Connected then Disconnected queued together leave _peerConnected false after one
                // Poll, with both handlers invoked in that order.
                _peerConnected = info.State == ConnectionState.Connected;
            }
            ConnectionChanged?.Invoke(info);
        }
    }

    public void Disconnect(int connectionId)
    {
        // Any connection id tears down this whole side, the same as Stop and Dispose.
        TearDown();
    }

    public string PeerAddress(int connectionId) => "loopback";

    public void Stop()
    {
        TearDown();
    }

    public void Dispose()
    {
        TearDown();
    }

    private void TearDown()
    {
        bool wasStarted;
        lock (_gate)
        {
            // Only the first teardown after a start notifies the peer; repeated Stop, Dispose or
            // Disconnect calls queue nothing more, and a later Start can connect again if the peer
            // is still started.
            wasStarted = _started;
            _started = false;
        }
        if (wasStarted)
        {
            _peer?.EnqueueEvent(new ConnectionInfo(PeerConnectionId, ConnectionState.Disconnected));
        }
    }

    private void EnqueueInbound(NetworkMessage msg)
    {
        lock (_gate)
        {
            _inbound.Enqueue(msg);
        }
    }

    private void EnqueueEvent(ConnectionInfo info)
    {
        lock (_gate)
        {
            _events.Enqueue(info);
        }
    }

    /// <summary>
    /// Reads the other instance's flag under that instance's own lock.
    /// </summary>
    private static bool PeerStarted(LoopbackTransport t)
    {
        lock (t._gate)
        {
            return t._started;
        }
    }
}
