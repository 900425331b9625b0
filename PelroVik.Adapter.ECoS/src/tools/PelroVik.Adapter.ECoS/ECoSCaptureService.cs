/*
 * Writes ECoS protocol traffic to the debug log while the service runs. It subscribes to the
 * monitor, turns capture on, and logs each event until the channel ends or the host stops, then
 * turns capture off again.
 */
using System.Threading.Channels;
using PelroVik.Contracts.Adapter.V1;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Adapter.ECoS;

/// <summary>Streams bounded ECoS protocol diagnostics to explicit diagnostic logging.</summary>
public sealed class ECoSCaptureService(ECoSProtocolMonitor monitor, ILogger<ECoSCaptureService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // With Debug disabled the method returns at once, so capture is never switched on and no
        // events are produced.
        if (!logger.IsEnabled(LogLevel.Debug)) return;
        // Subscribing before enabling capture means events produced right after capture starts are
        // not missed.
        using (monitor.Subscribe(out ChannelReader<ECoSProtocolEvent> reader))
        {
            // CancellationToken.None lets capture be enabled, and later disabled in the finally
            // block, even while the host is stopping.
            await monitor.SetCaptureAsync(true, CancellationToken.None);
            // Stopping the host makes WaitToReadAsync throw OperationCanceledException; the
            // finally block still runs and turns capture off before the subscription is disposed.
            try
            {
                while (await reader.WaitToReadAsync(cancellationToken)) while (reader.TryRead(out ECoSProtocolEvent value)) logger.LogDebug("ECoS {Direction}: {Text}", value.Direction, value.Text);
            }
            finally { await monitor.SetCaptureAsync(false, CancellationToken.None); }
        }
    }
}
