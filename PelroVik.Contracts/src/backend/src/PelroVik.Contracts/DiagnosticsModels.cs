/*
 * Diagnostic records for monitoring. They cover a host's service and update status, its traffic
 * totals and performance metrics. MonitorClientDiagnostics packs those two snapshots with network
 * events for the client side.
 */
namespace PelroVik.Contracts;

public sealed record ClientStatusSnapshot(
    bool BackgroundServiceInstalled,
    bool BackgroundServiceRunning,
    bool IsAutorun,
    Guid MasterInstallationId,
    DateTimeOffset? LastSuccessfulUpdateUtc,
    string? LastUpdateError);

public sealed record ComponentDiagnosticsSnapshot(
    DateTimeOffset StartupTimeUtc,
    long TotalBytesReceived,
    long TotalBytesSent,
    IReadOnlyList<ComponentPerformanceMetric> Performance,
    string? DataDirectory = null);

public sealed record MonitorClientDiagnostics(
    DateTimeOffset GeneratedAtUtc,
    ClientStatusSnapshot Status,
    ComponentDiagnosticsSnapshot Client,
    IReadOnlyList<NetworkCommunicationEvent> NetworkEvents);
