/*
 * Immutable records that each carry one kind of Z21 message content, from track power and
 * emergency stop through locomotive, turnout and extended accessory status. Every record here
 * implements IZ21Message with the same fixed Header value of 0x40, so only the record type and its
 * fields tell them apart.
 */
namespace PelroVik.Protocol.Z21;

public sealed record Z21TrackPowerMessage(bool On) : IZ21Message
{
  public ushort Header => 0x40;
}

public sealed record Z21EmergencyStopMessage : IZ21Message
{
  public ushort Header => 0x40;
}

public sealed record Z21ProgrammingModeMessage : IZ21Message
{
  public ushort Header => 0x40;
}

public sealed record Z21ShortCircuitMessage : IZ21Message
{
  public ushort Header => 0x40;
}

/// <summary>
/// Record equality compares Data by reference, so two messages holding equal bytes in different
/// arrays are not equal.
/// </summary>
public sealed record Z21UnknownXBusCommandMessage(byte XHeader, byte[] Data) : IZ21Message
{
  public ushort Header => 0x40;
}

public sealed record Z21LocomotiveInfo(
  int Address,
  Z21DecoderMode DecoderMode,
  Z21SpeedStepMode SpeedSteps,
  Z21Direction Direction,
  double NormalizedSpeed,
  Z21StopKind StopKind,
  bool Busy,
  bool DoubleTraction,
  bool SmartSearch,
  System.Collections.Generic.IReadOnlyDictionary<int, bool> Functions,
  System.Collections.Generic.IReadOnlyDictionary<int, Z21FunctionStateConfidence> FunctionConfidence) : IZ21Message
{
  public ushort Header => 0x40;
}

public sealed record Z21TurnoutInfo(int FunctionAddress, Z21TurnoutPosition Position) : IZ21Message
{
  public ushort Header => 0x40;
}

public sealed record Z21ExtendedAccessoryInfo(int RawAddress, byte State, bool Valid) : IZ21Message
{
  public ushort Header => 0x40;
}
