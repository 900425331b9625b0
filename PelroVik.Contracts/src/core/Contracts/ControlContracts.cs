namespace PelroVik.Contracts;

///説明:
/// * Real-time snapshot of control-station operational state.
/// * Sent through control WebSocket channel.
public sealed record ControlSnapshot(DateTimeOffset TimestampUtc, string CentralMode, string EmergencyState, int ChannelNumber, IReadOnlyList<ConnectedControllerDtoApi.ConnectedControllerDto> ConnectedControllers, IReadOnlyList<LocomotiveControlSnapshot> Locomotives, IReadOnlyList<string> Endpoints, IReadOnlyList<string> Diagnostics);

///説明:
/// * Individual state change for a locomotive.
/// * Sent on WebSocket control for efficient synchronization.
public sealed record LocomotiveRuntimeUpdate(DateTimeOffset TimestampUtc, Guid ItemId, int Speed, bool Direction, bool[] FunctionStates);

///説明:
/// * Payload for a locomotive command (speed, direction, function).
/// * Used in drive controller (REST or MQTT).
public sealed record ControlCommandRequest(Guid ItemId, string Command, int? Speed, bool? Direction, int? Function, bool? Enabled);

///説明:
/// * Result of applying a control command.
/// * Returned by REST command endpoints.
public sealed record ControlCommandResult(bool Applied, string Detail);

///説明:
/// * State shared by the Android and Windows drive screens.
/// * Keeps both clients using the same frame model and typed field inventory.
public sealed record ThrottleWorkspaceData(
    DateTimeOffset TimestampUtc,
    SimulatorExternalState Simulator,
    IReadOnlyList<string> Diagnostics);

///説明:
/// * Local simulator snapshot shown by Android and Windows clients.
/// * Keeps frame IDs together with decoded fields.
public sealed record SimulatorExternalState(
    long SyntheticCycle,
    bool StreamActive,
    bool Connected,
    bool CollectorConnected,
    string DspAssessment,
    int ControllerCount,
    Guid ControllerId,
    string ControllerName,
    string ControllerBaseName,
    string PlatformCommandProfile,
    string PlatformCommandVariant,
    string? PlatformCommandState,
    bool InputDigitalPower,
    bool InputQSRBreakerEnabled,
    bool InputLSIBreakerEnabled,
    bool OutputDigitalPower,
    bool OutputQSRBreakerEnabled,
    bool OutputLSIBreakerEnabled,
    bool FeedbackModuleConnected,
    bool FeedbackOccupancyActive,
    bool FeedbackTransferDone,
    bool FeedbackQSROperationEnabled,
    bool FeedbackLSIOperationEnabled,
    string FeedbackFirmwareVersion,
    string FeedbackTestData,
    long FeedbackBusCurrentMicroamps,
    int FeedbackTransferProgressBytes,
    int FeedbackTransferLength,
    string FeedbackTransferCrc,
    int StandardChecksumErrors,
    int LocomotiveBitErrors,
    string? Error);

/// <summary>
/// Record equality compares list members by reference. Two snapshots holding equal but separate
/// lists are therefore not equal, and the same holds for the other records here.
/// </summary>
public sealed record MonitorSnapshot(DateTimeOffset TimestampUtc, IReadOnlyList<ControlEndpointDescriptor> Endpoints, string MqttStatus, string TelemetryClientStatus, IReadOnlyList<string> RecentEvents, IReadOnlyList<string> Diagnostics);
/// <summary>
/// Equality covers every member, including Id, so exports that differ only in Id are distinct.
/// </summary>
public sealed record MonitorExport(Guid Id, DateTimeOffset TimestampUtc, string Kind, string Path, long Size);
/// <summary>
/// All members are set at construction and are init-only afterwards. The lists passed in stay
/// shared with the caller, who can still change them if they are mutable.
/// </summary>
public sealed record ClientStatusSnapshot(Guid ClientId, string ClientType, DateTimeOffset TimestampUtc, DateTimeOffset ReceivedAtUtc, IReadOnlyList<ClientStatusLinkDto> Links, IReadOnlyList<ComponentDiagnosticsSnapshot> Components, IReadOnlyList<string> Diagnostics);
///説明:
/// * Software component self-diagnostic snapshot.
/// * Comparable between labrack, Windows, Android and other equipment.
public sealed record ComponentDiagnosticsSnapshot(
    DateTimeOffset TimestampUtc,
    ProcessDiagnosticsSnapshot Process,
    RuntimeDiagnosticsSnapshot Runtime,
    DiskDiagnosticsSnapshot Disk,
    CommunicationDiagnosticsSnapshot Communication,
    BackgroundWorkDiagnosticsSnapshot BackgroundWork);
