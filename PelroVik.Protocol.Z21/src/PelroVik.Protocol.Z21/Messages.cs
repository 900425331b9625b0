/*
 * Immutable records for fast-clock data, each exposing through IZ21Message the fixed header
 * constant it corresponds to.
 */
namespace PelroVik.Protocol.Z21;

// IZ21Message: the built declaration is in Software/PelroVik.Protocol.Z21/Z21Messages.cs.

public sealed record Z21FastClockData(
    DayOfWeek Day,
    int Hour,
    int Minute,
    int Second,
    int Rate,
    bool Stopped,
    bool Halted,
    byte Settings) : IZ21Message
{
    public ushort Header => Z21Headers.FastClockData;
}

public sealed record Z21FastClockSettings(
    byte Settings,
    byte Rate,
    DayOfWeek StartDay,
    int StartHour,
    int StartMinute) : IZ21Message
{
    /// <summary>
    /// The settings record always reports the Get header value, 0x00CE.
    /// </summary>
    public ushort Header => Z21Headers.FastClockSettingsGet;
}
