namespace PelroVik.Protocol.MarklinCan;

public sealed class MarklinCanMessageRegistry
{
    private static MarklinReadConfigMessage DecodeReadConfig(MarklinCanFrame frame, ReadOnlySpan<byte> data) =>
        new(
            MarklinCanBinary.ReadUInt32(data),
            (ushort)(((data[4] & 0x03) << 8 | data[5]) + 1),
            (byte)(data[4] >> 2),
            frame.Dlc == 7 ? data[6] : null,
            frame.Response,
            frame.Response && frame.Dlc == 6,
            frame.Hash);

    private static MarklinWriteConfigMessage DecodeWriteConfig(MarklinCanFrame frame, ReadOnlySpan<byte> data) =>
        new(
            MarklinCanBinary.ReadUInt32(data),
            (ushort)(((data[4] & 0x03) << 8 | data[5]) + 1),
            (byte)(data[4] >> 2),
            data[6],
            data[7],
            frame.Response,
            frame.Hash);

    private static MarklinS88EventMessage DecodeS88Event(MarklinCanFrame frame, ReadOnlySpan<byte> data) => frame.Dlc switch
    {
        4 => new(
            MarklinCanBinary.ReadUInt16(data),
            MarklinCanBinary.ReadUInt16(data[2..]),
            IsResponse: frame.Response,
            MessageHash: frame.Hash),
        5 => new(
            MarklinCanBinary.ReadUInt16(data),
            MarklinCanBinary.ReadUInt16(data[2..]),
            data[4],
            IsResponse: frame.Response,
            MessageHash: frame.Hash),
        _ => new(
            MarklinCanBinary.ReadUInt16(data),
            MarklinCanBinary.ReadUInt16(data[2..]),
            null,
            data[4],
            data[5],
            MarklinCanBinary.ReadUInt16(data[6..]),
            frame.Response,
            frame.Hash)
    };
}
