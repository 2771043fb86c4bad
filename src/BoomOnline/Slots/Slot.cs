using BoomNet;

namespace BoomOnline.Slots
{
    // One spawned body as every machine sees it.
    public sealed class Slot
    {
        public const int None = -1;
        /// <summary>
        /// Set as OwnerPeer when the owning peer drops; it is distinct from None and from
        /// Roster.HostPeer (-1).
        /// </summary>
        public const int DisconnectedPeer = -2;

        public int GlobalIndex;
        public SlotType Type;

        public int Character = -1;
        public int Hat = -1;
        public int Team;
        public bool Ready;
        public string Name = "";

        // Not part of the view below' identity: OwnerMachineId is the seat
        // identity across reconnects; Disconnected keeps absent players in the
        // roster.
        public int OwnerMachineId;
        public bool Disconnected;

        public int OwnerPeer;

        public int LocalIndex;

        // Counter stamped at creation; Roster.Reindex's tiebreak.
        public int AddOrder;

        public void WriteView(PacketWriter w)
        {
            // GlobalIndex and Team are sent as single bytes, so values outside 0-255 wrap; a Team
            // of 256 arrives as 0.
            w.WriteByte((byte)GlobalIndex);
            w.WriteByte((byte)Type);
            // Character and Hat go out as full ints so that -1 (none) survives the round trip.
            w.WriteInt(Character);
            w.WriteInt(Hat);
            w.WriteByte((byte)Team);
            w.WriteBool(Ready);
            // A null Name is sent as an empty string.
            w.WriteString(Name ?? "");
            w.WriteInt(OwnerMachineId);
            w.WriteBool(Disconnected);
        }

        public static Slot ReadView(PacketReader r)
        {
            // Fields must be read in exactly the order WriteView writes them.
            return new Slot
            {
                GlobalIndex = r.ReadByte(),
                Type = (SlotType)r.ReadByte(),
                Character = r.ReadInt(),
                Hat = r.ReadInt(),
                Team = r.ReadByte(),
                Ready = r.ReadBool(),
                Name = r.ReadString(),
                OwnerMachineId = r.ReadInt(),
                Disconnected = r.ReadBool(),
            };
        }
    }
}
