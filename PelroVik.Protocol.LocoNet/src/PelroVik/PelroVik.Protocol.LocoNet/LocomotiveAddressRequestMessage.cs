using System.Runtime.CompilerServices;

namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Represents the LocoNet request for a locomotive slot by primary address.
/// </summary>
/// <param name="Value">The frame of the address request message.</param>
/// <param name="Address">The decoder address to locate or allocate.</param>
public sealed record LocomotiveAddressRequestMessage(LocoNetFrame Value, int Address) : LocoNetMessage(Value, LocoNetMessageCategory.Slots, $"Request slot for address {Address}")
{
    /// <summary>
    /// Creates a locomotive address request message.
    /// </summary>
    /// <param name="address">The decoder address to locate or allocate.</param>
    public static LocomotiveAddressRequestMessage Create(int address)
    {
        // 0x3FFF is the largest value two 7-bit bytes can hold.
        if (address is < 1 or > 0x3FFF)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        const byte opcode = 0xBF;
        Span<byte> payload = stackalloc byte[2];
        // The high seven bits come first, then the low seven: address 300 gives 0x02, 0x2C. The
        // registry decoder reassembles them in the same order.
        payload[0] = (byte) (address >> 7 & 0x7F);
        payload[1] = (byte) (address & 0x7F);

        return new LocomotiveAddressRequestMessage(LocoNetFrame.Create(opcode, payload), address);
    }
}
