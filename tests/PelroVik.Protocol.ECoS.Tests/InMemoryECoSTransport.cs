/*
 * Plays the device side of an ECoS connection in memory. Each written line is recorded and handed
 * to the callback, and the callback's reply text is queued on a channel that ReadAsync drains.
 * Replies are queued inside WriteAsync itself, so they can be read as soon as the write call
 * returns.
 */
using System.Text;
using System.Threading.Channels;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Protocol.ECoS.Tests;

/// <summary>An ECoS stand-in in memory: each written command line is answered by <c>respond</c> (null: no answer).</summary>
internal sealed class InMemoryECoSTransport(Func<string, string?> respond) : IECoSTransport
{
    /// <summary>
    /// Unbounded, so TryWrite in WriteAsync succeeds every time until Close completes the channel.
    /// </summary>
    private readonly Channel<byte[]> incoming = Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// Holds the rest of the current reply chunk when the reader's buffer is smaller than it; a
    /// 40-byte reply read with a 16-byte buffer takes three reads of 16, 16 and 8 bytes.
    /// </summary>
    private ReadOnlyMemory<byte> leftover;

    public List<string> Written { get; } = [];
    public bool IsConnected => true;

    public ValueTask ConnectAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (leftover.IsEmpty)
        {
            // Returns 0 once the channel is completed and drained, which is how end of stream is
            // reported.
            if (!await incoming.Reader.WaitToReadAsync(cancellationToken)) return 0;
            leftover = await incoming.Reader.ReadAsync(cancellationToken);
        }
        var count = Math.Min(buffer.Length, leftover.Length);
        leftover[..count].CopyTo(buffer);
        leftover = leftover[count..];
        return count;
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        // Strips the line terminator, so Written and the callback see the bare command text.
        var line = Encoding.UTF8.GetString(bytes.Span).TrimEnd('\n');
        lock (Written) Written.Add(line);
        if (respond(line) is { } reply) incoming.Writer.TryWrite(Encoding.UTF8.GetBytes(reply));
        return ValueTask.CompletedTask;
    }

    /// <summary>Ends the byte stream as a closed socket does.</summary>
    public void Close() => incoming.Writer.TryComplete();

    public ValueTask DisconnectAsync(CancellationToken cancellationToken) { Close(); return ValueTask.CompletedTask; }
    public ValueTask DisposeAsync() => DisconnectAsync(CancellationToken.None);

    /// <summary>
    /// Builds a successful reply block; Ok("get(1)", "1 a") gives "&lt;REPLY get(1)&gt;\n1
    /// a\n&lt;END 0 (OK)&gt;\n".
    /// </summary>
    public static string Ok(string command, params string[] lines)
        => $"<REPLY {command}>\n{string.Concat(lines.Select(line => line + "\n"))}<END 0 (OK)>\n";
}
