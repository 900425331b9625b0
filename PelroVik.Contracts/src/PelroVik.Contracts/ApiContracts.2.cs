/*
 * Declares immutable positional records that are exchanged as JSON, along with the
 * System.Text.Json source-generated context that serializes them. They cover accessories and their
 * routes, users and sessions, sponsoring licences, setups, track plans and panels, locomotives,
 * decoders and functions, media, digital systems, input mappings, scenes, monitoring and
 * rolling-stock import. Most shapes come in pairs: a Request record without an Id, and a Dto
 * record that adds the Id and often timestamps or counts. The records hold no logic and share no
 * state. The coupling to watch is ContentJsonContext, which has metadata only for the types it
 * lists and the types reachable through their members.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Accessory fields without an Id. ModuleAddress and Channel default to 0 when not passed. Channel
/// is a byte, so it holds only 0 to 255, while the short ModuleAddress holds -32768 to 32767. Type
/// is a non-nullable string here, unlike the nullable Type in AccessoryDto.
/// </summary>
public sealed record AccessoryRequest(
    string Name,
    string? ImageText,
    string? Code,
    string Type,
    MechanismKind Mechanism,
    short SortOrder,
    short ModuleAddress = 0,
    byte Channel = 0
);

/// <summary>
/// Adds the Id and an optional State string, which stays null unless the constructor is given one.
/// The other members mirror AccessoryRequest, so a field added to only one of the two has no
/// counterpart in the other.
/// </summary>
public sealed record AccessoryDto(
    Guid Id,
    string Name,
    string? ImageText,
    string? Code,
    string? Type,
    MechanismKind Mechanism,
    short SortOrder,
    short ModuleAddress = 0,
    byte Channel = 0,
    string? State = null
);

/// <summary>
/// Has no Id, ModuleAddress or Channel, only naming and ordering fields plus a Kind string.
/// </summary>
public sealed record AccessoryCatalogDto(
    string Kind,
    string Name,
    string? Type,
    string? Code,
    string? ImageText,
    MechanismKind Mechanism,
    short SortOrder
);

/// <summary>
/// Steps defaults to null when not passed, and only code that checks for null can tell that apart
/// from an empty list. PanelX and PanelY are long, so positions beyond the int range still fit.
/// </summary>
public sealed record AccessoryRouteRequest(
    string Name,
    string? ImageText,
    string? Code,
    string? Direction,
    long PanelX,
    long PanelY,
    short SortOrder,
    IReadOnlyList<AccessoryRouteStepRequest>? Steps = null
);

/// <summary>
/// PanelOrientation defaults to Left and WaitForClosedPosition to false when not passed.
/// TimeModifierTenths is a short, so its value ranges from -32768 to 32767.
/// </summary>
public sealed record AccessoryRouteStepRequest(
    Guid AccessoryId,
    RouteAccessoryState State,
    long PanelX,
    long PanelY,
    short TimeModifierTenths,
    TrackElementOrientation PanelOrientation = TrackElementOrientation.Left,
    bool WaitForClosedPosition = false
);

/// <summary>
/// Unlike AccessoryRouteRequest, Steps is non-nullable here. Record equality compares Steps by
/// reference, so two routes with equal steps held in separate list instances are not equal.
/// </summary>
public sealed record AccessoryRouteDto(
    Guid Id,
    string Name,
    string? ImageText,
    string? Code,
    string? Direction,
    long PanelX,
    long PanelY,
    short SortOrder,
    IReadOnlyList<AccessoryRouteStepDto> Steps
);

/// <summary>
/// Adds an Id and an Index to the step request fields. PanelOrientation and WaitForClosedPosition
/// become required positional values instead of defaulted ones.
/// </summary>
public sealed record AccessoryRouteStepDto(
    Guid Id,
    Guid AccessoryId,
    RouteAccessoryState State,
    long PanelX,
    long PanelY,
    short TimeModifierTenths,
    TrackElementOrientation PanelOrientation,
    int Index,
    bool WaitForClosedPosition
);

/// <summary>
/// Combines the digital connection status with the accessory list, the accepted digital commands
/// and the simulator states. RecentAccessoryFailures and ActiveRoutes default to null when not
/// passed, so a reader then sees null rather than an empty list.
/// </summary>
public sealed record AccessoryControlSnapshot(
    bool IsRunning,
    DateTimeOffset StartedAt,
    bool DigitalCommandsEnabled,
    string DigitalDriverName,
    DigitalConnectionState DigitalConnectionState,
    string DigitalStatus,
    IReadOnlyList<AccessoryDto> Accessories,
    IReadOnlyList<AccessoryCommandRequest> AcceptedDigitalCommands,
    IReadOnlyList<SimulatorAccessoryState> SimulatorState,
    IReadOnlyList<SimulatorAccessoryFailure>? RecentAccessoryFailures = null,
    IReadOnlyList<AccessoryRouteExecution>? ActiveRoutes = null
);

/// <summary>
/// State, Source and Message are free-form strings, not enums. StartedAt and Timestamp are two
/// separate DateTimeOffset values.
/// </summary>
public sealed record AccessoryRuntimeUpdate(
    Guid AccessoryId,
    string State,
    string Source,
    DateTimeOffset StartedAt,
    string Message,
    bool AcceptedByDigital,
    DateTimeOffset Timestamp
);

/// <summary>
/// On is a nullable bool that defaults to null, so a command can leave it unset as well as pass
/// true or false.
/// </summary>
public sealed record AccessoryCommandRequest(
    Guid AccessoryId,
    string Feature,
    bool? On = null
);

/// <summary>
/// ExecutionId defaults to null, so the record can be constructed with no arguments at all.
/// </summary>
public sealed record AccessoryRouteExecutionRequest(
    Guid? ExecutionId = null
);

/// <summary>
/// TotalSteps and CompletedSteps are plain ints. For a route with 5 steps of which 2 are done, the
/// record holds 5 and 2, and nothing in the record ties CompletedSteps to TotalSteps.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid Id,
    Guid RouteId,
    string RouteName,
    DateTimeOffset StartedAt,
    int TotalSteps,
    int CompletedSteps
);

/// <summary>
/// Message defaults to null when not passed.
/// </summary>
public sealed record SimulatorAccessoryState(
    Guid AccessoryId,
    string State,
    string Source,
    DateTimeOffset Timestamp,
    string? Message = null
);

public sealed record SimulatorAccessoryFailure(
    Guid AccessoryId,
    string AccessoryName,
    string FailureType,
    string Message,
    DateTimeOffset StartedAt
);

/// <summary>
/// Color, OtherDevice and Stress are bytes, each limited to 0 to 255. This shape carries no
/// password member.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string Persona,
    string Vorname,
    string Name,
    string Mail,
    string Telefon,
    string Username,
    string Role,
    byte Color,
    byte OtherDevice,
    byte Stress
);

/// <summary>
/// Reduced user shape with only Id, Color, Stress and Username; UserSessionDto.Users holds a list
/// of these.
/// </summary>
public sealed record LoginUserDto(
    Guid Id,
    byte Color,
    byte Stress,
    string Username
);

/// <summary>
/// Telefon, Password and Role accept null but must still be passed positionally, while OtherDevice
/// and Stress default to 0 when left out.
/// </summary>
public sealed record UserRequest(
    string Persona,
    string Vorname,
    string Name,
    string Mail,
    string? Telefon,
    string Username,
    string? Password,
    string? Role,
    byte Color,
    byte OtherDevice = 0,
    byte Stress = 0
);

public sealed record UserLoginRequest(
    string Username,
    string Password
);

/// <summary>
/// UserId is a nullable Guid carried next to the SessionActive, Power and Fullscreen flags and the
/// login user list.
/// </summary>
public sealed record UserSessionDto(
    bool SessionActive,
    bool Power,
    bool Fullscreen,
    Guid? UserId,
    IReadOnlyList<LoginUserDto> Users
);

public sealed record SponsoringDto(
    Guid Id,
    byte Level,
    DateTimeOffset? ExpiresAt,
    double RemainingSeconds,
    string Status,
    string System,
    DateTimeOffset RecordedAt
);

/// <summary>
/// Both members default to null, so a request may carry a key file path, inline licence JSON, both,
/// or neither.
/// </summary>
public sealed record SponsoringLicenseRequest(
    string? KeyFilePath = null,
    string? LicenseJson = null
);

public sealed record SponsoringLicenseResult(
    bool Imported,
    string LicenseId,
    string Edition,
    string? ExpiresAt,
    string? StoredKeyRef,
    string? StoredLicenseRef,
    string Message
);

public sealed record SponsoringAdminStatus(
    bool IsConfigured,
    string DbAccessMode
);

public sealed record TrackPanelRequest(
    string Name,
    string? Description,
    int SortOrder
);

/// <summary>
/// Every setting is a string, including ones such as SpeedSteps and AccessoryDuration, so any
/// parsing or range check happens outside these records.
/// </summary>
public sealed record SetupRequest(
    string Name,
    string DigitalSystemId,
    string DecoderMapping,
    string CommandAddress,
    string FeedbackMapping,
    string SpeedSteps,
    string AccessoryAddress,
    string AccessoryFormat,
    string AccessoryFeedback,
    string RailcomMode,
    string LokMaus8AccessoryCooldown,
    string AccessoryDuration,
    string Notes
);

/// <summary>
/// Both members are nullable and positional with no defaults, so C# callers must still pass them,
/// even if only as null.
/// </summary>
public sealed record ActivateSetupRequest(int? ExpectedActiveVersion, string? Notes
);

public sealed record LibraryDto(
    Guid Id,
    string Name,
    string Kind,
    string? Description,
    int LocomotiveCount,
    int FunctionCount,
    int SortOrder
);

/// <summary>
/// The three dimensions are nullable decimals, so an unset dimension is null rather than 0.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    string Name,
    string? Description,
    string BackgroundColor,
    decimal? DimensionsXcm,
    decimal? DimensionsYcm,
    decimal? DimensionsZcm,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc
);

public sealed record TrackPanelDto(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    string Slug,
    string Description,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc
);

/// <summary>
/// Repeats the string settings of SetupRequest and adds Id, IsActive, Version and UpdatedAt.
/// </summary>
public sealed record SetupDto(
    Guid Id,
    string Name,
    bool IsActive,
    string DigitalSystemId,
    string DecoderMapping,
    string CommandAddress,
    string FeedbackMapping,
    string SpeedSteps,
    string AccessoryAddress,
    string AccessoryFormat,
    string AccessoryFeedback,
    string RailcomMode,
    string LokMaus8AccessoryCooldown,
    string AccessoryDuration,
    string Notes,
    int Version,
    DateTimeOffset UpdatedAt
);

/// <summary>
/// Holds two SetupDto values side by side, under Current and Draft.
/// </summary>
public sealed record ActiveSetupResponse(
    SetupDto Current,
    SetupDto Draft
);

public sealed record SystemStatus(
    string ServiceMode,
    string ApiVersion,
    DateTimeOffset ServerTime,
    string Message,
    string SecurityMode,
    bool RequiresClientToken,
    int ClientTokenCount
);

/// <summary>
/// Address is a string, not a number, while SpeedSteps is an int.
/// </summary>
public sealed record LocomotiveRequest(
    Guid? FavoriteId,
    string Name,
    string Address,
    int SpeedSteps,
    bool TwoByteAddress,
    bool DecoderLocalFunctionState
);

public sealed record FavoriteRequest(
    bool IsFavorite
);

/// <summary>
/// ImagePath defaults to null and FunctionCount to 0 when not passed. LastUsedAt is nullable, while
/// CreatedAt always has a value.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id,
    Guid? FavoriteId,
    string Name,
    string Address,
    int SpeedSteps,
    bool TwoByteAddress,
    bool DecoderLocalFunctionState,
    string? Mfx,
    string? Uid,
    bool IsFavorite,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt,
    string? Image,
    string? ImagePath = null,
    int FunctionCount = 0
);

/// <summary>
/// Items holds one page of locomotives. Total is a long, while Page and PageSize are ints.
/// </summary>
public sealed record LocomotivePageDto(
    IReadOnlyList<LocomotiveDto> Items,
    long Total,
    int Page,
    int PageSize
);

public sealed record DecoderRequest(
    Guid? RollingStockId,
    string DecoderType,
    string? Name,
    string? Description
);

public sealed record DecoderDto(
    Guid Id,
    Guid? RollingStockId,
    string DecoderType,
    string? Name,
    string? Description,
    DateTimeOffset CreatedAt
);

/// <summary>
/// Carries both a single nullable DecoderId and a nullable DecoderIds array. LocomotiveId is
/// nullable here but non-nullable in FunctionDto.
/// </summary>
public sealed record FunctionRequest(
    Guid? LocomotiveId,
    Guid? DecoderId,
    Guid[]? DecoderIds,
    Guid? BaseFunctionId,
    string FunctionNumber,
    string? Name,
    string? Type,
    string? Image,
    int SortOrder,
    bool IsPublished
);

/// <summary>
/// DecoderIds defaults to null, so a DTO built without it has no list at all rather than an empty
/// one.
/// </summary>
public sealed record FunctionDto(
    Guid Id,
    Guid LocomotiveId,
    Guid? DecoderId,
    Guid? BaseFunctionId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string FunctionNumber,
    string? Name,
    string? Type,
    string? Image,
    int SortOrder,
    bool IsPublished,
    IReadOnlyList<Guid>? DecoderIds = null
);

public sealed record CollectionRequest(
    string Name,
    string? Description,
    int SortOrder
);

public sealed record CollectionDto(
    Guid Id,
    string Name,
    string? Description,
    int SortOrder,
    int LocomotiveCount
);

/// <summary>
/// Record equality compares the Guid array by reference, not element by element.
/// </summary>
public sealed record MembershipRequest(
    Guid[] LocomotiveIds
);

/// <summary>
/// System.Text.Json writes the byte[] Content as a Base64 string, which is about a third larger
/// than the raw bytes: 300 bytes become 400 characters.
/// </summary>
public sealed record MediaDto(
    string Type,
    string Id,
    string Url,
    byte[] Content,
    string ContentType
);

public sealed record MediaLimitsDto(
    long MaxUploadBytes,
    long MaxSvgBytes,
    IReadOnlyList<string> AllowedImageTypes
);

/// <summary>
/// ImportedAtUtc and UploadedAtText are strings, not DateTimeOffset values. FileSizeBytes is a
/// long, while WidthPx and HeightPx are ints.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    Guid Id,
    string Url,
    string Manufacturer,
    string? Model,
    string Title,
    string? Scale,
    string? Country,
    string? RoadName,
    string? Number,
    IReadOnlyList<string>? Tags,
    IReadOnlyList<string>? RollingStockGroups,
    IReadOnlyList<string>? BrowseCategories,
    long FileSizeBytes,
    int WidthPx,
    int HeightPx,
    string? Attribution,
    string License,
    string? SourcePageUrl,
    string ImportedAtUtc,
    string? UploadedAtText
);

/// <summary>
/// Facets defaults to null when not passed. Total is a long, while Page and PageSize are ints.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    IReadOnlyList<LocomotiveDatabaseImageDto> Results,
    long Total,
    int Page,
    int PageSize,
    IReadOnlyList<LocomotiveDatabaseFacetDto>? Facets = null
);

public sealed record LocomotiveDatabaseFacetDto(
    string Name,
    string Value,
    int Count
);

public sealed record LocomotiveDatabaseImageRequest(
    Guid Id
);

public sealed record FunctionTemplateRequest(
    string Name,
    string? Description
);

/// <summary>
/// FunctionCount is stored apart from the optional Functions list, which defaults to null, so a DTO
/// can report a count without carrying the items.
/// </summary>
public sealed record FunctionTemplateDto(
    Guid Id,
    string Name,
    string? Description,
    DateTimeOffset CreatedAt,
    int FunctionCount,
    IReadOnlyList<FunctionTemplateItemDto>? Functions = null
);

public sealed record ApplyFunctionTemplateRequest(
    Guid TemplateId,
    Guid LocomotiveId
);

/// <summary>
/// Runtime holds a single LocomotiveRuntimeUpdate, not a list.
/// </summary>
public sealed record ControlSnapshot(
    bool IsRunning,
    DateTimeOffset StartedAt,
    bool DigitalCommandsEnabled,
    string DigitalDriverName,
    DigitalConnectionState DigitalConnectionState,
    LocomotiveRuntimeUpdate Runtime,
    string DigitalStatus,
    IReadOnlyList<ControlCommandRequest> AcceptedDigitalCommands
);

/// <summary>
/// The trailing members have defaults. The Guid ones take default, which is Guid.Empty. Sequence is
/// a byte starting at 0 and can hold only 0 to 255. MuState starts as "Unknown", LocalControl as
/// "None" and CancelsCommandId as null. FunctionStates is an int and FunctionBits an optional list
/// of bool, and nothing here ties one to the other.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    Guid LocomotiveId,
    short Direction,
    short Speed,
    string StopMode,
    int FunctionStates,
    IReadOnlyList<bool>? FunctionBits,
    string Source,
    bool AcceptedByDigital,
    DateTimeOffset Timestamp,
    int StateVersion,
    Guid ClientId = default,
    Guid CommandId = default,
    string Message = "",
    Guid MuId = default,
    byte Sequence = 0,
    string MuState = "Unknown",
    string LocalControl = "None",
    Guid? CancelsCommandId = null
);

/// <summary>
/// TrackVoltage is a byte (0 to 255), while TrackVoltageLimit is an int that defaults to 21.
/// ExternalStopActive defaults to false.
/// </summary>
public sealed record SimulatorExternalState(
    bool PowerOn,
    bool EmergencyStopActive,
    bool InputsConnected,
    bool InputHijacked,
    byte TrackVoltage,
    string InputMode,
    string OutputMode,
    string PhysicalControlSource,
    int TrackVoltageLimit = 21,
    bool ExternalStopActive = false
);

/// <summary>
/// Only Direction, Speed and LocomotiveId must be passed. Source defaults to "Api", Action to an
/// empty string, Function to 0 and FunctionValue to false, and the optional Guid and revision
/// members to null.
/// </summary>
public sealed record ControlCommandRequest(
    short Direction,
    short Speed,
    Guid? LocomotiveId,
    Guid? ClientId = null,
    Guid? CommandId = null,
    string Source = "Api",
    bool RequiresLocomotive = false,
    int? ExpectedRevision = null,
    string Action = "",
    short Function = 0,
    bool FunctionValue = false,
    Guid? CancelsCommandId = null
);

/// <summary>
/// Wraps the accepted request together with an IgnoredUntilZeroSpeed flag and a message string.
/// </summary>
public sealed record ControlCommandResult(
    ControlCommandRequest Accepted,
    bool IgnoredUntilZeroSpeed,
    string Message
);

/// <summary>
/// The last four members default to null when not passed. A value built from only the first five
/// arguments therefore holds null panels, plans, accessory snapshot and routes, and readers should
/// check for null.
/// </summary>
public sealed record ThrottleWorkspaceData(
    SystemStatus SystemStatus,
    ControlSnapshot ControlSnapshot,
    LocomotiveDto[] Locomotives,
    FunctionDto[] Functions,
    CatalogEntryDto[] Catalog,
    TrackPanelDto[] Panels = null,
    TrackPlanDto[] Plans = null,
    AccessoryControlSnapshot AccessorySnapshot = null,
    AccessoryRouteDto[] AccessoryRoutes = null
);

public sealed record MonitorSnapshot(
    SystemStatus SystemStatus,
    ControlSnapshot ControlSnapshot,
    IReadOnlyList<ClientSessionState> Clients,
    IReadOnlyList<ClientSessionChangeRecord> ClientHistory,
    string AuditRetentionText,
    string MonitorUrl,
    string MonitorToken
);

/// <summary>
/// Holds the same system, control and client data as MonitorSnapshot plus GeneratedAtUtc, but
/// without the URL, token and retention text.
/// </summary>
public sealed record MonitorExport(
    DateTimeOffset GeneratedAtUtc,
    SystemStatus SystemStatus,
    ControlSnapshot ControlSnapshot,
    IReadOnlyList<ClientSessionState> Clients,
    IReadOnlyList<ClientSessionChangeRecord> ClientHistory
);

/// <summary>
/// FeedbackDiagnostics and ComponentDiagnostics default to null when not passed. All other status
/// members are plain strings.
/// </summary>
public sealed record ClientStatusSnapshot(
    string SystemStatus,
    string ControlStatus,
    string LocomotiveStatus,
    string ClientsStatus,
    string UdpPortsStatus,
    string RetentionStatus,
    string MonitorUrl,
    string MonitorToken,
    FeedbackDiagnosticsSnapshot? FeedbackDiagnostics = null,
    IReadOnlyList<ComponentDiagnosticsSnapshot>? ComponentDiagnostics = null
);

/// <summary>
/// Details is an optional string-to-string map that defaults to null and is written as a JSON
/// object.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    string Component,
    string Category,
    string Severity,
    string State,
    string Message,
    DateTimeOffset LastUpdated,
    IReadOnlyDictionary<string, string>? Details = null
);

/// <summary>
/// Extends the TrackPanelDto fields with BackgroundColor and the Elements list, but here
/// Description is nullable.
/// </summary>
public sealed record TrackPanelDrawingDto(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    string Slug,
    string? Description,
    string BackgroundColor,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<TrackElementDto> Elements
);

/// <summary>
/// Sends the panel fields and its full Elements list in one request.
/// </summary>
public sealed record SaveTrackPanelRequest(
    string Name,
    string? Description,
    int SortOrder,
    IReadOnlyList<TrackElementRequest> Elements
);

/// <summary>
/// CommandTimeoutMs defaults to 3000 and ConnectTimeoutMs to 5000 when not passed.
/// </summary>
public sealed record DigitalSystemRequest(
    string DisplayName,
    DigitalConnectorType ConnectorType,
    DigitalProtocol Protocol,
    string? ConnectionParameters,
    Guid? ParentDigitalSystemId,
    int SortOrder,
    int CommandTimeoutMs = 3000,
    int ConnectTimeoutMs = 5000
);

/// <summary>
/// ChildSystems nests further DigitalSystemDto values, so the JSON forms a tree as deep as the
/// nesting. ChildSystems and ConnectionSummary default to null, and AttributeTest to false.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id,
    Guid? ParentDigitalSystemId,
    string SystemTag,
    string DisplayName,
    DigitalConnectorType ConnectorType,
    DigitalProtocol Protocol,
    string? ConnectionParameters,
    DigitalCapabilities Capabilities,
    bool Enabled,
    int CommandTimeoutMs,
    int ConnectTimeoutMs,
    int SortOrder,
    IReadOnlyList<DigitalSystemDto>? ChildSystems = null,
    string? ConnectionSummary = null,
    bool AttributeTest = false
);

/// <summary>
/// ModuleNumber and Channel are bytes (0 to 255). Accessory, route and fallback Ids are each
/// nullable and paired with a nullable display name.
/// </summary>
public sealed record InputMappingDto(
    Guid Id,
    Guid? DigitalSystemId,
    string? DigitalSystemName,
    byte ModuleNumber,
    byte Channel,
    InputMappingType MappingType,
    Guid? AccessoryId,
    string? AccessoryName,
    Guid? RouteId,
    string? RouteName,
    SignalAspect SignalAspect,
    Guid? FallbackRouteId,
    string? FallbackRouteName,
    SignalAspect? FallbackSignalAspect,
    string? Description
);

/// <summary>
/// Holds the same mapping fields as InputMappingDto, minus the Id and the name strings.
/// </summary>
public sealed record InputMappingRequest(
    Guid? DigitalSystemId,
    byte ModuleNumber,
    byte Channel,
    InputMappingType MappingType,
    Guid? AccessoryId,
    Guid? RouteId,
    SignalAspect SignalAspect,
    Guid? FallbackRouteId,
    SignalAspect? FallbackSignalAspect,
    string? Description
);

/// <summary>
/// RelationKey is an optional Guid, and the scene carries its items as a read-only list.
/// </summary>
public sealed record SceneDto(
    Guid Id,
    Guid TrackPlanId,
    string Name,
    Guid? RelationKey,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<SceneItemDto> Items
);

public sealed record SceneRequest(
    string Name,
    Guid? RelationKey,
    IReadOnlyList<SceneItemRequest> Items
);

public sealed record DigitalSystemEnabledRequest(
    bool Enabled
);

/// <summary>
/// Carries a MessageKey and an optional MessageArgs string rather than a finished message.
/// </summary>
public sealed record DigitalSystemConnectionTestDto(
    bool Succeeded,
    string MessageKey,
    string? MessageArgs = null
);

/// <summary>
/// ReplaceExisting defaults to true and DecoderId to null. Xml itself is nullable.
/// </summary>
public sealed record RollingStockImportPreviewRequest(
    string? Xml,
    Guid? DecoderId = null,
    bool ReplaceExisting = true
);

/// <summary>
/// Locomotive, Decoder and Functions default to null. CanApply is a separate flag that sits next to
/// the Warnings list.
/// </summary>
public sealed record RollingStockImportPreviewDto(
    RollingStockImportKind Kind,
    string Title,
    string? SourceVersion,
    string? ProductName,
    bool CanApply,
    IReadOnlyList<string> Warnings,
    LocomotiveRequest? Locomotive = null,
    DecoderRequest? Decoder = null,
    IReadOnlyList<FunctionRequest>? Functions = null
);

/// <summary>
/// Has the same members and defaults as RollingStockImportPreviewRequest.
/// </summary>
public sealed record RollingStockImportApplyRequest(
    string? Xml,
    Guid? DecoderId = null,
    bool ReplaceExisting = true
);

/// <summary>
/// ImportedCount defaults to 0, and the locomotive, decoder and function results default to null.
/// </summary>
public sealed record RollingStockImportResultDto(
    RollingStockImportPreviewDto Preview,
    LocomotiveDto? Locomotive = null,
    DecoderDto? Decoder = null,
    IReadOnlyList<FunctionDto>? Functions = null,
    int ImportedCount = 0
);

/// <summary>
/// The XPath and naming members are non-nullable strings. ImageIndexOffset is an int and
/// ImageExtensions a list of strings.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    Guid? Id,
    string DefinitionName,
    string XmlPath,
    string CaptureGroup,
    string FunctionNumber,
    string FunctionName,
    string FunctionType,
    string FunctionImageStem,
    string ImagesPath,
    int ImageIndexOffset,
    IReadOnlyList<string> ImageExtensions,
    string LocomotiveTag,
    string LocomotiveNameXPath,
    string LocomotiveAddressXPath,
    string LocomotiveUidXPath,
    string LocomotiveProductXPath,
    string LocomotiveProductNameXPath,
    string DccFunctionName,
    string MfxFunctionName,
    bool PreferMfxFunctionNamesForMfx,
    int SortOrder,
    bool Enabled,
    bool IsDefault
);

/// <summary>
/// Has the same members as the request plus ProfileName, with a non-nullable Id.
/// </summary>
public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string DefinitionName,
    string XmlPath,
    string CaptureGroup,
    string FunctionNumber,
    string FunctionName,
    string FunctionType,
    string FunctionImageStem,
    string ImagesPath,
    int ImageIndexOffset,
    IReadOnlyList<string> ImageExtensions,
    string LocomotiveTag,
    string LocomotiveNameXPath,
    string LocomotiveAddressXPath,
    string LocomotiveUidXPath,
    string LocomotiveProductXPath,
    string LocomotiveProductNameXPath,
    string DccFunctionName,
    string MfxFunctionName,
    bool PreferMfxFunctionNamesForMfx,
    int SortOrder,
    bool Enabled,
    bool IsDefault,
    string ProfileName
);

public sealed record RollingStockTransferFieldDto(
    string FieldKey,
    string? XPath,
    string? TagContains,
    string? AttrName
);

public sealed record RollingStockFileInspectionDto(
    string FileName,
    IReadOnlyList<Guid> MatchingDefinitionIds
);

/// <summary>
/// ReplaceExisting is a nullable string here with no default, while RollingStockFileApplyRequest
/// defaults it to "Merge".
/// </summary>
public sealed record RollingStockFilePreviewRequest(
    string? XmlPath,
    string? XmlText,
    string? ImagesPath,
    string? ImagesZipPath,
    string? ReplaceExisting
);

public sealed record RollingStockFilePreviewDto(
    bool Success,
    string Message,
    IReadOnlyList<string> Warnings,
    string? XmlPath = null,
    string? ImagesPath = null,
    string? ImagesZipPath = null,
    string? ReplaceExisting = null,
    LocomotiveRequest? Locomotive = null,
    IReadOnlyList<FunctionRequest>? Functions = null,
    IReadOnlyList<Guid>? MatchingDefinitionIds = null
);

public sealed record RollingStockFileApplyRequest(
    string? XmlPath,
    string? XmlText,
    string? ImagesPath,
    string? ImagesZipPath,
    string ReplaceExisting = "Merge"
);

// The source generator emits metadata for each listed type and for the types reachable through
// their members. For example, AccessoryRouteStepRequest is covered through
// AccessoryRouteRequest.Steps, and a single TrackPanelDto through TrackPanelDto[]. Web defaults
// give camelCase names, case-insensitive reading, and numbers accepted from quoted strings. A
// value typed as object is written by its runtime type, which needs its own metadata here. A type
// that is neither listed nor reachable cannot be serialized through this context.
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
