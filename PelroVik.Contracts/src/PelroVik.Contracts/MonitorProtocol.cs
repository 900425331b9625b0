/*
 * Records for driving and observing a locomotive: control snapshots, runtime updates, command
 * requests and results, throttle workspace data, monitor exports and simulator state. A runtime
 * update embeds the last command result and a feedback snapshot. A command request uses its
 * CommandType string to select which of its optional fields matter.
 */
namespace PelroVik.Contracts;

public sealed record ControlSnapshot(
    Guid LocomotiveId,
    DecoderDto Decoder,
    FunctionDto[] Functions,
    ClientStatusSnapshot[] Clients,
    ComponentDiagnosticsSnapshot[] Components,
    DigitalSystemRuntimeState[] DigitalSystems);

public sealed record LocomotiveRuntimeUpdate(
    Guid LocomotiveId,
    int Speed,
    bool DirectionForward,
    bool[] FunctionStates,
    ControlCommandResult? LastCommand,
    FeedbackControlSnapshot FeedbackSnapshot);

/// <summary>
/// Speed, DirectionForward, FunctionNumber and FunctionOn are all nullable, so one record shape
/// covers each command type; the two constants name CommandType values for emergency stop and
/// resume.
/// </summary>
public sealed record ControlCommandRequest(
    string CommandType,
    int? Speed,
    bool? DirectionForward,
    int? FunctionNumber,
    bool? FunctionOn)
{
    public const string EmergencyStopCommand = "EmergencyStop";
    public const string ResumeOperationsCommand = "ResumeOperations";
}

public sealed record ControlCommandResult(
    Guid LocomotiveId,
    string CommandType,
    bool WasAccepted,
    string? Reason);

public sealed record ThrottleWorkspaceData(
    LocomotiveDto[] Locomotives,
    LocomotiveWorkspaceDeviceDto[] Devices,
    TrackPanelWorkspaceDto TrackPanel,
    Guid? ActiveSetupId);

/// <summary>
/// MonitorExport flattens the last command into a nullable name, a nullable accepted flag and a
/// nullable reason instead of nesting a ControlCommandResult.
/// </summary>
public sealed record MonitorExport(
    Guid LocomotiveId,
    DecoderDto Decoder,
    int Speed,
    bool DirectionForward,
    DecoderFunctionState[] FunctionStates,
    string? LastCommand,
    bool? LastCommandAccepted,
    string? LastCommandReason,
    DateTime ExportedAtUtc);

public sealed record SimulatorExternalState(
    Guid LocomotiveId,
    string StackName,
    string? StackVersion,
    string NativeLibraryName,
    string NativeLibraryVersion,
    int ActiveSessions,
    int QueuedCommands);
