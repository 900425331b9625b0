/*
 * Defines the user, session, sponsoring, track panel, library, setup and system status records. It
 * also defines the source-generated System.Text.Json context that holds serialization metadata for
 * these records, for those in ContractModels.cs and for the further contract types named in its
 * attributes. The context uses JsonSerializerDefaults.Web: properties are written in camelCase
 * (LanPort becomes lanPort), names are matched case-insensitively on read, and numbers may also be
 * read from quoted strings. A new top-level payload type, or a new array form of one, needs its
 * own JsonSerializable line so the generator emits metadata for it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Type and GenericSetupPermission travel as plain integers, not enums, so JSON carries bare
/// numbers. Under the Web defaults a quoted value such as "2" is read as 2 as well.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string Name,
    int Type,
    int GenericSetupPermission,
    bool InterfacePermission,
    bool ActionBarPermission,
    int LocomotiveControlInitialSpeedStep,
    bool LocomotiveControlVisualPrompts,
    long UpdatedSequence);

/// <summary>
/// Exposes only id and name. The context registers only its array form, LoginUserDto[].
/// </summary>
public sealed record LoginUserDto(Guid Id, string Name);

/// <summary>
/// Id and the three boolean flags are nullable here while UserDto uses plain bool. A request can
/// omit the flags, and they then deserialize as null instead of false.
/// </summary>
public sealed record UserRequest(
    Guid? Id,
    string Name,
    int Type,
    int GenericSetupPermission,
    bool? InterfacePermission,
    bool? ActionBarPermission,
    int LocomotiveControlInitialSpeedStep,
    bool? LocomotiveControlVisualPrompts);

/// <summary>
/// Password is nullable, so a login body may omit it.
/// </summary>
public sealed record UserLoginRequest(Guid UserId, string? Password);

/// <summary>
/// User may be null alongside the two flags, so a session can be reported without a user record.
/// </summary>
public sealed record UserSessionDto(
    bool Authenticated,
    bool RequiresPassword,
    UserDto? User);

/// <summary>
/// Mixes capability flags, numeric Max limits and textual status. Only EffectiveTier, SponsorName
/// and Edition are declared nullable.
/// </summary>
public sealed record SponsoringDto(
    bool ThemeAllowed,
    bool TouchControlAllowed,
    IReadOnlyList<string> ControlSchemas,
    bool DigitalControlSystemAllowed,
    bool LocomotiveDatabaseAllowed,
    int MaxLocomotives,
    int MaxUsers,
    int MaxTrackPanels,
    int MaxSetups,
    int MaxDigitalControlSystems,
    bool ActivationEnabled,
    bool AccessTokenValid,
    string? EffectiveTier,
    string Status,
    string? SponsorName,
    string? Edition);

/// <summary>
/// SaveTrackPanelRequest repeats these fields and adds only RowVersion. ShownAdapterIds and Drawing
/// may be null here but are non-nullable in TrackPlanDto and TrackPanelDto.
/// </summary>
public sealed record TrackPanelRequest(
    string Name,
    string? Description,
    int Columns,
    int Rows,
    int GridStepX,
    int GridStepY,
    int? LayoutRelation,
    Guid? ThemeId,
    IReadOnlyList<Guid>? ShownAdapterIds,
    TrackPanelDrawingDto? Drawing);

/// <summary>
/// Elements is nullable, so a drawing can arrive with no element list at all, which JSON
/// distinguishes from an empty array.
/// </summary>
public sealed record TrackPanelDrawingDto(
    IReadOnlyList<TrackElementRequest>? Elements);

/// <summary>
/// Same parameter order as TrackPanelRequest, with RowVersion appended last.
/// </summary>
public sealed record SaveTrackPanelRequest(
    string Name,
    string? Description,
    int Columns,
    int Rows,
    int GridStepX,
    int GridStepY,
    int? LayoutRelation,
    Guid? ThemeId,
    IReadOnlyList<Guid>? ShownAdapterIds,
    TrackPanelDrawingDto? Drawing,
    RowVersionDto RowVersion);

public sealed record LibraryDto(Guid Id, string Name, string? Description, long UpdatedSequence);

/// <summary>
/// TrackPlanDto and TrackPanelDto have identical fields, except that a plan refers to a LibraryId
/// and a panel to a TrackPlanId.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    Guid LibraryId,
    string Name,
    string? Description,
    int Columns,
    int Rows,
    int GridStepX,
    int GridStepY,
    int? LayoutRelation,
    Guid? ThemeId,
    IReadOnlyList<Guid> ShownAdapterIds,
    TrackPanelDrawingDto Drawing,
    long UpdatedSequence);

public sealed record TrackPanelDto(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    string? Description,
    int Columns,
    int Rows,
    int GridStepX,
    int GridStepY,
    int? LayoutRelation,
    Guid? ThemeId,
    IReadOnlyList<Guid> ShownAdapterIds,
    TrackPanelDrawingDto Drawing,
    long UpdatedSequence);

/// <summary>
/// Compared with SetupRequest, this record drops the initial speed step, direction and visual
/// prompt fields and adds HasCurrentBackup and UpdatedSequence. MonitorIntervalMilliseconds is a
/// plain int here rather than nullable.
/// </summary>
public sealed record SetupDto(Guid Id, Guid LibraryId, string Name, string? MonitorScreen, int MonitorIntervalMilliseconds, IReadOnlyList<Guid> TrackPanels, IReadOnlyList<Guid> Templates, bool HasCurrentBackup, Guid? DigitalSystemId, IReadOnlyList<Guid> DigitalSystemIds, long UpdatedSequence);

/// <summary>
/// SetupId, Setup and Library are all nullable, so the response can describe a state with no setup.
/// HasCurrentBackup is carried here as well as inside Setup.
/// </summary>
public sealed record ActiveSetupResponse(Guid? SetupId, RowVersionDto RowVersion, IReadOnlyList<Guid> WatchedLibraries, SetupDto? Setup, LibraryDto? Library, bool HasCurrentBackup, bool HasRestoreBackup);

public sealed record SponsoringLicenseRequest(string Token);

public sealed record SponsoringLicenseResult(SponsoringAdminStatus Status, string? Notice, string? Error);

/// <summary>
/// ValidUntil is a string, not a date type, so the record neither parses nor checks it.
/// </summary>
public sealed record SponsoringAdminStatus(
    string EffectiveTier,
    bool ActivationEnabled,
    bool AccessTokenValid,
    string? Edition,
    string? SponsorName,
    string? ValidUntil,
    bool SchemaLocked);

/// <summary>
/// DataLocation and CertificateThumbprint are the only nullable members. The two port numbers are
/// separate ints.
/// </summary>
public sealed record SystemStatus(
    string Mode,
    string AppVersion,
    string InstanceId,
    long CurrentRevision,
    string SchemaVersion,
    string SponsoringTier,
    string LicenseState,
    string? DataLocation,
    string PackageIntegrity,
    int LanPort,
    string? CertificateThumbprint,
    int HttpsPort);

// Each JsonSerializable line makes the generator emit metadata for that type and the types it
// reaches. Array forms such as UserDto[] are listed too, so collection bodies can be read and
// written directly. JsonDocument and object are listed for untyped payloads; a value typed as
// object is written by its runtime type, which must also be known to this context. The class body
// is empty because the generator supplies the rest of the partial class, including its Default
// instance.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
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
