/*
 * Rolling stock import contracts that run parallel to the single-file ones. They cover a Base64
 * preview request, a preview listing parsed trains and locomotives, an apply request that selects
 * locomotives by Uuid and can also name files by download URL, and a result holding the created
 * Ids. Transfer definitions are stored as raw JSON text alongside their field layouts.
 */
using System.Text.Json;
namespace PelroVik.Contracts.RollingStockImport;

/// <summary>
/// Neither these enums nor ContentJsonContext's options set a string converter, so the values
/// travel as numbers: SingleDevice 0 and MultiUnit 1; Single 0, Multi 1 and Complex 2.
/// </summary>
public enum ImportScope { SingleDevice, MultiUnit }
public enum ImportComplexity { Single, Multi, Complex }

public sealed class RollingStockImportPreviewRequest
{
    public string FileName { get; set; } = string.Empty;
    public string SoundFileName { get; set; } = string.Empty;
    public string FileContentBase64 { get; set; } = string.Empty;
    public Guid? DigitalSystemId { get; set; }
}

public sealed class RollingStockImportPreviewDto
{
    public string? DetectedDatabaseType { get; init; }
    public Guid? DigitalSystemId { get; init; }
    public string Decision { get; init; } = string.Empty;
    public ImportScope? Scope { get; set; }
    public ImportComplexity? Complexity { get; set; }
    public bool CanApply { get; init; }
    public Guid ParseToken { get; init; }
    public double? ParseConfidence { get; init; }
    public RollingStockImportTrainDto[] Trains { get; init; } = [];
    public RollingStockImportLocomotiveDto[] Locomotives { get; init; } = [];
    public RollingStockImportDiagnosticDto[] Diagnostics { get; init; } = [];
    public LocomotiveRequest SuggestedLocomotive { get; set; } = new();
    public DecoderRequest SuggestedDecoder { get; set; } = new();
    public FunctionRequest[] SuggestedFunctions { get; set; } = [];
    public string? SourceChecksum { get; init; }
}

/// <summary>
/// SelectedLocomotiveUuids matches Uuid values on RollingStockImportPreviewDto.Locomotives by name.
/// Each file has both a Base64 member and a download URL member. SoundFileDownloadUrl is init-only
/// while its neighbours use set, so it cannot change after construction.
/// </summary>
public sealed class RollingStockImportApplyRequest
{ public string FileName { get; set; } = string.Empty; public string DecoderFileName { get; set; } = string.Empty; public string SoundFileName { get; set; } = string.Empty; public string FileContentBase64 { get; set; } = string.Empty; public string FileDownloadUrl { get; set; } = string.Empty; public string DecoderFileDownloadUrl { get; set; } = string.Empty; public string SoundFileDownloadUrl { get; init; } = string.Empty; public string DigitalSystemName { get; set; } = string.Empty; public string FileSha256 { get; set; } = string.Empty; public Guid ParseToken { get; set; } public string[] SelectedLocomotiveUuids { get; set; } = []; public LocomotiveRequest Locomotive { get; set; } = new(); public DecoderRequest Decoder { get; set; } = new(); public FunctionRequest[] Functions { get; set; } = [];
}
/// <summary>
/// Six Ids and a count; an Id left unset arrives as Guid.Empty rather than null.
/// </summary>
public sealed class RollingStockImportResultDto { public Guid TransactionId { get; init; } public Guid LocomotiveId { get; init; } public Guid DecoderId { get; init; } public Guid FileMediaId { get; init; } public Guid SoundMediaId { get; init; } public int MappedFunctionCount { get; init; } }

public sealed class RollingStockTransferDefinitionRequest
{
    /// <summary>
    /// JsonDefinition is JSON text carried inside a JSON string, so its quotes are escaped on the
    /// wire.
    /// </summary>
    public string JsonDefinition { get; set; } = string.Empty;
}

public sealed class RollingStockTransferDefinitionDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int VendorId { get; init; }
    public int TransferVersion { get; init; }
    public string JsonDefinition { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class RollingStockTransferFieldDto
{
    public string Name { get; init; } = string.Empty;
    public string DataType { get; init; } = string.Empty;
    public int Offset { get; init; }
    public int Length { get; init; }
    public string Description { get; init; } = string.Empty;
}
