/*
 * Decodes a frame payload from front to back. Each Read method first calls Need to check that
 * enough bytes remain, then decodes little-endian at the current offset and advances `_offset`.
 * Callers must therefore read fields in exactly the order the writer wrote them. As a ref struct
 * over a span, it cannot be stored on the heap or kept across an await.
 */
using System.Buffers.Binary;
using System.Text;

namespace Reclaim.Ipc;

/// <summary>
/// Little-endian cursor over a frame payload. Every read checks the remaining length and
/// throws <see cref="ProtocolException"/> rather than reading past the frame.
/// </summary>
public ref struct PayloadReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _offset;

    public PayloadReader(ReadOnlySpan<byte> payload)
    {
        _data = payload;
        _offset = 0;
    }

    public readonly int Remaining => _data.Length - _offset;

    public byte ReadByte()
    {
        Need(1);
        return _data[_offset++];
    }

    public ushort ReadUInt16()
    {
        Need(2);

        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_data[_offset..]);
        _offset += 2;
        return value;
    }

    public int ReadInt32()
    {
        Need(4);
        var value = BinaryPrimitives.ReadInt32LittleEndian(_data[_offset..]);
        _offset += 4;
        return value;
    }

    public long ReadInt64()
    {
        Need(8);
        var value = BinaryPrimitives.ReadInt64LittleEndian(_data[_offset..]);
        _offset += 8;
        return value;
    }

    public char ReadChar() => (char)ReadUInt16();

    /// <summary>
    /// The Int32 prefix is a UTF-8 byte count. For example, a count of 5 with 3 bytes left passes
    /// the range check, and then Need(5) throws.
    /// </summary>
    public string ReadString(int maxBytes = 32 * 1024)
    {
        var length = ReadInt32();

        if(length < 0 || length > maxBytes)
            throw new ProtocolException("String length out of range.");

        Need(length);

        var text = Encoding.UTF8.GetString(_data.Slice(_offset, length));
        _offset += length;
        return text;
    }

    /// <summary>
    /// Only checks and never advances, so a failing Need leaves `_offset` where it was.
    /// </summary>
    private readonly void Need(int count)
    {
        if(_offset + count > _data.Length)
            throw new ProtocolException("Frame ended in the middle of a value.");
    }
}
