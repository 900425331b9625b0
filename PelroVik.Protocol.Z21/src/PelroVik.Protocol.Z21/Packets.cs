/*
 * Frames Z21 packets as a little-endian 16-bit total length, a 16-bit header and a payload, and
 * packs several into one UDP datagram or splits one back. Decode follows each length field and
 * stops at the first malformed frame; Encode checks the summed size, then concatenates each
 * packet's encoding.
 */
using System.Buffers.Binary;

namespace PelroVik.Protocol.Z21;

public class Z21Packet
{
    private readonly byte[] payload;

    public Z21Packet(ushort header, ReadOnlySpan<byte> payload = default)
    {
        // A payload of at most 65531 bytes leaves room for the 4-byte length and header, so
        // DataLength's checked cast cannot overflow; ToArray copies the span.
        if (payload.Length > ushort.MaxValue - 4)
            throw new ArgumentOutOfRangeException(nameof(payload));

        Header = header;
        this.payload = payload.ToArray();
    }

    public ushort DataLength => checked((ushort)(payload.Length + 4));
    public ushort Header { get; }
    public ReadOnlyMemory<byte> Payload => payload;

    public byte[] Encode()
    {
        var packet = new byte[DataLength];
        // For a 2-byte payload DataLength is 6, giving bytes 06 00, then the header low byte
        // first, then the payload.
        BinaryPrimitives.WriteUInt16LittleEndian(packet, DataLength);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), Header);
        payload.CopyTo(packet.AsSpan(4));
        return packet;
    }

    public override string ToString() => $"0x{Header:X4} ({DataLength} bytes)";
}

public sealed class UnknownZ21Packet : Z21Packet
{
    public UnknownZ21Packet(ushort header, ReadOnlySpan<byte> payload) : base(header, payload)
    {
    }
}

public sealed record Z21PacketError(
    int Offset,
    string Code,
    int? DeclaredLength = null,
    int? AvailableLength = null);

public sealed record Z21PacketBatch(
    IReadOnlyList<Z21Packet> Packets,
    IReadOnlyList<Z21PacketError> Errors)
{
    public bool IsValid => Errors.Count == 0;
}

public static class Z21DatagramCodec
{
    public const int MaximumDatagramPayload = 1472;

    public static Z21PacketBatch Decode(ReadOnlySpan<byte> datagram)
    {
        var packets = new List<Z21Packet>();
        var errors = new List<Z21PacketError>();
        var offset = 0;

        // Example: 05 00 10 00 AA 04 00 yields one packet (header 0x0010, payload AA), then a
        // truncated-header error at offset 5 with 2 bytes available; an empty datagram gives a
        // valid empty batch.
        while (offset < datagram.Length)
        {
            var available = datagram.Length - offset;
            if (available < 4)
            {
                errors.Add(new Z21PacketError(offset, "truncated-header", AvailableLength: available));
                break;
            }

            var length = BinaryPrimitives.ReadUInt16LittleEndian(datagram[offset..]);
            // Every error breaks the loop, so a batch holds at most one error; a length below 4
            // would otherwise never advance the offset.
            if (length < 4)
            {
                errors.Add(new Z21PacketError(offset, "invalid-length", length, available));
                break;
            }

            if (length > available)
            {
                errors.Add(new Z21PacketError(offset, "truncated-packet", length, available));
                break;
            }

            var header = BinaryPrimitives.ReadUInt16LittleEndian(datagram[(offset + 2)..]);
            var payload = datagram.Slice(offset + 4, length - 4);
            packets.Add(Z21Headers.IsKnown(header)
                ? new Z21Packet(header, payload)
                : new UnknownZ21Packet(header, payload));

            offset += length;
        }

        return new Z21PacketBatch(packets, errors);
    }

    public static byte[] Encode(params ReadOnlySpan<Z21Packet> packets)
    {
        var length = 0;
        foreach (var packet in packets)
            length = checked(length + packet.DataLength);

        // 1472 is the 1500-byte Ethernet MTU minus 20 bytes of IPv4 and 8 of UDP header; zero
        // packets give an empty array.
        if (length > MaximumDatagramPayload)
            throw new ArgumentOutOfRangeException(nameof(packets), "A Z21 UDP payload must fit into the Ethernet MTU.");

        var datagram = new byte[length];
        var offset = 0;
        foreach (var packet in packets)
        {
            var bytes = packet.Encode();
            bytes.CopyTo(datagram, offset);
            offset += bytes.Length;
        }

        return datagram;
    }
}
