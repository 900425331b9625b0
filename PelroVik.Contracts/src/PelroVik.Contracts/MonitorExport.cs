/*
 * Immutable snapshot of monitor entries, with their sequence range, capacity and filter.
 */
namespace PelroVik.Contracts;

public sealed record MonitorExport(
    Guid RuntimeId,
    DateTimeOffset ExportedAtUtc,
    long OldestSequence,
    long LatestSequence,
    int Capacity,
    MonitorExportFilter Filter,
    IReadOnlyList<MonitorEntry> Entries);
