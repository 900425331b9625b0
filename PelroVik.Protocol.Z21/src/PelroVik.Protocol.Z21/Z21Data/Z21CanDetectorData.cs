/*
 * Holds two detector values for one module port on a CAN network, under a fixed header.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21CanDetectorData(UInt16 NetworkId, UInt16 ModuleAddress, Byte Port, Byte Type, UInt16 Value1, UInt16 Value2) : IZ21Message
{
    public UInt16 Header => 0xC4;
}
