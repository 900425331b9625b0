/*
 * Records Z21 traffic for diagnostics and keep-alive timing. Z21ProtocolMonitor holds a capped
 * queue of monitor entries under a lock, and separately publishes raw datagrams as hex capture
 * records through an event. Z21Diagnostics keeps atomic counters and the sets of seen locomotive
 * and accessory addresses. Z21ClientKeepAlive stores the time of the last activity and reports
 * when the configured interval has passed since then.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace PelroVik.Protocol.Z21;

/// <summary>One retained Z21 request/response or traffic-monitor entry.</summary>
public sealed record Z21MonitorEntry(
    DateTimeOffset Timestamp,
    Z21PacketDirection Direction,
    ushort Header,
    string MessageType,
    string Summary,
    string RawHex,
    bool Valid);

/// <summary>Bounded thread-safe trace of received and transmitted Z21 packets.</summary>
public sealed class Z21ProtocolMonitor
{
    private readonly object gate = new();
    private readonly Queue<Z21MonitorEntry> entries = [];
    public Z21ProtocolMonitor(int capacity = 1000)
    {
        // Accepts capacities from 1 through 1,000,000 inclusive.
        if (capacity is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
    }
    public int Capacity { get; }
    public event Action<Z21MonitorEntry>? EntryAdded;
    public event Action<Z21CaptureRecord>? DatagramObserved;
    /// <summary>
    /// Copies the queue while holding the lock, so callers can enumerate the result while other
    /// threads keep adding.
    /// </summary>
    public IReadOnlyList<Z21MonitorEntry> Snapshot() { lock (gate) return [.. entries]; }
    /// <summary>
    /// Drops the oldest entries until the cap holds; with capacity 2, a third Add evicts the first
    /// entry. The event is raised after the lock is released, so handlers never run while holding
    /// the gate.
    /// </summary>
    public void Add(Z21MonitorEntry entry) { lock (gate) { entries.Enqueue(entry); while (entries.Count > Capacity) entries.Dequeue(); } EntryAdded?.Invoke(entry); }
    /// <summary>Exports the exact datagram for later deterministic decoding.</summary>
    public void CaptureDatagram(DateTimeOffset timestamp, Z21PacketDirection direction, ReadOnlySpan<byte> datagram)
        => DatagramObserved?.Invoke(new Z21CaptureRecord(timestamp, direction == Z21PacketDirection.Receive ? "RX" : "TX", Convert.ToHexString(datagram)));
}

/// <summary>Optional lock-free counters for host diagnostics.</summary>
public sealed class Z21Diagnostics
{
    /// <summary>
    /// Used as concurrent sets: the stored value is always 0 and only the keys are counted.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> locomotives = new();
    private readonly ConcurrentDictionary<int, byte> accessories = new();
    private long packetsTransmitted, packetsReceived, invalidPackets, xorErrors, unknownPackets, rBusEvents, railComEvents, locoNetFrames, canDetectorEvents, reconnects;
    public long PacketsTransmitted => Interlocked.Read(ref packetsTransmitted);
    public long PacketsReceived => Interlocked.Read(ref packetsReceived);
    public long InvalidPackets => Interlocked.Read(ref invalidPackets);
    public long XorErrors => Interlocked.Read(ref xorErrors);
    public long UnknownPackets => Interlocked.Read(ref unknownPackets);
    public long RBusEvents => Interlocked.Read(ref rBusEvents);
    public long RailComEvents => Interlocked.Read(ref railComEvents);
    public long LocoNetFrames => Interlocked.Read(ref locoNetFrames);
    public long CanDetectorEvents => Interlocked.Read(ref canDetectorEvents);
    public long Reconnects => Interlocked.Read(ref reconnects);
    public int KnownLocomotives => locomotives.Count;
    public int KnownAccessories => accessories.Count;
    /// <summary>
    /// Updated by Received each time a packet arrives.
    /// </summary>
    public DateTimeOffset? LastResponse { get; private set; }
    public void Transmitted() => Interlocked.Increment(ref packetsTransmitted);
    public void Received(DateTimeOffset now) { Interlocked.Increment(ref packetsReceived); LastResponse = now; }
    public void Invalid() => Interlocked.Increment(ref invalidPackets);
    public void XorError() => Interlocked.Increment(ref xorErrors);
    public void Unknown() => Interlocked.Increment(ref unknownPackets);
    public void RBus() => Interlocked.Increment(ref rBusEvents);
    public void RailCom() => Interlocked.Increment(ref railComEvents);
    public void LocoNet() => Interlocked.Increment(ref locoNetFrames);
    public void Can() => Interlocked.Increment(ref canDetectorEvents);
    public void Reconnect() => Interlocked.Increment(ref reconnects);
    /// <summary>
    /// Writing an existing key overwrites it, so an address seen many times counts once in
    /// KnownLocomotives.
    /// </summary>
    public void Locomotive(int address) => locomotives[address] = 0;
    public void Accessory(int address) => accessories[address] = 0;
}

/// <summary>Keeps an active Z21 UDP client association alive.</summary>
public sealed class Z21ClientKeepAlive
{
    private readonly TimeProvider clock;
    /// <summary>
    /// Raw TimeProvider timestamp held as a long, so Interlocked can read and replace it atomically
    /// from any thread.
    /// </summary>
    private long lastActivity;
    public Z21ClientKeepAlive(TimeSpan interval, TimeProvider? timeProvider = null)
    {
        // Both bounds are exclusive: zero and exactly one minute are rejected.
        if (interval <= TimeSpan.Zero || interval >= TimeSpan.FromMinutes(1)) throw new ArgumentOutOfRangeException(nameof(interval), "Z21 clients must communicate at least once per minute.");
        // Starting the timestamp at construction means IsDue first turns true one interval after
        // creation, not immediately.
        Interval = interval; clock = timeProvider ?? TimeProvider.System; lastActivity = clock.GetTimestamp();
    }
    public TimeSpan Interval { get; }
    public void MarkActivity() => Interlocked.Exchange(ref lastActivity, clock.GetTimestamp());
    /// <summary>
    /// With a 20 second interval and last activity 25 seconds ago, the elapsed time exceeds the
    /// interval and this returns true until MarkActivity is called.
    /// </summary>
    public bool IsDue => clock.GetElapsedTime(Interlocked.Read(ref lastActivity), clock.GetTimestamp()) >= Interval;
}
