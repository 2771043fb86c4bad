/*
 * Serializes one batch of terrain cell edits as two count-prefixed lists, additions first and
 * removals second. Write and Read walk the fields in the same order, so a reader stays aligned
 * with the writer.
 */
using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// A batch of terrain cell changes: cells added (with a lifetime) and cells removed (with a radius).
    /// </summary>
    public sealed class CellSync : IMessage
    {
        /// <summary>
        /// Both lists start empty rather than null, so Write on a fresh instance emits two zero
        /// counts and no entries.
        /// </summary>
        internal CellAdd[] Adds = Array.Empty<CellAdd>();
        internal CellRemove[] Removes = Array.Empty<CellRemove>();

        public void Write(PacketWriter w)
        {
            // The count is sent as a ushort (0 to 65535), and Read sizes its array from it before
            // reading any entries.
            w.WriteUShort((ushort)Adds.Length);
            for (var i = 0; i < Adds.Length; i++)
            {
                var add = Adds[i];
                w.WriteByte(add.Type);
                w.WriteFloat(add.X);
                w.WriteFloat(add.Y);
                w.WriteFloat(add.Duration);
            }

            w.WriteUShort((ushort)Removes.Length);
            for (var i = 0; i < Removes.Length; i++)
            {
                var remove = Removes[i];
                w.WriteByte(remove.Type);
                w.WriteFloat(remove.X);
                w.WriteFloat(remove.Y);
                // Radius travels as a single byte, so only 0 to 255 can be sent, while an add's
                // Duration is a full float.
                w.WriteByte(remove.Radius);
            }
        }

        public void Read(PacketReader r)
        {
            // An empty list reads back as a zero-length array, not null.
            int addCount = r.ReadUShort();
            Adds = new CellAdd[addCount];
            for (var i = 0; i < addCount; i++)
            {
                Adds[i] = new CellAdd
                {
                    Type = r.ReadByte(),
                    X = r.ReadFloat(),
                    Y = r.ReadFloat(),
                    Duration = r.ReadFloat(),
                };
            }

            int removeCount = r.ReadUShort();
            Removes = new CellRemove[removeCount];
            for (var i = 0; i < removeCount; i++)
            {
                Removes[i] = new CellRemove
                {
                    Type = r.ReadByte(),
                    X = r.ReadFloat(),
                    Y = r.ReadFloat(),
                    Radius = r.ReadByte(),
                };
            }
        }
    }
}
