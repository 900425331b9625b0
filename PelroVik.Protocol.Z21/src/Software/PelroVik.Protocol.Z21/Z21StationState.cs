/*
 * Defines the byte-sized central-state and mode values carried in station replies. It also defines
 * enums for session health, switch type, packet direction and LocoNet direction.
 */
namespace PelroVik.Protocol.Z21;

/// <summary>
/// Flags can be combined, and Status and SystemState cast the value straight into one payload byte.
/// </summary>
[Flags] public enum Z21CentralState : byte {
    None = 0x00,
    EmergencyStop = 0x01,
    TrackVoltageOff = 0x02,
    ShortCircuit = 0x04,
    ProgrammingMode = 0x20
}

[Flags] public enum Z21CentralStateExtended : byte {
    None = 0x00,
    HighTemperature = 0x01,
    PowerLost = 0x02,
    ExternalShortCircuit = 0x04,
    InternalShortCircuit = 0x08,
    Rcn213Addressing = 0x20
}

public enum Z21SessionHealth { Offline, Degraded, Online, Connecting }
public enum Z21FunctionSwitchType : byte { Off = 0, On = 1, Toggle = 2 }
/// <summary>
/// TurnoutInfo writes this value directly as its last data byte.
/// </summary>
public enum Z21TurnoutPosition : byte { Unknown = 0, Output1 = 1, Output2 = 2, Invalid = 3 }
public enum Z21DecoderMode : byte { Dcc = 0, Motorola = 1 }
public enum Z21PacketDirection { Transmit, Receive }
public enum Z21LocoNetDirection { ReceivedByZ21, TransmittedByZ21, FromLan }
// Z21FunctionStateConfidence: the built declaration is in PelroVik.Protocol.Z21/Z21CaptureReplay.cs.
