/*
 * Builds one diagnostics snapshot for the monitor view. The database readiness probe runs first.
 * Its result, combined with the initialization flag, gives the server state "ready" or "notReady".
 * Process, runtime and active-setup facts are then read against a single clock reading, and the
 * adapter and client registries add their own snapshots. A failed probe is reported as "offline"
 * rather than failing the snapshot, but cancellation still propagates.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Monitoring;

/// <summary>One view of the server process, its adapters and its connected clients.</summary>
public sealed class ComponentDiagnosticsService(
    IDatabaseReadiness database,
    ServerInitialization initialization,
    IActiveSetupContext active,
    AdapterRuntimeRegistry adapters,
    ClientStatusRegistry clients,
    TimeProvider clock)
{
    /// <summary>
    /// Read once per process, when the type is first used. Uptime is therefore measured from the
    /// real process start, not from the first snapshot.
    /// </summary>
    private static readonly DateTimeOffset StartedAtUtc = new(Process.GetCurrentProcess().StartTime.ToUniversalTime(), TimeSpan.Zero);

    public async Task<ComponentDiagnosticsSnapshot> SnapshotAsync(CancellationToken cancellationToken)
    {
        string databaseStatus;
        bool databaseReady;
        try
        {
            var readiness = await database.CheckAsync(cancellationToken);
            databaseStatus = readiness.Status;
            databaseReady = readiness.Ready;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any probe failure other than cancellation is reported as offline, so diagnostics
            // stay available while the database is down. A cancelled request still aborts the
            // snapshot.
            databaseStatus = "offline";
            databaseReady = false;
        }

        var now = clock.GetUtcNow();
        var setup = active.Snapshot;
        // The Process object is disposed when the method returns; only its working set is read
        // from it.
        using var process = Process.GetCurrentProcess();
        // The server counts as ready only when initialization has completed and the probe reports
        // ready. For example, an initialized server with an offline database is "notReady".
        var server = new ServerComponentDiagnostics(
            "PelroVik.Server",
            FoundationVersions.Application,
            initialization.IsInitialized && databaseReady ? "ready" : "notReady",
            databaseStatus,
            Environment.MachineName,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.OSDescription,
            RuntimeInformation.RuntimeIdentifier,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.ProcessorCount,
            process.WorkingSet64,
            Environment.ProcessId,
            StartedAtUtc,
            now - StartedAtUtc,
            setup.RuntimeId,
            setup.Revision,
            setup.Setup?.Setup.Metadata.Name);
        // The same "now" stamps the snapshot and computes uptime, so both agree.
        return new ComponentDiagnosticsSnapshot(now, server, adapters.Snapshot(), clients.Clients());
    }
}
