/*
 * Reports what inspecting an uploaded rolling stock file found, and requests that a stored file be
 * applied to a library.
 */
namespace PelroVik.Contracts;

/// <summary>
/// FileId and DetectedLayoutId are nullable, and Messages collects text notes from the inspection.
/// </summary>
public sealed record RollingStockFileInspectionDto(
    Guid? FileId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Extension,
    bool IsReadable,
    bool IsBinary,
    int EncodingCodePage,
    string? EncodingName,
    Guid? DetectedLayoutId,
    string? DetectedLayoutCode,
    bool GenericTextImportAvailable,
    IReadOnlyList<string> Messages);

public sealed record RollingStockFileApplyRequest(
    Guid RollingStockLibraryId,
    Guid FileId);
