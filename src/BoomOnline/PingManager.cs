using BoomNet;

namespace BoomOnline
{
    /// <summary>Keepalive message with a sequence number.</summary>
    public sealed class Heartbeat : IMessage
    {
        public uint Sequence;

        /// <summary>
        /// Four bytes per sequence, so the counter wraps only after about four billion beats.
        /// </summary>
        public void Write(PacketWriter writer) => writer.WriteUInt(Sequence);
        public void Read(PacketReader reader) => Sequence = reader.ReadUInt();
    }

    /// <summary>
    /// Ping probe carrying a sequence byte.
    /// </summary>
    public sealed class PingProbe : IMessage
    {
        /// <summary>
        /// One byte, so the sequence wraps after 255 back to 0; matching replies has to allow for
        /// that.
        /// </summary>
        public byte Seq;

        public void Write(PacketWriter writer) => writer.WriteByte(Seq);
        public void Read(PacketReader reader) => Seq = reader.ReadByte();
    }
}
