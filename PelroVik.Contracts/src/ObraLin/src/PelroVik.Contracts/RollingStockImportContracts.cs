/*
 * Requests an import preview for a library and reports counts of imported, updated and linked
 * locomotives.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportPreviewRequest(Guid RollingStockLibraryId);

public sealed record RollingStockImportResultDto(
    Guid RollingStockLibraryId,
    int ImportedCount,
    int UpdatedCount,
    int LinkedCount,
    IReadOnlyList<Guid> UpdatedLocomotiveIds,
    DateTimeOffset ImportedAt);
