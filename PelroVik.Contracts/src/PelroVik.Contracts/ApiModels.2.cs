/*
 * Defines the JSON request records that clients send to the API, and the serializer context that
 * covers the API's requests and responses. Each record is a positional record, so System.Text.Json
 * builds it through its constructor. A JSON property that is missing leaves its parameter at the
 * default: null, 0 or false. ContentJsonContext is the source-generated context that both sides
 * pass to the serializer. Through it, camel-cased names, case-insensitive matching and numbers
 * sent as strings all apply to every record here.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>
/// When Panels is deserialized through its IReadOnlyList interface, it arrives as a List of
/// TrackPanelDto. An empty JSON array gives an empty list, while a missing property leaves Panels
/// null.
/// </summary>
public sealed record TrackPanelRequest(string ActiveSetupKey, IReadOnlyList<TrackPanelDto> Panels);

public sealed record SetupRequest(string Key, string HardwareTemplate, string Title);

public sealed record ActivateSetupRequest(string Key, string FavoriteKey);

public sealed record ContentRequest(string Key, string Title);

public sealed record DecoderRequest(string Name, bool HasDcc, bool HasMfx, int SpeedSteps, int AddressFrom, int AddressTo, bool SupportsAcceleration, bool SupportsRailCom);

public sealed record FunctionRequest(string Name, int Position, bool SupportsDcc, bool SupportsMfx, bool SupportsMomentary, int? Icon, string? LabelLeft, string? LabelRight);

/// <summary>
/// Both members are nullable, so a JSON null or an absent property yields null rather than an empty
/// name or Guid.Empty.
/// </summary>
public sealed record CollectionRequest(string? Name, Guid? ParentId);

/// <summary>
/// Carries only the child ids. The collection they belong to is not part of the body.
/// </summary>
public sealed record MembershipRequest(IReadOnlyList<Guid> ChildIds);

/// <summary>
/// The four string lists are independent members. Nothing in this record checks that they have
/// matching lengths. MarginLeft and MarginTop may be null, while CompositeOrder falls back to 0
/// when it is omitted.
/// </summary>
public sealed record AccessoryRequest(IReadOnlyList<string> Titles, IReadOnlyList<string> Addresses, IReadOnlyList<string> SwitchCommands, IReadOnlyList<string> SwitchingDurations, bool DecoderPerCommand, bool HasDuplicateOrientation, bool Feedback, bool InvertFeedback, bool LockDcc, bool LockMm, bool LockWeb, int? MarginLeft, int? MarginTop, int CompositeOrder);

public sealed record AccessoryRouteRequest(string Name);

/// <summary>
/// UseSecondAddress and SecondAddress travel as separate values. The record does not tie one to the
/// other, so SecondAddress may be null while the flag is true.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(Guid SystemId, int Address, bool UseSecondAddress, int? SecondAddress, bool Enabled, bool IgnoreStatusUpdates, int FeedbackIndex);

/// <summary>
/// FinalState is a nullable bool, so it has three states: true, false, and null when it is omitted
/// or sent as null. TimeFactorPercent is a double, so fractional percentages survive the round
/// trip.
/// </summary>
public sealed record AccessoryRouteExecutionRequest(bool StopRunningAutomatically, double TimeFactorPercent, int RepeatCount, bool RepeatSequentially, int PauseBetweenSeconds, bool? FinalState);

public sealed record TrackPanelDrawingDto(Guid? BackgroundMediaId, string? BackgroundColorHex, string? BlankColorHex, string? ElementColorHex, string? TextColorHex);

/// <summary>
/// BackgroundElements reuses TrackElementRequest, whose array form is registered separately in the
/// context below.
/// </summary>
public sealed record SaveTrackPanelRequest(Guid CanvasId, string? BackgroundColorHex, IReadOnlyList<TrackElementRequest> BackgroundElements);

public sealed record DigitalSystemRequest(string Name, Guid InterfaceAdapterId, string? Parameter, bool DccConnectionEnabled, bool MfxOwnInitialization, int Subindex, int CommandRepeat);

public sealed record TurnoutCommandIntervalRequest(int TurnoutCommandInterval);

public sealed record DigitalSystemEnabledRequest(bool Enabled);

public sealed record SetupDigitalSystemRequest(Guid SystemId, bool UseHm1Bus, bool Enabled);

/// <summary>
/// The four Specified properties below are get-only and have initializers but no constructor
/// parameter. Every instance therefore reports false or 0 for them. They are written out on
/// serialization, but deserialization does not fill them from JSON.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(Guid SystemId, bool PreserveAddresses, int Address, int Address2, bool LongAddressPreferred, int SpeedSteps, bool RailComEnabled, bool Enabled, bool IgnoreStatusUpdates)
{
    public bool LongAddressSpecified { get; } = false;

    public int SpeedStepsSpecified { get; } = 0;

    public int RailComPortSpecified { get; } = 0;

    public int ProtocolSpecified { get; } = 0;
}

public sealed record DigitalSystemCommandRequest(string Command, string? Value);

public sealed record ControlCommandRequest(string Command, string Value);

public sealed record RollingStockImportPreviewRequest(string LanguageCode, string TargetType, string SourceName, string Content);

/// <summary>
/// The three int-keyed dictionaries appear in JSON as objects whose property names are the numbers
/// as strings, for example {"0":"…"}. On reading, each key must parse as an int.
/// </summary>
public sealed record RollingStockImportApplyRequest(string Name, string LanguageCode, string TargetType, string SourceName, string? SuggestedManufacturer, string DefaultProductNumber, string? ImageData, bool HasDcc, bool HasMfx, int SpeedSteps, bool SupportsAcceleration, bool SupportsRailCom, bool SupportsLoudspeaker, bool IsElectric, bool IsSteam, string? Series, string? ClassDesignation, int? Length, int? Weight, int? EngineType, int? Driver, string CategoryKey, IReadOnlyDictionary<int, string> PositionNames, IReadOnlyDictionary<int, string> SuggestedFunctionKeys, IReadOnlyDictionary<int, string> FunctionTypes);

/// <summary>
/// Columns is typed as IEnumerable, so it deserializes into a List. A caller that reads it more
/// than once therefore does not re-run a query.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(string Name, string LanguageCode, string FilePath, string DelimiterText, bool ContainsHeader, int FirstRow, int LastRow, IEnumerable<RollingStockFileColumnDto> Columns, bool IncludeAllProducts);

public sealed record RollingStockFilePreviewRequest(Guid DefinitionId, string FilePath);

/// <summary>
/// Wraps a complete RollingStockImportApplyRequest, so every field of a single-item import also
/// travels with a file import.
/// </summary>
public sealed record RollingStockFileApplyRequest(Guid DefinitionId, RollingStockImportApplyRequest Import);

// The source generator emits serializer metadata for each type listed here and for the types
// reachable from their members. A top-level array such as UserDto[] needs its own entry next to
// its element type. A new request or DTO needs an attribute added here before it can be serialized
// through this context. JsonDocument and object are listed so that untyped payloads can also pass
// through the context. The class body is empty because the generator supplies the rest of the
// partial class.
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
[JsonSerializable(typeof(ContentRequest))]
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
[JsonSerializable(typeof(FeedbackDiagnosticsSnapshot))]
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
[JsonSerializable(typeof(MobileRegistrationDefaults))]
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
[JsonSerializable(typeof(BackupPreviewDto))]
[JsonSerializable(typeof(BackupRestoreRequest))]
[JsonSerializable(typeof(BackupRestoreResult))]
[JsonSerializable(typeof(BackupClientResult))]
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
public sealed partial class ContentJsonContext : JsonSerializerContext;
