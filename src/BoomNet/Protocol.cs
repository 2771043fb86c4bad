/*
 * Declares the networking layer's shared contract: the protocol version, reserved message ids,
 * send modes, channels, connection states, message structs and the ITransport interface that
 * TcpTransport implements. A caller starts a transport as host or client, then repeatedly calls
 * Poll to raise ConnectionChanged and Receive to drain inbound messages.
 */
using System;
using System.Collections.Generic;

namespace BoomNet
{
    public static class Protocol
    {
        public const int Version = 66;
    }

    public static class ReservedMessageId
    {
        public const byte Hello = 0;
        public const byte Welcome = 1;
        public const byte Reject = 2;
        /// <summary>
        /// Lowest id for application messages; ids below 16 stay reserved for the transport
        /// handshake, and BoomOnline's Heartbeat uses exactly this value.
        /// </summary>
        public const byte AppBase = 16;
    }

    public enum SendMode
    {
        Reliable = 0,
        Unreliable = 1,
    }

    public enum Channel : byte
    {
        Control = 0,
        Events = 1,
        Input = 2,
        State = 3,
    }

    public enum ConnectionState
    {
        Connected = 0,
        Disconnected = 1,
        Failed = 2,
    }

    public readonly struct ConnectionInfo
    {
        public readonly int ConnectionId;
        public readonly ConnectionState State;

        public ConnectionInfo(int connectionId, ConnectionState state)
        {
            ConnectionId = connectionId;
            State = state;
        }
    }

    public readonly struct NetworkMessage
    {
        public readonly int ConnectionId;
        public readonly byte[] Data;
        /// <summary>
        /// Count of valid bytes in Data, starting at index 0.
        /// </summary>
        public readonly int Length;

        public NetworkMessage(int connectionId, byte[] data, int length)
        {
            ConnectionId = connectionId;
            Data = data;
            Length = length;
        }
    }

    public interface IMessage
    {
        void Write(PacketWriter writer);
        void Read(PacketReader reader);
    }

    public interface ITransport : IDisposable
    {
        bool IsHost { get; }
        int PeerCount { get; }

        event Action<ConnectionInfo> ConnectionChanged;

        void StartHost();
        void StartClient();
        void Send(int connectionId, byte[] data, int length, SendMode mode);
        void Broadcast(byte[] data, int length, SendMode mode);
        /// <summary>
        /// TcpTransport returns the same internal list every time and clears it on the next call,
        /// so copy any message that must outlive that call.
        /// </summary>
        IReadOnlyList<NetworkMessage> Receive();
        void Poll();
        void Disconnect(int connectionId);
        string PeerAddress(int connectionId);
        void Stop();
    }
}
