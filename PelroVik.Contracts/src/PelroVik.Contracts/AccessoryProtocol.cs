/*
 * Defines the accessory and accessory-route records that pass between client and server. Request
 * records carry the editable fields. The matching DTOs add a Guid identity, timestamps,
 * track-panel links and an optional runtime state from a digital system. The control snapshot
 * groups accessories, routes and digital systems with the automatic-command gate and the last
 * automatic command and route execution. Commands and route executions name their target state as
 * a plain string, and the simulator records report a sampled state or a failure message per
 * accessory.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Both address fields are nullable, so an accessory can be sent with neither a binary nor an
/// output address, and each action duration may be null whatever its action type.
/// </summary>
public sealed record AccessoryRequest(
    string Name,
    string? DccBinaryAddress,
    int? DccOutputAddress,
    string ControlMode,
    string OffActionType,
    decimal? OffActionDuration,
    string OnActionType,
    decimal? OnActionDuration);

public sealed record AccessoryDto(
    Guid Id,
    string RouteType,
    string Name,
    string? DccBinaryAddress,
    int? DccOutputAddress,
    string ControlMode,
    string OffActionType,
    decimal? OffActionDuration,
    string OnActionType,
    decimal? OnActionDuration,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    TrackPanelElementLinkDto[] TrackPanelLinks,
    DigitalSystemRuntimeState? DigitalState);

public sealed record AccessoryCatalogDto(
    Guid Id,
    string RouteType,
    string Name,
    bool IsRoute,
    TrackPanelElementLinkDto[] TrackPanelLinks,
    DigitalSystemRuntimeState? DigitalState);

public sealed record AccessoryRouteRequest(
    string Name,
    AccessoryRouteAssignmentRequest[] Assignments,
    int? AccessoryTurnoutHoldMilliseconds);

public sealed record AccessoryRouteDto(
    Guid Id,
    string RouteType,
    string Name,
    AccessoryRouteAssignmentDto[] Assignments,
    int? AccessoryTurnoutHoldMilliseconds,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    TrackPanelElementLinkDto[] TrackPanelLinks,
    DigitalSystemRuntimeState? DigitalState);

/// <summary>
/// AutomaticAccessoriesBlockedReason is nullable and travels next to the
/// AutomaticAccessoriesAllowed flag, so a consumer reads the flag first and the reason only when
/// one is present.
/// </summary>
public sealed record AccessoryControlSnapshot(
    AccessoryDto[] Accessories,
    AccessoryRouteDto[] Routes,
    bool AutomaticAccessoriesAllowed,
    string? AutomaticAccessoriesBlockedReason,
    AccessoryRuntimeUpdate? LastAutomaticCommand,
    AccessoryRouteExecution? LastRouteExecution,
    DigitalSystemRuntimeState[] DigitalSystems);

public sealed record AccessoryRuntimeUpdate(
    Guid AccessoryId,
    string State,
    DateTime? LastCommandAtUtc,
    string? AutomaticBlockReason);

public sealed record AccessoryCommandRequest(string State);

public sealed record AccessoryRouteExecutionRequest(
    Guid RouteId,
    string State,
    bool UseDelay);

/// <summary>
/// CompletedAtUtc and FailureDetail are nullable, so the same record can describe a run that has
/// only started as well as a finished one.
/// </summary>
public sealed record AccessoryRouteExecution(
    Guid RouteId,
    string State,
    int? DelayMilliseconds,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    bool Succeeded,
    string? FailureDetail);

public sealed record SimulatorAccessoryState(
    Guid AccessoryId,
    string State,
    DateTime SampledAtUtc);

public sealed record SimulatorAccessoryFailure(
    Guid AccessoryId,
    string Message,
    DateTime SampledAtUtc);
