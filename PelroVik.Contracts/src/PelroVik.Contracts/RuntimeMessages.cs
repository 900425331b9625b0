/*
 * Declares the records that carry live locomotive and accessory control state, simulator and
 * monitor messages, locomotive catalog data, digital-system settings and bindings, and
 * rolling-stock import and transfer steps. Snapshots pair a SessionId with a long Version and a
 * time or tick, and they hold lists of per-item update records identified by a string Key. Command
 * requests repeat the address and settings each command needs, along with an optional
 * ClientCommandId and a CreatedAt time. All of these records are serialized through
 * ContentJsonContext, where a member missing from the JSON takes its constructor default.
 */
using System;
using System.Collections.Generic;

namespace PelroVik.Contracts;

/// <summary>
/// Holds the full locomotive update list and the throttle workspace for one long Version within one
/// SessionId.
/// </summary>
public sealed record ControlSnapshot(
    Guid SessionId,
    long Version,
    DateTimeOffset Time,
    IReadOnlyList<LocomotiveRuntimeUpdate> Locomotives,
    ThrottleWorkspaceData ThrottleWorkspace);

/// <summary>
/// Only Key, Speed and Forward are required. When the JSON omits the rest, the defaults apply, for
/// example MinimumSpeed 0 and MaximumSpeed 100, and Functions is null rather than an empty map.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(
    string Key,
    int Speed,
    bool Forward,
    int ActiveThrottleCount = 0,
    IReadOnlyDictionary<string, bool>? Functions = null,
    bool DecoderError = false,
    string? Error = null,
    int MinimumSpeed = 0,
    int MaximumSpeed = 100);
/// <summary>
/// Unlike the runtime update, Functions is required here. MinimumSpeed and MaximumSpeed default to
/// null, so a command that omits them carries no range at all rather than 0 and 100. Address is a
/// string here, while LocomotiveRequest keeps DecoderAddress as an int.
/// </summary>
public sealed record ControlCommandRequest(string Key, string? ClientCommandId, DateTimeOffset CreatedAt, string Address, int Speed, bool Forward, IReadOnlyDictionary<string, bool> Functions, int? MinimumSpeed = null, int? MaximumSpeed = null);
public sealed record ControlCommandResult(bool Accepted, string Message);

public sealed record ThrottleWorkspaceData(IReadOnlyList<ThrottleWorkPanelOccupancyDto> Entries);

public sealed record LocomotiveRequest(string? Name, int DecoderAddress, int Length, bool Active);
public sealed record FavoriteRequest(bool Favorite);
/// <summary>
/// Length3d, GripPoint1, GripPoint2 and CouplerDistance are nullable, and nothing in the type fixes
/// how many elements the grip-point arrays hold.
/// </summary>
public sealed record LocomotiveDto(Guid Id, string? Name, int DecoderAddress, int Length, bool Active, bool Favorite, double? Length3d, double[]? GripPoint1, double[]? GripPoint2, double? CouplerDistance);
public sealed record LocomotivePageDto(IReadOnlyList<LocomotiveDto> Items, int Total);
/// <summary>
/// ArticleNumber is a long, so values beyond the int range fit.
/// </summary>
public sealed record DecoderRequest(int Address, int MaximumSpeed, int Reminder1, int Reminder2, string Manufacturer, long ArticleNumber, string Model);
public sealed record DecoderDto(Guid Id, Guid LocomotiveId, int Address, int MaximumSpeed, int Reminder1, int Reminder2, string Manufacturer, long ArticleNumber, string Model);
/// <summary>
/// FunctionNumber is nullable, so a function can exist without a number. SortOrder is a separate
/// int, independent of FunctionNumber.
/// </summary>
public sealed record FunctionRequest(string? Name, int? FunctionNumber, bool Defective, string FunctionCategory, string FunctionType, string? Icon, int SortOrder);
public sealed record FunctionDto(Guid Id, Guid LocomotiveId, string? Name, int? FunctionNumber, bool Defective, string FunctionCategory, string FunctionType, string? Icon, int SortOrder);
public sealed record CollectionRequest(string Name);
public sealed record CollectionDto(Guid Id, string Name);
public sealed record MembershipRequest(IReadOnlyList<Guid> LocomotiveIds);
public sealed record MediaDto(Guid Id, string AssignmentType, Guid AssignmentId, string Kind, string ContentType, string? Name, long Size, DateTimeOffset CreatedDate);
public sealed record MediaLimitsDto(long ImageBytes, long DocumentBytes, bool EnforceLimits);
public sealed record LocomotiveDatabaseImageDto(
    string Implementation,
    int Id,
    string Name,
    string? Information,
    int Length,
    bool TwoWay,
    string? BrandName,
    string? BrandLogo,
    string? CategoryName,
    string? TargetName,
    string? TargetShortName,
    int? Address);
/// <summary>
/// Page, PageSize, TotalPages and HitCount are separate ints, and nothing in the record ties
/// Hits.Length to PageSize.
/// </summary>
public sealed record LocomotiveDatabaseSearchDto(
    int Page,
    int PageSize,
    int TotalPages,
    int HitCount,
    LocomotiveDatabaseImageDto[] Hits);
public sealed record LocomotiveDatabaseFacetDto(int Id, string Name);
public sealed record LocomotiveDatabaseImageRequest(int LocomotiveImageId, string LocomotiveImageName);
/// <summary>
/// The request carries 32 fixed slots, Function0 through Function31, each a ControlUiElement, while
/// FunctionTemplateDto returns its functions as a single list. Adding or removing a slot changes
/// both the constructor and the JSON members. NumberOfFunctions is a separate int alongside the
/// slots.
/// </summary>
public sealed record FunctionTemplateRequest(string Name, int NumberOfFunctions, string FunctionCategory, string FunctionType, ControlUiElement Function0, ControlUiElement Function1, ControlUiElement Function2, ControlUiElement Function3, ControlUiElement Function4, ControlUiElement Function5, ControlUiElement Function6, ControlUiElement Function7, ControlUiElement Function8, ControlUiElement Function9, ControlUiElement Function10, ControlUiElement Function11, ControlUiElement Function12, ControlUiElement Function13, ControlUiElement Function14, ControlUiElement Function15, ControlUiElement Function16, ControlUiElement Function17, ControlUiElement Function18, ControlUiElement Function19, ControlUiElement Function20, ControlUiElement Function21, ControlUiElement Function22, ControlUiElement Function23, ControlUiElement Function24, ControlUiElement Function25, ControlUiElement Function26, ControlUiElement Function27, ControlUiElement Function28, ControlUiElement Function29, ControlUiElement Function30, ControlUiElement Function31);
public sealed record FunctionTemplateDto(Guid Id, string Name, int NumberOfFunctions, string FunctionCategory, string FunctionType, IReadOnlyList<ControlUiElement> Functions);
public sealed record ApplyFunctionTemplateRequest(Guid TemplateId);

public sealed record SimulatorExternalState(
    Guid SessionId,
    Guid LocomotiveId,
    int Speed,
    bool Forward,
    bool Running,
    bool DecoderError = false);
/// <summary>
/// Version and Tick are both longs, while SpeedSteps is an int.
/// </summary>
public sealed record MonitorSnapshot(Guid SessionId, long Version, long Tick, int SpeedSteps, bool Started, bool Paused, IReadOnlyList<MonitorEntry> Recent, IReadOnlyList<MonitorSystem> Systems);
public sealed record MonitorExportFilter(string? System, string? Search);
public sealed record MonitorExport(string Format, string Content);
public sealed record ClientStatusSnapshot(
    bool SignalRConnected,
    string ServerUrl);

public sealed record ComponentDiagnosticsSnapshot(
    bool CommandStationInitialized,
    string? InitializationError,
    string? StartupLog);
/// <summary>
/// A default parameter value must be a compile-time constant, so AccessoryStates.Unknown is a
/// constant. A request without currentState, locked, inverted, name or feedbackInputs gets Unknown,
/// false, false, null and null. AccessoryDto, by contrast, makes FeedbackInputs non-nullable.
/// </summary>
public sealed record AccessoryRequest(
    string Address,
    string AccessoryType,
    int PositionCount,
    string CurrentState = AccessoryStates.Unknown,
    bool Locked = false,
    bool Inverted = false,
    string? Name = null,
    IReadOnlyList<bool>? FeedbackInputs = null);

public sealed record AccessoryDto(
    Guid Id,
    string Address,
    string AccessoryType,
    int PositionCount,
    string CurrentState,
    bool Locked,
    bool Inverted,
    string? Name,
    IReadOnlyList<bool> FeedbackInputs);

public sealed record AccessoryCatalogDto(
    string AccessoryType,
    string PositionKind,
    int MinimumPositionCount,
    int MaximumPositionCount);

/// <summary>
/// Accessories arrive as a single AccessoriesJson string, while AccessoryRouteDto returns them as a
/// list of AccessoryRouteDefinitionItem. Priority and Kind are optional here but non-nullable in
/// the DTO.
/// </summary>
public sealed record AccessoryRouteRequest(
    string Name,
    string Command,
    string? RouteCode = null,
    int? Priority = null,
    string? AccessoriesJson = null,
    string? Kind = null);

public sealed record AccessoryRouteDto(
    Guid Id,
    string Name,
    string Command,
    string? RouteCode,
    int Priority,
    IReadOnlyList<AccessoryRouteDefinitionItem> Accessories,
    string Kind);

public sealed record AccessoryControlSnapshot(
    Guid SessionId,
    long Version,
    DateTimeOffset Time,
    IReadOnlyList<AccessoryRuntimeUpdate> Accessories);

public sealed record AccessoryRuntimeUpdate(
    string Key,
    string CurrentState,
    IReadOnlyList<bool> FeedbackInputs,
    bool Locked,
    string? Error = null);

/// <summary>
/// Each command repeats the accessory's type, position count, locked flag and inverted flag
/// alongside RequestedState.
/// </summary>
public sealed record AccessoryCommandRequest(
    string Key,
    string? ClientCommandId,
    DateTimeOffset CreatedAt,
    string Address,
    string AccessoryType,
    int PositionCount,
    string RequestedState,
    bool Locked,
    bool Inverted);

public sealed record AccessoryRouteExecutionRequest(Guid RouteId);

/// <summary>
/// CompletedAt is nullable while StartedAt is not. The record is also registered as an array.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid Id,
    Guid RouteId,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string Status,
    string Message);

/// <summary>
/// PowerOff and DecoderError default to false when absent. SimulatorAccessoryFailure carries the
/// same two flags without any state.
/// </summary>
public sealed record SimulatorAccessoryState(
    Guid SessionId,
    Guid AccessoryId,
    string CurrentState,
    IReadOnlyList<bool> FeedbackInputs,
    bool Locked,
    bool PowerOff = false,
    bool DecoderError = false);

public sealed record SimulatorAccessoryFailure(Guid SessionId, Guid AccessoryId, bool PowerOff, bool DecoderError);
/// <summary>
/// DefinitionJson and SnapshotJson are JSON held as strings inside the JSON body, so they arrive
/// escaped and need a second parse.
/// </summary>
public sealed record TrackPanelDrawingDto(Guid Id, Guid TrackPanelId, Guid SetupId, string DrawingId, Guid? PreservedDrawingId, int Version, string DefinitionJson, string SnapshotJson);
/// <summary>
/// SetupId is nullable in the save request but required in TrackPanelDrawingDto.
/// </summary>
public sealed record SaveTrackPanelRequest(Guid TrackPanelId, Guid? SetupId, string DrawingId, int Version, bool ReplaceExisting, string DefinitionJson, string SnapshotJson);
/// <summary>
/// SerialPort is the only nullable connection member, while Host, Port and BaudRate are always
/// present.
/// </summary>
public sealed record DigitalSystemRequest(string Kind, string Name, string ConfigurationKind, string Host, int Port, string? SerialPort, int BaudRate);
public sealed record TurnoutCommandIntervalRequest(int TurnoutCommandIntervalInMilliseconds);
public sealed record DigitalSystemEnabledRequest(bool Enabled);
public sealed record DigitalSystemDto(Guid Id, string Kind, string Name, bool Enabled, string ConfigurationKind, string Host, int Port, string? SerialPort, int BaudRate, bool IsOpen, string CurrentState, string? Error);
public sealed record SetupDigitalSystemRequest(Guid DigitalSystemId, int SortOrder);
public sealed record SetupDigitalSystemDto(Guid DigitalSystemId, string Kind, string Name, string ConfigurationKind, string Host, int Port, string? SerialPort, int BaudRate, int SortOrder);
/// <summary>
/// ControlProjectId, ReadBackProjectId and DecoderId default to null when omitted, while the three
/// int fields are required.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(
    Guid DigitalSystemId,
    int ControlAddress,
    int ControllerIndex,
    int ReadBackAddress,
    Guid? ControlProjectId = null,
    Guid? ReadBackProjectId = null,
    Guid? DecoderId = null);

public sealed record LocomotiveDigitalBindingDto(
    Guid Id,
    Guid DigitalSystemId,
    int ControlAddress,
    int ControllerIndex,
    int ReadBackAddress,
    Guid? ControlProjectId,
    Guid? ReadBackProjectId,
    Guid? DecoderId);

public sealed record AccessoryDigitalBindingRequest(Guid DigitalSystemId, int ControlAddress);
public sealed record AccessoryDigitalBindingDto(Guid Id, Guid DigitalSystemId, int ControlAddress);

/// <summary>
/// Shares Locked, IsOpen, PowerOff, VerificationFailed and CommunicationLost with
/// FeedbackControlSnapshot, and adds CurrentState and Error where the snapshot instead has a long
/// LastSequence.
/// </summary>
public sealed record DigitalSystemRuntimeState(
    bool Locked,
    bool IsOpen,
    bool PowerOff,
    bool VerificationFailed,
    bool CommunicationLost,
    string CurrentState,
    string? Error);

/// <summary>
/// Intensity defaults to null, so a command can be sent without it.
/// </summary>
public sealed record DigitalSystemCommandRequest(string CommandKind, int? Intensity = null);

public sealed record FeedbackControlSnapshot(
    bool Locked,
    bool IsOpen,
    bool PowerOff,
    bool VerificationFailed,
    bool CommunicationLost,
    long LastSequence);
public sealed record DigitalSystemConnectionTestDto(bool Success, string? Error);
public sealed record RollingStockImportPreviewRequest(string FileId, int FileVersion, bool ReplaceExisting);
public sealed record RollingStockImportPreviewDto(RollingStockImportResultDto Result);
public sealed record RollingStockImportApplyRequest(string FileId, int FileVersion, bool ReplaceExisting);
/// <summary>
/// Missing, UnresolvedTokens and StructuredErrors are separate string lists, so each kind of
/// problem is reported on its own.
/// </summary>
public sealed record RollingStockImportResultDto(Guid ImportId, Guid LocomotiveId, int ItemsImported, int DuplicatesReplaced, IReadOnlyList<string> Missing, IReadOnlyList<string> UnresolvedTokens, IReadOnlyList<string> StructuredErrors);
public sealed record RollingStockTransferDefinitionRequest(string Name, string Format, int FormatVersion, bool Enabled, string Direction, IReadOnlyList<RollingStockTransferFieldDto> Fields);
public sealed record RollingStockTransferDefinitionDto(Guid Id, string Name, string Format, int FormatVersion, bool Enabled, string Direction, IReadOnlyList<RollingStockTransferFieldDto> Fields);
public sealed record RollingStockTransferFieldDto(string Token, string? Value);
public sealed record RollingStockFileInspectionDto(string Format, int FormatVersion);
public sealed record RollingStockFilePreviewRequest(Guid DefinitionId, Guid LocomotiveId, long Version, string? PayloadText);
/// <summary>
/// WillApply and Skipped are string arrays, while the other lists are IReadOnlyList. PreviewToken
/// comes with an ExpiresAt time.
/// </summary>
public sealed record RollingStockFilePreviewDto(string PreviewToken, DateTimeOffset ExpiresAt, int TokenCount, IReadOnlyList<string> UnresolvedTokens, string[] WillApply, string[] Skipped, IReadOnlyList<string> StructuredErrors);
/// <summary>
/// Repeats the DefinitionId, LocomotiveId and long Version of RollingStockFilePreviewRequest, and
/// carries the PreviewToken string that RollingStockFilePreviewDto returns in place of PayloadText.
/// </summary>
public sealed record RollingStockFileApplyRequest(Guid DefinitionId, Guid LocomotiveId, long Version, string PreviewToken);
