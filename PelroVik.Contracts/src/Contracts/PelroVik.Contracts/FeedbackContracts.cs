/*
 * Two immutable records carry feedback state: a runtime's control snapshot, and a diagnostics
 * snapshot that nests one alongside recent updates and stream counters.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Callers that omit the last two arguments get ActiveSetupRevision 0 and a null Sources list.
/// </summary>
public sealed record FeedbackControlSnapshot(
    Guid RuntimeId,
    Guid? AdapterId,
    string Availability,
    long Version,
    IReadOnlyList<FeedbackPortRuntimeState> Feedback,
    long ActiveSetupRevision = 0,
    IReadOnlyList<FeedbackSourceStatus>? Sources = null);

public sealed record FeedbackDiagnosticsSnapshot(
    FeedbackControlSnapshot Control,
    IReadOnlyList<FeedbackUpdate> RecentUpdates,
    long UpdatesDroppedTotal,
    bool StreamAttached,
    int StreamSubscribers,
    Guid BackendInstanceId);
