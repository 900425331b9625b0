namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Locomotive addresses in the Märklin CAN loc-ID space: Motorola 0x0001..0x00FF, mfx 0x4000 + SID, DCC 0xC000 + address.
/// </summary>
public static class MarklinLocomotiveAddressCodec
{
    /// <summary>Encodes a protocol address as CAN loc ID.</summary>
    public static uint Encode(MarklinLocomotiveProtocol protocol, int address) => protocol switch
    {
        MarklinLocomotiveProtocol.Motorola when address is >= 1 and <= 255 => (uint)address,
        MarklinLocomotiveProtocol.Mfx when address is >= 1 and <= 0x3FFF => 0x4000u + (uint)address,
        MarklinLocomotiveProtocol.Dcc when address is >= 1 and <= 10239 => 0xC000u + (uint)address,
        _ => throw new ArgumentOutOfRangeException(nameof(address), $"Märklin {protocol} locomotive address {address} is out of range."),
    };
}

/// <summary>
/// Accessory addresses in the Märklin CAN loc-ID space: Motorola 0x3000 + (address - 1), DCC 0x3800 + (address - 1).
/// </summary>
public static class MarklinAccessoryAddressCodec
{
    /// <summary>Encodes a 1-based accessory address as CAN loc ID.</summary>
    public static uint Encode(MarklinLocomotiveProtocol protocol, int address) => protocol switch
    {
        MarklinLocomotiveProtocol.Motorola when address is >= 1 and <= 1024 => 0x3000u + (uint)(address - 1),
        MarklinLocomotiveProtocol.Dcc when address is >= 1 and <= 2048 => 0x3800u + (uint)(address - 1),
        _ => throw new ArgumentOutOfRangeException(nameof(address), $"Märklin {protocol} accessory address {address} is out of range."),
    };

    /// <summary>Decodes a CAN loc ID; IDs outside the accessory ranges give <see cref="MarklinLocomotiveProtocol.Unknown"/>.</summary>
    public static (MarklinLocomotiveProtocol Protocol, int Address) Decode(uint locId) => locId switch
    {
        >= 0x3000 and <= 0x33FF => (MarklinLocomotiveProtocol.Motorola, (int)(locId - 0x3000) + 1),
        >= 0x3800 and <= 0x3FFF => (MarklinLocomotiveProtocol.Dcc, (int)(locId - 0x3800) + 1),
        _ => (MarklinLocomotiveProtocol.Unknown, 0),
    };
}
