using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelroVik.Contracts;

/// <summary>
/// This is a positional record, so arguments bind by order. Inserting or reordering a flag changes
/// every constructor call that passes these values positionally.
/// </summary>
public record AdapterCapabilities(
    bool LocomotiveControl,
    bool AccessoryControl,
    bool Feedback,
    bool TrackPower,
    uint ControlProtocolVersion,
    uint AccessoryProtocolVersion,
    uint SystemProtocolVersion,
    bool RollingStockImport,
    uint DiagnosticsProtocolVersion,
    bool EmergencyStop,
    bool Programming,
    bool RailCom,
    bool LocoNetGateway,
    bool CanFeedback);

/// <summary>
/// ActiveLocomotiveId is a non-nullable Guid, so "no locomotive" can only be expressed as some Guid
/// value. The accessory and route members use null for that instead.
/// </summary>
public record ControlSnapshot(
    LocomotiveRuntimeUpdate[] Updates,
    AccessoryRuntimeUpdate[] AccessoryUpdates,
    bool PowerOn,
    Guid ActiveLocomotiveId,
    Guid? ActiveAccessoryId,
    Guid? ExecutingRouteId);

/// <summary>
/// When omitted, Speed is 0, Forward is true, FunctionStates is null and Persist is true.
/// </summary>
public record ControlCommandRequest(
    Guid LocomotiveId,
    string Command,
    byte Speed = 0,
    bool Forward = true,
    IDictionary<string, bool>? FunctionStates = null,
    bool Persist = true);

/// <summary>
/// Record equality compares the FunctionStates dictionary by reference. Two updates with equal
/// entries but different dictionary instances are therefore not equal.
/// </summary>
public record LocomotiveRuntimeUpdate(
    Guid LocomotiveId,
    byte Speed,
    bool Forward,
    IDictionary<string, bool> FunctionStates,
    int EmergencyStopCounter = 0);

/// <summary>Runtime state for an accessory controlled by this client adapter.</summary>
public record AccessoryRuntimeUpdate(
    Guid AccessoryId,
    bool NormalPosition,
    bool? Reachable = null);

/// <summary>Request to execute an accessory primitive immediately.</summary>
public record AccessoryCommandRequest(
    Guid AccessoryId,
    int Position,
    bool Persist = true);

/// <summary>Starts execution of a saved accessory route.</summary>
public record AccessoryRouteExecutionRequest(Guid RouteId);

/// <summary>Live state of a sequential accessory route.</summary>
/// <param name="RouteFinished">True when the route was completed or cancelled.</param>
/// <param name="Success">True when every accessory completed normally.</param>
/// <param name="StepOutcomes">Parallel array of per-step statuses. The index is -1 for the initial step, 0 through Count-2 for completions, and
/// Count-1 for the final completion before RouteFinished. Only indexes 0 through Count-1 of StepCompleted are meaningful. Each entry is 0 for active, 1
/// for success, 2 for failure, or 3 for cancellation.</param>
public record AccessoryRouteExecution(
    Guid RouteId,
    Guid[] AccessoryIds,
    int StepIndex,
    bool[] StepCompleted,
    bool[] ExpectedPositions,
    bool RouteFinished,
    bool Success,
    int[]? StepOutcomes = null);

/// <summary>
/// Every payload member is optional. When the sender gives none, Source is "client".
/// </summary>
public record FeedbackControlSnapshot(
    string Source = "client",
    LocomotiveRuntimeUpdate[]? Updates = null,
    AccessoryRuntimeUpdate[]? AccessoryUpdates = null,
    bool? PowerOn = null);

public record ControlCommandResult(bool Success, string Message);

public record ThrottleWorkspaceData(ControlSnapshot Control, SystemStatus Status);

public record SimulatorExternalState(
    LocomotiveRuntimeUpdate[] Updates,
    AccessoryRuntimeUpdate[]? AccessoryUpdates = null);

/// <summary>A locomotive in badge view, with its runtime state attached.</summary>
public record MonitorSnapshot(LocomotiveDto Locomotive, LocomotiveRuntimeUpdate? State);

/// <summary>A client-correlated runtime row exported for client-side diagnostics.</summary>
public record MonitorExport(
    string Id,
    string Name,
    string HexAddress,
    int DecoderAddress,
    string DecoderAddressMode,
    int SpeedSteps,
    bool Consisted,
    MonitorSnapshot Snapshot);

/// <summary>
/// Version and ClientDiagnostics are optional and default to null.
/// </summary>
public record ClientStatusSnapshot(
    string SetupName,
    bool Connected,
    bool TrackPowerOn,
    string? AdapterName,
    IReadOnlyDictionary<string, string>? Version = null,
    ComponentDiagnosticsSnapshot? ClientDiagnostics = null)
{
    /// <summary>
    /// A null AdapterName prints as "none". Version and diagnostics are left out of this text.
    /// </summary>
    public override string ToString()
        => $"{SetupName}; Connected={Connected}; TrackPowerOn={TrackPowerOn}; Adapter={AdapterName ?? "none"}";
}

/// <summary>Client component memory and diagnostics readiness for remote status collection.</summary>
public record ComponentDiagnosticsSnapshot(
    string Component,
    int ProcessId,
    long ManagedHeapBytes,
    long WorkingSetBytes,
    int ActiveSessions,
    int InboundQueueCount,
    int OutboundQueueCount,
    int AccessoryWorkerQueueCount,
    int ActiveSessionNotSent = 0,
    int ActiveSessionBackpressureDrops = 0,
    int ActiveSessionAckTimeouts = 0,
    int ActiveSessionFeedbackErrors = 0,
    int ActiveSessionOtherSendErrors = 0)
{
    /// <summary>
    /// Byte counts print in units of 1024 × 1024 with at most one decimal, so 1,572,864 bytes
    /// prints as "1.5". The per-session error counters are not included.
    /// </summary>
    public override string ToString()
        => $"{Component}; PID={ProcessId}; Heap={ManagedHeapBytes / (1024.0 * 1024):0.#} MB; "
        + $"Working={WorkingSetBytes / (1024.0 * 1024):0.#} MB; Sessions={ActiveSessions}; "
        + $"In={InboundQueueCount}; Out={OutboundQueueCount}; Accessory={AccessoryWorkerQueueCount}";
}
