/*
 * Runs two concurrent loops that read the accessory runtime's notification channel and the route
 * runtime's notification channel and forward each item to the broadcast hub. The loops share no
 * state and stop when the stopping token cancels the channel reads.
 */
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

/// <summary>Broadcasts accessory state and route execution changes.</summary>
public sealed class AccessoryBroadcastService(
    AccessoryRuntimeRegistry runtime, AccessoryRouteRuntimeService routes, MonitoredControlBroadcast hub,
    ILogger<AccessoryBroadcastService> logger) : BackgroundService
{
    /// <summary>
    /// The service completes only after both loops have ended.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(States(stoppingToken), Executions(stoppingToken));

    private async Task States(CancellationToken ct)
    {
        await foreach (var notification in runtime.Notifications.Reader.ReadAllAsync(ct))
        {
            try
            {
                // A notification may carry a snapshot, an update, or both, and each one present is
                // broadcast.
                if (notification.Snapshot is { } snapshot) await hub.AccessorySnapshotChanged(snapshot);
                if (notification.Update is { } update)
                {
                    await hub.AccessoryStateChanged(update);
                    // An availability change is sent only alongside an update, after the state
                    // change.
                    if (notification.Availability) await hub.AccessoryAvailabilityChanged(update);
                }
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                // Failures are logged by exception type only, and the loop moves on to the next
                // notification. During shutdown the filter lets the exception propagate instead.
                logger.LogWarning("Accessory broadcast failed ({ErrorType})", exception.GetType().Name);
            }
        }
    }

    private async Task Executions(CancellationToken ct)
    {
        await foreach (var execution in routes.Notifications.Reader.ReadAllAsync(ct))
        {
            try { await hub.AccessoryRouteExecutionChanged(execution); }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                logger.LogWarning("Accessory route broadcast failed ({ErrorType})", exception.GetType().Name);
            }
        }
    }
}
