/*
 * Wire formats for the host-to-client disc messages: position and state snapshots, despawns, HUD
 * counts, impact and bounce effects, burst effects and teleports. Each class writes its fields in
 * a fixed order, and its Read consumes the same fields in the same order. Lists travel as a single
 * count byte followed by that many entries. Any change to a Write must be matched in the paired
 * Read, or every later field in the packet will decode wrong.
 */
namespace BoomOnline
{
    /// <summary>
    /// Host→client periodic snapshot of every root disc.
    /// </summary>
    public sealed class DiscSnapshot : BoomNet.IMessage
    {
        /// <summary>
        /// Starts as an empty array so Write can run before any discs are assigned. It then sends a
        /// count of 0 and no entries.
        /// </summary>
        internal DiscNetState[] Discs = System.Array.Empty<DiscNetState>();
        internal float SendTime;

        public void Write(BoomNet.PacketWriter w)
        {
            // The layout is SendTime, then the count byte, then each disc's own encoding. Read
            // relies on this exact order.
            w.WriteFloat(SendTime);
            w.WriteByte((byte)Discs.Length);
            for (int i = 0; i < Discs.Length; i++) Discs[i].Write(w);
        }
        public void Read(BoomNet.PacketReader r)
        {
            SendTime = r.ReadFloat();
            int n = r.ReadByte();
            // Read allocates a new array of exactly the received count instead of reusing the old
            // one. A count of 0 yields an empty array.
            Discs = new DiscNetState[n];
            for (int i = 0; i < n; i++) Discs[i] = DiscNetState.Read(r);
        }
    }

    /// <summary>Host→client: authoritative removal of a replicated disc.</summary>
    public sealed class DiscDespawned : BoomNet.IMessage
    {
        internal ushort NetId;
        /// <summary>
        /// The id is sent as a two-byte unsigned value, matching the ushort read back.
        /// </summary>
        public void Write(BoomNet.PacketWriter w) { w.WriteUShort(NetId); }
        public void Read(BoomNet.PacketReader r)  { NetId = r.ReadUShort(); }
    }
    /// <summary>Host→client: disc count for the HUD.</summary>
    public sealed class DiscCount : BoomNet.IMessage
    {
        internal byte Player, Count;
        public void Write(BoomNet.PacketWriter w) { w.WriteByte(Player); w.WriteByte(Count); }
        public void Read(BoomNet.PacketReader r)  { Player = r.ReadByte(); Count = r.ReadByte(); }
    }

    /// <summary>
    /// Host→client: a disc impact.
    /// </summary>
    public sealed class DiscImpact : BoomNet.IMessage
    {
        /// <summary>
        /// The eight floats go position, normal, colour, then velocity. Read must keep this same
        /// sequence.
        /// </summary>
        internal float PosX, PosY, NmX, NmY, ColR, ColG, ColB, Vel;
        public void Write(BoomNet.PacketWriter w)
        {
            w.WriteFloat(PosX); w.WriteFloat(PosY); w.WriteFloat(NmX); w.WriteFloat(NmY);
            w.WriteFloat(ColR); w.WriteFloat(ColG); w.WriteFloat(ColB); w.WriteFloat(Vel);
        }
        public void Read(BoomNet.PacketReader r)
        {
            PosX = r.ReadFloat(); PosY = r.ReadFloat(); NmX = r.ReadFloat(); NmY = r.ReadFloat();
            ColR = r.ReadFloat(); ColG = r.ReadFloat(); ColB = r.ReadFloat(); Vel = r.ReadFloat();
        }
    }

    /// <summary>
    /// Host→client: disc surface bounce with its intensity and surface material.
    /// </summary>
    public sealed class DiscBounce : BoomNet.IMessage
    {
        /// <summary>
        /// The layout matches DiscImpact except that Intensity comes before Vel, and Material
        /// follows last as one byte.
        /// </summary>
        internal float PosX, PosY, NmX, NmY, ColR, ColG, ColB, Intensity, Vel;
        internal byte Material;
        public void Write(BoomNet.PacketWriter w)
        {
            w.WriteFloat(PosX); w.WriteFloat(PosY); w.WriteFloat(NmX); w.WriteFloat(NmY);
            w.WriteFloat(ColR); w.WriteFloat(ColG); w.WriteFloat(ColB); w.WriteFloat(Intensity);
            w.WriteFloat(Vel); w.WriteByte(Material);
        }
        public void Read(BoomNet.PacketReader r)
        {
            PosX = r.ReadFloat(); PosY = r.ReadFloat(); NmX = r.ReadFloat(); NmY = r.ReadFloat();
            ColR = r.ReadFloat(); ColG = r.ReadFloat(); ColB = r.ReadFloat(); Intensity = r.ReadFloat();
            Vel = r.ReadFloat(); Material = r.ReadByte();
        }
    }

    /// <summary>Host→client: Multi-Disc burst-FX spawn at a throw point.</summary>
    public sealed class MultiBurstFx : BoomNet.IMessage
    {
        internal float PosX, PosY;
        public void Write(BoomNet.PacketWriter w) { w.WriteFloat(PosX); w.WriteFloat(PosY); }
        public void Read(BoomNet.PacketReader r)  { PosX = r.ReadFloat(); PosY = r.ReadFloat(); }
    }

    /// <summary>Host→client: a disc teleports to a landing point.</summary>
    public sealed class TeleportDisc : BoomNet.IMessage
    {
        internal byte Owner;
        internal ushort DiscNetId;
        internal float LandX, LandY;
        public void Write(BoomNet.PacketWriter w)
        {
            // The layout is an owner byte, a ushort disc id, then the landing X and Y floats,
            // mirrored exactly by Read.
            w.WriteByte(Owner); w.WriteUShort(DiscNetId); w.WriteFloat(LandX); w.WriteFloat(LandY);
        }
        public void Read(BoomNet.PacketReader r)
        {
            Owner = r.ReadByte(); DiscNetId = r.ReadUShort(); LandX = r.ReadFloat(); LandY = r.ReadFloat();
        }
    }
}
