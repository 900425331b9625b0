namespace PelroVik.Contracts;

/// <summary>
/// One mapping definition as exposed to clients and as embedded in session status.
/// </summary>
public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string Name,
    string Format,
    string Delimiter,
    bool HasHeader,
    string SheetName,
    IReadOnlyList<RollingStockTransferMappingDto> Mappings,
    bool IsBuiltIn,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Describes one mappable target field (catalog entry). The <c>Key</c> is the stable
/// identifier used by mappings; <c>NameDe</c> / <c>NameEn</c> are the localized labels.
/// </summary>
public sealed record RollingStockTransferFieldDto(
    string Key,
    string NameDe,
    string NameEn,
    bool Required = false);

/// <summary>
/// One column of an uploaded file, with sample values and a suggestion of the target field
/// it should populate.
/// </summary>
public sealed record RollingStockFileColumnDto(
    int Index,
    string Name,
    IReadOnlyList<string> Samples,
    string? SuggestedField);

/// <summary>
/// One sheet within a parsed file: its name, the number of rows, and its columns.
/// </summary>
public sealed record RollingStockFileSheetDto(
    string Name,
    int RowCount,
    IReadOnlyList<RollingStockFileColumnDto> Columns);

/// <summary>
/// Result of inspecting a rolling-stock file: the upload id, the file name, the format it was
/// parsed as, its sheets/columns, and when the upload expires.
/// </summary>
public sealed record RollingStockFileInspectionDto(
    Guid UploadId,
    string FileName,
    string Format,
    string? Delimiter,
    IReadOnlyList<RollingStockFileSheetDto> Sheets,
    DateTimeOffset ExpiresAtUtc);
