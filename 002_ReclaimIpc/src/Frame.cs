using System.Buffers.Binary;

namespace Reclaim.Ipc;

/// <summary>
/// Wire framing: an 8-byte header (payload length, opcode, reserved) followed by the payload.
/// </summary>
public static class Frame
{
    private const int HeaderBytes = 8;

    public static async Task WriteAsync(
        Stream stream, Opcode opcode, ReadOnlyMemory<byte> payload,
        CancellationToken cancellation = default)
    {
        if(payload.Length > Protocol.MaxFrameBytes)
            throw new ProtocolException($"Frame of {payload.Length} bytes exceeds the limit.");

        // Layout: bytes 0-3 are the payload length, 4-5 the opcode, and 6-7 reserved and always
        // written as zero.
        var header = new byte[HeaderBytes];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), (ushort)opcode);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 0);

        await stream.WriteAsync(header, cancellation);

        if(!payload.IsEmpty)
            await stream.WriteAsync(payload, cancellation);

        // Flushed after every frame so the peer gets a complete frame without waiting for later
        // writes.
        await stream.FlushAsync(cancellation);
    }

    /// <summary>
    /// Reads one frame. Returns <c>null</c> when the peer closed the connection cleanly before a
    /// new frame started; throws on a truncated or oversized frame.
    /// </summary>
    public static async Task<(Opcode Opcode, byte[] Payload)?> ReadAsync(
        Stream stream, CancellationToken cancellation = default)
    {
        var header = new byte[HeaderBytes];

        // A clean close between frames is the normal end of a conversation, not an error.
        if(!await ReadExactAsync(stream, header, cancellation))
            return null;

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        var opcode = (Opcode)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4));

        // Checked before allocating, so a corrupt header cannot request more than MaxFrameBytes (4
        // MiB).
        if(length < 0 || length > Protocol.MaxFrameBytes)
            throw new ProtocolException($"Declared frame length {length} is out of range.");

        // Reuses the shared empty array instead of allocating and reading nothing.
        if(length == 0)
            return (opcode, Array.Empty<byte>());

        var payload = new byte[length];

        if(!await ReadExactAsync(stream, payload, cancellation))
            throw new ProtocolException("Stream ended inside a frame.");

        return (opcode, payload);
    }

    /// <returns><c>false</c> when the stream ended before the first byte; throws mid-value.</returns>
    private static async Task<bool> ReadExactAsync(Stream stream, Memory<byte> into, CancellationToken cancellation)
    {
        var done = 0;

        while(done < into.Length)
        {
            var read = await stream.ReadAsync(into[done..], cancellation);

            // Zero bytes read means end of stream. Short reads are normal on pipes and only
            // continue the loop.
            if(read == 0)
            {
                if(done == 0)
                    return false;

                throw new ProtocolException("Stream ended mid-value.");
            }

            done += read;
        }

        return true;
    }
}
