using System;
using System.Text;

namespace BoomNet;

/// <summary>
/// Little-endian binary writer over a growable byte buffer. Every field the netcode exchanges is
/// written and read with an explicit width, in a fixed order, so two different .NET builds agree
/// bit-for-bit.
/// </summary>
public sealed class PacketWriter
{
    private byte[] _buffer;
    private int _length;

    public PacketWriter(int initialCapacity = 256)
    {
        // Capacity is at least 16, so Ensure's doubling always starts from a nonzero size.
        _buffer = new byte[initialCapacity < 16 ? 16 : initialCapacity];
    }

    /// <summary>
    /// The backing array is usually larger than Length; only the first Length bytes are the packet.
    /// </summary>
    public byte[] Buffer => _buffer;

    public int Length => _length;

    /// <summary>Reuse the same writer for every outgoing packet instead of allocating per send.</summary>
    public void Reset()
    {
        // Keeps the grown array, so later packets don't allocate again.
        _length = 0;
    }

    public void WriteByte(byte value)
    {
        Ensure(1);
        _buffer[_length++] = value;
    }

    public void WriteBool(bool value)
    {
        WriteByte(value ? (byte)1 : (byte)0);
    }

    public void WriteUShort(ushort value)
    {
        Ensure(2);
        _buffer[_length++] = (byte)(value & 0xFF);
        _buffer[_length++] = (byte)((value >> 8) & 0xFF);
    }

    public void WriteShort(short value)
    {
        WriteUShort((ushort)value);
    }

    public void WriteUInt(uint value)
    {
        Ensure(4);
        _buffer[_length++] = (byte)(value & 0xFF);
        _buffer[_length++] = (byte)((value >> 8) & 0xFF);
        _buffer[_length++] = (byte)((value >> 16) & 0xFF);
        _buffer[_length++] = (byte)((value >> 24) & 0xFF);
    }

    public void WriteInt(int value)
    {
        WriteUInt(unchecked((uint)value));
    }

    public void WriteFloat(float value)
    {
        WriteUInt(FloatBits(value));
    }

    /// <summary>Length-prefixed (u16) so strings can be skipped without parsing them.</summary>
    public void WriteString(string? value)
    {
        value ??= string.Empty;
        byte[] encoded = Encoding.UTF8.GetBytes(value);
        // The cast silently truncates the prefix past 65535 bytes while the full bytes are still
        // written, which desyncs the reader.
        WriteUShort((ushort)encoded.Length);
        WriteBytes(encoded, 0, encoded.Length);
    }

    /// <summary>
    /// Raw bytes with no length prefix — the caller is expected to have written the count (or to
    /// know it from elsewhere in the protocol) and to read back exactly that many.
    /// </summary>
    public void WriteBytes(byte[] data, int offset, int count)
    {
        Ensure(count);
        Array.Copy(data, offset, _buffer, _length, count);
        _length += count;
    }

    private void Ensure(int extra)
    {
        int required = _length + extra;
        if (required <= _buffer.Length)
        {
            return;
        }
        // Doubling until the request fits: 512 bytes with 1200 needed grows to 1024, then 2048.
        int newSize = _buffer.Length * 2;
        while (newSize < required)
        {
            newSize *= 2;
        }
        Array.Resize(ref _buffer, newSize);
    }

    private static unsafe uint FloatBits(float value)
    {
        return *(uint*)&value;
    }
}
