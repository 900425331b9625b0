using System;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Endpoints of one Märklin CAN-over-UDP channel.
/// </summary>
/// <param name="Host">Station IPv4 address or host name (the broadcast address in broadcast mode).</param>
/// <param name="SendPort">Station UDP port that receives the frames (15731).</param>
/// <param name="ReceivePort">Local UDP port that receives the station's frames (15730; 0 = any free port).</param>
/// <param name="LocalBindAddress">Local IPv4 bind address.</param>
/// <param name="Mode">Unicast or broadcast destination.</param>
/// <param name="ReceiveBufferSize">Socket receive buffer size in bytes.</param>
public sealed record MarklinCanNetworkOptions(
	string Host,
	int SendPort,
	int ReceivePort,
	string LocalBindAddress,
	MarklinCanNetworkMode Mode,
	int ReceiveBufferSize);
