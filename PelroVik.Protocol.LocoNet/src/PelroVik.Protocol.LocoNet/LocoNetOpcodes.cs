/*
 * Named byte constants for LocoNet opcodes, grouped by power and bus state, locomotive control,
 * switches, sensors, slot handling, and peer or extended messages; every value has its high bit
 * set.
 */
namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// LocoNet opcode constants.
/// </summary>
public static class LocoNetOpcodes
{
    /// <summary>
    /// Opcodes from 0x80 to 0x9F make two-byte messages: the opcode, then the checksum.
    /// </summary>
    public const byte GlobalPowerOff = 0x82;
    public const byte GlobalPowerOn = 0x83;
    public const byte Idle = 0x85;
    public const byte Busy = 0x81;

    /// <summary>
    /// Opcodes from 0xA0 to 0xBF make four-byte messages: the opcode, two data bytes, then the
    /// checksum.
    /// </summary>
    public const byte LocomotiveSpeed = 0xA0;
    public const byte LocomotiveDirectionFunctions = 0xA1;
    public const byte LocomotiveSoundFunctions = 0xA2;
    public const byte UhlenbrockFunctions9To12 = 0xA3;
    public const byte LocomotiveAddress = 0xBF;

    public const byte SwitchRequest = 0xB0;
    public const byte SwitchReport = 0xB1;
    public const byte SwitchState = 0xBC;
    public const byte SwitchAcknowledged = 0xBD;

    public const byte InputReport = 0xB2;
    public const byte LongAcknowledgement = 0xB4;
    public const byte SlotStatus1 = 0xB5;
    public const byte ConsistFunctions = 0xB6;
    /// <summary>
    /// This opcode falls in 0xC0 to 0xDF, as 0xD4 below does, so both make six-byte messages.
    /// </summary>
    public const byte MultiSense = 0xD0;

    public const byte UnlinkSlots = 0xB8;
    public const byte LinkSlots = 0xB9;
    public const byte MoveSlots = 0xBA;
    public const byte RequestSlotData = 0xBB;

    public const byte UhlenbrockSpecialFunctions = 0xD4;
    /// <summary>
    /// Opcodes from 0xE0 up are variable length, with the byte count carried in the second byte.
    /// </summary>
    public const byte LissyUpdate = 0xE4;
    public const byte PeerTransfer = 0xE5;
    public const byte ExpandedSlotData = 0xE6;
    public const byte SlotReadData = 0xE7;
    public const byte ImmediatePacket = 0xED;
    public const byte WriteSlotData = 0xEF;
}
