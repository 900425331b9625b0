/*
 * Calls the accessory runtime's Tick every 10 ms with the current adapter snapshot, using the
 * injected TimeProvider so the timer follows that clock, until the stopping token cancels.
 */
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

/// <summary>Advances accessory lifecycle timing once per 10 ms tick.</summary>
public sealed class AccessoryTickService(AccessoryRuntimeRegistry runtime, AdapterRuntimeRegistry adapters, TimeProvider clock)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10), clock);
        while (await timer.WaitForNextTickAsync(stoppingToken)) runtime.Tick(adapters.Snapshot());
    }
}
