/*
 * Connects a CAN frame monitor to a JSON-lines capture file and reads the file back. Each frame
 * added to the monitor raises FrameObserved, and the handler serializes its timestamp, direction
 * and raw hex to one line. Replay rebuilds frames from those lines, can keep a single direction,
 * and throws on hex it cannot parse.
 */
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Protocol.MarklinCan.Tests;

public sealed class CaptureTests
{
    /// <summary>
    /// Builds the entry from the frame's header fields and the hex of its encoded network datagram.
    /// That hex is what the capture line stores and what Replay decodes.
    /// </summary>
    private static MarklinCanMonitorEntry Entry(MarklinCanFrameDirection direction, MarklinCanFrame frame) =>
        new(DateTimeOffset.UnixEpoch, direction, frame.RawCanId, frame.Priority, frame.Command, frame.Response,
            frame.Hash, frame.Dlc, "", Convert.ToHexString(frame.EncodeNetworkDatagram()), true);

    [Fact]
    public void MonitoredFramesAreWrittenToCaptureAndReplayed()
    {
        var sent = MarklinCanCommands.SetSpeed(0x4006, 0.25).ToFrame(hash: 0x434C);
        var received = new MarklinLocomotiveSpeedMessage(0x4006, 250, IsResponse: true, MessageHash: 0x0300).ToFrame();
        // A capacity of one keeps only the latest entry. So Snapshot holds just the received
        // frame, while the capture file still has both frames.
        var monitor = new MarklinCanFrameMonitor(1);
        var path = Path.Combine(Path.GetTempPath(), $"marklin-capture-{Guid.NewGuid():N}.jsonl");
        // The using block flushes and closes the file before it is read.
        using (var writer = new StreamWriter(path))
        {
            monitor.FrameObserved += value => writer.WriteLine(
                MarklinCanCapture.Serialize(new MarklinCanCaptureEntry(value.Timestamp, value.Direction, value.RawHex)));
            monitor.Add(Entry(MarklinCanFrameDirection.Transmit, sent));
            monitor.Add(Entry(MarklinCanFrameDirection.Receive, received));
            // The trailing blank line checks that Replay skips empty lines instead of failing on
            // them.
            writer.WriteLine();
        }

        try
        {
            Assert.Equal(MarklinCanFrameDirection.Receive, Assert.Single(monitor.Snapshot()).Direction);
            var all = MarklinCanCapture.Replay(File.ReadLines(path)).ToList();
            Assert.Equal([sent.ToString(), received.ToString()], all.Select(frame => frame.ToString()));
            var replies = MarklinCanCapture.Replay(File.ReadLines(path), MarklinCanFrameDirection.Receive).ToList();
            Assert.True(Assert.Single(replies).Response);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void CaptureLineWithBadHexIsRejected()
    {
        var line = MarklinCanCapture.Serialize(new MarklinCanCaptureEntry(DateTimeOffset.UnixEpoch, MarklinCanFrameDirection.Receive, "XYZ"));

        // ToList forces enumeration, so the parse error reaches Assert.Throws.
        Assert.Throws<MarklinCanProtocolException>(() => MarklinCanCapture.Replay([line]).ToList());
    }
}
