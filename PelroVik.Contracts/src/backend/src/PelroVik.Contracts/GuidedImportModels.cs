/*
 * Records for importing rolling stock from CSV text or other file formats. Inspection reports a
 * format, its options and a message. Preview results carry Created, Updated, Unchanged, Conflicts
 * and Failures counts, and each apply request mirrors its preview request field for field.
 * Transfer definitions hold ordered field mappings that file requests reference through
 * TransferDefinitionId.
 */
namespace PelroVik.Contracts;

public sealed record RollingStockTransferDefinitionRequest(
    string Name,
    IReadOnlyList<RollingStockTransferFieldDto> Fields);

public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string Name,
    bool IsBuiltIn,
    IReadOnlyList<RollingStockTransferFieldDto> Fields);

/// <summary>
/// Order is an explicit int rather than a list position. ProfileField and DepotField are both
/// nullable.
/// </summary>
public sealed record RollingStockTransferFieldDto(
    int Order,
    RollingStockImportTarget Target,
    string? ProfileField,
    string? DepotField);

public sealed record RollingStockImportPreviewRequest(
    string CsvSource,
    bool Overwrite,
    IReadOnlyList<Guid>? AssignCollectionIds);

public sealed record RollingStockImportPreviewDto(
    IReadOnlyList<string> Fields,
    int Rows,
    int Created,
    int Updated,
    int Unchanged,
    int Conflicts,
    int Failures);

public sealed record RollingStockImportApplyRequest(
    string CsvSource,
    bool Overwrite,
    IReadOnlyList<Guid>? AssignCollectionIds);

/// <summary>
/// Unlike the preview, the result has no Conflicts count but adds Assigned and the FailedRows
/// texts.
/// </summary>
public sealed record RollingStockImportResultDto(
    int Created,
    int Updated,
    int Unchanged,
    int Assigned,
    int Failed,
    IReadOnlyList<string> FailedRows);

public sealed record RollingStockFileInspectionDto(
    RollingStockImportFileFormat Format,
    IReadOnlyList<string> Options,
    string? Message);

public sealed record RollingStockFilePreviewRequest(
    string Content,
    RollingStockImportSource Source,
    RollingStockImportFileFormat Format,
    string? Option,
    Guid? TransferDefinitionId,
    bool Overwrite,
    IReadOnlyList<Guid>? AssignCollectionIds);

public sealed record RollingStockFilePreviewDto(
    RollingStockImportSource Source,
    RollingStockImportFileFormat Format,
    IReadOnlyList<string> Fields,
    int Rows,
    int Created,
    int Updated,
    int Unchanged,
    int Conflicts,
    int Failures);

public sealed record RollingStockFileApplyRequest(
    string Content,
    RollingStockImportSource Source,
    RollingStockImportFileFormat Format,
    string? Option,
    Guid? TransferDefinitionId,
    bool Overwrite,
    IReadOnlyList<Guid>? AssignCollectionIds);
