using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// UDP transport for Märklin CAN Ethernet datagrams.
/// </summary>
public interface IMarklinCanNetworkTransport : IAsyncDisposable
{
	/// <summary>
	/// Gets whether the UDP socket is open.
	/// </summary>
	bool IsOpen { get; }

	/// <summary>
	/// Gets the local UDP endpoint.
	/// </summary>
	IPEndPoint LocalEndPoint { get; }

	/// <summary>
	/// Gets the remote UDP endpoint.
	/// </summary>
	IPEndPoint RemoteEndPoint { get; }

	/// <summary>
	/// Opens the UDP socket.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Open task.</returns>
	Task OpenAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Sends one datagram.
	/// </summary>
	/// <param name="datagram">Datagram.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Send task.</returns>
	ValueTask SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken);

	/// <summary>
	/// Receives one datagram.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Received datagram.</returns>
	ValueTask<MarklinCanNetworkDatagram> ReceiveAsync(CancellationToken cancellationToken);
}
