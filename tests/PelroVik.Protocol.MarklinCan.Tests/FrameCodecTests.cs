/*
 * Checks the conversion between CAN frames and 13-byte network datagrams, and the packing of
 * priority, command, response flag and hash into the 29-bit identifier. It also checks the hash
 * rules: derivation from a UID, the sequence-number encoding, and the manager that moves to
 * another hash on a collision.
 */
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Protocol.MarklinCan.Tests;

public sealed class FrameCodecTests
{
    [Fact]
    public void SpeedCommandEncodesToThirteenByteDatagramAndDecodesBack()
    {
        var frame = MarklinCanCommands.SetSpeed(0x4006, 0.5).ToFrame(hash: 0x4711);

        var datagram = frame.EncodeNetworkDatagram();

        // The layout is four big-endian identifier bytes, DLC 6, then eight data bytes. The speed
        // 0.5 becomes 0x01F4 = 500, and the two bytes past the DLC stay zero.
        Assert.Equal("06084711060000400601F40000", Convert.ToHexString(datagram));
        var decoded = MarklinCanFrame.DecodeNetworkDatagram(datagram);
        Assert.Equal(MarklinCanCommand.LocomotiveSpeed, decoded.Command);
        Assert.Equal((byte)MarklinCanPriority.Normal, decoded.Priority);
        Assert.False(decoded.Response);
        Assert.Equal(0x4711, decoded.Hash);
        Assert.Equal("0000400601F4", Convert.ToHexString(decoded.Data, 0, decoded.Dlc));
    }

    [Theory]
    [InlineData("00080000060000400601F400")]       // 12 bytes
    [InlineData("00080000060000400601F4000000")]   // 14 bytes
    [InlineData("00080000090000400601F40000")]     // DLC 9
    [InlineData("00080000040000400601F40000")]     // bytes beyond DLC not zero
    [InlineData("20080000060000400601F40000")]     // identifier wider than 29 bits
    public void MalformedDatagramIsRejected(string hex)
    {
        Assert.Throws<MarklinCanProtocolException>(() => MarklinCanFrame.DecodeNetworkDatagram(Convert.FromHexString(hex)));
    }

    [Fact]
    public void CanIdentifierCarriesPriorityCommandResponseAndHash()
    {
        // Reading 0x0223434C: bit 16 is the response flag, (id >> 17) & 0xFF gives command 0x11,
        // the bits above that give priority 1, and the low 16 bits are the hash. A priority of 16
        // needs a fifth bit and is refused.
        var id = MarklinCanIdCodec.Encode(MarklinCanPriority.Feedback, MarklinCanCommand.S88Event, true, 0x434C);

        Assert.Equal(0x0223434Cu, id);
        Assert.Equal(new MarklinCanIdentifier(1, MarklinCanCommand.S88Event, true, 0x434C), MarklinCanIdCodec.Decode(id));
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinCanIdCodec.Encode(16, MarklinCanCommand.System, false, 0));
    }

    [Fact]
    public void HashFromUidHasFixedBitsAndSequenceSkipsThem()
    {
        // 0x1234 ^ 0x5678 = 0x444C. Clearing bits 7 to 9 gives 0x404C, and setting them to 0b110
        // gives 0x434C.
        var hash = MarklinCanHash.FromUid(0x12345678);

        Assert.Equal(0x434C, hash);
        Assert.Equal(0b110, (hash >> 7) & 0b111);
        // Sequence numbers skip bits 7 to 9. 0x85 keeps its low seven bits 0x05 and moves the rest
        // to bit 10 (0x0400), giving 0x0405. That leaves 13 usable bits, so 8192 is refused.
        Assert.Equal(0x0405, MarklinCanHash.EncodeSequence(0x85));
        Assert.Equal(0x85, MarklinCanHash.DecodeSequence(0x0405));
        Assert.Throws<ArgumentOutOfRangeException>(() => MarklinCanHash.EncodeSequence(8192));
    }

    [Fact]
    public void HashManagerMovesToFreeHashOnlyOnCollision()
    {
        var manager = new MarklinCanHashManager(0x12345678);

        // An unrelated hash is not a collision. Seeing its own hash 0x434C is one, and the manager
        // moves to 0x434D.
        Assert.False(manager.Observe(0x1111));
        Assert.True(manager.Observe(0x434C));

        Assert.Equal(0x434D, manager.Current);
        Assert.Equal(1, manager.CollisionCount);
    }
}
