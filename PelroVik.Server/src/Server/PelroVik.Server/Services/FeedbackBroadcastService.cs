/*
 * Relays each feedback snapshot from the runtime registry's notification channel to the monitored
 * hub, in order, until shutdown.
 */
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

public sealed class FeedbackBroadcastService(
    FeedbackRuntimeRegistry runtime,
    MonitoredControlBroadcast hub,
    ILogger<FeedbackBroadcastService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var snapshot in runtime.Notifications.Reader.ReadAllAsync(stoppingToken))
        {
            // A failed send is logged by type and skipped. During shutdown the filter no longer
            // matches, so the exception ends the loop.
            try { await hub.FeedbackSnapshotChanged(snapshot); }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("Feedback broadcast failed ({ErrorType})", exception.GetType().Name);
            }
        }
    }
}
