/*
 * Result records returned by the decoder: typed messages report the header they were decoded from,
 * while the unknown record keeps header, raw payload and reason.
 */
namespace PelroVik.Protocol.Z21;

public sealed record UnknownZ21Message(ushort Header,byte[] Payload,string Reason): IZ21Message;
public sealed record Z21SerialNumberMessage(uint SerialNumber): IZ21Message{public ushort Header=>0x10;}
public sealed record Z21HardwareInfoMessage(Z21HardwareType HardwareType,uint RawHardwareType,Z21FirmwareVersion Firmware): IZ21Message{public ushort Header=>0x1A;}
