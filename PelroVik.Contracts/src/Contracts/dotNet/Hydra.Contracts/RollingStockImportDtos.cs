/*
 * Records for applying a previewed import: a request pairs a preview id with decisions keyed by
 * external reference, and a result reports imported, merged and skipped counts.
 */
namespace PelroVik.Contracts;

/// <summary>
/// TargetLocomotiveId may be omitted and then defaults to null.
/// </summary>
public sealed record RollingStockImportDecisionDto(
    string ExternalReference,
    string Action,
    Guid? TargetLocomotiveId = null);

public sealed record RollingStockImportApplyRequest(
    Guid PreviewId,
    IReadOnlyList<RollingStockImportDecisionDto> Decisions);

public sealed record RollingStockImportResultDto(
    Guid JobId,
    int Imported,
    int Merged,
    int Skipped,
    IReadOnlyList<Guid> LocomotiveIds,
    DateTimeOffset CompletedAtUtc);
