/*
 * Builds the client request packets for a Z21 station. Simple requests carry only their header and
 * any fixed data, while driving, function, turnout and accessory requests are built as LAN_X
 * messages and converted with ToPacket. Address checks throw ArgumentOutOfRangeException before
 * any bytes are built. Every LAN_X locomotive request encodes its address through
 * EncodeLocomotiveAddress.
 */
namespace PelroVik.Protocol.Z21;

/// <summary>Client requests sent to a Z21 station. LAN_X requests are wrapped in a 0x40 packet with their XOR checksum.</summary>
public static class Z21Commands {
    public static Z21Packet GetSerialNumber() => new(Z21Headers.SerialNumber);
    public static Z21Packet GetCode() => new(Z21Headers.Code);
    public static Z21Packet GetHardwareInfo() => new(Z21Headers.HardwareInfo);
    public static Z21Packet Logoff() => new(Z21Headers.Logoff);
    public static Z21Packet GetFirmwareVersion() => new Z21XBusMessage(0xF1, [0x0A]).ToPacket();
    public static Z21Packet SetBroadcastFlags(Z21BroadcastFlags flags) {
        // The 32-bit flag mask is written little-endian, low byte first.
        var data = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)flags);
        return new(Z21Headers.SetBroadcastFlags, data);
    }
    public static Z21Packet GetBroadcastFlags() => new(Z21Headers.GetBroadcastFlags);
    public static Z21Packet GetSystemState() => new(Z21Headers.SystemStateGetData);
    /// <summary>
    /// Byte 0x81 switches track power on and 0x80 switches it off.
    /// </summary>
    public static Z21Packet SetTrackPower(bool on) => new Z21XBusMessage(0x21, [(byte)(on ? 0x81 : 0x80)]).ToPacket();
    public static Z21Packet EmergencyStopAll() => new Z21XBusMessage(0x80).ToPacket();

    public static Z21Packet SetLocomotiveMode(int address, Z21DecoderMode mode) {
        ValidateAddress(address, 0, 0xFFFF);
        // Unlike the LAN_X requests, the address goes out as plain big-endian 16 bits without the
        // 0xC0 marker, and address 0 is accepted.
        return new(Z21Headers.SetLocoMode, [(byte)(address >> 8), (byte)address, (byte)mode]);
    }
    public static Z21Packet GetLocomotiveInfo(int address) {
        var (high, low) = EncodeLocomotiveAddress(address);
        return new Z21XBusMessage(0xE3, [0xF0, high, low]).ToPacket();
    }
    public static Z21Packet SetLocomotiveDrive(int address, double normalizedSpeed, Z21SpeedStepMode speedSteps,
        Z21Direction direction, Z21StopKind stop) {
        var (high, low) = EncodeLocomotiveAddress(address);
        var speed = Z21SpeedCodec.Encode(normalizedSpeed, speedSteps, direction, stop);
        // 0x10 ORed with the speed-step code from Z21SpeedCodec selects the drive command, and the
        // speed byte is computed from the speed, step mode, direction and stop kind.
        return new Z21XBusMessage(0xE4, [(byte)(0x10 | Z21SpeedCodec.CommandMode(speedSteps)), high, low, speed]).ToPacket();
    }
    /// <summary>LAN_X_SET_LOCO_FUNCTION: switch type in the two high bits, the function index in the six low bits.</summary>
    public static Z21Packet SetLocomotiveFunction(int address, int function, Z21FunctionSwitchType switchType,
        Z21FirmwareVersion firmware) {
        // The index must fit in the six low bits and must not exceed the firmware's maximum
        // command function.
        if (function is < 0 or > 0x3F || function > Z21FunctionCodec.ForFirmware(firmware).MaximumCommandFunction)
            throw new ArgumentOutOfRangeException(nameof(function));
        var (high, low) = EncodeLocomotiveAddress(address);
        // Example: function 5 with a switch type whose value is 1 gives 0x40 | 5 = 0x45.
        return new Z21XBusMessage(0xE4, [0xF8, high, low, (byte)(((byte)switchType << 6) | function)]).ToPacket();
    }
    /// <summary>LAN_X_SET_LOCO_FUNCTION_GROUP: sends the whole group that contains <paramref name="function"/>.</summary>
    public static Z21Packet SetLocomotiveFunctionGroup(int address, int function, IReadOnlyDictionary<int, bool> states,
        Z21FirmwareVersion firmware) {
        ArgumentNullException.ThrowIfNull(states);
        // GroupFor picks the group from the function number and firmware, and EncodeGroup builds
        // that group's byte from states.
        var group = Z21FunctionCodec.GroupFor(function, firmware);
        var (high, low) = EncodeLocomotiveAddress(address);
        return new Z21XBusMessage(0xE4, [group.Group, high, low, Z21FunctionCodec.EncodeGroup(group, states)]).ToPacket();
    }
    /// <summary>LAN_X_SET_LOCO_E_STOP, available from firmware 1.43.</summary>
    public static Z21Packet EmergencyStopLocomotive(int address, Z21FirmwareVersion firmware) {
        // Older firmware is refused with NotSupportedException before the address is checked.
        if (firmware < new Z21FirmwareVersion(1, 43))
            throw new NotSupportedException($"LAN_X_SET_LOCO_E_STOP needs firmware 1.43 or later, not {firmware}.");
        var (high, low) = EncodeLocomotiveAddress(address);
        return new Z21XBusMessage(0x92, [high, low]).ToPacket();
    }

    /// <summary>LAN_X_SET_TURNOUT: 10Q0A00P, where P selects the output (1 = closed) and A activates it.</summary>
    public static Z21Packet SetTurnout(int functionAddress, bool closed, bool active, bool queue) {
        ValidateAddress(functionAddress, 0, 0x7FF);
        // Example: closed, active and not queued gives 0x80 | 0x08 | 0x01 = 0x89.
        var command = (byte)(0x80 | (queue ? 0x20 : 0) | (active ? 0x08 : 0) | (closed ? 0x01 : 0));
        // The 11-bit address is split high byte first, so 0x123 gives 0x01 then 0x23.
        return new Z21XBusMessage(0x53, [(byte)(functionAddress >> 8), (byte)functionAddress, command]).ToPacket();
    }
    public static Z21Packet GetTurnoutInfo(int functionAddress) {
        ValidateAddress(functionAddress, 0, 0x7FF);
        return new Z21XBusMessage(0x43, [(byte)(functionAddress >> 8), (byte)functionAddress]).ToPacket();
    }
    public static Z21Packet SetExtendedAccessory(int rawAddress, byte state) {
        ValidateAddress(rawAddress, 0, 0x7FF);
        // Extended accessories use the same 0..0x7FF raw address range and high-byte-first split
        // as the turnout requests.
        return new Z21XBusMessage(0x54, [(byte)(rawAddress >> 8), (byte)rawAddress, state, 0x00]).ToPacket();
    }
    public static Z21Packet GetExtendedAccessoryInfo(int rawAddress) {
        ValidateAddress(rawAddress, 0, 0x7FF);
        return new Z21XBusMessage(0x44, [(byte)(rawAddress >> 8), (byte)rawAddress, 0x00]).ToPacket();
    }

    /// <summary>LAN_RMBUS_GETDATA for feedback group 0 (modules 1-10) or 1 (modules 11-20).</summary>
    public static Z21Packet GetRBusData(byte groupIndex) {
        ValidateAddress(groupIndex, 0, 1);
        return new(Z21Headers.RBusGetData, [groupIndex]);
    }
    /// <summary>LAN_CAN_DETECTOR query (type 0x00) for one network id; 0xD000 asks all detectors.</summary>
    public static Z21Packet GetCanDetectors(ushort networkId) => new(Z21Headers.CanDetector, [0x00, (byte)networkId, (byte)(networkId >> 8)]);

    /// <summary>Locomotive address bytes; addresses from 128 carry 0xC0 in the high byte.</summary>
    public static (byte High, byte Low) EncodeLocomotiveAddress(int address) {
        ValidateAddress(address, 1, 9999);
        // Example: 3 gives (0x00, 0x03), and 1234 (0x04D2) gives (0xC4, 0xD2), where 0xC0 marks
        // the long address.
        return ((byte)((address >> 8) | (address >= 128 ? 0xC0 : 0)), (byte)address);
    }
    /// <summary>
    /// Masking with 0x3F drops the 0xC0 marker, so (0xC4, 0xD2) decodes back to 1234.
    /// </summary>
    public static int DecodeLocomotiveAddress(byte high, byte low) => ((high & 0x3F) << 8) | low;

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static void ValidateAddress(int value, int minimum, int maximum) { if (value < minimum || value > maximum) throw new ArgumentOutOfRangeException(nameof(value)); }
}
