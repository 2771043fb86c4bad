using System;
using System.Text;

namespace BoomNet;

/// <summary>
/// Little-endian binary cursor over a received datagram. The counterpart of
/// <see cref="PacketWriter"/>; every <c>Read*</c> mirrors a <c>Write*</c>.
/// </summary>
public sealed class PacketReader
{
    private readonly byte[] _buffer;
    private readonly int _length;
    private int _position;

    public PacketReader(byte[] buffer, int length)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        // The caller's length, not the array's, bounds reads, so a pooled buffer larger than the
        // packet is fine.
        _length = length;
    }

    /// <summary>Bytes left to read. A handler writing this to a log is more useful than one
    /// surfacing <see cref="System.IO.EndOfStreamException"/>.</summary>
    public int Remaining => _length - _position;

    public byte ReadByte()
    {
        Need(1);
        return _buffer[_position++];
    }

    public bool ReadBool()
    {
        return ReadByte() != 0;
    }

    public ushort ReadUShort()
    {
        Need(2);
        // Little-endian: the bytes 0x34 0x12 read back as 0x1234.
        ushort value = (ushort)(_buffer[_position] | (_buffer[_position + 1] << 8));
        _position += 2;
        return value;
    }

    public short ReadShort()
    {
        return (short)ReadUShort();
    }

    public uint ReadUInt()
    {
        Need(4);
        // Built as an int because a byte shifted left 24 promotes to int; the unchecked cast
        // restores the high bit.
        int value =
            _buffer[_position]
            | (_buffer[_position + 1] << 8)
            | (_buffer[_position + 2] << 16)
            | (_buffer[_position + 3] << 24);
        _position += 4;
        return unchecked((uint)value);
    }

    public int ReadInt()
    {
        return unchecked((int)ReadUInt());
    }

    public float ReadFloat()
    {
        return BitsToFloat(ReadUInt());
    }

    public string ReadString()
    {
        // The u16 prefix limits strings to 65535 encoded bytes; a prefix longer than what is left
        // throws in Need.
        int length = ReadUShort();
        Need(length);
        string value = Encoding.UTF8.GetString(_buffer, _position, length);
        _position += length;
        return value;
    }

    /// <summary>Reads into a fresh array; the per-frame hot path should stick to the
    /// scalar readers above.</summary>
    public byte[] ReadBytes(int count)
    {
        Need(count);
        byte[] value = new byte[count];
        Array.Copy(_buffer, _position, value, 0, count);
        _position += count;
        return value;
    }

    private void Need(int count)
    {
        // A negative count, such as a bad length read off the wire, throws here instead of
        // reaching Array.Copy.
        if (count < 0 || _position + count > _length)
        {
            throw new System.IO.EndOfStreamException("BoomNet packet underflow");
        }
    }

    private static unsafe float BitsToFloat(uint bits)
    {
        // Reinterprets the bits without conversion, so NaN payloads and -0 come through exactly as
        // sent.
        return *(float*)&bits;
    }
}
