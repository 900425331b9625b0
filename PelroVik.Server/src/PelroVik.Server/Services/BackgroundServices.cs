/*
 * Four hosted services share the server's startup and runtime state. The database initializer runs
 * the embedded migrations, seeds default content, restores the active setup and sponsoring, and
 * only then marks the migration state as applied. The routing service polls every 200 ms and
 * reloads only when the setup or content revision changes. On reload it hands the digital-system
 * runtime the adapter of the single enabled track-power system, or null. The tick service drives
 * that runtime every 20 ms, and the broadcast service forwards its state notifications to the
 * monitoring hub.
 */
using PelroVik.Application;
using PelroVik.Infrastructure.MariaDb;
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;
using PelroVik.Server.Sponsoring;
using MySqlConnector;

namespace PelroVik.Server.Services;

public sealed class DatabaseInitializationService(
    MariaDbConnectionFactory factory,
    MigrationRunner runner,
    MigrationState state,
    TimeProvider timeProvider,
    ActiveSetupService activeSetup,
    SponsoringService sponsoring,
    ILogger<DatabaseInitializationService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during shutdown ends the method silently; any other failure is only logged,
        // so the method returns without retrying.
        try
        {
            logger.LogInformation("Initializing MariaDB and applying migrations");
            await using var session = new MariaDbMigrationSession(factory, timeProvider);
            await runner.RunAsync(
                session,
                await SqlMigration.LoadEmbeddedAsync(stoppingToken),
                stoppingToken);
            await session.InitializeDefaultContentAsync(stoppingToken);
            await activeSetup.RestoreAsync(stoppingToken);
            await sponsoring.RestoreAsync(stoppingToken);
            // This runs only after every earlier step succeeds, so a failure at any step leaves
            // the migration state unmarked.
            state.MarkApplied();
            logger.LogInformation("MariaDB migrations ready");
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The MySQL error number is logged only for MySqlException and is null for other
            // exception types.
            logger.LogError(
                "Database initialization failed ({ErrorType}, database error {ErrorNumber}); restart after resolving the cause. Readiness is unavailable",
                ex.GetType().Name, (ex as MySqlException)?.Number);
        }
    }
}

public sealed class DigitalSystemRoutingService(
    IActiveSetupContext active, ContentMutation mutations,
    IDigitalSystemRepository systems, DigitalSystemRuntimeRegistry runtime,
    ILogger<DigitalSystemRoutingService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Starting both revisions at -1 makes the first initialized pass reload, unless a revision
        // is itself -1.
        long setupRevision = -1, mutationRevision = -1;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        do
        {
            // In a do-while loop, continue jumps to the loop condition, so the loop waits for the
            // next 200 ms tick rather than spinning.
            if (!active.IsInitialized) continue;
            var snapshot = active.Snapshot;
            var mutation = mutations.Revision;
            if (setupRevision == snapshot.Revision && mutationRevision == mutation) continue;
            try
            {
                Guid? adapter = null;
                if (snapshot.Setup is { } setup)
                {
                    var assignments = await systems.ListSetupSystemsAsync(setup.Setup.Id, stoppingToken);
                    // SingleOrDefault throws if two enabled systems both hold the TrackPower role,
                    // and that exception reaches the catch below.
                    adapter = assignments.SingleOrDefault(assignment => assignment.DigitalSystem.Enabled
                        && assignment.Roles.HasFlag(Domain.DigitalSystemRole.TrackPower))?.DigitalSystem.AdapterId;
                }
                // The adapter is null when no setup is active or no enabled system holds the
                // TrackPower role.
                runtime.Configure(adapter);
                setupRevision = snapshot.Revision;
                mutationRevision = mutation;
            }
            catch (Exception ex) when(!stoppingToken.IsCancellationRequested)
            {
                // The stored revisions stay unchanged, so the reload is attempted again on the
                // next tick.
                logger.LogWarning("Digital-system routing reload failed ({ErrorType})", ex.GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

public sealed class DigitalSystemTickService(
    DigitalSystemRuntimeRegistry runtime, AdapterRuntimeRegistry adapters, TimeProvider clock) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timer runs on the injected TimeProvider, and each tick passes the runtime a fresh
        // adapter snapshot.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20), clock);
        while (await timer.WaitForNextTickAsync(stoppingToken)) runtime.Tick(adapters.Snapshot());
    }
}

public sealed class DigitalSystemBroadcastService(
    DigitalSystemRuntimeRegistry runtime, MonitoredControlBroadcast hub,
    ILogger<DigitalSystemBroadcastService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop ends when the notification channel completes or stoppingToken is cancelled.
        await foreach (var state in runtime.Notifications.Reader.ReadAllAsync(stoppingToken))
        {
            // Catching errors per notification keeps one failed broadcast from ending the loop.
            try { await hub.DigitalSystemStateChanged(state); }
            catch (Exception ex) when(!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("Digital-system broadcast failed ({ErrorType})", ex.GetType().Name);
            }
        }
    }
}
