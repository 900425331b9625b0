/*
 * Defines the immutable request and response records for locomotives, decoders, functions,
 * collections, control, monitoring, media, backups, users, sponsoring and setups. It also
 * registers them with a source-generated System.Text.Json context. Every record is positional, so
 * its constructor parameters are its JSON properties. Optional parameters supply the value when a
 * caller leaves that argument out. Responses such as MonitorSnapshot nest records from the other
 * contract files. ContentJsonContext at the end gathers these types, including their array forms,
 * into one metadata set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// State and Mappings are required, while DegradedParts, Capability and UnavailableReason default
/// to null when not passed.
/// </summary>
public sealed record ApiMappingBlock(
    string Id,
    ApiCapabilityState State,
    IReadOnlyList<ApiServiceMapping> Mappings,
    IReadOnlyList<DegradedContractPart>? DegradedParts = null,
    string? Capability = null,
    string? UnavailableReason = null);

/// <summary>
/// DccAddress is a short, so it cannot carry values above 32767. CollectionIds, Tags and
/// CatalogEntryId are trailing optional parameters that stay null when omitted.
/// </summary>
public sealed record LocomotiveRequest(
    string ProfileName,
    string? MobileColor,
    string? MobileIconKey,
    LocomotiveFunctionCategory MobileFunctionCategory,
    short DccAddress,
    SpeedStepMode SpeedStepMode,
    int? MaximumSpeedKilometersPerHour,
    string? RosterNumber,
    string? Manufacturer,
    string? Model,
    string? DecoderType,
    IReadOnlyList<Guid>? CollectionIds = null,
    IReadOnlyList<string>? Tags = null,
    Guid? CatalogEntryId = null);

public sealed record FavoriteRequest(bool IsFavorite);

/// <summary>
/// Only Id, Manufacturer and RosterNumber are non-nullable; every descriptive field, including the
/// speed, may be null, so consumers must cope with sparse catalog data.
/// </summary>
public sealed record CatalogEntryDto(
    Guid Id,
    string Manufacturer,
    string RosterNumber,
    string? TypeName,
    string? Road,
    string? ModelNumber,
    string? Gauge,
    string? Decoder,
    int? MaximumSpeedKilometersPerHour,
    string? Livery,
    string? Variants,
    string? Notes);

/// <summary>
/// The speed-step flags are independent booleans, so any combination of DCC 28, DCC 128 and
/// advanced steps can be declared. Both maxima are shorts.
/// </summary>
public sealed record DecoderRequest(
    string Manufacturer,
    short MaximumDccAddress,
    bool HasLongAddress,
    bool SupportsDcc28,
    bool SupportsDcc128,
    bool SupportsAdvancedSpeedSteps,
    short MaximumFunctionNumber);

/// <summary>
/// Repeats every DecoderRequest field in the same order and adds the stored Id.
/// </summary>
public sealed record DecoderDto(
    Guid Id,
    string Manufacturer,
    short MaximumDccAddress,
    bool HasLongAddress,
    bool SupportsDcc28,
    bool SupportsDcc128,
    bool SupportsAdvancedSpeedSteps,
    short MaximumFunctionNumber);

/// <summary>
/// Has no function number or locomotive id; only FunctionDto carries those. DurationMilliseconds is
/// a plain int with no range in the contract, and Mobile defaults to null.
/// </summary>
public sealed record FunctionRequest(
    FunctionTargetKind Target,
    FunctionKeepState KeepState,
    string Alias,
    FunctionBehavior Behavior,
    int DurationMilliseconds,
    string? Icon,
    string? Mobile = null);

public sealed record FunctionDto(
    Guid Id,
    Guid LocomotiveId,
    short FunctionNumber,
    FunctionTargetKind Target,
    FunctionKeepState KeepState,
    string Alias,
    FunctionBehavior Behavior,
    int DurationMilliseconds,
    string? Icon,
    string? Mobile = null);

/// <summary>
/// LocomotiveIds defaults to null, which is distinct from an empty list. The response carries a
/// non-nullable Color that the request has no field for.
/// </summary>
public sealed record CollectionRequest(string Name, IReadOnlyList<Guid>? LocomotiveIds = null);

public sealed record CollectionDto(Guid Id, string Name, string Color, IReadOnlyList<Guid> LocomotiveIds);

/// <summary>
/// Carries only locomotive ids; the collection it applies to is not part of the body.
/// </summary>
public sealed record MembershipRequest(IReadOnlyList<Guid> LocomotiveIds);

/// <summary>
/// No page count is carried, so it has to be derived: 45 matching items at PageSize 20 make three
/// pages by ceiling division. TagFacets defaults to null.
/// </summary>
public sealed record LocomotivePageDto(
    IReadOnlyList<LocomotiveDto> Items,
    int Page,
    int PageSize,
    int TotalMatching,
    int TotalAll,
    IReadOnlyList<string>? TagFacets = null);

/// <summary>
/// Collections here are full CollectionRequest objects, while FunctionTemplateDto returns them only
/// as strings, so the two shapes do not round-trip.
/// </summary>
public sealed record FunctionTemplateRequest(
    FunctionTargetKind Target,
    FunctionKeepState KeepState,
    string Alias,
    FunctionBehavior Behavior,
    IReadOnlyList<CollectionRequest>? Collections);

public sealed record FunctionTemplateDto(
    Guid Id,
    FunctionTargetKind Target,
    FunctionKeepState KeepState,
    string Alias,
    FunctionBehavior Behavior,
    IReadOnlyList<string>? Collections);

public sealed record ApplyFunctionTemplateRequest(Guid TemplateId);

/// <summary>
/// Collection membership is expressed only through CollectionDto.LocomotiveIds; LocomotiveDto
/// entries are listed separately.
/// </summary>
public sealed record ControlSnapshot(
    IReadOnlyList<LocomotiveDto> Locomotives,
    IReadOnlyList<CollectionDto> Collections);

/// <summary>
/// Reports one function's on/off state for a locomotive together with the input source; it carries
/// no speed or direction.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    Guid LocomotiveId,
    short FunctionNumber,
    bool IsOn,
    ControlInputSource Source);

/// <summary>
/// One shape serves every ControlCommandKind. Enabled, Decimetres, SpeedPercentage and
/// FunctionNumber are nullable and default to null, so which of them matter depends on Kind. Source
/// defaults to LocalKeyboard.
/// </summary>
public sealed record ControlCommandRequest(
    Guid LocomotiveId,
    ControlCommandKind Kind,
    bool? Enabled = null,
    int? Decimetres = null,
    short? SpeedPercentage = null,
    short? FunctionNumber = null,
    ControlInputSource Source = ControlInputSource.LocalKeyboard);

/// <summary>
/// Applied and Message are always present. Runtime defaults to null, so it may be absent even when
/// Applied is true.
/// </summary>
public sealed record ControlCommandResult(bool Applied, string Message, LocomotiveRuntimeUpdate? Runtime = null);

/// <summary>
/// SimulatorExternalState.Disabled provides a ready value for State when no external simulator
/// state exists.
/// </summary>
public sealed record ThrottleWorkspaceData(
    IReadOnlyList<SimulatorTrackElementState> TrackElements,
    IReadOnlyList<AxleCounterState> AxleCounters,
    SimulatorExternalState State);

public sealed record SimulatorExternalState(
    bool Enabled,
    IReadOnlyDictionary<Guid, bool> AxleCounterStates,
    int RevisionNumber)
{
    /// <summary>
    /// The static initializer runs once, so every caller shares this one instance with Enabled
    /// false, revision 0 and an empty map. The map is a mutable Dictionary exposed as read-only;
    /// casting it back and adding entries would change Disabled for all users.
    /// </summary>
    public static SimulatorExternalState Disabled { get; } = new(
        false,
        new Dictionary<Guid, bool>(),
        0);
}

/// <summary>
/// Unlike MonitorExport, this also carries Instance and the ClientStatusSnapshot Status. Client
/// defaults to null when no client diagnostics are attached.
/// </summary>
public sealed record MonitorSnapshot(
    DateTimeOffset GeneratedAtUtc,
    string? Instance,
    ClientStatusSnapshot Status,
    ComponentDiagnosticsSnapshot Server,
    ControlSnapshot Control,
    ThrottleWorkspaceData Throttle,
    FeedbackDiagnosticsSnapshot FeedbackDiagnostics,
    IReadOnlyList<NetworkCommunicationEvent> NetworkEvents,
    MonitorClientDiagnostics? Client = null);

/// <summary>
/// Has the same content as MonitorSnapshot without Instance and Status; the remaining fields keep
/// their types and order.
/// </summary>
public sealed record MonitorExport(
    DateTimeOffset GeneratedAtUtc,
    ComponentDiagnosticsSnapshot Server,
    ControlSnapshot Control,
    ThrottleWorkspaceData Throttle,
    FeedbackDiagnosticsSnapshot FeedbackDiagnostics,
    IReadOnlyList<NetworkCommunicationEvent> NetworkEvents,
    MonitorClientDiagnostics? Client = null);

public sealed record MediaDto(
    Guid Id,
    MediaKind Kind,
    string MediaType,
    long SizeBytes,
    string? OriginalFileName);

/// <summary>
/// Each limit is an int, so it tops out at int.MaxValue bytes, while MediaDto.SizeBytes is a long.
/// </summary>
public sealed record MediaLimitsDto(int AvatarBytes, int LocomotiveBytes, int LogoBytes);

/// <summary>
/// SourceUrl, ThumbnailUrl and AttributionVariant are the only non-nullable strings, and Year is a
/// non-nullable int. All other descriptive fields may be null.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    long Id,
    string? Description,
    string? ImageUrl,
    string? Manufacturer,
    string? RosterNumber,
    string? Livery,
    string? Country,
    string? Company,
    string? LocomotiveType,
    string? TypeName,
    string? Profile,
    int Year,
    string? Technique,
    string SourceUrl,
    string? Location,
    string? CopyrightHolder,
    string ThumbnailUrl,
    string AttributionVariant);

/// <summary>
/// AttributionVariant defaults to LocomotiveDatabaseAttribution.DefaultVariant, which must be a
/// compile-time constant to serve as a parameter default. Ignored is a count and Ignores a list,
/// kept as separate fields.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    int TotalMatching,
    int Ignored,
    IReadOnlyList<LocomotiveDatabaseImageDto> Items,
    IReadOnlyList<LocomotiveDatabaseFacetDto> Facets,
    IReadOnlyList<string> Ignores,
    string AttributionVariant = LocomotiveDatabaseAttribution.DefaultVariant);

public sealed record LocomotiveDatabaseFacetDto(string Image, int Count);

public sealed record LocomotiveDatabaseImageRequest(Guid LocomotiveId, long ImageId);

/// <summary>
/// Counts each entity kind in a backup, all as ints, next to the creation time, the installation id
/// and the storage mode.
/// </summary>
public sealed record BackupPreviewDto(
    DateTimeOffset CreatedAtUtc,
    Guid MasterInstallationId,
    int Users,
    int Locomotives,
    int Functions,
    int Collections,
    int FunctionTemplates,
    int Tracks,
    int TrackPanels,
    int TrackElements,
    int Accessories,
    int AccessoryRoutes,
    int AccessoryRouteSteps,
    int AccessoryCommandIntervals,
    int Media,
    int LocomotiveImages,
    int Setups,
    int AsSetups,
    string StorageMode);

/// <summary>
/// Content is a string, so any binary backup payload has to be text-encoded before it fits this
/// request.
/// </summary>
public sealed record BackupRestoreRequest(string FileName, string Content);

public sealed record BackupRestoreResult(BackupPreviewDto Preview, bool RestartRequired);

/// <summary>
/// Restore and Message are both nullable, so a result may carry neither; Success is the only field
/// always present.
/// </summary>
public sealed record BackupClientResult(bool Success, BackupRestoreResult? Restore, string? Message);

public sealed record UserDto(
    Guid Id,
    string Username,
    string? Email,
    string? FirstName,
    string? LastName,
    bool IsActive,
    string? DisplayName,
    string? Tagline,
    string? LogoUrl,
    string? AvatarUrl,
    string? MobileColor = null);

/// <summary>
/// Password is nullable here, unlike in UserLoginRequest, where it is required.
/// </summary>
public sealed record UserRequest(
    string Username,
    string? Password,
    string? Email,
    string? FirstName,
    string? LastName,
    bool IsActive);

public sealed record UserLoginRequest(string Username, string Password);

/// <summary>
/// A reduced user view without Email, DisplayName, Tagline, LogoUrl or AvatarUrl; Avatar is its own
/// nullable string.
/// </summary>
public sealed record LoginUserDto(
    Guid Id,
    string Username,
    string? FirstName,
    string? LastName,
    bool IsActive,
    string? Avatar,
    string? MobileColor = null);

/// <summary>
/// ExpiresAt is a DateTimeOffset, so the offset travels with the expiry. RequiresPasswordChange is
/// part of every session.
/// </summary>
public sealed record UserSessionDto(
    string Token,
    DateTimeOffset ExpiresAt,
    Guid UserId,
    string Username,
    string? DisplayName,
    bool RequiresPasswordChange);

public sealed record SponsoringLicenseRequest(string Name, string LicenseKey);

/// <summary>
/// Enabled and Active are separate flags. LicenseName, ExpiresAt and StateMessage may all be null.
/// </summary>
public sealed record SponsoringDto(
    bool Enabled,
    bool Active,
    string? LicenseName,
    DateTimeOffset? ExpiresAt,
    string? StateMessage);

public sealed record SponsoringLicenseResult(SponsoringDto Sponsoring, string Message);

public sealed record SponsoringAdminStatus(bool Configured);

public sealed record SetupRequest(string Name, IReadOnlyList<Guid>? TrackPlanIds = null);

/// <summary>
/// TrackPlanId defaults to null, so a body of {} deserializes to a request without a plan.
/// </summary>
public sealed record ActivateSetupRequest(Guid? TrackPlanId = null);

public sealed record LibraryDto(Guid Id, string Name, int TrackPlansCount, int SetupsCount, bool IsActive);

public sealed record TrackPlanDto(Guid Id, string Name, bool IsActive);

public sealed record SetupDto(Guid Id, string Name);

/// <summary>
/// HasSetup is the only non-nullable member; every other field may be null, and Digital defaults to
/// null when omitted.
/// </summary>
public sealed record ActiveSetupResponse(
    bool HasSetup,
    string? SetupName,
    Guid? SetupId,
    LibraryDto? Library,
    IReadOnlyList<TrackPlanDto>? TrackPlans,
    TrackPlanDto? ActiveTrackPlan,
    IReadOnlyList<SetupDto>? Setups,
    IReadOnlyList<SetupDigitalSystemDto>? Digital = null);

/// <summary>
/// Memory and disk appear both as absolute byte counts (long) and as usage doubles, and CpuCount
/// accompanies the Cpu usage value.
/// </summary>
public sealed record SystemStatus(
    string ServerName,
    DateTimeOffset ServerTimeUtc,
    int CpuCount,
    double Cpu,
    long MemoryBytes,
    double MemoryUsage,
    long DiskBytes,
    double DiskUsage,
    double Temperature,
    string DatabasePath);

// JsonSerializerDefaults.Web means camelCase names, case-insensitive matching on read and numbers
// accepted from JSON strings. A type serialized as a root needs its own attribute, and an array
// root needs a separate entry, as with UserDto and UserDto[]. JsonDocument and object are listed
// so that values of those types can also pass through this context.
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
