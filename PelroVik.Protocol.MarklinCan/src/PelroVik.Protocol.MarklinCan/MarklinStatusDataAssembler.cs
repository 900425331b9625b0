using System;
using System.Collections.Generic;
using System.Linq;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Completed Märklin STATUS_DATA stream.
/// </summary>
/// <param name="DeviceUid">Device UID.</param>
/// <param name="Index">Data index.</param>
/// <param name="Packets">Complete packet payloads in sequence order.</param>
/// <param name="Content">Concatenated data content.</param>
public sealed record MarklinStatusDataResult(
	uint DeviceUid, byte Index, IReadOnlyList<byte[]> Packets, byte[] Content);

/// <summary>
/// Reassembles one status-data stream and rejects interleaving, loss and duplicates.
/// </summary>
public sealed class MarklinStatusDataAssembler
{
	private uint deviceUid;
	private byte index;
	/// <summary>
	/// Keyed by sequence number, so values enumerate in sequence order whatever the arrival order.
	/// </summary>
	private readonly SortedDictionary<int, byte[]> packets = [];

	/// <summary>
	/// Initializes an assembler for one expected request.
	/// </summary>
	/// <param name="deviceUid">Expected device UID.</param>
	/// <param name="index">Expected data index.</param>
	public MarklinStatusDataAssembler(uint deviceUid, byte index)
	{
		this.deviceUid = deviceUid;
		this.index = index;
	}

	/// <summary>
	/// Adds one response message and returns a result only at completion.
	/// </summary>
	/// <param name="message">Status-data response message.</param>
	/// <returns>Completed result, or null while more packets are required.</returns>
	public MarklinStatusDataResult? Push(MarklinStatusDataMessage message)
	{
		if (!message.Response)
		{
			throw new MarklinCanProtocolException("Status-data stream messages must carry the response bit.");
		}
		// Eight-byte payloads are data packets. The six-byte completion carries the UID, the index
		// and the packet count.
		if (message.StatusData.Length == 8)
		{
			var sequence = MarklinCanHash.DecodeSequence(message.MessageHash);
			// A repeated sequence number throws rather than overwriting the earlier payload.
			if (!packets.TryAdd(sequence, [.. message.StatusData]))
			{
				throw new MarklinCanProtocolException($"Duplicate status-data packet {sequence}.");
			}
			return null;
		}
		if (message.StatusData.Length != 6)
		{
			throw new MarklinCanProtocolException("Status-data stream completion must contain six bytes.");
		}
		// Only the completion is checked against the request. Data packets are accepted without a
		// UID check.
		if (MarklinCanBinary.ReadUInt32(message.StatusData) != deviceUid ||
		    message.StatusData[4] != index)
		{
			throw new MarklinCanProtocolException("Status-data completion does not match the request.");
		}
		var expected = message.StatusData[5];
		// Sequences 0 to expected-1 must all be present. For example, expected 3 with packets
		// {0,1,3} fails.
		if (packets.Count != expected || Enumerable.Range(0, expected).Any(sequence => !packets.ContainsKey(sequence)))
		{
			throw new MarklinCanProtocolException("Status-data stream is incomplete or out of order.");
		}
		// Copies the arrays so the result shares none with the assembler. Three packets give 24
		// content bytes.
		var result = packets.Values.Select(value => value.ToArray()).ToArray();
		return new MarklinStatusDataResult(
			deviceUid, index, result, result.SelectMany(value => value).ToArray());
	}
}
