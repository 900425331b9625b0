namespace PelroVik.Protocol.ECoS;

/// <summary>One transmitted command or received ECoS frame, as text.</summary>
public sealed record ECoSMonitorEntry(DateTimeOffset Timestamp, ECoSMonitorDirection Direction, string Text);

/// <summary>Bounded thread-safe trace of the ECoS text protocol in both directions.</summary>
public sealed class ECoSProtocolMonitor
{
    private readonly object gate = new();
    private readonly Queue<ECoSMonitorEntry> entries = new();

    public ECoSProtocolMonitor(int capacity = 1000)
    {
        if (capacity is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
    }

    public int Capacity { get; }
    public event Action<ECoSMonitorEntry>? EntryAdded;

    public void Add(ECoSMonitorEntry entry)
    {
        lock (gate)
        {
            entries.Enqueue(entry);
            while (entries.Count > Capacity) entries.Dequeue();
        }

        EntryAdded?.Invoke(entry);
    }

    public IReadOnlyList<ECoSMonitorEntry> Snapshot()
    {
        lock (gate) return entries.ToArray();
    }
}

/// <summary>Lock-free counters for the ECoS adapter's periodic diagnostics log.</summary>
public sealed class ECoSDiagnostics
{
    private long commands, replies, events, errors, reconnects, controlConflicts, imports;

    public long Commands => Interlocked.Read(ref commands);
    public long Replies => Interlocked.Read(ref replies);
    public long Events => Interlocked.Read(ref events);
    public long Errors => Interlocked.Read(ref errors);
    public long Reconnects => Interlocked.Read(ref reconnects);
    public long ControlConflicts => Interlocked.Read(ref controlConflicts);
    public long Imports => Interlocked.Read(ref imports);

    public void Command() => Interlocked.Increment(ref commands);
    public void Reply() => Interlocked.Increment(ref replies);
    public void Event() => Interlocked.Increment(ref events);
    public void Error() => Interlocked.Increment(ref errors);
    public void Reconnect() => Interlocked.Increment(ref reconnects);
    public void Conflict() => Interlocked.Increment(ref controlConflicts);
    public void Import() => Interlocked.Increment(ref imports);
}
