namespace PelroVik.Contracts;

/// <summary>
/// Request to preview a rolling stock register upload (Excel or CSV) for one effective register definition.
/// </summary>
/// <param name="UploadId">Persisted <c>import_uploads</c> row for the file.</param>
/// <param name="DefinitionId">The register definition id the file declares (single-definition register).</param>
/// <param name="SheetName">Optional sheet name; the service defaults to the workbook's first sheet when omitted.</param>
public sealed record RollingStockFilePreviewRequest(Guid UploadId, Guid DefinitionId, string? SheetName = null);

/// <summary>One row-locatable parse issue surfaced for a rolling stock file preview.</summary>
/// <param name="Row">1-based Excel sheet row number (includes the stamped header row).</param>
/// <param name="Column">Workbook column letter (A..Z) or CSV header name; <see langword="null"/> for row-level issues.</param>
/// <param name="Message">User-facing message; never includes memo cuts or raw cell content.</param>
public sealed record RollingStockFileIssueDto(int Row, string Column, string Message);

/// <summary>Result of parsing and validating a rolling stock register upload (Excel or CSV) ahead of apply.</summary>
/// <param name="Preview">Solver <see cref="RollingStockImportPreviewDto"/> built from the file rows.</param>
/// <param name="Issues">Parse, resolution, and duplicate-row issues anchored to workbook rows.</param>
/// <param name="BlankRows">Count of blank rows the parser skipped silently.</param>
public sealed record RollingStockFilePreviewDto(
    RollingStockImportPreviewDto Preview,
    IReadOnlyList<RollingStockFileIssueDto> Issues,
    int BlankRows);

/// <summary>Apply request for an uploaded rolling stock register file.</summary>
/// <param name="DefinitionId">Target register definition id (matches the preview request).</param>
/// <param name="Import">Solver <see cref="RollingStockImportApplyRequest"/> built from the confirmed preview.</param>
public sealed record RollingStockFileApplyRequest(Guid DefinitionId, RollingStockImportApplyRequest Import);
