/*
 * Declares immutable request and response records for previewing and applying rolling-stock
 * imports, and for describing transfer formats with their field mappings. Preview requests carry
 * content inline as Payload, while apply requests name a FilePath.
 * RollingStockImportPreviewItemDto is shared by the preview and apply responses.
 * RollingStockFilePreviewDto combines a format inspection with an import preview.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record RollingStockImportPreviewRequest(
    string Payload,
    string? FileName,
    Guid? DefaultCollectionId);

/// <summary>
/// Trains and the result record's Trains use the same item type, so preview and apply describe each
/// train in one shape.
/// </summary>
public sealed record RollingStockImportPreviewDto(
    bool Accepted,
    string Message,
    int TotalTrains,
    int NewCount,
    int ExistingCount,
    int InvalidCount,
    IReadOnlyList<RollingStockImportPreviewItemDto> Trains,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Measurements such as power, speed and length are nullable strings rather than numbers.
/// InvalidStopDistances and DuplicateLocomotiveIds are lists of values, not counts.
/// </summary>
public sealed record RollingStockImportPreviewItemDto(
    string MainCatalogNumber,
    bool IdentificationAccepted,
    string IdentificationMessage,
    bool Found,
    Guid? LocomotiveId,
    string? Action,
    string? Error,
    string NormalizedCatalogNumber,
    string Name,
    int? Etcs2BaseAddress,
    int? Etcs2UicNumber,
    string? Country,
    string? Railway,
    string? Category,
    string? HorsepowerKw,
    string? MaxSpeedKmph,
    string? MaxTractiveEffortKn,
    string? LengthMeters,
    string? StopMethod,
    IReadOnlyList<int> InvalidStopDistances,
    int DecoderCount,
    int FunctionCount,
    int ImageCount,
    IReadOnlyList<Guid> DuplicateLocomotiveIds);

/// <summary>
/// Carries only a path, unlike RollingStockFileApplyRequest, which also takes an optional
/// collection and transfer.
/// </summary>
public sealed record RollingStockImportApplyRequest(string FilePath);

public sealed record RollingStockImportResultDto(
    string Message,
    int Created,
    int Updated,
    int Unchanged,
    int Failed,
    IReadOnlyList<RollingStockImportPreviewItemDto> Trains,
    IReadOnlyList<string> Warnings);

/// <summary>
/// The timestamps are nullable, so a definition can exist without creation or update times.
/// </summary>
public sealed record RollingStockTransferDefinitionDto(
    Guid TransferId,
    string Name,
    string Format,
    string Description,
    bool Lossless,
    IReadOnlyList<string> Exports,
    IReadOnlyList<string> Imports,
    IReadOnlyList<RollingStockTransferFieldDto> FieldMappings,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? UpdatedUtc);

/// <summary>
/// Mirrors the definition DTO without timestamps; TransferId is optional here.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    Guid? TransferId,
    string Name,
    string Format,
    string Description,
    bool Lossless,
    IReadOnlyList<string> Exports,
    IReadOnlyList<string> Imports,
    IReadOnlyList<RollingStockTransferFieldDto> FieldMappings);

public sealed record RollingStockTransferFieldDto(
    string FieldId,
    string FieldName,
    string SystemField,
    string ExportQuery,
    string ImportQuery);

/// <summary>
/// Holds matching transfers both as bare IDs and as full definitions.
/// </summary>
public sealed record RollingStockFileInspectionDto(
    string DetectedFormat,
    IReadOnlyList<Guid> SupportedTransferIds,
    IReadOnlyList<RollingStockTransferDefinitionDto> SupportedTransfers,
    bool CanPreview,
    string Summary,
    IReadOnlyList<string> Warnings);

public sealed record RollingStockFilePreviewRequest(
    string Payload,
    string? FileName,
    Guid? DefaultCollectionId,
    Guid? TransferId);

public sealed record RollingStockFilePreviewDto(
    RollingStockFileInspectionDto Inspection,
    RollingStockImportPreviewDto Preview);

/// <summary>
/// Takes the same optional collection and transfer IDs as RollingStockFilePreviewRequest, but a
/// FilePath instead of Payload and FileName.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    string FilePath,
    Guid? DefaultCollectionId,
    Guid? TransferId);
