/*
 * Pairs a CAN network id with a name string, under a fixed header.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21CanDeviceDescription(ushort NetworkId, string Name) : IZ21Message
{
    public UInt16 Header => 0xC8;
}
