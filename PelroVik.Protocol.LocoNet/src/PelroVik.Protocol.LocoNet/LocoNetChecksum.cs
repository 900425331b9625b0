/*
 * Calculate XORs bytes onto 0xff, so appending its result makes the whole frame XOR to 0xff, which
 * IsValid tests; for example 0x81 gives 0x7E, and 81 7E passes.
 */
namespace PelroVik.Protocol.LocoNet;

public static class LocoNetChecksum
{
    public static byte Calculate(ReadOnlySpan<byte> bytes)
    {
        byte checksum = 0xff;
        foreach (var value in bytes) checksum ^= value;
        return checksum;
    }

    public static bool IsValid(ReadOnlySpan<byte> frame)
    {
        byte checksum = 0;
        foreach (var value in frame) checksum ^= value;
        return checksum == 0xff;
    }
}
