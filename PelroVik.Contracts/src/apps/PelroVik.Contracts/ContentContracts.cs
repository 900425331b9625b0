/*
 * Declares positional sealed records that serve as request and response shapes, and registers them
 * in ContentJsonContext so System.Text.Json reads and writes them through compile-time generated
 * metadata instead of reflection. Many entities come in pairs: a Request record without Id or
 * timestamps, and a Dto that adds Id, CreatedAt and UpdatedAt. Nothing links a pair, so a member
 * added to one has to be added to the other by hand. Records nest; for example, SetupDto holds
 * TrackPanelDto and SetupDigitalSystemDto, which hold binding records, and serializing the outer
 * record walks all of them. Every wire name, casing and number rule comes from the Web defaults on
 * the context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Carries a port and a path as separate values. The record does not combine them into an address
/// or check the port range, so 0 or values above 65535 pass through serialization unchanged.
/// </summary>
public sealed record MobileRegistrationDefaults(int RegistrationPort, string RegistrationPath);
/// <summary>
/// Valid is a plain flag beside the counts. When the JSON omits a member, it deserializes to its
/// type's default: 0, null, false or default(DateTimeOffset), because missing constructor
/// parameters are not rejected.
/// </summary>
public sealed record BackupPreviewDto(
    bool Valid,
    int Version,
    DateTimeOffset ExportedAt,
    string EngineVersion,
    int LocomotiveCount,
    int CollectionCount,
    int FunctionTemplateCount);
/// <summary>
/// Archive is a string, not a byte[], so the serializer writes it as-is with no base64 step.
/// ConfirmReplacement reads as false when the JSON omits it.
/// </summary>
public sealed record BackupRestoreRequest(string Archive, bool ConfirmReplacement);
public sealed record BackupRestoreResult(int LocomotivesRestored, int CollectionsRestored, int FunctionTemplatesRestored);
/// <summary>
/// Backup and Message are nullable, so a result can carry only Success and a message. Web defaults
/// set no ignore condition, so null members are still written as explicit nulls.
/// </summary>
public sealed record BackupClientResult(bool Success, string? Backup, string? Message);

/// <summary>
/// If a payload omits Permissions, it deserializes to null despite the non-nullable annotation,
/// because the default options do not enforce nullable annotations.
/// </summary>
public sealed record UserDto(Guid Id, string Login, UserPermissionsDto Permissions);
/// <summary>
/// The false defaults let C# callers write new UserPermissionsDto() for a user with no rights. A
/// flag missing from the JSON also reads as false, so adding a flag here leaves older payloads
/// without that right.
/// </summary>
public sealed record UserPermissionsDto(
    bool EditRollingStock = false,
    bool EditTrackPlans = false,
    bool EditSystemSettings = false,
    bool EditSetups = false,
    bool ActivateSetups = false);
/// <summary>
/// Holds only Id and Login, without Permissions, so the registered LoginUserDto[] list carries no
/// rights.
/// </summary>
public sealed record LoginUserDto(Guid Id, string Login);
public sealed record UserRequest(string Login, string Password, UserPermissionsDto Permissions);
/// <summary>
/// Password defaults to null, so a JSON body that names only userId deserializes without error.
/// </summary>
public sealed record UserLoginRequest(Guid UserId, string? Password = null);
/// <summary>
/// Token is written as the Guid's hyphenated string form. ExpiresAt is written in ISO 8601 with its
/// offset, so the instant survives a round trip across time zones.
/// </summary>
public sealed record UserSessionDto(Guid Token, DateTimeOffset ExpiresAt, EffectiveCapabilities Capabilities, UserDto User);
/// <summary>
/// Present, SponsoringBanner and the nullable strings are independent members, so a consumer has to
/// read SponsoringBanner rather than infer it from Present.
/// </summary>
public sealed record SponsoringDto(bool Present, string? ClientId, string? Serial, bool SponsoringBanner, string? Message);
public sealed record SponsoringLicenseRequest(string License);
public sealed record SponsoringLicenseResult(bool Success, string Message);
/// <summary>
/// Wraps the same SponsoringDto and adds a Signed flag, so both views share one shape for the
/// sponsoring part.
/// </summary>
public sealed record SponsoringAdminStatus(SponsoringDto Sponsoring, bool Signed);

/// <summary>
/// Has the same members as SaveTrackPanelRequest, except that Name is non-nullable here.
/// </summary>
public sealed record TrackPanelRequest(
    string Name,
    string? Description,
    string ImportedFrom,
    string? ImportHash,
    TrackElementRequest[] Elements);
/// <summary>
/// Each DigitalSystems entry names one DigitalSystemId and groups the locomotive and accessory
/// bindings for that system.
/// </summary>
public sealed record SetupRequest(
    string Name,
    string? Description,
    Guid TrackPanelId,
    SetupDigitalSystemRequest[] DigitalSystems);
/// <summary>
/// Carries its own DigitalSystems array next to SetupId, so the bindings sent here can differ from
/// those stored with the setup.
/// </summary>
public sealed record ActivateSetupRequest(Guid SetupId, SetupDigitalSystemRequest[] DigitalSystems);

/// <summary>
/// DecoderFields maps names to raw JsonDocument values, so their inner structure is not bound to
/// any record. Dictionary keys are written as given, because Web defaults set a naming policy for
/// properties but none for dictionary keys. Each JsonDocument is IDisposable and rents pooled
/// memory, so the code that deserializes a LibraryDto owns disposing those values.
/// </summary>
public sealed record LibraryDto(
    Dictionary<string, JsonDocument> DecoderFields,
    string[] DecoderGroups,
    MediaLimitsDto MediaLimits,
    TrackPlanDto[] TrackPlans,
    TrackPanelDto[] TrackPanels);
/// <summary>
/// Picture is nullable, so a plan without an image serializes with "picture": null.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id,
    string Name,
    string? Description,
    string ImportedFrom,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    MediaDto? Picture);
/// <summary>
/// Record equality compares the Elements array by reference. Two panels with identical element
/// lists are therefore unequal unless they share one array instance. The same holds for every array
/// member in these records.
/// </summary>
public sealed record TrackPanelDto(
    Guid Id,
    string Name,
    string? Description,
    string ImportedFrom,
    string? ImportHash,
    TrackElementDto[] Elements,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
/// <summary>
/// TrackPanel is nullable, so a setup can be read without its panel even though SetupRequest always
/// carries a TrackPanelId.
/// </summary>
public sealed record SetupDto(
    Guid Id,
    string Name,
    string? Description,
    TrackPanelDto? TrackPanel,
    SetupDigitalSystemDto[] DigitalSystems,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
/// <summary>
/// Wrapping the nullable SetupDto means that no active setup still serializes as an object,
/// {"active":null}, rather than a bare null body.
/// </summary>
public sealed record ActiveSetupResponse(SetupDto? Active);

/// <summary>
/// Four independent flags. Each reads as false when absent from the JSON.
/// </summary>
public sealed record SystemStatus(
    bool LogsEnabled,
    bool SponsoringBanner,
    bool BackupEnabled,
    bool IntegrityEnabled);

/// <summary>
/// The last three parameters are lowercase, so the generated properties are named decoder,
/// functions and decoderDefinitionId. Under the camelCase policy the JSON names are the same either
/// way, and reading is case-insensitive. Renaming them would change C# call sites but not the wire
/// format. MaxSpeed also accepts a quoted number such as "120", because Web defaults allow reading
/// numbers from strings.
/// </summary>
public sealed record LocomotiveRequest(string Name, string Description, string Address, string DecoderType, string Gauge, string Vendor, string Article, string Road, string Number, int MaxSpeed, string? TrailConnection, string? TrailStartLevel, string? TrailEndLevel, bool TrailEnabled, string Model, bool IsMultipleUnit, bool IsMultipleUnitMove, LocomotiveDecoderDto decoder, FunctionDto[] functions, Guid decoderDefinitionId);
public sealed record FavoriteRequest(bool Favorite);
/// <summary>
/// Adds Id, CreatedAt, Favorite, LastMoved, Picture, TagList and Collection to the request's
/// members. It uses PascalCase Decoder and Functions where the request uses lowercase, and both map
/// to "decoder" and "functions" in JSON.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id,
    string Name,
    string Description,
    DateTimeOffset CreatedAt,
    string Address,
    string DecoderType,
    string Gauge,
    string Vendor,
    string Article,
    string Road,
    string Number,
    int MaxSpeed,
    string? TrailConnection,
    string? TrailStartLevel,
    string? TrailEndLevel,
    bool TrailEnabled,
    string Model,
    bool IsMultipleUnit,
    bool IsMultipleUnitMove,
    bool Favorite,
    DateTimeOffset LastMoved,
    LocomotiveDecoderDto Decoder,
    FunctionDto[] Functions,
    MediaDto? Picture,
    Guid DecoderDefinitionId,
    string[] TagList,
    Guid? Collection);

/// <summary>
/// Id is a string, not a Guid, so it is not parsed or checked as a Guid when read.
/// </summary>
public sealed record LocomotivePageDto(string Id, LocomotiveDto[] Items);

/// <summary>
/// VisualSourceId is nullable here, while DecoderDto.VisualSource is a non-nullable Guid. A
/// DecoderDto read from JSON that lacks it gets Guid.Empty.
/// </summary>
public sealed record DecoderRequest(string Name, Guid? VisualSourceId, string Address, string Road, string Number, string Model, string Gauge, string Vendor, string Article, string Description, string[] Tags, LocomotiveDecoderDto decoder, FunctionDto[] functions, Guid decoderDefinitionId);
/// <summary>
/// As in LocomotiveRequest, decoder and functions are lowercase properties, which the camelCase
/// policy writes as "decoder" and "functions".
/// </summary>
public sealed record DecoderDto(
    Guid Id,
    string Name,
    Guid VisualSource,
    Guid? Collection,
    string Address,
    string Road,
    string Number,
    string Model,
    string Gauge,
    string Vendor,
    string Article,
    string Description,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    MediaDto? Picture,
    Guid DecoderDefinitionId,
    string[] TagList,
    LocomotiveDecoderDto decoder,
    FunctionDto[] functions);

/// <summary>
/// Id is a string while FunctionDto.Id is a Guid, and the request has no Number member, so the two
/// function shapes do not map onto each other member by member.
/// </summary>
public sealed record FunctionRequest(string Id, CatalogValueRequest? Symbol, string Label, string Buttons);
/// <summary>
/// Number and Buttons are strings, so a JSON number for either fails to read. The Web option lets
/// quoted strings fill number members, not the reverse.
/// </summary>
public sealed record FunctionDto(Guid Id, string Number, CatalogValueDto? Symbol, string Label, string Buttons);
/// <summary>
/// LocomotiveIds is kept as received. It may be empty or hold duplicates.
/// </summary>
public sealed record CollectionRequest(string Name, string Description, Guid[] LocomotiveIds);
public sealed record CollectionDto(Guid Id, string Name, string Description, Guid[] LocomotiveIds);
public sealed record MembershipRequest(Guid[] CollectionIds);
/// <summary>
/// SizeBytes is a long, so sizes above 2 GiB fit, while Width and Height are strings. Checksum has
/// no format enforced here.
/// </summary>
public sealed record MediaDto(Guid Id, string FileName, string ContentType, long SizeBytes, string Checksum, string Width, string Height);
/// <summary>
/// Carries both a string Id and a MediaId Guid, with Sha256 as text and SizeBytes as a long, as in
/// MediaDto.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(string Id, Guid MediaId, string Name, string Address, string Road, string Number, string Vendor, string Model, string Type, bool MultipleUnit, bool MultipleUnitMove, int MaxSpeed, string Width, string Height, long SizeBytes, string Sha256, string Manufacturer);
/// <summary>
/// Total, Offset and Limit are independent ints. The record does not tie Items.Length to Limit, or
/// Offset plus Items.Length to Total.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(LocomotiveDatabaseImageDto[] Items, int Total, int Offset, int Limit);
public sealed record LocomotiveDatabaseFacetDto(string Id, string Label);

public sealed record LocomotiveDatabaseImageRequest(string Id, string Manufacturer);
/// <summary>
/// Reuses FunctionRequest for its entries, so template functions also have a string Id and no
/// Number.
/// </summary>
public sealed record FunctionTemplateRequest(string Name, string? Description, FunctionRequest[] Functions);
public sealed record FunctionTemplateDto(Guid Id, string Name, string? Description, FunctionDto[] Functions, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
public sealed record ApplyFunctionTemplateRequest(Guid[] LocomotiveIds);

/// <summary>
/// Pairs a full LocomotiveDto with its runtime state, so every snapshot repeats the whole
/// locomotive record next to the live values.
/// </summary>
public sealed record ControlSnapshot(LocomotiveDto Locomotive, LocomotiveRuntimeUpdate State);
/// <summary>
/// Direction, FunctionMode and each Functions entry are free strings, not enums, so their values
/// are not checked on read. Speed and SpeedSteps are separate ints with no bound between them.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(int Speed, int SpeedSteps, string Direction, string[] Functions, string FunctionMode);
/// <summary>
/// Direction and Function default to null, so a body holding only an action deserializes with both
/// null, and C# callers may omit them.
/// </summary>
public sealed record ControlCommandRequest(string Action, string? Direction = null, string? Function = null);
public sealed record ControlCommandResult(bool Success, string Source, string Message);
/// <summary>
/// Both dictionaries are keyed by Guid. The key is written as the Guid's string form used as a
/// property name and parsed back on read, so a key that is not a valid Guid fails deserialization.
/// </summary>
public sealed record ThrottleWorkspaceData(
    LocomotiveDto[] Locomotives,
    TrackPlanDto[] TrackPlans,
    TrackPanelDto[] TrackPanels,
    SetupDto? ActiveSetup,
    Dictionary<Guid, ControlSnapshot> ControlStates,
    AccessoryDto[] Accessories,
    Dictionary<Guid, AccessoryControlSnapshot> AccessoryStates);
public sealed record SimulatorExternalState(bool Enabled, int Speed);
/// <summary>
/// Each log and Clients is a single string rather than an array of entries. ConnectionTestsUsed and
/// ConnectionTestsLimit are plain ints with no relation enforced between them.
/// </summary>
public sealed record MonitorSnapshot(
    string MessagesLog,
    string ConnectionsLog,
    string CommandsLog,
    string AnalysisLog,
    string Clients,
    bool QueueProcessing,
    int QueueLength,
    int ConnectionTestsUsed,
    int ConnectionTestsLimit);
/// <summary>
/// Holds the same four log strings as MonitorSnapshot, without the queue, client and test counts.
/// </summary>
public sealed record MonitorExport(
    string MessagesLog,
    string ConnectionsLog,
    string CommandsLog,
    string AnalysisLog);
/// <summary>
/// AuthenticatedUser can be null while EffectiveCapabilities and DeviceKey are non-nullable, so the
/// shape carries capabilities even when no user is attached.
/// </summary>
public sealed record ClientStatusSnapshot(
    string Id,
    string Kind,
    string Origin,
    DateTimeOffset ConnectedAt,
    DateTimeOffset LastSeenAt,
    bool Online,
    string? UserAgent,
    string? CurrentRoute,
    UserDto? AuthenticatedUser,
    EffectiveCapabilities EffectiveCapabilities,
    string DeviceKey);
/// <summary>
/// Port and ConfiguredPort are separate members and may differ. EffectiveUrl is stored as given and
/// is not rebuilt from Port and Path.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    string Component,
    bool ListenerActive,
    int Port,
    int ConfiguredPort,
    string Path,
    string Status,
    string EffectiveUrl);

/// <summary>
/// Type and Catalog are free strings, so the record holds no typed link to an AccessoryCatalogDto.
/// </summary>
public sealed record AccessoryRequest(
    string Name,
    string Description,
    string Type,
    string Catalog);
/// <summary>
/// Routes exists only on the Dto. AccessoryRequest has no routes member.
/// </summary>
public sealed record AccessoryDto(
    Guid Id,
    string Name,
    string Description,
    string Type,
    string Catalog,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    AccessoryRouteDto[] Routes);
public sealed record AccessoryCatalogDto(
    string Id,
    string Name,
    string Type,
    string PlanningKey,
    string Group,
    string Action,
    bool Deprecated);
/// <summary>
/// Id is nullable, unlike AccessoryRouteDto.Id. SortOrder has no range rule here, so ties and
/// negative values are representable, and TargetIds may be empty.
/// </summary>
public sealed record AccessoryRouteRequest(Guid? Id, string Name, int SortOrder, Guid? SourceId, Guid[] TargetIds);
public sealed record AccessoryRouteDto(Guid Id, string Name, int SortOrder, Guid? SourceId, Guid[] TargetIds);
public sealed record AccessoryControlSnapshot(AccessoryDto Accessory, AccessoryRuntimeUpdate State);
public sealed record AccessoryRuntimeUpdate(string State);
/// <summary>
/// Enabled is a nullable bool, so JSON can send true or false or leave it out, and omission reads
/// as null.
/// </summary>
public sealed record AccessoryCommandRequest(string Action, bool? Enabled);
public sealed record AccessoryRouteExecutionRequest(Guid RouteId);
/// <summary>
/// Both timestamps are required DateTimeOffset values. A duration is FinishedAt minus StartedAt and
/// is not stored as a member.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid Id,
    Guid RouteId,
    string Route,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    bool Success,
    string Message);
public sealed record SimulatorAccessoryState(Guid Accessory, string State, DateTimeOffset UpdatedAt);
/// <summary>
/// Enabled and Accessories are independent, so Enabled true with an empty array is representable.
/// </summary>
public sealed record SimulatorAccessoryFailure(bool Enabled, Guid[] Accessories);

public sealed record TrackPanelDrawingDto(TrackElementDto[] Elements);
/// <summary>
/// Name and Description are nullable here, unlike TrackPanelRequest. Both records use
/// TrackElementRequest for their elements.
/// </summary>
public sealed record SaveTrackPanelRequest(
    string? Name,
    string? Description,
    string ImportedFrom,
    string? ImportHash,
    TrackElementRequest[] Elements);
/// <summary>
/// Id is nullable, so one record shape serves new and existing elements. AccessoryId, RouteId,
/// DisplayGroup and LcdText are optional. Row, Column, Size and GripMode are ints with no range
/// applied here, while Rotation and Orientation are strings.
/// </summary>
public sealed record TrackElementRequest(
    Guid? Id,
    string Kind,
    int Row,
    int Column,
    string Orientation,
    Guid? AccessoryId,
    Guid? RouteId,
    string Rotation,
    int Size,
    string Label,
    string Color,
    string BackgroundColor,
    int? DisplayGroup,
    string? LcdText,
    int GripMode);
/// <summary>
/// Holds the same 25 members, in the same order, that DigitalSystemDto holds after its Id. The Dto
/// also adds CreatedAt and UpdatedAt, so a member added here has to be added there to keep the pair
/// aligned.
/// </summary>
public sealed record DigitalSystemRequest(
    string Name,
    string Type,
    string ConnectionUrl,
    string ConnectionPassword,
    bool WebDecoderTelegrams,
    DateTimeOffset SimulatorUpdatedAt,
    bool Enabled,
    string LastStatus,
    string FirmwareVersion,
    string SerialNumber,
    int ProtocolVersion,
    int FeedbackProtocolVersion,
    int MaxFunctionId,
    int TdcProtocolVersion,
    int MaxLocomotiveSlots,
    int MaxAccessorySlots,
    int MaxTrackElements,
    int TelegramQueueSize,
    int FeedbackQueueSize,
    int FeedbackMessageIntervalSeconds,
    string UidAddressBase,
    string FeedbackAddressBase,
    bool LocomotiveDisplaySupported,
    bool TurnoutCommandIntervalSupported,
    int TurnoutCommandIntervalMs);
/// <summary>
/// TurnoutCommandIntervalMs appears both on this record and inside System as two independent
/// values, and the record does not keep them equal.
/// </summary>
public sealed record TurnoutCommandIntervalRequest(DigitalSystemRequest System, int TurnoutCommandIntervalMs);
/// <summary>
/// Enabled appears both here and inside System as two independent values that the record does not
/// keep equal.
/// </summary>
public sealed record DigitalSystemEnabledRequest(DigitalSystemRequest System, bool Enabled);
public sealed record DigitalSystemDto(
    Guid Id,
    string Name,
    string Type,
    string ConnectionUrl,
    string ConnectionPassword,
    bool WebDecoderTelegrams,
    DateTimeOffset SimulatorUpdatedAt,
    bool Enabled,
    string LastStatus,
    string FirmwareVersion,
    string SerialNumber,
    int ProtocolVersion,
    int FeedbackProtocolVersion,
    int MaxFunctionId,
    int TdcProtocolVersion,
    int MaxLocomotiveSlots,
    int MaxAccessorySlots,
    int MaxTrackElements,
    int TelegramQueueSize,
    int FeedbackQueueSize,
    int FeedbackMessageIntervalSeconds,
    string UidAddressBase,
    string FeedbackAddressBase,
    bool LocomotiveDisplaySupported,
    bool TurnoutCommandIntervalSupported,
    int TurnoutCommandIntervalMs,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
/// <summary>
/// Bindings are grouped under their system rather than each binding naming the system.
/// </summary>
public sealed record SetupDigitalSystemRequest(
    Guid DigitalSystemId,
    LocomotiveDigitalBindingRequest[] Locomotives,
    AccessoryDigitalBindingRequest[] Accessories);
public sealed record SetupDigitalSystemDto(
    Guid DigitalSystemId,
    LocomotiveDigitalBindingDto[] Locomotives,
    AccessoryDigitalBindingDto[] Accessories);
public sealed record LocomotiveDigitalBindingRequest(
    Guid LocomotiveId,
    string Address,
    string DecoderType);
/// <summary>
/// Adds an int Id that the request lacks. Address stays a string, so leading zeros or non-digit
/// text round-trip unchanged.
/// </summary>
public sealed record LocomotiveDigitalBindingDto(
    Guid LocomotiveId,
    int Id,
    string Address,
    string DecoderType);
/// <summary>
/// The request and the Dto carry identical members, and neither orders or clamps RangeMin and
/// RangeMax.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    Guid AccessoryId,
    int RangeMin,
    int RangeMax);
public sealed record AccessoryDigitalBindingDto(
    Guid AccessoryId,
    int RangeMin,
    int RangeMax);
/// <summary>
/// PowerState and EmergencyStopState are ints, not bools or enums, so their values pass through
/// unchecked. Each timestamp reads as default(DateTimeOffset) when absent.
/// </summary>
public sealed record DigitalSystemRuntimeState(
    int LocomotiveCount,
    int AccessoryCount,
    int TrackElementCount,
    int UsedLocomotiveSlotCount,
    int UsedAccessorySlotCount,
    int TelegramQueueCount,
    int FeedbackQueueCount,
    int PowerState,
    int EmergencyStopState,
    DateTimeOffset LastTelegramAt,
    DateTimeOffset LastFeedbackAt,
    DateTimeOffset LastHeartbeatAt,
    int ConnectionAttemptCount,
    DateTimeOffset ConnectionAttemptReset,
    int ConnectionFailureCount);
public sealed record DigitalSystemCommandRequest(string Action);
public sealed record FeedbackControlSnapshot(
    ControlSnapshot[] Locomotives,
    AccessoryControlSnapshot[] Accessories);
/// <summary>
/// System is nullable, so a result can carry only Success, StatusCode and Message.
/// </summary>
public sealed record DigitalSystemConnectionTestDto(
    bool Success,
    int StatusCode,
    string Message,
    DigitalSystemDto? System);
/// <summary>
/// Data is a byte[], which System.Text.Json writes as a base64 string and reads back only from one,
/// so a JSON array of numbers is rejected.
/// </summary>
public sealed record RollingStockImportPreviewRequest(string ImportedFrom, byte[] Data);
public sealed record RollingStockImportPreviewDto(
    string ImportedFrom,
    int DecoderCount,
    int ConflictCount);
/// <summary>
/// ConfirmReplacement reads as false when omitted, like the other confirm flags.
/// </summary>
public sealed record RollingStockImportApplyRequest(
    string ImportedFrom,
    byte[] Data,
    bool ConfirmReplacement);
public sealed record RollingStockImportResultDto(
    int DecodersImported,
    int LocomotivesImported,
    int PicturesImported,
    int AccessoriesImported,
    int RoutesImported);
/// <summary>
/// SourceDefinitions nests this same record type, so definitions form a tree in which null or
/// omission ends a branch. Reading fails past the default maximum depth of 64.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    string Name,
    string TransferType,
    RollingStockTransferDefinitionRequest[]? SourceDefinitions,
    RollingStockTransferFieldDto[] Fields);
public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string Name,
    string TransferType,
    RollingStockTransferDefinitionDto[]? SourceDefinitions,
    RollingStockTransferFieldDto[] Fields,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
public sealed record RollingStockFileInspectionDto(
    string ImportedFrom,
    string Kind,
    int DecoderCount,
    int LocomotiveCount,
    int AccessoryCount,
    int RouteCount);
/// <summary>
/// DefinitionId defaults to null, so a body with only Data is complete.
/// </summary>
public sealed record RollingStockFilePreviewRequest(byte[] Data, Guid? DefinitionId = null);
/// <summary>
/// Rolling, Accessories and Definition are each nullable independently of Inspection.
/// </summary>
public sealed record RollingStockFilePreviewDto(
    RollingStockFileInspectionDto Inspection,
    RollingStockImportPreviewDto? Rolling,
    RollingStockImportPreviewDto? Accessories,
    RollingStockTransferDefinitionDto? Definition);
/// <summary>
/// Both Replace flags default to false and DefinitionId to null, so omitting them in JSON or C#
/// leaves replacement off.
/// </summary>
public sealed record RollingStockFileApplyRequest(byte[] Data, bool ReplaceRolling = false, bool ReplaceAccessories = false, Guid? DefinitionId = null);

// Web defaults give camelCase property names, case-insensitive reading and numbers readable from
// quoted strings. The generator emits metadata for each listed type and for every type reachable
// through their members, so nested records need no entry of their own. A type neither listed nor
// reachable has no metadata, and serializing it through ContentJsonContext.Default fails at
// runtime. The object entry handles object-typed values, whose runtime type must itself have
// metadata.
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
