using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Transform of one world object. Kind identifies which list the
    /// object lives in, Index is the object's position within that list.
    /// Rot is the local euler-z angle.
    /// </summary>
    internal struct WorldObjState
    {
        /// <summary>
        /// Kind and Index together identify an object, so the same Index may appear under different
        /// kinds.
        /// </summary>
        public byte Kind;
        public byte Index;
        public float PosX;
        public float PosY;
        public float Rot;

        public void Write(PacketWriter w)
        {
            // Each object costs 14 bytes: two bytes of identity plus three floats.
            w.WriteByte(Kind);
            w.WriteByte(Index);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteFloat(Rot);
        }

        public static WorldObjState Read(PacketReader r)
        {
            return new WorldObjState
            {
                Kind = r.ReadByte(),
                Index = r.ReadByte(),
                PosX = r.ReadFloat(),
                PosY = r.ReadFloat(),
                Rot = r.ReadFloat(),
            };
        }
    }

    /// <summary>Snapshot of world object transforms, stamped with the
    /// sender's time.</summary>
    public sealed class WorldSnapshot : IMessage
    {
        internal float SendTime;
        // Empty by default so a snapshot that hasn't been filled yet
        // can be serialized without a NullReferenceException.
        internal WorldObjState[] Objects = System.Array.Empty<WorldObjState>();

        public void Write(PacketWriter w)
        {
            w.WriteFloat(SendTime);
            // The count is one byte, so a snapshot can carry at most 255 objects.
            w.WriteByte((byte)Objects.Length);
            for (int i = 0; i < Objects.Length; i++) Objects[i].Write(w);
        }

        public void Read(PacketReader r)
        {
            SendTime = r.ReadFloat();
            // The count is read first and sizes the array, so a zero count yields an empty array.
            int n = r.ReadByte();
            Objects = new WorldObjState[n];
            for (int i = 0; i < n; i++) Objects[i] = WorldObjState.Read(r);
        }
    }

    /// <summary>A world object fell, identified by kind and index.</summary>
    public sealed class WorldFell : IMessage
    {
        internal byte Kind;
        internal byte Index;
        /// <summary>
        /// Only identity is sent; the receiver decides how the fall plays out.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(Kind); w.WriteByte(Index); }
        public void Read(PacketReader r) { Kind = r.ReadByte(); Index = r.ReadByte(); }
    }

    /// <summary>A wobble effect on an object, with force.</summary>
    public sealed class WobbleFx : IMessage
    {
        internal byte Index;
        internal float ForceX;
        internal float ForceY;
        /// <summary>
        /// Only the object index and a 2D force are sent, eight bytes of force after one byte of
        /// index.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(Index); w.WriteFloat(ForceX); w.WriteFloat(ForceY); }
        public void Read(PacketReader r) { Index = r.ReadByte(); ForceX = r.ReadFloat(); ForceY = r.ReadFloat(); }
    }

    /// <summary>A switch was activated.</summary>
    public sealed class WorldSwitch : IMessage
    {
        internal byte Index;
        internal byte Activator; // the activator's player index
        /// <summary>
        /// Both fields are single bytes, so switch and player indices must fit in 0 to 255.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(Index); w.WriteByte(Activator); }
        public void Read(PacketReader r) { Index = r.ReadByte(); Activator = r.ReadByte(); }
    }

    // --- shrink events ------------------------------------------------

    /// <summary>Shrink event begins. Target bounds + owner + whether to
    /// show the marker.</summary>
    public sealed class WorldShrinkBounds : IMessage
    {
        internal float TargetX;
        internal float TargetY;
        internal byte Owner;
        internal byte ShowMarker;
        /// <summary>
        /// Field order is two floats then two bytes, and Read must keep the same order.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteFloat(TargetX); w.WriteFloat(TargetY); w.WriteByte(Owner); w.WriteByte(ShowMarker); }
        public void Read(PacketReader r) { TargetX = r.ReadFloat(); TargetY = r.ReadFloat(); Owner = r.ReadByte(); ShowMarker = r.ReadByte(); }
    }

    /// <summary>Mid-shrink timer heartbeat.</summary>
    public sealed class WorldShrinkTick : IMessage
    {
        internal float Timer;
        public void Write(PacketWriter w) { w.WriteFloat(Timer); }
        /// <summary>
        /// The timer value is sent as-is with no timestamp, so the receiver uses the latest value
        /// it gets.
        /// </summary>
        public void Read(PacketReader r) { Timer = r.ReadFloat(); }
    }

    /// <summary>Shrink ended.</summary>
    public sealed class WorldShrinkStop : IMessage
    {
        /// <summary>
        /// This message has no body; its arrival alone carries the meaning.
        /// </summary>
        public void Write(PacketWriter w) { }
        public void Read(PacketReader r) { }
    }

    // --- weather ----------------------------------------------------

    /// <summary>Tells peers whether this session is day or night.
    /// Night=1 means night, Night=0 means day.</summary>
    public sealed class WorldWeather : IMessage
    {
        internal byte Night;
        /// <summary>
        /// Sent as a byte and read back unchecked, so values other than 0 and 1 are passed through
        /// to the receiver.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(Night); }
        public void Read(PacketReader r) { Night = r.ReadByte(); }
    }

    /// <summary>A lightning strike fired on the broadcaster.</summary>
    public sealed class WorldLightning : IMessage
    {
        /// <summary>
        /// This message has no body; its arrival alone signals the strike.
        /// </summary>
        public void Write(PacketWriter w) { }
        public void Read(PacketReader r) { }
    }

    // --- teleportal --------------------------------------------------

    /// <summary>A peer used a teleportal; carries the portal index,
    /// its colour and the source.</summary>
    public sealed class TeleportalUsed : IMessage
    {
        internal byte PortalIndex;
        internal float R, G, B;
        internal byte Source; // enum cast
        /// <summary>
        /// Colour is three full floats, so each message is one byte of portal index, twelve bytes
        /// of colour and one byte of source.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(PortalIndex); w.WriteFloat(R); w.WriteFloat(G); w.WriteFloat(B); w.WriteByte(Source); }
        public void Read(PacketReader r) { PortalIndex = r.ReadByte(); R = r.ReadFloat(); G = r.ReadFloat(); B = r.ReadFloat(); Source = r.ReadByte(); }
    }
}
