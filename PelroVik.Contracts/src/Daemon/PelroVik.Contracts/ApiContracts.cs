using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// UsePermanentAddress has a default, so a JSON body that omits it binds as false. PermanentAddress
/// stays nullable either way. There is no Favorite field here, so favourites change only through
/// FavoriteRequest.
/// </summary>
public sealed record LocomotiveRequest(
    int? PermanentAddress,
    string Identifier,
    string Name,
    string? Manufacturer,
    string? Model,
    int? StockNumber,
    string? Railway,
    string? LocomotiveClass,
    string? SubClass,
    DateTimeOffset? ProductionDate,
    string? Description,
    bool UsePermanentAddress = false);

/// <summary>
/// The single flag is the whole body.
/// </summary>
public sealed record FavoriteRequest(bool Favorite);

/// <summary>
/// Id, Favorite, the two timestamps, FunctionCount and DigitalBindingConfigured are not in
/// LocomotiveRequest. A request-to-DTO mapping must supply them from elsewhere.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id,
    int? PermanentAddress,
    string Identifier,
    string Name,
    string? Manufacturer,
    string? Model,
    int? StockNumber,
    string? Railway,
    string? LocomotiveClass,
    string? SubClass,
    DateTimeOffset? ProductionDate,
    string? Description,
    bool Favorite,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int FunctionCount,
    bool DigitalBindingConfigured);

/// <summary>
/// Items holds one page, while TotalCount is carried separately. TotalCount therefore need not
/// equal Items.Length; a last page can be shorter than PageSize.
/// </summary>
public sealed record LocomotivePageDto(
    LocomotiveDto[] Items,
    int Page,
    int PageSize,
    int TotalCount);

/// <summary>
/// DecoderDto repeats these fields in the same order and adds only Id. A field added here must be
/// added there too.
/// </summary>
public sealed record DecoderRequest(
    string Category,
    string Brand,
    string Model,
    string? Range,
    string Type,
    string? Maturity,
    string? Availability,
    string? AudioQuality,
    string? Dccplus,
    bool? Ca,
    bool? Cu,
    string? XpressNet,
    bool? Lenz,
    bool? NmraDcc,
    string? Format,
    string? Recommendation,
    string? Email,
    string? Site,
    string? Comment);

/// <summary>
/// Mirrors DecoderRequest field for field, plus Id.
/// </summary>
public sealed record DecoderDto(
    Guid Id,
    string Category,
    string Brand,
    string Model,
    string? Range,
    string Type,
    string? Maturity,
    string? Availability,
    string? AudioQuality,
    string? Dccplus,
    bool? Ca,
    bool? Cu,
    string? XpressNet,
    bool? Lenz,
    bool? NmraDcc,
    string? Format,
    string? Recommendation,
    string? Email,
    string? Site,
    string? Comment);

/// <summary>
/// Only Number, Name and Kind are required. The CV fields default to null, so a plain function
/// needs no CV data.
/// </summary>
public sealed record FunctionRequest(
    int Number,
    string Name,
    string Kind,
    int? Cv = null,
    int? CvValue = null,
    string? CvAssignment = null,
    string? CvByteCombination = null,
    bool? CvBitwiseMapping = null,
    string? CvValueType = null);

/// <summary>
/// Matches FunctionRequest plus Id. Unlike the request, the CV fields have no defaults here, so
/// every one must be passed on construction.
/// </summary>
public sealed record FunctionDto(
    Guid Id,
    int Number,
    string Name,
    string Kind,
    int? Cv,
    int? CvValue,
    string? CvAssignment,
    string? CvByteCombination,
    bool? CvBitwiseMapping,
    string? CvValueType);

/// <summary>
/// Description is optional, but Name is not.
/// </summary>
public sealed record CollectionRequest(string Name, string? Description);

/// <summary>
/// LocomotiveCount is not in CollectionRequest, so it must be filled in when the DTO is built.
/// </summary>
public sealed record CollectionDto(
    Guid Id,
    string Name,
    string? Description,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int LocomotiveCount);

/// <summary>
/// The ids arrive as a bare array. Neither duplicates nor an empty array are rejected by this
/// record.
/// </summary>
public sealed record MembershipRequest(Guid[] LocomotiveIds);

/// <summary>
/// Size is a long, so values above Int32.MaxValue (about 2 GiB) still fit.
/// </summary>
public sealed record MediaDto(
    Guid Id,
    string Kind,
    string FileName,
    string ContentType,
    long Size,
    string Url,
    bool IsPrimary,
    int SortOrder,
    DateTimeOffset CreatedAt);

/// <summary>
/// Image and video limits are separate longs, so each kind can have its own ceiling.
/// </summary>
public sealed record MediaLimitsDto(long MaxImageBytes, long MaxVideoBytes);

/// <summary>
/// DecoderId is null when the image is not tied to a decoder.
/// </summary>
public sealed record LocomotiveDatabaseImageDto(
    Guid Id,
    string Kind,
    Guid? DecoderId,
    string ContentType,
    long Size,
    string Url,
    DateTimeOffset FetchedAt);

/// <summary>
/// DecoderId defaults to null, so an empty JSON object is a valid request.
/// </summary>
public sealed record LocomotiveDatabaseImageRequest(Guid? DecoderId = null);

/// <summary>
/// Configured and Available are separate flags, so a search can be configured yet unavailable.
/// Facets is a non-nullable array, and CachedImage may be null.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    bool Configured,
    bool Available,
    string? Expression,
    LocomotiveDatabaseFacetDto[] Facets,
    LocomotiveDatabaseImageDto? CachedImage,
    string Attribution);

/// <summary>
/// Count is a long. All descriptive fields except Filter and Attribution may be null.
/// </summary>
public sealed record LocomotiveDatabaseFacetDto(
    string Filter,
    long Count,
    string? Manufacturer,
    string? Railway,
    string? RoadClass,
    string? Scale,
    string? ImageUrl,
    string Attribution);

/// <summary>
/// FunctionTemplateDto repeats these fields and adds only Id. Number, Category, Source and
/// Confidence are the only non-nullable members.
/// </summary>
public sealed record FunctionTemplateRequest(
    string Category,
    string? LocomotiveClass,
    int FunctionNumber,
    string? Name,
    string? Kind,
    int? Cv,
    int? CvValue,
    string? CvAssignment,
    string? CvByteCombination,
    bool? CvBitwiseMapping,
    string? CvValueType,
    string? DecoderCategory,
    string? DecoderBrand,
    string? DecoderType,
    string Source,
    string Confidence);

/// <summary>
/// Mirrors FunctionTemplateRequest plus Id.
/// </summary>
public sealed record FunctionTemplateDto(
    Guid Id,
    string Category,
    string? LocomotiveClass,
    int FunctionNumber,
    string? Name,
    string? Kind,
    int? Cv,
    int? CvValue,
    string? CvAssignment,
    string? CvByteCombination,
    bool? CvBitwiseMapping,
    string? CvValueType,
    string? DecoderCategory,
    string? DecoderBrand,
    string? DecoderType,
    string Source,
    string Confidence);

/// <summary>
/// UpdateExisting defaults to false when a body omits it.
/// </summary>
public sealed record ApplyFunctionTemplateRequest(
    string Category,
    string? LocomotiveClass,
    string? DecoderCategory,
    string? DecoderBrand,
    string? DecoderType,
    bool UpdateExisting = false);

/// <summary>
/// LocomotiveId is a non-null int, but TrackId and BaseSpeed may be null. Speed itself is always
/// present.
/// </summary>
public sealed record ControlSnapshot(
    int LocomotiveId,
    int? TrackId,
    DrivingDirection Direction,
    int? BaseSpeed,
    int Speed,
    bool SpeedMeasuredInKmh,
    string EngineStatus,
    bool EStop,
    bool PendingRestore,
    DateTimeOffset Timestamp);

/// <summary>
/// Updated is a separate field from Snapshot.Timestamp, so the two times can differ.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    int LocomotiveId,
    int? TrackId,
    string Name,
    string Identifier,
    ControlSnapshot Snapshot,
    DateTimeOffset Updated);

/// <summary>
/// Every field defaults to null, so a body may carry any subset of direction, speed, engine status,
/// function, state and emergency stop. Omitted fields arrive as null rather than as zero or false.
/// </summary>
public sealed record ControlCommandRequest(
    DrivingDirection? Direction = null,
    int? Speed = null,
    string? EngineStatus = null,
    int? Function = null,
    string? State = null,
    bool? EStop = null);

/// <summary>
/// Snapshot defaults to null, so a result may be built from just a flag and a message.
/// </summary>
public sealed record ControlCommandResult(
    bool Success,
    string Message,
    ControlSnapshot? Snapshot = null);

/// <summary>
/// Monitor has a default, so the first three arguments are enough to build a workspace. Omitting it
/// yields null.
/// </summary>
public sealed record ThrottleWorkspaceData(
    LocomotiveDto[] Locomotives,
    CollectionDto[] Collections,
    ControlSnapshot? Snapshot,
    MonitorSnapshot? Monitor = null)
{
    /// <summary>
    /// Null when no Snapshot is present. System.Text.Json writes this get-only property into the
    /// JSON but ignores it when reading, so a client cannot set it.
    /// </summary>
    public int? ActiveLocomotiveId => Snapshot?.LocomotiveId;
}

/// <summary>
/// Accessories is a read-only list. FileExists and Running are independent flags.
/// </summary>
public sealed record SimulatorExternalState(
    bool Running,
    bool EStop,
    bool FileExists,
    DateTimeOffset Updated,
    IReadOnlyList<SimulatorAccessoryState> Accessories)
{
    /// <summary>
    /// A const is not serialised with the record. Nothing in these records checks
    /// SimulatorAccessoryState.Pwm against this value.
    /// </summary>
    public const int AccessoryPwmMaximum = 256;
}

/// <summary>
/// HardwareState and UserIntent share the ControlSnapshot shape, so one monitor reading holds both
/// the reported state and the requested state. Track voltage and current are null when absent.
/// </summary>
public sealed record MonitorSnapshot(
    int MonitoredLocomotiveId,
    ControlSnapshot HardwareState,
    ControlSnapshot UserIntent,
    int? TrackVoltageMilliVolts,
    int? TrackCurrentMilliAmps,
    QualityState Quality)
{
    /// <summary>
    /// This reads UserIntent.LocomotiveId, not MonitoredLocomotiveId, so the two values can differ
    /// within one snapshot. Both are int, so this is never null despite the int? type.
    /// </summary>
    public int? ActiveLocomotiveId => UserIntent.LocomotiveId;

    /// <summary>
    /// A null activeLocomotiveId is stored as 0 in MonitoredLocomotiveId. An int argument binds to
    /// the positional constructor instead, because int is a better match than int?. Only an int? or
    /// null argument reaches this overload.
    /// </summary>
    public MonitorSnapshot(
        int? activeLocomotiveId,
        ControlSnapshot hardwareState,
        ControlSnapshot userIntent,
        int? trackVoltageMilliVolts,
        int? trackCurrentMilliAmps,
        QualityState quality)
        : this(activeLocomotiveId ?? 0, hardwareState, userIntent, trackVoltageMilliVolts, trackCurrentMilliAmps, quality)
    {
    }
}

/// <summary>
/// Version is a plain int carried beside the snapshot. Nothing in this record constrains its value.
/// </summary>
public sealed record MonitorExport(
    int Version,
    DateTimeOffset Updated,
    MonitorSnapshot Monitor);

/// <summary>
/// DaemonQueueDepth is reported together with DaemonQueueCapacity, for example 8 of 32.
/// </summary>
public sealed record ClientStatusSnapshot(
    bool CommandConnected,
    string CommandStatus,
    bool MonitorConnected,
    string MonitorStatus,
    bool FeedbackConnected,
    string FeedbackStatus,
    bool DatabaseConfigured,
    bool DatabaseConnected,
    string DatabaseStatus,
    int DaemonQueueDepth,
    int DaemonQueueCapacity,
    DateTimeOffset Updated);

/// <summary>
/// ConsecutiveFailures and ReconnectAttempts are separate counters. All the timestamps are
/// nullable.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    string Component,
    string State,
    bool HasData,
    string Reason,
    DateTimeOffset? LastAttempt,
    DateTimeOffset? LastSuccess,
    DateTimeOffset? LastError,
    DateTimeOffset? LastDataChange,
    string? LastReason,
    int ConsecutiveFailures,
    int ReconnectAttempts,
    DateTimeOffset? NextReconnectUtc);

/// <summary>
/// Address is a required int here, while Identifier is nullable. LocomotiveRequest has the opposite
/// arrangement.
/// </summary>
public sealed record AccessoryRequest(
    string Kind,
    int Address,
    string Name,
    string? Identifier,
    string? Manufacturer,
    string? Model,
    int? StockNumber,
    string? Railway,
    string? AccessoryClass,
    string? SubClass,
    DateTimeOffset? ProductionDate,
    string? Description);

/// <summary>
/// DigitalBindingConfigured, Id and the timestamps are not in AccessoryRequest.
/// </summary>
public sealed record AccessoryDto(
    Guid Id,
    string Kind,
    int Address,
    string Name,
    string? Identifier,
    string? Manufacturer,
    string? Model,
    int? StockNumber,
    string? Railway,
    string? AccessoryClass,
    string? SubClass,
    DateTimeOffset? ProductionDate,
    string? Description,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool DigitalBindingConfigured);

/// <summary>
/// Every field except AccessoryClass and Description is required.
/// </summary>
public sealed record AccessoryCatalogDto(
    string Manufacturer,
    string Model,
    string Kind,
    string? AccessoryClass,
    string? Description,
    string OutputPattern,
    string Source);

/// <summary>
/// AccessoryIds is an ordered array. DefaultPauseSeconds is a whole number of seconds.
/// </summary>
public sealed record AccessoryRouteRequest(
    string Name,
    Guid[] AccessoryIds,
    int DefaultPauseSeconds);

/// <summary>
/// Carries the same id array and pause value as the request, plus Id and timestamps.
/// </summary>
public sealed record AccessoryRouteDto(
    Guid Id,
    string Name,
    Guid[] AccessoryIds,
    int DefaultPauseSeconds,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Kind and Address are repeated in AccessoryRuntimeUpdate beside this snapshot.
/// </summary>
public sealed record AccessoryControlSnapshot(
    Guid Id,
    string Kind,
    int Address,
    bool Active,
    DateTimeOffset Timestamp);

/// <summary>
/// Name is carried here but not inside Snapshot.
/// </summary>
public sealed record AccessoryRuntimeUpdate(
    Guid Id,
    string Kind,
    int Address,
    string Name,
    AccessoryControlSnapshot Snapshot,
    DateTimeOffset Updated);

/// <summary>
/// The single flag is the whole body.
/// </summary>
public sealed record AccessoryCommandRequest(bool Active);

/// <summary>
/// All fields default, so an empty JSON object binds to Abort = false with no accessory and no
/// state.
/// </summary>
public sealed record AccessoryRouteExecutionRequest(
    Guid? AccessoryId = null,
    bool? Active = null,
    bool Abort = false);

/// <summary>
/// CurrentIndex is reported against TotalSteps. Success and Incoherent are separate flags, so both
/// can be true at once.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid Id,
    Guid RouteId,
    string Status,
    int TotalSteps,
    int CurrentIndex,
    Guid? OperationId,
    DateTimeOffset? WaitingUntilUtc,
    string? WaitReason,
    string? Message,
    bool Success,
    bool Incoherent);

/// <summary>
/// Pwm defaults to null, so a switched accessory can omit it.
/// </summary>
public sealed record SimulatorAccessoryState(
    string Kind,
    int Address,
    bool Active,
    int? Pwm = null);

/// <summary>
/// JSON representation of a manual train simulator failure and its SX1 occupancy state.
/// </summary>
public sealed record SimulatorAccessoryFailure(
    int Address,
    string Mode,
    bool? LockedRed,
    bool Occupied);

/// <summary>
/// Visual configuration and atomic element payload of one track panel drawing.
/// </summary>
public sealed record TrackPanelDrawingDto(
    int GridDiameter,
    double Zoom,
    IReadOnlyList<TrackElementRequest> Elements);

/// <summary>
/// Atomic drawing-and-semantic-TrackPlan save request. The server normalises the zoom
/// and rejects an incompatible submitted TrackPlan revision.
/// </summary>
public sealed record SaveTrackPanelRequest(
    int GridDiameter,
    double Zoom,
    [property: JsonConverter(typeof(RequiredElementsConverter))]
    IReadOnlyList<TrackElementRequest> Elements,
    TrackPlanDto? TrackPlan = null,
    [property: JsonConverter(typeof(RequiredNullableRevisionConverter))]
    long? ExpectedTrackPlanRevision = null,
    long? SettingsRevision = null,
    [property: JsonConverter(typeof(RequiredNullableStringOrderConverter))]
    IReadOnlyList<string>? ReferencingRouteTableIds = null);

/// <summary>
/// Request to create a named digital communication system or update an unused system.
/// Passwords are write-only here: replacing them never echoes them in the response.
/// </summary>
public sealed record DigitalSystemRequest(
    string Name,
    int? TimeoutSecs,
    string? BroadcastHost,
    int? SendPort,
    int? ReceivePort,
    string? SendToClients,
    string? ReceiveFromClients,
    string? SendEthernetCommand,
    string? ReceiveEthernetConfirmation,
    bool? UseChecksum,
    bool? ZSpeedSteps256,
    bool? ZSpeedStopSteps126,
    bool? ZSpeedStopSteps28,
    int? ZSpeedStopStepValue,
    int? ZSpeedStopBitPosition,
    bool? LocoReadEnabled,
    bool? EmergencyStopBroadcastEnabled,
    int? EmergencyStopRepeatCount,
    string? AccessoryType,
    int? AccessoryAddressing,
    bool? UsePort,
    int? Port,
    string? ReadCommunityPassword,
    string? WriteCommunityPassword,
    string? SendGetSystemInfoCommand,
    string? SendPowerOnCommand,
    string? SendPowerOffCommand,
    string? SendEmergencyStopCommand,
    string? SendSpeedCommand,
    string? SendMotorFunctionCommand,
    string? SendGetLocoSlotCommand,
    string? SendSetMultiUnitCommand,
    string? SendTurnoutCommand,
    string? SendPowerOnCommand2,
    int? TurnoutCommandIntervalMs);

/// <summary>
/// Dedicated administrator request for the shared turnout command interval.
/// This endpoint cannot alter IP, ports, passwords, protocol commands or feedback behaviour.
/// </summary>
public sealed record TurnoutCommandIntervalRequest(int IntervalMs);

/// <summary>
/// Dedicated administrator request for per-system feedback enablement.
/// </summary>
public sealed record DigitalSystemEnabledRequest(bool Enabled);

/// <summary>
/// Redacted representation of a global digital communication system.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id,
    string Name,
    int TimeoutSecs,
    string? BroadcastHost,
    int SendPort,
    int ReceivePort,
    string SendToClients,
    string ReceiveFromClients,
    string SendEthernetCommand,
    string ReceiveEthernetConfirmation,
    bool UseChecksum,
    bool ZSpeedSteps256,
    bool ZSpeedStopSteps126,
    bool ZSpeedStopSteps28,
    int ZSpeedStopStepValue,
    int ZSpeedStopBitPosition,
    bool LocoReadEnabled,
    bool EmergencyStopBroadcastEnabled,
    int EmergencyStopRepeatCount,
    string? AccessoryType,
    int AccessoryAddressing,
    bool UsePort,
    int Port,
    bool FeedbackEnabled,
    bool ReadCommunityPasswordConfigured,
    bool WriteCommunityPasswordConfigured,
    string? SendGetSystemInfoCommand,
    string? SendPowerOnCommand,
    string? SendPowerOffCommand,
    string? SendEmergencyStopCommand,
    string? SendSpeedCommand,
    string? SendMotorFunctionCommand,
    string? SendGetLocoSlotCommand,
    string? SendSetMultiUnitCommand,
    string? SendTurnoutCommand,
    string? SendPowerOnCommand2,
    int TurnoutCommandIntervalMs,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// One selected digital communication system within an Active setup.
/// Backup/import requests must be sent in the administrator's prioritised order and must
/// contain at least two entries when a system list is supplied.
/// </summary>
public sealed record SetupDigitalSystemRequest(Guid DigitalSystemId, int Priority);

/// <summary>
/// Redacted representation of an Active-setup digital communication system.
/// </summary>
public sealed record SetupDigitalSystemDto(Guid DigitalSystemId, int Priority, DigitalSystemDto System);

/// <summary>
/// Wholly replaces a locomotive's external identity. Null identifies Unassigned.
/// The legacy application protocol remains on its configured default system until
/// that protocol is adapted to communicate through multiple systems.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(
    Guid? DigitalSystemId,
    int? Address,
    int? LocoId);

/// <summary>
/// One persisted locomotive-to-global-digital-system identity.
/// </summary>
public sealed record LocomotiveDigitalBindingDto(Guid DigitalSystemId, int Address, int LocoId);

/// <summary>
/// Wholly replaces an accessory's external identity. A null Channel selects Conventional,
/// 1, 2 or 3 selects Sx2, and 4 selects Sx3.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    Guid? DigitalSystemId,
    int? Address,
    int? Channel);

/// <summary>
/// One persisted accessory-to-global-digital-system identity. A null channel means conventional.
/// </summary>
public sealed record AccessoryDigitalBindingDto(Guid DigitalSystemId, int Address, int? Channel);

/// <summary>
/// Selected digital system's transitional configured/connected state.
/// </summary>
public sealed record DigitalSystemRuntimeState(bool Configured, bool Connected);

/// <summary>
/// Administrator command sent to one selected digital system.
/// EmergencyStop=false releases a connected system.
/// </summary>
public sealed record DigitalSystemCommandRequest(bool EmergencyStop);

/// <summary>
/// Redacted administrator subset of the public feedback snapshot.
/// It contains only one configured destination and one state per covered target.
/// </summary>
public sealed record FeedbackControlSnapshot(
    int? LocomotiveId,
    int? AccessoryId,
    int? TrackId,
    QualityState LocomotiveQualityState,
    string? LocomotiveQualityReason,
    AccessoryControlSnapshot? Accessory,
    FeedbackQualityState AccessoryQualityState,
    string? AccessoryQualityReason,
    FeedbackQualityState TrackQualityState,
    string? TrackQualityReason,
    IReadOnlyList<LocomotiveDigitalBindingDto> LocomotiveDestinations,
    IReadOnlyList<AccessoryDigitalBindingDto> AccessoryDestinations);

/// <summary>
/// Explicit administrator result for an unsaved digital system IP and UDP port pair.
/// </summary>
public sealed record DigitalSystemConnectionTestDto(
    bool Success,
    string Message,
    string? BroadcastHost = null,
    int SendPort = 0,
    string? DatagramHex = null,
    int DatagramLength = 0);

/// <summary>
/// Administrator preview of exchange-CSV text. Apply repeats this read-only json
/// and its preview hash without accepting replacement edited values.
/// </summary>
public sealed record RollingStockImportPreviewRequest(string Json);

/// <summary>
/// Validation and candidate-version preview with no persistent side effects.
/// Full API responses also add a cryptographic version value and record stamps.
/// </summary>
/// <param name="PreviewHash">
/// Lower-case MD5 over canonical decoded bytes of json, advanced decoder version and Apply overwrite choice.
/// </param>
/// <param name="JsonLength">MD5 input octet count. Equal fresh inputs are compared case-insensitively.</param>
/// <param name="CurrentRollingStockVersion">Latest persisted locomotive/accessory version before Apply.</param>
/// <param name="CurrentDecoderVersion">Latest persisted decoder version before Apply.</param>
/// <param name="NextRollingStockVersion">Action-dependent version text. Omitted from access-limited previews.</param>
/// <param name="NextDecoderVersion">Action-dependent version text. Omitted from access-limited previews.</param>
public sealed record RollingStockImportPreviewDto(
    string PreviewHash,
    int JsonLength,
    string CurrentRollingStockVersion,
    string CurrentDecoderVersion,
    string? NextRollingStockVersion,
    string? NextDecoderVersion,
    bool Applicable,
    int DecoderCreates,
    int DecoderUpdates,
    int LocomotivesCreated,
    int LocomotivesUpdated,
    int AccessoriesCreated,
    int AccessoriesUpdated,
    RollingStockImportValidationDto[] Validations);

/// <summary>
/// Apply only these two fields. Their fresh values must reproduce PreviewHash
/// exactly, including overwrite = true when the retained preview requested it.
/// </summary>
public sealed record RollingStockImportApplyRequest(string Json, string PreviewHash);

/// <summary>
/// Creation/update counts from the committed transaction, plus the same
/// enriched preview. Retry the public import endpoint up to three times only
/// for automatic-version database concurrency.
/// </summary>
public sealed record RollingStockImportResultDto(
    int DecoderCreates,
    int DecoderUpdates,
    int LocomotivesCreated,
    int LocomotivesUpdated,
    int AccessoriesCreated,
    int AccessoriesUpdated,
    RollingStockImportPreviewDto Preview);

/// <summary>
/// Replaces one user-owned semantic transfer definition. Reserved core identifiers
/// and core overrides are rejected. Element-specific fields are explicit content,
/// not an untyped extension-data escape hatch.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    string ContentType,
    string Identifier,
    string DisplayName,
    string PrimaryIdeFieldName,
    RollingStockTransferFieldDto[] Fields);

/// <summary>
/// Public user-transfer dictionary record, including redacted-predecessor lineage.
/// </summary>
public sealed record RollingStockTransferDefinitionDto(
    Guid Id,
    string ContentType,
    string Identifier,
    string DisplayName,
    string PrimaryIdeFieldName,
    RollingStockTransferFieldDto[] Fields,
    int EffectiveVersion,
    int? SupersedesEffectiveVersion,
    string CreatedByAccountIdentity,
    DateTimeOffset CreatedUtc);

/// <summary>
/// Previews an encrypted semantic .Railway.Locomotive vehicle or .Railway.Accessory
/// document. The wire payload must use the ApplicationId/FileVersion/ActualPayload envelope,
/// never legacy TransferV1, canonical-Xml text or an ML-KEM sidecar.
/// </summary>
public sealed record RollingStockFilePreviewRequest(
    Guid ImportDestinationId,
    string? RailwayFileTextAsJson);

/// <summary>
/// Complete side-effect-free inspection of one semantic document. Composition advisories include
/// notes, license-obligation and compatibility statuses. A semantic element summary may be a
/// token array; no canonical Xml text is accepted from this API.
/// </summary>
public sealed record RollingStockFileInspectionDto(
    string ApplicationId,
    string ApplicationDisplayName,
    int DocumentVersion,
    string ActualPayloadElement,
    string ActualPayloadContinuationElement,
    string ActualPayloadContinuationCodeName,
    string VariableDataElement,
    int EncodingCode,
    string EncodingCodeName,
    int AuthenticationTagLengthInBits,
    int AuthenticationTagLengthInBytesRoundedUp,
    bool DecodeDiagnosticPermitted,
    bool PhysicalArtifactPolicyRequired,
    bool SplitLicenseTextAndMetadata,
    string LicenseTextPropertyName,
    string LicenseTextPresence,
    byte[]? RequiredIdeProfileIdentity,
    byte[]? PhysicalArtifactProfileIdentity,
    string DemonstrationProfileIdentity,
    string IdeProfileRequirementStatus,
    string EnvelopeMigrationStatus,
    string VariableDataMigrationStatus,
    int ApplicationParameterCount,
    string? LocomotiveDestinationElement,
    string? LocomotiveTransferCodeName,
    string? AccessoryDestinationElement,
    string? AccessoryTransferCodeName,
    string? PrimaryIdeFieldName,
    IReadOnlyList<RollingStockTransferFieldDto>? ItemFields,
    int? RecordCount,
    byte[]? ImportRecordProfileIdentity,
    string IdeImportRecordProfileSupport,
    string? CompositionKind,
    string? CompactNote,
    string? CompactNoteLanguageCode,
    string? CompactNoteCodeName,
    IReadOnlyList<string> AdvisoryIdentifiers,
    byte[]? ObligationMlKemPublicKey,
    string? ObligationOtherPartyLicenseReference,
    string? ObligationCompatibilityStatus,
    string? ObligationLicenseObligationStatus,
    bool DatabaseObligationProfileSupported,
    string? DatabaseObligationStatus,
    IReadOnlyList<RollingStockFileCompositionLiveProfileDto> LiveRequiredProfiles);

/// <summary>
/// File-native preview plus the complete file inspection. Composition uses the existing
/// locomotive create/match-and-update and accessory create/match-and-update algorithms.
/// It never overwrites, creates or deletes matched decoders, locomotives or accessories,
/// and never invokes digital synchronisation. Its dry run retains the exact live profile
/// identities for a later RailwayFileRuntimeServices atomic Apply. Scheduled jobs require the
/// authenticated service account profile, never a browser/API client's legal attestation.
/// </summary>
public sealed record RollingStockFilePreviewDto(
    RollingStockImportPreviewDto Preview,
    RollingStockFileInspectionDto Inspection);

/// <summary>
/// v1 apply uses the requested license text exactly. Profile-specific suggestions are supplied
/// only by later format development tasks and are therefore unavailable without an entry.
/// ImportDestinationId must exactly match the linked context-menu selection.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    Guid ImportDestinationId,
    string? RailwayFileTextAsJson,
    string PreviewHash,
    bool UseSuggestedLicenseText = false);
