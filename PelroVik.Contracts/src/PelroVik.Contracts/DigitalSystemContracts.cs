/*
 * Contracts for digital systems and for importing rolling stock. They cover request and response
 * records for the systems themselves, their assignment to a setup, locomotive and accessory
 * bindings, runtime state, commands and feedback, and then the records of two file-based import
 * flows. As elsewhere, the request shapes lack CreatedAt and ModifiedAt, and JsonIgnore fields
 * stay out of the payload. Byte arrays travel as base64 strings and the dictionaries travel as
 * JSON objects.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// ParentDigitalSystemId and ChildBusIndex are the only fields here that relate one system to
/// another. Extension may be omitted from the JSON, and it then binds to its null default.
/// </summary>
public sealed record DigitalSystemRequest(
    [property: JsonIgnore] Guid DigitalSystemId,
    string Name,
    string Manufacturer,
    string Model,
    string TransportKind,
    string? SerialPort,
    int BaudRate,
    Guid? ParentDigitalSystemId,
    int ChildBusIndex,
    string Actor,
    DigitalSystemExtensionRequest? Extension = null,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null);

public sealed record TurnoutCommandIntervalRequest(
    bool Enabled,
    int IntervalMs,
    bool BlockWhileActive);

public sealed record DigitalSystemEnabledRequest(bool IsEnabled, string Actor);

/// <summary>
/// The response reuses DigitalSystemExtensionRequest as its Extension type and declares it
/// non-nullable, unlike the optional Extension on the request.
/// </summary>
public sealed record DigitalSystemDto(
    Guid DigitalSystemId,
    string Name,
    string Manufacturer,
    string Model,
    string TransportKind,
    string? SerialPort,
    int BaudRate,
    Guid? ParentDigitalSystemId,
    int ChildBusIndex,
    bool IsEnabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    DigitalSystemExtensionRequest Extension);

/// <summary>
/// Only the system id and two flags are sent. SetupDigitalSystemDto adds the setup id and embeds
/// the full DigitalSystemDto.
/// </summary>
public sealed record SetupDigitalSystemRequest(
    Guid DigitalSystemId,
    bool IsPrimary,
    bool NotifiesOnStartup);

public sealed record SetupDigitalSystemDto(
    Guid SetupId,
    Guid DigitalSystemId,
    bool IsPrimary,
    bool NotifiesOnStartup,
    DigitalSystemDto System);

public sealed record LocomotiveDigitalBindingRequest(
    DigitalSystemBindingRequest Locomotive,
    FunctionTranslationRequest[] Translations,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null);

public sealed record LocomotiveDigitalBindingDto(
    Guid LocomotiveId,
    DigitalSystemBindingDto Locomotive,
    FunctionTranslationDto[] Translations,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt);

public sealed record AccessoryDigitalBindingRequest(
    DigitalSystemBindingRequest Accessory,
    RouteTranslationRequest[] Routes,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null);

public sealed record AccessoryDigitalBindingDto(
    Guid AccessoryId,
    DigitalSystemBindingDto Accessory,
    RouteTranslationDto[] Routes,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt);

public sealed record DigitalSystemRuntimeState(
    Guid SetupId,
    Guid DigitalSystemId,
    bool IsPrimary,
    bool NotifiesOnStartup,
    DigitalSystemLifecycleState State,
    string? Detail,
    DateTimeOffset Since,
    int RetryCount);

/// <summary>
/// CommandId is excluded from JSON. Demand and On are both nullable, so a command can carry either
/// one, both or neither.
/// </summary>
public sealed record DigitalSystemCommandRequest(
    [property: JsonIgnore] Guid CommandId,
    Guid DigitalSystemId,
    Guid LocomotiveId,
    Guid SetupId,
    Guid OriginClientId,
    string Method,
    int? Demand,
    bool? On);

public sealed record FeedbackControlSnapshot(
    Guid CommandId,
    Guid DigitalSystemId,
    Guid ModuleId,
    int ModuleAddress,
    bool UsesInversion,
    int PollIntervalMs,
    int SampleCount,
    int StableCountThreshold);

public sealed record DigitalSystemConnectionTestDto(
    bool Success,
    string Message);

/// <summary>
/// FileBytes is a byte array, which System.Text.Json writes as one base64 string that is about four
/// thirds the file size; for example, a 3,000-byte file becomes 4,000 characters. FieldMappings may
/// be null, while the preview DTO always returns a dictionary.
/// </summary>
public sealed record RollingStockImportPreviewRequest(
    string FileName,
    byte[] FileBytes,
    string EntityKind,
    string? DefinitionId,
    string? Format,
    IReadOnlyDictionary<string, string?>? FieldMappings,
    string Actor);

public sealed record RollingStockImportPreviewDto(
    Guid? ReferenceMediaId,
    string FileName,
    string MimeType,
    long Length,
    int? Width,
    int? Height,
    string EntityKind,
    string? DefinitionId,
    string? Format,
    IReadOnlyDictionary<string, string?> Values,
    IReadOnlyDictionary<string, string?> FieldMappings,
    string[] Hints,
    bool NeedsMapping);

/// <summary>
/// Repeats the preview request fields and adds Role and SortOrder, so the file is sent again in
/// full rather than referred to by an id.
/// </summary>
public sealed record RollingStockImportApplyRequest(
    string FileName,
    byte[] FileBytes,
    string EntityKind,
    string? DefinitionId,
    string? Format,
    IReadOnlyDictionary<string, string?>? FieldMappings,
    string Role,
    int SortOrder,
    string Actor);

/// <summary>
/// ExpectedSourceModifiedAt is nullable but ExpectedImportModifiedAt is not. Both are plain long
/// values rather than DateTimeOffset like the timestamps elsewhere.
/// </summary>
public sealed record RollingStockImportResultDto(
    RollingStockImportPreviewDto Preview,
    string Operation,
    string? RollingStockImageId,
    string? Role,
    int? SortOrder,
    MediaDto Full,
    MediaDto Thumbnail,
    long? ExpectedSourceModifiedAt,
    long ExpectedImportModifiedAt,
    string Provenance,
    string? CopyrightHolder,
    string? SourceUrl,
    string? SourceNote,
    string? License);

public sealed record RollingStockTransferFieldDto(
    string Id,
    string Name,
    string Description,
    string ValueKind,
    string[] CommandTokens,
    string Group,
    string[] EntityKinds,
    string[] DefinitionIds,
    bool PreserveInArchive);

public sealed record RollingStockTransferDefinitionRequest(
    string Profile,
    string Kind,
    string? SourceTrainFormat,
    int SchemaVersion,
    string SupportStatus,
    string DefinitionJson);

public sealed record RollingStockTransferDefinitionDto(
    Guid DefinitionId,
    string Profile,
    string Kind,
    string? SourceTrainFormat,
    int SchemaVersion,
    string SupportStatus,
    string DefinitionJson,
    bool Locked,
    bool IsDefault,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt);

/// <summary>
/// InspectionId reappears in both the file preview and the file apply requests, and the apply
/// request also repeats the DraftId from RollingStockFilePreviewDto, so an apply names one
/// inspection and one draft.
/// </summary>
public sealed record RollingStockFileInspectionDto(
    Guid InspectionId,
    string Kind,
    string Profile,
    string SuggestedDefinitionId,
    string MatchKind,
    string FileName,
    long FileLength,
    DateTimeOffset InspectedAt,
    DateTimeOffset ExpiresAt,
    string DefinitionJson,
    RollingStockTransferFieldDto[] SelectableFields);

public sealed record RollingStockFilePreviewRequest(
    Guid InspectionId,
    string DefinitionId,
    Guid SelectedLocomotiveId,
    bool IncludeDecoderDefinition,
    IReadOnlyDictionary<string, string?> TargetAssignments,
    IReadOnlyDictionary<string, string?> FunctionAssignments);

/// <summary>
/// Profile is typed object, so its JSON shape follows the value's runtime type. PreviewImage is
/// optional and is written as base64 when present.
/// </summary>
public sealed record RollingStockFilePreviewDto(
    Guid DraftId,
    ProtocolTurnoutDecoderDefinitionName DecoderDefinition,
    object Profile,
    CandidateLocomotive[] AllExistingLocomotives,
    CandidateLocomotive[] EligibleExistingLocomotives,
    CandidateLocomotive? SuggestedDirectMatch,
    byte[]? PreviewImage,
    int CandidateFunctionCount);

/// <summary>
/// Locomotive reuses LocomotiveRequest, so its JsonIgnore'd LocomotiveId and UpdatedAt are not read
/// from the nested JSON either. Any existing target is named separately through
/// ExistingLocomotiveId.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    Guid InspectionId,
    Guid DraftId,
    string DefinitionId,
    string OperationMode,
    Guid? ExistingLocomotiveId,
    LocomotiveRequest Locomotive,
    string DecoderDefinitionStatus,
    bool IncludeDecoderDefinition,
    IReadOnlyDictionary<string, string?> TargetAssignments,
    IReadOnlyDictionary<string, string?> FunctionAssignments);
