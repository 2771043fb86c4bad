/*
 * Lobby messages for slot requests, index assignments, per-slot settings, slot releases and roster
 * changes. Each type's Read takes the same fields in the same order its Write puts them, so the
 * two must change together or every later field in the packet shifts. Indices and counts are sent
 * as single bytes, so they must stay within 0–255.
 */
using BoomNet;
using BoomOnline.Slots;

namespace BoomOnline
{
    public sealed class SlotRequest : IMessage
    {
        public int   LocalIndex;
        public SlotType Type;
        public string Name;
        public int OwnerMachineId;

        /// <summary>
        /// A null Name is sent as an empty string, so the receiver gets "" rather than null.
        /// LocalIndex and Type are cast to one byte, so a LocalIndex of 300 arrives as 44.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte((byte)LocalIndex); w.WriteByte((byte)Type); w.WriteString(Name ?? ""); w.WriteInt(OwnerMachineId); }
        public void Read(PacketReader r)  { LocalIndex = r.ReadByte(); Type = (SlotType)r.ReadByte(); Name = r.ReadString(); OwnerMachineId = r.ReadInt(); }
    }

    public sealed class SlotAssigned : IMessage
    {
        public int LocalIndex;
        public int GlobalIndex;

        public void Write(PacketWriter w) { w.WriteByte((byte)LocalIndex); w.WriteByte((byte)GlobalIndex); }
        public void Read(PacketReader r)  { LocalIndex = r.ReadByte(); GlobalIndex = r.ReadByte(); }
    }

    public sealed class SlotUpdate : IMessage
    {
        public int LocalIndex;
        public int Character;
        public int Hat;
        public int Team;
        public bool Ready;
        public string Name;

        /// <summary>
        /// Character and Hat are sent as full ints while Team is narrowed to one byte; Read takes
        /// them back in exactly this order.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte((byte)LocalIndex); w.WriteInt(Character); w.WriteInt(Hat); w.WriteByte((byte)Team); w.WriteBool(Ready); w.WriteString(Name ?? ""); }
        public void Read(PacketReader r)  { LocalIndex = r.ReadByte(); Character = r.ReadInt(); Hat = r.ReadInt(); Team = r.ReadByte(); Ready = r.ReadBool(); Name = r.ReadString(); }
    }

    public sealed class SlotRelease : IMessage
    {
        public int LocalIndex;

        public void Write(PacketWriter w) { w.WriteByte((byte)LocalIndex); }
        public void Read(PacketReader r)  { LocalIndex = r.ReadByte(); }
    }

    public sealed class RosterDelta : IMessage
    {
        public const byte OpUpsert = 0;
        public const byte OpRemove = 1;
        public byte Op;
        public Slot Entry;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Op);
            // A removal sends only the global index. Any Op other than OpRemove, not just
            // OpUpsert, is written and read as a full slot view.
            if (Op == OpRemove) w.WriteByte((byte)Entry.GlobalIndex); else Entry.WriteView(w);
        }
        public void Read(PacketReader r)
        {
            Op = r.ReadByte();
            // A removal rebuilds a Slot with only GlobalIndex set; its other fields keep their
            // defaults.
            Entry = Op == OpRemove ? new Slot { GlobalIndex = r.ReadByte() } : Slot.ReadView(r);
        }
    }

    public sealed class RosterSnapshot : IMessage
    {
        public Slot[] Slots = System.Array.Empty<Slot>();

        public void Write(PacketWriter w)
        {
            // The count is one byte, so at most 255 slots fit; the empty default array writes a
            // count of zero.
            w.WriteByte((byte)Slots.Length);
            for (int i = 0; i < Slots.Length; i++) Slots[i].WriteView(w);
        }
        public void Read(PacketReader r)
        {
            int count = r.ReadByte();
            Slots = new Slot[count];
            for (int i = 0; i < count; i++) Slots[i] = Slot.ReadView(r);
        }
    }
}
