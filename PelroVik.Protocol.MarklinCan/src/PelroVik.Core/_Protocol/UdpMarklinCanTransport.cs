/*
 * Opens one IPv4 UDP socket bound to the local receive port and uses it both to send fixed-length
 * datagrams to the station endpoint and to receive datagrams from any sender. OpenAsync must
 * complete once before SendAsync or ReceiveAsync. After DisposeAsync clears the socket, both calls
 * throw ObjectDisposedException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// CAN-over-UDP transport: one socket bound to the local receive port sends 13-byte datagrams to the station
/// and receives the station's datagrams.
/// </summary>
public sealed class UdpMarklinCanTransport(MarklinCanNetworkOptions options) : IMarklinCanNetworkTransport
{
	private Socket? socket;
	private IPEndPoint? local;
	private IPEndPoint? remote;

	/// <inheritdoc />
	public bool IsOpen => socket is not null;

	/// <inheritdoc />
	public IPEndPoint LocalEndPoint => local ?? throw new InvalidOperationException("The Märklin UDP transport is not open.");

	/// <inheritdoc />
	public IPEndPoint RemoteEndPoint => remote ?? throw new InvalidOperationException("The Märklin UDP transport is not open.");

	/// <inheritdoc />
	public async Task OpenAsync(CancellationToken cancellationToken)
	{
		// A second open is refused rather than replacing the already bound socket.
		if (socket is not null)
		{
			throw new InvalidOperationException("The Märklin UDP transport is already open.");
		}
		// A literal IP address is used as it is; otherwise the first IPv4 address from DNS is
		// taken, and an empty lookup ends in IOException.
		var address = IPAddress.TryParse(options.Host, out var parsed)
			? parsed
			: (await Dns.GetHostAddressesAsync(options.Host, AddressFamily.InterNetwork, cancellationToken)).FirstOrDefault()
				?? throw new IOException($"Märklin station host {options.Host} has no IPv4 address.");
		var candidate = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		// Any failure while configuring or binding disposes the new socket, so a failed open
		// leaves the transport closed and it can be opened again.
		try
		{
			candidate.EnableBroadcast = options.Mode == MarklinCanNetworkMode.Broadcast;
			candidate.ReceiveBufferSize = options.ReceiveBufferSize;
			candidate.Bind(new IPEndPoint(IPAddress.Parse(options.LocalBindAddress), options.ReceivePort));
		}
		catch
		{
			candidate.Dispose();
			throw;
		}
		// The bound endpoint is read back so that a ReceivePort of 0 reports the port the system
		// actually chose.
		local = (IPEndPoint)candidate.LocalEndPoint!;
		remote = new IPEndPoint(address, options.SendPort);
		// The field is set last, so IsOpen turns true only after every setup step has succeeded.
		socket = candidate;
	}

	/// <inheritdoc />
	public async ValueTask SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken)
	{
		if (datagram.Length != MarklinCanFrame.NetworkLength)
		{
			throw new MarklinCanProtocolException($"CAN-over-Ethernet datagram must contain exactly {MarklinCanFrame.NetworkLength} bytes.");
		}
		await Open().SendToAsync(datagram, SocketFlags.None, RemoteEndPoint, cancellationToken);
	}

	/// <inheritdoc />
	public async ValueTask<MarklinCanNetworkDatagram> ReceiveAsync(CancellationToken cancellationToken)
	{
		// A new buffer per call keeps each returned datagram's memory independent of later
		// receives.
		var buffer = new byte[1500];
		var result = await Open().ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken);
		return new MarklinCanNetworkDatagram(buffer.AsMemory(0, result.ReceivedBytes), (IPEndPoint)result.RemoteEndPoint);
	}

	/// <inheritdoc />
	public ValueTask DisposeAsync()
	{
		// The exchange makes repeated or concurrent disposals close the socket at most once.
		Interlocked.Exchange(ref socket, null)?.Dispose();
		return ValueTask.CompletedTask;
	}

	private Socket Open() => socket ?? throw new ObjectDisposedException(nameof(UdpMarklinCanTransport));
}
