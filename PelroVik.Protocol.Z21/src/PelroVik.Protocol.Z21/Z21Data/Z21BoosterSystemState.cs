/*
 * Holds one immutable snapshot of booster readings: current, filtered current, temperature and
 * voltage for each output, plus supply voltage and four state bytes, under a fixed message header.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21BoosterSystemState(Int16 Output1Current, Int16 Output2Current, Int16 Output1FilteredCurrent, Int16 Output2FilteredCurrent, Int16 Output1Temperature, Int16 Output2Temperature, UInt16 SupplyVoltage, UInt16 Output1Voltage, UInt16 Output2Voltage, Byte CentralState, Byte ExtendedState, Byte ExtendedState2, Byte ExtendedState3) : IZ21Message
{
    /// <summary>
    /// The header is computed, not stored, so every instance reports the same value.
    /// </summary>
    public UInt16 Header => 0xBA;
}
