/*
 * Decouples the frame monitor's EntryAdded event from file writing. The handler only queues each
 * trace into a bounded channel. The background loop drains the channel and writes and flushes one
 * serialized line per entry. The subscription exists only while ExecuteAsync runs and is removed
 * on every exit path.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Protocol.LocoNet;

namespace PelroVik.Adapter.LocoNet;

/// <summary>
/// Appends every frame the monitor sees to LocoNet:CapturePath as JSON lines (LocoNetCapture), when a path is configured.
/// </summary>
public sealed class LocoNetCaptureService(
    IOptions<LocoNetOptions> options, LocoNetFrameMonitor monitor,
    ILogger<LocoNetCaptureService> logger) : BackgroundService
{
    /// <summary>
    /// Up to 4096 traces wait here. When the channel is full, DropOldest discards the oldest queued
    /// trace, so TryWrite in Observed still succeeds and the newest frames are kept.
    /// </summary>
    private readonly Channel<LocoNetFrameTrace> queue = Channel.CreateBounded<LocoNetFrameTrace>(new BoundedChannelOptions(4096)
    {
        SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest
    });

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no capture path the service returns at once and never subscribes.
        if (string.IsNullOrWhiteSpace(options.Value.CapturePath)) return;
        // Subscribing before the file is opened lets frames seen in the meantime wait in the
        // channel.
        monitor.EntryAdded += Observed;
        try
        {
            var path = Path.GetFullPath(options.Value.CapturePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Append mode keeps earlier captures, and FileShare.Read lets other processes read the
            // file while it is written.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
            await using var writer = new StreamWriter(stream);
            await foreach (var entry in queue.Reader.ReadAllAsync(stoppingToken))
            {
                await writer.WriteLineAsync(LocoNetCapture.Serialize(entry));
                // Flushing after every line keeps the file current, at the cost of one write per
                // frame.
                await writer.FlushAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { logger.LogWarning("LocoNet capture stopped ({ErrorType})", exception.GetType().Name); }
        finally { monitor.EntryAdded -= Observed; }
    }

    private void Observed(LocoNetFrameTrace entry) => queue.Writer.TryWrite(entry);
}
