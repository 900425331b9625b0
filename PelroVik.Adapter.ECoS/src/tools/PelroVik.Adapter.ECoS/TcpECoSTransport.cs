/*
 * Carries ECoS protocol bytes over one TCP socket. ConnectAsync opens the connection within a
 * timeout, reads and writes go straight to the network stream, and DisconnectAsync drops both
 * objects so the transport can connect again later.
 */
using System.Net.Sockets;

namespace PelroVik.Adapter.ECoS;

/// <summary>Raw TCP transport to an ESU ECoS PC-interface endpoint.</summary>
public sealed class TcpECoSTransport(
    string host,
    int port,
    TimeSpan connectTimeout,
    TimeProvider? timeProvider = null) : PelroVik.Protocol.ECoS.IECoSTransport
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    private TcpClient? client;
    private NetworkStream? stream;

    /// <summary>Gets whether a socket is currently open.</summary>
    public bool IsConnected => client?.Connected == true && stream is not null;

    /// <summary>Opens the TCP connection.</summary>
    public async ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        // A second connect while the current socket is still open is rejected instead of replacing
        // it.
        if (IsConnected) throw new InvalidOperationException("ECoS TCP transport is already connected.");
        // NoDelay turns off Nagle batching, so short command writes go out immediately.
        TcpClient next = new() { NoDelay = true };
        try
        {
            // WaitAsync throws TimeoutException once connectTimeout elapses on the injected clock;
            // the catch then disposes the unfinished client.
            await next.ConnectAsync(host, port, cancellationToken).AsTask()
                .WaitAsync(connectTimeout, clock, cancellationToken);
            // The fields are assigned only after a successful connect, so a failed attempt leaves
            // the transport disconnected.
            client = next;
            stream = next.GetStream();
        }
        catch
        {
            next.Dispose();
            throw;
        }
    }

    /// <summary>Reads bytes from the socket.</summary>
    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        => stream?.ReadAsync(buffer, cancellationToken)
            ?? throw new InvalidOperationException("ECoS TCP transport is disconnected.");

    /// <summary>Writes bytes to the socket.</summary>
    public ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
        => stream?.WriteAsync(bytes, cancellationToken)
            ?? throw new InvalidOperationException("ECoS TCP transport is disconnected.");

    /// <summary>Closes the socket.</summary>
    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        // Once both fields are null, reads and writes throw InvalidOperationException, and another
        // call here does nothing further.
        stream?.Dispose();
        client?.Dispose();
        stream = null;
        client = null;
        return ValueTask.CompletedTask;
    }

    /// <summary>Disposes the transport.</summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
}
