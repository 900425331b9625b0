/*
 * Serializes each datagram the Z21 monitor captures to one text line, then replays the lines. By
 * default only received datagrams come back, with all packets of a datagram kept together and in
 * order; "tx" selects the transmitted ones instead. A record that deserializes to null is refused
 * with a protocol exception.
 */
namespace PelroVik.Protocol.Z21.Tests;

public class Z21CaptureReplayTests
{
    [Fact]
    public void CapturedDatagramsReplayPerDirectionInOrder()
    {
        var monitor = new Z21ProtocolMonitor();
        var lines = new List<string>();
        monitor.DatagramObserved += record => lines.Add(Z21CaptureReplay.Serialize(record));
        var time = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

        monitor.CaptureDatagram(time, Z21PacketDirection.Transmit, Z21Commands.GetSerialNumber().Encode());
        monitor.CaptureDatagram(time, Z21PacketDirection.Receive,
            Z21DatagramCodec.Encode(Z21ServerMessages.SerialNumber(0x12345678), Z21ServerMessages.TrackPower(true)));
        // The empty line must be skipped by Replay, not rejected.
        lines.Add("");

        var received = Assert.Single(Z21CaptureReplay.Replay(lines));
        var decoder = new Z21MessageDecoder();
        // The received datagram held two packets, and they return in the order they were encoded.
        Assert.Equal(0x12345678u, Assert.IsType<Z21SerialNumberMessage>(decoder.Decode(received.Packets[0])).SerialNumber);
        Assert.True(Assert.IsType<Z21TrackPowerMessage>(decoder.Decode(received.Packets[1])).On);
        Assert.Equal(Z21Headers.SerialNumber, Assert.Single(Assert.Single(Z21CaptureReplay.Replay(lines, "tx")).Packets).Header);
    }

    [Fact]
    public void NullRecordIsRejected()
        => Assert.Throws<Z21ProtocolException>(() => Z21CaptureReplay.Deserialize("null"));
}
