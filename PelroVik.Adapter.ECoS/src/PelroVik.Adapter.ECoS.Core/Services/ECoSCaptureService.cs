/*
 * Appends every protocol monitor entry to a file as one JSON object per line, for as long as the
 * host runs. Entries arrive through the monitor's EntryAdded event and pass through an unbounded
 * queue to one writer loop, so raising the event never waits on disk.
 */
namespace PelroVik.Adapter.ECoS;

using System.Text.Json;
using System.Threading.Channels;
using PelroVik.Protocol.ECoS;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public sealed class ECoSCaptureService(
    IOptions<ECoSOptions> options,
    ECoSProtocolMonitor monitor,
    ILogger<ECoSCaptureService> logger) : BackgroundService
{
    /// <summary>
    /// SingleReader matches the one ReadAllAsync loop below, and being unbounded keeps Enqueue from
    /// ever waiting.
    /// </summary>
    private readonly Channel<ECoSMonitorEntry> entries = Channel.CreateUnbounded<ECoSMonitorEntry>(new UnboundedChannelOptions { SingleReader = true });

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no capture path the service ends at once and never subscribes to the monitor.
        if (string.IsNullOrWhiteSpace(options.Value.CapturePath)) return;
        var path = Path.GetFullPath(options.Value.CapturePath);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Subscribes before the file opens, so entries raised while it opens are queued rather
        // than lost.
        monitor.EntryAdded += Enqueue;
        try
        {
            // Append keeps earlier captures, and FileShare.Read lets other processes read the file
            // while it is still open.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, true);
            await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await foreach (var entry in entries.Reader.ReadAllAsync(stoppingToken))
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(entry).AsMemory(), stoppingToken);
                // Flushing after each line makes every entry visible to file readers as soon as it
                // is written.
                await writer.FlushAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Unsubscribes on every exit path, so the monitor stops feeding a queue that nobody
            // reads.
            monitor.EntryAdded -= Enqueue;
            logger.LogInformation("ECoS protocol capture closed: {Path}", path);
        }
    }

    private void Enqueue(ECoSMonitorEntry entry) => entries.Writer.TryWrite(entry);
}
