/*
 * Builds the packets a Z21 station sends as replies. Plain LAN replies put their payload straight
 * into a Z21Packet under a header code. X-BUS replies are built as Z21XBusMessage values, and
 * ToPacket wraps them in a 0x40 packet with an XOR checksum. Shared helpers write 32-bit values,
 * pack firmware numbers as BCD and check address ranges. LocomotiveInfo combines the speed and
 * function codecs into one nine-byte X-BUS body.
 */
namespace PelroVik.Protocol.Z21;

/// <summary>Common shape of a Z21 message identified by its packet header.</summary>
public interface IZ21Message { ushort Header { get; } }

/// <summary>Typed Z21 server messages. Application packets remain available through <see cref="Z21Packet"/>.</summary>
public static class Z21ServerMessages {
    /// <summary>
    /// The serial number is sent as four little-endian bytes under header 0x10 through U32.
    /// </summary>
    public static Z21Packet SerialNumber(uint serialNumber) => U32(0x10, serialNumber);
    public static Z21Packet HardwareInfo(Z21HardwareType hardwareType, Z21FirmwareVersion firmware) {
        // Bytes 0–3 hold the hardware type and bytes 4–7 the BCD firmware, both little-endian.
        // Firmware 1.43 becomes 0x0143 and is stored as 43 01 00 00.
        var data = new byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)hardwareType);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), BcdFirmware(firmware));
        return new(0x1A, data);
    }
    public static Z21Packet Code(Z21LockCode code = Z21LockCode.Unlocked) => new(0x18, [(byte)code]);
    public static Z21Packet BroadcastFlags(Z21BroadcastFlags flags) => U32(0x51, (uint)flags);
    public static Z21Packet XBusVersion(byte version = 0x40, byte commandStationId = 0x12) {
        return new Z21XBusMessage(0x63, [0x21, version, commandStationId]).ToPacket(); }
    public static Z21Packet FirmwareVersion(Z21FirmwareVersion firmware) {
        // Major and minor each travel as one BCD byte, so each must be 0–99 or Bcd throws.
        return new Z21XBusMessage(0xF3, [0x0A, Bcd(firmware.Major), Bcd(firmware.Minor)]).ToPacket(); }
    public static Z21Packet Status(Z21CentralState state) {
        return new Z21XBusMessage(0x62, [0x22, (byte)state]).ToPacket(); }
    public static Z21Packet TrackPower(bool on) { return new Z21XBusMessage(0x61, [(byte)(on ? 1 : 0)]).ToPacket(); }
    public static Z21Packet EmergencyStop() => new Z21XBusMessage(0x81, [0x00]).ToPacket();
    public static Z21Packet UnknownCommand() => new Z21XBusMessage(0x61, [0x82]).ToPacket();
    public static Z21Packet SystemState(Z21CentralState state, Z21DeviceCapabilities capabilities,
        short mainCurrent = 0, short programmingCurrent = 0, short temperature = 0,
        ushort supplyVoltage = 0, ushort trackVoltage = 0) {
        // Bytes 0–11 hold six 16-bit little-endian readings, byte 12 the central state and byte 15
        // the capability flags. Bytes 13 and 14 stay zero.
        var data = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(data, mainCurrent);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(2), programmingCurrent);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(4), mainCurrent);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(6), temperature);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), supplyVoltage);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10), trackVoltage);
        data[12] = (byte)state; data[15] = (byte)capabilities;
        return new(0x84, data);
    }
    public static Z21Packet LocomotiveMode(int address, Z21DecoderMode mode) {
        // The address is limited to 0–65535 and sent high byte first, so address 300 becomes 01
        // 2C, followed by the mode byte.
        ValidateAddress(address, 0, 0xFFFF);
        return new Z21Packet(0x60, [(byte)(address >> 8), (byte)address, (byte)mode]); }
    public static Z21Packet TurnoutMode(int address, Z21DecoderMode mode) {
        ValidateAddress(address, 0, 0xFFFF);
        return new Z21Packet(0x70, [(byte)(address >> 8), (byte)address, (byte)mode]); }
    public static Z21Packet LocomotiveInfo(int address, Z21SpeedStepMode speedSteps, Z21Direction direction,
        double normalizedSpeed, Z21StopKind stop, IReadOnlyDictionary<int, bool> functions, bool busy = false) {
        ArgumentNullException.ThrowIfNull(functions);
        var encodedAddress = Z21Commands.EncodeLocomotiveAddress(address);
        // The mode byte carries the speed-step format: 0, 2 or 4 for DCC 14/28/128, and 0x20 or
        // 0x24 for Motorola 14/28. Any other mode throws.
        var mode = speedSteps switch {
            Z21SpeedStepMode.Dcc14 => (byte)0,
            Z21SpeedStepMode.Dcc28 => (byte)2,
            Z21SpeedStepMode.Dcc128 => (byte)4,
            Z21SpeedStepMode.Motorola14 => (byte)0x20,
            Z21SpeedStepMode.Motorola28 => (byte)0x24,
            _ => throw new ArgumentOutOfRangeException(nameof(speedSteps))
        };
        // Busy adds bit 0x08 to the format byte, so DCC 28 while busy gives 0x0A.
        if (busy) mode |= 0x08;
        var data = new byte[9];
        data[0] = encodedAddress.High; data[1] = encodedAddress.Low; data[2] = mode;
        // Byte 3 is the drive byte from Z21SpeedCodec, so the speed range check and the direction
        // bit come from there.
        data[3] = Z21SpeedCodec.Encode(normalizedSpeed, speedSteps, direction, stop);
        // Bytes 4–7 take function groups 0, 1, 3 and 4 in that order, and group 2 is merged in
        // later.
        data[4] = Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.Groups[0], functions);
        data[5] = Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.Groups[1], functions);
        data[6] = Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.Groups[3], functions);
        data[7] = Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.Groups[4], functions);
        // Functions 29–31 fill bits 0–2 of byte 8, and a function missing from the dictionary
        // counts as off.
        for (int f = 29; f <= 31; f++) if (functions.GetValueOrDefault(f)) data[8] |= (byte)(1 << (f - 29));
        // Group 2 is shifted into the upper nibble of byte 5 and ORed over group 1. This step must
        // run after byte 5 is first assigned, or the assignment would erase it.
        data[5] |= (byte)(Z21FunctionCodec.EncodeGroup(Z21FunctionCodec.Groups[2], functions) << 4);
        var message = new Z21XBusMessage(0xEF, data);
        return message.ToPacket();
    }
    public static Z21Packet TurnoutInfo(int functionAddress, Z21TurnoutPosition position) {
        // The function address is bounded to 0–0x7FF and written high byte first, before the
        // position byte.
        ValidateAddress(functionAddress, 0, 0x7FF);
        var message = new Z21XBusMessage(0x43, [(byte)(functionAddress >> 8), (byte)functionAddress, (byte)position]);
        return message.ToPacket();
    }
    private static Z21Packet U32(ushort header, uint value) { var data = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(data, value); return new(header, data); }
    private static uint BcdFirmware(Z21FirmwareVersion firmware) => ((uint)Bcd(firmware.Major) << 8) | Bcd(firmware.Minor);
    /// <summary>
    /// Packed BCD puts the tens in the high nibble and the units in the low nibble, so 43 becomes
    /// 0x43. Values outside 0–99 throw.
    /// </summary>
    private static byte Bcd(int value) {
        if (value is < 0 or > 99) throw new ArgumentOutOfRangeException(nameof(value));
        return (byte)((value / 10 << 4) | (value % 10));
    }
    private static void ValidateAddress(int value, int minimum, int maximum) { if (value < minimum || value > maximum) throw new ArgumentOutOfRangeException(nameof(value)); }
}
