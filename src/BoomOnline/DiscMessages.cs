/*
 * Serializes disc data. DiscNetState is a per-disc record keyed by a ushort net id, ThrowEvent
 * carries the aim and throw-time values of a throw, and DiscSpawned ties a net id to an owner,
 * powerup and flags. Write and Read in each type handle the same fields in the same order, since
 * Read takes values purely by position.
 */
using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Disc sync: per-disc state (net id, position, velocity, movement mode and flags) carried in
    /// snapshots so clients can drive their proxies.
    /// </summary>
    internal struct DiscNetState
    {
        /// <summary>
        /// NetId is a ushort, so ids range from 0 to 65535; DiscSpawned carries an id of the same
        /// width.
        /// </summary>
        public ushort NetId;
        public float PosX;
        public float PosY;
        public float VelX;
        public float VelY;
        public byte Movement;
        public byte Flags;

        /// <summary>
        /// A single-bit value inside Flags, separate from DecoyNetState's teleport bit of 8.
        /// </summary>
        internal const byte TeleportedFlag = 16;

        public void Write(PacketWriter w)
        {
            w.WriteUShort(NetId);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteFloat(VelX);
            w.WriteFloat(VelY);
            w.WriteByte(Movement);
            w.WriteByte(Flags);
        }

        /// <summary>
        /// A static Read returns the struct by value, and the initializer members are evaluated in
        /// text order, matching Write.
        /// </summary>
        public static DiscNetState Read(PacketReader r)
        {
            return new DiscNetState
            {
                NetId = r.ReadUShort(),
                PosX = r.ReadFloat(),
                PosY = r.ReadFloat(),
                VelX = r.ReadFloat(),
                VelY = r.ReadFloat(),
                Movement = r.ReadByte(),
                Flags = r.ReadByte(),
            };
        }
    }

    /// <summary>
    /// A throw trigger. Carries the throw-time flavor so every peer can build an identical spawn.
    /// </summary>
    public sealed class ThrowEvent : IMessage
    {
        internal byte Thrower;
        internal float DirX;
        internal float DirY;
        internal float AimPower;
        internal float SpinAngle;
        /// <summary>
        /// Powerup is a ushort here and in DiscSpawned, so both messages carry the same range.
        /// </summary>
        internal ushort Powerup;
        internal bool Golden;

        public void Write(PacketWriter w)
        {
            w.WriteByte(Thrower);
            w.WriteFloat(DirX);
            w.WriteFloat(DirY);
            w.WriteFloat(AimPower);
            w.WriteFloat(SpinAngle);
            w.WriteUShort(Powerup);
            // Golden is written last, and Read takes it last, so the preceding floats keep their
            // positions.
            w.WriteBool(Golden);
        }

        public void Read(PacketReader r)
        {
            Thrower = r.ReadByte();
            DirX = r.ReadFloat();
            DirY = r.ReadFloat();
            AimPower = r.ReadFloat();
            SpinAngle = r.ReadFloat();
            Powerup = r.ReadUShort();
            Golden = r.ReadBool();
        }
    }

    /// <summary>
    /// A disc spawn: net id, owner, powerup and flags.
    /// </summary>
    public sealed class DiscSpawned : IMessage
    {
        internal ushort NetId;
        internal byte Owner;
        internal ushort Powerup;
        internal byte Flags;

        public void Write(PacketWriter w)
        {
            w.WriteUShort(NetId);
            w.WriteByte(Owner);
            w.WriteUShort(Powerup);
            w.WriteByte(Flags);
        }

        public void Read(PacketReader r)
        {
            NetId = r.ReadUShort();
            Owner = r.ReadByte();
            Powerup = r.ReadUShort();
            Flags = r.ReadByte();
        }
    }
}
