/*
 * Every 100 ms, passes the current adapter snapshot to the feedback runtime's Tick until the host
 * stops.
 */
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

public sealed class FeedbackTickService(
    FeedbackRuntimeRegistry runtime,
    AdapterRuntimeRegistry adapters) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        while (await timer.WaitForNextTickAsync(stoppingToken)) runtime.Tick(adapters.Snapshot());
    }
}
