/*
 * Immutable records describing a transaction monitor: sequenced entries tagged with their source
 * system, a snapshot grouping entries and systems with cursor and capacity state, and an export
 * filter.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record MonitorEntry(
    long Sequence,
    DateTimeOffset TimestampUtc,
    string SystemId,
    string SystemName,
    string Channel,
    string Direction,
    string Operation,
    string CorrelationId,
    string Outcome,
    string Payload);

public sealed record MonitorSystem(string Id, string Name);

public sealed record MonitorSnapshot(
    Guid RuntimeId,
    long Cursor,
    long OldestSequence,
    int Capacity,
    bool Gap,
    bool HasMore,
    IReadOnlyList<MonitorEntry> Entries,
    IReadOnlyList<MonitorSystem> Systems);

/// <summary>
/// Both criteria are nullable, so either may be left unset.
/// </summary>
public sealed record MonitorExportFilter(string? System, string? Search);
