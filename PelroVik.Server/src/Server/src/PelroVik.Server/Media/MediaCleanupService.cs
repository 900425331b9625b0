using Microsoft.Extensions.Hosting;
using PelroVik.Application;

namespace PelroVik.Server.Media;

public sealed class MediaCleanupService(RollingStockService content, IActiveSetupContext active, ILogger<MediaCleanupService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            // The first pass runs immediately, then every 30 s. Here continue jumps to the timer
            // wait, so an uninitialized setup is retried on the next tick.
            do
            {
                if (!active.IsInitialized)
                {
                    continue;
                }

                try
                {
                    await content.CleanupAsync(stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogWarning("Media cleanup will retry: {ExceptionType}", exception.GetType().Name);
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
