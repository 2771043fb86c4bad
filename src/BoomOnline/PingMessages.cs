using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Ping measurement echo: carries a sequence number so the sender can match the reply and measure
    /// the round trip.
    /// </summary>
    public sealed class PingEcho : IMessage
    {
        public byte Seq;

        public void Write(PacketWriter writer) => writer.WriteByte(Seq);
        public void Read(PacketReader reader) => Seq = reader.ReadByte();
    }

    /// <summary>
    /// The host's room-wide ping table: one entry per machine, with its round-trip time in milliseconds.
    /// </summary>
    public sealed class PingReport : IMessage
    {
        public int[] MachineIds = Array.Empty<int>();
        public ushort[] RttMs = Array.Empty<ushort>();

        public void Write(PacketWriter writer)
        {
            // The count goes out as one byte, so the table holds at most 255 entries; more would
            // wrap the count and desync the reader. RttMs must be at least as long as MachineIds.
            writer.WriteByte((byte)MachineIds.Length);
            for (int i = 0; i < MachineIds.Length; i++)
            {
                writer.WriteInt(MachineIds[i]);
                writer.WriteUShort(RttMs[i]);
            }
        }

        public void Read(PacketReader reader)
        {
            // The count is read first and both arrays are sized from it, matching the order Write
            // puts each pair out in.
            int count = reader.ReadByte();
            MachineIds = new int[count];
            RttMs = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                MachineIds[i] = reader.ReadInt();
                RttMs[i] = reader.ReadUShort();
            }
        }
    }
}
