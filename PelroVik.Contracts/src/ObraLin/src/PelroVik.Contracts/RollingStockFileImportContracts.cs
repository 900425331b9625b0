/*
 * Asks for and returns a preview of importing rolling stock text into a library.
 */
namespace PelroVik.Contracts;

/// <summary>
/// DocumentText is nullable, so a request may carry only the library id.
/// </summary>
public sealed record RollingStockFilePreviewRequest(
    Guid RollingStockLibraryId,
    string? DocumentText);

public sealed record RollingStockFilePreviewDto(
    Guid RollingStockLibraryId,
    string RollingStockModel,
    Guid? DetectedLayoutId,
    string? DetectedLayoutCode,
    bool GenericTextImportAvailable,
    DateTimeOffset AnalyzedAt,
    IReadOnlyList<string> NotAvailableAreas,
    IReadOnlyList<RollingStockImportPreviewItemDto> Items);
