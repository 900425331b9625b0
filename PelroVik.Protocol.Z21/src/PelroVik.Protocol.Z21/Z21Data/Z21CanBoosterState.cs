/*
 * Holds one CAN booster reading, keyed by network id and output port, under a fixed header.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21CanBoosterState(UInt16 NetworkId, UInt16 OutputPort, UInt16 State, UInt16 TrackVoltage, UInt16 Current) : IZ21Message
{
    public UInt16 Header => 0xCA;
}
