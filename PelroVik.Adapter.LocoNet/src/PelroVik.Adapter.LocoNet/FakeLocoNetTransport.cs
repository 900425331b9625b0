/*
 * Implements the LocoNet transport contract entirely in memory. Each successful write is recorded
 * as a copy under a lock. Readers receive bytes from an unbounded channel, which is fed by
 * InjectAsync and InjectFrameAsync or, when AutoEcho is set, by each successful write. The
 * connection is only a flag: ConnectAsync sets it, and DisconnectAsync and DisposeAsync clear it.
 * A write throws IOException unless the transport is connected, and DisconnectOnWrite forces that
 * failure. Disposing completes the channel, which ends any ReadAllAsync enumeration.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace PelroVik.Adapter.LocoNet;

public sealed class FakeLocoNetTransport : ILocoNetTransport, IAsyncDisposable
{
    private readonly Channel<ReadOnlyMemory<byte>> input = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
    private readonly object gate = new();
    private readonly List<byte[]> transmitted = [];

    public bool IsConnected { get; private set; }

    public string Endpoint => "fake";

    public bool AutoEcho { get; set; }

    public bool DisconnectOnWrite { get; set; }

    public IReadOnlyList<byte[]> Transmitted
    {
        get
        {
            // Each recorded frame is copied under the lock, so callers cannot change the stored
            // bytes and never see the list while a concurrent write is adding to it.
            lock (gate) return [.. transmitted.Select(static v => v.ToArray())];
        }
    }

    public ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IsConnected = true;
        return ValueTask.CompletedTask;
    }

    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        IsConnected = false;
        return ValueTask.CompletedTask;
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        // A failed write also clears IsConnected, so it stays false until ConnectAsync runs again;
        // while DisconnectOnWrite remains true, every later write still fails.
        if (!IsConnected || DisconnectOnWrite)
        {
            IsConnected = false;
            throw new IOException("Fake transport disconnected.");
        }
        lock (gate) transmitted.Add(bytes.ToArray());
        if (AutoEcho)
            await input.Writer.WriteAsync(bytes.ToArray(), cancellationToken);
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var value in input.Reader.ReadAllAsync(cancellationToken))
            yield return value;
    }

    public ValueTask InjectAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken = default)
    {
        return input.Writer.WriteAsync(bytes.ToArray(), cancellationToken);
    }

    public ValueTask InjectFrameAsync(PelroVik.Protocol.LocoNet.LocoNetFrame frame, CancellationToken cancellationToken = default)
    {
        return InjectAsync(frame.Bytes, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        input.Writer.TryComplete();
        IsConnected = false;
        return ValueTask.CompletedTask;
    }
}
