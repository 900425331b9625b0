using System;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// CAN participant known from its ping response and, once read, its STATUS_DATA descriptor.
/// </summary>
/// <param name="Ping">Ping response of the participant.</param>
/// <param name="Descriptor">Participant descriptor, when it has been read.</param>
public sealed record MarklinCanParticipant(
	MarklinPingMessage Ping,
	MarklinParticipantDescriptor? Descriptor = null)
{
	/// <summary>
	/// Gets the software version: high byte major, low byte minor.
	/// </summary>
	public Version SoftwareVersion => new((Ping.SoftwareVersion ?? 0) >> 8, (Ping.SoftwareVersion ?? 0) & 0xFF);

	/// <summary>
	/// Gets the article number from the descriptor, when known.
	/// </summary>
	public string? ArticleNumber => Descriptor?.ArticleNumber;
}
