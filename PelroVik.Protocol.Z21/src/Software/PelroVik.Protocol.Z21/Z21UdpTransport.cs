/*
 * Wraps one UDP socket that talks to a single Z21 station endpoint behind async open, send,
 * receive and dispose calls. OpenAsync must run first: it resolves the host to an IPv4 address,
 * binds a local port, connects, and only then stores the socket that the other members read. Each
 * receive returns one datagram in its own buffer. Disposing clears the socket, so later sends and
 * receives throw.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;

namespace PelroVik.Protocol.Z21;

/// <summary>Transport-independent asynchronous access to one Z21 UDP station endpoint.</summary>
public interface IZ21Transport : IAsyncDisposable {
    EndPoint? LocalEndPoint { get; }
    EndPoint? RemoteEndPoint { get; }
    bool IsOpen { get; }
    ValueTask OpenAsync(CancellationToken cancellationToken = default);
    ValueTask SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken = default);
    ValueTask<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken = default);
}

/// <summary>Owns a connected UDP socket and preserves each received Z21 datagram independently.</summary>
public sealed class UdpZ21Transport : IZ21Transport {
    private readonly string host;
    private readonly int port;
    private readonly int localPort;
    private readonly int maximumDatagramSize;
    private Socket? socket;

    public UdpZ21Transport(string host, int port = 21105, int localPort = 0,
        int maximumDatagramSize = 65_535) {
        // The host is trimmed and capped at 253 characters. A localPort of 0 lets the operating
        // system choose the port, and maximumDatagramSize sets the size of each receive buffer.
        if (string.IsNullOrWhiteSpace(host) || host.Trim().Length > 253)
            throw new ArgumentException("A Z21 host is required.", nameof(host));
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        if (localPort is < 0 or > 65_535) throw new ArgumentOutOfRangeException(nameof(localPort));
        if (maximumDatagramSize is < 4 or > 65_535)
            throw new ArgumentOutOfRangeException(nameof(maximumDatagramSize));
        this.host = host.Trim();
        this.port = port;
        this.localPort = localPort;
        this.maximumDatagramSize = maximumDatagramSize;
    }

    public EndPoint? LocalEndPoint => socket?.LocalEndPoint;
    public EndPoint? RemoteEndPoint => socket?.RemoteEndPoint;
    public bool IsOpen => socket != null;

    public async ValueTask OpenAsync(CancellationToken cancellationToken = default) {
        // Calling this again while the transport is open does nothing.
        if (socket != null) return;
        // Only the first IPv4 result is used, and a host with none raises SocketException with
        // HostNotFound.
        var address = (await Dns.GetHostAddressesAsync(host, cancellationToken))
            .FirstOrDefault(value => value.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new SocketException((int)SocketError.HostNotFound);
        var candidate = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try {
            candidate.Bind(new IPEndPoint(IPAddress.Any, localPort));
            await candidate.ConnectAsync(new IPEndPoint(address, port), cancellationToken);
            // The field is set only after bind and connect both succeed. On failure the candidate
            // socket is disposed and IsOpen stays false, so opening can be retried.
            socket = candidate;
        } catch {
            candidate.Dispose();
            throw;
        }
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken = default) {
        var connected = socket ?? throw new InvalidOperationException("The Z21 UDP transport is not open.");
        // Datagrams shorter than 4 bytes or longer than Z21DatagramCodec.MaximumDatagramPayload
        // are refused before any send.
        if (datagram.Length is < 4 or > Z21DatagramCodec.MaximumDatagramPayload) throw new ArgumentOutOfRangeException(nameof(datagram));
        int sent = await connected.SendAsync(datagram, SocketFlags.None, cancellationToken);
        // A partial send counts as a failure.
        if (sent != datagram.Length) throw new IOException("The complete Z21 UDP datagram could not be sent.");
    }

    /// <remarks>Returns one datagram. A shorter result is Z21 packet content, not TCP stream truncation.</remarks>
    public async ValueTask<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken = default) {
        var connected = socket ?? throw new InvalidOperationException("The Z21 UDP transport is not open.");
        // A fresh buffer on every call keeps memory returned earlier from being overwritten by
        // later receives.
        var buffer = new byte[maximumDatagramSize];
        int received = await connected.ReceiveAsync(buffer, SocketFlags.None, cancellationToken);
        return buffer.AsMemory(0, received);
    }

    public ValueTask DisposeAsync() {
        // Exchange hands the socket to only one caller, so it is disposed once. Afterwards IsOpen
        // is false and OpenAsync can open a new socket.
        Interlocked.Exchange(ref socket, null)?.Dispose();
        return ValueTask.CompletedTask;
    }
}
