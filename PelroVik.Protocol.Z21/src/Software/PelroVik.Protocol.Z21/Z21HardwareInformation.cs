/*
 * Defines the flag and code values that Z21ServerMessages turns into reply payloads. Broadcast
 * flags and the hardware type go out as 32-bit little-endian words, while capability flags and the
 * lock code go out as single bytes.
 */
namespace PelroVik.Protocol.Z21;

[Flags] public enum Z21BroadcastFlags : uint {
    None = 0x00000000,
    DrivingAndSwitching = 0x00000001,
    RBus = 0x00000002,
    RailComSubscribedLocomotives = 0x00000004,
    FastClock = 0x00000010,
    SystemState = 0x00000100,
    AllLocomotiveChanges = 0x00010000,
    CanBooster = 0x00020000,
    AllRailComChanges = 0x00040000,
    CanDetector = 0x00080000,
    LocoNetGeneral = 0x01000000,
    LocoNetLocomotives = 0x02000000,
    LocoNetSwitches = 0x04000000,
    LocoNetDetector = 0x08000000
}

[Flags] public enum Z21DeviceCapabilities : byte {
    None = 0x00,
    Dcc = 0x01,
    Motorola = 0x02,
    RailCom = 0x08,
    LocomotiveCommands = 0x10,
    AccessoryCommands = 0x20,
    DetectorCommands = 0x40,
    NeedsUnlockCode = 0x80
}

/// <summary>
/// Values are written unchanged as bytes 0–3 of the hardware-info reply, so 0x00000211 goes out as
/// 11 02 00 00.
/// </summary>
public enum Z21HardwareType : uint {
    Unknown = 0x00000000, Z21Old = 0x00000200, Z21New = 0x00000201,
    SmartRail = 0x00000202, Z21Small = 0x00000203, Z21Start = 0x00000204,
    SingleBooster = 0x00000205, DualBooster = 0x00000206, Z21Xl = 0x00000211,
    Z21XlBooster = 0x00000212, Z21SwitchDecoder = 0x00000301,
    Z21SignalDecoder = 0x00000302
}

public enum Z21LockCode : byte { Unlocked = 0x00, Z21StartLocked = 0x01, Z21StartUnlocked = 0x02, Unknown = 0xFF }
