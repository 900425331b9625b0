using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroVik.Adapter.Core;
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Adapter.LocoNet;

/// <summary>The answer of the command station to a connection test: its slot 0 track status.</summary>
public sealed record LocoNetConnectionProbe(string Endpoint, bool TrackPowerOn, bool EmergencyStop);

/// <summary>
/// Opens the serial transport and runs the send scheduler's session on it, reopening it with backoff when it ends.
/// </summary>
public sealed class LocoNetConnectionService(
    ILocoNetTransport transport, LocoNetSendScheduler scheduler, TimeProvider clock,
    ILogger<LocoNetConnectionService> logger) : BackgroundService
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                logger.LogInformation("Opening LocoNet interface {Endpoint}", transport.Endpoint);
                await transport.ConnectAsync(stoppingToken);
                attempt = 0;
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
            var delay = ReconnectBackoff.Calculate(attempt++, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30), Random.Shared.NextDouble());
            try { await Task.Delay(delay, clock, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Opens the interface, asks the command station for slot 0 and returns its track status.
    /// </summary>
    public async Task<LocoNetConnectionProbe> TestConnectionAsync(CancellationToken cancellationToken)
    {
        await transport.ConnectAsync(cancellationToken);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var reply = new TaskCompletionSource<SlotDataMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Observe(ILocoNetMessage message)
        {
            if (message is SlotDataMessage { Slot: 0 } data) reply.TrySetResult(data);
        }
        scheduler.MessageReceived += Observe;
        var running = scheduler.RunSessionAsync(session.Token);
        try
        {
            var probe = ProbeAsync(reply.Task, cancellationToken);
            if (await Task.WhenAny(probe, running) == running)
            {
                await running;
                throw new IOException("LocoNet interface closed.");
            }
            return await probe;
        }
        finally
        {
            scheduler.MessageReceived -= Observe;
            await session.CancelAsync();
            try { await running; }
            catch (Exception error) when (error is OperationCanceledException || Handled(error)) { }
            await transport.DisconnectAsync(CancellationToken.None);
        }
    }

    private async Task<LocoNetConnectionProbe> ProbeAsync(Task<SlotDataMessage> reply, CancellationToken cancellationToken)
    {
        var sent = await scheduler.EnqueueAsync(SlotRequestMessage.Create(0).Frame, LocoNetSendPriority.Normal, cancellationToken: cancellationToken)
            .WaitAsync(ReplyTimeout, cancellationToken);
        if (!sent.Success) throw new IOException($"Slot request not sent ({sent.Status}).");
        var data = await reply.WaitAsync(ReplyTimeout, cancellationToken);
        return new(transport.Endpoint, (data.TrackStatus & 0x01) != 0, (data.TrackStatus & 0x02) == 0);
    }

    private static bool Handled(Exception exception) => exception is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException or ArgumentException;
}
