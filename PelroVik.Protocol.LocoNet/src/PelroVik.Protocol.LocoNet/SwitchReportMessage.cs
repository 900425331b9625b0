namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// OPC_SW_REP (0xB1): a switch decoder reports an output or a feedback input.
/// <c>SN2 = 0,1,I,L,A10..A7</c> for an input report, <c>SN2 = 0,0,C,T,A10..A7</c> for an output report.
/// </summary>
/// <param name="Value">The frame of the switch report.</param>
/// <param name="Address">The public, 1-based switch address.</param>
/// <param name="InputReport">Whether this reports a feedback input (bit 6) rather than the outputs.</param>
/// <param name="LevelOrThrown">Bit 4: the input level is high, or the thrown output is on.</param>
/// <param name="SwitchInputOrClosed">Bit 5: the switch (not aux) input, or the closed output is on.</param>
public sealed record SwitchReportMessage(LocoNetFrame Value, int Address, bool InputReport, bool LevelOrThrown, bool SwitchInputOrClosed)
    : LocoNetMessage(Value, LocoNetMessageCategory.Switches, $"Switch {Address} report 0x{Value[2]:X2}")
{
    /// <summary>
    /// Gets a value indicating whether the closed output is on (output report) or the input level is high (input report).
    /// </summary>
    public bool ClosedOrHigh => InputReport ? LevelOrThrown : SwitchInputOrClosed;
}
