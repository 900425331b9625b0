using System.IO.Compression;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>One CONFIG_DATA stream frame (command 0x21): a 6/7-byte header (length, CRC) or an 8-byte data packet.</summary>
public sealed record MarklinConfigDataStreamMessage(
    byte[] StreamData,
    bool IsResponse = false,
    ushort MessageHash = 0) : MarklinCanMessage(IsResponse, MessageHash)
{
    public override MarklinCanCommand Command => MarklinCanCommand.ConfigDataStream;
    public override MarklinCanPriority Priority => MarklinCanPriority.Stream;

    /// <summary>
    /// Only 6- or 7-byte headers and 8-byte data packets are valid. The spread yields a new array,
    /// so later changes to StreamData do not alter frames already encoded.
    /// </summary>
    protected override byte[] EncodePayload() => StreamData is { Length: 6 or 7 or 8 }
        ? [.. StreamData]
        : throw new MarklinCanProtocolException("Config-data stream frames contain six, seven or eight bytes.");
}

/// <summary>
/// CONFIG_DATA stream codec: the content is zlib-compressed behind its 4-byte uncompressed length, padded to
/// 8-byte packets and announced by a header carrying the stream length and the CRC-16 (CCITT) of the packets.
/// </summary>
public static class MarklinConfigDataCodec
{
    /// <summary>CRC-16/CCITT (polynomial 0x1021, initial value 0xFFFF) over the padded stream.</summary>
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        // MSB-first with no final XOR; the running value starts at 0xFFFF.
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= (ushort)(value << 8);
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    /// <summary>Compresses content into the header and data frames of one response stream.</summary>
    public static IReadOnlyList<MarklinConfigDataStreamMessage> Encode(ReadOnlySpan<byte> content, ushort hash = 0)
    {
        using var buffer = new MemoryStream();
        Span<byte> size = stackalloc byte[4];
        // The uncompressed content length comes first, ahead of the zlib data, and the assembler
        // later checks the inflated size against it.
        MarklinCanBinary.WriteUInt32(size, (uint)content.Length);
        buffer.Write(size);
        // The zlib stream must be disposed before the buffer is measured so that its final block
        // is flushed. leaveOpen keeps the buffer usable afterwards.
        using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(content);
        // The length covers the prefix and the compressed bytes but not the padding. For example,
        // 4 + 13 = 17 bytes pads to 24, which is three packets.
        var length = (int)buffer.Length;
        var padded = new byte[(length + 7) / 8 * 8];
        buffer.ToArray().CopyTo(padded, 0);
        var header = new byte[6];
        MarklinCanBinary.WriteUInt32(header, (uint)length);
        // The CRC runs over the padded bytes, including the trailing zeros.
        MarklinCanBinary.WriteUInt16(header.AsSpan(4), Crc16(padded));
        // The header comes first, then the data packets. Every frame is flagged as a response and
        // carries the same hash.
        return [new(header, true, hash), .. padded.Chunk(8).Select(chunk => new MarklinConfigDataStreamMessage(chunk, true, hash))];
    }
}

/// <summary>Reassembles one CONFIG_DATA stream, checks length and CRC and inflates the content.</summary>
public sealed class MarklinConfigDataAssembler
{
    private readonly List<byte> data = [];
    private int? length;
    private ushort crc;

    /// <summary>Adds one stream frame and returns the uncompressed content once the stream is complete.</summary>
    public byte[]? Push(MarklinConfigDataStreamMessage message)
    {
        // A 6- or 7-byte frame is the header and an 8-byte frame is data. A second header throws
        // rather than restarting the stream.
        if (message.StreamData.Length is 6 or 7)
        {
            if (length is not null)
                throw new MarklinCanProtocolException("Config-data stream header repeated.");
            // A length above int.MaxValue throws OverflowException.
            length = checked((int)MarklinCanBinary.ReadUInt32(message.StreamData));
            crc = MarklinCanBinary.ReadUInt16(message.StreamData.AsSpan(4));
            return Complete();
        }
        if (length is null)
            throw new MarklinCanProtocolException("Config-data stream data arrived before its header.");
        data.AddRange(message.StreamData);
        return Complete();
    }

    private byte[]? Complete()
    {
        // Waits until at least the announced length has arrived. Padding beyond that length stays
        // in the buffer and is included in the CRC, as on the encoding side.
        if (length is not { } total || data.Count < total) return null;
        var padded = data.ToArray();
        if (MarklinConfigDataCodec.Crc16(padded) != crc)
            throw new MarklinCanProtocolException("Config-data stream CRC mismatch.");
        if (total < 4)
            throw new MarklinCanProtocolException("Config-data stream is shorter than its size field.");
        var size = MarklinCanBinary.ReadUInt32(padded);
        // Inflates only the compressed bytes between the 4-byte prefix and the announced length,
        // ignoring any padding.
        using var input = new MemoryStream(padded, 4, total - 4);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        try { zlib.CopyTo(output); }
        catch (InvalidDataException error) { throw new MarklinCanProtocolException("Config-data stream is not valid zlib data: " + error.Message); }
        if (output.Length != size)
            throw new MarklinCanProtocolException("Config-data stream inflated to an unexpected length.");
        return output.ToArray();
    }
}
