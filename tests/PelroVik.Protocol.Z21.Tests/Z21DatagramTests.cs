/*
 * Checks how a datagram is split into Z21 packets and built from them. Each packet starts with its
 * own little-endian length, so several packets can share one datagram. Decoding keeps the packets
 * read before a malformed tail and reports one error with its code and byte offset. Encoding
 * refuses a datagram that grows too large.
 */
namespace PelroVik.Protocol.Z21.Tests;

public class Z21DatagramTests
{
    [Fact]
    public void SeveralPacketsShareOneDatagramAndDecodeInOrder()
    {
        var datagram = Z21DatagramCodec.Encode(Z21Commands.GetRBusData(0), Z21Commands.GetRBusData(1), Z21Commands.GetSystemState());

        // Each request is length, header and payload, as in 05 00 81 00 00 for group 0. The
        // system-state request has no payload, so its length is 4.
        Assert.Equal("0500810000" + "0500810001" + "04008500", Convert.ToHexString(datagram));
        var batch = Z21DatagramCodec.Decode(datagram);
        Assert.True(batch.IsValid);
        Assert.Equal(new ushort[] { 0x81, 0x81, 0x85 }, batch.Packets.Select(packet => packet.Header));
        Assert.Equal(new byte[] { 1 }, batch.Packets[1].Payload.ToArray());
        Assert.IsNotType<UnknownZ21Packet>(batch.Packets[0]);
    }

    /// <summary>
    /// The leading packet is 4 bytes, so offset / 4 is the count of surviving packets. A 2-byte
    /// fragment cannot hold a header, a declared length of 3 is below the header size, and a
    /// declared 8 with only 5 bytes left is truncated.
    /// </summary>
    [Theory]
    [InlineData("04001000" + "0500", "truncated-header", 4)]
    [InlineData("03001000", "invalid-length", 0)]
    [InlineData("04001000" + "08001000AA", "truncated-packet", 4)]
    public void MalformedTailKeepsEarlierPacketsAndReportsError(string hex, string code, int offset)
    {
        var batch = Z21DatagramCodec.Decode(Convert.FromHexString(hex));

        Assert.False(batch.IsValid);
        Assert.Equal(offset / 4, batch.Packets.Count);
        var error = Assert.Single(batch.Errors);
        Assert.Equal((code, offset), (error.Code, error.Offset));
    }

    [Fact]
    public void UnknownHeaderIsKeptAsUnknownPacket()
        => Assert.IsType<UnknownZ21Packet>(Z21DatagramCodec.Decode(Convert.FromHexString("0500EE0001")).Packets[0]);

    [Fact]
    public void DatagramLargerThanMtuIsRefused()
    {
        // Each packet is 1004 bytes with its length and header, and two of them together are
        // refused.
        var large = new Z21Packet(Z21Headers.XBus, new byte[1000]);
        Assert.Throws<ArgumentOutOfRangeException>(() => Z21DatagramCodec.Encode(large, large));
    }

    [Fact]
    public void XBusChecksumIsXorOfHeaderAndData()
    {
        // Flipping one bit breaks the XOR and makes decoding throw. A one-byte message also
        // throws.
        var encoded = new Z21XBusMessage(0xE3, [0xF0, 0xC1, 0x2C]).Encode();

        Assert.Equal((byte)(0xE3 ^ 0xF0 ^ 0xC1 ^ 0x2C), encoded[^1]);
        Assert.True(Z21XorChecksum.IsValid(encoded));
        encoded[1] ^= 0x01;
        Assert.Throws<Z21ProtocolException>(() => Z21XBusMessage.Decode(encoded));
        Assert.Throws<Z21ProtocolException>(() => Z21XBusMessage.Decode([0x21]));
    }
}
