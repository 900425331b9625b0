/*
 * Describes one source record in an import preview with its state, proposed action, target,
 * candidates and differences; MissingFromSource defaults to false.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportPreviewItemDto(
    RollingStockImportSourceDto Source,
    string State,
    string ProposedAction,
    Guid? TargetLocomotiveId,
    IReadOnlyList<RollingStockImportMatchDto> Candidates,
    IReadOnlyList<string> Differences,
    bool MissingFromSource = false);
