using BoomNet;

namespace BoomOnline
{
    /// <summary>Host kicked or banned this machine.</summary>
    public sealed class Kicked : IMessage
    {
        /// <summary>
        /// Reason values are the wire codes, so existing numbers must not be reassigned; a new
        /// reason needs a new value.
        /// </summary>
        public const byte ReasonKicked = 0;
        public const byte ReasonBanned = 1;
        public const byte ReasonRoomFull = 2;
        public const byte ReasonMatchInProgress = 3;
        public const byte ReasonRoomBusy = 4;
        public byte Reason;

        public void Write(PacketWriter writer) => writer.WriteByte(Reason);
        public void Read(PacketReader reader) => Reason = reader.ReadByte();
    }

    /// <summary>Host closed the room — it no longer exists, so a client may join another.</summary>
    public sealed class RoomClosed : IMessage
    {
        /// <summary>
        /// Carries no payload; the message type alone is the signal.
        /// </summary>
        public void Write(PacketWriter writer) { }
        public void Read(PacketReader reader) { }
    }

    /// <summary>A member is shutting down gracefully (quit / exit game / clean shutdown).</summary>
    public sealed class PeerGoodbye : IMessage
    {
        public void Write(PacketWriter writer) { }
        public void Read(PacketReader reader) { }
    }

    /// <summary>
    /// Host flow-control gate for joins. Open=false stops new clients from joining.
    /// </summary>
    public sealed class RoomFlow : IMessage
    {
        public bool Open;

        public void Write(PacketWriter writer) => writer.WriteBool(Open);
        public void Read(PacketReader reader) => Open = reader.ReadBool();
    }

    /// <summary>
    /// Host -> connecting client handshake: the room code, whether the room is invite only, the host's
    /// Steam lobby and whether the host is looking for players.
    /// </summary>
    public sealed class RoomInfo : IMessage
    {
        public string Code = "";

        /// <summary>
        /// True = the room is invite only: only the host may invite, a room code alone does nothing.
        /// </summary>
        public bool InviteOnly;

        /// <summary>Host's own Steam lobby.</summary>
        public ulong LobbyId;

        /// <summary>True = host is advertising "looking for players".</summary>
        public bool Looking;

        public void Write(PacketWriter writer)
        {
            // A null Code is sent as an empty string so Read always gets a string back.
            writer.WriteString(Code ?? "");
            writer.WriteBool(InviteOnly);
            // The 64-bit lobby id goes out as two 32-bit halves, high first; Read must rebuild
            // them in the same order.
            writer.WriteUInt((uint)(LobbyId >> 32));
            writer.WriteUInt((uint)(LobbyId & 0xFFFFFFFFUL));
            writer.WriteBool(Looking);
        }

        public void Read(PacketReader reader)
        {
            Code = reader.ReadString();
            InviteOnly = reader.ReadBool();
            ulong hi = reader.ReadUInt();
            ulong lo = reader.ReadUInt();
            LobbyId = (hi << 32) | lo;
            Looking = reader.ReadBool();
        }
    }

    /// <summary>
    /// Host -> member direct jump to another room: the target host's Steam identity plus its lobby id.
    /// </summary>
    public sealed class MoveToRoom : IMessage
    {
        public ulong HostSteamId;
        public ulong LobbyId;

        public void Write(PacketWriter writer)
        {
            // Each 64-bit id is split into high then low 32-bit halves, host id before lobby id;
            // Read reassembles in exactly this order.
            writer.WriteUInt((uint)(HostSteamId >> 32));
            writer.WriteUInt((uint)(HostSteamId & 0xFFFFFFFFUL));
            writer.WriteUInt((uint)(LobbyId >> 32));
            writer.WriteUInt((uint)(LobbyId & 0xFFFFFFFFUL));
        }

        public void Read(PacketReader reader)
        {
            ulong hi = reader.ReadUInt();
            ulong lo = reader.ReadUInt();
            HostSteamId = (hi << 32) | lo;
            hi = reader.ReadUInt();
            lo = reader.ReadUInt();
            LobbyId = (hi << 32) | lo;
        }
    }

    /// <summary>
    /// Host -> everyone: show the team picking screen.
    /// </summary>
    public sealed class TeamsShow : IMessage
    {
        public void Write(PacketWriter writer) { }
        public void Read(PacketReader reader) { }
    }

    /// <summary>
    /// Host -> everyone: hide the team picking screen.
    /// </summary>
    public sealed class TeamsHide : IMessage
    {
        public void Write(PacketWriter writer) { }
        public void Read(PacketReader reader) { }
    }
}
