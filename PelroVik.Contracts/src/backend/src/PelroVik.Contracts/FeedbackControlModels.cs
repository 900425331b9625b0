/*
 * Contracts for accessories, routes, track panel saves and digital command systems, covering
 * configuration, runtime state and commands. Request records pair with DTOs that add ids and
 * names, as DigitalSystemRequest does with DigitalSystemDto, and the binding records pair the same
 * way. FeedbackControlSnapshot gathers accessories, routes, both kinds of bindings and systems
 * into one response.
 */
namespace PelroVik.Contracts;

/// <summary>
/// InvertLogic defaults to false and States to null. AccessoryDto, by contrast, always returns a
/// non-null States list next to a nullable current State.
/// </summary>
public sealed record AccessoryRequest(
    string Name,
    AccessoryKind Kind,
    AccessoryCommandMode CommandMode,
    bool InvertLogic = false,
    IReadOnlyList<string>? States = null);

public sealed record AccessoryDto(
    Guid Id,
    string Name,
    AccessoryKind Kind,
    AccessoryCommandMode CommandMode,
    bool InvertLogic,
    string? State,
    IReadOnlyList<string> States);

/// <summary>
/// Steps carry no Id or Sequence, unlike AccessoryRouteStepDto, which has both.
/// </summary>
public sealed record AccessoryRouteRequest(
    string Name,
    bool AutoEnd,
    IReadOnlyList<AccessoryRouteStepRequest> Steps);

public sealed record AccessoryRouteStepRequest(Guid AccessoryId, string TargetState);

public sealed record AccessoryRouteDto(
    Guid Id,
    string Name,
    bool AutoEnd,
    IReadOnlyList<AccessoryRouteStepDto> Steps);

public sealed record AccessoryRouteStepDto(
    Guid Id,
    Guid AccessoryId,
    string TargetState,
    int Sequence);

public sealed record AccessoryControlSnapshot(
    IReadOnlyList<AccessoryDto> Accessories,
    IReadOnlyList<AccessoryRouteDto> Routes);

public sealed record AccessoryRuntimeUpdate(Guid AccessoryId, string State, ControlInputSource Source);

/// <summary>
/// TargetState and Command are both nullable, so the contract itself requires neither. Source
/// defaults to LocalKeyboard, as in ControlCommandRequest.
/// </summary>
public sealed record AccessoryCommandRequest(
    string? TargetState,
    AccessoryCommand? Command,
    ControlInputSource Source = ControlInputSource.LocalKeyboard);

public sealed record AccessoryRouteExecutionRequest(Guid RouteId);

public sealed record AccessoryRouteRuntimeState(Guid RouteId, Guid ExecutionId, string Status);

public sealed record AccessoryRouteExecution(AccessoryRouteRuntimeState Runtime, string? Message);

public sealed record SimulatorAccessoryState(Guid AccessoryId, string State);

public sealed record SimulatorAccessoryFailure(Guid AccessoryId, string? State, bool ForbiddenMovement);

/// <summary>
/// Elements is an opaque string. SaveTrackPanelRequest sends the same string plus plan ids, element
/// requests and a track path, each defaulting to null.
/// </summary>
public sealed record TrackPanelDrawingDto(string Elements);

public sealed record SaveTrackPanelRequest(
    string Elements,
    IReadOnlyList<Guid>? TrackPlanIds = null,
    IReadOnlyList<TrackElementRequest>? TrackElements = null,
    string? TrackPath = null);

/// <summary>
/// Timings use different widths: ReconnectIntervalMilliseconds and each interval's Milliseconds are
/// longs, while CommandLockoutMilliseconds is an int. SetupIds and TurnoutCommandIntervals are
/// declared non-nullable lists.
/// </summary>
public sealed record DigitalSystemRequest(
    string Name,
    DigitalSystemKind Kind,
    string ConnectionTarget,
    long ReconnectIntervalMilliseconds,
    TrackPowerControlMode TrackPowerMode,
    bool ControlsLocomotives,
    bool ControlsAccessories,
    IReadOnlyList<Guid> SetupIds,
    IReadOnlyList<TurnoutCommandIntervalRequest> TurnoutCommandIntervals,
    int CommandLockoutMilliseconds);

public sealed record TurnoutCommandIntervalRequest(Guid AccessoryId, long Milliseconds);

public sealed record DigitalSystemEnabledRequest(bool Enabled);

/// <summary>
/// Echoes every DigitalSystemRequest field, adds Id, owner and Enabled, and reuses
/// TurnoutCommandIntervalRequest for the interval list.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id,
    Guid OwnerUserId,
    string OwnerUsername,
    string Name,
    DigitalSystemKind Kind,
    bool Enabled,
    string ConnectionTarget,
    long ReconnectIntervalMilliseconds,
    TrackPowerControlMode TrackPowerMode,
    bool ControlsLocomotives,
    bool ControlsAccessories,
    IReadOnlyList<Guid> SetupIds,
    IReadOnlyList<TurnoutCommandIntervalRequest> TurnoutCommandIntervals,
    int CommandLockoutMilliseconds);

/// <summary>
/// RequiredOnState defaults to 1; Priority has no default.
/// </summary>
public sealed record SetupDigitalSystemRequest(Guid DigitalSystemId, int Priority, int RequiredOnState = 1);

public sealed record SetupDigitalSystemDto(
    Guid DigitalSystemId,
    string Name,
    bool Enabled,
    int Priority,
    int RequiredOnState);

public sealed record LocomotiveDigitalBindingRequest(
    Guid DigitalSystemId,
    short DccAddress,
    SpeedStepMode SpeedStepMode,
    int? MaximumSpeedKilometersPerHour);

public sealed record LocomotiveDigitalBindingDto(
    Guid DigitalSystemId,
    string DigitalSystemName,
    short DccAddress,
    SpeedStepMode SpeedStepMode,
    int? MaximumSpeedKilometersPerHour);

/// <summary>
/// TurnoutAddress and SignalAddress are separately optional shorts, so a binding may set either,
/// both or neither.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    Guid DigitalSystemId,
    short? TurnoutAddress,
    short? SignalAddress,
    int OnDurationMilliseconds,
    int OffDurationMilliseconds,
    bool InvertLogic);

public sealed record AccessoryDigitalBindingDto(
    Guid DigitalSystemId,
    string DigitalSystemName,
    short? TurnoutAddress,
    short? SignalAddress,
    int OnDurationMilliseconds,
    int OffDurationMilliseconds,
    bool InvertLogic);

/// <summary>
/// Reports the Controls flags and the CanControl flags as separate fields, next to connection,
/// track power and an optional last error with its time.
/// </summary>
public sealed record DigitalSystemRuntimeState(
    Guid DigitalSystemId,
    string Name,
    DigitalSystemKind Kind,
    bool Enabled,
    bool IsConnected,
    TrackPowerState TrackPower,
    bool ControlsLocomotives,
    bool ControlsAccessories,
    bool CanControlLocomotives,
    bool CanControlAccessories,
    IReadOnlyList<Guid> SetupIds,
    DateTimeOffset UpdatedAtUtc,
    string? LastError,
    DateTimeOffset? LastErrorAtUtc);

/// <summary>
/// One shape serves every DigitalCommandKind. Target ids, cab, speed, step mode, direction and
/// function number default to null, while FunctionActive is a plain bool defaulting to false.
/// </summary>
public sealed record DigitalSystemCommandRequest(
    Guid DigitalSystemId,
    DigitalCommandKind Kind,
    Guid? LocomotiveId = null,
    Guid? AccessoryId = null,
    LocomotiveCab? Cab = null,
    int? Speed = null,
    SpeedStepMode? SpeedStepMode = null,
    LocomotiveDirection? Direction = null,
    int? FunctionNumber = null,
    bool FunctionActive = false);

public sealed record FeedbackControlSnapshot(
    IReadOnlyList<AccessoryDto> Accessories,
    IReadOnlyList<AccessoryRouteDto> Routes,
    IReadOnlyList<LocomotiveDigitalBindingDto> LocomotiveBindings,
    IReadOnlyList<AccessoryDigitalBindingDto> AccessoryBindings,
    IReadOnlyList<DigitalSystemDto> DigitalSystems);

public sealed record DigitalSystemConnectionTestDto(bool IsConnected, string Message);
