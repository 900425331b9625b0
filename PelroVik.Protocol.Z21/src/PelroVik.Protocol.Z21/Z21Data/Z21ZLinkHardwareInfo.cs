/*
 * Hardware, firmware and name details of a Z-Link device, reported under header 0xE8.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21ZLinkHardwareInfo(UInt16 HardwareId, Byte FirmwareMajor, Byte FirmwareMinor, UInt16 FirmwareBuild, string MacAddress, string Name) : IZ21Message
{
    public UInt16 Header => 0xE8;
}
