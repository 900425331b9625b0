/*
 * Checks the LocoNet message registry in both directions. Frames built from an opcode and a hex
 * payload must decode into the expected typed messages and field values. The static Create
 * builders must produce exact frame bytes that the same registry decodes back to equal values.
 * Builder tests also pin the address and value ranges, either by a thrown exception or by
 * clamping. xUnit creates a new instance for each test, so each test gets a fresh registry.
 */
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Protocol.LocoNet.Tests;

public class LocoNetMessageTests
{
    private readonly LocoNetMessageRegistry registry = new();

    /// <summary>
    /// The caller passes only the opcode and the payload, so the checksum byte is supplied by
    /// LocoNetFrame.Create. That is why the bad-checksum test below builds its frame from raw bytes
    /// instead.
    /// </summary>
    private ILocoNetMessage Decode(byte opcode, string payload) => registry.Decode(LocoNetFrame.Create(opcode, Convert.FromHexString(payload)));

    // What the adapter's receive path rests on that no other test here decodes: speed and F9-F12 from other throttles,
    // an expanded slot move (0xD4 without the Uhlenbrock token) that must not be read as functions, an unknown opcode.
    [Theory]
    [InlineData(0xA0, "0340", typeof(LocomotiveSpeedMessage), LocoNetMessageCategory.Locomotive)]
    [InlineData(0xA3, "0402", typeof(UhlenbrockFunctions9To12Message), LocoNetMessageCategory.Functions)]
    [InlineData(0xD4, "01040841", typeof(CategorizedLocoNetMessage), LocoNetMessageCategory.EnhancedSlots)]
    [InlineData(0x8F, "", typeof(UnknownLocoNetMessage), LocoNetMessageCategory.Unknown)]
    public void RegistryDecodesEachMessageKind(int opcode, string payload, Type type, LocoNetMessageCategory category)
    {
        var message = Decode((byte)opcode, payload);

        Assert.IsType(type, message);
        Assert.Equal(category, message.Category);
    }

    [Fact]
    public void RegistryDecodesFieldValues()
    {
        // Slot data carries the address in two seven-bit bytes. The low byte 0x05 and the high
        // byte 0x01 combine as (0x01 << 7) | 0x05 = 0x85.
        var slot = Assert.IsType<SlotDataMessage>(Decode(0xE7, "0E0333054020070001000000"));
        Assert.Equal((3, 0x85, 0x40), ((int)slot.Slot, slot.Address, (int)slot.Speed));

        var peer = Assert.IsType<PeerTransferMessage>(Decode(0xE5, "1001020301810203040005060708"));
        Assert.Equal([0x81, 2, 3, 4, 5, 6, 7, 8], peer.Data);

        var packet = Assert.IsType<ImmediatePacketMessage>(Decode(0xED, "0B7F32010304050000"));
        Assert.Equal(2, packet.Repetitions);
        Assert.Equal([0x83, 4, 5], packet.DccPacket);

        var sense = Assert.IsType<MultiSenseMessage>(Decode(0xD0, "20157D03"));
        // The test subtracts 0x7D << 7 from the transponder address. This checks that the 0x7D
        // byte lands in the high seven bits and 0x03 in the low seven.
        Assert.Equal((5, 3), (sense.Zone, sense.TransponderAddress - (0x7D << 7)));

        var ack = Assert.IsType<LongAcknowledgementMessage>(Decode(0xB4, "3C00"));
        // The acknowledged opcode travels with bit 7 cleared, so 0x3C reads back as 0xBC. A zero
        // second byte reads as not accepted.
        Assert.Equal(((byte)0xBC, false), (ack.RespondingOpcode, ack.Accepted));
    }

    [Fact]
    public void RegistryRejectsBadChecksum()
        => Assert.Throws<ArgumentException>(() => registry.Decode(new LocoNetFrame([0xA0, 0x03, 0x40, 0x1D])));

    /// <summary>
    /// The address is (raw &lt;&lt; 1) + 1, plus one more when the 0x20 bit selects the high input,
    /// so raw 5 gives 11 or 12. The 0x10 bit is the active state. 0x7F with a low nibble of 0x0F
    /// makes raw 2047, hence 4095.
    /// </summary>
    [Theory]
    [InlineData("0530", 12, true)]   // raw 5, high section, active
    [InlineData("0500", 11, false)]  // raw 5, low section, free
    [InlineData("7F0F", 4095, false)] // highest address bits
    public void SensorAddressIsOneBasedPerSection(string payload, int address, bool active)
    {
        var report = Assert.IsType<SensorReportMessage>(Decode(0xB2, payload));
        Assert.Equal((address, active), (report.Address, report.Active));
    }

    /// <summary>
    /// The first byte 0x04 is the zero-based switch number, read back as 5. Because 0x50 and 0x60
    /// add 0x40 to 0x10 and 0x20, the 0x20 bit reads as closed in an output report but as low in an
    /// input report.
    /// </summary>
    [Theory]
    [InlineData("20", true)]   // output report, closed output on
    [InlineData("10", false)]  // output report, thrown output on
    [InlineData("50", true)]   // input report, level high
    [InlineData("60", false)]  // input report, level low
    public void SwitchReportClosedOrHigh(string sn2, bool closedOrHigh)
    {
        var report = Assert.IsType<SwitchReportMessage>(Decode(0xB1, "04" + sn2));
        Assert.Equal((5, closedOrHigh), (report.Address, report.ClosedOrHigh));
    }

    /// <summary>
    /// Address 300 is sent zero-based as 299 = 0x12B, split into the low seven bits 0x2B and the
    /// high bits 0x02. The flags 0x30 mark closed and active, and 0x56 is the complement of 0xB0 ^
    /// 0x2B ^ 0x32.
    /// </summary>
    [Theory]
    [InlineData(300, LocoNetSwitchDirection.Closed, true, "B02B3256")]
    [InlineData(1, LocoNetSwitchDirection.Thrown, false, "B000004F")]
    public void SwitchRequestBuilderMatchesDecoder(int address, LocoNetSwitchDirection direction, bool active, string hex)
    {
        var frame = SwitchRequestMessage.Create(address, direction, active, ensureAddressOutput: true).Frame;

        Assert.Equal(hex, frame.Hex);
        var decoded = Assert.IsType<SwitchRequestMessage>(registry.Decode(frame));
        Assert.Equal((address, direction, active, false), (decoded.Address, decoded.Direction, decoded.Active, decoded.Acknowledgement));
    }

    [Fact]
    public void SwitchBuildersCheckTheAddressRange()
    {
        // The state request stores the address zero-based, so 5 becomes 0x04. The value 2048 is
        // accepted, while 0 and 2049 are refused.
        Assert.Equal("BC0400", SwitchStateRequestMessage.Create(5).Frame.Hex[..6]);
        Assert.Equal(2048, Assert.IsType<SwitchStateRequestMessage>(registry.Decode(SwitchStateRequestMessage.Create(2048).Frame)).Address);
        Assert.Throws<ArgumentOutOfRangeException>(() => SwitchStateRequestMessage.Create(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => SwitchRequestMessage.Create(2049, LocoNetSwitchDirection.Closed, true, ensureAddressOutput: true));
    }

    [Fact]
    public void SpeedAndSlotBuilders()
    {
        // 0x1C is the checksum of A0 03 40. A requested speed of 200 does not throw but is limited
        // to 127. The value 0xFF is masked to its low six bits, 0x3F.
        Assert.Equal("A003401C", LocomotiveSpeedMessage.Create(3, 0x40).Frame.Hex);
        Assert.Equal(127, LocomotiveSpeedMessage.Create(3, 200).Speed);
        Assert.Equal(0x3F, LocomotiveDirectionFunctionsMessage.Create(3, 0xFF).Frame[2]);
        Assert.Equal("BB0700", SlotRequestMessage.Create(7).Frame.Hex[..6]);

        // 1234 = 0x4D2 splits into 1234 >> 7 = 9 and 1234 & 0x7F = 0x52. 0x4000 needs a fifteenth
        // bit and is refused.
        var address = LocomotiveAddressRequestMessage.Create(1234);
        Assert.Equal("BF0952", address.Frame.Hex[..6]);
        Assert.Equal(1234, Assert.IsType<LocomotiveAddressRequestMessage>(registry.Decode(address.Frame)).Address);
        Assert.Throws<ArgumentOutOfRangeException>(() => LocomotiveAddressRequestMessage.Create(0x4000));
    }

    /// <summary>
    /// The kind depends only on the two slot numbers. Source slot 0 is a dispatch get, destination
    /// slot 0 a dispatch put, equal slots an acquire, and any other pair a move. Builder and
    /// decoder must derive the same kind.
    /// </summary>
    [Theory]
    [InlineData(0, 5, SlotMoveKind.DispatchGet)]
    [InlineData(5, 0, SlotMoveKind.DispatchPut)]
    [InlineData(5, 5, SlotMoveKind.Acquire)]
    [InlineData(5, 6, SlotMoveKind.Move)]
    public void SlotMoveKindAgreesBetweenBuilderAndDecoder(byte source, byte destination, SlotMoveKind kind)
    {
        var built = SlotMoveMessage.Create(source, destination);

        Assert.Equal(kind, built.Kind);
        Assert.Equal(kind, Assert.IsType<SlotMoveMessage>(registry.Decode(built.Frame)).Kind);
    }
}
