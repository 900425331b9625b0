/*
 * Decodes Z21 packets into typed messages: X-bus locomotive info, R-bus feedback, and LocoNet
 * frames tunnelled through the Z21, whose message is decoded from the same frame. An X-bus packet
 * with a bad XOR throws. The invalid payloads tested below, and an unknown header, instead come
 * back as an unknown message that keeps the header and a reason.
 */
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Protocol.Z21.Tests;

public class Z21DecoderTests
{
    private readonly Z21MessageDecoder decoder = new();

    [Fact]
    public void XBusLocomotiveInfoIsDecoded()
    {
        // LAN_X_LOCO_INFO: address 3, DCC 128 steps, forward step 64, F0 F1 F5 F13 on.
        var packet = Z21DatagramCodec.Decode(Convert.FromHexString("0F004000EF000304C1110101000038")).Packets[0];

        var info = Assert.IsType<Z21LocomotiveInfo>(decoder.Decode(packet));
        Assert.Equal((3, Z21SpeedStepMode.Dcc128, Z21Direction.Forward, Z21StopKind.None), (info.Address, info.SpeedSteps, info.Direction, info.StopKind));
        // The speed code 65 in 128-step mode is step 64 of 126, so the normalized speed is 64 /
        // 126.
        Assert.Equal(64.0 / 126, info.NormalizedSpeed, 6);
        Assert.Equal([0, 1, 5, 13], info.Functions.Where(pair => pair.Value).Select(pair => pair.Key).Order());
    }

    [Fact]
    public void XBusWithBadXorIsRejected()
        => Assert.Throws<Z21ProtocolException>(() => decoder.Decode(new Z21Packet(Z21Headers.XBus, [0x61, 0x01, 0x61])));

    [Fact]
    public void RBusFeedbackIsDecoded()
    {
        // The first payload byte is the group index, and the remaining ten bytes are one state
        // byte per module.
        var feedback = Assert.IsType<Z21RBusFeedback>(decoder.Decode(new Z21Packet(Z21Headers.RBusDataChanged, [1, 0x81, 0, 0, 0, 0, 0, 0, 0, 0, 0x04])));

        Assert.Equal(1, feedback.GroupIndex);
        Assert.Equal(new byte[] { 0x81, 0, 0, 0, 0, 0, 0, 0, 0, 0x04 }, feedback.ModuleStates);
    }

    [Fact]
    public void LocoNetTunnelPacketCarriesTheDecodedFrame()
    {
        // OPC_GPON (0x83) with its LocoNet checksum 0x7C, received by the Z21 on its LocoNet bus.
        var tunnel = Assert.IsType<Z21LocoNetPacket>(decoder.Decode(new Z21Packet(Z21Headers.LocoNetZ21Rx, [0x83, 0x7C])));

        Assert.Equal(Z21LocoNetDirection.ReceivedByZ21, tunnel.Direction);
        Assert.Equal(0x83, tunnel.Frame.Opcode);
        Assert.Equal(tunnel.Frame, tunnel.Message.Frame);
    }

    /// <summary>
    /// 0x83 ^ 0x7D is 0xFE, not 0xFF, so the tunnelled frame is invalid. Each row must decode to an
    /// unknown message rather than throw.
    /// </summary>
    [Theory]
    [InlineData(0x00A2, "837D", "invalid-payload")]        // tunnelled LocoNet frame with a bad checksum
    [InlineData(0x00CD, "6625000000000000", "invalid-payload")] // fast clock without its XOR checksum
    [InlineData(0x0010, "010203", "unknown-or-invalid-payload")] // serial number must be 4 bytes
    [InlineData(0x00EE, "", "unknown-or-invalid-payload")]
    public void InvalidPayloadsBecomeUnknownMessages(ushort header, string hex, string reason)
    {
        var unknown = Assert.IsType<UnknownZ21Message>(decoder.Decode(new Z21Packet(header, Convert.FromHexString(hex))));

        Assert.Equal((header, reason), (unknown.Header, unknown.Reason));
    }
}
