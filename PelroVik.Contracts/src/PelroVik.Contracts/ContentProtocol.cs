/*
 * Holds the shared constants for the content endpoint and the records for relayed API requests,
 * feedback diagnostics and the paged monitor log.
 */
using System.Text.Json;

namespace PelroVik.Contracts;

public static class ContentProtocol
{
    /// <summary>
    /// A const bound to another const is fixed when this assembly is built, so ApiLevel keeps the
    /// value ObraLinApiLevel.Current had at that time.
    /// </summary>
    public const int ApiLevel = ObraLinApiLevel.Current;
    public const string CursorHeader = "X-ObraLin-Cursor";
    public const string GapHeader = "X-ObraLin-Gap";
    public const string OldestSequenceHeader = "X-ObraLin-Oldest-Sequence";
    public const string LastSequenceHeader = "X-ObraLin-Last-Sequence";
}

public sealed record ContentRequest(Guid ClientId, string Method, string Path, string Body);

public sealed record FeedbackDiagnosticsSnapshot(
    FeedbackDiagnosticsSource Source,
    FeedbackDiagnosticsEntry[] Entries);

public sealed record MonitorSystem(string Id, string Title);

public sealed record MonitorEntry(
    long Sequence,
    Guid? ClientId,
    string? ApiMethod,
    string? ApiPath,
    string Category,
    string Level,
    string SystemId,
    string Message,
    DateTime TimestampUtc);

/// <summary>
/// Cursor, OldestSequence and Gap carry the same paging facts that the cursor, oldest-sequence and
/// gap header names above refer to, while HasMore and Capacity describe the page and the buffer.
/// </summary>
public sealed record MonitorSnapshot(
    Guid RuntimeId,
    long Cursor,
    long OldestSequence,
    int Capacity,
    bool Gap,
    bool HasMore,
    IReadOnlyList<MonitorEntry> Entries,
    IReadOnlyList<MonitorSystem> Systems);
