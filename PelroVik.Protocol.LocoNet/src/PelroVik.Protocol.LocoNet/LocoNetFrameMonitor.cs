/*
 * Keeps a bounded, thread-safe history of traced frames and notifies listeners of each new one.
 * Add flattens a message into a trace record under a lock, drops the oldest entries beyond
 * Capacity, then raises EntryAdded. Snapshot copies the queue under the same lock, so readers
 * never see it mid-update.
 */
namespace PelroVik.Protocol.LocoNet;

public sealed record LocoNetFrameTrace(DateTimeOffset Timestamp, LocoNetFrameDirection Direction, byte Opcode, string Type, string Summary, string RawHex, bool ChecksumValid);

public sealed class LocoNetFrameMonitor
{
    private readonly object gate = new();
    private readonly Queue<LocoNetFrameTrace> entries = new();

    public LocoNetFrameMonitor(int capacity = 1000)
    {
        if (capacity is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
    }

    public int Capacity { get; }
    public event Action<LocoNetFrameTrace>? EntryAdded;

    public void Add(DateTimeOffset timestamp, LocoNetFrameDirection direction, ILocoNetMessage message)
    {
        LocoNetFrameTrace entry;
        lock (gate)
        {
            entry = new LocoNetFrameTrace(timestamp, direction, message.Frame.Opcode, message.GetType().Name, message.Summary, message.Frame.Hex, message.Frame.HasValidChecksum);
            entries.Enqueue(entry);
            while (entries.Count > Capacity) entries.Dequeue();
        }

        // Raised outside the lock so handlers that call Snapshot or Add cannot block other writers
        // while running.
        EntryAdded?.Invoke(entry);
    }

    public IReadOnlyList<LocoNetFrameTrace> Snapshot()
    {
        lock (gate) return entries.ToArray();
    }
}
