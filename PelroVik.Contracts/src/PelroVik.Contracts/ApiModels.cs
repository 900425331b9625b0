/*
 * Defines the request and response shapes that the API exchanges with its clients, including
 * setups, track panels, digital systems, locomotives, accessories, runtime control, monitoring,
 * backups and rolling stock transfer. Every type is a sealed positional record with no methods, so
 * the compiler generates init-only properties, a constructor, deconstruction and value-based
 * equality from each parameter list. Records that hold arrays or lists compare those members by
 * reference, not by their contents. Several shapes nest inside others, such as runtime updates
 * inside snapshots and commands inside versioned command requests. Only three locomotive request
 * fields and one function request field carry attributes that change how they are serialized or
 * checked.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Text.Json;
using PelroVik.Contracts.Devices;

namespace PelroVik.Contracts;

public sealed record ContentRequest(Guid LibraryId, string DatabaseUrl, long ExpectedVersion);
/// <summary>
/// Carries eleven int counters with the same names and order as ClientStatusSnapshot, but it is a
/// separate type, so moving data between the two means copying it member by member.
/// </summary>
public sealed record FeedbackDiagnosticsSnapshot(
    int PacketsReceived,
    int NeedsReconnectCount,
    int SequenceGaps,
    int OccupancyChanges,
    int TurnoutFeedbacks,
    int ClientDroppedPackets,
    int ClientPublicationErrors,
    int WebSocketErrors,
    int DroppedPackets,
    int LastReceivedAgeMilliseconds,
    int WebStateAgeMilliseconds);

public sealed record MobileRegistrationDefaults(string ApiUrl, string SetupCode);

/// <summary>
/// EntryCount and Entries are set independently, and nothing in the record ties the count to the
/// list length.
/// </summary>
public sealed record BackupPreviewDto(int SchemaVersion, DateTimeOffset CreatedUtc, int EntryCount, IReadOnlyList<string> Entries);
/// <summary>
/// System.Text.Json reads and writes a byte[] as a Base64 string. Record equality compares the
/// array reference, so two requests holding identical bytes in different arrays are not equal.
/// </summary>
public sealed record BackupRestoreRequest(byte[] Archive);
public sealed record BackupRestoreResult(string RestartScript);
public sealed record BackupClientResult(string Outcome);

public sealed record SetupRequest(string Name);
/// <summary>
/// DigitalSystems defaults to null, so a caller that builds this with only the first two arguments
/// sends null rather than an empty list, and readers have to handle both cases.
/// </summary>
public sealed record ActivateSetupRequest(
    Guid SetupId,
    IReadOnlyList<RollingStockTransferDefinitionDto> Definitions,
    IReadOnlyList<SetupDigitalSystemRequest>? DigitalSystems = null);
/// <summary>
/// Each setup carries its own list of booted setup ids and a nullable link to each of the two
/// libraries.
/// </summary>
public sealed record SetupDto(Guid Id, string Name, Guid? TrackPlanLibraryId, Guid? LocomotiveLibraryId, DateTimeOffset LastUsedUtc, bool IsBooting, IReadOnlyList<Guid> BootedSetupIds);
/// <summary>
/// ActiveSetup is nullable, so a response can list the setups while reporting that none is active.
/// </summary>
public sealed record ActiveSetupResponse(SetupDto? ActiveSetup, Guid? RestoringSetupId, IReadOnlyList<SetupDto> Setups);

public sealed record TrackPanelRequest(string Name, string? Description);
public sealed record TrackPanelDrawingDto(
    string Layout,
    DigitalAddressDto InputAddress,
    IReadOnlyList<TrackElementDataDto> Elements);
/// <summary>
/// Repeats the name and description of TrackPanelRequest and the layout and input address of
/// TrackPanelDrawingDto. Its elements use TrackElementRequest, whereas the drawing returns
/// TrackElementDataDto.
/// </summary>
public sealed record SaveTrackPanelRequest(
    string Name,
    string? Description,
    string Layout,
    DigitalAddressDto InputAddress,
    IReadOnlyList<TrackElementRequest> Elements);
/// <summary>
/// Holds both address arrays and an optional single Address, and all three are set independently.
/// </summary>
public sealed record TrackElementDataDto(
    DigitalAddressDto[] Addresses,
    DigitalAddressDto[] InputAddresses,
    DigitalAddressDto? Address,
    int? Decoder,
    int? Type,
    string? Panel);

public sealed record DigitalSystemRequest(string Name, DigitalSystemType Type, string Connection, int? DefaultLocomotiveDecoder);
public sealed record TurnoutCommandIntervalRequest(int MaximumIntervalMilliseconds);
public sealed record DigitalSystemEnabledRequest(bool Enabled);
public sealed record DigitalSystemDto(Guid Id, string Name, DigitalSystemType Type, string Connection, bool Enabled, int? DefaultLocomotiveDecoder, int TurnoutCommandIntervalMilliseconds);
public sealed record SetupDigitalSystemRequest(Guid SystemId, bool Enabled, int TurnoutCommandIntervalMilliseconds);
public sealed record SetupDigitalSystemDto(Guid SystemId, string Name, DigitalSystemType Type, string Connection, bool GloballyEnabled, bool Required, bool Enabled, int TurnoutCommandIntervalMilliseconds);
public sealed record LocomotiveDigitalBindingRequest(Guid? DigitalSystemId, int LocomotiveId, int? DccAddress, int? Mfx);
public sealed record LocomotiveDigitalBindingDto(Guid DigitalSystemId, Guid ControlId, int? DccAddress, int? Mfx);
public sealed record AccessoryDigitalBindingRequest(Guid? DigitalSystemId, int ComponentId, int? DccAddress);
public sealed record AccessoryDigitalBindingDto(Guid DigitalSystemId, Guid ControlId, int? DccAddress);
/// <summary>
/// The property: target places each converter on the generated property rather than on the
/// constructor parameter. System.Text.Json then uses DecimalEuropeanJsonConverter for both reading
/// and writing MaximumSpeed, Length and Weight, while every other field uses the default handling.
/// </summary>
public sealed record LocomotiveRequest(
    bool Custom,
    int? OriginalId,
    string? Name,
    string? Road,
    int? Dcc,
    int? Mfx,
    [property: JsonConverter(typeof(DecimalEuropeanJsonConverter))] decimal? MaximumSpeed,
    [property: JsonConverter(typeof(DecimalEuropeanJsonConverter))] decimal? Length,
    [property: JsonConverter(typeof(DecimalEuropeanJsonConverter))] decimal? Weight,
    string? Remarks,
    int? Image,
    int? Type,
    int? Decoder);
/// <summary>
/// Gallery embeds full MediaDto entries, so a single locomotive response carries its media metadata
/// and URLs.
/// </summary>
public sealed record LocomotiveDto(
    Guid LibraryId,
    Guid ContextId,
    int Id,
    string Name,
    string Road,
    int? Dcc,
    int? Mfx,
    int? MaximumSpeed,
    decimal? Length,
    decimal? Weight,
    string? Remarks,
    int Image,
    int? Type,
    int Decoder,
    bool Custom,
    IReadOnlyList<MediaDto> Gallery);
public sealed record LocomotiveDatabaseImageDto(
    int Index,
    int EntryId,
    string SourcePath,
    string FileName,
    string RelativePath,
    string Sha256,
    DateTimeOffset? ModifiedAt,
    long SourceBytes,
    IReadOnlyList<string> Tags);
public sealed record LocomotiveDatabaseSearchDto(
    int Total,
    int Offset,
    int Limit,
    IReadOnlyList<LocomotiveDatabaseImageDto> Images);
public sealed record LocomotiveDatabaseFacetDto(string Value, int Count);
public sealed record LocomotiveDatabaseImageRequest(string SourcePath);
public sealed record LocomotivePageDto(IReadOnlyList<LocomotiveDto> Items, LocomotiveDto? Selected, DecoderDto? Decoder);

public sealed record DecoderRequest(int? AddressDcc, int? AddressMfx, int? Speed128);
public sealed record DecoderDto(Guid ContextId, int Id, int LocomotiveId, int? AddressDcc, int? AddressMfx, int Speed128, decimal Acceleration, decimal Deceleration, decimal ProtocolAccelerationStep, decimal ProtocolDecelerationStep, decimal AccelerationMinimum, decimal AccelerationMaximum);

/// <summary>
/// The property: target attaches ReadOnlyFunctionDefaultDccAddress to the generated AddressDcc
/// property, and the effect is whatever that attribute type defines. All fields are nullable, so a
/// request may set any subset of them.
/// </summary>
public sealed record FunctionRequest(
    [property: ReadOnlyFunctionDefaultDccAddress] int? AddressDcc,
    int? AddressMfx,
    bool? IsMomentary,
    string? Description,
    int? FunctionNo,
    int? LightId,
    int? SoundId,
    bool? ActiveDefault);
public sealed record FunctionDto(int Id, int LocomotiveId, int? AddressDcc, int? AddressMfx, bool IsMomentary, string Description, int FunctionNo, int LightId, int SoundId, bool ActiveDefault);
public sealed record CollectionRequest(string Name);
public sealed record CollectionDto(Guid Id, string Name, IReadOnlyList<Guid> LocomotiveIds);
public sealed record MembershipRequest(IReadOnlyList<Guid> LocomotiveIds);
public sealed record MediaDto(Guid Id, string ContentType, string SafeFileName, long SizeBytes, bool Primary, DateTimeOffset CreatedUtc, string Url);
public sealed record MediaLimitsDto(long AllowedBytes, int MaximumLocomotiveMediaCount);

public sealed record FunctionTemplateRequest(string Name, IReadOnlyList<FunctionRequest> Functions);
public sealed record FunctionTemplateDto(Guid Id, string Name, IReadOnlyList<FunctionDto> Functions);
/// <summary>
/// ClearExtraFunctions travels with the list of target locomotive ids, so one request applies a
/// single choice to all of them.
/// </summary>
public sealed record ApplyFunctionTemplateRequest(
    IReadOnlyList<int> LocomotiveIds,
    bool ClearExtraFunctions);

/// <summary>
/// Aggregates runtime state for digital systems, locomotives and accessories into one response, and
/// reuses LocomotiveRuntimeUpdate and AccessoryControlSnapshot for the entries.
/// </summary>
public sealed record ControlSnapshot(
    IReadOnlyList<DigitalSystemRuntimeState> DigitalSystems,
    IReadOnlyList<LocomotiveRuntimeUpdate> Locomotives,
    IReadOnlyList<AccessoryControlSnapshot> Accessories);
/// <summary>
/// The same shape appears in ControlSnapshot, SimulatorExternalState and MonitorSnapshot, so a
/// change here alters all three payloads. Version is a long, and LastObservedUpdateUtc may be null.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    Guid ContextId,
    Guid ControlId,
    Guid? DigitalSystemId,
    Guid? BindingId,
    string Protocol,
    string Function,
    int? Speed,
    string Status,
    string Direction,
    string? Occupation,
    long Version,
    DateTimeOffset? LastObservedUpdateUtc);
/// <summary>
/// Type is the only required field and every later field is nullable, so one shape carries requests
/// that set any subset of direction, speed, function and active flag.
/// </summary>
public sealed record ControlCommandRequest(
    string Type,
    LocomotiveDirection? Direction,
    int? Speed128,
    int? Function,
    bool? Active);
public sealed record ControlCommandResult(string State, string? Detail);
/// <summary>
/// Target is nullable, while Accepted and EffectiveUtc are always present.
/// </summary>
public sealed record WorkspaceCommandRequest(
    string Action,
    WorkspaceCommandTarget? Target,
    bool Accepted,
    DateTimeOffset EffectiveUtc);

public sealed record ThrottleWorkspaceData(
    Guid? ContextId,
    Guid? AccessoryPanelId,
    IReadOnlyList<Guid> LocomotiveIds,
    IReadOnlyList<Guid> AccessoryIds,
    IReadOnlyList<string> Tabs,
    Guid? ActiveLocomotiveId,
    Guid? ActiveAccessoryId);
public sealed record SimulatorExternalState(
    IReadOnlyList<LocomotiveRuntimeUpdate> Locomotives);
/// <summary>
/// ClientStatus and both runtime lists are nullable, so a snapshot may carry only its source,
/// timestamp, state, change count and detail.
/// </summary>
public sealed record MonitorSnapshot(
    string Source,
    DateTimeOffset Timestamp,
    string State,
    int ChangesInIntervals,
    string? Detail,
    ClientStatusSnapshot? ClientStatus,
    IReadOnlyList<LocomotiveRuntimeUpdate>? Locomotives,
    IReadOnlyList<AccessoryRuntimeUpdate>? Accessories);
/// <summary>
/// Wraps a list of MonitorSnapshot values with an int schema version and the export time, and each
/// snapshot keeps its own Source next to the export-level Source.
/// </summary>
public sealed record MonitorExport(
    int SchemaVersion,
    DateTimeOffset ExportedAt,
    string Source,
    IReadOnlyList<MonitorSnapshot> Snapshots);
/// <summary>
/// Same members as FeedbackDiagnosticsSnapshot, but a distinct type that MonitorSnapshot
/// references.
/// </summary>
public sealed record ClientStatusSnapshot(
    int PacketsReceived,
    int NeedsReconnectCount,
    int SequenceGaps,
    int OccupancyChanges,
    int TurnoutFeedbacks,
    int ClientDroppedPackets,
    int ClientPublicationErrors,
    int WebSocketErrors,
    int DroppedPackets,
    int LastReceivedAgeMilliseconds,
    int WebStateAgeMilliseconds);
/// <summary>
/// Groups five lists of diagnostics types into one response, and each list is serialized through
/// its own element type.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    IReadOnlyList<DigitalSystemRuntimeState> DigitalServices,
    IReadOnlyList<WorkerHeartbeat> Workers,
    IReadOnlyList<SubscriberConnection> Browsers,
    IReadOnlyList<CommandEntry> CommandQueue,
    IReadOnlyList<BackgroundTaskStatus> BackgroundTasks);

public sealed record AccessoryRequest(
    string Name,
    string? Identifier,
    string? Label,
    string? Description,
    bool? ReturnsState,
    int? State,
    int? States,
    int? HoldTime,
    int? HoldAttempts,
    string? Function,
    IReadOnlyList<string>? States2,
    int? Bitmask);

public sealed record AccessoryDto(
    int Id,
    Guid ContextId,
    string Name,
    string Type,
    string? Identifier,
    string? Label,
    string? Description,
    bool ReturnsState,
    int CurrentState,
    int States,
    int HoldTime,
    int HoldAttempts,
    string? Function,
    IReadOnlyList<string> States2,
    int Bitmask);
public sealed record AccessoryCatalogDto(string Type, AccessoryDto[] Items);

public sealed record AccessoryRouteRequest(
    string Name,
    string? Identifier,
    string? Label,
    string? Description,
    string Color);
public sealed record AccessoryRouteDto(
    Guid Id,
    Guid ContextId,
    string Name,
    string? Identifier,
    string? Label,
    string? Description,
    string Color);

/// <summary>
/// Has the same members as AccessoryRuntimeUpdate but is a distinct type. ControlSnapshot uses this
/// one and MonitorSnapshot uses the other.
/// </summary>
public sealed record AccessoryControlSnapshot(
    Guid ContextId,
    Guid ControlId,
    Guid? DigitalSystemId,
    Guid? BindingId,
    string Protocol,
    int State,
    string Status,
    long Version,
    DateTimeOffset? LastObservedUpdateUtc);
/// <summary>
/// Used for the Accessories list in MonitorSnapshot.
/// </summary>
public sealed record AccessoryRuntimeUpdate(
    Guid ContextId,
    Guid ControlId,
    Guid? DigitalSystemId,
    Guid? BindingId,
    string Protocol,
    int State,
    string Status,
    long Version,
    DateTimeOffset? LastObservedUpdateUtc);
public sealed record AccessoryCommandRequest(int State);
public sealed record AccessoryRouteExecutionRequest(int State);
/// <summary>
/// ExecutionId is a long, unlike the Guid ids, and ComponentCount is reported alongside the
/// executed state.
/// </summary>
public sealed record AccessoryRouteExecution(long ExecutionId, Guid ContextId, Guid RouteId, int State, int ComponentCount);
public sealed record SimulatorAccessoryState(
    Guid ContextId,
    Guid ControlId,
    int State,
    string Status,
    long Version,
    DateTimeOffset? LastObservedUpdateUtc);
public sealed record SimulatorAccessoryFailure(Guid ContextId, Guid ControlId, string Detail);

/// <summary>
/// Nests a whole ControlCommandRequest, so the JSON body has a Command object next to the long
/// ExpectedVersion.
/// </summary>
public sealed record DigitalSystemCommandRequest(long ExpectedVersion, ControlCommandRequest Command);
public sealed record RuntimeSubscriptionRequest(IReadOnlyList<RuntimeSubscriptionTarget> Targets);
/// <summary>
/// Value is a ulong, so it can hold up to 18446744073709551615. System.Text.Json reads it as an
/// unsigned JSON number, and negative values fail to deserialize.
/// </summary>
public sealed record FeedbackControlSnapshot(
    Guid DigitalSystemId,
    int FeedbackId,
    int Address,
    ulong Value,
    DateTimeOffset ReceivedUtc);
public sealed record DigitalSystemConnectionTestDto(string State, string? Detail);

public sealed record FavoriteRequest(string Identifier);

public sealed record RollingStockImportPreviewRequest(Guid TrackPlanLibraryId, Guid LocomotiveLibraryId);
/// <summary>
/// Shares the three counts and the optional CollectionId with RollingStockImportResultDto, and adds
/// the Available flag.
/// </summary>
public sealed record RollingStockImportPreviewDto(bool Available, int TrackCount, int LocomotiveCount, int ImageCount, Guid? CollectionId);
public sealed record RollingStockImportApplyRequest(Guid TrackPlanLibraryId, Guid LocomotiveLibraryId, bool CreateCollection);
public sealed record RollingStockImportResultDto(int TrackCount, int LocomotiveCount, int ImageCount, Guid? CollectionId);
/// <summary>
/// Id is nullable, so a request can omit it. Payload is a string tagged with an int PayloadVersion.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    Guid? Id,
    string Kind,
    string Name,
    int PayloadVersion,
    string Payload);
/// <summary>
/// Unlike the request, Id is required here, and Fields lists one RollingStockTransferFieldDto per
/// described path.
/// </summary>
public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string Kind,
    string Name,
    int PayloadVersion,
    string Payload,
    RollingStockTransferFieldDto[] Fields);
public sealed record RollingStockTransferFieldDto(
    string Path,
    string Label,
    string DefaultBehavior,
    string? DefaultValue,
    bool RequiresReference);
public sealed record RollingStockFileInspectionDto(
    int FormatVersion,
    DateTimeOffset CreatedUtc);
/// <summary>
/// As with the backup restore request, Archive travels as a Base64 JSON string.
/// </summary>
public sealed record RollingStockFilePreviewRequest(byte[] Archive);
/// <summary>
/// Returns the TransferId and both definition arrays that RollingStockFileApplyRequest takes back,
/// together with the counts and a VerificationRequired flag.
/// </summary>
public sealed record RollingStockFilePreviewDto(
    Guid TransferId,
    RollingStockFileInspectionDto FileMetadata,
    int TrackPanelCount,
    RollingStockTransferDefinitionDto[] LocomotiveDefinitions,
    RollingStockTransferDefinitionDto[] TrackDefinitions,
    int LocomotiveCount,
    int TrackCount,
    int ImageCount,
    bool VerificationRequired);
/// <summary>
/// Carries the TransferId and both definition arrays in the same types as the preview DTO, plus two
/// flags that choose whether track panels are included and whether a collection is created.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    Guid TransferId,
    RollingStockTransferDefinitionDto[] LocomotiveDefinitions,
    RollingStockTransferDefinitionDto[] TrackDefinitions,
    bool IncludeTrackPanels,
    bool CreateCollection);
