/*
 * Packs player states into a byte stream and back. PlayerStateUpdate carries one state after the
 * sender's time, and StateSnapshot carries a one-byte count followed by that many states. Each
 * Read consumes fields in exactly the order its Write emits them, because nothing in the stream
 * marks field boundaries. A field added on one side must be added at the same place on the other.
 */
using System;
using BoomNet;

namespace BoomOnline
{
    /// <summary>
    /// Network state of one player. Movement input is quantized to one
    /// signed byte per axis.
    /// </summary>
    internal struct PlayerNetState
    {
        public byte GlobalIndex;
        public float PosX;
        public float PosY;
        public float VelX;
        public float VelY;
        public float Rotation;
        public float MoveX;
        public float MoveY;
        public StateButtons Buttons;
        public StateFlags Flags;
        public byte FloorId;
        public byte ObstacleId;

        public void Write(PacketWriter w)
        {
            w.WriteByte(GlobalIndex);
            w.WriteFloat(PosX);
            w.WriteFloat(PosY);
            w.WriteFloat(VelX);
            w.WriteFloat(VelY);
            w.WriteFloat(Rotation);
            // Movement axes are lossy: 0.3 is sent as round(38.1) = 38 and read back as 38/127,
            // about 0.2992.
            w.WriteByte(QuantizeUnit(MoveX));
            w.WriteByte(QuantizeUnit(MoveY));
            w.WriteByte((byte)Buttons);
            w.WriteByte((byte)Flags);
            w.WriteByte(FloorId);
            w.WriteByte(ObstacleId);
        }

        public static PlayerNetState Read(PacketReader r)
        {
            return new PlayerNetState
            {
                GlobalIndex = r.ReadByte(),
                PosX = r.ReadFloat(),
                PosY = r.ReadFloat(),
                VelX = r.ReadFloat(),
                VelY = r.ReadFloat(),
                Rotation = r.ReadFloat(),
                MoveX = DequantizeUnit(r.ReadByte()),
                MoveY = DequantizeUnit(r.ReadByte()),
                Buttons = (StateButtons)r.ReadByte(),
                Flags = (StateFlags)r.ReadByte(),
                FloorId = r.ReadByte(),
                ObstacleId = r.ReadByte(),
            };
        }

        // Clamps to [-1, 1] and maps onto a signed byte.
        private static byte QuantizeUnit(float v)
        {
            if (v < -1f) v = -1f;
            else if (v > 1f) v = 1f;
            // Math.Round rounds halves to even, so 0.5 gives 63.5 and then 64, while -1 gives
            // -127, whose sbyte bit pattern is byte 129. Results stay within -127..127, so the
            // sbyte cast never wraps.
            return (byte)(sbyte)(int)Math.Round(v * 127f);
        }

        private static float DequantizeUnit(byte b)
        {
            // Reinterprets the byte as signed, so 129 reads back as -127/127 = -1. A byte of 128
            // from the wire gives -128/127, just past -1, because only the write side clamps.
            return (sbyte)b / 127f;
        }
    }

    /// <summary>State of a single player, stamped with the sender's time.</summary>
    public sealed class PlayerStateUpdate : IMessage
    {
        internal float SendTime;
        internal PlayerNetState State;

        public void Write(PacketWriter w)
        {
            w.WriteFloat(SendTime);
            State.Write(w);
        }

        public void Read(PacketReader r)
        {
            SendTime = r.ReadFloat();
            State = PlayerNetState.Read(r);
        }
    }

    /// <summary>State of several players at once, stamped with the sender's time.</summary>
    public sealed class StateSnapshot : IMessage
    {
        internal float SendTime;
        internal PlayerNetState[] Players = Array.Empty<PlayerNetState>();

        public void Write(PacketWriter w)
        {
            w.WriteFloat(SendTime);
            // The count travels as a single byte, and Read uses it to size the array before
            // reading that many states.
            w.WriteByte((byte)Players.Length);
            for (int i = 0; i < Players.Length; i++) Players[i].Write(w);
        }

        public void Read(PacketReader r)
        {
            SendTime = r.ReadFloat();
            int n = r.ReadByte();
            Players = new PlayerNetState[n];
            for (int i = 0; i < n; i++) Players[i] = PlayerNetState.Read(r);
        }
    }
}
