using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BoomNet;

/// <summary>
/// Transport decorator that fakes a bad link: adds a fixed delay plus random jitter to everything
/// it receives, optionally dropping unreliable datagrams on send.
///
/// LAN play across two boxes rarely exceeds a millisecond of latency, which means almost every
/// dropped-input and reordering path would go unexercised until players hit it on real links.
/// Wrap the real transport in this to see what delay, jitter and loss actually feel like.
///
/// Reorder-safe: releases are clamped to never come out before the previous one, so jitter shows
/// up as variable packet lag rather than as datagram reordering.
/// </summary>
public sealed class SimulatedLatencyTransport : ITransport
{
    private readonly ITransport _inner;
    private readonly Queue<Pending> _delayed = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Random _rng = new();
    private double _lastReleaseMs;

    public SimulatedLatencyTransport(ITransport inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // Connection events pass straight through with no delay; only received data is held back.
        _inner.ConnectionChanged += info => ConnectionChanged?.Invoke(info);
    }

    public bool IsHost => _inner.IsHost;

    public int PeerCount => _inner.PeerCount;

    /// <summary>One-way delay applied to all inbound traffic, in milliseconds.</summary>
    public int OneWayDelayMs { get; set; }

    /// <summary>Extra random delay, uniform in [0, JitterMs], added on top.</summary>
    public int JitterMs { get; set; }

    /// <summary>0-100. Only ever applied to unreliable datagrams.</summary>
    public int LossPercent { get; set; }

    public event Action<ConnectionInfo>? ConnectionChanged;

    public void StartHost() => _inner.StartHost();

    public void StartClient() => _inner.StartClient();

    public void Send(int connectionId, byte[] data, int length, SendMode mode)
    {
        if (Drops(mode))
        {
            return;
        }
        _inner.Send(connectionId, data, length, mode);
    }

    public void Broadcast(byte[] data, int length, SendMode mode)
    {
        if (Drops(mode))
        {
            return;
        }
        _inner.Broadcast(data, length, mode);
    }

    private bool Drops(SendMode mode)
    {
        // Reliable sends are never dropped, since the real link would retransmit them anyway.
        return mode == SendMode.Unreliable && LossPercent > 0 && _rng.Next(100) < LossPercent;
    }

    public void Poll()
    {
        _inner.Poll();
    }

    public void Disconnect(int connectionId)
    {
        _inner.Disconnect(connectionId);
    }

    public string PeerAddress(int connectionId)
    {
        return _inner.PeerAddress(connectionId);
    }

    public void Stop()
    {
        _inner.Stop();
    }

    public void Dispose()
    {
        _inner.Dispose();
    }

    public IReadOnlyList<NetworkMessage> Receive()
    {
        IReadOnlyList<NetworkMessage> arrived = _inner.Receive();
        // With no delay configured and nothing held, packets pass straight through without a clock
        // read or allocation.
        if (_delayed.Count == 0 && OneWayDelayMs == 0 && JitterMs == 0)
        {
            return arrived;
        }

        double now = _clock.Elapsed.TotalMilliseconds;
        for (int i = 0; i < arrived.Count; i++)
        {
            // With a delay of 50 and jitter of 20, a packet arriving at t=1000 is released
            // somewhere in [1050, 1070] ms.
            double release = now + OneWayDelayMs + (JitterMs > 0 ? _rng.NextDouble() * JitterMs : 0d);
            // Never release out of order — see the type-level note.
            if (release < _lastReleaseMs)
            {
                // If the earlier packet is due at 1068 and this one draws 1055, it waits until
                // 1068, keeping arrival order.
                release = _lastReleaseMs;
            }
            _lastReleaseMs = release;
            _delayed.Enqueue(new Pending(release, arrived[i]));
        }

        List<NetworkMessage>? ready = null;
        // Release times never decrease along the queue, so stopping at the first packet that is
        // not yet due cannot skip a due one.
        while (_delayed.Count > 0 && _delayed.Peek().ReleaseMs <= now)
        {
            (ready ??= new()).Add(_delayed.Dequeue().Message);
        }
        // A fresh list is built per call, unlike the loopback's reused list, so callers may hold
        // on to the result.
        return ready ?? (IReadOnlyList<NetworkMessage>)Array.Empty<NetworkMessage>();
    }

    private readonly struct Pending
    {
        public readonly double ReleaseMs;
        public readonly NetworkMessage Message;

        public Pending(double releaseMs, NetworkMessage message)
        {
            ReleaseMs = releaseMs;
            Message = message;
        }
    }
}
