/*
 * Reports the live state of a digital system: its stored configuration, connection progress,
 * hardware and module identity, four health states and the feedback modules attached to it. A
 * connection test returns a smaller result made of an Ok flag, a message, two identifiers and the
 * rail bus health.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Identity fields are nullable, and ModuleSerialSource and ModuleHardwareKeySource sit beside the
/// values they describe.
/// </summary>
public sealed record DigitalSystemRuntimeState(
    Guid DigitalSystemId,
    bool HardwareCapable,
    bool ConfigurationChanged,
    string? Name,
    int? LanPort,
    string? ClientKey,
    bool RequiresRsps,
    int CommandTimeoutMilliseconds,
    int HeartbeatTimeoutMilliseconds,
    int ConnectionTimeoutMilliseconds,
    bool Enabled,
    bool Selected,
    bool Configured,
    bool Connected,
    string ConnectionPhase,
    string? HardwareIdentifier,
    string? FirmwareVersion,
    string? HardwareVersion,
    string? ModuleSerial,
    string? ModuleSerialSource,
    string? ModuleHardwareKey,
    string? ModuleHardwareKeySource,
    string? ClientStatus,
    DateTimeOffset? LastConnectedAt,
    string? ConnectionError,
    DigitalSystemHealthState CommunicationState,
    DigitalSystemHealthState RailBusState,
    DigitalSystemHealthState FeedbackState,
    DigitalSystemHealthState ClientState,
    IReadOnlyList<FeedbackControlSnapshot> FeedbackModules,
    DateTimeOffset Timestamp);

public sealed record DigitalSystemCommandRequest(Guid DigitalSystemId);

/// <summary>
/// RailBusState lets a test report rail bus health next to the Ok flag.
/// </summary>
public sealed record DigitalSystemConnectionTestDto(
    bool Ok,
    string Message,
    string? HardwareIdentifier,
    string? ModuleSerial,
    DigitalSystemHealthState RailBusState);
