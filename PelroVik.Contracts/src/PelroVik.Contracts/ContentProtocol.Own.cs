/*
 * Records for one feedback diagnostics log entry and for the state of the log source that produced
 * entries.
 */
namespace PelroVik.Contracts;

public sealed record FeedbackDiagnosticsEntry(
    long Sequence,
    string Level,
    string Component,
    string Category,
    string Message,
    DateTime TimestampUtc,
    Guid? ClientId,
    string? ApiMethod,
    string? ApiPath,
    string Summary);

public sealed record FeedbackDiagnosticsSource(
    bool Enabled,
    long LastSequence,
    int Capacity,
    bool IsHistoryComplete,
    string Detail);
