/*
 * Records for an import preview: a source entry with its addresses and fingerprint, a candidate
 * locomotive match, and the preview that bundles items for a library.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportSourceDto(
    Guid Id,
    string Model,
    int? DccAddress,
    int? MfxUid,
    string Railway,
    string ManufacturerPrefix,
    string ImportFingerprint);

/// <summary>
/// ImportMatchState is required text while address, name and library id are nullable.
/// </summary>
public sealed record RollingStockImportMatchDto(
    Guid LocomotiveId,
    int? ServerAddress,
    string? Name,
    Guid? RollingStockLibraryId,
    string ImportMatchState);

public sealed record RollingStockImportPreviewDto(
    Guid RollingStockLibraryId,
    string RollingStockModel,
    DateTimeOffset AnalyzedAt,
    IReadOnlyList<RollingStockImportPreviewItemDto> Items);
