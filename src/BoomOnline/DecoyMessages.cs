/*
 * Serializes decoy data. DecoyNetState is a per-decoy record that DecoySnapshot embeds after a
 * send time and a one-byte count, while the other three messages carry an owner byte, with
 * DecoySpawned adding a position. Each Write has a Read that takes the same fields in the same
 * order.
 */
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Decoy sync: the host authors decoy spawns and broadcasts a snapshot of every live decoy
    /// for proxies on every client.
    /// </summary>
    internal struct DecoyNetState
    {
        public byte Owner;
        public float PosX;
        public float PosY;
        public float Rot;
        public float VelX;
        public float VelY;
        public byte Flags;

        /// <summary>
        /// A single-bit value inside Flags, so it can be combined with other bits in the same byte;
        /// decoy flags use 8, while DiscNetState defines its own teleport bit as 16.
        /// </summary>
        internal const byte TeleportedFlag = 8;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Owner);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteFloat(Rot);
            w.WriteFloat(VelX);
            w.WriteFloat(VelY);
            w.WriteByte(Flags);
        }

        /// <summary>
        /// Static and returning a new value because the record is a struct; object initializers run
        /// in text order, so the reads follow Write's order.
        /// </summary>
        public static DecoyNetState Read(PacketReader r)
        {
            return new DecoyNetState
            {
                Owner = r.ReadByte(),
                PosX = r.ReadFloat(),
                PosY = r.ReadFloat(),
                Rot = r.ReadFloat(),
                VelX = r.ReadFloat(),
                VelY = r.ReadFloat(),
                Flags = r.ReadByte(),
            };
        }
    }

    public sealed class DecoySpawnRequest : IMessage
    {
        internal byte Owner;
        public void Write(PacketWriter w) { w.WriteByte(Owner); }
        public void Read(PacketReader r) { Owner = r.ReadByte(); }
    }

    public sealed class DecoySpawned : IMessage
    {
        internal byte Owner;
        internal float PosX;
        internal float PosY;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Owner);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
        }

        public void Read(PacketReader r)
        {
            Owner = r.ReadByte();
            PosX = r.ReadFloat();
            PosY = r.ReadFloat();
        }
    }

    public sealed class DecoySnapshot : IMessage
    {
        internal float SendTime;
        internal DecoyNetState[] Decoys = System.Array.Empty<DecoyNetState>();

        public void Write(PacketWriter w)
        {
            w.WriteFloat(SendTime);
            // The count is a byte, so one snapshot carries 0 to 255 decoys.
            w.WriteByte((byte)Decoys.Length);
            for (var i = 0; i < Decoys.Length; i++) Decoys[i].Write(w);
        }

        public void Read(PacketReader r)
        {
            SendTime = r.ReadFloat();
            // Read allocates exactly count entries, and a zero count yields an empty array, never
            // null.
            var count = r.ReadByte();
            Decoys = new DecoyNetState[count];
            for (var i = 0; i < count; i++) Decoys[i] = DecoyNetState.Read(r);
        }
    }

    public sealed class DecoyDespawned : IMessage
    {
        internal byte Owner;
        public void Write(PacketWriter w) { w.WriteByte(Owner); }
        public void Read(PacketReader r) { Owner = r.ReadByte(); }
    }
}
