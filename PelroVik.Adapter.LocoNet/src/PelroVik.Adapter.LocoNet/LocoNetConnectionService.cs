/*
 * Keeps one LocoNet session running. Each pass connects the transport, runs the scheduler session
 * until it returns, and disconnects. Between passes it waits a randomized delay that grows with
 * the attempt count. An exception outside Handled leaves the loop and ends ExecuteAsync.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroVik.Adapter.Core;

namespace PelroVik.Adapter.LocoNet;

/// <summary>
/// Opens the serial transport and runs the send scheduler's session on it, reopening it with backoff when it ends.
/// </summary>
public sealed class LocoNetConnectionService(
    ILocoNetTransport transport, LocoNetSendScheduler scheduler, TimeProvider clock,
    ILogger<LocoNetConnectionService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            // The finally block disconnects with CancellationToken.None, so cleanup also runs
            // while the host is stopping.
            try
            {
                logger.LogInformation("Opening LocoNet interface {Endpoint}", transport.Endpoint);
                await transport.ConnectAsync(stoppingToken);
                // The counter resets only after a successful connect. After a session that did
                // connect, the next delay starts again from attempt 0.
                attempt = 0;
                // Returns when the session ends, and the pass then logs the close and falls
                // through to the delay.
                await scheduler.RunSessionAsync(stoppingToken);
                logger.LogWarning("LocoNet interface {Endpoint} closed", transport.Endpoint);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception error) when (Handled(error))
            {
                logger.LogWarning("LocoNet interface {Endpoint} unavailable ({ErrorType})", transport.Endpoint, error.GetType().Name);
            }
            finally { await transport.DisconnectAsync(CancellationToken.None); }
            if (stoppingToken.IsCancellationRequested) break;
            // attempt++ passes the current value and then increments it, so the first wait after a
            // failure uses attempt 0. The bounds of 1 and 30 seconds and a random factor are
            // handed to ReconnectBackoff.
            var delay = ReconnectBackoff.Calculate(attempt++, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30), Random.Shared.NextDouble());
            // The delay runs on the injected TimeProvider, and a stop request during the wait ends
            // the loop.
            try { await Task.Delay(delay, clock, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }

    private static bool Handled(Exception exception) => exception is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException or ArgumentException;
}
