/*
 * Tests LocoNetFrameParser's framing of a byte stream: checksum checks, noise counting and
 * resynchronisation after broken frames. It also checks the checksum and frame length rules and a
 * round trip of the frames a monitor keeps through the text capture format. The parser carries a
 * partial frame from one Feed call to the next. Each Feed result reports only the frames and error
 * counts found during that call.
 */
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Protocol.LocoNet.Tests;

public class LocoNetFramingTests
{
    [Fact]
    public void ParserExtractsFramesAcrossChunksAndCountsNoiseAndBadChecksum()
    {
        // noise, power on, speed frame with a bad checksum, good speed frame split over two reads
        var stream = Convert.FromHexString("0102837CA0034000A003401C");
        var parser = new LocoNetFrameParser();

        // Splitting after ten of the twelve bytes leaves the last two bytes of the good frame for
        // the second read.
        var first = parser.Feed(stream.AsSpan(0, 10));
        var second = parser.Feed(stream.AsSpan(10));

        Assert.Equal(["837C"], first.Frames.Select(frame => frame.Hex));
        Assert.Equal(["A003401C"], second.Frames.Select(frame => frame.Hex));
        Assert.Equal(1, first.ChecksumErrors + second.ChecksumErrors);
        Assert.Equal(5, first.NoiseBytes + second.NoiseBytes); // 2 leading bytes + the rest of the bad frame
        // Nothing stays buffered once the split frame has been completed.
        Assert.Equal(0, parser.BufferedBytes);
    }

    [Theory]
    [InlineData("A003837C", "837C", 2, 0)]                          // frame cut short by a new opcode
    [InlineData("E702A003401C", "A003401C", 1, 1)]                  // variable length below the minimum
    public void ParserResynchronisesOnBrokenFrames(string hex, string expectedFrames, int noise, int invalidLengths)
    {
        // The whole input goes through a single Feed, so all the counts come from one batch.
        var batch = new LocoNetFrameParser().Feed(Convert.FromHexString(hex));

        Assert.Equal(expectedFrames, string.Concat(batch.Frames.Select(frame => frame.Hex)));
        Assert.Equal(noise, batch.NoiseBytes);
        Assert.Equal(invalidLengths, batch.InvalidLengths);
    }

    [Fact]
    public void VariableLengthFrameIsParsedByItsCountByte()
    {
        // Create adds one byte to the opcode and the twelve given bytes, which makes the 14-byte
        // frame asserted below.
        var slot = LocoNetFrame.Create(0xE7, Convert.FromHexString("0E0333054020070000000000"));

        var batch = new LocoNetFrameParser().Feed(slot.Bytes.Span);

        Assert.Equal(14, Assert.Single(batch.Frames).Length);
    }

    [Fact]
    public void ChecksumAndLengthRules()
    {
        // XOR of all four bytes, A0 ^ 03 ^ 40 ^ 1C, is FF under the LocoNet checksum rule; with 1D
        // the XOR is FE, so the frame below fails.
        Assert.Equal(0x1C, LocoNetChecksum.Calculate([0xA0, 0x03, 0x40]));
        Assert.True(LocoNetChecksum.IsValid([0xA0, 0x03, 0x40, 0x1C]));
        Assert.False(new LocoNetFrame([0xA0, 0x03, 0x40, 0x1D]).HasValidChecksum);
        Assert.Throws<ArgumentException>(() => LocoNetFrame.Create(0xA0, 0x03));          // 4-byte opcode given 3 bytes
        Assert.Throws<ArgumentException>(() => LocoNetFrame.Create(0x20, 0x03, 0x40));    // not an opcode
        // A lone opcode byte is too short to be a frame.
        Assert.Throws<ArgumentOutOfRangeException>(() => new LocoNetFrame([0x83]));
    }

    [Fact]
    public void CaptureReplaysTheFramesTheMonitorKept()
    {
        // Capacity 2 drops the oldest of the three frames added below, so the speed message is not
        // replayed.
        var monitor = new LocoNetFrameMonitor(capacity: 2);
        var registry = new LocoNetMessageRegistry();
        var at = DateTimeOffset.UnixEpoch;
        monitor.Add(at, LocoNetFrameDirection.Transmit, LocomotiveSpeedMessage.Create(1, 10));
        monitor.Add(at, LocoNetFrameDirection.Transmit, SwitchRequestMessage.Create(12, LocoNetSwitchDirection.Thrown, true));
        monitor.Add(at, LocoNetFrameDirection.Receive, registry.Decode(new LocoNetFrame([0x83, 0x7C])));

        // The appended empty line checks that Replay skips blank lines instead of yielding a frame
        // for them.
        var lines = monitor.Snapshot().Select(LocoNetCapture.Serialize).Append("").ToList();
        var replayed = LocoNetCapture.Replay(lines).Select(registry.Decode).ToList();

        Assert.Equal(2, replayed.Count);
        var request = Assert.IsType<SwitchRequestMessage>(replayed[0]);
        Assert.Equal((12, LocoNetSwitchDirection.Thrown, true), (request.Address, request.Direction, request.Active));
        Assert.Equal(LocoNetSystemState.TrackPowerOn, Assert.IsType<SystemLocoNetMessage>(replayed[1]).State);
        // Each serialized line records the decoded message type by its class name.
        Assert.Equal(nameof(SwitchRequestMessage), LocoNetCapture.Deserialize(lines[0]).Type);
        Assert.Throws<FormatException>(() => LocoNetCapture.Deserialize("null"));
    }
}
