/*
 * Covers the contracts for locomotives, decoders, functions, collections, media, database images,
 * runtime control, monitoring, diagnostics and accessories. It also holds the source-generated
 * JSON context that registers contract types from this and the other contract files. Requests and
 * Dtos come in pairs with largely matching fields, and LocomotiveDto reuses every
 * LocomotiveRequest field by inheritance. Snapshot and workspace types group runtime updates in
 * lists, so one payload carries the state of many locomotives, accessories and feedbacks. Any type
 * that is serialized through ContentJsonContext must be registered on it, including its array
 * form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Not sealed, since LocomotiveDto derives from it. A field added here shows up in both the request
/// and the returned Dto.
/// </summary>
public class LocomotiveRequest
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string RailwayCompany { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int? LengthMm { get; set; }
    public string Scale { get; set; } = string.Empty;
    public bool Favorite { get; set; } = false;
    public bool Active { get; set; } = false;
    public int SortOrder { get; set; } = 0;
    public string LocomotiveType { get; set; } = string.Empty;
    public string VisualType { get; set; } = string.Empty;
    public string SymbolKey { get; set; } = string.Empty;
    public string SymbolColor { get; set; } = string.Empty;
}

public sealed class FavoriteRequest
{
    public bool Favorite { get; set; }
}

/// <summary>
/// Inherits the settable request fields but declares its own members init-only, so they can be set
/// only while the object is constructed or deserialized.
/// </summary>
public sealed class LocomotiveDto : LocomotiveRequest
{
    public Guid Id { get; init; }
    public Guid RollingStockLibraryId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    /// <summary>
    /// Nullable yet initialized to an empty string. A newly built Dto holds "", while a payload
    /// with an explicit null stores null.
    /// </summary>
    public string? DecoderProtocol { get; init; } = string.Empty;
    public int? DecoderAddress { get; init; }
    public int? DecoderSpeedSteps { get; init; }
    /// <summary>
    /// null! only silences the nullability check. Nothing here creates a visual, so the property
    /// stays null until an initializer or a payload supplies one.
    /// </summary>
    public LocomotiveVisualDto Visual { get; init; } = null!;
}

public sealed class LocomotivePageDto
{
    public IReadOnlyList<LocomotiveDto> Items { get; init; } = [];
    public int Total { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; }
}

// Web defaults make the generated serializer write camelCase names, match names case-insensitively
// when reading, and accept numbers written as quoted strings. So SpeedSteps travels as
// "speedSteps", and "5" reads into an int. Each JsonSerializable attribute makes the generator
// emit metadata for that type, exposed as a property on ContentJsonContext.Default. T and T[] are
// separate registrations, so an endpoint returning AccessoryDto[] needs the array entry besides
// the element one. A new contract type needs its own attribute here; the generator then also
// covers types reachable through its properties.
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
[JsonSerializable(typeof(JsonDocument))]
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

public sealed class DecoderRequest
{
    public string Protocol { get; set; } = string.Empty;
    public int? Address { get; set; } = null;
    public int? SpeedSteps { get; set; } = null;
}

public sealed class DecoderDto
{
    public string Protocol { get; set; } = string.Empty;
    public int? Address { get; set; }
    public int? SpeedSteps { get; set; }
}

public sealed class FunctionRequest
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Momentary { get; set; }
    public bool Persistent { get; set; }
    /// <summary>
    /// Metadata is a string holding JSON text, not a nested object, so the serializer writes it as
    /// an escaped string and does not look inside. The default "{}" keeps it valid, empty JSON when
    /// a request omits it.
    /// </summary>
    public string Metadata { get; set; } = "{}";
}

public sealed class FunctionDto
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Momentary { get; set; }
    public bool Persistent { get; set; }
    public string Metadata { get; set; } = "{}";
}

public sealed class CollectionRequest
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 5 seconds when a request leaves it out, whereas CollectionDto has no initializer
    /// and starts at 0.
    /// </summary>
    public int CarouselIntervalSeconds { get; set; } = 5;
}

public sealed class CollectionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int CarouselIntervalSeconds { get; set; }
}

public sealed class MembershipRequest
{
    public Guid LocomotiveId { get; set; }
}

public sealed class MediaDto
{
    public Guid Id { get; set; }
    public Guid EntityId { get; set; }
    public MediaRole Role { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    /// <summary>
    /// FileSizeBytes is a long, like MaxImageUploadSizeBytes in MediaLimitsDto, so sizes above 2
    /// GiB fit. Width and Height are ints, like MaxImageSideLengthPixels.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class MediaLimitsDto
{
    public long MaxImageUploadSizeBytes { get; set; }
    public int MaxImageSideLengthPixels { get; set; }
}

public sealed class LocomotiveDatabaseImageDto
{
    public Guid Id { get; set; }
    public string ManufacturerArticleReference { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public string Decoder { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    /// <summary>
    /// MediaIds is a mutable List here but an IReadOnlyList in LocomotiveDatabaseImageRequest.
    /// System.Text.Json fills both from a JSON array of Guid strings.
    /// </summary>
    public List<Guid> MediaIds { get; set; } = [];
}

public sealed class LocomotiveDatabaseSearchDto
{
    public List<LocomotiveDatabaseImageDto> Products { get; set; } = [];
    public int Total { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
}

public sealed class LocomotiveDatabaseFacetDto
{
    public string Value { get; set; } = string.Empty;
    public int Count { get; set; }
}

public sealed class LocomotiveDatabaseImageRequest
{
    public string ManufacturerArticleReference { get; set; } = string.Empty;
    public IReadOnlyList<Guid> MediaIds { get; set; } = [];
}

public sealed class FunctionTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int CarouselIntervalSeconds { get; set; } = 5;
}

public sealed class FunctionTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class ApplyFunctionTemplateRequest
{
    public Guid TemplateId { get; set; }
    public bool Override { get; set; }
}

/// <summary>
/// Combines the global flags with one list per kind of runtime update, while
/// AccessoryControlSnapshot repeats the same flags with only the accessory list. Every list starts
/// empty, so a snapshot with no updates serializes them as [] rather than null.
/// </summary>
public sealed class ControlSnapshot
{
    public bool ClientOnline { get; set; }
    public bool DigitalSystemRunning { get; set; }
    public bool TrackPowerOn { get; set; }
    public bool EmergencyStopActive { get; set; }
    public bool SimulatorEnabled { get; set; }
    public bool Disconnected { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public List<LocomotiveRuntimeUpdate> Locomotives { get; set; } = [];
    public List<AccessoryRuntimeUpdate> Accessories { get; set; } = [];
    /// <summary>
    /// Each FeedbackControlSnapshot carries its own timestamp and its own client and digital-system
    /// flags for one track id, next to the ones on this snapshot.
    /// </summary>
    public List<FeedbackControlSnapshot> Feedbacks { get; set; } = [];
}

public sealed class LocomotiveRuntimeUpdate
{
    public Guid LocomotiveId { get; set; }
    public bool Controlled { get; set; }
    public bool ControlUnavailable { get; set; }
    public int RequestedSpeed { get; set; }
    public int ActualSpeed { get; set; }
    public int Direction { get; set; }
    public bool IsConsistLeader { get; set; }
    public Guid? ConsistLeaderId { get; set; }
}

/// <summary>
/// One shape serves every control action: Action names the command, and each target field is
/// nullable. A payload therefore carries only the values it needs, and the rest deserialize to null
/// rather than 0 or false. For example, {"action":…,"speed":40} yields Speed 40 with Direction,
/// Function and Value null.
/// </summary>
public sealed class ControlCommandRequest
{
    public string Action { get; set; } = string.Empty;
    public Guid? LocomotiveId { get; set; }
    public int? Speed { get; set; }
    public int? Direction { get; set; }
    public int? Function { get; set; }
    public bool? Value { get; set; }
    public Guid? ConsistLeaderId { get; set; }
}

public sealed class ControlCommandResult
{
    public bool Applied { get; set; }
    /// <summary>
    /// Status and Issue are nullable with no initializer, so a result built with only Applied set
    /// serializes both as null.
    /// </summary>
    public string? Status { get; set; }
    public string? Issue { get; set; }
    public Guid? ConsistLeaderId { get; set; }
}

/// <summary>
/// Bundles catalogue entries, open locomotives, functions, collections, memberships, media, control
/// states and a control snapshot in one payload. Each list starts empty and Snapshot starts as a
/// new ControlSnapshot, so a newly built instance has no null members.
/// </summary>
public sealed class ThrottleWorkspaceData
{
    public List<CatalogEntryDto> LocomotiveLibrary { get; set; } = [];
    public List<CatalogEntryDto> AvailableLocomotives { get; set; } = [];
    public List<LocomotiveDto> OpenLocomotives { get; set; } = [];
    public List<LocomotiveFunctionDto> Functions { get; set; } = [];
    public List<CollectionDto> LocomotiveCollections { get; set; } = [];
    public List<CollectionDto> ProductCollections { get; set; } = [];
    public List<MembershipDto> Memberships { get; set; } = [];
    public List<MediaDto> LocomotiveMedia { get; set; } = [];
    public List<ControlState> ControlStates { get; set; } = [];
    public ControlSnapshot Snapshot { get; set; } = new();
}

/// <summary>
/// Both lists are nullable with no initializer, unlike the snapshot lists. A payload without them
/// leaves null rather than empty, so readers must check before enumerating.
/// </summary>
public sealed class SimulatorExternalState
{
    public bool Enabled { get; set; }
    public List<SimulatorAccessoryState>? Accessories { get; set; }
    public List<SimulatorAccessoryFailure>? FailedAccessories { get; set; }
}

public sealed class MonitorSnapshot
{
    public IReadOnlyList<MonitorPath> Paths { get; init; } = [];
    public IReadOnlyList<MonitorBlockLogicSnapshot> BlockLogicBlocks { get; init; } = [];
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public Guid BaselineId { get; init; }
}

/// <summary>
/// Shares Paths and BlockLogicBlocks with MonitorSnapshot and adds connection text and block
/// settings. Each type stamps its own capture or export time at construction, and Port is text like
/// IpAddress.
/// </summary>
public sealed class MonitorExport
{
    public IReadOnlyList<MonitorPath> Paths { get; init; } = [];
    public IReadOnlyList<MonitorBlockLogicSnapshot> BlockLogicBlocks { get; init; } = [];
    public DateTimeOffset ExportedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? IpAddress { get; init; }
    public string? Port { get; init; }
    public bool AutomaticBlocksEnabled { get; init; }
    public bool FeedbackCorrectionEnabled { get; init; }
    public int KeepMinSeconds { get; init; }
    public int KeepMaxSeconds { get; init; }
}

/// <summary>
/// Counters are ints, except TotalCommands and the millisecond values, which are longs. An int
/// counting milliseconds would overflow after about 24.8 days; a long lasts far longer.
/// </summary>
public sealed class ClientStatusSnapshot
{
    public string ClientVersion { get; set; } = string.Empty;
    public string ClientIdentity { get; set; } = string.Empty;
    public string LocomotiveDecoderLibrary { get; set; } = string.Empty;
    public string ContentRevision { get; set; } = string.Empty;
    public bool DigitalSystemRunning { get; set; }
    public bool EmergencyStopActive { get; set; }
    public int EmergencyStopReferenceCount { get; set; }
    public int UserActions { get; set; }
    public int ActionCommands { get; set; }
    public int CrudCommands { get; set; }
    public int FeedbackTrackReservations { get; set; }
    public int FeedbackTrackReleases { get; set; }
    public int FeedbackWorkerExceptions { get; set; }
    public long TotalCommands { get; set; }
    public long LastCommandAgeMilliseconds { get; set; }
}

public sealed class ComponentDiagnosticsSnapshot
{
    public string Status { get; set; } = string.Empty;
    public string ContentRevision { get; set; } = string.Empty;
    public int ActivityRevision { get; set; }
    public bool CurrentSetupStarted { get; set; }
    public bool EmergencyStopActive { get; set; }
    public int EmergencyStopReferenceCount { get; set; }
    public int UserActions { get; set; }
    public int ActionCommands { get; set; }
    public int CrudCommands { get; set; }
    public int FeedbackTrackReservations { get; set; }
    public int FeedbackTrackReleases { get; set; }
    public int FeedbackWorkerExceptions { get; set; }
    public long ServerTimeMilliseconds { get; set; }
    public long TotalCommands { get; set; }
    public long LastCommandAgeMilliseconds { get; set; }
}

/// <summary>
/// SpeedSteps and PossibleStates are nullable arrays initialized to null, so omitting them differs
/// from sending []. Address, LengthMm and RequiredPowerSupplySlots are likewise null when absent.
/// </summary>
public sealed class AccessoryRequest
{
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Orientation { get; set; } = string.Empty;
    public int? Address { get; set; } = null;
    public int[]? SpeedSteps { get; set; } = null;
    public string[]? PossibleStates { get; set; } = null;
    public int? LengthMm { get; set; } = null;
    public int? RequiredPowerSupplySlots { get; set; } = null;
    public string SymbolKey { get; set; } = string.Empty;
    public string SymbolColor { get; set; } = string.Empty;
}

/// <summary>
/// Repeats every AccessoryRequest field instead of inheriting them, unlike the locomotive pair. A
/// field added to the request must also be added here to round-trip. State, Active and
/// AccessoryRouteId add runtime values and a route id.
/// </summary>
public sealed class AccessoryDto
{
    public Guid Id { get; set; }
    public Guid RollingStockLibraryId { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Orientation { get; set; } = string.Empty;
    public int? Address { get; set; } = null;
    public int[]? SpeedSteps { get; set; }
    public string[]? PossibleStates { get; set; }
    public int? LengthMm { get; set; } = null;
    public int? RequiredPowerSupplySlots { get; set; } = null;
    public string SymbolKey { get; set; } = string.Empty;
    public string SymbolColor { get; set; } = string.Empty;
    public int? State { get; set; } = null;
    public bool? Active { get; set; } = null;
    public Guid? AccessoryRouteId { get; set; } = null;
}
