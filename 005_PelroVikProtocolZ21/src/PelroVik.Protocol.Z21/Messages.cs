namespace PelroVik.Protocol.Z21;

public interface IZ21Message
{
    ushort Header { get; }
}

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
    public ushort Header => Z21Headers.FastClockSettingsGet;
}
