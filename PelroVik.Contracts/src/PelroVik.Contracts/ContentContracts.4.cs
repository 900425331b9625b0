/*
 * Groups most of the request and response records for content, backup, users, sponsoring, setups
 * and locomotives, and declares ContentJsonContext, the source-generated System.Text.Json context
 * that lists the types serialized as roots across the contracts. The context applies the web
 * defaults, so property names are written in camelCase and matched case-insensitively when read.
 * Request records usually carry an Actor and sometimes a ClientId, and the matching DTOs drop
 * these and add CreatedAt with ModifiedAt or UpdatedAt. Fields marked JsonIgnore are left out of
 * the payload in both directions.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Both fields are optional and bind to null when they are absent from the JSON.
/// </summary>
public sealed record ContentRequest(string? Actor = null, string? ClientId = null);

/// <summary>
/// InFlightCommand and LastPoll have the same type as the record itself, so one snapshot can nest
/// others, and the nesting ends where they are null. Modules holds per-module detail as
/// FeedbackModuleDiagnosticsSnapshot entries.
/// </summary>
public sealed record FeedbackDiagnosticsSnapshot(
    string Status,
    string Message,
    int VerifyInState,
    int FeedbackTimeoutMs,
    int PollBudgetMs,
    int OccupiedRetryBudgetMs,
    int ReadRetryAttempts,
    int FeedbackPollCount,
    int FeedbackCacheHits,
    int FeedbackPhysicalReads,
    int SameStateConfirmationReads,
    int OccupiedRetriesUsed,
    int BudgetExhaustionCount,
    int ConfirmedChangeCount,
    int UnknownFeedbackResults,
    int FeedbackReadErrors,
    int FeedbackQueuePeak,
    IReadOnlyList<FeedbackModuleDiagnosticsSnapshot> Modules,
    FeedbackDiagnosticsSnapshot? InFlightCommand,
    FeedbackDiagnosticsSnapshot? LastPoll,
    ComponentDiagnosticsSnapshot? Component);

/// <summary>
/// Only counts of users, libraries and setups are given, not the items themselves.
/// </summary>
public sealed record BackupPreviewDto(
    string SchemaVersion,
    string Kind,
    string PelroVikVersion,
    string RequiredMigratorVersion,
    DateTimeOffset CreatedAt,
    int UserCount,
    int LibraryCount,
    int SetupCount);

/// <summary>
/// ArchiveBase64 holds the whole archive as base64 text. Timeout is a nullable TimeSpan, which
/// System.Text.Json writes and reads as a constant-format string, such as "00:01:30" for ninety
/// seconds.
/// </summary>
public sealed record BackupRestoreRequest(
    string ArchiveBase64,
    TimeSpan? Timeout = null,
    string? Actor = null);

/// <summary>
/// BackupArchiveBase64 is optional and defaults to null. Restored reuses the preview shape.
/// </summary>
public sealed record BackupRestoreResult(
    string BackupReference,
    BackupPreviewDto Restored,
    string? BackupArchiveBase64 = null);

/// <summary>
/// Carries the same optional archive text as the restore result, but has no BackupReference.
/// </summary>
public sealed record BackupClientResult(
    BackupPreviewDto Backup,
    string? BackupArchiveBase64 = null);

public sealed record MobileRegistrationDefaults(bool Enabled, string EndpointBaseUrl);

/// <summary>
/// UserId is excluded from JSON, and Actor is the only optional field.
/// </summary>
public sealed record UserRequest(
    [property: JsonIgnore] Guid UserId,
    string Name,
    string Password,
    string Role,
    bool IsEnabled,
    string? Actor = null);

public sealed record UserLoginRequest(string Name, string Password);
public sealed record UserSessionDto(UserDto User, DateTimeOffset ServerTimeUtc);

/// <summary>
/// SynchronizationIntervalSeconds is a double, so fractional values such as 2.5 seconds can be
/// expressed. MobileRegistrationIps is a plain string array.
/// </summary>
public sealed record SponsoringDto(
    bool Enabled,
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive,
    bool IsExpired,
    string[] MobileRegistrationIps,
    double SynchronizationIntervalSeconds,
    bool UsesProposalSynchronization);

public sealed record SponsoringLicenseRequest(string? Token, string? Actor = null);
public sealed record SponsoringLicenseResult(
    bool AppliedChanges,
    bool SynchronizationIntervalChanged,
    double NewSynchronizationIntervalSeconds,
    SponsoringDto Sponsoring);
public sealed record SponsoringAdminStatus(int ActiveUserSessionCount, int ActiveMobileSessionCount);

/// <summary>
/// TileLayers is typed object, so the JSON it produces follows the runtime type of the value placed
/// in it, and when it is read back through the context it arrives as a JsonElement rather than as
/// the original type. UpdatedAt is JsonIgnore'd yet has no default, so code that builds the record
/// must pass it.
/// </summary>
public sealed record TrackPanelRequest(
    [property: JsonIgnore] Guid PanelId,
    string Name,
    object TileLayers,
    string Actor,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt,
    string? ClientId = null);

/// <summary>
/// Unlike most requests here, CreatedAt is not JsonIgnore'd, so it can come from the JSON.
/// </summary>
public sealed record SetupRequest(
    [property: JsonIgnore] Guid SetupId,
    Guid LibraryId,
    string Name,
    string Variant,
    string Actor,
    DateTimeOffset? CreatedAt,
    string? ClientId = null);

public sealed record ActivateSetupRequest(Guid SetupId, string Actor, string? ClientId = null);

public sealed record LibraryDto(Guid LibraryId, string Name, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
/// <summary>
/// Panel may be null. TrackPanelDto allows both LibraryId and TrackPlanId to be null.
/// </summary>
public sealed record TrackPlanDto(
    Guid TrackPlanId,
    Guid LibraryId,
    string Name,
    int Width,
    int Height,
    int GridSize,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    TrackPanelDto? Panel);
public sealed record TrackPanelDto(
    Guid TrackPanelId,
    Guid? LibraryId,
    Guid? TrackPlanId,
    string Name,
    object TileLayers,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
/// <summary>
/// A setup always names its library, and may name a track plan and embed a panel. IsActive is
/// carried on each setup.
/// </summary>
public sealed record SetupDto(
    Guid SetupId,
    Guid LibraryId,
    Guid? TrackPlanId,
    string Name,
    string Variant,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    TrackPanelDto? Panel);
public sealed record ActiveSetupResponse(Guid SetupId, DateTimeOffset ActivatedAt, TrackPanelDto? ClientPanel);
public sealed record SystemStatus(string Version);

// Each JsonSerializable entry makes the source generator emit metadata for that type and for the
// types reached through its properties, and an array such as UserDto[] has its own entry so it can
// be serialized at the top level. Under the web defaults a BackupRestoreRequest is written with
// the keys archiveBase64, timeout and actor. The object and JsonDocument entries let untyped
// values pass through, but a value placed in an object-typed property still needs its runtime type
// to be known to the context.
[JsonSourceGenerationOptions(System.Text.Json.JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ContentRequest))]
[JsonSerializable(typeof(FeedbackDiagnosticsSnapshot))]
[JsonSerializable(typeof(MobileRegistrationDefaults))]
[JsonSerializable(typeof(BackupPreviewDto))]
[JsonSerializable(typeof(BackupRestoreRequest))]
[JsonSerializable(typeof(BackupRestoreResult))]
[JsonSerializable(typeof(BackupClientResult))]
[JsonSerializable(typeof(UserDto))]
[JsonSerializable(typeof(UserDto[]))]
[JsonSerializable(typeof(LoginUserDto[]))]
[JsonSerializable(typeof(UserRequest))]
[JsonSerializable(typeof(UserLoginRequest))]
[JsonSerializable(typeof(UserSessionDto))]
[JsonSerializable(typeof(SponsoringDto))]
[JsonSerializable(typeof(SponsoringLicenseRequest))]
[JsonSerializable(typeof(SponsoringLicenseResult))]
[JsonSerializable(typeof(SponsoringAdminStatus))]
[JsonSerializable(typeof(TrackPanelRequest))]
[JsonSerializable(typeof(SetupRequest))]
[JsonSerializable(typeof(ActivateSetupRequest))]
[JsonSerializable(typeof(LibraryDto))]
[JsonSerializable(typeof(LibraryDto[]))]
[JsonSerializable(typeof(TrackPlanDto))]
[JsonSerializable(typeof(TrackPlanDto[]))]
[JsonSerializable(typeof(TrackPanelDto[]))]
[JsonSerializable(typeof(SetupDto))]
[JsonSerializable(typeof(SetupDto[]))]
[JsonSerializable(typeof(ActiveSetupResponse))]
[JsonSerializable(typeof(SystemStatus))]
[JsonSerializable(typeof(System.Text.Json.JsonDocument))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(LocomotiveRequest))]
[JsonSerializable(typeof(FavoriteRequest))]
[JsonSerializable(typeof(LocomotiveDto))]
[JsonSerializable(typeof(LocomotivePageDto))]
[JsonSerializable(typeof(CatalogEntryDto[]))]
[JsonSerializable(typeof(DecoderRequest))]
[JsonSerializable(typeof(DecoderDto))]
[JsonSerializable(typeof(FunctionRequest))]
[JsonSerializable(typeof(FunctionDto))]
[JsonSerializable(typeof(FunctionDto[]))]
[JsonSerializable(typeof(CollectionRequest))]
[JsonSerializable(typeof(CollectionDto))]
[JsonSerializable(typeof(CollectionDto[]))]
[JsonSerializable(typeof(MembershipRequest))]
[JsonSerializable(typeof(Guid[]))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(MediaDto))]
[JsonSerializable(typeof(MediaDto[]))]
[JsonSerializable(typeof(MediaLimitsDto))]
[JsonSerializable(typeof(LocomotiveDatabaseImageDto))]
[JsonSerializable(typeof(LocomotiveDatabaseImageDto[]))]
[JsonSerializable(typeof(LocomotiveDatabaseSearchDto))]
[JsonSerializable(typeof(LocomotiveDatabaseFacetDto))]
[JsonSerializable(typeof(LocomotiveDatabaseFacetDto[]))]
[JsonSerializable(typeof(LocomotiveDatabaseImageRequest))]
[JsonSerializable(typeof(FunctionTemplateRequest))]
[JsonSerializable(typeof(FunctionTemplateDto))]
[JsonSerializable(typeof(FunctionTemplateDto[]))]
[JsonSerializable(typeof(ApplyFunctionTemplateRequest))]
[JsonSerializable(typeof(ControlSnapshot))]
[JsonSerializable(typeof(LocomotiveRuntimeUpdate))]
[JsonSerializable(typeof(ControlCommandRequest))]
[JsonSerializable(typeof(ControlCommandResult))]
[JsonSerializable(typeof(ThrottleWorkspaceData))]
[JsonSerializable(typeof(SimulatorExternalState))]
[JsonSerializable(typeof(MonitorSnapshot))]
[JsonSerializable(typeof(MonitorExport))]
[JsonSerializable(typeof(ClientStatusSnapshot))]
[JsonSerializable(typeof(ComponentDiagnosticsSnapshot))]
[JsonSerializable(typeof(AccessoryRequest))]
[JsonSerializable(typeof(AccessoryDto))]
[JsonSerializable(typeof(AccessoryDto[]))]
[JsonSerializable(typeof(AccessoryCatalogDto[]))]
[JsonSerializable(typeof(AccessoryRouteRequest))]
[JsonSerializable(typeof(AccessoryRouteDto))]
[JsonSerializable(typeof(AccessoryRouteDto[]))]
[JsonSerializable(typeof(AccessoryControlSnapshot))]
[JsonSerializable(typeof(AccessoryRuntimeUpdate))]
[JsonSerializable(typeof(AccessoryCommandRequest))]
[JsonSerializable(typeof(AccessoryRouteExecutionRequest))]
[JsonSerializable(typeof(AccessoryRouteExecution))]
[JsonSerializable(typeof(AccessoryRouteExecution[]))]
[JsonSerializable(typeof(SimulatorAccessoryState))]
[JsonSerializable(typeof(SimulatorAccessoryFailure))]
[JsonSerializable(typeof(TrackPanelDrawingDto))]
[JsonSerializable(typeof(SaveTrackPanelRequest))]
[JsonSerializable(typeof(TrackElementRequest[]))]
[JsonSerializable(typeof(DigitalSystemRequest))]
[JsonSerializable(typeof(TurnoutCommandIntervalRequest))]
[JsonSerializable(typeof(DigitalSystemEnabledRequest))]
[JsonSerializable(typeof(DigitalSystemDto))]
[JsonSerializable(typeof(DigitalSystemDto[]))]
[JsonSerializable(typeof(SetupDigitalSystemRequest[]))]
[JsonSerializable(typeof(SetupDigitalSystemDto[]))]
[JsonSerializable(typeof(LocomotiveDigitalBindingRequest))]
[JsonSerializable(typeof(LocomotiveDigitalBindingDto))]
[JsonSerializable(typeof(AccessoryDigitalBindingRequest))]
[JsonSerializable(typeof(AccessoryDigitalBindingDto))]
[JsonSerializable(typeof(DigitalSystemRuntimeState))]
[JsonSerializable(typeof(DigitalSystemCommandRequest))]
[JsonSerializable(typeof(FeedbackControlSnapshot))]
[JsonSerializable(typeof(DigitalSystemConnectionTestDto))]
[JsonSerializable(typeof(RollingStockImportPreviewRequest))]
[JsonSerializable(typeof(RollingStockImportPreviewDto))]
[JsonSerializable(typeof(RollingStockImportApplyRequest))]
[JsonSerializable(typeof(RollingStockImportResultDto))]
[JsonSerializable(typeof(RollingStockTransferDefinitionRequest))]
[JsonSerializable(typeof(RollingStockTransferDefinitionDto))]
[JsonSerializable(typeof(RollingStockTransferDefinitionDto[]))]
[JsonSerializable(typeof(RollingStockTransferFieldDto[]))]
[JsonSerializable(typeof(RollingStockFileInspectionDto))]
[JsonSerializable(typeof(RollingStockFilePreviewRequest))]
[JsonSerializable(typeof(RollingStockFilePreviewDto))]
[JsonSerializable(typeof(RollingStockFileApplyRequest))]
public sealed partial class ContentJsonContext : JsonSerializerContext;

/// <summary>
/// CommandId and LocomotiveId are required. Every other field defaults to null when it is missing
/// from the JSON, so a request can set the speed, the direction, a function state or any mix of
/// these, with or without a timestamp.
/// </summary>
public sealed record ControlCommandRequest(
    Guid CommandId,
    Guid LocomotiveId,
    double? Speed = null,
    string? Direction = null,
    int? FunctionNumber = null,
    bool? On = null,
    Guid? ContextId = null,
    DateTimeOffset? TimestampUtc = null);

/// <summary>
/// When the JSON leaves out actor or sourceKind, the constructor defaults apply and give "operator"
/// and "Personal". LocomotiveId and UpdatedAt are never read from the payload. HornProfile is
/// optional here, while LocomotiveDto always carries a HornProfileDto.
/// </summary>
public sealed record LocomotiveRequest(
    [property: JsonIgnore] Guid? LocomotiveId,
    string Name,
    int Address,
    string? LongName = null,
    string? RoadNumber = null,
    string? DecoderManufacturer = null,
    string? DecoderFamily = null,
    string? DecoderType = null,
    string? CatalogArticleId = null,
    int? MaximumSpeed = null,
    Guid? DefaultContextId = null,
    string Actor = "operator",
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null,
    string SourceKind = "Personal",
    string? DatabaseOrigin = null,
    Guid? PrimaryMediaId = null,
    HornProfile? HornProfile = null,
    string? ClientId = null);

public sealed record FavoriteRequest(Guid LocomotiveId, string Actor, string? ClientId = null);

/// <summary>
/// The response calls the field Source where the request calls it SourceKind. Fingerprint,
/// IsFavorite and IsEnabled appear only on the response.
/// </summary>
public sealed record LocomotiveDto(
    Guid LocomotiveId,
    string Name,
    int Address,
    string? LongName,
    string? RoadNumber,
    string? DecoderManufacturer,
    string? DecoderFamily,
    string? DecoderType,
    string? CatalogArticleId,
    int? MaximumSpeed,
    Guid? DefaultContextId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    string Source,
    string? DatabaseOrigin,
    string? Fingerprint,
    Guid? PrimaryMediaId,
    bool IsFavorite,
    bool IsEnabled,
    HornProfileDto HornProfile);

/// <summary>
/// Skip and Take sit next to TotalCount and a separate HasMore flag, and the page also brings its
/// catalog entries with it.
/// </summary>
public sealed record LocomotivePageDto(
    LocomotiveDto[] Locomotives,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    CatalogEntryDto[] Catalog);

/// <summary>
/// DecoderId is nullable and excluded from JSON, and Actor is optional.
/// </summary>
public sealed record DecoderRequest(
    [property: JsonIgnore] Guid? DecoderId,
    int Address,
    int FunctionTypeMask,
    bool ProgrammingMask,
    string? Actor = null);

public sealed record DecoderDto(Guid DecoderId, int Address, int FunctionTypeMask, bool ProgrammingMask);

/// <summary>
/// PreferredButtonIndex is a nullable int on the request and a plain int on FunctionDto.
/// </summary>
public sealed record FunctionRequest(
    [property: JsonIgnore] Guid FunctionId,
    int Number,
    string? Description,
    string Symbol,
    bool SupportsTimedPress,
    string Actor,
    int? PreferredButtonIndex = null);

public sealed record FunctionDto(
    Guid FunctionId,
    int Number,
    string? Description,
    string Symbol,
    bool SupportsTimedPress,
    int PreferredButtonIndex);

/// <summary>
/// MemberCount is sent with the request, while CollectionId and UpdatedAt are excluded from JSON.
/// </summary>
public sealed record CollectionRequest(
    [property: JsonIgnore] Guid CollectionId,
    string Name,
    string Source,
    string? SourcePath,
    int MemberCount,
    [property: JsonIgnore] DateTimeOffset? UpdatedAt = null);

public sealed record CollectionDto(
    Guid CollectionId,
    string Name,
    string Source,
    string? SourcePath,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    int MemberCount);

public sealed record MembershipRequest(Guid CollectionId, string Actor, string? ClientId = null);
