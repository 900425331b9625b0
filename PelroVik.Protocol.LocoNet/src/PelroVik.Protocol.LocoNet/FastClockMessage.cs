/*
 * Record pairing a raw fast-clock frame with its decoded rate, hour, minute and day.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed record FastClockMessage(
    LocoNetFrame Value,
    byte Rate,
    int Hour,
    int Minute,
    int Day)
    : LocoNetMessage(Value, LocoNetMessageCategory.FastClock, "Fast clock");
