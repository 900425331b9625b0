/*
 * Records for two import paths: a content import with preview and apply steps, and a file import
 * driven by stored transfer definitions. Each path has a preview request and an apply request. The
 * file apply request repeats the preview inputs and adds per-candidate decisions. Transfer
 * definitions list field mappings from source to destination resource paths with diagnostics. File
 * previews count occurrences as new, updated, unchanged or conflicting and list each candidate
 * with its mapped values.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record RollingStockImportPreviewRequest(string Content, bool IncludeFallbackPlaceholders)
{
    /// <summary>
    /// MaximumLocomotives sits outside the positional list as an init-only property, so it is
    /// optional at construction and stays null unless set in an object initializer.
    /// </summary>
    public int? MaximumLocomotives { get; init; }
}

public sealed record RollingStockImportPreviewDto(
    string ExportSchemaVersion,
    string InspectorVersion,
    bool UsesNewCapabilitySchema,
    IReadOnlyList<LocomotiveDto> CreatedLocomotives,
    IReadOnlyList<LocomotiveDto> ExistingLocomotives,
    int FallbackPlaceholders,
    int ImportedFunctions,
    int UnknownFunctions,
    int ExistingDecoderConfigurations,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Takes UseFallbackFunctionNotation where the preview request takes IncludeFallbackPlaceholders,
/// so the two requests do not share an option name.
/// </summary>
public sealed record RollingStockImportApplyRequest(string Content, bool UseFallbackFunctionNotation)
{
    public int? MaximumLocomotives { get; init; }
}

public sealed record RollingStockImportResultDto(
    string ExportSchemaVersion,
    string InspectorVersion,
    int CreatedLocomotives,
    int ReusedLocomotives,
    int CreatedFunctions,
    int UpdatedFunctions,
    bool DecoderConfigurationWasUpdated,
    IReadOnlyList<LocomotiveDto> Locomotives,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Id is nullable, so a request may be sent without naming an existing definition.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    Guid? Id,
    string Name,
    string Content);

public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string Name,
    string Content,
    bool IsBuiltIn,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    string SourceType,
    string Direction,
    RollingStockTransferFieldDto[] Fields);

/// <summary>
/// SourceResourcePath and FallbackStaticValue are both nullable, so a field can carry a static
/// fallback with no source path.
/// </summary>
public sealed record RollingStockTransferFieldDto(
    string DestinationResourcePath,
    string? SourceResourcePath,
    string? FallbackStaticValue,
    bool RequiredForImport,
    IReadOnlyList<RollingStockTransferDiagnosticDto> Diagnostics);

public sealed record RollingStockFileInspectionDto(
    string FileName,
    int OccurrenceCount,
    int GroundSignatureCount,
    int DecoderSignatureCount,
    IReadOnlyList<string> Warnings);

public sealed record RollingStockFilePreviewRequest(
    string FileName,
    string Content,
    Guid DefinitionId,
    bool IncludeUnnamedOccurrences);

/// <summary>
/// SkippedOccurrences is reported next to the four status counts and the candidate array.
/// </summary>
public sealed record RollingStockFilePreviewDto(
    string FileName,
    int OccurrenceCount,
    int SkippedOccurrences,
    int NewCount,
    int UpdatedCount,
    int UnchangedCount,
    int ConflictCount,
    RollingStockFileCandidateDto[] Candidates);

/// <summary>
/// ExistingId, Address, AddressLength and ExistingIsActive are nullable, so a candidate can carry
/// no existing match and no address.
/// </summary>
public sealed record RollingStockFileCandidateDto(
    string ParsableId,
    int OccurrenceIndex,
    string DisplayName,
    string StateCode,
    IReadOnlyDictionary<string, string> SourceBindings,
    RollingStockFileMappedValueDto[] MappedValues,
    Guid? ExistingId,
    string ComparisonTarget,
    int? Address,
    int? AddressLength,
    bool? ExistingIsActive,
    string Status,
    RollingStockConflictDto[] Conflicts);

/// <summary>
/// Carries the same FileName, Content, DefinitionId and IncludeUnnamedOccurrences as the preview
/// request, plus one Decisions array.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    string FileName,
    string Content,
    Guid DefinitionId,
    bool IncludeUnnamedOccurrences,
    RollingStockFileDecisionRequest[] Decisions);
