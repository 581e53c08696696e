/*
 * Writes values with PayloadWriter, sends them through Frame over an in-memory stream and reads
 * them back with PayloadReader. It also checks that ProtocolException is raised for frames and
 * payloads that are too long, cut short or carry a negative length.
 */
using Reclaim.Ipc;

namespace Reclaim.Tests.Ipc;

public class FrameTests
{
    [Fact]
    public async Task Values_round_trip_through_a_frame()
    {
        var writer = new PayloadWriter(4);
        writer.WriteByte(7);
        writer.WriteUInt16(65535);
        writer.WriteInt32(-5);
        writer.WriteInt64(long.MinValue);
        writer.WriteChar('Z');
        writer.WriteString("é\\dossier");
        // ReadString reads these raw UTF-8 bytes back, so WriteUtf8 must produce the same
        // length-prefixed form as WriteString.
        writer.WriteUtf8("node"u8);
        using var stream = new MemoryStream();
        await Frame.WriteAsync(stream, Opcode.GetChildren, writer.Written.ToArray());
        stream.Position = 0;

        var (opcode, payload) = (await Frame.ReadAsync(stream))!.Value;
        var reader = new PayloadReader(payload);
        Assert.Equal(Opcode.GetChildren, opcode);
        Assert.Equal(7, reader.ReadByte());
        Assert.Equal(65535, reader.ReadUInt16());
        Assert.Equal(-5, reader.ReadInt32());
        Assert.Equal(long.MinValue, reader.ReadInt64());
        Assert.Equal('Z', reader.ReadChar());
        Assert.Equal("é\\dossier", reader.ReadString());
        Assert.Equal("node", reader.ReadString());
        Assert.Equal(0, reader.Remaining);
        // With every byte consumed, ReadAsync at the end of the stream returns null rather than
        // throwing.
        Assert.Null(await Frame.ReadAsync(stream));
    }

    [Fact]
    public async Task Frames_past_the_limit_or_cut_short_are_refused()
    {
        // Stream.Null accepts any write, so the exception can only come from the size check.
        await Assert.ThrowsAsync<ProtocolException>(() =>
            Frame.WriteAsync(Stream.Null, Opcode.Search, new byte[Protocol.MaxFrameBytes + 1]));

        var header = new byte[8];
        // The header's leading bytes carry the payload length. One byte past the limit is refused
        // even though no payload follows.
        BitConverter.TryWriteBytes(header, Protocol.MaxFrameBytes + 1);
        await Assert.ThrowsAsync<ProtocolException>(() => Frame.ReadAsync(new MemoryStream(header)));

        BitConverter.TryWriteBytes(header, 10);
        // A length of 10 followed by only 3 payload bytes is a truncated frame, and so is a header
        // cut to 5 bytes.
        await Assert.ThrowsAsync<ProtocolException>(() => Frame.ReadAsync(new MemoryStream([.. header, 1, 2, 3])));
        await Assert.ThrowsAsync<ProtocolException>(() => Frame.ReadAsync(new MemoryStream(header[..5])));
    }

    [Fact]
    public void A_payload_cut_short_is_refused()
    {
        Assert.Throws<ProtocolException>(() => new PayloadReader(new byte[3]).ReadInt32());

        var writer = new PayloadWriter();
        writer.WriteString("longer than this");
        // The first 8 bytes keep the Int32 length prefix but only part of the string it announces.
        var cut = writer.Written[..8].ToArray();
        Assert.Throws<ProtocolException>(() => new PayloadReader(cut).ReadString());

        writer.Reset();
        writer.WriteInt32(-1);
        var negative = writer.Written.ToArray();
        Assert.Throws<ProtocolException>(() => new PayloadReader(negative).ReadString());

        writer.Reset();
        writer.WriteString(new string('x', 100));
        var tooLong = writer.Written.ToArray();
        // A 100-byte string fits any frame, but the caller's maxBytes of 99 still refuses it.
        Assert.Throws<ProtocolException>(() => new PayloadReader(tooLong).ReadString(maxBytes: 99));
    }
}
