/*
 * Immutable snapshot of a switch decoder's reported system state, exposed under the same 0xDA
 * header.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21SwitchDecoderSystemState(Int16 Current, Int16 Temperature, UInt16 SupplyVoltage, Byte State, Byte ExtendedState, Byte[] OutputStates, Byte[] OutputConfiguration, Byte[] Settings, UInt16 FirstAddress, UInt16 AddressCount, Byte Mode) : IZ21Message
{
    public UInt16 Header => 0xDA;
}
