/*
 * Appends each CAN frame reported by the frame monitor to a text capture file, one serialized
 * entry per line, when a capture path is configured. The monitor handler only enqueues into a
 * bounded channel, so frame producers never wait on disk I/O. A single background loop drains the
 * channel, writing and flushing each line. The handler is attached before the file is opened and
 * detached in finally, so frames are only queued while the loop can drain them.
 */
using System.Threading.Channels;
using PelroVik.Protocol.MarklinCan;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroVik.Adapter.Marklin;

public sealed class MarklinCaptureService(
    IOptions<MarklinOptions> options, MarklinCanFrameMonitor monitor,
    ILogger<MarklinCaptureService> logger) : BackgroundService
{
    /// <summary>
    /// Holds up to 4096 pending entries. DropOldest discards the oldest entry when the writer falls
    /// behind, so TryWrite in Observed does not block. Several threads may write, but only the loop
    /// reads.
    /// </summary>
    private readonly Channel<MarklinCanCaptureEntry> queue = Channel.CreateBounded<MarklinCanCaptureEntry>(new BoundedChannelOptions(4096)
    {
        SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest
    });
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A blank path disables capture; the method returns before subscribing, so nothing is
        // queued.
        if (string.IsNullOrWhiteSpace(options.Value.CapturePath)) return;
        monitor.FrameObserved += Observed;
        try
        {
            var path = Path.GetFullPath(options.Value.CapturePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
            await using var writer = new StreamWriter(stream);
            await foreach (var entry in queue.Reader.ReadAllAsync(stoppingToken))
            {
                await writer.WriteLineAsync(MarklinCanCapture.Serialize(entry));
                // Flushing after every line keeps the file current for other readers, which
                // FileShare.Read permits while it is open.
                await writer.FlushAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { logger.LogWarning("Märklin CAN capture stopped ({ErrorType})", exception.GetType().Name); }
        finally { monitor.FrameObserved -= Observed; }
    }
    private void Observed(MarklinCanMonitorEntry value)
        => queue.Writer.TryWrite(new MarklinCanCaptureEntry(value.Timestamp, value.Direction, value.RawHex));
}
