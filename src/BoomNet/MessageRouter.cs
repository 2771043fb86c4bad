using System;
using System.Collections.Generic;

namespace BoomNet;

/// <summary>
/// Typed message dispatch over an <see cref="ITransport"/>. The transport hands us opaque bytes;
/// the router owns "which struct are these" — a one-byte id prefix written and read here, so the
/// wire format lives in one place instead of in every subsystem.
///
/// The router also owns the handshake: it's asymmetric (the host has to decide whether to accept
/// a client's Hello) and it's the same for every game that will ever use this layer, so it lives
/// here rather than being rebuilt per-subsystem.
/// </summary>
public sealed class MessageRouter
{
    /// <summary>Wire ids are one byte; this caps registrations at 256 message types.</summary>
    private const int MaxMessageTypes = 256;

    private readonly ITransport _transport;
    private readonly int _protocolVersion;
    /// <summary>
    /// Indexed straight by the wire byte, so every possible id has a slot and the lookup never goes
    /// out of range.
    /// </summary>
    private readonly Registration?[] _byId = new Registration[MaxMessageTypes];
    private readonly Dictionary<Type, Registration> _byType = new();
    private readonly HashSet<int> _ready = new();
    /// <summary>
    /// One writer shared by every send, so Send and Broadcast must not run at the same time from
    /// different threads.
    /// </summary>
    private readonly PacketWriter _scratch = new(512);

    public MessageRouter(ITransport transport, int protocolVersion)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _protocolVersion = protocolVersion;

        _transport.ConnectionChanged += OnConnectionChanged;

        // Ids 0 to 2 are taken by the handshake; game messages must register other ids.
        Register<Hello>(0, Channel.Control);
        Register<Welcome>(1, Channel.Control);
        Register<Reject>(2, Channel.Control);

        On<Hello>(OnHello);
        On<Welcome>(OnWelcome);
        On<Reject>(OnReject);
    }

    /// <summary>Host side only: a validated client just became usable.</summary>
    public event Action<int>? PeerReady;

    /// <summary>A peer's transport dropped or timed out.</summary>
    public event Action<int>? PeerLeft;

    /// <summary>Client side only: the host refused us, with the reason to show the player.</summary>
    public event Action<int, string>? PeerRejected;

    /// <summary>Fires as soon as bytes arrive from a connection — including its Hello, before
    /// any version check.</summary>
    public event Action<int>? MessageReceived;

    public bool IsHost => _transport.IsHost;

    public void Register<T>(byte id, Channel channel) where T : class, IMessage, new()
    {
        // Duplicate ids or types throw at setup time rather than silently sending one message type
        // as another.
        if (_byId[id] != null)
        {
            throw new InvalidOperationException($"Message id {id} is already registered.");
        }
        if (_byType.ContainsKey(typeof(T)))
        {
            throw new InvalidOperationException($"Message type {typeof(T).Name} is already registered.");
        }

        Registration registration = new()
        {
            Id = id,
            Channel = channel,
            Factory = static () => new T(),
        };
        _byId[id] = registration;
        _byType[typeof(T)] = registration;
    }

    public void On<T>(Action<int, T> handler) where T : class, IMessage
    {
        // Handlers pile up per type in the order they were added; there is no way to remove one.
        Lookup(typeof(T)).Handlers.Add((connectionId, message) => handler(connectionId, (T)message));
    }

    public void Send<T>(int connectionId, T message) where T : class, IMessage
    {
        Registration registration = Lookup(typeof(T));
        _scratch.Reset();
        _scratch.WriteByte(registration.Id);
        message.Write(_scratch);
        // The transport gets the shared buffer plus a length, so it must copy or send before the
        // next Send reuses the buffer.
        _transport.Send(connectionId, _scratch.Buffer, _scratch.Length, Channels.ModeOf(registration.Channel));
    }

    public void Broadcast<T>(T message) where T : class, IMessage
    {
        Registration registration = Lookup(typeof(T));
        _scratch.Reset();
        _scratch.WriteByte(registration.Id);
        message.Write(_scratch);
        _transport.Broadcast(_scratch.Buffer, _scratch.Length, Channels.ModeOf(registration.Channel));
    }

    /// <summary>True once a peer has passed the handshake.</summary>
    public bool IsReady(int connectionId) => _ready.Contains(connectionId);

    /// <summary>Pump the transport and dispatch everything that arrived, in order.</summary>
    public void Tick()
    {
        _transport.Poll();
        IReadOnlyList<NetworkMessage> messages = _transport.Receive();
        for (int i = 0; i < messages.Count; i++)
        {
            NetworkMessage message = messages[i];
            // Fires before parsing, so even an undecodable packet still counts as traffic from
            // that peer.
            MessageReceived?.Invoke(message.ConnectionId);
            // A malformed or unknown packet from one peer must not be able to take the whole
            // session down — the same bad state arriving 60 times a second would otherwise
            // disconnect everyone, not just its sender.
            try
            {
                // Messages from peers that have not passed the handshake are still dispatched;
                // IsReady is for callers to check.
                Dispatch(message.ConnectionId, message.Data, message.Length);
            }
            catch (Exception)
            {
                // Swallowed deliberately; see above.
            }
        }
    }

    private void Dispatch(int connectionId, byte[] data, int length)
    {
        PacketReader reader = new(data, length);
        // An empty packet throws here and is swallowed by Tick.
        byte id = reader.ReadByte();
        Registration? registration = _byId[id];
        if (registration == null)
        {
            // Unknown id: a peer running a newer build than us. Dropped, not fatal.
            return;
        }

        IMessage message = registration.Factory();
        message.Read(reader);
        for (int i = 0; i < registration.Handlers.Count; i++)
        {
            registration.Handlers[i](connectionId, message);
        }
    }

    private void OnConnectionChanged(ConnectionInfo info)
    {
        switch (info.State)
        {
            case ConnectionState.Connected:
            {
                // Clients open the conversation by announcing a version. The host waits to be
                // spoken to — it has nothing to say to a peer that hasn't introduced itself.
                if (!_transport.IsHost)
                {
                    // Sent on the client's own connection event, so the Hello is the first message
                    // the host gets from it.
                    Send(info.ConnectionId, new Hello { ProtocolVersion = _protocolVersion });
                }
                break;
            }
            case ConnectionState.Failed:
            case ConnectionState.Disconnected:
            {
                _ready.Remove(info.ConnectionId);
                // Raised for any peer that drops, ready or not.
                PeerLeft?.Invoke(info.ConnectionId);
                break;
            }
        }
    }

    private void OnHello(int connectionId, Hello hello)
    {
        if (!_transport.IsHost)
        {
            // A host never initiates, so a Hello arriving here is a confused peer — ignore it
            // rather than letting it flip our own ready state.
            return;
        }

        if (hello.ProtocolVersion != _protocolVersion)
        {
            // The Reject is sent before the disconnect so it has a chance to reach the client
            // first.
            Send(connectionId, new Reject
            {
                Reason = $"Protocol mismatch: host v{_protocolVersion}, client v{hello.ProtocolVersion}",
            });
            // Drop the client rather than pinning a slot for a peer we never want simulated.
            _transport.Disconnect(connectionId);
            return;
        }

        MarkReady(connectionId);
        // Marked ready before the Welcome goes out, so a PeerReady handler can already send to
        // this peer.
        Send(connectionId, new Welcome());
    }

    private void OnWelcome(int connectionId, Welcome welcome)
    {
        if (_transport.IsHost)
        {
            return;
        }
        MarkReady(connectionId);
    }

    private void OnReject(int connectionId, Reject reject)
    {
        if (_transport.IsHost)
        {
            return;
        }
        // A Reason read off the wire is never null, since ReadString always returns a string.
        PeerRejected?.Invoke(connectionId, reject.Reason);
    }

    private void MarkReady(int connectionId)
    {
        // HashSet.Add keeps PeerReady to one firing per connection even if the handshake repeats.
        if (_ready.Add(connectionId))
        {
            PeerReady?.Invoke(connectionId);
        }
    }

    private Registration Lookup(Type type)
    {
        if (_byType.TryGetValue(type, out Registration registration))
        {
            return registration;
        }
        throw new InvalidOperationException(
            $"Message type {type.Name} is not registered; call Register<{type.Name}>() first.");
    }

    private sealed class Registration
    {
        public byte Id;
        public Channel Channel;
        public Func<IMessage> Factory = null!;
        public readonly List<Action<int, IMessage>> Handlers = new();
    }
}
