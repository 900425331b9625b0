/*
 * Holds one import preview: its id, an optional digital system, the target library, creation and
 * expiry times, and its items.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockImportPreviewDto(
    Guid PreviewId,
    Guid? DigitalSystemId,
    Guid RollingStockLibraryId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<RollingStockImportPreviewItemDto> Items,
    Guid? TransferDefinitionId = null,
    string SourceKind = "digital-system");
