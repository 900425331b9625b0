/*
 * Turns a LocoNet frame whose checksum is valid into a typed message. The registry keeps one
 * decoder delegate per opcode, and Decode looks up the frame's opcode and runs that decoder,
 * falling back to UnknownLocoNetMessage when none is registered. The constructor fills the table
 * with built-in decoders. Many of them rebuild wider fields from 7-bit data bytes by shifting one
 * byte left by 7 and combining it with another. Several decoders check the frame length or a
 * sub-code first, and return a CategorizedLocoNetMessage carrying only a fixed description when
 * the check fails.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed class LocoNetMessageRegistry
{
    /// <summary>
    /// Keyed by opcode byte. Register assigns through the indexer, so registering an opcode again
    /// replaces its earlier decoder instead of failing.
    /// </summary>
    private readonly Dictionary<byte, Func<LocoNetFrame, ILocoNetMessage>> decoders = new();

    public LocoNetMessageRegistry()
    {
        Register(0x81, frame => new SystemLocoNetMessage(frame, LocoNetSystemState.Busy));
        Register(0x82, frame => new SystemLocoNetMessage(frame, LocoNetSystemState.TrackPowerOff));
        Register(0x83, frame => new SystemLocoNetMessage(frame, LocoNetSystemState.TrackPowerOn));
        Register(0x85, frame => new SystemLocoNetMessage(frame, LocoNetSystemState.EmergencyIdle));
        Register(0xa0, frame => new LocomotiveSpeedMessage(frame, frame[1], frame[2]));
        Register(0xa1, frame => new LocomotiveDirectionFunctionsMessage(frame, frame[1], frame[2]));
        Register(0xa2, frame => new LocomotiveSoundFunctionsMessage(frame, frame[1], frame[2]));
        Register(0xa3, frame => new UhlenbrockFunctions9To12Message(frame, frame[1], frame[2]));
        // The 0x80 bit is OR-ed back onto frame[1], so an operand of 0x3f becomes 0xbf.
        Register(0xb4, frame => new LongAcknowledgementMessage(frame, (byte)(frame[1] | 0x80), frame[2]));
        Register(0xbb, frame => new SlotRequestMessage(frame, frame[1]));
        // The address has 14 bits, with frame[1] holding the upper seven and frame[2] the lower
        // seven; for example, 0x01 and 0x05 give 128 + 5 = 133.
        Register(0xbf, frame => new LocomotiveAddressRequestMessage(frame, frame[2] | (frame[1] << 7)));
        // The kind is chosen in order: source 0 gives DispatchGet, then destination 0 gives
        // DispatchPut, then equal slots give Acquire, and anything else is Move; so 0 to 0 counts
        // as DispatchGet.
        Register(0xba, frame => new SlotMoveMessage(frame, frame[1], frame[2], frame[1] == 0 ? SlotMoveKind.DispatchGet : frame[2] == 0 ? SlotMoveKind.DispatchPut : frame[1] == frame[2] ? SlotMoveKind.Acquire : SlotMoveKind.Move));
        Register(0xb9, frame => new SlotLinkMessage(frame, frame[1], frame[2], Link: true));
        Register(0xb8, frame => new SlotLinkMessage(frame, frame[1], frame[2], Link: false));
        Register(0xe7, frame => DecodeSlot(frame, write: false));
        Register(0xef, frame => DecodeSlot(frame, write: true));
        Register(0xb0, frame => DecodeSwitchRequest(frame, acknowledgement: false));
        Register(0xbd, frame => DecodeSwitchRequest(frame, acknowledgement: true));
        Register(0xbc, frame => new SwitchStateRequestMessage(frame, DecodeSwitchAddress(frame)));
        Register(0xb1, DecodeSwitchReport);
        Register(0xb2, DecodeSensor);
        Register(0xe5, DecodePeerTransfer);
        Register(0xed, DecodeImmediatePacket);
        Register(0xd0, DecodeMultiSense);
        Register(0xd4, DecodeUhlenbrockSpecialFunctions);
        Register(0xe4, DecodeLissy);
        Register(0xe6, frame => new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.EnhancedSlots, "Enhanced/expanded slot data"));
        Register(0xb5, frame => new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.Slots, "Slot status update"));
        Register(0xb6, frame => new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.Consists, "Consist function update"));
    }

    /// <summary>
    /// Can be called after construction to add or override opcodes; a null decoder throws before
    /// the table is touched.
    /// </summary>
    public void Register(byte opcode, Func<LocoNetFrame, ILocoNetMessage> decoder)
    {
        decoders[opcode] = decoder ?? throw new ArgumentNullException(nameof(decoder));
    }

    public ILocoNetMessage Decode(LocoNetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The checksum is checked before lookup, so no decoder ever receives a frame that fails
        // it.
        if (!frame.HasValidChecksum)
            throw new ArgumentException("Cannot decode a frame with an invalid checksum.", nameof(frame));

        // Unregistered opcodes do not throw; they produce a generic message that still carries the
        // frame.
        return decoders.TryGetValue(frame.Opcode, out var decoder)
            ? decoder(frame)
            : new UnknownLocoNetMessage(frame);
    }

    /// <summary>
    /// Only a 14-byte frame takes the extra high bits from frame[9] and frame[12]; any other length
    /// passes 0 for both combined fields, so frame[4]=0x10 with frame[9]=0x01 gives 0x90 at 14
    /// bytes but 0 otherwise.
    /// </summary>
    private static SlotDataMessage DecodeSlot(LocoNetFrame frame, bool write) => frame.Length == 14
        ? new SlotDataMessage(frame, write, frame[2], frame[3], frame[4] | (frame[9] << 7), frame[5], frame[6], frame[7], frame[8], frame[10], frame[11] | (frame[12] << 7))
        : new SlotDataMessage(frame, write, frame[2], frame[3], 0, frame[5], frame[6], frame[7], frame[8], frame[10], 0);

    // The on-wire operand excludes the public LocoNet convention that the first address is 1.
    private static int DecodeSwitchAddress(LocoNetFrame frame) => (1 + frame[1]) + ((frame[2] & 0x0f) << 7);

    /// <summary>
    /// Both switch-request opcodes share this decoder and differ only in the acknowledgement flag;
    /// bit 0x20 of frame[2] selects Closed when set and Thrown when clear.
    /// </summary>
    private static SwitchRequestMessage DecodeSwitchRequest(LocoNetFrame frame, bool acknowledgement) => new(
        frame,
        DecodeSwitchAddress(frame),
        (frame[2] & 0x20) != 0 ? LocoNetSwitchDirection.Closed : LocoNetSwitchDirection.Thrown,
        (frame[2] & 0x10) != 0,
        acknowledgement);

    private static ILocoNetMessage DecodeSwitchReport(LocoNetFrame frame)
    {
        // Bit 0x40 marks an input report, and bits 0x10 and 0x20 are passed on as the two trailing
        // flags.
        var inputReport = (frame[2] & 0x40) != 0;
        return new SwitchReportMessage(frame, DecodeSwitchAddress(frame), inputReport, (frame[2] & 0x10) != 0, (frame[2] & 0x20) != 0);
    }

    private static ILocoNetMessage DecodeSensor(LocoNetFrame frame)
    {
        // For example, frame[1]=5 and frame[2]=0x21 give raw 5 + 128 = 133; bit 0x20 is set, so
        // the public number is 133 * 2 + 2 = 268.
        var raw = frame[1] + ((frame[2] & 0x0f) << 7);
        var high = (frame[2] & 0x20) != 0;
        // Uhlenbrock documents the raw input address as 0-based, while LocoNet.pdf
        // gives the corresponding public decoder-output identity as 1-based:
        // public = raw * 2 + section, where section is 1/low or 2/high.
        return new SensorReportMessage(frame, raw * 2 + (high ? 2 : 1), (frame[2] & 0x10) != 0, high);
    }

    private static ILocoNetMessage DecodePeerTransfer(LocoNetFrame frame)
    {
        // Only 16-byte frames are unpacked; any other length gets a generic categorized result.
        if (frame.Length != 16)
            return new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.PeerTransfer, "Peer transfer (non-standard length)");

        // Two groups of four bytes, at offsets 6 and 11, are each unpacked together with the byte
        // just before them (frame[5] and frame[10]), then joined into one list.
        IReadOnlyList<byte> bytes =
        [
            .. PeerTransferMessage.Unpack(frame.Bytes.Span.Slice(6, 4), frame[5]),
            .. PeerTransferMessage.Unpack(frame.Bytes.Span.Slice(11, 4), frame[10]),
        ];
        // frame[3] is the low half and frame[4] the high half of this 14-bit value.
        return new PeerTransferMessage(frame, frame[2], frame[3] | (frame[4] << 7), bytes);
    }

    private static ILocoNetMessage DecodeImmediatePacket(LocoNetFrame frame)
    {
        if (frame.Length != 11)
        {
            return new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.ImmediatePacket, "Immediate packet (non-standard length)");
        }
        // The data byte count comes from bits 4 to 6 of frame[3], clamped to 1 through 5;
        // frame[3]=0x35 gives 3 data bytes here and the value 5 below.
        var dataLength = Math.Clamp((frame[3] >> 4) & 0x07, 1, 5);
        var data = frame.Bytes.Span.Slice(5, dataLength).ToArray();
        // Bit i of frame[4] restores bit 7 on data[i]; for example, frame[4]=0x02 sets 0x80 on the
        // second byte only.
        for (var index = 0; index < data.Length; index++)
            if ((frame[4] & (1 << index)) != 0)
                data[index] |= 0x80;
        return new ImmediatePacketMessage(frame, (byte)(frame[3] & 0x07), data);
    }

    /// <summary>
    /// Bits 5 and 6 of frame[1] give a two-bit value, and its low five bits plus frame[2] form a
    /// 12-bit value; the low nibble of frame[2] is also passed on separately, and frame[3] and
    /// frame[4] form the last value with frame[3] as the high half.
    /// </summary>
    private static ILocoNetMessage DecodeMultiSense(LocoNetFrame frame) => new MultiSenseMessage(
        frame,
        (byte)((frame[1] >> 5) & 0x03),
        ((frame[1] & 0x1f) << 7) | frame[2],
        frame[2] & 0x0f,
        (frame[3] << 7) | frame[4]);

    private static ILocoNetMessage DecodeUhlenbrockSpecialFunctions(LocoNetFrame frame)
    {
        // Only sub-code 0x20 in frame[1] is decoded as special functions; any other value under
        // this opcode is labelled an expanded slot move.
        if (frame[1] != 0x20)
            return new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.EnhancedSlots, "Expanded slot move");
        return new UhlenbrockSpecialFunctionsMessage(frame, frame[2], frame[3], frame[4]);
    }

    /// <summary>
    /// Frames of 8 bytes or more are decoded fully: frame[2] is passed as a byte, two 14-bit values
    /// are read with the high half first, and the low bit of frame[2] becomes the final flag.
    /// </summary>
    private static ILocoNetMessage DecodeLissy(LocoNetFrame frame)
        => frame.Length < 0x08
            ? new CategorizedLocoNetMessage(frame, LocoNetMessageCategory.LissyMarco, "LISSY/MARCo update")
            : new LissyMarcoMessage(frame, frame[2], frame[3] << 7 | frame[4], frame[5] << 7 | frame[6], (frame[2] & 0x01) != 0);
}

/// <summary>
/// The derived records below compute Category and Summary from their own parameters rather than
/// taking them from callers.
/// </summary>
public abstract record LocoNetMessage(
    LocoNetFrame Frame,
    LocoNetMessageCategory Category,
    string Summary) : ILocoNetMessage;

/// <summary>
/// The summary shows the opcode as two upper-case hex digits, for example "Unknown opcode 0x7F".
/// </summary>
public sealed record UnknownLocoNetMessage(LocoNetFrame Value)
    : LocoNetMessage(Value, LocoNetMessageCategory.Unknown, $"Unknown opcode 0x{Value.Opcode:X2}");
public sealed record CategorizedLocoNetMessage(LocoNetFrame Value, LocoNetMessageCategory MessageCategory, string Name)
    : LocoNetMessage(Value, MessageCategory, Name);
/// <summary>
/// The summary uses the enum member name, for example "System state: TrackPowerOn".
/// </summary>
public sealed record SystemLocoNetMessage(LocoNetFrame Value, LocoNetSystemState State)
    : LocoNetMessage(Value, LocoNetMessageCategory.System, $"System state: {State}");
