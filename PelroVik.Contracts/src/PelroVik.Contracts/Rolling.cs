/*
 * Data records for moving locomotives in and out as text or files. A preview request and an apply
 * request carry the same text, format, overwrite flag and optional target locomotive, and each
 * result pairs a locomotive with a replace flag. The file variants carry a file name and raw bytes
 * instead of text.
 */
using System;

namespace PelroVik.Contracts;

public record RollingStockImportPreviewRequest(string Text, RollingStockTransferFormat Format, bool OverwriteExisting, Guid? ReplaceLocomotiveId);
public record RollingStockImportPreviewDto(LocomotiveDto Locomotive, bool ReplaceExisting);
/// <summary>
/// Differs from the preview request only by the added ConfirmedFunctionCount.
/// </summary>
public record RollingStockImportApplyRequest(string Text, RollingStockTransferFormat Format, bool OverwriteExisting, Guid? ReplaceLocomotiveId, int ConfirmedFunctionCount);
public record RollingStockImportResultDto(LocomotiveDto Locomotive, bool Replaced);

public record RollingStockTransferDefinitionRequest(string Name, RollingStockTransferFormat Format, string Content, bool BuiltIn = false, Guid? Id = null);
public record RollingStockTransferDefinitionDto(
    Guid Id,
    string Name,
    RollingStockTransferFormat Format,
    string Content,
    bool BuiltIn,
    RollingStockTransferFieldDto[] Fields);

public record RollingStockFileInspectionDto(
    bool Supported,
    string Format,
    RollingStockTransferFieldDto[] Fields,
    string Message);

public record RollingStockFilePreviewRequest(string FileName, byte[] Content);
public record RollingStockFilePreviewDto(
    bool Success,
    string Format,
    string Json,
    LocomotiveDto? Locomotive,
    bool ReplaceExisting,
    string Message);
/// <summary>
/// Mirrors the file preview request, with an added ImportMissingFunctions flag.
/// </summary>
public record RollingStockFileApplyRequest(string FileName, byte[] Content, bool ImportMissingFunctions);
