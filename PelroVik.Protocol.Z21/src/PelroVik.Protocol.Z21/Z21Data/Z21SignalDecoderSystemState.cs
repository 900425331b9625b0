/*
 * Immutable snapshot of a signal decoder's reported system state, exposed as a Z21 message with
 * header 0xDA.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21SignalDecoderSystemState(Int16 Current, Int16 Temperature, UInt16 SupplyVoltage, Byte State, Byte ExtendedState, Byte[] OutputStates, Byte[] OutputConfiguration, Byte[] SignalAspects, Byte[] SignalTypes, Byte Mode, Byte[] Settings, Byte[] Dimming, UInt16 FirstAddress) : IZ21Message
{
    public UInt16 Header => 0xDA;
}
