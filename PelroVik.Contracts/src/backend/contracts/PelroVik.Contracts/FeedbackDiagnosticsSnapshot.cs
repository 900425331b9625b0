/*
 * Holds feedback diagnostics counts beside module id lists; the counts are stored values, not
 * derived from those lists.
 */
namespace PelroVik.Contracts;

public sealed record FeedbackDiagnosticsSnapshot
{
    public int ModuleCount { get; init; }

    public int ChannelCount { get; init; }

    public int ActiveChannelCount { get; init; }

    public int QueueWarningCount { get; init; }

    public IReadOnlyList<Guid> ModuleIds { get; init; } = [];

    public IReadOnlyList<Guid> ActiveChannelModuleIds { get; init; } = [];
}
