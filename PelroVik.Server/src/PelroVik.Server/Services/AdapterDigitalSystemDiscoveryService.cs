using PelroVik.Application;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

/// <summary>Records each connected adapter as a digital system once per adapter session.</summary>
public sealed class AdapterDigitalSystemDiscoveryService(
    IActiveSetupContext active,
    AdapterRuntimeRegistry adapters,
    AdapterDigitalSystemRegistration registration,
    ILogger<AdapterDigitalSystemDiscoveryService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Holds the sessions already registered. It is trimmed on each tick to the connected
        // sessions, so an adapter that reconnects with a new session is registered again.
        var registered = new HashSet<AdapterSession>();
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        // The first pass runs immediately, and continue jumps straight to the next tick wait.
        do
        {
            if (!active.IsInitialized) continue;
            var connected = adapters.RegisteredSystems();
            registered.IntersectWith(connected.Select(value => value.Session));
            foreach (var adapter in connected.Where(value => !registered.Contains(value.Session)))
            {
                try
                {
                    var system = await registration.RegisterAsync(adapter.System, stoppingToken);
                    registered.Add(adapter.Session);
                    logger.LogInformation("Adapter {AdapterId} registered as digital system {DigitalSystemId}", adapter.System.AdapterId, system.Id);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    // A failed session is not added to the set, so registration is retried on the
                    // next tick.
                    logger.LogWarning("Digital-system registration of adapter {AdapterId} failed ({ErrorType})", adapter.System.AdapterId, exception.GetType().Name);
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
