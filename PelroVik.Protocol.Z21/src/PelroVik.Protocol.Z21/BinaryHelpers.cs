/*
 * Reads little-endian integers at a byte offset and turns zero-terminated byte fields into trimmed
 * Latin-1 text.
 */
using System.Buffers.Binary;

namespace PelroVik.Protocol.Z21;

internal static class Z21Binary
{
    public static ushort U16(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);

    public static short I16(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadInt16LittleEndian(data[offset..]);

    public static uint U32(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    public static string Latin1(ReadOnlySpan<byte> bytes)
    {
        // Text stops at the first zero byte, so bytes 41 42 00 43 give "AB"; without a zero the
        // whole span is decoded.
        var zero = bytes.IndexOf((byte)0);
        if (zero >= 0)
            bytes = bytes[..zero];

        return System.Text.Encoding.Latin1.GetString(bytes).Trim();
    }
}
