/*
 * Three hosted loops drive locomotive control around a shared LocomotiveRuntimeRegistry.
 * ControlContentService checks every 200 ms whether the active setup or content revision has
 * moved. When one has, it rebuilds the locomotive roster with functions and bindings and hands it
 * to the registry through Configure. ControlTickService advances the registry every 10 ms using
 * the current adapter snapshot. ControlBroadcastService drains the registry's notification channel
 * and forwards snapshots, state updates and availability changes through the monitored hub.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Domain;
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PelroVik.Server.Services;

public sealed class ControlContentService(
    IActiveSetupContext active,
    ContentMutation mutations,
    IRollingStockRepository repository,
    IDigitalSystemRepository systems,
    LocomotiveRuntimeRegistry runtime,
    ILogger<ControlContentService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both revisions start at -1 to mark that nothing has been loaded yet; they change only
        // after Configure succeeds, so a failed or discarded reload is tried again on a later
        // tick.
        long setupRevision = -1;
        long contentRevision = -1;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        // Because this is a do-while, each continue jumps to the timer wait instead of skipping
        // it, so an uninitialized or unchanged setup just waits for the next 200 ms tick.
        do
        {
            if (!active.IsInitialized) continue;
            var snapshot = active.Snapshot;
            var currentMutation = mutations.Revision;
            if (setupRevision == snapshot.Revision && contentRevision == currentMutation) continue;
            try
            {
                await mutations.ReadConsistentAsync(async () =>
                {
                    // The revisions are checked once on entry and again before Configure; if
                    // either moved meanwhile, the roster built so far is dropped by returning
                    // false and the recorded revisions stay as they were.
                    if (mutations.Revision != currentMutation || active.Snapshot != snapshot) return false;
                    var values = new List<ControlLocomotive>();
                    Guid? adapterId = null;
                    Guid? digitalSystemId = null;
                    var setup = snapshot.Setup;
                    if (setup is not null)
                    {
                        // SingleOrDefault throws when more than one enabled system has the
                        // LocomotiveControl role, which the catch below logs; with no such system
                        // both ids stay null and no bindings are fetched.
                        var endpoint = (await systems.ListSetupSystemsAsync(setup.Setup.Id, stoppingToken))
                            .SingleOrDefault(value => value.DigitalSystem.Enabled && value.Roles.HasFlag(DigitalSystemRole.LocomotiveControl));
                        adapterId = endpoint?.DigitalSystem.AdapterId;
                        digitalSystemId = endpoint?.DigitalSystem.Id;
                        // Pages hold 100 locomotives and the loop stops once the pages read cover
                        // Total, e.g. Total 250 reads pages 1, 2 and 3 (300 >= 250), and Total 0
                        // stops after page 1.
                        for (var page = 1; ; page++)
                        {
                            var result = await repository.ListAsync(setup.RollingStockLibrary.Id, new LocomotiveQuery(null, true, null, null, null, page, 100), stoppingToken);
                            foreach (var item in result.Items)
                            {
                                var functions = await repository.ListFunctionsAsync(item.Locomotive.Id, stoppingToken);
                                var binding = digitalSystemId is { } systemId ? await systems.GetLocomotiveBindingAsync(item.Locomotive.Id, systemId, stoppingToken) : null;
                                // Functions are ordered by SortOrder, with FunctionNumber breaking
                                // ties.
                                values.Add(new ControlLocomotive(RollingStockMapping.ToDto(item), [.. functions.Select(f => RollingStockMapping.ToDto(f)).OrderBy(f => f.Data.SortOrder).ThenBy(f => f.Data.FunctionNumber)], null, binding is null ? null : DigitalSystemEndpoints.ToDto(binding)));
                            }
                            if (page * 100 >= result.Total) break;
                        }
                    }
                    if (mutations.Revision != currentMutation || active.Snapshot != snapshot) return false;
                    runtime.Configure(ContentMapping.ToDto(snapshot), values, adapterId, digitalSystemId);
                    setupRevision = snapshot.Revision;
                    contentRevision = currentMutation;
                    return true;
                }, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                // Only the exception type is logged; the revisions stay unchanged, so the next
                // tick retries the reload.
                logger.LogWarning("Control roster reload failed ({ErrorType})", exception.GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

public sealed class ControlTickService(LocomotiveRuntimeRegistry runtime, AdapterRuntimeRegistry adapters, TimeProvider clock)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Passing the injected TimeProvider makes the 10 ms cadence follow that clock.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10), clock);
        while (await timer.WaitForNextTickAsync(stoppingToken))
            runtime.Tick(adapters.Snapshot());
    }
}

public sealed class ControlBroadcastService(
    LocomotiveRuntimeRegistry runtime,
    MonitoredControlBroadcast hub,
    ILogger<ControlBroadcastService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var notification in runtime.Notifications.Reader.ReadAllAsync(stoppingToken))
            try
            {
                if (notification.Snapshot is { } snapshot) await hub.ControlSnapshotChanged(snapshot);
                if (notification.Update is { } update)
                {
                    await hub.LocomotiveRuntimeStateChanged(update);
                    // Availability is only sent alongside an update, because it is broadcast with
                    // the same update payload.
                    if (notification.Availability) await hub.LocomotiveAvailabilityChanged(update);
                }
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter lets exceptions raised during shutdown escape the loop; any other
                // failure is logged and the next notification is still processed.
                logger.LogWarning("Control broadcast failed ({ErrorType}); clients reconcile on reconnect", exception.GetType().Name);
            }
    }
}
