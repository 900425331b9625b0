/*
 * Holds LocoNet link counters that several components update and read, possibly from different
 * threads. The frame and error counters are longs that are changed and read only through
 * Interlocked, so a read never sees a half-written value. ProtocolState and the slot counts are
 * plain properties.
 */
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Adapter.LocoNet;

/// <summary>
/// Counters of the LocoNet link (frames, checksum errors, echo and LACK failures, slots) and its frame monitor.
/// </summary>
public sealed class LocoNetDiagnostics(LocoNetFrameMonitor monitor)
{
    private long received;
    private long transmitted;
    private long checksumErrors;
    private long echoTimeouts;
    private long lackErrors;

    public LocoNetFrameMonitor Monitor { get; } = monitor;
    public string ProtocolState { get; set; } = "Unknown";
    public long ReceivedFrames => Interlocked.Read(ref received);
    public long TransmittedFrames => Interlocked.Read(ref transmitted);
    public long ChecksumErrorCount => Interlocked.Read(ref checksumErrors);
    public long EchoTimeouts => Interlocked.Read(ref echoTimeouts);
    public long LackErrors => Interlocked.Read(ref lackErrors);
    public int TrackedSlots { get; private set; }
    public int LocomotiveSlots { get; private set; }
    public int DispatchedSlots { get; private set; }

    public void Received(ILocoNetMessage message) => Interlocked.Increment(ref received);
    public void Transmitted() => Interlocked.Increment(ref transmitted);
    /// <summary>
    /// Adds count rather than one, so a single call can report several checksum errors.
    /// </summary>
    public void ChecksumErrors(int count) => Interlocked.Add(ref checksumErrors, count);
    public void EchoTimeout() => Interlocked.Increment(ref echoTimeouts);
    public void LackError() => Interlocked.Increment(ref lackErrors);

    /// <summary>
    /// Overwrites the three slot figures with the latest values instead of adding to them.
    /// </summary>
    public void Slots(int tracked, int locomotive, int dispatched)
    {
        TrackedSlots = tracked;
        LocomotiveSlots = locomotive;
        DispatchedSlots = dispatched;
    }
}
