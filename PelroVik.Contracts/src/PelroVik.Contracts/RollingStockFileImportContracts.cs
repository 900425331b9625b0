/*
 * Positional records carrying data for a rolling stock file import: format support flags,
 * locomotive preview and match rows, imported function rows, and requests holding raw file bytes.
 */
using System.Text.Json.Serialization;
namespace PelroVik.Contracts;

public sealed record RollingStockFileInspectionDto(bool JMriXmlSupported, bool TrainControllerXmlSupported);

public sealed record RollingStockFilePreviewRequest(Guid? AdminAccountId, byte[] Content);

public sealed record RollingStockFilePreviewDto(Guid? LocomotiveId, string Name, string? DecoderProtocol, int? DecoderAddress);

/// <summary>
/// Unlike the preview request, the admin account id is required here; only the last two parameters
/// may be omitted, defaulting to null.
/// </summary>
public sealed record RollingStockFileApplyRequest(Guid AdminAccountId, Guid[] LocomotiveIds, byte[] Content, string ContentSha256, int[]? SelectedEntryIndexes = null, string? DefaultImportProfile = null);
public sealed record RollingStockImportFunctionDto(int FunctionNumber, string SourceDescription, string Name, string IconKey, string Mode);
public sealed record RollingStockImportMatchDto(Guid LocomotiveId, string Name, string? DecoderProtocol, int? DecoderAddress);
