/*
 * Stores monitor entries in a fixed ring of 5000 slots, addressed by a sequence number that rises
 * by one per record, so only the newest 5000 entries stay readable. Record, Read and Export share
 * one lock. Read returns a filtered page after a cursor together with a gap flag and the systems
 * seen, while Export returns every retained matching entry.
 */
using PelroVik.Contracts;

namespace PelroVik.Server.Monitoring;

/// <summary>
/// In-memory ring of the traffic between the server, its adapters and its clients (REST, SignalR, gRPC),
/// read by the monitor page in pages after a cursor and exported as JSON.
/// </summary>
public sealed class CommunicationMonitor(TimeProvider clock)
{
    /// <summary>
    /// The ring has this many slots; entry n lives in slot (n - 1) mod Capacity.
    /// </summary>
    public const int Capacity = 5000;
    public const int MaxPayloadLength = 4000;
    /// <summary>
    /// Read clamps its limit to the range 1..1000.
    /// </summary>
    private const int MaxReadLimit = 1000;

    private readonly object gate = new();
    private readonly MonitorEntry[] entries = new MonitorEntry[Capacity];
    /// <summary>
    /// Sequence number of the newest entry, or 0 before the first record.
    /// </summary>
    private long latest;

    /// <summary>
    /// A fresh value for each instance, returned with every snapshot and export.
    /// </summary>
    public Guid RuntimeId { get; } = Guid.NewGuid();

    public MonitorEntry Record(
        string systemId,
        string systemName,
        string channel,
        string direction,
        string operation,
        string? correlationId = null,
        string outcome = "ok",
        string? payload = null)
    {
        payload ??= "";
        if (payload.Length > MaxPayloadLength)
        {
            // Example: a 4500-character payload keeps its first 4000 characters plus an ellipsis.
            payload = payload[..MaxPayloadLength] + "…";
        }

        lock (gate)
        {
            var entry = new MonitorEntry(++latest, clock.GetUtcNow(), systemId, systemName, channel, direction, operation, correlationId ?? "", outcome, payload);
            // Example: sequence 5001 lands in slot 0 and overwrites sequence 1.
            entries[(int)((entry.Sequence - 1) % Capacity)] = entry;
            return entry;
        }
    }

    public MonitorSnapshot Read(long? after, string? system, string? search, int limit)
    {
        limit = Math.Clamp(limit, 1, MaxReadLimit);
        lock (gate)
        {
            var oldest = Oldest;
            var all = Range(oldest, latest);
            // The system list uses all retained entries, ignoring the filters, and takes each
            // system's most recent name.
            var systems = all
                .GroupBy(entry => entry.SystemId, StringComparer.Ordinal)
                .Select(group => new MonitorSystem(group.Key, group.Last().SystemName))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A cursor beyond the newest entry belongs to another runtime: start again from the oldest entry.
            var stale = after is { } cursor && cursor > latest;
            // A gap means entries after the cursor were overwritten; for example, latest 7000
            // makes oldest 2001, so cursor 1500 reports a gap while cursor 2000 does not.
            var gap = stale || after is { } value && latest > 0 && value < oldest - 1;
            // A stale cursor matches from the oldest entry but still pages forward through the
            // later branch.
            var matching = all.Where(entry => (after is null || stale || entry.Sequence > after) && Matches(entry, system, search)).ToList();
            IReadOnlyList<MonitorEntry> page;
            bool hasMore;
            long next;
            if (after is null)
            {
                // The first read shows the newest entries.
                page = matching.Skip(Math.Max(0, matching.Count - limit)).ToArray();
                hasMore = false;
                next = latest;
            }
            else
            {
                page = matching.Take(limit).ToArray();
                hasMore = matching.Count > limit;
                // When more entries remain, the cursor stops at the last returned entry; otherwise
                // it moves to latest.
                next = hasMore ? page[^1].Sequence : latest;
            }

            return new MonitorSnapshot(RuntimeId, next, oldest, Capacity, gap, hasMore, page, systems);
        }
    }

    public MonitorExport Export(string? system, string? search, DateTimeOffset now)
    {
        lock (gate)
        {
            var oldest = Oldest;
            var selected = Range(oldest, latest).Where(entry => Matches(entry, system, search)).ToArray();
            return new MonitorExport(RuntimeId, now, oldest, latest, Capacity, new MonitorExportFilter(Normalize(system), Normalize(search)), selected);
        }
    }

    /// <summary>
    /// Example: latest 7000 gives 2001, latest 300 gives 1, and an empty ring gives 0.
    /// </summary>
    private long Oldest => latest == 0 ? 0 : Math.Max(1, latest - Capacity + 1);

    private List<MonitorEntry> Range(long from, long to)
    {
        var result = new List<MonitorEntry>((int)Math.Max(0, to - from + 1));
        // Starting at 1 makes the empty range (0, 0) return no entries.
        for (var sequence = Math.Max(1, from); sequence <= to; sequence++)
        {
            result.Add(entries[(int)((sequence - 1) % Capacity)]);
        }

        return result;
    }

    private static bool Matches(MonitorEntry entry, string? system, string? search)
    {
        // The system filter is an exact ordinal id match, while the search text matches
        // case-insensitively anywhere in the text fields.
        if (Normalize(system) is { } id && !string.Equals(entry.SystemId, id, StringComparison.Ordinal))
        {
            return false;
        }

        if (Normalize(search) is not { } text)
        {
            return true;
        }

        return entry.Operation.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Payload.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.SystemName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Channel.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Direction.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.CorrelationId.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Outcome.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank or whitespace-only filter counts as no filter.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
