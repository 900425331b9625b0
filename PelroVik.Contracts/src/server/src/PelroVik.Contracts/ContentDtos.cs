/*
 * Declares the JSON request, response and snapshot shapes for content books, track plans, setups,
 * locomotives, decoders, collections, media, function templates, accessories, digital systems,
 * live control, sponsoring, backups and users, and registers them with a source-generated
 * System.Text.Json context. Nearly every type is an immutable positional record, so values compare
 * by content and are copied with with-expressions; FunctionTemplateRequest instead uses settable
 * properties. Logic lives in only a few places: DigitalSystemRequest derives adjusted copies of
 * itself, DigitalSystemRuntimeState has a shorter constructor that fills neutral defaults, and
 * SponsoringDto has a factory for the inactive state. ContentJsonContext lists the root types the
 * serializer can handle.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Most descriptive fields arrive as nullable strings, including numeric-looking ones such as
/// MaxSpeedKmH and ServiceMassKg, so any conversion to numbers is left to the code that consumes
/// the request. Compared with LocomotiveDto it has no Id, Revision, CollectionIds,
/// TractionMirrorRequired or timestamps and carries ExpectedRevision instead. It also lets Category
/// and FavoriteOrder be null, where the DTO declares them non-nullable.
/// </summary>
public sealed record LocomotiveRequest(
    Guid? ContentBookId,
    Guid ExpectedRevision,
    string? Category,
    string? Manufacturer,
    string Address,
    string? DccSpeedSteps,
    string? DccRailProtocol,
    string? DccLocomotiveNumber,
    string? ReadWriteDccDataSettled,
    string? AccelerationTimeStartSeconds,
    string? DecelerationTimeStopSeconds,
    string? MaxSpeedKmH,
    string? ServiceMassKg,
    string? Remarks,
    string? MfxUuid,
    string? Name,
    string? Symbol,
    string? MfxMobileDeviceRegistered,
    string? GeneralLocomotiveText,
    string? MfxSound,
    bool Favorite,
    byte? DispatchOrder,
    int? FavoriteOrder);

public sealed record TrackPanelRequest(string? SpatialMapUrl);

/// <summary>
/// Both fields are nullable, so a body that omits one deserializes it as null, while SetupDto
/// reports both as non-nullable values.
/// </summary>
public sealed record SetupRequest(string? Name, bool? RuntimeCatalogEnabled);
public sealed record ActivateSetupRequest(string? StockImport);

/// <summary>
/// Carries only the counts of track plans and setups, not the items themselves.
/// </summary>
public sealed record LibraryDto(
    Guid ContentBookId,
    string Name,
    int TrackPlanCount,
    int SetupCount,
    DateTime ModifiedUtc);

/// <summary>
/// Panels, canvas size and an optional Definition string travel together with the plan's Revision;
/// SaveTrackPanelRequest sends the same name, schema, canvas and definition fields but makes
/// Definition non-nullable.
/// </summary>
public sealed record TrackPlanDto(
    Guid ContentBookId,
    Guid DigitalControlLayoutId,
    string Name,
    TrackPanelDto[] Panels,
    long SchemaVersion,
    double CanvasWidth,
    double CanvasHeight,
    string? Definition,
    Guid Revision,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

public sealed record SetupDto(
    Guid ContentBookId,
    Guid DigitalControlLayoutId,
    string Name,
    bool RuntimeCatalogEnabled,
    Guid Revision,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// Returns the active setup, its track plan and a Version in one response, so one read yields all
/// three.
/// </summary>
public sealed record ActiveSetupResponse(long Version, SetupDto Setup, TrackPlanDto TrackPlan);

/// <summary>
/// DigitalLayoutEpoch has the same name and long type as the LayoutEpoch carried by
/// DigitalSystemRuntimeState and DigitalSystemCommandRequest.
/// </summary>
public sealed record SystemStatus(
    bool DigitalControlAvailable,
    long DigitalLayoutEpoch,
    bool Paused,
    long DigitalTick,
    long AvailableUndoCount,
    long AvailableRedoCount);

public sealed record LocomotiveDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    string Category,
    string? Manufacturer,
    string Address,
    string? DccSpeedSteps,
    string? DccRailProtocol,
    string? DccLocomotiveNumber,
    string? ReadWriteDccDataSettled,
    string? AccelerationTimeStartSeconds,
    string? DecelerationTimeStopSeconds,
    string? MaxSpeedKmH,
    string? ServiceMassKg,
    string? Remarks,
    string? MfxUuid,
    string? Name,
    string? Symbol,
    string? MfxMobileDeviceRegistered,
    string? GeneralLocomotiveText,
    string? MfxSound,
    bool Favorite,
    byte? DispatchOrder,
    int FavoriteOrder,
    Guid[] CollectionIds,
    bool TractionMirrorRequired,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// Items holds only one page, while TotalCount is a long for the whole result, so pages can be
/// counted from it: for example, TotalCount 95 at 20 items per page gives 5 pages.
/// </summary>
public sealed record LocomotivePageDto(LocomotiveDto[] Items, long TotalCount);

/// <summary>
/// Unlike most requests here, Name, DecoderClass and FunctionCount are required. ZimoLp2013Capable
/// is a bool?, so a null value stays distinct from false.
/// </summary>
public sealed record DecoderRequest(
    Guid? ContentBookId,
    Guid ExpectedRevision,
    string Name,
    string DecoderClass,
    string? Protocol,
    string? Deviation,
    string? Dokumentation,
    int FunctionCount,
    string? Caption,
    byte? UsabilityRank,
    string? Longitude,
    string? Latitude,
    string? Address,
    string? NotesOrErrata,
    string? DecoderHardware,
    string? SupportedMfxVersion,
    bool? ZimoLp2013Capable,
    string? UmgbuProtocolVersion,
    int? StorageCapacityBytes,
    bool Isolated,
    string? FunctionNumbersUsed);

/// <summary>
/// Mirrors DecoderRequest field for field in the same order, replacing ExpectedRevision with
/// Revision and adding Id and the two timestamps.
/// </summary>
public sealed record DecoderDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    string Name,
    string DecoderClass,
    string? Protocol,
    string? Deviation,
    string? Dokumentation,
    int FunctionCount,
    string? Caption,
    byte? UsabilityRank,
    string? Longitude,
    string? Latitude,
    string? Address,
    string? NotesOrErrata,
    string? DecoderHardware,
    string? SupportedMfxVersion,
    bool? ZimoLp2013Capable,
    string? UmgbuProtocolVersion,
    int? StorageCapacityBytes,
    bool Isolated,
    string? FunctionNumbersUsed,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// Filter is sent as a FilterGroupRequest and returned as a FilterGroupDto, and the response adds
/// MemberCount.
/// </summary>
public sealed record CollectionRequest(
    Guid? ContentBookId,
    Guid ExpectedRevision,
    string Name,
    string? Description,
    Guid? SourceLocomotiveId,
    FilterGroupRequest Filter);

public sealed record CollectionDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    string Name,
    string? Description,
    Guid? SourceLocomotiveId,
    FilterGroupDto Filter,
    int MemberCount,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// Imposes no length or uniqueness rule on the ids, so an empty or repeating array is accepted as
/// far as this type goes.
/// </summary>
public sealed record MembershipRequest(Guid[] LocomotiveIds);

/// <summary>
/// DownloadedToClient defaults to null, so code that builds a MediaDto can omit it, and null stays
/// distinct from false.
/// </summary>
public sealed record MediaDto(
    Guid Id,
    string Type,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256,
    DateTime CreatedUtc,
    bool? DownloadedToClient = null);

public sealed record MediaLimitsDto(
    int ImageMaximumBytes,
    int DocumentMaximumBytes,
    int ImageMaximumCount,
    int DocumentMaximumCount);

public sealed record LocomotiveDatabaseImageDto(
    string DatabaseId,
    LocomotiveDatabaseFacetDto[] Manufacturers,
    LocomotiveDatabaseFacetDto[] Decoders,
    LocomotiveDatabaseFacetDto[] Publishers);

/// <summary>
/// Embeds the searched image record next to its own facet lists; each facet pairs a string Value
/// with an int Count.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    LocomotiveDatabaseImageDto Image,
    LocomotiveDatabaseFacetDto[] Manufacturers,
    LocomotiveDatabaseFacetDto[] Protocols,
    LocomotiveDatabaseFacetDto[] Categories,
    ImageReferenceDto[] Images,
    ImageReferenceDto[] Illustrations,
    ImageReferenceDto[] Documents);

public sealed record LocomotiveDatabaseFacetDto(string Value, int Count);

public sealed record LocomotiveDatabaseImageRequest(string LocalPath);

/// <summary>
/// Unlike the other requests, this is a record with settable properties. Every string starts as
/// string.Empty and Functions as a new empty list, so a JSON body that omits a field yields those
/// values instead of null. Record equality still applies, but Functions is compared by list
/// reference, so two requests holding equal but separate lists are not equal.
/// </summary>
public sealed record FunctionTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DescriptionEn { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public List<TemplateFunctionRequest> Functions { get; set; } = new();
    /// <summary>
    /// This is the only nullable member; null means the body named no revision, unlike the
    /// non-nullable ExpectedRevision of the positional requests.
    /// </summary>
    public Guid? ExpectedRevision { get; set; }
}

/// <summary>
/// In the response form, Manufacturer and both descriptions become nullable. It also adds
/// FunctionCount next to the Functions array, plus the ReadOnly and UserModified flags.
/// </summary>
public sealed record FunctionTemplateDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    string Name,
    string NameEn,
    string? Manufacturer,
    string? Description,
    string? DescriptionEn,
    string? SourceUrl,
    int FunctionCount,
    bool ReadOnly,
    bool UserModified,
    DateTime CreatedUtc,
    DateTime ModifiedUtc,
    TemplateFunctionDto[] Functions);

public sealed record ApplyFunctionTemplateRequest(Guid ExpectedLocomotiveRevision);

/// <summary>
/// Connected is the only required value that is not nullable; the other required readings are
/// nullable, so absent values stay null. From RealLocomotiveMode onward every parameter has a
/// default of false or null, so code constructing a snapshot can name just the later values it has.
/// </summary>
public sealed record ControlSnapshot(
    bool Connected,
    double? GuiSpeedKmH,
    double? NextGuiSpeedKmH,
    int? TargetDccSpeed,
    int? RequestedDccSpeed,
    int? StepFromKmH,
    int? StepToKmH,
    bool? Forward,
    string? ThrottleSource,
    Guid? TargetHandoffId,
    long? BoosterGeneration,
    long? BoosterHandoffNumber,
    string? BoosterResult,
    double? BoosterIssueSpeedKmH,
    bool? BoosterDirection,
    double? BoosterEnergyKmH,
    bool? BoosterWasActive,
    bool? BoosterWasFirst,
    bool? BoosterTargetResolved,
    bool? BoosterIncreasing,
    string? BoosterModel,
    int? BoosterStepFromKmH,
    int? BoosterStepToKmH,
    bool? BoosterDriveTarget,
    bool? BoosterDriveCommand,
    long? BoosterDriveGeneration,
    double? DriveEnergyKmH,
    bool RealLocomotiveMode = false,
    double? GuiMaximumSpeedKmH = null,
    double? LimitedSpeedKmH = null,
    double? TargetRailVoltageVolts = null,
    double? MaximumRailVoltageVolts = null,
    double? MaximumConsistAccelerationKmHPerSecond = null,
    double? MaximumConsistDecelerationKmHPerSecond = null,
    double? LastDispatchEmittedKmH = null,
    double? LastDispatchAccelerationKmHPerSecond = null,
    bool? LastDispatchDirection = null,
    double? LastDispatchDistanceMeters = null,
    long? DriveGeneration = null,
    double? HandoffContinuityErrorKmH = null,
    string? HandoffContinuityStatus = null
);
/// <summary>
/// HandoffGenerationOffsetTicks defaults to 0, so callers that have no offset can leave it out.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    long Version,
    Guid LocomotiveId,
    double CurrentKmH,
    double TargetKmH,
    double AccelerationKmHPerSecond,
    bool Forward,
    long HandoffGenerationOffsetTicks = 0);

/// <summary>
/// The command kind is the string Type. All parameters after it default to null, so code
/// constructing a command sets only those that its Type uses.
/// </summary>
public sealed record ControlCommandRequest(
    long BaseVersion,
    Guid DispatchId,
    string Type,
    bool? Forward = null,
    double? TargetKmH = null,
    string? FunctionNumber = null,
    double? AccelerationStartSeconds = null,
    double? DecelerationStopSeconds = null);

/// <summary>
/// Pairs AppliedVersion with a full ControlSnapshot, so the caller receives the resulting state
/// together with the version it belongs to.
/// </summary>
public sealed record ControlCommandResult(
    string Outcome,
    bool Networked,
    long AppliedVersion,
    ControlSnapshot Snapshot);

public sealed record ThrottleWorkspaceData(
    LocomotiveDto Locomotive,
    SimulatorExternalState Simulator);

/// <summary>
/// Revision defaults to 2 when code constructs the state without naming it.
/// </summary>
public sealed record SimulatorExternalState(
    long Version,
    bool Enabled,
    bool Running,
    int TickRateHz,
    Guid? LocomotiveId,
    bool StandardMaximum,
    bool HighSpeed,
    bool Forward,
    int? AddressValue,
    bool ReverseBitObserved,
    int DesiredSpeedStep,
    int DesiredIntermittentSpeedStep,
    SimulatorAccessoryState[] Accessories,
    int FunctionBits,
    double? TargetRailVoltageVolts,
    double? MaximumRailVoltageVolts,
    int Revision = 2
);

/// <summary>
/// External is nullable, so a monitor snapshot can exist without an external simulator state, while
/// ExternalRevision and the two changed flags are non-nullable.
/// </summary>
public sealed record MonitorSnapshot(
    long Version,
    int ExternalRevision,
    Guid? ExternalLocomotiveId,
    bool LocalLocomotiveChanged,
    bool ExternalLocomotiveChanged,
    int SpeedStep,
    int KeyBits,
    SimulatorExternalState? External,
    Guid? ControlledLocomotiveId);

/// <summary>
/// Telegram is nullable, so an export can carry speed and direction without a telegram.
/// </summary>
public sealed record MonitorExport(
    int Revision,
    bool Forward,
    double CurrentKmH,
    double TargetKmH,
    int SpeedStep,
    MonitorTelegram? Telegram);

public sealed record ClientStatusSnapshot(
    bool Connected,
    string StatusText,
    string StatusSource,
    string ProgressText,
    ComponentDiagnosticsSnapshot Diagnostics);

/// <summary>
/// The nullable doubles keep a missing measurement apart from a real zero: LastEdgeInterval set to
/// null means no value, while 0.0 is a value.
/// </summary>
public sealed record FeedbackControlSnapshot(
    long Version,
    Guid DigitalConnectionId,
    string BlockName,
    string LocomotiveAddress,
    string WriteResult,
    bool MeasurementValid,
    bool OccupancyValid,
    double? LastEdgeInterval,
    double? BrakeDistance,
    double? EmergencyDistance,
    string? LastSpeedCommand,
    string? RecentHistory,
    DateTime UpdatedUtc);

/// <summary>
/// Every text field is nullable, so partial diagnostics can be reported; only UpdatedUtc is
/// required.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    string? ConnectionKind,
    string? Field1,
    string? Field2,
    string? Field3,
    string? CboProgramVersion,
    string? CboFeatureByte,
    string? LastDualcanEvent,
    DateTime UpdatedUtc);

/// <summary>
/// Nests a whole AccessoryCatalogEntryDto as Catalog next to the wiring values. AccessoryDto
/// instead flattens catalog fields such as IdentityKey, Category and ApiAddressLow/High into
/// itself, alongside the same wiring fields.
/// </summary>
public sealed record AccessoryRequest(
    Guid? ContentBookId,
    Guid ExpectedRevision,
    AccessoryCatalogEntryDto Catalog,
    Guid DigitalConnectionId,
    int DecoderAddress,
    byte DecoderIdentifier,
    string DecoderType,
    int FirstAddress,
    int AddressRange,
    string TrackElementRef,
    bool SupportsPlus3,
    string FeedbackInputs);

public sealed record AccessoryDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    string IdentityKey,
    string Category,
    string? Manufacturer,
    string Designation,
    string? Docu,
    string DecoderProtocol,
    int ApiAddressLow,
    int ApiAddressHigh,
    bool MmModeCapable,
    bool Rdso,
    bool MfxMultipartCapable,
    string SpecialFunctions,
    byte? DecoderRecognitionCode,
    bool ProprietaryHoldCommand,
    string? FunctionLabels,
    int DecoderAddress,
    byte DecoderIdentifier,
    string DecoderType,
    int FirstAddress,
    int AddressRange,
    string TrackElementRef,
    bool SupportsPlus3,
    string FeedbackInputs,
    bool TractionMirrorRequired,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// Types DecoderProtocol as the DigitalDecoderProtocol enum, whereas AccessoryDto carries the field
/// of the same name as a string; converting between the two belongs to the code that maps one onto
/// the other.
/// </summary>
public sealed record AccessoryCatalogDto(
    string IdentityKey,
    string Category,
    string? Manufacturer,
    string Designation,
    string? Docu,
    DigitalDecoderProtocol DecoderProtocol,
    int ApiAddressLow,
    int ApiAddressHigh,
    bool MmModeCapable,
    bool Rdso,
    bool MfxMultipartCapable,
    string SpecialFunctions,
    byte? DecoderRecognitionCode,
    bool ProprietaryHoldCommand,
    string? FunctionLabels);

public sealed record AccessoryRouteRequest(
    Guid? ContentBookId,
    Guid ExpectedRevision,
    Guid TrackPlanRevision,
    Guid DigitalConnectionId,
    bool Favorite,
    string? Notes);

/// <summary>
/// The route is tied to a TrackPlanRevision and carries a string TestPlanHash and a nested
/// Examination result.
/// </summary>
public sealed record AccessoryRouteDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    Guid TrackPlanRevision,
    Guid DigitalConnectionId,
    bool Favorite,
    string? Notes,
    string TestPlanHash,
    AccessoryRouteExaminationDto Examination);

/// <summary>
/// Keeps the confirmed and desired states side by side. The confirmed position and active flag are
/// nullable and stay null until known, while the desired ones are required; repeat and timing
/// settings are strings, and NextDueAt is optional.
/// </summary>
public sealed record AccessoryControlSnapshot(
    Guid AccessoryId,
    Guid DigitalConnectionId,
    Guid TrackPlanRevision,
    AccessoryDecoderPosition? ConfirmedPosition,
    bool? ConfirmedActive,
    AccessoryDecoderPosition DesiredPosition,
    bool DesiredActive,
    string RepeatCount,
    string RepeatInterval,
    string FollowUpTiming,
    string SuppressionTiming,
    DateTime? NextDueAt,
    string Reason,
    Guid? ActiveRouteId,
    Guid? ActiveExecutionId);

/// <summary>
/// Accessories is an IReadOnlyList, which the serializer writes as a plain JSON array.
/// </summary>
public sealed record AccessoryRuntimeUpdate(
    Guid DigitalConnectionId,
    DigitalControlLayoutStatus LayoutStatus,
    long LayoutEpoch,
    long Version,
    IReadOnlyList<AccessoryControlSnapshot> Accessories);

/// <summary>
/// BaseVersion is a long, of the same type as the Version that AccessoryRuntimeUpdate reports.
/// </summary>
public sealed record AccessoryCommandRequest(
    long BaseVersion,
    AccessoryDecoderPosition DesiredPosition,
    bool DesiredActive,
    string RepeatCount,
    string RepeatInterval,
    string FollowUpTiming,
    string SuppressionTiming);

public sealed record AccessoryRouteExecutionRequest(long BaseVersion, IReadOnlyList<Guid> AccessoryIds);

public sealed record AccessoryRouteExecution(
    Guid RouteId,
    Guid ExecutionId,
    string Status);

/// <summary>
/// Has the same fields as AccessoryControlSnapshot, minus the connection id, the track plan
/// revision and the active route and execution ids.
/// </summary>
public sealed record SimulatorAccessoryState(
    Guid AccessoryId,
    AccessoryDecoderPosition? ConfirmedPosition,
    bool? ConfirmedActive,
    AccessoryDecoderPosition DesiredPosition,
    bool DesiredActive,
    string RepeatCount,
    string RepeatInterval,
    string FollowUpTiming,
    string SuppressionTiming,
    DateTime? NextDueAt,
    string Reason);

/// <summary>
/// ProbabilityPercent and SilentUntilScanCount are nullable, so a failure entry can leave either
/// unset.
/// </summary>
public sealed record SimulatorAccessoryFailure(
    Guid AccessoryId,
    string FailureType,
    double? ProbabilityPercent,
    string WrongState,
    int? SilentUntilScanCount);

public sealed record TrackPanelDrawingDto(Guid Id, Guid Revision, string Definition);

public sealed record SaveTrackPanelRequest(
    Guid? ContentBookId,
    Guid ExpectedRevision,
    string Name,
    long SchemaVersion,
    double CanvasWidth,
    double CanvasHeight,
    string Definition);

/// <summary>
/// SignalId and TurnoutId are both optional, and the type allows either, both or neither to be set.
/// </summary>
public sealed record TrackElementRequest(
    Guid Id,
    int ElementIndex,
    Guid? SignalId,
    Guid? TurnoutId,
    string? Label);
public sealed partial record DigitalSystemRequest(
    Guid ExpectedLayoutRevision,
    Guid? Id,
    Guid ExpectedRevision,
    string System,
    string Name,
    string ConnectionKind,
    string? Address,
    int Port,
    bool Reconnect,
    bool Enabled)
{
    /// <summary>
    /// Returns a new request with System set to DigitalControlSystems.ZimoIpNode and ConnectionKind
    /// set to the IP gateway kind; the revisions, Id, Name, Reconnect and Enabled are kept. A null
    /// Address becomes the loopback default and Port 0 becomes the gateway default port, while a
    /// nonzero port such as 5001 is kept. ScaleId falls back to DigitalControlDefaults.ZimoScaleH0
    /// only when it is unset. With enableStartupSeed, DualCanToken and DualCanRoster are cleared to
    /// empty. AccessoryConfiguration is kept only when it is present and ActivationFirst; otherwise
    /// the startup seed configuration replaces it. Because the result is built with new, members
    /// not set here take their initial values.
    /// </summary>
    public DigitalSystemRequest ZimoIpGateway(bool enableStartupSeed = false) =>
        new(
            ExpectedLayoutRevision,
            Id,
            ExpectedRevision,
            DigitalControlSystems.ZimoIpNode,
            Name,
            DigitalConnectionKinds.IpGateway,
            Address ?? DigitalControlDefaults.ZimoLoopbackAddress,
            Port == 0 ? DigitalControlDefaults.ZimoIpGatewayPort : Port,
            Reconnect,
            Enabled)
        {
            ScaleId = ScaleId is { } scale ? scale : (ulong?)DigitalControlDefaults.ZimoScaleH0,
            DualCanToken = enableStartupSeed ? string.Empty : DualCanToken,
            DualCanRoster = enableStartupSeed ? string.Empty : DualCanRoster,
            AccessoryConfiguration = AccessoryConfiguration is { } configuration && configuration.ActivationFirst
                ? configuration
                : StartupSeedAccessoryConfiguration
        };

    /// <summary>
    /// Returns a copy whose AccessoryConfiguration is StartupSeedAccessoryConfiguration only when
    /// ConnectionKind equals expectedConnectionKind and either that kind is the IP gateway or
    /// Protocol passes IsGfp2017 with Id null. Otherwise it returns this same instance. For
    /// example, a matching non-gateway kind whose Id is set comes back unchanged even when the
    /// protocol is Gfp2017.
    /// </summary>
    public DigitalSystemRequest AccessoryActivationFirst(string expectedConnectionKind) =>
        ConnectionKind == expectedConnectionKind &&
        (ConnectionKind == DigitalConnectionKinds.IpGateway ||
         (DigitalControlConnectionProtocols.IsGfp2017(Protocol) && Id is null))
            ? this with { AccessoryConfiguration = StartupSeedAccessoryConfiguration }
            : this;
}

/// <summary>
/// As a uint?, the interval may be omitted as null but cannot be negative.
/// </summary>
public sealed record TurnoutCommandIntervalRequest(uint? ActivationCloseMilliseconds);

public sealed record DigitalSystemEnabledRequest(Guid ExpectedRevision, bool Enabled);

/// <summary>
/// Address, ScaleId and the DualCan strings are non-nullable here, unlike their optional
/// counterparts on the request; LanNegotiatedSetMask stays nullable.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id,
    Guid ContentBookId,
    Guid Revision,
    string System,
    string Name,
    string ConnectionKind,
    string Address,
    int Port,
    bool Reconnect,
    bool Enabled,
    ulong ScaleId,
    bool TrueGbmPling,
    LanWireMode LanWireMode,
    bool ActivationFirstAccessoryCommands,
    uint ActivationCloseShortenedAccessoryMilliseconds,
    string ZimoIpKind,
    bool DualCanZimo,
    bool DualCanMfx,
    bool DualCanNotRailcom,
    string DualCanToken,
    string DualCanRoster,
    int? LanNegotiatedSetMask,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

public sealed record SetupDigitalSystemRequest(Guid DigitalSystemId, string? Purpose, bool Required);
/// <summary>
/// Echoes the link request keyed by SetupId and adds a string Outcome and Reason.
/// </summary>
public sealed record SetupDigitalSystemDto(Guid SetupId, Guid DigitalSystemId, string? Purpose, bool Required, string Outcome, string Reason);

/// <summary>
/// The override factor and the two function overrides are nullable doubles, so null stays distinct
/// from 0.0.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(
    Guid SetupId,
    Guid DigitalConnectionId,
    int DecoderAddress,
    string Direction,
    bool SpeedScaleOverride,
    double? SpeedScaleOverrideFactor,
    string SpeedCurve,
    double? HeadlightFunctionOverride,
    double? TrainCountFunctionOverride);

/// <summary>
/// Mirrors the binding request and adds Id, ContentBookId, LocomotiveId, Revision and timestamps.
/// </summary>
public sealed record LocomotiveDigitalBindingDto(
    Guid Id,
    Guid ContentBookId,
    Guid LocomotiveId,
    Guid SetupId,
    Guid DigitalConnectionId,
    int DecoderAddress,
    string Direction,
    bool SpeedScaleOverride,
    double? SpeedScaleOverrideFactor,
    string SpeedCurve,
    double? HeadlightFunctionOverride,
    double? TrainCountFunctionOverride,
    Guid Revision,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// TrackPlanRevision is optional here and in the DTO, while TrackElementRef is a required string.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    Guid SetupId,
    Guid DigitalConnectionId,
    Guid? TrackPlanRevision,
    int DecoderAddress,
    string Output,
    bool Inverted,
    string TrackElementRef);

public sealed record AccessoryDigitalBindingDto(
    Guid Id,
    Guid ContentBookId,
    Guid AccessoryId,
    Guid SetupId,
    Guid DigitalConnectionId,
    Guid? TrackPlanRevision,
    int DecoderAddress,
    string Output,
    bool Inverted,
    string TrackElementRef,
    Guid Revision,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// The last three parameters default to null, so construction may stop after PeerReportedSerial.
/// </summary>
public sealed record DigitalSystemRuntimeState(
    bool DigitalControlAvailable,
    Guid? DigitalConnectionId,
    DigitalControlStateKind State,
    DigitalControlLayoutStatus LayoutStatus,
    DigitalBindingStatus BindingStatus,
    long LayoutEpoch,
    bool Paused,
    LanWireMode LanWireMode,
    bool TcpFallback,
    string PeerAddress,
    uint PeerPort,
    IPAddress LocalAddress,
    uint LocalPort,
    ulong? PeerReportedSerial,
    ulong? ControllerIdentity = null,
    int? NegotiatedSetMask = null,
    string? LocalRailNetworkId = null)
{
    /// <summary>
    /// Builds a state from availability, connection, layout status, epoch and pause alone. State
    /// comes from DigitalControlRuntimeSemantics.CombineStates applied to the layout status and
    /// DigitalControlAggregateStatus.NotChecked. BindingStatus is NotChecked, LanWireMode None,
    /// TcpFallback false, PeerAddress empty, both ports 0, LocalAddress IPAddress.None and
    /// PeerReportedSerial null, and the three optional values keep their null defaults.
    /// </summary>
    public DigitalSystemRuntimeState(
        bool digitalControlAvailable,
        Guid? digitalConnectionId,
        DigitalControlLayoutStatus layoutStatus,
        long layoutEpoch,
        bool paused)
        : this(
            digitalControlAvailable,
            digitalConnectionId,
            DigitalControlRuntimeSemantics.CombineStates(
                layoutStatus,
                DigitalControlAggregateStatus.NotChecked),
            layoutStatus,
            DigitalBindingStatus.NotChecked,
            layoutEpoch,
            paused,
            LanWireMode.None,
            false,
            string.Empty,
            0,
            IPAddress.None,
            0,
            null)
    {
    }
}

/// <summary>
/// Action is a string. Sensor, Value and both Airmass values default to false and 0, so code
/// constructing a command sets only what its action uses.
/// </summary>
public sealed record DigitalSystemCommandRequest(
    long LayoutEpoch,
    Guid? DigitalConnectionId,
    string Action,
    bool Sensor = false,
    bool Value = false,
    int AirmassIndex = 0,
    int AirmassParameter = 0);

public sealed record SponsoringDto(
    bool Active,
    string? LicenseCode,
    string? IssuedFor,
    string Platform,
    DateTime? ExpiresUtc,
    bool Mine,
    string BuyUrl,
    string ActivateUrl)
{
    /// <summary>
    /// Builds the inactive state: Active and Mine are false, there is no license code, issued-for
    /// value or expiry, and Platform is "none". The two given URLs pass straight through, so they
    /// are present even without a license.
    /// </summary>
    public static SponsoringDto Neutral(string buyUrl, string activateUrl) => new(
        false,
        null,
        null,
        "none",
        null,
        false,
        buyUrl,
        activateUrl);
}

public sealed record SponsoringLicenseRequest(string LicenseCode, string RegistrationNonce);

/// <summary>
/// LicenseToken defaults to null, so a result without a token can omit it, while Sponsoring is
/// always supplied.
/// </summary>
public sealed record SponsoringLicenseResult(bool Accepted, SponsoringDto Sponsoring, string? LicenseToken = null);

public sealed record SponsoringAdminStatus(
    bool Active,
    DateTime? ValidUntilUtc,
    string DecisionText,
    int ActiveUserCount,
    DateTime UpdatedUtc);

/// <summary>
/// Bundles the source summary, a manifest comparison and the working copies into one preview.
/// </summary>
public sealed record BackupPreviewDto(
    ContentBookBackupSummaryDto Source,
    ContentBackupManifestComparisonDto Comparison,
    ContentBackupWorkingCopyDtos WorkingCopies);

/// <summary>
/// Names the source book along with both expected revisions, and carries the selection and the
/// rolling stock import settings together.
/// </summary>
public sealed record BackupRestoreRequest(
    Guid SourceContentBookId,
    Guid ExpectedSourceRevision,
    Guid ExpectedTargetRevision,
    BackupRestoreSelectionDto Selection,
    RollingStockImportApplyRequest RollingStock);

public sealed record BackupRestoreResult(
    Guid SourceContentBookId,
    Guid TargetRevision,
    DateTime CompletedAt);

public sealed record BackupClientResult(string Action, string Path);

public sealed record UserDto(
    Guid Id,
    string Name,
    string ThemeImageUrl,
    bool Active,
    string LanguageCode,
    string RegionalUseCode,
    Guid Revision,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);

/// <summary>
/// Active is nullable here but required in UserDto.
/// </summary>
public sealed record UserRequest(
    string Name,
    string ThemeImageUrl,
    bool? Active,
    string LanguageCode,
    string RegionalUseCode,
    Guid ExpectedRevision);

public sealed record UserLoginRequest(bool InspectOnly);

public sealed record UserSessionDto(Guid Id, string Session, string CurrentUserPublicKey);

// Source-generated serializer context using JsonSerializerDefaults.Web, which writes camelCase
// names, matches names case-insensitively and reads numbers from quoted strings. Each attribute
// registers a root type. Types reachable through members, such as TrackPanelDto inside
// TrackPlanDto, get metadata too, but an array serialized directly needs its own entry, hence
// pairs like UserDto and UserDto[]. The JsonDocument and object entries let untyped payloads
// through. A new DTO used as a root must be added here.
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
