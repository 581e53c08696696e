/*
 * Encodes a payload field by field into a private array that grows on demand. Each Write method
 * first calls Ensure for its full size, then encodes little-endian at `_length` and advances it,
 * so field order must match the PayloadReader calls that decode it. Written exposes only the first
 * `_length` bytes, and Reset lets the same array serve the next payload.
 */
using System.Buffers.Binary;
using System.Text;

namespace Reclaim.Ipc;

/// <summary>
/// Growable little-endian writer; the counterpart of <see cref="PayloadReader"/>.
/// </summary>
public sealed class PayloadWriter
{
    private byte[] _buffer;
    private int _length;

    public PayloadWriter(int capacity = 1024)
    {
        _buffer = new byte[capacity];
    }

    public int Length => _length;

    /// <summary>
    /// The span points into the array as it is now. A later resize moves writes to a new array, and
    /// after Reset new writes overwrite these bytes.
    /// </summary>
    public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, _length);

    /// <summary>
    /// Keeps the grown capacity; old bytes are not cleared and stay until overwritten.
    /// </summary>
    public void Reset() => _length = 0;

    public void WriteByte(byte value)
    {
        Ensure(1);
        _buffer[_length++] = value;
    }

    public void WriteUInt16(ushort value)
    {
        Ensure(2);
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(_length), value);
        _length += 2;
    }

    public void WriteInt32(int value)
    {
        Ensure(4);
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(_length), value);
        _length += 4;
    }

    public void WriteInt64(long value)
    {
        Ensure(8);
        BinaryPrimitives.WriteInt64LittleEndian(_buffer.AsSpan(_length), value);
        _length += 8;
    }

    public void WriteChar(char value) => WriteUInt16(value);

    /// <summary>
    /// Bytes are counted before writing so that one Ensure covers both the prefix and the text. The
    /// prefix is the byte count, not the char count, matching ReadString.
    /// </summary>
    public void WriteString(string value)
    {
        var byteCount = Encoding.UTF8.GetByteCount(value);
        Ensure(4 + byteCount);
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(_length), byteCount);
        _length += 4;
        Encoding.UTF8.GetBytes(value, _buffer.AsSpan(_length));
        _length += byteCount;
    }

    /// <summary>Writes an already-encoded UTF-8 string with its length prefix.</summary>
    public void WriteUtf8(ReadOnlySpan<byte> utf8)
    {
        Ensure(4 + utf8.Length);
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(_length), utf8.Length);
        _length += 4;
        utf8.CopyTo(_buffer.AsSpan(_length));
        _length += utf8.Length;
    }

    /// <summary>
    /// Grows to at least double the current size. For example, a 1024-byte buffer holding 1020
    /// bytes that needs 10 more grows to max(2048, 1030) = 2048. A 4000-byte string written into an
    /// empty 1024-byte buffer grows it to 4004.
    /// </summary>
    private void Ensure(int count)
    {
        if(_length + count <= _buffer.Length)
            return;

        var newSize = Math.Max(_buffer.Length * 2, _length + count);
        Array.Resize(ref _buffer, newSize);
    }
}
