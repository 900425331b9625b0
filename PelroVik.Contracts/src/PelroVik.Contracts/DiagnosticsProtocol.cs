/*
 * Snapshot records that report each connected client's connect and last-poll times and each
 * component's availability, health and version details.
 */
namespace PelroVik.Contracts;

public sealed record ClientStatusSnapshot(
    Guid SessionId,
    string DisplayName,
    DateTime ConnectedAtUtc,
    DateTime LastPollUtc);

public sealed record ComponentDiagnosticsSnapshot(
    string ComponentName,
    string Kind,
    bool IsAvailable,
    string HealthDetail,
    string? VersionDetail,
    string? Source,
    DateTime CapturedAtUtc);
