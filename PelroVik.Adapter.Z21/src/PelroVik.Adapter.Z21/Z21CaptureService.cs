/*
 * When a capture path is configured, writes every datagram the protocol monitor reports to an
 * append-only file, one serialized record per line. The monitor callback only queues the record on
 * an unbounded single-reader channel. The background loop drains that channel, writing and
 * flushing each line until the host stops, and detaches the handler on every exit path.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelroVik.Protocol.Z21;
namespace PelroVik.Adapter.Z21;

/// Keeps blocking file I/O away from the UDP receive hot path.
public sealed class Z21CaptureService(
    IOptions<Z21Options> options, PelroVik.Protocol.Z21.Z21ProtocolMonitor monitor, ILogger<Z21CaptureService> logger) : BackgroundService
{
    private readonly Channel<PelroVik.Protocol.Z21.Z21CaptureRecord> entries = Channel.CreateUnbounded<PelroVik.Protocol.Z21.Z21CaptureRecord>(
        new UnboundedChannelOptions { SingleReader = true });
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no capture path the service never subscribes, so nothing is ever queued.
        if (string.IsNullOrWhiteSpace(options.Value.CapturePath)) return;
        var path = Path.GetFullPath(options.Value.CapturePath);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        monitor.DatagramObserved += OnDatagram;
        try
        {
            // FileShare.Read lets other processes read the capture while it grows; the writer
            // emits UTF-8 without a byte-order mark.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, true);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await foreach (var entry in entries.Reader.ReadAllAsync(stoppingToken))
            {
                await writer.WriteLineAsync(Z21CaptureReplay.Serialize(entry).AsMemory(), stoppingToken);
                // Flushing after each record keeps the file current if the process ends abruptly.
                await writer.FlushAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { monitor.DatagramObserved -= OnDatagram; logger.LogInformation("Z21 capture closed: {Path}", path); }
    }
    private void OnDatagram(PelroVik.Protocol.Z21.Z21CaptureRecord entry) => entries.Writer.TryWrite(entry);
}
