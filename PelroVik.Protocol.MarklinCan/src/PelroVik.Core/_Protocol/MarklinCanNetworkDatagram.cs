using System;
using System.Net;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// One received Märklin CAN Ethernet datagram.
/// </summary>
/// <param name="Data">Datagram bytes.</param>
/// <param name="RemoteEndPoint">Sender of the datagram.</param>
public sealed record MarklinCanNetworkDatagram(
	ReadOnlyMemory<byte> Data,
	IPEndPoint RemoteEndPoint);
