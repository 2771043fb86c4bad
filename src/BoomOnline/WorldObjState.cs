using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>State of one floor, identified by kind and by its index
    /// in the level's floor list.</summary>
    internal struct WorldFloorState
    {
        public byte Kind;
        public byte Index;
        public byte State;

        /// <summary>
        /// Three bytes per floor, written in the same order Read expects.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(Kind); w.WriteByte(Index); w.WriteByte(State); }
        public static WorldFloorState Read(PacketReader r)
        {
            return new WorldFloorState { Kind = r.ReadByte(), Index = r.ReadByte(), State = r.ReadByte() };
        }
    }

    /// <summary>
    /// Full current state of every floor + set of obstacle IDs already removed
    /// + plants already cut. Lets a peer that joins later catch up with
    /// world changes that happened before it connected.
    /// </summary>
    public sealed class WorldStateSnapshot : IMessage
    {
        internal WorldFloorState[] Floors = Array.Empty<WorldFloorState>();
        internal byte[] DestroyedObstacles = Array.Empty<byte>();
        /// <summary>Plants that have already been cut.</summary>
        internal ushort[] CutPlants = Array.Empty<ushort>();

        public void Write(PacketWriter w)
        {
            // Floor and obstacle counts are one byte each, so at most 255 entries each can be sent
            // without the count wrapping.
            w.WriteByte((byte)Floors.Length);
            foreach (var f in Floors) f.Write(w);
            w.WriteByte((byte)DestroyedObstacles.Length);
            for (int i = 0; i < DestroyedObstacles.Length; i++) w.WriteByte(DestroyedObstacles[i]);
            // Plants use a ushort count and ushort indices, allowing up to 65535 entries where a
            // byte would not be enough.
            w.WriteUShort((ushort)CutPlants.Length);
            for (int i = 0; i < CutPlants.Length; i++) w.WriteUShort(CutPlants[i]);
        }

        public void Read(PacketReader r)
        {
            var fn = r.ReadByte();
            Floors = new WorldFloorState[fn];
            for (int i = 0; i < fn; i++) Floors[i] = WorldFloorState.Read(r);
            var dn = r.ReadByte();
            DestroyedObstacles = new byte[dn];
            for (int i = 0; i < dn; i++) DestroyedObstacles[i] = r.ReadByte();
            // Read order mirrors Write exactly: floors, then obstacles, then plants.
            var pn = r.ReadUShort();
            CutPlants = new ushort[pn];
            for (int i = 0; i < pn; i++) CutPlants[i] = r.ReadUShort();
        }
    }

    /// <summary>An obstacle was hit. Index is the obstacle's position in
    /// the level's dynamic object list. Sink = 1 if the sender is in
    /// sink mode. Force is the local impact force.</summary>
    public sealed class ObstacleHit : IMessage
    {
        internal byte Index;
        internal byte Sink;
        internal float ForceX;
        internal float ForceY;
        /// <summary>
        /// Index is one byte, so only the first 256 dynamic objects can be addressed.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteByte(Index); w.WriteByte(Sink); w.WriteFloat(ForceX); w.WriteFloat(ForceY); }
        public void Read(PacketReader r) { Index = r.ReadByte(); Sink = r.ReadByte(); ForceX = r.ReadFloat(); ForceY = r.ReadFloat(); }
    }

    /// <summary>A peer cut a plant, with whether leaf litter was left and
    /// whether it was burned.</summary>
    public sealed class PlantCut : IMessage
    {
        internal ushort Index;
        internal byte LeafLitter;
        internal byte Burned;
        /// <summary>
        /// Plant indices are ushort, matching the ushort entries in CutPlants.
        /// </summary>
        public void Write(PacketWriter w) { w.WriteUShort(Index); w.WriteByte(LeafLitter); w.WriteByte(Burned); }
        public void Read(PacketReader r) { Index = r.ReadUShort(); LeafLitter = r.ReadByte(); Burned = r.ReadByte(); }
    }
}
