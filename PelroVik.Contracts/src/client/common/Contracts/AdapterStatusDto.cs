/*
 * Immutable positional records form a status snapshot: SystemStatus gathers server and database
 * status with a list of AdapterStatus entries, each of which may carry an AdapterHardwareStatus.
 */
namespace PelroVik.Contracts;

public sealed record AdapterHardwareStatus(
    bool Available,
    string State,
    string Endpoint,
    string ProtocolVersion,
    string ApplicationVersion,
    string HardwareVersion,
    DateTimeOffset ObservedAtUtc,
    string? Reason = null);

/// <summary>
/// Reason is nullable but must still be passed positionally; only Hardware can be omitted, and it
/// then stays null.
/// </summary>
public sealed record AdapterStatus(
    Guid AdapterId,
    string AdapterType,
    string AdapterVersion,
    uint ProtocolVersion,
    string Hostname,
    string DisplayName,
    string Status,
    AdapterCapabilities Capabilities,
    DateTimeOffset ConnectedAtUtc,
    DateTimeOffset? LastHeartbeatUtc,
    string? Reason,
    AdapterHardwareStatus? Hardware = null);

/// <summary>
/// Callers may omit the last three arguments, which leaves ActiveSetup null, RuntimeId at the
/// default Guid and ActiveSetupRevision at 0.
/// </summary>
public sealed record SystemStatus(
    ServerStatus Server,
    DatabaseStatus Database,
    IReadOnlyList<AdapterStatus> Adapters,
    SetupDto? ActiveSetup = null,
    Guid RuntimeId = default,
    long ActiveSetupRevision = 0);
