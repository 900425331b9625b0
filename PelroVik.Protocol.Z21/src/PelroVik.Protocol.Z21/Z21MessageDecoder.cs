/*
 * Turns a received Z21 packet into a typed message. Decode dispatches on the packet header,
 * usually guarded by an exact or minimum payload length, and hands composite payloads to private
 * helpers that read fixed offsets. X-Bus payloads are dispatched a second time on their X header
 * and first data byte. Tunneled LocoNet frames are checksum-checked and then decoded through a
 * registry shared by the decoder instance. Payloads whose header and length match no arm, or whose
 * decoding throws an argument or index error, come back as UnknownZ21Message with the raw bytes
 * and a reason string.
 */
using System.Runtime.CompilerServices;
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Protocol.Z21;

public sealed class Z21MessageDecoder
{
    /// <summary>
    /// Held per decoder instance and used only by DecodeLocoNet, which is why that helper and
    /// Decode are not static.
    /// </summary>
    private readonly LocoNetMessageRegistry locoNet = new();

    public IZ21Message Decode(Z21Packet packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // Taken before the try so the catch can still copy the raw payload into the fallback
        // message.
        ReadOnlySpan<byte> data = packet.Payload.Span;
        try
        {
            // Arm order matters where a header repeats: 0xDA picks the switch-decoder layout for
            // 44 bytes and the signal-decoder layout for 42. Any other length, or an unlisted
            // header, falls to the default arm with reason "unknown-or-invalid-payload". 0x40 and
            // 0xA0–0xA2 accept any length and leave checking to their helpers. For 0xB8 and 0xD8 a
            // first byte of 0xFF yields an empty description instead of Latin-1 text.
            return packet.Header switch
            {
                0x10 when data.Length == 4 => new Z21SerialNumberMessage(Z21Binary.U32(data,0)),
                0x1A when data.Length == 8 => DecodeHardware(data),
                0x18 when data.Length == 1 => new Z21CodeMessage(Enum.IsDefined((Z21LockCode)data[0]) ? (Z21LockCode)data[0] : Z21LockCode.Unknown, data[0]),
                0x51 when data.Length == 4 => new Z21BroadcastFlagsMessage((Z21BroadcastFlags)Z21Binary.U32(data,0)),
                0x60 when data.Length == 3 => new Z21LocomotiveModeMessage((data[0] << 8) | data[1],(Z21DecoderMode)data[2]),
                0x70 when data.Length == 3 => new Z21TurnoutModeMessage((data[0] << 8) | data[1],(Z21DecoderMode)data[2]),
                0x84 when data.Length >= 16 => DecodeSystem(data),
                0x40 => DecodeXBus(data),
                0x80 when data.Length == 11 => new Z21RBusFeedback(data[0], data[1..].ToArray()),
                0x88 when data.Length >= 13 => DecodeRailCom(data),
                0xA0 => DecodeLocoNet(data,Z21LocoNetDirection.ReceivedByZ21),
                0xA1 => DecodeLocoNet(data,Z21LocoNetDirection.TransmittedByZ21),
                0xA2 => DecodeLocoNet(data,Z21LocoNetDirection.FromLan),
                0xA3 when data.Length == 3 => new Z21LocoNetDispatchResult(Z21Binary.U16(data,0),data[2]),
                0xA4 when data.Length >= 3 => new Z21LocoNetDetectorData(data[0],Z21Binary.U16(data,1),data[3..].ToArray()),
                0xC4 when data.Length == 10 => new Z21CanDetectorData(Z21Binary.U16(data,0),Z21Binary.U16(data,2),data[4],data[5],Z21Binary.U16(data,6),Z21Binary.U16(data,8)),
                0xC8 when data.Length == 18 => new Z21CanDeviceDescription(Z21Binary.U16(data,0),Z21Binary.Latin1(data[2..18])),
                0xCA when data.Length == 10 => new Z21CanBoosterState(Z21Binary.U16(data,0),Z21Binary.U16(data,2),Z21Binary.U16(data,4),Z21Binary.U16(data,6),Z21Binary.U16(data,8)),
                0xB8 when data.Length == 32 => new Z21DeviceDescription(packet.Header, data[0] == 0xFF ? "" : Z21Binary.Latin1(data)),
                0xD8 when data.Length == 32 => new Z21DeviceDescription(packet.Header, data[0] == 0xFF ? "" : Z21Binary.Latin1(data)),
                0xBA when data.Length == 24 => DecodeBooster(data),
                0xDA when data.Length == 44 => DecodeSwitchDecoder(data),
                0xDA when data.Length == 42 => DecodeSignalDecoder(data),
                0xE8 when data.Length == 59 && data[0] == 0x06 => DecodeZLink(data[1..]),
                0xCD when data.Length == 8 => DecodeFastClock(data),
                0xCE when data.Length == 4 => DecodeFastClockSettings(data),
                _ => new UnknownZ21Message(packet.Header, data.ToArray(), "unknown-or-invalid-payload")
            };
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException)
        {
            // Checksum failures thrown as ArgumentException by DecodeLocoNet and DecodeFastClock
            // land here, as do index errors raised while reading a payload, so the caller gets
            // reason "invalid-payload" instead of an exception.
            return new UnknownZ21Message(packet.Header, data.ToArray(), "invalid-payload");
        }
    }

    private static IZ21Message DecodeXBus(ReadOnlySpan<byte> payload)
    {
        Z21XBusMessage message = Z21XBusMessage.Decode(payload);
        ReadOnlySpan<byte> data = message.Data.Span;
        // An empty X-Bus data field is treated as sub-command 0, so a bare 0x61 reads as track
        // power off.
        byte subCommand = data.Length > 0 ? data[0] : (byte)0;
        // Most arms need both an X header and a sub-command, plus enough bytes for the fields they
        // read. 0x81 ignores the data entirely. For the CV result, data[1..2] is read big-endian
        // and incremented, so bytes 0x00 0x1C give 29. Anything unmatched keeps its X header and
        // data in Z21UnknownXBusCommandMessage.
        return message.XHeader switch
        {
            0x61 when subCommand == 0x00 => new Z21TrackPowerMessage(false),
            0x61 when subCommand == 0x01 => new Z21TrackPowerMessage(true),
            0x61 when subCommand == 0x02 => new Z21ProgrammingModeMessage(),
            0x61 when subCommand == 0x08 => new Z21ShortCircuitMessage(),
            0x61 when subCommand == 0x12 => new Z21CvFailure(true),
            0x61 when subCommand == 0x13 => new Z21CvFailure(false),
            0x61 when subCommand is 0x82 => new Z21UnknownXBusCommandMessage(message.XHeader, data.ToArray()),
            0x62 when subCommand == 0x22 && data.Length >= 2 => new Z21SystemStatusMessage((Z21CentralState)data[1]),
            0x63 when subCommand == 0x21 && data.Length >= 3 => new Z21XBusVersionMessage(data[1],data[2]),
            0x64 when subCommand == 0x14 && data.Length >= 4 => new Z21CvResult((((data[1]<<8)|data[2])+1),data[3]),
            0xF3 when subCommand == 0x0A && data.Length >= 3 => new Z21FirmwareVersionMessage(Z21FirmwareVersion.FromBytes(data[1],data[2])),
            0x81 => new Z21EmergencyStopMessage(),
            0xEF when data.Length >= 4 => DecodeLocomotive(data),
            0x43 when data.Length >= 3 => new Z21TurnoutInfo((data[0] << 8) | data[1], (Z21TurnoutPosition)(data[2] & 0x03)),
            0x44 when data.Length >= 4 => new Z21ExtendedAccessoryInfo((data[0] << 8) | data[1], data[2], data[3] == 0),
            _ => new Z21UnknownXBusCommandMessage(message.XHeader, data.ToArray())
        };
    }

    private static Z21LocomotiveInfo DecodeLocomotive(ReadOnlySpan<byte> data)
    {
        int address = Z21Commands.DecodeLocomotiveAddress(data[0],data[1]);
        // Bit 0x20 of data[2] selects Motorola, otherwise DCC. The mode then changes how codes 0
        // and 4 in the low three bits are read.
        Z21DecoderMode mode = (data[2] & 0x20) != 0 ? Z21DecoderMode.Motorola : Z21DecoderMode.Dcc;
        // Low three bits of data[2]: 0 gives 14 steps and 4 gives Motorola28 or Dcc128 depending
        // on mode. 2 always gives Dcc28, and every other code falls back to Dcc128.
        Z21SpeedStepMode speedSteps = (data[2] & 0x07) switch
        {
            0 => mode == Z21DecoderMode.Motorola ? Z21SpeedStepMode.Motorola14 : Z21SpeedStepMode.Dcc14,
            2 => Z21SpeedStepMode.Dcc28,
            4 => mode == Z21DecoderMode.Motorola ? Z21SpeedStepMode.Motorola28 : Z21SpeedStepMode.Dcc128,
            _ => Z21SpeedStepMode.Dcc128
        };
        // Z21SpeedCodec reads data[3] under the chosen step mode, so the step mode must be
        // resolved first.
        Z21SpeedValue speed = Z21SpeedCodec.Decode(data[3], speedSteps);
        Dictionary<int,bool> functions = new();
        if (data.Length > 4)
        {
            // In data[4], bit 4 carries F0 and bits 0–3 carry F1–F4.
            functions[0] = (data[4] & 0x10) != 0;
            for (int bit=1; bit<=4; bit++) functions[bit] = (data[4] & (1 << (bit - 1))) != 0;
        }
        // Up to four further bytes data[5..8] add F5–F12, F13–F20 and F21–F28, and the low three
        // bits of the last byte add F29–F31. The loop stops at the payload end, so a short payload
        // just yields fewer keys. Example: b = 1, bit = 0 maps to 5 + 8 + 0 = F13.
        for (int b=0; b<4 && b+5<data.Length; b++)
        {
            int width = b==3 ? 3 : 8;
            for (int bit=0; bit<width; bit++) functions[5 + b*8 + bit] = (data[5+b] & (1<<bit)) != 0;
        }
        // Every function key decoded above is marked Observed. Functions absent from the payload
        // get no entry in either dictionary.
        Dictionary<int,Z21FunctionStateConfidence> confidence = functions.Keys.ToDictionary(number => number, _ => Z21FunctionStateConfidence.Observed);
        // The remaining flags come from bit 0x08 of data[2] and bits 0x40 and 0x20 of data[4].
        return new Z21LocomotiveInfo(address,mode,speedSteps,speed.Direction,speed.Normalized,speed.StopKind,(data[2]&0x08)!=0,(data[4]&0x40)!=0,(data[4]&0x20)!=0,functions,confidence);
    }

    private IZ21Message DecodeLocoNet(ReadOnlySpan<byte> data, Z21LocoNetDirection direction)
    {
        LocoNetFrame frame = new(data);
        // Throwing here routes a bad checksum to the catch in Decode, which reports it as an
        // invalid payload.
        if (!frame.HasValidChecksum)
            throw new ArgumentException("Invalid tunneled LocoNet checksum.");
        // Direction comes from which header arm matched (0xA0, 0xA1 or 0xA2). The raw frame and
        // its registry decoding are both kept.
        return new Z21LocoNetPacket(direction,frame,locoNet.Decode(frame));
    }

    private static Z21HardwareInfoMessage DecodeHardware(ReadOnlySpan<byte> data)
    {
        uint raw = Z21Binary.U32(data,0);
        // Values not defined in Z21HardwareType map to Unknown while the raw value is still kept.
        // Bytes 4–7 hold the BCD firmware version.
        return new Z21HardwareInfoMessage(Enum.IsDefined((Z21HardwareType)raw) ? (Z21HardwareType)raw : Z21HardwareType.Unknown,raw,Z21FirmwareVersion.FromBcd(Z21Binary.U32(data,4)));
    }

    /// <summary>
    /// Fixed offsets for the 0x84 system state. Byte 14 is not read, and bytes past 15 are ignored.
    /// </summary>
    private static Z21SystemStateMessage DecodeSystem(ReadOnlySpan<byte> data) => new(Z21Binary.I16(data,0),Z21Binary.I16(data,2),Z21Binary.I16(data,4),Z21Binary.I16(data,6),Z21Binary.U16(data,8),Z21Binary.U16(data,10),(Z21CentralState)data[12],(Z21CentralStateExtended)data[13],(Z21DeviceCapabilities)data[15]);
    /// <summary>
    /// Bytes 8 and 12 are skipped. Everything after byte 12 becomes the trailing array, which is
    /// empty when the payload is exactly 13 bytes.
    /// </summary>
    private static Z21RailComData DecodeRailCom(ReadOnlySpan<byte> data) => new(Z21Binary.U16(data,0),Z21Binary.U32(data,2),Z21Binary.U16(data,6),data[9],data[10],data[11],data.Length>13?data[13..].ToArray():Array.Empty<byte>());
    private static Z21BoosterSystemState DecodeBooster(ReadOnlySpan<byte> data) => new(Z21Binary.I16(data,0),Z21Binary.I16(data,2),Z21Binary.I16(data,4),Z21Binary.I16(data,6),Z21Binary.I16(data,8),Z21Binary.I16(data,10),Z21Binary.U16(data,12),Z21Binary.U16(data,14),Z21Binary.U16(data,16),data[18],data[19],data[20],data[22]);
    private static Z21SwitchDecoderSystemState DecodeSwitchDecoder(ReadOnlySpan<byte> data) => new(Z21Binary.I16(data,0),Z21Binary.I16(data,2),Z21Binary.U16(data,4),data[6],data[7],data.Slice(8,8).ToArray(),data.Slice(16,8).ToArray(),data.Slice(24,4).ToArray(),Z21Binary.U16(data,32),Z21Binary.U16(data,34),data[42]);
    private static Z21SignalDecoderSystemState DecodeSignalDecoder(ReadOnlySpan<byte> data) => new(Z21Binary.I16(data,0),Z21Binary.I16(data,2),Z21Binary.U16(data,4),data[6],data[7],data.Slice(8,2).ToArray(),data.Slice(10,2).ToArray(),data.Slice(12,4).ToArray(),data.Slice(16,4).ToArray(),data[23],data.Slice(24,4).ToArray(),data.Slice(28,4).ToArray(),Z21Binary.U16(data,32));
    /// <summary>
    /// Receives the 0xE8 payload without its leading 0x06 byte, so offsets here are one less than
    /// in the packet. The two Latin-1 strings take 18 and 33 bytes.
    /// </summary>
    private static Z21ZLinkHardwareInfo DecodeZLink(ReadOnlySpan<byte> data) => new(Z21Binary.U16(data,0),data[2],data[3],Z21Binary.U16(data,4),Z21Binary.Latin1(data.Slice(6,18)),Z21Binary.Latin1(data.Slice(24,33)));
    private static Z21FastClockData DecodeFastClock(ReadOnlySpan<byte> data)
    {
        // The payload must pass its XOR checksum and start with bytes 102 and 0x25. Otherwise the
        // ArgumentException becomes an invalid-payload message in Decode.
        if (!Z21XorChecksum.IsValid(data) || data[0] != 102 || data[1] != 0x25)
            throw new ArgumentException("Invalid fast-clock data.");
        // The day sits in the top three bits of data[2], with the low five bits as the next field.
        // data[3], data[4] and data[5] each contribute their low six bits. data[4] also supplies
        // flags from bits 0x80 and 0x40, and data[6] is passed whole.
        return new Z21FastClockData(FromProtocolDay(data[2] >> 5),data[2] & 0x1F,data[3] & 0x3F,data[4] & 0x3F,data[5] & 0x3F,(data[4] & 0x80)!=0,(data[4] & 0x40)!=0,data[6]);
    }
    private static Z21FastClockSettings DecodeFastClockSettings(ReadOnlySpan<byte> data) => new(data[0],data[1],FromProtocolDay(data[2]>>5),data[2] & 0x1F,data[3] & 0x3F);
    /// <summary>
    /// Protocol day 6 maps to Sunday and every other value is shifted up by one. So 0 becomes
    /// Monday, and 2 becomes (DayOfWeek)3, Wednesday.
    /// </summary>
    private static DayOfWeek FromProtocolDay(int day) => day == 6 ? DayOfWeek.Sunday : (DayOfWeek)(day + 1);
}
