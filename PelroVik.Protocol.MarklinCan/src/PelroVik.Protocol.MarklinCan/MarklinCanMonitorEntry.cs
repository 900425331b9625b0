namespace PelroVik.Protocol.MarklinCan;

/// <summary>Immutable, UI-friendly CAN event-log row.</summary>
public sealed record MarklinCanMonitorEntry(
    DateTimeOffset Timestamp,
    MarklinCanFrameDirection Direction,
    uint CanId,
    byte Priority,
    MarklinCanCommand Command,
    bool Response,
    ushort Hash,
    byte Dlc,
    string DecodedType,
    string RawHex,
    bool Valid);
