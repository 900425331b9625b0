/*
 * Immutable record of a server component's runtime diagnostics: identity, status, host and
 * platform details, process metrics, start time, uptime and active setup.
 */
namespace PelroVik.Contracts;

/// <summary>
/// Uptime is held as its own value beside StartedAtUtc, and record equality compares every field,
/// so two snapshots match only if all values agree.
/// </summary>
public sealed record ServerComponentDiagnostics(
    string Name,
    string? Version,
    string Status,
    string? DatabaseStatus,
    string? Hostname,
    string? Framework,
    string? OperatingSystem,
    string? RuntimeIdentifier,
    string? OsArchitecture,
    string? ProcessArchitecture,
    int ProcessorCount,
    long WorkingSetBytes,
    int ProcessId,
    DateTimeOffset StartedAtUtc,
    TimeSpan Uptime,
    Guid RuntimeId,
    long ActiveSetupRevision,
    string? ActiveSetupName
);
